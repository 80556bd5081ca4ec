// Stand-in for KSP's double-precision Vector3d, written for MunGlow's host; not KSP's code.
using System;
using System.Globalization;
using UnityEngine;

public struct Vector3d : IEquatable<Vector3d>
{
	public double x, y, z;
	public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

	public static Vector3d zero => new Vector3d(0.0, 0.0, 0.0);

	public double sqrMagnitude => x * x + y * y + z * z;
	public double magnitude => Math.Sqrt(x * x + y * y + z * z);
	public Vector3d normalized => Normalize(this);
	public static Vector3d Normalize(Vector3d v) { double m = v.magnitude; return m > 1e-5 ? v / m : zero; }

	public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
	public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

	public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3d operator -(Vector3d a, Vector3 b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
	public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
	public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
	public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);

	public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
	public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);

	public bool Equals(Vector3d o) => x == o.x && y == o.y && z == o.z;
	public override bool Equals(object o) => o is Vector3d v && Equals(v);
	public override int GetHashCode() => HashCode.Combine(x, y, z);
	public override string ToString() => "[" + x.ToString(CultureInfo.InvariantCulture) + ", " + y.ToString(CultureInfo.InvariantCulture) + ", " + z.ToString(CultureInfo.InvariantCulture) + "]";
}
