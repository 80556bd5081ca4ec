/*
 * Returns a star's flux at a distance, giving zero for a non-finite or non-positive distance.
 * Unless the mode is "Physical", a non-empty distance curve is sampled and clamped to zero or
 * more; otherwise GlowPhysics.Flux is used.
 */
using System;

public static class StellarFluxModel
{
    public static double Evaluate(DistanceCurve curve, double irradiance, double referenceDistance,
                                  double distance, string mode)
    {
        if (!GlowPhysics.Finite(distance) || distance <= 0.0) return 0.0;
        if (!string.Equals(mode, "Physical", StringComparison.OrdinalIgnoreCase) &&
            curve != null && curve.Count > 0)
        {
            double sampled = curve.Evaluate(distance);
            // A non-finite curve sample falls through to the physical model instead of being
            // returned.
            if (GlowPhysics.Finite(sampled)) return Math.Max(0.0, sampled);
        }
        return GlowPhysics.Flux(irradiance, referenceDistance, distance);
    }
}
