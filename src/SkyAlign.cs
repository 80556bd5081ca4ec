/*
 * Finds the 3x3 matrix that best lines up sampled sky directions and their values with an
 * equirectangular star map. Align thins and standardises the samples and builds a standardised
 * reference from 4000 lattice points read through Lookup. A weighted pole is found for each set.
 * Every turn about the sample pole that takes one pole onto the other is then scored with
 * Correlate. The best candidate is refined by small greedy rotations about the coordinate axes,
 * then passed to SkySolver.Polar.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Recovers a camera attitude by maximising the correlation between sampled
/// sky luminance and the star-map luminance seen through a candidate rotation.
/// </summary>
public static class SkyAlign {
    public sealed class Result {
        public double[,] M = SkySolver.Identity();
        public double Correlation;
        public double Determinant;
        public bool Found;
    }

    /// <summary>Bilinear lookup of the equirectangular map; columns wrap, rows clamp.</summary>
    public static double Lookup(float[] map, int w, int h, double[] c) {
        // The z component is clamped to [-1,1] so that a direction slightly longer than unit
        // length does not make Asin return NaN.
        double altitude = Math.Asin(Math.Max(-1.0, Math.Min(1.0, c[2]))) * 180.0 / Math.PI;
        double azimuth = Math.Atan2(c[1], c[0]) * 180.0 / Math.PI;
        if (azimuth < 0.0) azimuth += 360.0;
        // Longitude runs opposite to azimuth, offset by 180: azimuth 0 gives 180, 90 gives 90, 270
        // gives 270 (from -90). The double modulo is needed because C# % keeps the sign of the
        // dividend.
        double lon = ((180.0 - azimuth) % 360.0 + 360.0) % 360.0;
        double lat = 90.0 - altitude;
        // The -0.5 puts pixel centres on integer coordinates: with w=360, lon 0.5 gives fx=0,
        // which reads column 0 exactly.
        double fx = lon / 360.0 * w - 0.5;
        double fy = lat / 180.0 * h - 0.5;
        int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
        double wx = fx - x0, wy = fy - y0;
        // Rows clamp at the poles, while columns wrap: fx=-0.5 gives x0=-1, so x0m=w-1 and x1m=0
        // blend the last and first columns.
        int y0c = Math.Max(0, Math.Min(h - 1, y0));
        int y1c = Math.Max(0, Math.Min(h - 1, y0 + 1));
        int x0m = ((x0 % w) + w) % w, x1m = (x0m + 1) % w;
        double a = map[x0m + y0c * w] * (1 - wx) + map[x1m + y0c * w] * wx;
        double b = map[x0m + y1c * w] * (1 - wx) + map[x1m + y1c * w] * wx;
        return a * (1 - wy) + b * wy;
    }

    /// <summary>
    /// values must be index-aligned with dirs. With fewer than 50 directions the default Result
    /// comes back, with identity M and Found false.
    /// </summary>
    public static Result Align(IList<double[]> dirs, IList<double> values,
        float[] map, int w, int h, int maxSamples = 3000, int requiredHandedness = 0) {
        Result result = new Result();
        int total = dirs.Count;
        if (total < 50) return result;
        // maxSamples is an approximate cap: 7000 directions give stride 2 and keep 3500 samples.
        int stride = Math.Max(1, total / maxSamples);
        List<double[]> d = new List<double[]>();
        List<double> v = new List<double>();
        for (int i = 0; i < total; i += stride) { d.Add(dirs[i]); v.Add(values[i]); }
        // Once v has zero mean and unit spread, Correlate's sxy/n divided by the map's standard
        // deviation is the Pearson correlation, and the map side needs no centring.
        Standardise(v);

        // probes: a fixed Fibonacci lattice over the sphere
        List<double[]> probes = new List<double[]>();
        List<double> sample = new List<double>();
        int m = 4000;
        for (int i = 0; i < m; i++) {
            // Slices are equal in z, and each step turns by the golden angle, so points spread
            // evenly over the sphere.
            double z = 1.0 - 2.0 * (i + 0.5) / m;
            double r = Math.Sqrt(1.0 - z * z);
            double th = Math.PI * (1.0 + Math.Sqrt(5.0)) * i;
            double[] dir = { r * Math.Cos(th), r * Math.Sin(th), z };
            probes.Add(dir);
            sample.Add(Lookup(map, w, h, dir));
        }
        Standardise(sample);

        // Each pole is the smallest-eigenvector axis of the bright-weighted scatter, the normal of
        // the plane where the bright excess lies.
        double[] poleC = Pole(d, v);
        double[] poleS = Pole(probes, sample);
        double best = -2.0;
        double[,] bestM = null;
        // An eigenvector's sign is arbitrary, so both signs of the sample pole are tried. The sb
        // flip reverses the third axis, which swaps the determinant sign of the anchor.
        foreach (int sa in new[] { 1, -1 })
        foreach (int sb in new[] { 1, -1 }) {
            double[] p1 = Scale(poleC, sa);
            double[] p2 = Perp(p1);
            double[] p3 = Scale(Cross(p1, p2), sb);
            double[] q2 = Perp(poleS);
            double[] q3 = Cross(poleS, q2);
            // The anchor maps poleS to p1, q2 to p2 and q3 to p3, so the poles match and only a
            // turn about p1 remains unknown.
            double[,] anchor = Outer3(p1, poleS, p2, q2, p3, q3);
            // 0 accepts either handedness. Otherwise only anchors whose determinant sign equals
            // requiredHandedness are searched.
            if (requiredHandedness != 0 && Math.Sign(SkySolver.Det(anchor)) != requiredHandedness) continue;
            // 120 turns of 3 degrees about p1 cover the full circle. Left-multiplying keeps p1
            // fixed because the anchor already sends poleS there.
            for (int k = 0; k < 120; k++) {
                double[,] cand = Mul(AxisAngle(p1, k * Math.PI * 2.0 / 120.0), anchor);
                double s = Correlate(cand, d, v, map, w, h);
                if (s > best) { best = s; bestM = cand; }
            }
        }

        // coordinate polish in shrinking steps
        double[] steps = { 2.0, 1.0, 0.5, 0.25 };
        foreach (double step in steps) {
            bool improved = true;
            // Each step size repeats for up to 40 rounds while any of the six trial rotations
            // gains more than 1e-6.
            for (int round = 0; improved && round < 40; round++) {
                improved = false;
                for (int axis = 0; axis < 3; axis++)
                foreach (int sign in new[] { 1, -1 }) {
                    double[] ax = new double[3]; ax[axis] = 1;
                    // The search is greedy: an accepted candidate becomes the base for the
                    // remaining trials in the same round.
                    double[,] cand = Mul(AxisAngle(ax, sign * step * Math.PI / 180.0), bestM);
                    double s = Correlate(cand, d, v, map, w, h);
                    if (s > best + 1e-6) { best = s; bestM = cand; improved = true; }
                }
            }
        }
        result.M = SkySolver.Polar(bestM);
        result.Correlation = best;
        result.Determinant = SkySolver.Det(result.M);
        // A result counts as found only when the correlation exceeds 0.45.
        result.Found = best > 0.45;
        return result;
    }

    static double Correlate(double[,] m, List<double[]> d, List<double> v, float[] map, int w, int h) {
        double s1 = 0, s2 = 0, sxy = 0;
        int n = d.Count;
        for (int i = 0; i < n; i++) {
            double map_val = Lookup(map, w, h, SkySolver.MulT(m, d[i]));
            s1 += map_val; s2 += map_val * map_val; sxy += map_val * v[i];
        }
        double mean1 = s1 / n, var = s2 / n - mean1 * mean1;
        // A flat sampled patch scores -1, so it never beats a real match.
        if (var <= 1e-12) return -1.0;
        return (sxy / n) / Math.Sqrt(var);
    }

    static void Standardise(List<double> v) {
        double s = 0, s2 = 0;
        foreach (double x in v) { s += x; s2 += x * x; }
        // The variance floor of 1e-12 makes constant input standardise to all zeros instead of
        // NaN.
        double mean = s / v.Count, sd = Math.Sqrt(Math.Max(1e-12, s2 / v.Count - mean * mean));
        for (int i = 0; i < v.Count; i++) v[i] = (v[i] - mean) / sd;
    }

    /// <summary>Smallest eigenvector of the weighted direction scatter; weights are the excess over the seventieth percentile.</summary>
    static double[] Pole(List<double[]> d, List<double> v) {
        List<double> sorted = new List<double>(v); sorted.Sort();
        // With 4000 values the threshold is the element at index 2800, so only values above it,
        // roughly the top 30%, get weight.
        double threshold = sorted[(int)(sorted.Count * 0.7)];
        double[,] C = new double[3, 3];
        for (int i = 0; i < d.Count; i++) {
            double wgt = Math.Max(0, v[i] - threshold);
            for (int a = 0; a < 3; a++)
                for (int b = 0; b < 3; b++) C[a, b] += wgt * d[i][a] * d[i][b];
        }
        return SmallestEigenvector(C);
    }

    /// <summary>Smallest eigenvector of a symmetric 3x3 by Jacobi rotation.</summary>
    static double[] SmallestEigenvector(double[,] a) {
        double[,] m = (double[,])a.Clone();
        double[,] v = SkySolver.Identity();
        // There are a fixed 50 sweeps, and off-diagonal terms already below 1e-15 are skipped.
        for (int sweep = 0; sweep < 50; sweep++) {
            for (int p = 0; p < 2; p++)
                for (int q = p + 1; q < 3; q++) {
                    if (Math.Abs(m[p, q]) < 1e-15) continue;
                    double t = (m[q, q] - m[p, p]) / (2 * m[p, q]);
                    double tt = Math.Sign(t) / (Math.Abs(t) + Math.Sqrt(t * t + 1));
                    // When t is 0, Sign gives 0, so tt is forced to 1, which is a 45 degree
                    // rotation.
                    if (t == 0) tt = 1;
                    double c = 1 / Math.Sqrt(tt * tt + 1), s = tt * c;
                    // Rotating columns and then rows gives J'mJ. Accumulating J into v makes its
                    // columns the eigenvectors.
                    for (int k = 0; k < 3; k++) {
                        double mp = m[k, p], mq = m[k, q];
                        m[k, p] = c * mp - s * mq; m[k, q] = s * mp + c * mq;
                    }
                    for (int k = 0; k < 3; k++) {
                        double mp = m[p, k], mq = m[q, k];
                        m[p, k] = c * mp - s * mq; m[q, k] = s * mp + c * mq;
                    }
                    for (int k = 0; k < 3; k++) {
                        double vp = v[k, p], vq = v[k, q];
                        v[k, p] = c * vp - s * vq; v[k, q] = s * vp + c * vq;
                    }
                }
        }
        int best = 0;
        // After the sweeps the diagonal holds the eigenvalues, and the smallest selects its column
        // of v.
        for (int i = 1; i < 3; i++) if (m[i, i] < m[best, best]) best = i;
        double[] e = { v[0, best], v[1, best], v[2, best] };
        double len = Math.Sqrt(e[0] * e[0] + e[1] * e[1] + e[2] * e[2]);
        return Scale(e, 1 / len);
    }

    static double[] Scale(double[] a, double s) { return new[] { a[0] * s, a[1] * s, a[2] * s }; }

    static double[] Cross(double[] a, double[] b) {
        return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    }

    static double[] Perp(double[] a) {
        // The helper axis is chosen so it is never nearly parallel to a, which keeps the cross
        // product from becoming tiny before normalising.
        double[] helper = Math.Abs(a[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
        double[] c = Cross(a, helper);
        double len = Math.Sqrt(c[0] * c[0] + c[1] * c[1] + c[2] * c[2]);
        return Scale(c, 1 / len);
    }

    /// <summary>Sum of outer products s_i * r_i'; for orthonormal r_i this maps each r_i to s_i.</summary>
    static double[,] Outer3(double[] s0, double[] r0, double[] s1, double[] r1, double[] s2, double[] r2) {
        double[,] m = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) m[i, j] = s0[i] * r0[j] + s1[i] * r1[j] + s2[i] * r2[j];
        return m;
    }

    /// <summary>
    /// This is the Rodrigues form. It yields a rotation only when a has unit length.
    /// </summary>
    static double[,] AxisAngle(double[] a, double ang) {
        double c = Math.Cos(ang), s = Math.Sin(ang), t = 1 - c;
        double x = a[0], y = a[1], z = a[2];
        return new double[,] {
            { t * x * x + c, t * x * y - s * z, t * x * z + s * y },
            { t * x * y + s * z, t * y * y + c, t * y * z - s * x },
            { t * x * z - s * y, t * y * z + s * x, t * z * z + c } };
    }

    static double[,] Mul(double[,] a, double[,] b) {
        double[,] r = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                for (int k = 0; k < 3; k++) r[i, j] += a[i, k] * b[k, j];
        return r;
    }
}
