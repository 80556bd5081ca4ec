/// <summary>
/// Provides two fixed look parameter sets and a range check for them. Each preset getter builds a
/// fresh struct, so callers may change their copy freely.
/// </summary>
public static class VisualLookPresets
{
    public struct Look
    {
        public string Name;
        public float AureoleBrightness, AureoleWidth, AureoleFalloff, AureoleWarmth, AureoleCeiling;
        public float RimBrightness, RimCeiling;
        public float DiscBrightness, DiscKnee, DiscCeiling;
    }

    public static Look Realistic
    {
        get { return new Look {
            Name = "Realistic",
            AureoleBrightness = 0.8f, AureoleWidth = 1.0f, AureoleFalloff = 1.2f,
            AureoleWarmth = 0f, AureoleCeiling = 0.05f,
            RimBrightness = 5.0f, RimCeiling = 0.08f,
            DiscBrightness = 1.0f, DiscKnee = 0.9f, DiscCeiling = 1.3f
        }; }
    }

    public static Look Cinematic
    {
        get { return new Look {
            Name = "Cinematic",
            AureoleBrightness = 2.0f, AureoleWidth = 1.6f, AureoleFalloff = 0.85f,
            AureoleWarmth = 0.25f, AureoleCeiling = 0.1f,
            RimBrightness = 10.0f, RimCeiling = 0.16f,
            DiscBrightness = 1.2f, DiscKnee = 1.0f, DiscCeiling = 1.8f
        }; }
    }

    /// <summary>
    /// Every field must lie within its inclusive range, and the disc ceiling must exceed the knee
    /// by at least 0.05. Example: Realistic has knee 0.9 and ceiling 1.3, so 1.3 ≥ 0.95 passes.
    /// </summary>
    public static bool WithinSettingsRanges(Look look)
    {
        return In(look.AureoleBrightness, 0.0, 20.0)
            && In(look.AureoleWidth,      0.25, 6.0)
            && In(look.AureoleFalloff,    0.25, 3.0)
            && In(look.AureoleWarmth,     0.0, 1.0)
            && In(look.AureoleCeiling,    0.0, 0.5)
            && In(look.RimBrightness,     0.0, 32.0)
            && In(look.RimCeiling,        0.0, 1.0)
            && In(look.DiscBrightness,    0.0, 5.0)
            && In(look.DiscKnee,          0.25, 8.0)
            && In(look.DiscCeiling,       0.3, 16.0)
            && look.DiscCeiling >= look.DiscKnee + 0.05f;
    }

    private static bool In(double v, double lo, double hi)
    {
        // Floats are widened to double. NaN is rejected outright, and infinities fail the bounds.
        return !double.IsNaN(v) && v >= lo && v <= hi;
    }
}
