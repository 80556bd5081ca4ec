/*
 * Builds per-body atmosphere optics from config and writes sky, horizon and haze values onto a
 * material on each Apply call. Load gathers profiles in three passes, each able to override the
 * one before: Scatterer_atmosphere/Atmo nodes converted to coefficients, then
 * MUN_GLOW_BODY/ATMOSPHERE blocks in priority order, then MUNGLOW_REALISM/BODY blocks. Apply picks
 * the host body's profile, derives colours with RealismMath, and leaves CloudSky, CloudGround and
 * HorizonWeight for callers. RealismCloudBridge captures, binds and restores diffuse cloud
 * properties on materials whose shader declares them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public sealed class RealismAtmospheres
{
    /// <summary>
    /// Sky and Horizon stay transparent until a profile sets them; Apply treats alpha above zero as
    /// authored and otherwise uses computed colours.
    /// </summary>
    private sealed class Profile { public RealismMath.Atmosphere Air;
                     public UnityEngine.Color Sky = UnityEngine.Color.clear;
                     public UnityEngine.Color Horizon = UnityEngine.Color.clear;
                     public UnityEngine.Color Ground = new UnityEngine.Color(0.12f, 0.12f, 0.12f);
                     public string Origin;
    }

    public bool Enabled = true;
    public string Status = "atmosphere profiles not loaded";
    public UnityEngine.Color CloudSky = UnityEngine.Color.black;
    public UnityEngine.Color CloudGround = UnityEngine.Color.black;
    public float HorizonWeight = 1f;
    private readonly Dictionary<string, Profile> profiles = new Dictionary<string, Profile>(StringComparer.Ordinal);

    public static RealismMath.Rgb Rgb(Color c) { return new RealismMath.Rgb(c.r, c.g, c.b); }
    public static Color Colour(RealismMath.Rgb c) { return new Color((float)c.R, (float)c.G, (float)c.B, 1f); }

    /// <summary>
    /// Uses the first three comma-separated numbers and ignores any more; fewer parts, or an
    /// unparsable, non-finite or negative value, rejects the key and leaves value zero.
    /// </summary>
    private static bool Vector(ConfigNode node, string key, out RealismMath.Rgb value)
    {
        value = default(RealismMath.Rgb);
        string text = node.GetValue(key);
        if (string.IsNullOrEmpty(text))
            return false;
        string[] parts = text.Split(',');
        double a, b, c;
        if (parts.Length < 3
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b)
            || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out c)
            || !RealismMath.Finite(a) || !RealismMath.Finite(b) || !RealismMath.Finite(c)
            || a < 0.0 || b < 0.0 || c < 0.0)
            return false;
        value = new RealismMath.Rgb(a, b, c);
        return true;
    }

    public void Load()
    {
        // Rebuilt from scratch, so a second Load drops profiles whose source nodes are gone.
        profiles.Clear();
        foreach (ConfigNode scatterer in GameDatabase.Instance.GetConfigNodes("Scatterer_atmosphere"))
            foreach (ConfigNode atmosphere in scatterer.GetNodes("Atmo"))
            {
                string name = atmosphere.GetValue("name");
                RealismMath.Rgb rayleighWeight, mieWeight;
                if (string.IsNullOrEmpty(name) || !Vector(atmosphere, "m_betaR", out rayleighWeight)
                    || !Vector(atmosphere, "BETA_MSca", out mieWeight))
                    continue;
                // Coefficients are multiplied by the HR and HM values, defaulting to 8 and 1.2 and
                // read with bounds of 0.01 to 200.
                RealismMath.Rgb rayleigh = rayleighWeight * BodyCatalog.Number(atmosphere, "HR", 8.0, 0.01, 200.0);
                RealismMath.Rgb mie = mieWeight * BodyCatalog.Number(atmosphere, "HM", 1.2, 0.01, 200.0);
                RealismMath.Rgb absorption = default(RealismMath.Rgb);
                RealismMath.Rgb ozoneWeight;
                // Ozone absorption is added only when useOzone is true and ozoneAbsorption parses.
                if (BodyCatalog.Bool(atmosphere, "useOzone", false)
                    && Vector(atmosphere, "ozoneAbsorption", out ozoneWeight))
                    absorption = ozoneWeight * BodyCatalog.Number(atmosphere, "ozoneFalloff", 15.0, 0.01, 200.0);
                RealismMath.Rgb total = rayleigh + mie + absorption;
                float ground = (float)BodyCatalog.Number(
                    atmosphere, "averageGroundReflectance", 0.10, 0.0, 1.0);
                // OpticalScale is set to the densest channel of the summed coefficients, so
                // AtmosphereColour, which normalises by that same peak, effectively uses the sums
                // as they stand unless the peak lies outside 0.05 to 8.
                profiles[name] = new Profile
                {
                    Air = new RealismMath.Atmosphere
                    {
                        Rayleigh = rayleigh, Mie = mie, Absorption = absorption,
                        OpticalScale = Math.Max(total.R, Math.Max(total.G, total.B)),
                        MieG = BodyCatalog.Number(atmosphere, "m_mieG", 0.80, 0.0, 0.99)
                    },
                    Ground = new Color(ground, ground, ground, 1f),
                    Origin = "Scatterer GameDatabase optical-depth approximation"
                };
            }

        // Ordered sorts by ascending priority, so higher-priority pack profiles are applied last
        // and overwrite earlier fields.
        foreach (ConfigNode profile in ProfileConfig.Ordered(
                     GameDatabase.Instance.GetConfigNodes("MUN_GLOW_BODY")))
        {
            ConfigNode node = profile.GetNode("ATMOSPHERE");
            if (node != null)
                ApplyBody(profile.GetValue("name"), node, "planet pack MUN_GLOW_BODY/ATMOSPHERE");
        }

        // Explicit realism nodes run last and win over both earlier passes; each may also toggle
        // the feature, the last enabled value being kept.
        foreach (ConfigNode explicitProfile in GameDatabase.Instance.GetConfigNodes("MUNGLOW_REALISM"))
        {
            Enabled = BodyCatalog.Bool(explicitProfile, "enabled", Enabled);
            foreach (ConfigNode profile in explicitProfile.GetNodes("BODY"))
                ApplyBody(profile.GetValue("name"), profile, "explicit realism profile");
        }
        Status = "profiles=" + profiles.Count;
    }

    private void ApplyBody(string name, ConfigNode n, string origin)
    {
        if (string.IsNullOrEmpty(name))
            return;
        Profile profile;
        // A body with no earlier profile starts from these defaults, with zero absorption and zero
        // MieG.
        if (!profiles.TryGetValue(name, out profile))
            profile = new Profile { Air = new RealismMath.Atmosphere {
                Rayleigh = new RealismMath.Rgb(0.035, 0.085, 0.18),
                Mie = new RealismMath.Rgb(0.010, 0.010, 0.010), OpticalScale = 1.0 } };
        RealismMath.Rgb weight;
        if (Vector(n, "rayleigh", out weight)) profile.Air.Rayleigh = weight;
        if (Vector(n, "mie", out weight)) profile.Air.Mie = weight;
        if (Vector(n, "absorption", out weight)) profile.Air.Absorption = weight;
        // Authored sky and horizon keep only their hue: Chroma scales the peak channel to 1, and
        // alpha 1 marks them as set.
        if (Vector(n, "skyColour", out weight)) profile.Sky = Colour(RealismMath.Chroma(weight));
        if (Vector(n, "horizonColour", out weight)) profile.Horizon = Colour(RealismMath.Chroma(weight));
        if (Vector(n, "groundReflectance", out weight))
            profile.Ground = Colour(new RealismMath.Rgb(
                RealismMath.Clamp(weight.R, 0.0, 1.0),
                RealismMath.Clamp(weight.G, 0.0, 1.0),
                RealismMath.Clamp(weight.B, 0.0, 1.0)));
        // The current scale is the default, so a value derived from Scatterer_atmosphere nodes
        // survives unless opticalScale is given.
        profile.Air.OpticalScale = BodyCatalog.Number(n, "opticalScale",
                                                      profile.Air.OpticalScale, 0.05, 8.0);
        profile.Origin = origin;
        profiles[name] = profile;
    }

    public void Apply(Material material, BodyCatalog.Entry host, CelestialBody star, CelestialBody occultor,
                      Vector3d observer, Color starColour, Color fallbackSky, Color fallbackHorizon, float dusk)
    {
        // Reset first so an early return never leaves values from a previous body.
        CloudSky = CloudGround = Color.black;
        HorizonWeight = 1f;
        if (!Enabled)
        {
            Status = "realism OFF";
            material.SetColor("_MGEclipseSkyColour", fallbackSky);
            material.SetColor("_MGEclipseHorizonColour", fallbackHorizon);
            return;
        }
        if (host == null || !host.Body.atmosphere)
        {
            Status = "vacuum: atmospheric fill OFF";
            material.SetColor("_MGEclipseSkyColour", Color.black);
            material.SetColor("_MGEclipseHorizonColour", Color.black);
            return;
        }
        Profile profile;
        // Bodies without a loaded profile use their catalog extinction as pure Rayleigh
        // coefficients with no Mie term.
        if (!profiles.TryGetValue(host.Body.name, out profile))
            profile = new Profile { Air = new RealismMath.Atmosphere {
                Rayleigh = Rgb(host.Extinction), Mie = new RealismMath.Rgb(),
                OpticalScale = host.AtmosphereOpticalScale },
                Origin = "catalog extinction fallback (no measured aerosol chemistry)" };
        RealismMath.Appearance appearance = RealismMath.AtmosphereColour(profile.Air, Rgb(starColour));
        Color sky = profile.Sky.a > 0f ? profile.Sky : Colour(appearance.Sky);
        Color horizon = profile.Horizon.a > 0f ? profile.Horizon : Colour(appearance.Horizon);
        // Computed colours peak at 1, so multiplying by the fallback's brightest channel gives
        // them the fallback's brightness with the profile's hue: a fallback sky of (0.2, 0.4, 0.6)
        // scales by 0.6.
        sky *= Mathf.Max(fallbackSky.r, Mathf.Max(fallbackSky.g, fallbackSky.b));
        horizon *= Mathf.Max(fallbackHorizon.r, Mathf.Max(fallbackHorizon.g, fallbackHorizon.b));
        // Without both a star and an occultor, HorizonWeight stays 1.
        if (star != null && occultor != null)
            HorizonWeight = (float)RealismMath.ShadowHorizon(host.Body.Radius, host.Body.atmosphereDepth,
                occultor.Radius, (occultor.position - observer).magnitude,
                (star.position - observer).magnitude, star.Radius);
        material.SetColor("_MGEclipseSkyColour", sky);
        // Haze is written only to materials that declare the revision property.
        if (material.HasProperty("_MGRealismRevision"))
            material.SetFloat("_MGAtmosphereHaze", (float)appearance.Haze);
        material.SetColor("_MGEclipseHorizonColour", horizon * HorizonWeight);
        // Cloud sky fill is 12% of the sky colour at full dusk and none at dusk 0; ground fill
        // takes a further 35% after the ground reflectance.
        CloudSky = sky * Mathf.Clamp01(dusk) * 0.12f;
        CloudGround = BodyCatalog.Multiply(CloudSky, profile.Ground) * 0.35f;
        Status = host.Body.name + "; " + profile.Origin
                 + "; horizon=" + HorizonWeight.ToString("0.000");
    }
}

public static class RealismCloudBridge
{
    public static string Status = "requires an EVE density-integrator shader hook";

    /// <summary>
    /// Holds a material's diffuse cloud values so Restore can write them back; the expected order
    /// is Capture, Bind, then Restore.
    /// </summary>
    public sealed class Scope
    {
        public Color Sky, Ground;
        public float Weight;

        public void Restore(Material material)
        {
            material.SetColor("_MGDiffuseSky", Sky);
            material.SetColor("_MGDiffuseGround", Ground);
            material.SetFloat("_MGDiffuseWeight", Weight);
        }
    }

    /// <summary>
    /// Returns null unless the revision property is at least 1 and all three diffuse properties
    /// exist, which makes Bind take its fallback.
    /// </summary>
    public static Scope Capture(Material m)
    {
        if (!m.HasProperty("_MGDiffuseIrradianceRevision")
            || m.GetFloat("_MGDiffuseIrradianceRevision") < 1f
            || !m.HasProperty("_MGDiffuseSky") || !m.HasProperty("_MGDiffuseGround")
            || !m.HasProperty("_MGDiffuseWeight"))
            return null;
        return new Scope { Sky = m.GetColor("_MGDiffuseSky"), Ground = m.GetColor("_MGDiffuseGround"),
                           Weight = m.GetFloat("_MGDiffuseWeight") };
    }

    /// <summary>
    /// With no scope nothing is written and false is returned; otherwise weight is clamped to [0,
    /// 1].
    /// </summary>
    public static bool Bind(Material m, Scope scope, Color sky, Color ground, float weight)
    {
        if (scope == null)
        {
            Status = "native EVE: no diffuse shader hook; material fallback";
            return false;
        }
        m.SetColor("_MGDiffuseSky", sky);
        m.SetColor("_MGDiffuseGround", ground);
        m.SetFloat("_MGDiffuseWeight", Mathf.Clamp01(weight));
        Status = "diffuse irradiance bound to EVE density hook";
        return true;
    }
}
