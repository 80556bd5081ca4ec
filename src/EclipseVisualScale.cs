using System;

public static class EclipseVisualScale {
	public static EclipseOccultorKind Classify(bool natural, bool isStar, bool hasAtmosphere, bool hasSolidSurface) {
		if (!natural) return EclipseOccultorKind.Unknown;
		if (isStar) return EclipseOccultorKind.Star;
		if (hasSolidSurface) return hasAtmosphere ? EclipseOccultorKind.AtmosphericSolid : EclipseOccultorKind.AirlessSolid;
		return hasAtmosphere ? EclipseOccultorKind.GasGiant : EclipseOccultorKind.Unknown;
	}

	// Weight of MunGlow's airless limb: full while the occultor looks about as large as the Sun
	// (or smaller), fading out as it grows to several solar sizes.
	public static float BodyStyleWeight(EclipseOccultorKind kind, double sunAngularRadius, double moonAngularRadius) {
		if (kind != EclipseOccultorKind.AirlessSolid) return 0f;
		if (!(sunAngularRadius > 0) || !(moonAngularRadius > 0) || double.IsInfinity(moonAngularRadius)) return 0f;
		double ratio = moonAngularRadius / sunAngularRadius;
		return (float)(1.0 - GlowPhysics.Smooth(1.25, 3.0, ratio));
	}
}
