using System;
using System.Collections.Generic;

// Hermite curve over distance (Kopernicus IntensityCurve keys), flat outside the key range.
public class DistanceCurve {
	private struct Key { public double X, Y, In, Out; }
	private readonly List<Key> keys = new List<Key>();

	public int Count { get { return keys.Count; } }

	public void Add(double distance, double value, double inTangent, double outTangent) {
		int at = keys.Count;
		while (at > 0 && keys[at - 1].X > distance) at--;
		keys.Insert(at, new Key { X = distance, Y = value, In = inTangent, Out = outTangent });
	}

	// NaN without keys, so callers fall back to their own model.
	public double Evaluate(double distance) {
		if (keys.Count == 0 || double.IsNaN(distance)) return double.NaN;
		if (distance <= keys[0].X) return keys[0].Y;
		Key last = keys[keys.Count - 1];
		if (distance >= last.X) return last.Y;
		int i = 1;
		while (keys[i].X < distance) i++;
		Key a = keys[i - 1], b = keys[i];
		double span = b.X - a.X;
		if (span <= 0) return b.Y;
		double t = (distance - a.X) / span, t2 = t * t, t3 = t2 * t;
		return (2 * t3 - 3 * t2 + 1) * a.Y + (t3 - 2 * t2 + t) * span * a.Out
			+ (-2 * t3 + 3 * t2) * b.Y + (t3 - t2) * span * b.In;
	}
}
