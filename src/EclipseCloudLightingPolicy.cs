using System;

public static class EclipseCloudLightingPolicy {
	// The experimental native EVE lighting is kept only for a real (not simulated) eclipse
	// in a partial phase; totality needs a body disc at least as large as the Sun's.
	public static bool KeepNative(bool nativePartialCloudLighting, bool previewEnabled, double obscuration,
		double sunDiameterDeg, double moonDiameterDeg) {
		if (!nativePartialCloudLighting || previewEnabled) return false;
		if (!GlowPhysics.Finite(obscuration) || obscuration <= 0) return false;
		bool totalPossible = !(sunDiameterDeg > 0 && moonDiameterDeg < sunDiameterDeg);
		return !totalPossible || obscuration < 0.99;
	}
}
