using System;

public static class CloudLayerMath {
	// Linear 0..1 fade taking `seconds` end to end; lands exactly on 0 and 1.
	public static double Advance(double value, bool towardOne, double deltaSeconds, double seconds) {
		double target = towardOne ? 1 : 0;
		if (!GlowPhysics.Finite(value)) return target;
		value = GlowPhysics.Clamp(value, 0, 1);
		if (!(seconds > 0)) return target;
		double step = Math.Max(0, GlowPhysics.Finite(deltaSeconds) ? deltaSeconds : 0) / seconds;
		return towardOne ? Math.Min(1, value + step) : Math.Max(0, value - step);
	}

	// An old source fades out in half the transition, so the new one has the rest to come in.
	public static double SourceFadeSeconds(double transitionSeconds) {
		return GlowPhysics.Finite(transitionSeconds) ? Math.Max(0.05, transitionSeconds * 0.5) : 0.05;
	}

	public static double FadeScale(double previous, double current) {
		if (!(previous > 0) || !GlowPhysics.Finite(current)) return 0;
		return Math.Max(0, current / previous);
	}

	// Scale (<= 1) bringing the peak channel down to the ceiling.
	public static double ExposureScale(float peak, float ceiling) {
		if (!(peak > ceiling)) return 1;
		return float.IsInfinity(peak) ? 0 : Math.Max(0, ceiling) / peak;
	}

	public static double LunarWeight(float blend) {
		return GlowPhysics.Smooth(0, 1, blend);
	}

	public static double SolarWeight(float blend) {
		return 1 - LunarWeight(blend);
	}

	public static double DirectionWeight(float blend) {
		return LunarWeight(blend);
	}

	public static double AmbientWeight(double weight, double level) {
		double w = GlowPhysics.Finite(weight) ? GlowPhysics.Clamp(weight, 0, 1) : 0;
		return 1 + (level - 1) * w;
	}

	// The silver-lining strength is spread out (lowered further) by a wide source disc.
	public static double DiscEdgeWeight(double weight, double strength, double angularRadius) {
		double spread = GlowPhysics.Finite(angularRadius) ? 1 / (1 + Math.Max(0, angularRadius) / 0.1) : 1;
		return AmbientWeight(weight, Math.Max(0, strength) * spread);
	}

	public static int DetailMarchSteps(int nativeSteps, int requestedSteps, double weight) {
		if (requestedSteps <= 0) return Math.Max(1, nativeSteps);
		double w = GlowPhysics.Finite(weight) ? GlowPhysics.Clamp(weight, 0, 1) : 0;
		return Math.Max(1, (int)Math.Round(nativeSteps + (requestedSteps - nativeSteps) * w));
	}

	// Step size that keeps the native march distance with the new step count.
	public static double DetailStepSize(double nativeStepSize, int nativeSteps, int steps) {
		if (steps <= 0 || nativeSteps <= 0) return nativeStepSize;
		return nativeStepSize * nativeSteps / steps;
	}

	// Turns on above 0.2 night and off below 0.1, so it does not flicker at twilight.
	public static bool ReflectedWanted(bool current, bool sourceUseful, double night) {
		if (!sourceUseful || !GlowPhysics.Finite(night)) return false;
		return current ? night > 0.1 : night > 0.2;
	}
}
