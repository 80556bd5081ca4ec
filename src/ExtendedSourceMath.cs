/*
 * Computes extended-source geometry and scattering peaks. DiscOffset spreads sample directions
 * around a ring on the unit hemisphere. Peak and CapPeak give the height of a forward lobe for a
 * point source and for a disc-shaped source. Broaden and Halo move an asymmetry value g towards
 * what a disc of a given angular radius supports. Halo can go through Broaden, which calls
 * CapPeak. No method keeps state, and all of them take their guards and clamps from GlowPhysics.
 */
using System;

/// <summary>Pure extended-source disc projections, kept independent of KSP/Unity.</summary>
public static class ExtendedSourceMath
{
    /// <summary>Cell-centre point on a ring of the unit hemisphere; z is the disc axis.</summary>
    public static void DiscOffset(int index, int count, double radius, out double x, out double y, out double z)
    {
        // A single sample, or a non-finite or non-positive radius, collapses to the axis point (0,
        // 0, 1).
        if (count <= 1 || !GlowPhysics.Finite(radius) || radius <= 0d) { x = y = 0d; z = 1d; return; }
        // The radius is clamped to a quarter turn, so rho never exceeds 1/√2 ≈ 0.707; for example,
        // radius π/6 gives 0.5/1.414 ≈ 0.354.
        var rho = Math.Sin(GlowPhysics.Clamp(radius, 0d, Math.PI / 2d)) / Math.Sqrt(2d);
        // The half step centres each sample in its cell, so count 4 gives π/4, 3π/4, 5π/4 and
        // 7π/4.
        var theta = 2d * Math.PI * ((index % count) + .5d) / count;
        x = rho * Math.Cos(theta); y = rho * Math.Sin(theta); z = Math.Sqrt(Math.Max(0d, 1d - rho * rho));
    }

    public static double Peak(double g)
    {
        // This is the Henyey-Greenstein forward peak (1+g)/(1−g)². Capping |g| at 0.999 keeps the
        // denominator nonzero; g 0.5 gives 1.5/0.25 = 6.
        g = GlowPhysics.Clamp(Math.Abs(g), 0d, .999d);
        return (1d + g) / ((1d - g) * (1d - g));
    }

    /// <summary>Upper envelope of patches within a spherical cap.</summary>
    public static double CapPeak(double g, double angularRadius)
    {
        g = GlowPhysics.Clamp(Math.Abs(g), 0d, .999d);
        var radius = GlowPhysics.Clamp(angularRadius, 0d, Math.PI / 2d);
        // This is 1 − cos(radius), written in half-angle form.
        var cosineBoundary = 2d * Math.Pow(Math.Sin(radius / 2d), 2d);
        var denominator = 1d - g;
        var minimum = Math.Sqrt(denominator * denominator + 2d * g * cosineBoundary);
        // At radius 0, minimum equals 1−g and the result reduces to Peak(g).
        return 2d * (1d + g) / (minimum * (denominator + minimum));
    }

    /// <summary>Monotonic homogenisation of the asymmetry towards the cap envelope.</summary>
    public static double Broaden(double g, double angularRadius, double strength)
    {
        if (!GlowPhysics.Finite(g) || !GlowPhysics.Finite(angularRadius) || !GlowPhysics.Finite(strength)) return 0d;
        // A zero strength or zero radius returns g unclamped.
        if (strength <= 0d || angularRadius <= 0d) return g;
        var sign = g < 0d ? -1d : 1d;
        var original = GlowPhysics.Clamp(Math.Abs(g), 0d, .999d);
        var envelope = CapPeak(original, angularRadius);
        // This inverts Peak: it is the g whose point peak equals the envelope, capped at the
        // original value. An envelope of 6 gives 1 − 4/8 = 0.5.
        var softened = GlowPhysics.Clamp(1d - 4d / (Math.Sqrt(8d * envelope + 1d) + 1d), 0d, original);
        return sign * (original + (softened - original) * GlowPhysics.Clamp(strength, 0d, 1d));
    }

    /// <summary>Blends the original value towards a sized halo component.</summary>
    public static double Halo(double original, double radius, double softening, string mode, double size, double weight)
    {
        if (!GlowPhysics.Finite(original) || !GlowPhysics.Finite(size) || !GlowPhysics.Finite(weight)) return 0d;
        if (weight <= 0d) return original;
        var soft = mode == "Soft" ? Broaden(original, radius, softening) : original;
        var action = mode == "Off" ? 0d : Math.Sign(soft) *
            GlowPhysics.Clamp(1d - (1d - Math.Abs(soft)) * GlowPhysics.Clamp(size, .25d, 4d), 0d, .999d);
        // Weight 0 keeps the original value; weight 1 gives the action value.
        return original + (action - original) * GlowPhysics.Clamp(weight, 0d, 1d);
    }
}
