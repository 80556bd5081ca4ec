// Stand-in for KSP's bodies, vessel and planetarium (CelestialBody, Orbit, PQS, Vessel, FlightGlobals, Planetarium, ScaledSpace, QuaternionD), written for MunGlow's host; not KSP's code.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pressure here is an exponential of altitude; KSP takes it from the body's pressure curve
/// instead, so values between sea level and the top of the atmosphere differ.
/// </summary>
public class CelestialBody : MonoBehaviour
{
	public string bodyName;
	public double Radius;
	public bool atmosphere;
	public double atmosphereDepth;
	public bool atmosphereContainsOxygen;
	public double atmospherePressureSeaLevel; // kPa
	public Color atmosphericAmbientColor;
	public bool ocean;
	public bool hasSolidSurface = true;
	public bool isStar;
	public bool isHomeWorld;
	public int flightGlobalsIndex;
	public double gravParameter;
	public double rotationPeriod;
	public double solarDayLength;
	public CelestialBody referenceBody;
	public Orbit orbit;
	public GameObject scaledBody;
	public PQS pqsController;

	public Vector3d position { get { return transform.position; } }
	/// <summary>The spin: along the body's south axis (Unity is left-handed) at 2π/rotationPeriod rad/s.</summary>
	public Vector3d angularVelocity
	{
		get { return rotationPeriod > 0.0 ? -(Vector3d)transform.up * (2.0 * Math.PI / rotationPeriod) : Vector3d.zero; }
	}
}

public class Orbit
{
	public double semiMajorAxis;
}

public class PQS : MonoBehaviour { }

public class Vessel : MonoBehaviour
{
	public CelestialBody mainBody;
	public Vector3d GetWorldPos3D() { return transform.position; }
}

public static class FlightGlobals
{
	public static List<CelestialBody> Bodies { get; set; } = new List<CelestialBody>();
	public static Vessel ActiveVessel { get; set; }
	public static CelestialBody currentMainBody { get { return ActiveVessel != null ? ActiveVessel.mainBody : null; } }

	public static CelestialBody GetBodyByName(string name)
	{
		foreach (CelestialBody body in Bodies) if (body != null && body.bodyName == name) return body;
		return null;
	}

	public static CelestialBody GetHomeBody()
	{
		foreach (CelestialBody body in Bodies) if (body != null && body.isHomeWorld) return body;
		return GetBodyByName("Kerbin");
	}

	public static double getAltitudeAtPos(Vector3d position, CelestialBody body)
	{
		return (position - body.position).magnitude - body.Radius;
	}

	/// <summary>Pressure in kPa: sea level falling with a scale height that brings it to a millionth at the atmosphere's top.</summary>
	public static double getStaticPressure(double altitude, CelestialBody body)
	{
		if (body == null || !body.atmosphere || body.atmosphereDepth <= 0.0 || altitude >= body.atmosphereDepth) return 0.0;
		double scaleHeight = body.atmosphereDepth / Math.Log(1e6);
		return body.atmospherePressureSeaLevel * Math.Exp(-Math.Max(0.0, altitude) / scaleHeight);
	}
}

public class Planetarium : MonoBehaviour
{
	public static Planetarium fetch { get; private set; }
	/// <summary>Universal time in seconds; the host advances it.</summary>
	public static double UniversalTime { get; set; }
	/// <summary>
	/// Always the identity here, so no frame rotation is ever applied; in KSP this value changes as
	/// the planetarium's frame rotates.
	/// </summary>
	public static QuaternionD Rotation { get; } = QuaternionD.identity;
	public CelestialBody Sun;

	public static double GetUniversalTime() { return UniversalTime; }

	private void Awake() { fetch = this; }
}

public static class ScaledSpace
{
	public const double ScaleFactor = 6000.0;
	public const double InverseScaleFactor = 1.0 / ScaleFactor;
	public static Vector3d LocalToScaledSpace(Vector3d localSpacePoint) { return localSpacePoint * InverseScaleFactor; }
}

public struct QuaternionD
{
	public double x, y, z, w;
	public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
	public static QuaternionD identity { get { return new QuaternionD(0.0, 0.0, 0.0, 1.0); } }

	public static Vector3d operator *(QuaternionD q, Vector3d v)
	{
		// v + 2w(u×v) + 2u×(u×v), u = (x, y, z)
		Vector3d u = new Vector3d(q.x, q.y, q.z);
		Vector3d t = 2.0 * Vector3d.Cross(u, v);
		return v + q.w * t + Vector3d.Cross(u, t);
	}
	public static implicit operator Quaternion(QuaternionD q) { return new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w); }
}
