using System;

// Meteor physics for MeteorShower and StarTwinkle: rates, brightness, colour, air.
internal static class MeteorMath {
	internal sealed class Night {
		public bool Shower, Storm;
		public double Zhr, RadiantLatitude, RadiantLongitude; // radiant in radians
	}

	// Head (core) and glow colours by composition class: white, yellow (Na), green (O/Mg, fast), blue-violet (fast, no oxygen), orange (slow, Fe).
	internal static readonly double[][] HeadColours = {
		new[] { 1.0, 0.97, 0.92 }, new[] { 1.0, 0.92, 0.7 }, new[] { 0.85, 1.0, 0.88 }, new[] { 0.86, 0.88, 1.0 }, new[] { 1.0, 0.8, 0.6 }
	};
	internal static readonly double[][] GlowColours = {
		new[] { 1.0, 0.85, 0.65 }, new[] { 1.0, 0.78, 0.35 }, new[] { 0.45, 1.0, 0.55 }, new[] { 0.62, 0.6, 1.0 }, new[] { 1.0, 0.5, 0.25 }
	};

	// SplitMix64 step; Unit maps a hash to [0, 1).
	private static ulong Mix(ulong x) {
		x += 0x9E3779B97F4A7C15UL;
		x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
		x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
		return x ^ (x >> 31);
	}
	private static double Unit(ulong h) { return (h >> 11) * (1.0 / 9007199254740992.0); }

	// Altitude (m, within 0..maxAltitude) where the falling pressure reaches target, by bisection.
	internal static double AltitudeForPressure(Func<double, double> pressureAt, double target, double maxAltitude) {
		if (!(maxAltitude > 0)) return 0;
		if (pressureAt(0) <= target) return 0;
		if (pressureAt(maxAltitude) >= target) return maxAltitude;
		double low = 0, high = maxAltitude;
		for (int i = 0; i < 50; i++) {
			double mid = 0.5 * (low + high);
			if (pressureAt(mid) > target) low = mid; else high = mid;
		}
		return 0.5 * (low + high);
	}

	// Entry speed scales with the square root of the summed potential (km^2/s^2).
	internal static double SpeedScale(double characteristic, double home) {
		if (!(characteristic > 0) || !(home > 0)) return 1;
		return Math.Max(0.2, Math.Min(3, Math.Sqrt(characteristic / home)));
	}

	// Luminous power goes about as v^3: magnitude change for a speed ratio, 0 at 1.
	internal static double MagnitudeShift(double speedScale) {
		return -7.5 * Math.Log10(Math.Max(0.05, speedScale));
	}

	// Per-channel sea-level optical depth: home depth scaled by surface pressure and by how much
	// bluer/redder the body's scattered ambient light is than home's, channel by channel.
	internal static double[] ExtinctionDepths(double[] homeTau, double[] bodyAmbient, double[] homeAmbient, double pressureRatio) {
		double bodyMean = 0, homeMean = 0;
		for (int i = 0; i < 3; i++) { bodyMean += Math.Max(0, bodyAmbient[i]); homeMean += Math.Max(0, homeAmbient[i]); }
		var result = new double[homeTau.Length];
		for (int i = 0; i < result.Length; i++) {
			double tint = 1;
			if (i < 3 && bodyMean > 1e-6 && homeMean > 1e-6 && homeAmbient[i] > 1e-6)
				tint = Math.Max(0.25, Math.Min(4, (Math.Max(0, bodyAmbient[i]) / bodyMean) / (homeAmbient[i] / homeMean)));
			result[i] = Math.Min(5, homeTau[i] * Math.Max(0, pressureRatio) * tint);
		}
		return result;
	}

	// Scintillation grows with the air column (pressure relative to home sea level): 0 in vacuum, 1 at home sea level, saturating.
	internal static double TwinkleStrength(double opticalDepth) {
		if (!(opticalDepth > 0)) return 0;
		return (1 - Math.Exp(-2 * opticalDepth)) / (1 - Math.Exp(-2));
	}

	// Atmospheric seeing factor (about 0.6..1.5 times normal), fixed per night with a slow drift over the hours.
	internal static double Seeing(long nightSeed, double hours) {
		ulong h = Mix((ulong)nightSeed ^ 0x5EE1A6UL);
		double baseline = Math.Exp(Math.Log(0.6) + Unit(h) * Math.Log(1.5 / 0.6));
		double drift = 1 + 0.15 * Math.Sin(2 * Math.PI * (hours / 4.7 + Unit(Mix(h))));
		return baseline * drift;
	}

	// Track through a luminous layer of vertical thickness depth entered at cosToRadiant to the vertical.
	internal static double PathLength(double depth, double cosToRadiant, double max) {
		return Math.Min(max, Math.Max(0, depth) / Math.Max(1e-3, cosToRadiant));
	}

	// Inverse of the truncated cumulative count N(<=m) ~ r^m on [brightest, faintest].
	internal static double SampleMagnitude(double u, double brightest, double faintest, double populationIndex) {
		u = GlowPhysics.Clamp(u, 0, 1);
		double span = faintest - brightest;
		if (Math.Abs(populationIndex - 1) < 1e-6 || populationIndex <= 0) return brightest + u * span;
		double log = Math.Log(populationIndex);
		return brightest + Math.Log(1 + u * (Math.Exp(log * span) - 1)) / log;
	}

	// Seconds to cover a track at the given speed, never less than a frame or two.
	internal static double Duration(double lengthMetres, double speedKmS) {
		return Math.Max(0.05, Math.Max(0, lengthMetres) / (Math.Max(0.5, speedKmS) * 1000));
	}

	// Rotates the hue by hueShift (fraction of the colour circle) and scales the value.
	internal static double[] Shade(double[] rgb, double hueShift, double brightness) {
		double r = rgb[0], g = rgb[1], b = rgb[2];
		double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), chroma = max - min, hue = 0;
		if (chroma > 1e-9) {
			if (max == r) hue = ((g - b) / chroma + 6) % 6;
			else if (max == g) hue = (b - r) / chroma + 2;
			else hue = (r - g) / chroma + 4;
		}
		hue = ((hue / 6 + hueShift) % 1 + 1) % 1 * 6;
		double x = chroma * (1 - Math.Abs(hue % 2 - 1)), m = min;
		double[] c;
		switch ((int)hue) {
			case 0: c = new[] { chroma, x, 0.0 }; break;
			case 1: c = new[] { x, chroma, 0.0 }; break;
			case 2: c = new[] { 0.0, chroma, x }; break;
			case 3: c = new[] { 0.0, x, chroma }; break;
			case 4: c = new[] { x, 0.0, chroma }; break;
			default: c = new[] { chroma, 0.0, x }; break;
		}
		double scale = Math.Max(0, brightness);
		return new[] { (c[0] + m) * scale, (c[1] + m) * scale, (c[2] + m) * scale };
	}

	// Composition class (index into HeadColours/GlowColours): green and violet need speed, orange and yellow slowness.
	internal static int ColourClass(double u, double speed, bool oxygen) {
		double fast = GlowPhysics.Clamp((speed - 20) / 50, 0, 1);
		var weights = new[] { 0.45, 0.05 + 0.25 * (1 - fast), oxygen ? 0.35 * fast : 0, 0.05 + (oxygen ? 0.07 : 0.35) * fast, 0.3 * (1 - fast) };
		double total = 0;
		foreach (var w in weights) total += w;
		double pick = GlowPhysics.Clamp(u, 0, 1) * total;
		for (int i = 0; i < weights.Length; i++) { pick -= weights[i]; if (pick < 0) return i; }
		return weights.Length - 1;
	}

	// Wake colour: oxygen's green line for fast meteors in oxygen air, nitrogen pink-violet for fast ones without, else orange to yellow.
	internal static double[] TailColour(double u, double speed, bool oxygen) {
		u = GlowPhysics.Clamp(u, 0, 1);
		double fast = GlowPhysics.Clamp((speed - 30) / 40, 0, 1), chance = oxygen ? 0.8 * fast : 0.5 * fast;
		if (u < chance) return oxygen ? new[] { 0.5, 1.0, 0.55 } : new[] { 0.9, 0.55, 1.0 };
		double t = chance < 1 ? (u - chance) / (1 - chance) : 0;
		return new[] { 1.0, 0.45 + 0.27 * t, 0.22 + 0.18 * t };
	}

	internal static double Flux(double magnitude) { return Math.Pow(10, -0.4 * magnitude); }

	// Absolute meteor magnitudes are quoted at 100 km.
	internal static double ApparentMagnitude(double magnitude, double distanceMetres) {
		return magnitude + 5 * Math.Log10(Math.Max(1, distanceMetres) / 100000);
	}

	// Sun elevation in radians: 0 above -4 degrees, 1 below -16 (astronomical dark), smooth between.
	internal static double Darkness(double sunElevation) {
		return GlowPhysics.Smooth(4, 16, -sunElevation * 180 / Math.PI);
	}

	// Showers recur in blocks of 12 nights: about half the blocks hold one, peaking on one night and
	// fading over a few nights either side; a few peaks are storms. Deterministic per night and world.
	internal static Night ForNight(long nightIndex, int seed) {
		const long Block = 12;
		long block = nightIndex >= 0 ? nightIndex / Block : (nightIndex + 1) / Block - 1;
		ulong h = Mix((ulong)block * 0x2545F4914F6CDD1DUL ^ (ulong)(uint)seed);
		var night = new Night();
		if (Unit(h) >= 0.5) return night;
		ulong h2 = Mix(h), h3 = Mix(h2), h4 = Mix(h3), h5 = Mix(h4), h6 = Mix(h5);
		long peak = block * Block + 2 + (long)(Unit(h2) * (Block - 4));
		double peakZhr = 15 * Math.Exp(Unit(h3) * Math.Log(8)), distance = Math.Abs(nightIndex - peak);
		double zhr = peakZhr * Math.Exp(-distance / 1.3);
		if (zhr < 5) return night;
		night.Shower = true;
		night.Zhr = zhr;
		if (distance == 0 && Unit(h4) < 0.08) { night.Storm = true; night.Zhr = 1000 * Math.Exp(Unit(Mix(h6)) * Math.Log(4)); }
		night.RadiantLatitude = Math.Asin(2 * Unit(h5) - 1);
		night.RadiantLongitude = 2 * Math.PI * Unit(h6);
		return night;
	}

	// Meteors per hour: sporadicPerHour * darkness, plus ZHR * sin(radiant altitude) * darkness for a shower
	// whose radiant is up. localTime (0 noon, 0.5 midnight) is implied by the radiant altitude already.
	internal static double HourlyRate(Night night, double localTime, double radiantAltitude, double darkness, double sporadicPerHour) {
		darkness = GlowPhysics.Clamp(darkness, 0, 1);
		double rate = Math.Max(0, sporadicPerHour) * darkness;
		if (night != null && night.Shower && radiantAltitude > 0) rate += night.Zhr * Math.Sin(Math.Min(Math.PI / 2, radiantAltitude)) * darkness;
		return rate;
	}

	// Kasten-Young relative air mass for an elevation in radians, about 38 at the horizon.
	internal static double AirMass(double elevation) {
		double degrees = Math.Max(0, Math.Min(90, elevation * 180 / Math.PI));
		return Math.Min(38, 1 / (Math.Sin(degrees * Math.PI / 180) + 0.50572 * Math.Pow(degrees + 6.07995, -1.6364)));
	}

	internal static double Transmission(double tau, double airMass, double pressureRatio) {
		return Math.Exp(-Math.Max(0, tau) * airMass * Math.Max(0, pressureRatio));
	}

	// Classical single-body light curve I = 9/4 x (1 - x/3)^2 with x the air pressure over the
	// pressure at peak, growing exponentially along the track: 0 at both ends, 1 at the peak (s ~ 0.62).
	internal static double LightCurve(double s) {
		if (s <= 0 || s >= 1) return 0;
		const double k = 2.5;
		double x = 3 * (Math.Exp(k * s) - 1) / (Math.Exp(k) - 1), y = 1 - x / 3;
		return 2.25 * x * y * y;
	}

	// Terminal flash: a narrow bump peaking at s = 0.9.
	internal static double TerminalFlare(double s) {
		if (s <= 0 || s >= 1) return 0;
		double x = (s - 0.9) / 0.035;
		return Math.Exp(-x * x);
	}
}
