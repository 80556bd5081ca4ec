using System;

/// <summary>
/// Solar eclipse disc geometry, limb-darkened hidden flux, dusk and cloud
/// effects for deep eclipses, and altitude fades for atmosphere effects.
/// </summary>
public static class SolarEclipseMath {
    public const double StockKerbolRadiusMeters = 2.616e8;
    public const double PhotosphereLimbDarkening = 0.6;

    public static bool UsesStockKerbolRadiusCorrection(
        string starName,
        double nativeRadius,
        string observerBodyName,
        double observerBodyRadius,
        double starDistance) {
        return false;
    }

    public static double EffectiveStarRadius(
        string starName,
        double nativeRadius,
        string observerBodyName,
        double observerBodyRadius,
        double starDistance) {
        return nativeRadius;
    }

    public struct DiscEclipse
    {
        public float obscuration;      // disc overlap of moon and sun
        public float sunAngularRadius;
        public float moonAngularRadius;
        public float separation;
        public bool totality;          // moon disc entirely covers the sun disc
        public bool annular;           // smaller moon disc lies entirely inside the sun disc
    }

    public static DiscEclipse Evaluate(double sunDistance, double sunRadius, double moonDistance, double moonRadius, double separation)
    {
        DiscEclipse eclipse = new DiscEclipse();
        // Any non-finite input, a non-positive radius, an observer inside either body, or a moon
        // not nearer than the sun returns the all-zero struct.
        if (!GlowPhysics.Finite(sunDistance) || !GlowPhysics.Finite(moonDistance) || !GlowPhysics.Finite(sunRadius) || !GlowPhysics.Finite(moonRadius) || !GlowPhysics.Finite(separation) || sunRadius <= 0.0 || moonRadius <= 0.0 || sunDistance <= sunRadius || moonDistance <= moonRadius || moonDistance >= sunDistance)
            return eclipse;
        double sunAngular = Math.Asin(GlowPhysics.Clamp(sunRadius / sunDistance, 0.0, 1.0));
        double moonAngular = Math.Asin(GlowPhysics.Clamp(moonRadius / moonDistance, 0.0, 1.0));
        // A negative separation is treated as centred discs.
        separation = Math.Max(0.0, separation);
        eclipse.sunAngularRadius = (float)sunAngular;
        eclipse.moonAngularRadius = (float)moonAngular;
        eclipse.separation = (float)separation;
        eclipse.obscuration = (float)MoonMath.Overlap(sunAngular, moonAngular, separation);
        eclipse.totality = separation + sunAngular <= moonAngular;
        eclipse.annular = moonAngular < sunAngular && separation + moonAngular <= sunAngular;
        return eclipse;
    }

    /// <summary>
    /// Fraction of the limb-darkened solar flux hidden by the moon disc, from
    /// the angular radii and their separation. Intensity follows
    /// I(r) = 1-u(1-sqrt(1-r^2)). Returns 1 when the moon covers the whole sun disc.
    /// </summary>
    public static double FluxObscuration(double sunAngularRadius, double moonAngularRadius, double separation, double limbDarkening)
    {
        double rs = sunAngularRadius;
        double rm = moonAngularRadius;
        double d = separation;
        if (!GlowPhysics.Finite(rs) || !GlowPhysics.Finite(rm) || !GlowPhysics.Finite(d) || !GlowPhysics.Finite(limbDarkening) || rs <= 0.0 || rm <= 0.0)
            return 0.0;
        d = Math.Abs(d);
        if (d >= rs + rm)
            return 0.0;
        if (d + rs <= rm)
            return 1.0;
        double u = GlowPhysics.Clamp(limbDarkening, 0.0, 1.0);
        // This integrates I(r)·r over the disc, with the common 2π factor dropped here and in
        // every ring term. For u = 0.6 it gives rs²·(0.2 + 0.2) = 0.4·rs².
        double totalFlux = rs * rs * ((1.0 - u) * 0.5 + u / 3.0);
        // Rings outside [d-rm, d+rm] are either untouched or wholly inside the moon, so only this
        // band needs the numeric part.
        double lower = Math.Max(0.0, d - rm);
        double upper = Math.Min(rs, d + rm);
        double flux = 0.0;
        // Central part of the sun disc lying wholly inside the moon.
        if (rm > d) {
            // Rings with r < rm-d lie fully inside the moon and have a closed form. Raising lower
            // afterwards keeps them from being counted twice.
            double split = Math.Min(rs, rm - d);
            flux += CentralDiscFlux(split, rs, u);
            lower = Math.Max(lower, split);
        }
        // Rings partly covered by the moon, integrated numerically.
        if (upper > lower) {
            // This is a midpoint rule over 256 rings, so r is never 0 inside the loop.
            const int bins = 256;
            double step = (upper - lower) / bins;
            for (int i = 0; i < bins; i++) {
                double r = lower + (i + 0.5) * step;
                double x = r / rs;
                double mu = Math.Sqrt(Math.Max(0.0, 1.0 - x * x));
                // The law of cosines gives the half-angle of the ring inside the moon, divided by
                // π to get the covered fraction. The clamp absorbs rounding. When d = 0, the
                // central branch lifts lower to upper, so this division never sees d = 0.
                double arc = Math.Acos(GlowPhysics.Clamp((r * r + d * d - rm * rm) / (2.0 * r * d), -1.0, 1.0)) / Math.PI;
                flux += (1.0 - u * (1.0 - mu)) * r * arc * step;
            }
        }
        if (!(totalFlux > 0.0))
            return 0.0;
        return GlowPhysics.Clamp(flux / totalFlux, 0.0, 1.0);
    }

    // Limb-darkened flux of the central sun disc of radius r, in closed form.
    static double CentralDiscFlux(double r, double rs, double u)
    {
        if (r <= 0.0)
            return 0.0;
        double x = Math.Min(1.0, r / rs);
        double mu = Math.Sqrt(Math.Max(0.0, 1.0 - x * x));
        // This is the same integrand as totalFlux, taken in closed form from 0 to r.
        return (1.0 - u) * r * r * 0.5 + u * rs * rs * (1.0 - mu * mu * mu) / 3.0;
    }

    /// <summary>
    /// Largest fraction of the sun disc the moon disc can cover:
    /// the squared radius ratio, capped at 1.
    /// </summary>
    public static float MaximumCoverage(double sunAngularRadius, double moonAngularRadius)
    {
        if (!GlowPhysics.Finite(sunAngularRadius) || !GlowPhysics.Finite(moonAngularRadius) || sunAngularRadius <= 0.0 || moonAngularRadius <= 0.0)
            return 0f;
        // A moon 0.9 times the sun's radius gives 0.81.
        double scale = Math.Min(1.0, moonAngularRadius / sunAngularRadius);
        return (float)(scale * scale);
    }

    /// <summary>
    /// Dusk phase for display. When the moon disc is smaller than the sun disc,
    /// the phase is raised towards 0.36 as the overlap nears its maximum,
    /// scaled by how much of the sun the moon can cover at most.
    /// </summary>
    public static float VisualDuskPhase(
        double obscuration,
        double sunAngularRadius,
        double moonAngularRadius) {
        if (!GlowPhysics.Finite(obscuration) ||
            !GlowPhysics.Finite(sunAngularRadius) ||
            !GlowPhysics.Finite(moonAngularRadius) ||
            sunAngularRadius <= 0.0 || moonAngularRadius <= 0.0)
            return 0f;
        double stock = DuskPhase(obscuration);
        double maxFraction = MaximumCoverage(sunAngularRadius, moonAngularRadius);
        // A moon at least as large as the sun can reach full cover, so the plain ramp applies.
        if (maxFraction <= 0.0 || sunAngularRadius <= moonAngularRadius)
            return (float)stock;
        // An annular eclipse never reaches the 0.99 needed by DuskPhase, so depth is measured
        // against the attainable maximum. For example, 0.80 of a possible 0.81 gives a ratio of
        // about 0.988.
        double deepStart = GlowPhysics.Smooth(0.77, 0.995, GlowPhysics.Clamp(obscuration / maxFraction, 0.0, 1.0));
        // A thin ring (maxFraction below 0.35) gets no extra dusk; from 0.70 upward it gets the
        // full 0.36.
        double thickness = GlowPhysics.Smooth(0.35, 0.70, maxFraction);
        return (float)Math.Max(stock, 0.36 * deepStart * thickness);
    }

    /// <summary>
    /// Fades from 1 below 5% of the atmosphere depth to 0 at its top.
    /// </summary>
    public static float AtmosphereFade(double altitude, double atmosphereDepth)
    {
        if (atmosphereDepth <= 0.0 || !GlowPhysics.Finite(atmosphereDepth) || !GlowPhysics.Finite(altitude))
            return 0f;
        // Negative altitudes count as ground level.
        return (float)(1.0 - GlowPhysics.Smooth(atmosphereDepth * 0.05, atmosphereDepth, Math.Max(0.0, altitude)));
    }

    /// <summary>
    /// 1 near the ground, fading to 0 between 8% and 25% of the atmosphere depth.
    /// </summary>
    public static float SurfaceHorizon(double altitude, double atmosphereDepth)
    {
        if (atmosphereDepth <= 0.0 || !GlowPhysics.Finite(atmosphereDepth) || !GlowPhysics.Finite(altitude))
            return 0f;
        return (float)(1.0 - GlowPhysics.Smooth(atmosphereDepth * 0.08, atmosphereDepth * 0.25, Math.Max(0.0, altitude)));
    }

    /// <summary>Rises from 0 at 10% to 1 at 45% of the atmosphere depth.</summary>
    public static float OrbitalLimb(double altitude, double atmosphereDepth)
    {
        if (atmosphereDepth <= 0.0 || !GlowPhysics.Finite(atmosphereDepth) || !GlowPhysics.Finite(altitude))
            return 0f;
        return (float)GlowPhysics.Smooth(atmosphereDepth * 0.1, atmosphereDepth * 0.45, Math.Max(0.0, altitude));
    }

    /// <summary>
    /// Smooth ramp from 0 at 99% obscuration to 1 at 99.97% obscuration.
    /// </summary>
    public static double DuskPhase(double obscuration)
    {
        if (!GlowPhysics.Finite(obscuration))
            return 0.0;
        return GlowPhysics.Smooth(0.99, 0.9997, GlowPhysics.Clamp(obscuration, 0.0, 1.0));
    }

    /// <summary>
    /// Extra cloud opacity during a deep eclipse, at most a third of the
    /// clamped strength, following the dusk phase.
    /// </summary>
    public static double CloudFill(double obscuration, double strength)
    {
        if (!GlowPhysics.Finite(obscuration) || !GlowPhysics.Finite(strength))
            return 0.0;
        return 0.33 * GlowPhysics.Clamp(strength, 0.0, 1.0) * DuskPhase(obscuration);
    }
}
