/*
 * Computes how much light gets through a straight path in an exponentially thinning atmosphere
 * around a spherical ground. Column integrates relative density along the path. Transmission turns
 * that into a per-channel factor. DiscTransmission samples rows of a source disc, calls both for
 * each row, and averages the results by chord width.
 */
using System;

public static class AtmosphereMath
{
    public static double Column(double radius, double cosine,
        double ground, double topHeight, double scaleHeight, double distance)
    {
        // -1 marks a bad start or a path blocked by ground, and DiscTransmission skips such rows.
        if (ground <= 0 || radius < ground || distance <= 0) return -1.0;
        cosine = Math.Max(-1.0, Math.Min(1.0, cosine));
        var projection = radius * cosine;
        // entry is the closest approach to the centre, clamped to the path; its squared radius
        // tests for ground contact, with 0.01 slack for grazing rays.
        var entry = Math.Max(0.0, Math.Min(distance, -projection));
        var entryRadiusSquared = radius * radius + 2.0 * projection * entry
            + entry * entry;
        if (entryRadiusSquared < ground * ground - 0.01) return -1.0;
        if (topHeight <= 0 || scaleHeight <= 0) return 0.0;

        var topRadius = ground + topHeight;
        // Path hits the top sphere at -projection ± sqrt(root); a non-positive root means it
        // misses the atmosphere.
        var root = projection * projection + topRadius * topRadius - radius * radius;
        if (root <= 0) return 0.0;

        var halfChord = Math.Sqrt(root);

        var start = Math.Max(0.0, -projection - halfChord);
        var end = Math.Min(distance, -projection + halfChord);
        if (end <= start) return 0.0;

        // Simpson's rule over 256 intervals; dividing by scaleHeight gives the column in scale
        // heights, so a vertical path from the ground through a tall atmosphere yields about 1.
        const int Nd = 256;
        var h = (end - start) / Nd;
        var sum = 0.0;
        for (var i = 0; i <= Nd; ++i)
        {
            var d = start + i * h;
            var rd = radius * radius + 2.0 * projection * d + d * d;
            var altitude = Math.Max(0.0, Math.Sqrt(rd) - ground);
            var value = Math.Exp(-altitude / scaleHeight);
            sum += value * (i == 0 || i == Nd ? 1 : i % 2 == 0 ? 2 : 4);
        }
        return sum * h / (3.0 * scaleHeight);
    }

    public static double Transmission(double excessColumn,
        double opticalDepth, double strength)
    {
        // Negative inputs count as zero, e.g. column 2, depth 0.5, strength 1 gives exp(-1) ≈
        // 0.37.
        return Math.Exp(-Math.Max(0.0, excessColumn)
            * Math.Max(0.0, opticalDepth)
            * Math.Max(0.0, strength));
    }

    public static double[] DiscTransmission(double radius, double cosine,
        double ground, double topHeight, double scaleHeight, double distance,
        double angularRadius, double red, double green, double blue,
        double strength, int samples)
    {
        var result = new double[3];
        if (radius < ground || ground <= 0 || distance <= 0) return result;

        cosine = Math.Max(-1.0, Math.Min(1.0, cosine));
        angularRadius = Math.Max(0.0, Math.Min(Math.PI / 2.0, angularRadius));
        var center = Math.Asin(cosine);
        var lower = -Math.Acos(Math.Min(1.0, ground / radius));
        // lowerCos places the horizon on the disc's diameter in radius units, e.g. center 0, lower
        // -0.01, radius 0.02 gives -0.5, so only the upper three quarters are sampled.
        var lowerCos = angularRadius <= 1e-8 ? -1.0
            : Math.Max(-1.0, (lower - center) / angularRadius);
        var opaque = lowerCos >= 1.0
            || (angularRadius <= 1e-8 && center < lower - 1e-8);
        if (opaque) return result;
        var count = angularRadius < 0.002
            && center - angularRadius > lower + 0.01 || angularRadius <= 1e-8
            ? 1 : Math.Max(4, Math.Min(64, samples));
        var coverage = 0.0;
        for (var i = 0; i < count; ++i)
        {
            var u = count == 1 ? 0.0
                : lowerCos + (1.0 - lowerCos) * (i + 0.5) / count;
            // Rows are weighted by chord width.
            var weight = count == 1 ? 1.0
                : Math.Sqrt(Math.Max(0.0, 1.0 - u * u));
            var h = Math.Max(-Math.PI / 2.0, Math.Min(Math.PI / 2.0,
                center + angularRadius * u));
            var column = Column(radius, Math.Sin(h), ground, topHeight,
                scaleHeight, distance);
            if (column < 0) continue;
            coverage += weight;
            result[0] += weight * Transmission(column, red, strength);
            result[1] += weight * Transmission(column, green, strength);
            result[2] += weight * Transmission(column, blue, strength);
        }
        // Averages over unblocked rows only; if every row is blocked the result stays zero.
        if (coverage > 0)
            for (var i = 0; i < 3; ++i) result[i] /= coverage;
        return result;
    }
}
