using System;

public static class DiscGeometry {
	// Full angular diameter in degrees of a sphere of the given radius seen from the given centre distance.
	public static double AngularDiameter(double radius, double distance) {
		if (!(radius > 0) || !(distance > 0)) return 0;
		return 2 * Math.Asin(Math.Min(1, radius / distance)) * 180 / Math.PI;
	}

	// Cosine between the surface normal at n and the direction to an observer at distance D from the centre,
	// given mu = n . (unit direction centre -> observer). Negative on the far side.
	public static double ViewCosine(double normalDotView, double radius, double observerDistance) {
		if (!(radius > 0) || !(observerDistance > radius) || double.IsInfinity(observerDistance)) return normalDotView;
		double mu = Math.Max(-1, Math.Min(1, normalDotView));
		double length = Math.Sqrt(observerDistance * observerDistance - 2 * observerDistance * radius * mu + radius * radius);
		return length > 0 ? (observerDistance * mu - radius) / length : 0;
	}

	// Fraction of a small disc (angular radius halfAngle) above a horizon lying dip below the
	// observer's horizontal plane; altitude is the disc centre's elevation. All radians.
	public static double HorizonVisibility(double halfAngle, double altitude, double dip) {
		double height = altitude + Math.Max(0, dip);
		if (!(halfAngle > 0)) return height >= 0 ? 1 : 0;
		double x = Math.Max(-1, Math.Min(1, height / halfAngle));
		double hidden = (Math.Acos(x) - x * Math.Sqrt(1 - x * x)) / Math.PI;
		return Math.Max(0, Math.Min(1, 1 - hidden));
	}
}
