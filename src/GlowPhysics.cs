/*
 * Collects the scalar formulas the glow code uses. These cover inverse-square flux and
 * reflected-disc brightness scaled to fixed reference constants, horizon geometry, smoothing and
 * exponential blend factors, source-switch hysteresis and a soft highlight limiter. Each method
 * guards its inputs with Finite and Clamp and returns a neutral value, mostly 0 and sometimes 1,
 * for bad input. No method keeps state.
 */
using System;

/// <summary>Pure, side-effect-free reference calculations.</summary>
public static class GlowPhysics
{
    public const double ReferenceDistance = 1.3599840256e10;
    public const double ReferenceIrradiance = 1360d;
    public const double ReferenceAlbedo = .12d;
    public const double ReferenceAngularRadius = 1d / 60d;
    public const double ReferenceReflectedFraction = 1d / 30000d;

    public static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    public static double Clamp(double v, double a, double b) { return Math.Max(a, Math.Min(b, v)); }
    public static double Smooth(double a, double b, double v)
    {
        // A degenerate or inverted range becomes a hard step at b.
        if (b <= a) return v >= b ? 1 : 0;
        // Smoothstep: v halfway between a and b gives 0.5.
        var x = Clamp((v - a) / (b - a), 0, 1); return x * x * (3 - 2 * x);
    }
    public static double Flux(double irradiance, double referenceDistance, double distance)
    {
        if (!Finite(irradiance) || !Finite(referenceDistance) || !Finite(distance) ||
            irradiance <= 0 || referenceDistance <= 0 || distance <= 0) return 0;
        var relative = referenceDistance / distance;
        // Irradiance equal to ReferenceIrradiance at referenceDistance gives 1; twice that
        // distance gives 0.25.
        return irradiance / ReferenceIrradiance * relative * relative;
    }
    /// <summary>Illuminated apparent-disc flux relative to the reference body.</summary>
    public static double Reflected(double incident, double albedo, double radius, double distance, double phase)
    {
        if (!Finite(incident) || !Finite(albedo) || !Finite(radius) || !Finite(distance) || !Finite(phase) ||
            incident <= 0 || radius <= 0 || distance <= radius) return 0;
        // Size is the angular radius in units of ReferenceAngularRadius, so ReferenceAlbedo, size
        // 1 and phase 1 return the incident value unchanged.
        var size = radius / distance / ReferenceAngularRadius;
        return incident * Clamp(albedo, 0, 1) / ReferenceAlbedo * size * size * Clamp(phase, 0, 1);
    }
    /// <summary>Illuminated apparent-disc irradiance, before a renderer applies its own normalization.</summary>
    public static double SecondaryIrradiance(double incident, double albedo, double radius, double distance, double phase)
    {
        if (!Finite(incident) || !Finite(albedo) || !Finite(radius) || !Finite(distance) || !Finite(phase) ||
            incident <= 0 || radius <= 0 || distance <= radius) return 0;
        var angularRadius = radius / distance;
        // Unlike Reflected, no reference albedo or angular size divides this result.
        return incident * Clamp(albedo, 0, 1) * angularRadius * angularRadius * Clamp(phase, 0, 1);
    }
    /// <summary>Horizon dip in degrees for an observer at the given radius.</summary>
    public static double HorizonDip(double radius, double observerRadius)
    {
        // The negated comparisons also reject NaN.
        if (!(radius > 0) || !(observerRadius >= radius)) return 0;
        // An observer at twice the radius sees acos(0.5) = 60°.
        return Math.Acos(Clamp(radius / observerRadius, 0, 1)) * 180 / Math.PI;
    }
    /// <summary>
    /// dt equal to seconds gives 1 − e⁻¹ ≈ 0.632. A negative dt gives 0, and seconds is floored at
    /// 1 ms.
    /// </summary>
    public static double Alpha(double dt, double seconds) { return 1 - Math.Exp(-Math.Max(0, dt) / Math.Max(1e-3, seconds)); }
    public static bool ReplaceSource(double current, double candidate, double margin)
    {
        // Hysteresis: with margin 0.1 and current 2, only a candidate above 2.2 replaces it. A
        // non-positive current accepts any positive candidate.
        return candidate > 0 && (current <= 0 || candidate > current * (1d + Math.Max(0, margin)));
    }

    /// <summary>Pure minor-body retention: zero, or a smooth fraction reaching full influence at the threshold.</summary>
    public static double ContributionWeight(double flux, double threshold)
    {
        if (!Finite(flux) || flux <= 0 || !Finite(threshold)) return 0;
        if (threshold <= 0) return 1;
        // The weight ramps from 10% of the threshold up to the threshold. With threshold 1 and
        // flux 0.55, x is 0.5 and the weight is 0.5.
        return Smooth(threshold * .1, threshold, flux);
    }

    /// <summary>1 well above the limb; softening lowers the strength as the source nears the limb.</summary>
    public static double HorizonExtinctionStrength(double elevationAboveLimb, double softening)
    {
        if (!Finite(elevationAboveLimb) || !Finite(softening)) return 1;
        // At elevation 0 with softening 0.5 the strength is 0.5; from 12 upward it is 1. Softening
        // is capped at 0.75, so the strength never drops below 0.25.
        return 1 - Clamp(softening, 0, .75) * (1 - Smooth(0, 12, elevationAboveLimb));
    }

    /// <summary>Monotone core-preserving highlight limit; tends asymptotically to the ceiling.</summary>
    public static double HighlightScale(double peak, double knee, double ceiling)
    {
        if (!Finite(peak) || !Finite(knee) || !Finite(ceiling) || peak < 0) return 0;
        knee = Math.Max(0, knee);
        // Forcing ceiling above knee keeps range positive for the division below.
        ceiling = Math.Max(knee + .01, ceiling);
        if (peak <= knee) return 1;
        var range = ceiling - knee;
        // peak × scale equals knee + range(1 − e^(−excess/range)), which approaches the ceiling.
        // With knee 1, ceiling 2 and peak 2, the scale is (1 + 0.632)/2 ≈ 0.816.
        return (knee + range * (1 - Math.Exp(-(peak - knee) / range))) / peak;
    }

    public static double GeometricAlbedo(double value, bool bond) { return Clamp(value, 0, 1) * (bond ? 2d / 3d : 1d); }
    public static bool RadianceChanged(double before, double after)
    {
        // This reports a change only above 1% of the larger magnitude, with an absolute floor of
        // 1e-10.
        return Math.Abs(after - before) > Math.Max(1e-10, Math.Max(Math.Abs(before), Math.Abs(after)) * .01);
    }

    /// <summary>Squared angular radius of a small sphere. Exactly zero inside its radius.</summary>
    public static double AngularArea(double radius, double distance)
    {
        // The result is zero when the distance is at or inside the radius, or when the radius is
        // not positive.
        var angularRadius = distance > radius && radius > 0 ? radius / distance : 0;
        return angularRadius * angularRadius;
    }
}
