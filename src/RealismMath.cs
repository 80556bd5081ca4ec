/*
 * Double-precision colour and optics helpers: an RGB value type, clamping that maps NaN and
 * infinity to the lower bound, Beer–Lambert transmission, sky and horizon colours from scattering
 * coefficients, a shadow-horizon weight, and small weighting curves for cloud lighting.
 */
using System;

public static class RealismMath
{
    public struct Rgb
    {
        public double R, G, B;

        public Rgb(double r, double g, double b) { R = r; G = g; B = b; }

        public static Rgb operator +(Rgb x, Rgb y) { return new Rgb(x.R + y.R, x.G + y.G, x.B + y.B); }
        public static Rgb operator *(Rgb x, double s) { return new Rgb(x.R * s, x.G * s, x.B * s); }
        public static Rgb operator *(Rgb x, Rgb y) { return new Rgb(x.R * y.R, x.G * y.G, x.B * y.B); }

        /// <summary>
        /// Rec. 709 luminance weights.
        /// </summary>
        public double Luma { get { return R * 0.2126 + G * 0.7152 + B * 0.0722; } }
    }

    public struct Appearance
    {
        public Rgb Sky, Horizon;
        public double Haze;
    }

    public struct Atmosphere
    {
        public Rgb Rayleigh, Mie, Absorption;
        public double OpticalScale, MieG;
    }

    public static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

    public static double Clamp(double v, double lo, double hi)
    {
        // Non-finite input, even positive infinity, returns lo.
        return Finite(v) ? Math.Max(lo, Math.Min(hi, v)) : lo;
    }

    public static Rgb Safe(Rgb c)
    {
        return new Rgb(Clamp(c.R, 0.0, 1e6), Clamp(c.G, 0.0, 1e6), Clamp(c.B, 0.0, 1e6));
    }

    public static Rgb Chroma(Rgb c)
    {
        c = Safe(c);
        double peak = Math.Max(c.R, Math.Max(c.G, c.B));
        // The brightest channel becomes 1: (0.2, 0.4, 0.8) gives (0.25, 0.5, 1); black input gives
        // white.
        return peak > 1e-12 ? c * (1.0 / peak) : new Rgb(1.0, 1.0, 1.0);
    }

    public static Rgb Lerp(Rgb from, Rgb to, double t)
    {
        t = Clamp(t, 0.0, 1.0);
        return from * (1.0 - t) + to * t;
    }

    public static Rgb Transmission(Rgb opticalDepth)
    {
        opticalDepth = Safe(opticalDepth);
        return new Rgb(Math.Exp(-opticalDepth.R), Math.Exp(-opticalDepth.G), Math.Exp(-opticalDepth.B));
    }

    public static Appearance AtmosphereColour(Atmosphere air, Rgb star)
    {
        Rgb rayleigh = Safe(air.Rayleigh);
        Rgb mie = Safe(air.Mie);
        Rgb absorption = Safe(air.Absorption);
        double peak = Math.Max(rayleigh.R + mie.R + absorption.R,
                               Math.Max(rayleigh.G + mie.G + absorption.G, rayleigh.B + mie.B + absorption.B));
        if (peak <= 1e-12)
            return new Appearance { Sky = new Rgb(0.0, 0.0, 0.0), Horizon = new Rgb(0.0, 0.0, 0.0), Haze = 0.0 };
        // Dividing by the peak sets the densest channel's depth to the clamped OpticalScale, so
        // only the coefficients' channel ratios matter.
        double scale = Clamp(air.OpticalScale, 0.05, 8.0) / peak;
        double haze = Clamp(mie.Luma / (rayleigh.Luma + mie.Luma + 1e-12), 0.0, 1.0);
        // Haze, Mie's luminance share from 0 to 1, raises the depth factor from 18 to 22, so the
        // densest channel of a scale-1 atmosphere transmits about exp(-18) or less.
        Rgb transmission = Transmission((rayleigh + mie + absorption) * (scale * (18.0 + 4.0 * haze)));
        Rgb sky = Chroma((rayleigh + mie * 0.25) * Chroma(star));
        Rgb horizon = Chroma((rayleigh + mie) * transmission * Chroma(star));
        // The horizon is pulled 12% toward the sky.
        horizon = Lerp(horizon, sky, 0.12);
        return new Appearance { Sky = sky, Horizon = horizon, Haze = haze };
    }

    public static double ShadowHorizon(double radius, double atmosphereDepth, double occultorRadius,
                                       double observerToOccultor, double observerToStar, double starRadius)
    {
        // Bad or out-of-order geometry returns 0, which blanks the horizon term in Apply.
        if (!Finite(radius) || !Finite(atmosphereDepth) || !Finite(occultorRadius)
            || !Finite(observerToOccultor) || !Finite(observerToStar) || !Finite(starRadius)
            || radius <= 0.0 || atmosphereDepth <= 0.0 || occultorRadius <= 0.0 || starRadius <= 0.0
            || observerToOccultor <= occultorRadius || observerToStar <= starRadius
            || observerToStar <= observerToOccultor)
            return 0.0;
        // Shadow radius at the observer, taking observer-to-star minus observer-to-occultor as the
        // star–occultor gap: occultor radius 200 at 1000 and star radius 1000 at 101000 give 192.
        double umbra = Math.Max(0.0, occultorRadius - observerToOccultor * (starRadius - occultorRadius)
                                                     / (observerToStar - observerToOccultor));
        // Tangent length through the atmosphere from the surface: radius 600 and depth 50 give
        // 250, so ratio 0.768 and weight about 0.55; no umbra gives 1.
        double pathLength = Math.Sqrt(Math.Max(1.0, 2.0 * radius * atmosphereDepth + atmosphereDepth * atmosphereDepth));
        double ratio = Clamp(umbra / pathLength, 0.0, 8.0);
        return Math.Exp(-ratio * ratio);
    }

    public static double Recovery(double overlap)
    {
        // Linear from 0 at overlap 0.015 to 1 at 0.45; 0.2325 gives 0.5.
        return Clamp((overlap - 0.015) / 0.435, 0.0, 1.0);
    }

    public static double ReflectedSampleWeight(double viewCosine, double sunCosine)
    {
        return Clamp(viewCosine, 0.0, 1.0) * Clamp(sunCosine, 0.0, 1.0);
    }

    public static double DiffusePhase(double nativeG, double dusk)
    {
        // Full dusk drives the result to 0.
        return Clamp(nativeG, -0.999, 0.999) * (1.0 - Clamp(dusk, 0.0, 1.0));
    }

    public static Rgb CloudIrradiance(Rgb sky, Rgb ground, double opticalAbove, double opticalBelow, double upCosine)
    {
        // Upward weight runs from 0.25 facing down to 0.75 facing up, the ground taking the rest;
        // both depths are capped at 80.
        double up = 0.5 + 0.25 * Clamp(upCosine, -1.0, 1.0);
        double down = 1.0 - up;
        return Safe(sky) * Math.Exp(-Clamp(opticalAbove, 0.0, 80.0)) * up
               + Safe(ground) * Math.Exp(-Clamp(opticalBelow, 0.0, 80.0)) * down;
    }
}
