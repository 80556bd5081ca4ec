/*
 * Builds one lighting entry per celestial body from Kopernicus Body configs, runtime fields read
 * by reflection and layered override nodes, then sorts the non-excluded entries into light sources
 * and reflectors. Load must run before Get or SampleColour, because it rebuilds every dictionary
 * and list from scratch. Load first collects configs and merged overrides, then fixes a shared
 * reference distance, and then classifies each body, fills its physical values and applies its
 * override. SampleColour runs later and replaces a reflector's colour with the mean colour of its
 * scaled-space texture. It also hands the downsampled pixels to DiscColour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

// Reads the Kopernicus reference body configs and converts each star/reflector
// into a scale consisting of reference distance, irradiance and an optional
// intensity curve. Profile and BODY overrides are merged on top of the configs.
public sealed class BodyCatalog
{
    public readonly List<Entry> Bodies = new List<Entry>();
    public readonly List<Entry> Stars = new List<Entry>();
    /// <summary>
    /// Its Enabled flag is recomputed on every Load.
    /// </summary>
    public readonly VisibleDiscColour DiscColour = new VisibleDiscColour();
    public string Summary;
    /// <summary>
    /// Kopernicus Body nodes keyed by their name value. When two nodes share a name, the later one
    /// replaces the earlier.
    /// </summary>
    private readonly Dictionary<string, ConfigNode> configs = new Dictionary<string, ConfigNode>(StringComparer.Ordinal);
    /// <summary>
    /// Override nodes per body name. Each new node for a name is merged with the one already
    /// stored.
    /// </summary>
    private readonly Dictionary<string, ConfigNode> overrides = new Dictionary<string, ConfigNode>(StringComparer.Ordinal);
    /// <summary>
    /// Holds every body from the last Load, including excluded ones, so Get still finds technical
    /// bodies.
    /// </summary>
    private readonly Dictionary<CelestialBody, Entry> entries = new Dictionary<CelestialBody, Entry>();

    /// <summary>
    /// Per-body result of Load. Reflector colours are chroma-normalized, while star colours keep
    /// their configured intensity.
    /// </summary>
    public sealed class Entry
    {
        public CelestialBody Body;
        public bool Star;
        public bool Excluded;
        public bool ExplicitColour;
        public bool Sampled;
        public bool HasPhysicalLuminosity;
        public string Tag = "";
        public string Kind = "body";
        public string Origin = "fallback";
        public string FluxMode = "";
        public double SurfaceBrightnessMultiplier = 1.0;
        public double Albedo = GlowPhysics.ReferenceAlbedo;
        public double Irradiance = GlowPhysics.ReferenceIrradiance;
        public double ReferenceDistance = GlowPhysics.ReferenceDistance;
        public double AtmosphereOpticalScale = 1.0;
        public bool HasAtmosphere;
        public bool HasPqs;
        public bool GasGiantLike;
        public bool LunarSurface;
        public double SeaLevelPressure;
        public double ScaleHeight;
        public bool HasRayAnisotropy;
        public Color Colour = Color.white;
        /// <summary>
        /// Default per-channel extinction. It is used when no wavelength or extinctionRGB value is
        /// given.
        /// </summary>
        public Color Extinction = new Color(0.035f, 0.085f, 0.18f, 1.0f);
        public DistanceCurve IntensityCurve;
        public Texture SampleTexture;
        /// <summary>
        /// Unscaled-time gate for SampleColour, set 30 seconds ahead after a failed sampling
        /// attempt.
        /// </summary>
        public float NextColourAttempt;
        /// <summary>
        /// A FluxMode set on the entry by a profile takes priority over the mode the caller passes.
        /// </summary>
        public double FluxAt(double distance,string mode){return StellarFluxModel.Evaluate(IntensityCurve,Irradiance,ReferenceDistance,distance,string.IsNullOrEmpty(FluxMode)?mode:FluxMode);}
        /// <summary>
        /// A value of -1 marks the cloud altitude as unset. A profile may supply one, clamped to at
        /// most 1e8.
        /// </summary>
        public double CloudHeight = -1.0;
        /// <summary>
        /// A value of -1 marks ray extinction as unset, since the override clamp range starts at
        /// -1.
        /// </summary>
        public double RayExtinction = -1.0;
        public double RayAnisotropy = 0.65;
    }

    public void Load(ConfigNode settings)
    {
        DiscColour.Clear();
        DiscColour.Enabled = true;
        // Each MUNGLOW_REALISM node overwrites the flag, so the last node found decides it. The
        // flag stays true when no node exists.
        foreach (ConfigNode discNode in GameDatabase.Instance.GetConfigNodes("MUNGLOW_REALISM"))
            DiscColour.Enabled = Bool(discNode, "enabled", true) &&
                                 Bool(discNode, "visibleDiscColour", true);
        Bodies.Clear();
        Stars.Clear();
        configs.Clear();
        overrides.Clear();
        entries.Clear();
        foreach (ConfigNode root in GameDatabase.Instance.GetConfigNodes("Kopernicus"))
        foreach (ConfigNode n in root.GetNodes("Body"))
        {
            string name = n.GetValue("name");
            if (!string.IsNullOrEmpty(name))
                configs[name] = n;
        }
        // Override precedence grows in order: game-database profiles, then settings BODY nodes,
        // then stored profiles. Each later node is passed to Merge on top of the accumulated one.
        foreach (ConfigNode n in BodyProfileStore.LoadGameDatabaseProfiles(settings))
            AddOverride(n, "MUN_GLOW_BODY", true);
        if (settings != null)
            foreach (ConfigNode n in settings.GetNodes("BODY"))
            {
                if (!string.IsNullOrEmpty(n.GetValue("name")))
                    AddOverride(n, "BODY", false);
            }
        foreach (ConfigNode n in BodyProfileStore.LoadAll())
            if (!string.IsNullOrEmpty(n.GetValue("name")))
                AddOverride(n, "MUN_GLOW_BODY_PROFILE", false);

        // This must run after configs is filled, because it reads each body's Properties node.
        double referenceDistance = FindReferenceDistance(settings);
        int fallbackStars = 0, barycenters = 0, gasGiants = 0;
        foreach (CelestialBody body in FlightGlobals.Bodies)
        {
            Entry e = new Entry();
            e.Body = body;
            e.ReferenceDistance = referenceDistance;
            ConfigNode cfg;
            configs.TryGetValue(body.name, out cfg);
            ConfigNode p = cfg == null ? null : cfg.GetNode("Properties");
            ConfigNode atmosphere = cfg == null ? null : cfg.GetNode("Atmosphere");
            ConfigNode atmosphereFromGround = atmosphere == null ? null :
                                              atmosphere.GetNode("AtmosphereFromGround");
            ConfigNode scaled = cfg == null ? null : cfg.GetNode("ScaledVersion");
            ConfigNode light = scaled == null ? null : scaled.GetNode("Light");
            ConfigNode template = cfg == null ? null : cfg.GetNode("Template");
            // ValueAny returns "" for a missing node, so the Contains checks on Tag never see
            // null.
            e.Tag = ValueAny(cfg, "Tag", "tag");
            bool sunTemplate = template != null &&
                               string.Equals(template.GetValue("name"), "Sun",
                                             StringComparison.OrdinalIgnoreCase);
            // Reflection keeps this working when the runtime type has no isStar member. In that
            // case the component type names decide.
            bool runtimeStar = RuntimeBool(body, "isStar", false) || HasStarComponent(body);
            bool stockSun = cfg == null && body.name == "Sun";
            bool lightOutput = Bool(light, "givesOffLight", true);
            bool starTypedScaled = string.Equals(ValueAny(scaled, "type"), "Star",
                                                 StringComparison.OrdinalIgnoreCase);
            // Any one star indicator is enough, but givesOffLight = false vetoes it. Without a
            // Light node that flag defaults to true.
            e.Star = (light != null || starTypedScaled || sunTemplate ||
                      runtimeStar || stockSun) && lightOutput;
            bool barycenterNamed = Contains(e.Tag, "barycenter") || Contains(body.name, "barycenter") ||
                                   Contains(ValueAny(cfg, "identifier"), "barycenter") ||
                                   Contains(e.Tag, "barycentre") || Contains(body.name, "barycentre");
            // A body is excluded if any barycenter, invisible or technical marker is present. A
            // star-typed config with givesOffLight = false is also excluded. So is a non-finite or
            // non-positive radius.
            e.Excluded = Bool(cfg, "barycenter", false) || Bool(p, "barycenter", false) ||
                         RuntimeBool(body, "isBarycenter", false) || barycenterNamed ||
                         Bool(scaled, "invisible", false) || Bool(cfg, "invisible", false) ||
                         Bool(cfg, "technical", false) ||
                         Contains(e.Tag, "technical") || Contains(e.Tag, "invisible") ||
                         (!lightOutput && (light != null || sunTemplate || starTypedScaled)) ||
                         !GlowPhysics.Finite(body.Radius) || body.Radius <= 0.0;
            // The counter only includes config-flagged or name-matched barycenters, not ones
            // detected through the runtime isBarycenter member.
            if (barycenterNamed || Bool(cfg, "barycenter", false) || Bool(p, "barycenter", false)) barycenters++;
            e.HasAtmosphere = body.atmosphere;
            e.HasPqs = RuntimeObject(body, "pqsController") != null;
            // A body counts as a gas giant when its ScaledVersion type is GasGiant, or when it has
            // an atmosphere but no PQS controller. Stars never count.
            e.GasGiantLike = !e.Star && (string.Equals(ValueAny(scaled, "type"), "GasGiant",
                    StringComparison.OrdinalIgnoreCase) ||
                    (e.HasAtmosphere && !e.HasPqs));
            e.LunarSurface = !e.HasAtmosphere;
            if (e.GasGiantLike) gasGiants++;
            // This provisional Kind is recomputed after overrides, with exclusion checked before
            // the star flag.
            e.Kind = e.Star ? "star" : e.Excluded ? "technical" :
                     e.GasGiantLike ? "gas giant" :
                     e.HasAtmosphere ? "atmospheric body" : "airless body";
            double bodyAlbedo = RuntimeNumber(body, "albedo", GlowPhysics.ReferenceAlbedo);
            // An out-of-range runtime albedo falls back to the reference value. A Properties
            // albedo then takes priority, clamped to 0..1.
            if (!GlowPhysics.Finite(bodyAlbedo) || bodyAlbedo < 0 || bodyAlbedo > 1) bodyAlbedo = GlowPhysics.ReferenceAlbedo;
            e.Albedo = Number(p, "albedo", bodyAlbedo, 0, 1);
            e.Colour = Color.white;
            if (e.HasAtmosphere)
            {
                e.SeaLevelPressure = RuntimeNumber(body, "atmospherePressureSeaLevel", 101.325);
                if (!GlowPhysics.Finite(e.SeaLevelPressure) || e.SeaLevelPressure <= 0.0)
                    e.SeaLevelPressure = 101.325;
                // Optical scale is pressure relative to 101.325, clamped to 0.05..8. For example,
                // 50.6625 gives 0.5 and 1000 gives 8.
                e.AtmosphereOpticalScale = GlowPhysics.Clamp(e.SeaLevelPressure /
                                                             101.325, 0.05, 8.0);
                Color extinction;
                if (TryExtinctionFromWavelength(ValueAny(atmosphereFromGround,
                        "waveLength", "wavelength"), out extinction)) e.Extinction = extinction;
            }
            // Irradiance, colour and curve come only from a Light node. Stars without one keep the
            // Entry defaults and count as fallback stars.
            if (light != null)
            {
                e.HasPhysicalLuminosity = light.HasValue("luminosity");
                // A missing luminosity keeps ReferenceIrradiance, and any value found is clamped
                // to 0..1e12.
                e.Irradiance = Number(light, "luminosity", GlowPhysics.ReferenceIrradiance, 0.0, 1.0e12);
                // The first non-empty of the three colour keys is used.
                string rgb = ValueAny(light, "sunlightColor", "scaledSunlightColor", "IVASunColor");
                e.Colour = ParseColour(rgb, Color.white);
                e.IntensityCurve = ParseCurve(light.GetNode("IntensityCurve"));
                e.Origin = e.IntensityCurve != null ? "Kopernicus IntensityCurve" :
                           e.HasPhysicalLuminosity ? "Kopernicus luminosity fallback" : "Kopernicus Light fallback";
            }
            else if (e.Star)
            {
                e.HasPhysicalLuminosity = stockSun;
                e.Origin = stockSun ? "stock star" : "star fallback";
                fallbackStars++;
            }
            ConfigNode o;
            overrides.TryGetValue(body.name, out o);
            if (o != null)
            {
                // Each override key falls back to the value already computed, except the keys
                // handled below.
                e.Star = Bool(o, "isStar", e.Star);
                e.Excluded = Bool(o, "exclude", e.Excluded);
                e.Albedo = Number(o, "albedo", e.Albedo, 0, 1);
                // Number clamps its fallback too. So an override without this key resets the
                // multiplier to 1, not to a previous value.
                e.SurfaceBrightnessMultiplier = Number(o, "surfaceBrightnessMultiplier", 1.0, 0, 3);
                if (o.HasValue("irradiance"))
                {
                    e.Irradiance = Number(o, "irradiance", e.Irradiance, 0, 1.0e12);
                    // An explicit irradiance marks the star as having physical luminosity, even
                    // without a Light luminosity value.
                    e.HasPhysicalLuminosity = true;
                }
                e.ReferenceDistance = Number(o, "referenceDistance", e.ReferenceDistance, 1, 1.0e20);
                if (o.HasValue("colour"))
                {
                    e.Colour = ParseColour(o.GetValue("colour"), e.Colour);
                    e.ExplicitColour = true;
                }
                if (o.HasValue("stellarFluxMode")) e.FluxMode = o.GetValue("stellarFluxMode");
                if (o.GetNode("IntensityCurve") != null) e.IntensityCurve = ParseCurve(o.GetNode("IntensityCurve"));
                if (o.HasValue("surfaceModel")) e.LunarSurface = string.Equals(o.GetValue("surfaceModel"), "Lunar", StringComparison.OrdinalIgnoreCase);
                e.Origin = "BODY/profile override";
                // These ray and cloud settings return to their defaults whenever an override
                // exists but omits them.
                e.ScaleHeight = Number(o, "scaleHeight", 0, 0, 1.0e8);
                e.RayExtinction = Number(o, "rayAerosolExtinction", -1, -1, 0.001);
                e.RayAnisotropy = Number(o, "rayAnisotropy", 0.65, 0, 0.8);
                e.HasRayAnisotropy = o.HasValue("rayAnisotropy");
                e.CloudHeight = Number(o, "cloudReferenceAltitude", -1, -1, 1.0e8);
                if (o.HasValue("extinctionRGB")) e.Extinction = ParseColour(o.GetValue("extinctionRGB"), e.Extinction);
                if (o.HasValue("atmosphereOpticalScale")) e.AtmosphereOpticalScale = Number(o, "atmosphereOpticalScale", e.AtmosphereOpticalScale, 0, 100);
            }
            // A Bond albedo is converted to geometric after every other override value is applied,
            // including an override albedo.
            if (o != null && string.Equals(o.GetValue("albedoKind"), "Bond", StringComparison.OrdinalIgnoreCase))
                e.Albedo = GlowPhysics.GeometricAlbedo(e.Albedo, true);
            e.Kind = e.Excluded ? "technical" : e.Star ? "star" : e.GasGiantLike ? "gas giant" :
                     e.HasAtmosphere ? "atmospheric body" : "airless body";
            // Reflector colours are normalized so their brightest channel is 1, while star colours
            // keep their intensity.
            e.Colour = e.Star ? e.Colour : Chroma(e.Colour);
            entries[body] = e;
            // Excluded bodies stay reachable through Get but join neither list.
            if (!e.Excluded)
            {
                if (e.Star) Stars.Add(e); else Bodies.Add(e);
            }
        }
        Summary = Stars.Count + " stars, " + Bodies.Count + " reflectors; barycenters=" + barycenters +
                  "; gas-giant-like=" + gasGiants + "; fallback stars=" + fallbackStars;
        Debug.Log("[MunGlow.Auto] " + Summary);
        // Invariant culture keeps the logged numbers free of locale decimal commas.
        foreach (Entry star in Stars)
            Debug.Log("[MunGlow.Auto] star=" + star.Body.name +
                      "; irradiance=" + star.Irradiance.ToString(CultureInfo.InvariantCulture) +
                      "; referenceDistance=" + star.ReferenceDistance.ToString(CultureInfo.InvariantCulture) +
                      "; curve=" + (star.IntensityCurve == null ? 0 : star.IntensityCurve.Count) +
                      "; colour=" + star.Colour.r.ToString("F3", CultureInfo.InvariantCulture) + "," +
                      star.Colour.g.ToString("F3", CultureInfo.InvariantCulture) + "," +
                      star.Colour.b.ToString("F3", CultureInfo.InvariantCulture) + "; source=" + star.Origin);
    }

    /// <summary>
    /// The home world's semi-major axis is the default. The first home world found with a positive
    /// semi-major axis wins. Without an isHomeWorld flag, a body named Kerbin counts.
    /// </summary>
    private double FindReferenceDistance(ConfigNode settings)
    {
        double d = GlowPhysics.ReferenceDistance;
        foreach (CelestialBody body in FlightGlobals.Bodies)
        {
            ConfigNode cfg; configs.TryGetValue(body.name, out cfg);
            ConfigNode p = cfg == null ? null : cfg.GetNode("Properties");
            if (Bool(p, "isHomeWorld", RuntimeBool(body, "isHomeWorld", body.name == "Kerbin")) &&
                body.orbit != null && body.orbit.semiMajorAxis > 0.0)
            { d = body.orbit.semiMajorAxis; break; }
        }
        // A finite positive HomeBodySMA from Kopernicus overrides the home-world value. The search
        // stops at the first assembly that defines the type, whether or not the read succeeds.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type star = assembly.GetType("Kopernicus.Components.KopernicusStar", false);
            if (star == null) continue;
            // Kopernicus exposes the home semi-major axis as this static
            // public field.
            FieldInfo field = star.GetField("HomeBodySMA",
                                            BindingFlags.Public | BindingFlags.Static);
            if (field == null) break;
            try
            {
                double v = Convert.ToDouble(field.GetValue(null), CultureInfo.InvariantCulture);
                if (GlowPhysics.Finite(v) && v > 0.0) d = v;
            }
            catch { }
            break;
        }
        // A settings value of fluxReferenceDistance wins over both, and the result is clamped to
        // 1..1e20.
        return Number(settings, "fluxReferenceDistance", d, 1.0, 1.0e20);
    }

    public Entry Get(CelestialBody b)
    {
        Entry e;
        // Returns null for a null body or a body missing from the last Load.
        return b != null && entries.TryGetValue(b, out e) ? e : null;
    }

    private void AddOverride(ConfigNode n, string nodeName, bool warnDuplicate)
    {
        if (n == null) return;
        string name = n.GetValue("name");
        if (string.IsNullOrEmpty(name)) return;
        ConfigNode existing;
        overrides.TryGetValue(name, out existing);
        // On the first node for a name, existing is null and is passed to Merge as such.
        overrides[name] = ProfileConfig.Merge(existing, n);
    }

    /// <summary>
    /// Each key reads "x y [inTangent [outTangent]]", separated by spaces, tabs or commas. A key
    /// with three parts sets only the in-tangent, and a key with fewer than two numbers is skipped.
    /// </summary>
    private static DistanceCurve ParseCurve(ConfigNode node)
    {
        if (node == null) return null;
        DistanceCurve curve = new DistanceCurve();
        foreach (string raw in node.GetValues("key"))
        {
            string[] p = raw.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            double x, y;
            if (p.Length >= 2 &&
                double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                double l, r;
                if (p.Length >= 4 &&
                    double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out l) &&
                    double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out r)) curve.Add(x, y, l, r);
                else if (p.Length == 3 && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out l)) curve.Add(x, y, l, 0);
                else curve.Add(x, y, 0, 0);
            }
        }
        // Null instead of an empty curve lets callers test for a curve with a null check.
        return curve.Count > 0 ? curve : null;
    }

    private static bool TryExtinctionFromWavelength(string text, out Color extinction)
    {
        // The default is assigned first, so the out value is valid even when false is returned.
        extinction = new Color(0.035f, 0.085f, 0.18f, 1.0f);
        if (string.IsNullOrEmpty(text)) return false;
        string[] p = text.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        double r, g, b;
        if (p.Length < 3 ||
            !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r) ||
            !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g) ||
            !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b) ||
            r <= 0.0 || g <= 0.0 || b <= 0.0) return false;
        // Scattering scales with the inverse fourth power of wavelength.
        // Normalizing the largest channel to 0.18 preserves hue.
        double er = 1.0 / Math.Pow(r, 4.0), eg = 1.0 / Math.Pow(g, 4.0), eb = 1.0 / Math.Pow(b, 4.0);
        // A very small wavelength can overflow to infinity, and the Finite check then rejects it.
        double m = Math.Max(er, Math.Max(eg, eb));
        if (!GlowPhysics.Finite(m) || m <= 0.0) return false;
        // Each channel is clamped to 0.008..0.35.
        extinction = new Color(
            (float)GlowPhysics.Clamp(0.18 * er / m, 0.008, 0.35),
            (float)GlowPhysics.Clamp(0.18 * eg / m, 0.008, 0.35),
            (float)GlowPhysics.Clamp(0.18 * eb / m, 0.008, 0.35), 1.0f);
        return true;
    }

    private static bool HasStarComponent(CelestialBody b)
    {
        foreach (Component component in b.GetComponents<Component>())
        {
            if (component == null) continue;
            // Types are matched by simple name only, so no Kopernicus reference is needed at
            // compile time.
            if (component.GetType().Name == "KopernicusStar" || component.GetType().Name == "Sun")
                return true;
        }
        return false;
    }

    /// <summary>
    /// Looks for an instance field first, then a property, each public or non-public. Any failure,
    /// including a null target, yields null.
    /// </summary>
    internal static object RuntimeObject(object target, string name)
    {
        try
        {
            Type type = target.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo f = type.GetField(name, flags);
            if (f != null) return f.GetValue(target);
            PropertyInfo p = type.GetProperty(name, flags);
            if (p != null) return p.GetValue(target, null);
        }
        catch { }
        return null;
    }
    private static bool RuntimeBool(object target, string name, bool fallback)
    {
        // A member that is missing, fails to convert or throws returns the fallback.
        try { object v = RuntimeObject(target, name); if (v != null) return Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
        catch { }
        return fallback;
    }
    private static double RuntimeNumber(object target, string name, double fallback)
    {
        try { object v = RuntimeObject(target, name); if (v != null) return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        catch { }
        return fallback;
    }
    private static bool Contains(string text, string part)
    { return !string.IsNullOrEmpty(text) && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0; }
    /// <summary>
    /// Returns the first non-empty value among the keys, trimmed. It returns "" when the node is
    /// null or no key has a value.
    /// </summary>
    private static string ValueAny(ConfigNode n, params string[] keys)
    {
        if (n == null) return "";
        foreach (string key in keys)
        {
            string v = n.GetValue(key);
            if (!string.IsNullOrEmpty(v)) return v.Trim();
        }
        return "";
    }
    public static bool Bool(ConfigNode n, string key, bool fallback)
    {
        bool v;
        // bool.TryParse ignores case, so "True" and "false" both parse. A missing key gives null,
        // which fails to parse and yields the fallback.
        return n != null && bool.TryParse(n.GetValue(key), out v) ? v : fallback;
    }
    /// <summary>
    /// Out-of-range, non-finite or missing values are clamped, and so is the fallback. For example,
    /// a key set to 5 with a range of 0..3 returns 3.
    /// </summary>
    public static double Number(ConfigNode n, string key, double fallback, double min, double max)
    {
        double v;
        if (n == null || !double.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ||
            !GlowPhysics.Finite(v)) return GlowPhysics.Clamp(fallback, min, max);
        return GlowPhysics.Clamp(v, min, max);
    }
    public static Color ParseColour(string text, Color fallback)
    {
        if (string.IsNullOrEmpty(text)) return fallback;
        text = text.Trim();
        // A string of the form "#RRGGBB" or "#RRGGBBAA" uses only its first six hex digits, so any
        // alpha is ignored. For example, #FF8000 gives 1, 0.502, 0. Other hex forms fall through
        // to the numeric parse and fail.
        if (text.StartsWith("#"))
            if (text.Length == 7 || text.Length == 9)
            {
                uint v;
                if (uint.TryParse(text.Substring(1, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                    return new Color((v >> 16 & 255) / 255.0f, (v >> 8 & 255) / 255.0f, (v & 255) / 255.0f, 1);
            }
        string[] p = text.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        float r, g, b;
        // Takes three finite float components, clamps each to 0..1 and always sets alpha to 1.
        if (p.Length >= 3 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r) &&
            float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g) &&
            float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b) && GlowPhysics.Finite(r) &&
            GlowPhysics.Finite(g) && GlowPhysics.Finite(b))
            return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1);
        return fallback;
    }
    public static Color Chroma(Color c)
    {
        float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        // Divides by the largest channel, so 0.5, 0.25, 0.1 becomes 1, 0.5, 0.2. Near-zero or NaN
        // maxima give black.
        return !(m > 0.000001f) ? Color.black : new Color(c.r / m, c.g / m, c.b / m, 1);
    }
    public static Color Multiply(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, 1.0f); }
    /// <summary>
    /// The weights are the Rec. 709 luma coefficients.
    /// </summary>
    public static double Luminance(Color c){return 0.2126*c.r+0.7152*c.g+0.0722*c.b;}
    public static Renderer FindSurfaceRenderer(CelestialBody body)
    {
        if (body == null || body.scaledBody == null) return null;
        Renderer direct = body.scaledBody.GetComponent<Renderer>();
        // A renderer on the scaled body itself is accepted as soon as it has a MeshFilter, without
        // checking for a colour texture.
        if (direct != null && direct.GetComponent<MeshFilter>() != null) return direct;
        Renderer best = null;
        float bestArea = 0.0f;
        foreach (Renderer r in body.scaledBody.GetComponentsInChildren<Renderer>(true))
        {
            // Objects named with the MunGlow prefix are skipped, so the search never picks them.
            if (r.gameObject.name.StartsWith("MunGlow", StringComparison.Ordinal)) continue;
            MeshFilter filter = r.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null || FindBestColourTexture(r) == null) continue;
            Vector3 b = filter.sharedMesh.bounds.size;
            float max = Mathf.Max(b.x, Mathf.Max(b.y, b.z));
            float min = Mathf.Min(b.x, Mathf.Min(b.y, b.z));
            // Meshes with a shortest bound under half their longest are skipped. A 2×2×0.5 mesh,
            // for example, gives 0.25 and is rejected.
            if (max <= 0.0f || min / max < 0.5f) continue;
            // Among the remaining candidates, the renderer with the largest world-space bounds
            // diagonal squared is chosen.
            float area = r.bounds.size.sqrMagnitude;
            if (area > bestArea) { best = r; bestArea = area; }
        }
        return best;
    }
    public static Texture FindBestColourTexture(Renderer renderer)
    {
        string[] names = { "_MainTex", "_ColorMap", "_BaseMap", "_SurfaceTexture",
                            "_MainTexMid", "_MainTexLow", "_MainTexHigh", "_Albedo",
                            "_DiffuseMap", "_ColorTex" };
        Texture best = null;
        long area = 0;
        foreach (Material material in renderer.sharedMaterials)
        {
            if (material == null) continue;
            foreach (string name in names)
            {
                if (!material.HasProperty(name)) continue;
                Texture t = material.GetTexture(name);
                if (t == null) continue;
                // Zero sizes count as 1, and long avoids overflow when multiplying.
                long texelArea = (long)Math.Max(1,t.width)*Math.Max(1,t.height);
                // Textures of at most 256 texels, such as 16×16 ones, are skipped. The largest
                // texture across all materials and names wins, and the first one found is kept on
                // ties.
                if (texelArea <= 256) continue;
                if (texelArea > area) { best = t; area = texelArea; }
            }
        }
        return best;
    }
    public bool SampleColour(Entry e)
    {
        // Returns false without sampling when the colour is explicit, the entry is a star, the
        // scaled body is missing or the retry delay has not elapsed.
        if (e.ExplicitColour || e.Star || e.Body.scaledBody == null || Time.unscaledTime < e.NextColourAttempt) return false;
        Renderer r = FindSurfaceRenderer(e.Body);
        if (r == null) return false;
        Texture source = FindBestColourTexture(r);
        // An already sampled entry is only resampled when its best texture changes.
        if (source == null || (e.Sampled && source == e.SampleTexture)) return false;
        // The active render target is saved here and restored in finally, so the caller's
        // rendering state is left as it was.
        RenderTexture previous = RenderTexture.active;
        RenderTexture temp = null;
        Texture2D read = null;
        try
        {
            // Blit downsamples the source to 32×16 pixels. That small grid is then read back to
            // the CPU.
            temp = RenderTexture.GetTemporary(32, 16, 0, RenderTextureFormat.ARGB32,
                                              RenderTextureReadWrite.sRGB);
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            read = new Texture2D(32, 16, TextureFormat.RGBA32, false, true);
            read.ReadPixels(new Rect(0, 0, 32, 16), 0, 0);
            read.Apply();
            DiscColour.Capture(e, r, read);
            Color sum = Color.black;
            // The raw sum over 512 pixels needs no division, because Chroma cancels any uniform
            // scale.
            foreach (Color c in read.GetPixels()) { sum.r += c.r; sum.g += c.g; sum.b += c.b; }
            e.SampleTexture = source;
            e.Sampled = true;
            e.Colour = Chroma(sum);
            e.Origin = "mean texture colour + configured/default albedo";
        }
        catch (Exception ex)
        {
            // A failure leaves the colour unchanged and delays the next attempt by 30 seconds. The
            // method still returns true after an attempt.
            e.NextColourAttempt = Time.unscaledTime + 30f;
            Debug.LogWarning("[MunGlow.Auto] Colour fallback for " + e.Body.name + ": " + ex.Message);
        }
        finally
        {
            RenderTexture.active = previous;
            if (temp != null) RenderTexture.ReleaseTemporary(temp);
            // The readback texture and the temporary render texture are released on success and on
            // failure.
            if (read != null) UnityEngine.Object.Destroy(read);
        }
        return true;
    }
}
