/*
 * Procedurally spawns and draws meteors, bolides, fragments, trains and sparks around the flight
 * camera as additive camera-relative meshes. `Tick` runs once per frame: it spawns meteors by
 * night-time rate or on a test schedule, advances each live `Meteor` along its normalised life s =
 * (now - Born) / Duration, rebuilds its pooled meshes and submits them with `Graphics.DrawMesh`.
 * Per-body `World` settings come from pressure matching against the home body, can be overridden
 * by `MUNGLOW_METEORS` `BODY` nodes, and are cached. `Initialise` must succeed first. Every mesh
 * builder shares one set of scratch lists, bracketed by `Begin` and `Commit`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Additive streak ribbons for meteors, bolides, their trains and sparks.
public sealed class MeteorShower : IDisposable {
  /// <summary>
  /// True only when the bundle shader loaded, because `glintMaterial` is created only on that path
  /// in `Initialise`.
  /// </summary>
  public bool CustomShader { get { return glintMaterial != null; } }
  /// <summary>
  /// `Segments` + 1 is the number of points in each streak and train ribbon. `MaximumMeteors` caps
  /// the live list, fragments included. `MaximumSparks` caps each meteor's spark list. `Layer` is
  /// the render layer passed to every `DrawMesh` call.
  /// </summary>
  private const int Segments = 40, MaximumMeteors = 110, MaximumSparks = 70, Layer = 15;
  /// <summary>
  /// Length of a test shower in seconds of `Time.time`.
  /// </summary>
  private const float TestLength = 60f;
  /// <summary>
  /// Height ceiling passed to every cloud transmission query.
  /// </summary>
  private const double FogCeiling = 2000;
  /// <summary>
  /// Per-channel (R, G, B) extinction of the home body, used as the reference when deriving other
  /// bodies' values; `World.Tau` starts with the same numbers.
  /// </summary>
  private static readonly double[] HomeTau = new[] { 0.11, 0.17, 0.31 };
  /// <summary>
  /// Streak, point and soft exist on both shader paths; glint and bloom exist only with the bundle
  /// shader, and their being null switches off plasma heads, bloom, glint halos and `_Seed`.
  /// </summary>
  private Material streakMaterial, pointMaterial, softMaterial, glintMaterial, bloomMaterial;
  /// <summary>
  /// The bundle is static and shared by all instances; `bundleTried` makes the load happen at most
  /// once per process, even after a failure.
  /// </summary>
  private static AssetBundle meteorBundle;
  private static bool bundleTried;
  /// <summary>
  /// `Phase` of the meteor whose wake was drawn last; `Draw` sends it as `_Seed` on every later
  /// call until it changes.
  /// </summary>
  private float currentSeed;
  private Texture2D streakTexture, pointTexture, softTexture;
  /// <summary>
  /// `tintMode` picks `_TintColor` over `_Color` in `Draw`. `initialised` and `failed` make
  /// `Initialise` run once, and a failure then stops `Tick` for good until `Dispose` resets them.
  /// </summary>
  private bool tintMode, initialised, failed;
  private GameObject lightHost;
  private Light flash;
  /// <summary>
  /// The body that `world` and `night` belong to; null until `Use` runs, and reset by `Tick` when
  /// the main body changes.
  /// </summary>
  private CelestialBody body;
  private Vector3 testRadiant;
  /// <summary>
  /// Test schedule times, in `Time.time` seconds; a test is running while `testUntil` is ahead of
  /// the clock.
  /// </summary>
  private double testUntil, nextTestMeteor, nextTestBolide, nextTestGrazer, nextTestBreakup;
  /// <summary>
  /// The night settings rolled for `nightIndex`.
  /// </summary>
  private MeteorMath.Night night;
  /// <summary>
  /// `long.MinValue` matches no real day index, so the next `UpdateNatural` call rerolls the night.
  /// </summary>
  private long nightIndex = long.MinValue;
  private World world;
  /// <summary>
  /// Built once per body on demand by `WorldFor`.
  /// </summary>
  private readonly Dictionary<CelestialBody, World> worlds = new Dictionary<CelestialBody, World>();
  /// <summary>
  /// Body name to `BODY` node, matched case-insensitively; filled on the first `Config` call only.
  /// </summary>
  private static Dictionary<string, ConfigNode> bodyConfig;
  private readonly List<Meteor> meteors = new List<Meteor>();
  /// <summary>
  /// Meshes returned by `Release` wait here for `Take` to reuse them.
  /// </summary>
  private readonly Stack<Mesh> pool = new Stack<Mesh>();
  /// <summary>
  /// Drives every spawn, colour and timing roll; `UnityEngine.Random` is used only for shear
  /// directions and sporadic radiants.
  /// </summary>
  private readonly System.Random random = new System.Random();
  private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
  private readonly List<Puff> puffs = new List<Puff>();
  /// <summary>
  /// Scratch geometry shared by all builders: `Begin` empties these lists, the builder appends to
  /// them, and `Commit` copies them into one mesh, so two builds must never interleave.
  /// </summary>
  private readonly List<Vector3> vertices = new List<Vector3>();
  private readonly List<Color32> colours = new List<Color32>();
  private readonly List<Vector2> uvs = new List<Vector2>();
  private readonly List<int> indices = new List<int>();
  /// <summary>
  /// Global intensity multiplier applied to meteor brightness, puffs and the flash.
  /// </summary>
  public float Brightness = 1f;
  /// <summary>
  /// When false, no natural meteors spawn and `Status` reads "meteors idle" once nothing is live.
  /// </summary>
  public bool Natural = true;
  public string Status = "meteors idle";
  public string NightStatus = "";

  // Optional layers from the HDR sky add-on; dark and unchanged normally.
  public bool CloudGlow;
  /// <summary>
  /// Owned apart from the meteors: taken once, reused every frame, never released to the pool, and
  /// destroyed only in `Dispose`.
  /// </summary>
  private Mesh puffMesh;
  /// <summary>
  /// Lazily builds the body-name map from every `BODY` node under each `MUNGLOW_METEORS` node; a
  /// later node with the same name replaces an earlier one. The map is built on the first call
  /// only.
  /// </summary>
  private static ConfigNode Config(CelestialBody b) {
    ConfigNode result;
    if (bodyConfig == null) {
      bodyConfig = new Dictionary<string, ConfigNode>(StringComparer.OrdinalIgnoreCase);
      if (GameDatabase.Instance != null) {
        foreach (var configured in GameDatabase.Instance.GetConfigNodes("MUNGLOW_METEORS"))
        foreach (var node in configured.GetNodes("BODY")) { var name = node.GetValue("name"); if (!string.IsNullOrEmpty(name)) bodyConfig[name] = node; }
      }
      if (bodyConfig.Count > 0) Debug.Log("[MunGlow.Meteors] Body settings from config: " + string.Join(", ", new List<string>(bodyConfig.Keys).ToArray()));
    }
    // Null for a null body or one without a node.
    return b != null && bodyConfig.TryGetValue(b.bodyName, out result) ? result : null;
  }

  /// <summary>
  /// Without an `enabled` value, a body qualifies only with an atmosphere of positive depth and a
  /// PQS surface. With one, `enabled = false` rejects the body; otherwise an atmosphere or both
  /// altitude values suffice.
  /// </summary>
  private static bool CanHost(CelestialBody b) {
    if (b == null) return false;
    var configured = Config(b);
    bool atmosphere = b.atmosphere && b.atmosphereDepth > 0, local = configured != null && configured.HasValue("enabled");
    if (local && !BodyCatalog.Bool(configured, "enabled", true)) return false;
    // A configured body with explicit altitudes may host meteors without an atmosphere.
    return local ? atmosphere || (configured.HasValue("minAltitude") && configured.HasValue("maxAltitude"))
        : atmosphere && b.pqsController != null;
  }

  // In km^2/s^2: twice the body's surface potential plus each parent's (the root once).
  private static double Characteristic(CelestialBody b) {
    double value = 2 * b.gravParameter / b.Radius;
    for (int safety = 0; safety < 8 && b.orbit != null && b.referenceBody != null && b.referenceBody != b; safety++) {
      var parent = b.referenceBody;
      double radius = Math.Max(1, b.orbit.semiMajorAxis);
      bool ultimate = parent.referenceBody == null || parent.referenceBody == parent || parent.orbit == null;
      value += (ultimate ? 1 : 2) * parent.gravParameter / radius;
      if (ultimate) break;
      b = parent;
    }
    return value / 1e6;
  }

  /// <summary>
  /// Cached per body. The meteor band on b lies where b's static pressure equals the home body's
  /// pressure at 60% and 76% of the home atmosphere depth. If the home body has no atmosphere, b
  /// itself is the reference. The results are then clamped, scaled and optionally overridden from
  /// config.
  /// </summary>
  private World WorldFor(CelestialBody b) {
    World cached;
    if (worlds.TryGetValue(b, out cached)) return cached;
    var result = new World();
    CelestialBody home = FlightGlobals.GetHomeBody();
    if (home == null || !home.atmosphere) home = b;
    double homeDepth = home.atmosphereDepth, bodyDepth = b.atmosphereDepth;
    double lowPressure = FlightGlobals.getStaticPressure(homeDepth * 0.6, home), highPressure = FlightGlobals.getStaticPressure(homeDepth * 0.76, home);
    Func<double, double> pressure = h => FlightGlobals.getStaticPressure(h, b);
    result.Low = MeteorMath.AltitudeForPressure(pressure, lowPressure, bodyDepth);
    result.High = MeteorMath.AltitudeForPressure(pressure, highPressure, bodyDepth);
    // The home body, or a search that gives an empty, inverted or NaN band, falls back to 60–76%
    // of b's own depth. With a 70 km atmosphere that gives 42–53.2 km.
    if (b == home || !(result.High > result.Low)) { result.Low = bodyDepth * 0.6; result.High = bodyDepth * 0.76; }
    // `Low` is kept within 12–90% of the depth, and `High` is at least 3% of the depth above `Low`
    // and at most 97% of it.
    result.Low = Math.Max(bodyDepth * 0.12, Math.Min(bodyDepth * 0.9, result.Low));
    result.High = Math.Max(result.Low + bodyDepth * 0.03, Math.Min(bodyDepth * 0.97, result.High));
    double scale = homeDepth * 0.16;
    // `Depth` sets path lengths in `Spawn`. It is the band width over 0.16, clamped to 0.3–2 times
    // b's depth, and then raised to at least the home depth times the band ratio clamped to
    // 0.7–1.5. For the 70 km home case, 11.2 km / 0.16 = 70 km and the ratio is 1, so `Depth` = 70
    // km.
    result.Depth = Math.Max(bodyDepth * 0.3, Math.Min(bodyDepth * 2, (result.High - result.Low) / 0.16));
    result.Depth = Math.Max(result.Depth, homeDepth * Math.Max(0.7, Math.Min(1.5, (result.High - result.Low) / scale)));
    // The entry speed ratio comes from the combined potential of b and its parents against the
    // home body's; the home body is 1 by definition.
    result.SpeedScale = b == home ? 1 : MeteorMath.SpeedScale(Characteristic(b), Characteristic(home));
    result.MagnitudeShift = MeteorMath.MagnitudeShift(result.SpeedScale);
    result.Oxygen = b.atmosphereContainsOxygen;
    if (b != home) {
      Color bc = b.atmosphericAmbientColor, hc = home.atmosphericAmbientColor;
      // Extinction for another body is derived from its ambient colour against the home colour and
      // from the sea-level pressure ratio; the 1e-6 floor avoids dividing by zero.
      double[] derived = MeteorMath.ExtinctionDepths(HomeTau, new double[] { bc.r, bc.g, bc.b }, new double[] { hc.r, hc.g, hc.b }, b.atmospherePressureSeaLevel / Math.Max(1e-6, home.atmospherePressureSeaLevel));
      result.Tau = new[] { (float)derived[0], (float)derived[1], (float)derived[2] };
    }
    // The home body always uses 1729; other bodies are offset by 7919 per `flightGlobalsIndex` +
    // 1, so bodies with different indices roll different night sequences.
    result.Seed = b == home ? 1729 : 1729 + 7919 * (b.flightGlobalsIndex + 1);
    var configured = Config(b);
    if (configured != null) {
      if (configured.HasValue("minAltitude") && configured.HasValue("maxAltitude")) {
        // Config altitudes are in km (clamped 0–100000) and are stored in metres. `High` stays at
        // least 1 km above `Low`, and `Depth` is recomputed from the band but kept at least half
        // the home depth.
        result.Low = BodyCatalog.Number(configured, "minAltitude", result.Low / 1000, 0, 100000) * 1000;
        result.High = Math.Max(result.Low + 1000, BodyCatalog.Number(configured, "maxAltitude", result.High / 1000, 0, 100000) * 1000);
        result.Depth = Math.Max(homeDepth * 0.5, (result.High - result.Low) / 0.16);
      }
      // A configured body without an atmosphere gets no extinction at all.
      if (!b.atmosphere) result.Tau = new float[] { 0, 0, 0 };
      result.SpeedScale = BodyCatalog.Number(configured, "speedScale", result.SpeedScale, 0.2, 3.0);
      // A positive `brightness` lowers the magnitude shift, making meteors brighter. The shift is
      // recomputed from the possibly overridden speed scale.
      result.MagnitudeShift = MeteorMath.MagnitudeShift(result.SpeedScale) - BodyCatalog.Number(configured, "brightness", 0, -5, 5);
      result.Oxygen = BodyCatalog.Bool(configured, "oxygen", result.Oxygen);
      // `extinction` is read as a colour whose fallback is the current `Tau`; negative channels
      // are clipped to 0.
      if (configured.HasValue("extinction")) { Color tau = BodyCatalog.ParseColour(configured.GetValue("extinction"), new Color(result.Tau[0], result.Tau[1], result.Tau[2])); result.Tau = new[] { Mathf.Max(0, tau.r), Mathf.Max(0, tau.g), Mathf.Max(0, tau.b) }; }
      // `rate` multiplies the natural hourly rate, from 0 (none) up to 100 times.
      result.RateScale = BodyCatalog.Number(configured, "rate", 1, 0, 100);
    }
    result.Summary = b.bodyName + ": " + Math.Round(result.Low / 1000) + "-" + Math.Round(result.High / 1000) + " km, speed x" + result.SpeedScale.ToString("0.00")
        + (result.Oxygen ? ", oxygen" : ", no oxygen");
    Debug.Log("[MunGlow.Meteors] World " + result.Summary + "; extinction "
        + result.Tau[0].ToString("0.000") + "/" + result.Tau[1].ToString("0.000") + "/" + result.Tau[2].ToString("0.000"));
    worlds[b] = result;
    return result;
  }

  private void Use(CelestialBody b) {
    // A different body needs a reroll with its own seed, so the cached night is invalidated.
    if (body != b) nightIndex = long.MinValue;
    body = b;
    world = WorldFor(b);
  }

  public bool Testing { get { return testUntil > Time.time; } }

  /// <summary>
  /// Fails early with a status message when there is no camera or body, the body cannot host, or
  /// `Initialise` fails. Otherwise it picks a radiant ahead of the view and schedules a meteor at
  /// 0.2 s, a bolide at 5 s, a grazer at 16 s and a breakup at 30 s. The local `body` shadows the
  /// field, which `Use` sets.
  /// </summary>
  public string StartTest(Camera camera) {
    CelestialBody body = FlightGlobals.currentMainBody;
    if (camera == null || body == null) return Status = "no flight camera";
    if (!CanHost(body)) return Status = "meteor test: needs a planet or moon with an atmosphere and a surface";
    if (!Initialise()) return Status;
    Use(body);
    Vector3 up = Up(camera.transform.position), forward = Flat(camera.transform.forward, up, camera.transform.up);
    // The radiant rises 40–65° above the horizon.
    float cone = Mathf.Deg2Rad * (40f + 25f * (float)random.NextDouble());
    Vector3 side = Vector3.Cross(up, forward).normalized;
    // The horizontal heading is the view heading, swung sideways by up to ±0.4 of the side vector.
    Vector3 radiantWorld = (forward + side * (float)(random.NextDouble() - 0.5) * 0.8f).normalized;
    // Both inputs are horizontal unit vectors, so mixing cos and sin with up gives a direction
    // exactly `cone` above the horizon.
    radiantWorld = (radiantWorld * Mathf.Cos(cone) + up * Mathf.Sin(cone)).normalized;
    // Stored in the body's frame so the radiant turns with the planet; callers convert it back
    // each frame.
    testRadiant = this.body.transform.InverseTransformDirection(radiantWorld);
    testUntil = Time.time + TestLength;
    nextTestMeteor = Time.time + 0.2; nextTestBolide = Time.time + 5; nextTestGrazer = Time.time + 16; nextTestBreakup = Time.time + 30;
    return Status = "meteor shower test, " + world.Summary;
  }
  public void StopTest() { testUntil = 0; }

  public string Bolide(Camera camera) {
    // Starts a test when none is running and returns that start's message if the test could not
    // begin.
    if (!Testing) { string result = StartTest(camera); if (!Testing) return result; }
    SpawnInView(camera, this.body.transform.TransformDirection(testRadiant), true);
    return Status = "bolide";
  }

  /// <summary>
  /// Runs once; later calls just report whether the first one succeeded. The bundle shader, if
  /// found, supplies five materials that differ only in `_Mode` (0–4). Otherwise three particle
  /// materials use generated textures. A directional light is then created, disabled, for bolide
  /// flashes.
  /// </summary>
  private bool Initialise() {
    if (initialised) return !failed;
    initialised = true;
    Shader asset = LoadMeteorShader();
    Shader shader = Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive");
    if (shader == null && asset == null) { failed = true; Status = "meteors: additive particle shader not found"; return false; }
    // The streak texture varies only across its width: a Gaussian times (1 - t²), which reaches 0
    // at both edges. The point and soft textures are radial; the soft one falls off more gently
    // (3.5 against 9) and both are 0 outside the unit circle.
    streakTexture = Texture(4, 128, (x, y) => { float t = y * 2 - 1; return Mathf.Exp(-t * t * 7) * (1 - t * t); });
    pointTexture = Texture(128, 128, (x, y) => { float u = x * 2 - 1, v = y * 2 - 1, r2 = u * u + v * v; return r2 >= 1 ? 0 : Mathf.Exp(-r2 * 9) * (1 - r2); });
    softTexture = Texture(64, 64, (x, y) => { float u = x * 2 - 1, v = y * 2 - 1, r2 = u * u + v * v; return r2 >= 1 ? 0 : Mathf.Exp(-r2 * 3.5f) * (1 - r2); });
    if (asset != null) {
      streakMaterial = Mode(asset, 0, "streak"); pointMaterial = Mode(asset, 1, "point"); softMaterial = Mode(asset, 2, "soft glow"); glintMaterial = Mode(asset, 3, "glint"); bloomMaterial = Mode(asset, 4, "air glow");
      // The air-glow material is kept only if the shader exposes `_Seed`.
      if (!bloomMaterial.HasProperty("_Seed")) { UnityEngine.Object.Destroy(bloomMaterial); bloomMaterial = null; }
      shader = asset;
    } else {
      streakMaterial = Material(shader, streakTexture, "streak"); pointMaterial = Material(shader, pointTexture, "point"); softMaterial = Material(shader, softTexture, "soft glow");
    }
    // Decided from the streak material and applied to every `Draw` call.
    tintMode = streakMaterial.HasProperty("_TintColor");
    lightHost = new GameObject("MunGlow meteor flash");
    flash = lightHost.AddComponent<Light>();
    flash.type = LightType.Directional;
    flash.shadows = LightShadows.None;
    flash.intensity = 0;
    flash.enabled = false;
    Debug.Log("[MunGlow.Meteors] Ready; shader=" + shader.name + "; HDR tint=" + tintMode);
    return true;
  }

  /// <summary>
  /// Each bundle material differs only in its `_Mode` value.
  /// </summary>
  private static Material Mode(Shader shader, int mode, string name) {
    var material = new Material(shader);
    material.name = "MunGlow meteor " + name;
    material.hideFlags = HideFlags.HideAndDontSave;
    material.SetFloat("_Mode", mode);
    return material;
  }

  // Meteor and sky add-on bundle loaded from GameData using KSP's Unity
  // version; absent means stock particle shaders and no twinkle, never a crash.
  private static Shader LoadMeteorShader() {
    return BundleShader("Assets/Shaders/Meteors/MunGlowMeteor.shader");
  }

  /// <summary>
  /// Also available to other classes for other shaders in the same bundle. The file load is
  /// attempted once; every later call only looks up the asset. Any failure is logged and yields
  /// null, so callers fall back to stock shaders.
  /// </summary>
  internal static Shader BundleShader(string asset) {
    try {
      if (!bundleTried) {
        bundleTried = true;
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/MunGlow/Assets/munglow-meteors-windows.bundle");
        if (File.Exists(path)) meteorBundle = AssetBundle.LoadFromFile(path);
        else Debug.Log("[MunGlow.Meteors] Meteor/sky shader bundle not installed; using stock shaders, no star twinkle.");
      }
      if (meteorBundle == null) return null;
      var found = meteorBundle.LoadAsset<Shader>(asset);
      // A shader that is missing from the bundle or not supported on this GPU is treated like a
      // missing bundle.
      if (found == null || !found.isSupported) { Debug.LogWarning("[MunGlow.Meteors] " + asset + " missing or unsupported here."); return null; }
      return found;
    } catch (Exception error) { Debug.LogWarning("[MunGlow.Meteors] Shader bundle failed: " + error.Message); return null; }
  }

  /// <summary>
  /// Builds a linear, mipmapped, clamped greyscale texture. `profile` is sampled at pixel centres
  /// in 0..1 and clamped, and the value is written to all four channels. `Apply(true, true)` builds
  /// the mips and frees the CPU copy.
  /// </summary>
  private static Texture2D Texture(int w, int h, Func<float, float, float> profile) {
    var result = new Texture2D(w, h, TextureFormat.RGBA32, true, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
    result.hideFlags = HideFlags.HideAndDontSave;
    var pixels = new Color[w * h];
    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) { float value = Mathf.Clamp01(profile((x + 0.5f) / w, (y + 0.5f) / h)); pixels[x + y * w] = new Color(value, value, value, value); }
    result.SetPixels(pixels);
    result.Apply(true, true);
    return result;
  }

  private static Material Material(Shader shader, Texture2D texture, string name) {
    var result = new Material(shader);
    result.name = "MunGlow meteor " + name;
    result.mainTexture = texture;
    result.hideFlags = HideFlags.HideAndDontSave;
    return result;
  }

  /// <summary>
  /// Outward radial direction at a world point, the local "up".
  /// </summary>
  private Vector3 Up(Vector3 world) { return (world - (Vector3)body.position).normalized; }

  /// <summary>
  /// Projects v onto the horizontal plane; when v points almost straight up or down, the camera's
  /// up vector is projected instead so the heading stays defined.
  /// </summary>
  private static Vector3 Flat(Vector3 v, Vector3 up, Vector3 fallback) {
    Vector3 flat = Vector3.ProjectOnPlane(v, up);
    if (flat.sqrMagnitude < 1e-4f) flat = Vector3.ProjectOnPlane(fallback, up);
    return flat.normalized;
  }

  /// <summary>
  /// Solves |from + t·dir|² = shell² for a unit `dir` and takes the larger root, which for an
  /// observer inside the shell is the point where the ray leaves it. Example: straight up from
  /// radius r0 gives dot = r0 and disc = shell², so t = shell - r0. It returns false on a miss or
  /// when the crossing lies behind the origin.
  /// </summary>
  private bool RayShell(Vector3 origin, Vector3 dir, double shell, out Vector3 hit) {
    Vector3 from = origin - (Vector3)body.position;
    double dot = Vector3.Dot(from, dir), c = from.sqrMagnitude - shell * shell, disc = dot * dot - c;
    hit = origin;
    if (disc < 0) return false;
    double t = -dot + Math.Sqrt(disc);
    if (t <= 0) return false;
    hit = origin + dir * (float)t;
    return true;
  }

  /// <summary>
  /// Aims the spawn near the view: azimuth within ±45° of the heading for bolides or ±70°
  /// otherwise, and elevation 14–70°. The square root biases elevation toward the top of that
  /// range.
  /// </summary>
  private bool SpawnInView(Camera camera, Vector3 radiant, bool bolide) {
    Vector3 observer = camera.transform.position, up = Up(observer);
    Vector3 forward = Flat(camera.transform.forward, up, camera.transform.up);
    float az = Mathf.Deg2Rad * (float)(random.NextDouble() * (bolide ? 90 : 140) - (bolide ? 45 : 70));
    float el = Mathf.Deg2Rad * (float)(14 + 56 * Math.Sqrt(random.NextDouble()));
    return Spawn(observer, up, forward, az, el, radiant, bolide, false);
  }

  // Long near-horizontal tracks, rare even in showers.
  private void SpawnGrazer(Camera camera) {
    Vector3 observer = camera.transform.position, up = Up(observer);
    Vector3 forward = Flat(camera.transform.forward, up, camera.transform.up);
    // Tilt the radiant off the view axis: mostly to one side, a little ahead,
    // and just above the horizon.
    Vector3 side = Vector3.Cross(up, forward);
    Vector3 ahead = side.normalized * (random.NextDouble() < 0.5 ? 1 : -1);
    float el = Mathf.Deg2Rad * (float)(4 + random.NextDouble() * 6);
    // The horizontal heading is weighted 0.9 to the side and 0.3 forward before the 4–10°
    // elevation is applied.
    ahead = ahead * 0.9f + forward * 0.3f;
    Vector3 radiant = (ahead.normalized * Mathf.Cos(el) + up * Mathf.Sin(el)).normalized;
    for (int attempt = 0; attempt < 6; attempt++) if (Spawn(observer, up, forward, Mathf.Deg2Rad * (float)(random.NextDouble() * 40 - 20), Mathf.Deg2Rad * (float)(18 + random.NextDouble() * 22), radiant, false, true)) break;
  }

  // Test mode: one bolide that breaks apart.
  public string Breakup(Camera camera) {
    if (!Testing) { string started = StartTest(camera); if (!Testing) return started; }
    for (int attempt = 0; attempt < 6; attempt++)
      if (SpawnInView(camera, this.body.transform.TransformDirection(testRadiant), true)) { MakeBreakup(meteors[meteors.Count - 1]); break; }
    return Status = "breakup";
  }

  /// <summary>
  /// The bolide splits somewhere between 32% and 50% of its life. Its duration, already set by
  /// `Spawn`, grows by 30%.
  /// </summary>
  private void MakeBreakup(Meteor m) {
    m.Breakup = true;
    m.BreakAt = (float)(0.32 + random.NextDouble() * 0.18);
    m.Duration *= 1.3;
  }

  /// <summary>
  /// Used for natural meteors. The azimuth covers the whole circle, measured from the body's axis
  /// projected onto the horizon. sin(elevation) is uniform between sin 6° and 1, which spreads
  /// sight lines evenly over the sky above 6°. 0.4% are bolides, and 15% of those break up.
  /// </summary>
  private void SpawnAnywhere(Vector3 observer, Vector3 radiant) {
    Vector3 up = Up(observer);
    Vector3 forward = Flat(body.transform.up, up, Vector3.forward);
    float az = (float)(random.NextDouble() * 2 * Math.PI);
    float el = Mathf.Asin(Mathf.Lerp(Mathf.Sin(6 * Mathf.Deg2Rad), 1f, (float)random.NextDouble()));
    if (Spawn(observer, up, forward, az, el, radiant, random.NextDouble() < 0.004, false)
        && meteors[meteors.Count - 1].Bolide && random.NextDouble() < 0.15) MakeBreakup(meteors[meteors.Count - 1]);
  }

  /// <summary>
  /// Casts the sight line to a random height in the meteor band. The track is then laid along the
  /// radiant through that crossing point: it starts 50–75% of its length above the point, and the
  /// rest continues below it. The end below is capped so the meteor does not sink deep into the
  /// lower air. Returns false, spawning nothing, when the list is full, the ray misses, or the
  /// radiant is too near the local horizon.
  /// </summary>
  private bool Spawn(Vector3 observer, Vector3 up, Vector3 forward, float az, float el, Vector3 radiant, bool bolide, bool forceGrazer = false) {
    if (meteors.Count >= MaximumMeteors) return false;
    Vector3 side = Vector3.Cross(up, forward).normalized;
    Vector3 dir = (forward * Mathf.Cos(az) + side * Mathf.Sin(az)) * Mathf.Cos(el) + up * Mathf.Sin(el);
    dir = dir.normalized;
    double depth = world.Depth;
    double radius = body.Radius;
    Vector3 col;
    if (!RayShell(observer, dir, radius + world.Low + (world.High - world.Low) * random.NextDouble(), out col)) return false;
    // `ndotr` is the sine of the radiant's altitude as seen at the crossing point; low values mean
    // shallow, long tracks.
    double ndotr = Vector3.Dot(radiant, Up(col));
    if (ndotr < (forceGrazer ? 0.02 : 0.06)) return false;
    var m = NewMeteor(bolide);
    // Only non-bolides can be grazers: always when forced, otherwise 10% of those with a radiant
    // below sin ≈ 0.3.
    m.Grazer = !bolide && (forceGrazer || (ndotr < 0.3 && random.NextDouble() < 0.1));
    double length = MeteorMath.PathLength(m.Grazer ? depth * (0.04 + random.NextDouble() * 0.04)
        : depth * (0.14 + random.NextDouble() * 0.2) * (bolide ? 1.5 : 1), ndotr, m.Grazer ? 650000 : bolide ? 240000 : 180000);
    length *= 1.15;
    bool grazing = !bolide && !m.Grazer && random.NextDouble() < 0.25;
    // 25% of ordinary meteors are cut to 35–70% of their length. Low-radiant meteors that are not
    // cut may instead be stretched 1.8–3.5 times, up to 450 km.
    if (grazing) length *= 0.35 + random.NextDouble() * 0.35;
    else if (!m.Grazer && ndotr < 0.5 && random.NextDouble() < (bolide ? 0.35 : 0.15)) length = Math.Min(450000, length * (1.8 + random.NextDouble() * 1.7));
    float startDistance = (float)(length * (0.5 + random.NextDouble() * 0.25));
    // Stop the descending part before it reaches deep into the lower air.
    double rangeToEntry = ((Vector3d)col - body.position).magnitude - radius, cap = Math.Max(1000, (rangeToEntry - world.Low * 0.35) / Math.Max(0.05, ndotr));
    if (length - startDistance > cap) length = startDistance + cap;
    // Endpoints are stored in the body's frame, so `Tick` converts them to world space every
    // frame.
    m.Start = body.transform.InverseTransformPoint(col + radiant * startDistance);
    m.End = body.transform.InverseTransformPoint(col - radiant * (float)(length - startDistance));
    // Speeds before world scaling: grazers 13–22, bolides 15–65, shortened "grazing" tracks 58–72,
    // and others 18–70.
    m.Speed = (m.Grazer ? 13 + random.NextDouble() * 9 : bolide ? 15 + random.NextDouble() * 50 : grazing ? 58 + random.NextDouble() * 14 : 18 + random.NextDouble() * 52) * world.SpeedScale;
    // Lower magnitude means brighter. Bolides are -5.5 to -9 and grazers -1 to -3.5, and ordinary
    // meteors are sampled by `MeteorMath`; the world shift applies to all of them.
    m.Magnitude = (m.Grazer ? -1 - random.NextDouble() * 2.5 : bolide ? -5.5 - random.NextDouble() * 3.5 : MeteorMath.SampleMagnitude(random.NextDouble(), -3.5, 5, 2.5)) + world.MagnitudeShift;
    m.Duration = MeteorMath.Duration(length, m.Speed) * (bolide ? 1.5 : 1) / 1.2;
    // `Finish` assigns colours and meshes and appends the meteor; grazer colours are then
    // overwritten.
    Finish(m);
    if (m.Grazer) {
      float hue = (float)(random.NextDouble() - 0.5) * 0.05f;
      m.Head = Rgb(MeteorMath.Shade(new[] { 1.0, 0.82, 0.6 }, hue, 1));
      m.Glow = Rgb(MeteorMath.Shade(new[] { 1.0, 0.6, 0.3 }, hue, 0.85 + random.NextDouble() * 0.3));
      m.Tail = Rgb(MeteorMath.Shade(new[] { 1.0, 0.35, 0.2 }, hue * 1.5, 0.85 + random.NextDouble() * 0.3));
    }
    return true;
  }

  /// <summary>
  /// Starts the fragment at the parent's current position in the body frame and sends it along the
  /// parent's direction with a small random tilt. Breakup fragments scatter wider, run 25–100% of
  /// the parent's remaining track, and move at 45–95% of its speed. Shed fragments run 35–85% of it
  /// at 88–96% of the speed. Each fragment is 1.5–6.8 magnitudes fainter than its parent.
  /// </summary>
  private void SpawnFragment(Meteor parent, double now, bool breakup) {
    if (meteors.Count >= MaximumMeteors) return;
    double s = (now - parent.Born) / parent.Duration;
    Vector3 at = Vector3.Lerp(parent.Start, parent.End, (float)s);
    Vector3 along = (parent.End - parent.Start).normalized;
    // The body frame's origin is the body's centre, so `at.normalized` is radial and `cross` is
    // horizontal and across the track.
    Vector3 cross = Vector3.Cross(along, at.normalized).normalized;
    float cone = breakup ? 0.05f : 0.035f;
    Vector3 radiant = (along + cross * (float)(random.NextDouble() - 0.5) * cone * (breakup ? (float)random.NextDouble() + 0.3f : 1) + at.normalized * (float)(random.NextDouble() - 0.5) * cone * 0.6f).normalized;
    float length = (parent.End - at).magnitude * (float)(breakup ? 0.25 + random.NextDouble() * 0.75 : 0.35 + random.NextDouble() * 0.5);
    var m = NewMeteor(false);
    // Set before `Finish`, which then gives the fragment no train, no cloud band and a fixed wake
    // lifetime.
    m.Fragment = true;
    m.Start = at;
    m.End = at + radiant * length;
    m.Speed = parent.Speed * (breakup ? 0.45 + Math.Pow(random.NextDouble(), 0.7) * 0.5 : 0.88 + random.NextDouble() * 0.08);
    m.Magnitude = parent.Magnitude + (breakup ? 1.8 + random.NextDouble() * random.NextDouble() * 5 : 1.5 + random.NextDouble() * 2.5);
    m.Duration = MeteorMath.Duration(length, m.Speed);
    Finish(m);
    if (breakup) {
      double roll = random.NextDouble();
      m.Head = roll < 0.25 ? new Color(1f, 0.97f, 0.9f) : roll < 0.65 ? new Color(1f, 0.86f, 0.6f) : new Color(1f, 0.7f, 0.4f);
      m.Glow = new Color(1f, 0.62f + 0.2f * (float)random.NextDouble(), 0.3f);
      m.Tail = new Color(1f, 0.38f, 0.2f);
      m.TerminalBurst = random.NextDouble() < 0.35;
      // Breakup fragments brighter than magnitude -2 get a spark mesh.
      if (m.Magnitude < -2 && m.Sparks == null) m.Sparks = Take();
    } else { m.Head = Color.Lerp(m.Head, new Color(1f, 0.7f, 0.4f), 0.6f); m.Glow = Color.Lerp(m.Glow, new Color(1f, 0.5f, 0.2f), 0.6f); }
    m.TrainLife = 0;
  }

  /// <summary>
  /// Adds 0–3 flares at 30–95% of the track. Each size is the product of two uniforms times 1.6, so
  /// most flares are small. Bolides always end in a terminal burst; others do 25% of the time.
  /// </summary>
  private Meteor NewMeteor(bool bolide) {
    var m = new Meteor { Bolide = bolide, Phase = (float)(random.NextDouble() * 100) };
    int flareCount = random.Next(4);
    m.FlareAt = new float[flareCount];
    m.FlareSize = new float[flareCount];
    for (int i = 0; i < flareCount; i++) { m.FlareAt[i] = (float)(0.3 + random.NextDouble() * 0.65); m.FlareSize[i] = (float)(random.NextDouble() * random.NextDouble() * 1.6); }
    m.TerminalBurst = bolide || random.NextDouble() < 0.25;
    return m;
  }

  // Composition colour and the ephemeral train.
  private void Finish(Meteor m) {
    // With no `world`, oxygen is assumed.
    bool oxygen = world == null || world.Oxygen;
    int composition = MeteorMath.ColourClass(random.NextDouble(), m.Speed, oxygen);
    // Half of the bright meteors are forced into a fixed class: 2 with oxygen or 3 without when
    // faster than 35, and 4 when slower.
    if ((m.Bolide || m.Magnitude < -2) && random.NextDouble() < 0.5) composition = m.Speed > 35 ? oxygen ? 2 : 3 : 4;
    double[] core = MeteorMath.Shade(MeteorMath.HeadColours[composition], (random.NextDouble() - 0.5) * 0.04, 0.85 + random.NextDouble() * 0.3);
    double[] mid = MeteorMath.Shade(MeteorMath.GlowColours[composition], (random.NextDouble() - 0.5) * 0.08, 0.75 + random.NextDouble() * 0.45);
    double[] trail = MeteorMath.Shade(MeteorMath.TailColour(random.NextDouble(), m.Speed, oxygen), (random.NextDouble() - 0.5) * 0.06, 0.8 + random.NextDouble() * 0.35);
    m.Head = Rgb(core);
    m.Glow = Rgb(mid);
    if (composition == 0) m.Glow = Color.Lerp(m.Glow, Rgb(trail), 0.25f + (float)random.NextDouble() * 0.25f);
    m.Tail = Color.Lerp(m.Glow, Rgb(trail), 0.65f + (float)random.NextDouble() * 0.35f);
    double trainChance = m.Speed > 50 ? 0.05 : 0.2;
    // Only non-fragments brighter than magnitude 0.5 can leave a train. The chance is 20%, or 5%
    // above speed 50, scaled by (0.5 - mag) / 3 up to 1. Example: mag -1 gives 0.2 × 0.5 = 10%.
    // Bolides instead roll 70%.
    bool train = !m.Fragment && m.Magnitude < 0.5 && random.NextDouble() < trainChance * Math.Min(1, (0.5 - m.Magnitude) / 3);
    if (m.Bolide) train = random.NextDouble() < 0.7;
    // Trains last 3–7 s, or 3–12 s for bolides.
    m.TrainLife = train ? 3 + random.NextDouble() * (m.Bolide ? 9 : 4) : 0;
    // With oxygen, fast meteors (and 30% of slow ones) get a greenish train, the rest orange;
    // without oxygen, trains are pale orange when fast and deeper orange when slow.
    double[] tc = oxygen
        ? (m.Speed > 40 || random.NextDouble() < 0.3 ? new[] { 0.5, 1.0, 0.58 } : new[] { 1.0, 0.68, 0.38 })
        : (m.Speed > 40 ? new[] { 1.0, 0.78, 0.55 } : new[] { 1.0, 0.6, 0.32 });
    m.TrainColour = Rgb(MeteorMath.Shade(tc, (random.NextDouble() - 0.5) * 0.07, 0.7 + random.NextDouble() * 0.5));
    // A random shear direction of length 10–45, in the body frame; `BuildTrain` converts it each
    // frame.
    m.Shear = UnityEngine.Random.onUnitSphere * (float)(10 + random.NextDouble() * 35);
    m.Knots = (float)(random.NextDouble() * 1000);
    m.CoilK = (float)(1.5 + random.NextDouble() * 2);
    m.CoilRate = (float)(6 + random.NextDouble() * 20);
    // A decaying jet, not a train: lifetime log-normal (median 0.4 s,
    // 0.9 s for bolides), so samples scatter visibly around the typical
    // value; some bright ones blaze for seconds.
    double wakeMedian = m.Bolide ? 0.9 : 0.4;
    m.WakeLife = m.Fragment ? wakeMedian : wakeMedian * Math.Exp(Gaussian() * 0.45);
    // 15% of non-fragment meteors brighter than magnitude 1 (50% for bolides) get a wake 2.5–5
    // times longer; every wake is then capped at 3.5 s.
    if (!m.Fragment && m.Magnitude < 1 && random.NextDouble() < (m.Bolide ? 0.5 : 0.15)) m.WakeLife *= 2.5 + random.NextDouble() * 2.5;
    m.WakeLife = Math.Min(3.5, m.WakeLife);
    // All of the meteor's timing is measured from this `Time.time` stamp.
    m.Born = Time.time;
    // Core, wake and point meshes always exist; sparks, train, halo and cloud band only when
    // needed. Bloom and plasma are taken later in `Tick`, and `Release` returns them all.
    m.Core = Take();
    m.Wake = Take();
    m.Point = Take();
    m.Sparks = m.Bolide ? Take() : null;
    m.Train = m.TrainLife > 0 ? Take() : null;
    m.Halo = m.Bolide ? Take() : null;
    m.CloudBand = m.Fragment ? null : Take();
    // Appending last is what `Breakup`, `SpawnAnywhere` and the breakup loop in `Tick` rely on to
    // find the new meteor.
    meteors.Add(m);
  }

  /// <summary>
  /// Box–Muller transform. u1 lies in (0, 1], so the logarithm stays finite.
  /// </summary>
  private double Gaussian() {
    double u1 = 1 - random.NextDouble(), u2 = random.NextDouble();
    return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
  }

  private void AddPuff(Vector3 local, Meteor m, float life) {
    // Evicts the oldest puff when more than 12 exist, so at most 13 are live.
    if (puffs.Count > 12) puffs.RemoveAt(0);
    puffs.Add(new Puff { Local = local, Born = Time.time, Life = life, Magnitude = m.Magnitude,
        Size = 1500f + (float)random.NextDouble() * 1500f, Colour = Color.Lerp(m.Head, new Color(1f, 0.75f, 0.45f), 0.5f) });
  }

  /// <summary>
  /// Draws all breakup puffs as camera-facing soft quads in one mesh, removing expired ones while
  /// walking backwards. Each puff fades in over the first twelfth of its life, then falls off as (1
  /// - t)². Example: halfway through, fade is 0.25. It also grows to 4 times its size by the end.
  /// </summary>
  private void DrawPuffs(Camera camera, Vector3 cam, float far, Matrix4x4 matrix, double now) {
    if (puffs.Count == 0 || softMaterial == null) return;
    Begin();
    for (int i = puffs.Count - 1; i >= 0; i--) {
      var p = puffs[i];
      float t = (float)((now - p.Born) / p.Life);
      if (t >= 1f) { puffs.RemoveAt(i); continue; }
      float fade = (1f - t) * (1f - t) * Mathf.Min(1f, t * 12f);
      float scale;
      Vector3 position = Place(body.transform.TransformPoint(p.Local), cam, far, out scale);
      float d = (body.transform.TransformPoint(p.Local) - cam).magnitude;
      // Dividing the size by the true distance and multiplying by the clipped distance keeps the
      // puff's angular size when `Place` pulls it in.
      float half = p.Size * (1 + t * 3) / Mathf.Max(1, d) * scale;
      Vector3 n = position.normalized;
      // The helper axis switches when the view ray is near vertical, so the cross product does not
      // collapse.
      Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
      Vector3 v = Vector3.Cross(u, n).normalized;
      Color hue = Color.Lerp(p.Colour, new Color(1f, 0.35f, 0.2f), t);
      int start = vertices.Count;
      vertices.Add(position + (-u - v) * half);
      vertices.Add(position + ( u - v) * half);
      vertices.Add(position + ( u + v) * half);
      vertices.Add(position + (-u + v) * half);
      float brightness = 0.7f * Mathf.Sqrt((float)MeteorMath.Flux(MeteorMath.ApparentMagnitude(p.Magnitude, d)));
      var colour = ToColour(hue, fade * Mathf.Min(1f, brightness * 0.15f));
      for (int k = 0; k < 4; k++) colours.Add(colour);
      uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
      indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
      indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
    }
    if (puffMesh == null) puffMesh = Take();
    Commit(puffMesh);
    // The colour is already in the vertices, so only a fixed intensity of 0.18 times `Brightness`
    // is applied.
    Draw(puffMesh, softMaterial, matrix, camera, Color.white, 0.18f * Brightness);
  }

  // Asymmetric teardrop: a bright sharp front with flickering lobes trailing
  // behind it, not a round sprite.
  private void PlasmaHead(Meteor m, Vector3 headWorld, Vector3 along, Vector3 cam, float far, float width, double now) {
    Begin();
    float scale;
    Vector3 c = Place(headWorld, cam, far, out scale);
    Vector3 n = c.normalized;
    Vector3 back = -Vector3.ProjectOnPlane(along, n);
    if (back.sqrMagnitude < 1e-10f) back = Vector3.Cross(n, Vector3.up);
    back.Normalize();
    Vector3 side = Vector3.Cross(back, n).normalized;
    float w = width * scale;
    float t = (float)now;
    // One long teardrop: a thin sharp front, the bulk trailing back behind it,
    // dimmer petals on top.
    Quad(c, side, back, w * 2.4f, w * 2.8f, Color.Lerp(Color.white, m.Head, 0.6f), 0.55f);
    for (int i = 0; i < 3; i++) {
      float drive = (Mathf.PerlinNoise(m.Phase + i * 7.1f, t * 9f) - 0.5f) * 2f;
      float length = w * (2.2f + 1.6f * Mathf.PerlinNoise(m.Phase * 1.3f + i, t * 6f));
      Vector3 centre = c + back * length * 0.55f + side * drive * w * 0.45f;
      Quad(centre, side, back, w * (0.55f + 0.2f * i), length,
          Color.Lerp(m.Head, m.Glow, 0.4f + 0.2f * i), 0.32f * (1f - 0.2f * i) * (0.7f + 0.3f * Mathf.PerlinNoise(t * 13f, i + m.Phase)));
    }
    Commit(m.Plasma);
  }

  /// <summary>
  /// Appends one quad without calling `Begin`. Indices are offset from the current vertex count, so
  /// several quads can share one mesh.
  /// </summary>
  private void Quad(Vector3 c, Vector3 side, Vector3 back, float halfWidth, float halfLength, Color hue, float alpha) {
    int start = vertices.Count;
    vertices.Add(c - back * halfLength - side * halfWidth);
    vertices.Add(c - back * halfLength + side * halfWidth);
    vertices.Add(c + back * halfLength + side * halfWidth);
    vertices.Add(c + back * halfLength - side * halfWidth);
    var colour = ToColour(hue, alpha);
    for (int k = 0; k < 4; k++) colours.Add(colour);
    uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
    indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
    indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
  }

  /// <summary>
  /// 1 at or before emission, then exp(-x^0.75 × 1.15); at x = 1 it is about 0.32.
  /// </summary>
  private static float TailFade(double x) { return x <= 0 ? 1f : (float)Math.Exp(-Math.Pow(x, 0.75) * 1.15); }

  private static Color Rgb(double[] c) { return new Color((float)c[0], (float)c[1], (float)c[2]); }

  /// <summary>
  /// Marked dynamic because every mesh is rewritten each frame.
  /// </summary>
  private Mesh Take() {
    var mesh = pool.Count > 0 ? pool.Pop() : new Mesh { hideFlags = HideFlags.HideAndDontSave };
    mesh.MarkDynamic();
    return mesh;
  }

  /// <summary>
  /// Clears and pools every mesh the meteor holds; the `Meteor` object itself is dropped.
  /// </summary>
  private void Release(Meteor m) {
    foreach (var mesh in new[] { m.Core, m.Wake, m.Point, m.Sparks, m.Train, m.Halo, m.CloudBand, m.Bloom, m.Plasma })
      if (mesh != null) { mesh.Clear(); pool.Push(mesh); }
  }

  // Sporadics scattered through the night, with a down-weighted shower radiant.
  private void UpdateNatural(Camera camera, double dt) {
    CelestialBody body = FlightGlobals.currentMainBody;
    if (!Natural || !CanHost(body)) { NightStatus = ""; return; }
    if (TimeWarp.CurrentRate > 4f || dt <= 0) return;
    if (!Initialise()) return;
    Use(body);
    Vector3 observer = camera.transform.position, up = Up(observer);
    CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
    if (sun == null) return;
    Vector3 toSun = ((Vector3)(sun.position - (Vector3d)observer)).normalized;
    double darkness = MeteorMath.Darkness(Math.Asin(Mathf.Clamp(Vector3.Dot(toSun, up), -1, 1)));
    if (darkness <= 0) { NightStatus = ""; return; }
    double time = Planetarium.GetUniversalTime();
    double length = Math.Max(60, body.solarDayLength);
    // The day index is UT divided by the solar day, with the day floored at 60 s.
    long index = (long)Math.Floor(time / length);
    // Rerolled only when the day changes or `Use` has reset `nightIndex`.
    if (index != nightIndex) { nightIndex = index; night = MeteorMath.ForNight(index, world.Seed); }
    Vector3 east = Vector3.Cross(body.angularVelocity.sqrMagnitude > 0 ? ((Vector3)body.angularVelocity).normalized : Vector3.up, up).normalized;
    // Local time runs from 0 to 1 and is 0.5 when the sun is straight below the observer.
    double local = 0.5 + Math.Atan2(-Vector3.Dot(toSun, east), -Vector3.Dot(toSun, up)) / Math.PI;
    local = Math.Max(0, Math.Min(1, local));
    // Without a shower this radiant and altitude 0 are passed along, and all spawns fall back to
    // random radiants.
    Vector3 radiant = Vector3.up;
    double altitude = 0;
    if (night.Shower) {
      // Converts the radiant's latitude and longitude to a unit vector in the planetarium frame;
      // `Planetarium.Rotation` then turns it into world space.
      Vector3d unit = new Vector3d(Math.Cos(night.RadiantLatitude) * Math.Cos(night.RadiantLongitude), Math.Sin(night.RadiantLatitude),
          Math.Cos(night.RadiantLatitude) * Math.Sin(night.RadiantLongitude));
      radiant = ((Vector3)(Planetarium.Rotation * unit)).normalized;
      altitude = Math.Asin(Mathf.Clamp(Vector3.Dot(radiant, up), -1, 1));
    }
    // `meteoric` is the share of the rate above the darkness-scaled sporadic background of 6 per
    // hour, and it is the chance that a spawn uses the shower radiant. Example: rate 36 at full
    // darkness and scale 1 gives 30 / 36 ≈ 0.83.
    double rate = MeteorMath.HourlyRate(night, local, altitude, darkness, 6) * world.RateScale, meteoric = rate > 0 ? Math.Max(0, rate - 6 * darkness * world.RateScale) / rate : 0;
    if (Time.frameCount % 30 == 0 || NightStatus.Length == 0)
      NightStatus = (body == FlightGlobals.GetHomeBody() ? "" : body.bodyName + ": ") + (night.Storm ? "meteor storm tonight" : night.Shower ? "meteor shower tonight (ZHR " + Math.Round(night.Zhr) + ")" : "sporadic meteors");
    // At most one spawn per frame. Example: 60 per hour at dt 0.02 s gives a chance of about
    // 0.00033 per frame.
    if (random.NextDouble() < rate / 3600.0 * dt) SpawnAnywhere(observer, random.NextDouble() < meteoric ? radiant : RandomRadiant(up));
  }

  // Sporadic radiant: uniform over the sky above the horizon.
  private Vector3 RandomRadiant(Vector3 up) {
    // Rejection sampling keeps only directions more than sin⁻¹(0.1) ≈ 5.7° above the horizon;
    // after 8 misses it returns straight up.
    for (int attempt = 0; attempt < 8; attempt++) { Vector3 sample = UnityEngine.Random.onUnitSphere; if (Vector3.Dot(sample, up) > 0.1f) return sample; }
    return up;
  }

  /// <summary>
  /// The per-frame entry point. It clears everything when the map is open, there is no camera, or
  /// initialisation failed, and resets on a body change. `UpdateNatural` runs next and may set
  /// `body`; then test spawns run. The loop then rebuilds and draws each meteor and retires
  /// finished ones, and finally draws puffs and sets the flash.
  /// </summary>
  public void Tick(Camera camera, EveCloudColumns clouds) {
    if (failed || camera == null || MapView.MapIsEnabled) { if (meteors.Count > 0) Clear(); return; }
    if (body != null && FlightGlobals.currentMainBody != body) { Clear(); body = null; world = null; }
    double now = Time.time;
    UpdateNatural(camera, Time.deltaTime);
    if (body == null) return;
    if (Testing) {
      Vector3 direction = this.body.transform.TransformDirection(testRadiant);
      // Test meteors arrive at exponential intervals with a mean of 0.9 s; the 0.999 factor caps
      // each gap at about 6.2 s.
      if (now >= nextTestMeteor) { SpawnInView(camera, direction, false); nextTestMeteor = now - Math.Log(1 - random.NextDouble() * 0.999) * 0.9; }
      if (now >= nextTestBolide) { SpawnInView(camera, direction, true); nextTestBolide = now + 12 + random.NextDouble() * 12; }
      if (now >= nextTestGrazer) { SpawnGrazer(camera); nextTestGrazer = now + 25 + random.NextDouble() * 10; }
      // One breakup per test: the next time is pushed out of reach.
      if (now >= nextTestBreakup) { Breakup(camera); nextTestBreakup = double.MaxValue; }
    }
    // With nothing live, the flash is switched off and the night status is shown.
    if (meteors.Count == 0 && puffs.Count == 0) { UpdateFlash(0, Color.black, Vector3.down); Status = Natural ? NightStatus : "meteors idle"; return; }

    Vector3 cam = camera.transform.position;
    // Geometry beyond 45% of the far clip is pulled in to that distance; see `Place`.
    float far = camera.farClipPlane * 0.45f;
    // Radians per vertical pixel, the unit for the minimum streak and spark widths.
    float pixel = Mathf.Deg2Rad * camera.fieldOfView / Mathf.Max(1, camera.pixelHeight);
    // Local pressure over sea-level pressure, clamped to 0..1; it thins the extinction applied
    // below when the camera is high up.
    double ambient = Math.Max(0, Math.Min(1, FlightGlobals.getStaticPressure(FlightGlobals.getAltitudeAtPos((Vector3d)cam, body), body) / Math.Max(1e-6, body.atmospherePressureSeaLevel)));
    Vector3 camUp = Up(cam);
    // Every mesh is built relative to the camera, so the draw matrix only translates to the camera
    // position.
    var matrix = Matrix4x4.TRS(cam, Quaternion.identity, Vector3.one);
    float flashStrength = 0; Color flashColour = Color.black; Vector3 flashDir = Vector3.down;

    // Walking backwards keeps `RemoveAt` safe, and fragments appended during the loop land beyond
    // `index` and are first drawn next frame.
    for (int index = meteors.Count - 1; index >= 0; index--) {
      var m = meteors[index];
      double s = (now - m.Born) / m.Duration;
      double past = now - (m.Born + m.Duration);
      double wakeTail = m.WakeLife > 0 ? m.WakeLife : (m.Bolide ? 0.9 : 0.4);
      // A meteor is dropped only after its track ends, the longer of its train life and 6 wake
      // lifetimes has passed, and its sparks are gone.
      if (s >= 1 && past > Math.Max(m.TrainLife, wakeTail * 6) && m.SparkList.Count == 0) { Release(m); meteors.RemoveAt(index); continue; }
      // At the break point it adds one large flare just after the current s, then sheds 25–45
      // fragments plus 3–5 brighter chunks and leaves a puff.
      if (m.Breakup && !m.Fragmented && s > m.BreakAt) {
        m.Fragmented = true;
        Array.Resize(ref m.FlareAt, m.FlareAt.Length + 1);
        Array.Resize(ref m.FlareSize, m.FlareSize.Length + 1);
        m.FlareAt[m.FlareAt.Length - 1] = (float)s + 0.01f;
        m.FlareSize[m.FlareSize.Length - 1] = 3.5f;
        for (int i = 25 + random.Next(21); i-- > 0; ) SpawnFragment(m, now, true);
        // `SpawnFragment` may refuse at the meteor cap, so the chunk is brightened only if the
        // last entry is a fragment.
        for (int i = 3 + random.Next(3); i-- > 0; ) { SpawnFragment(m, now, true); if (meteors.Count > 0 && meteors[meteors.Count - 1].Fragment) { var f = meteors[meteors.Count - 1]; f.Magnitude = m.Magnitude + 0.6 + random.NextDouble() * 1.2; f.WakeLife = 0.7 + random.NextDouble() * 0.8; f.Duration *= 1.2 + random.NextDouble() * 0.5; if (f.Sparks == null) f.Sparks = Take(); var roll = random.NextDouble(); f.Head = roll < 0.34 ? new Color(1f, 0.98f, 0.94f) : roll < 0.67 ? new Color(1f, 0.9f, 0.62f) : new Color(1f, 0.74f, 0.42f); f.Glow = Color.Lerp(f.Head, new Color(1f, 0.55f, 0.25f), 0.5f); } }
        AddPuff(Vector3.Lerp(m.Start, m.End, (float)s), m, 3.5f + (float)random.NextDouble() * 2);
      } else if (m.Bolide && !m.Fragmented && s > 0.5 && s < 0.8) { m.Fragmented = true; for (int i = 2 + random.Next(4); i-- > 0; ) SpawnFragment(m, now, false); }
      Vector3 start = body.transform.TransformPoint(m.Start), end = body.transform.TransformPoint(m.End);
      Vector3 along = (end - start).normalized;
      // After the end, the head stays at `End` while the wake and train decay.
      float progress = Mathf.Clamp01((float)s);
      Vector3 head = Vector3.Lerp(start, end, progress);
      float distance = (head - cam).magnitude;
      Vector3 toMeteor = (head - cam) / Mathf.Max(1, distance);
      float elevation = Mathf.Asin(Mathf.Clamp(Vector3.Dot(toMeteor, camUp), -1, 1));
      // Extinction per channel grows with air mass at the meteor's elevation, thinned by
      // `ambient`.
      double airMass = MeteorMath.AirMass(elevation);
      Color air = new Color((float)MeteorMath.Transmission(world.Tau[0], airMass, ambient), (float)MeteorMath.Transmission(world.Tau[1], airMass, ambient), (float)MeteorMath.Transmission(world.Tau[2], airMass, ambient));
      float cloudPass = clouds == null ? 1 : clouds.Transmission(cam, toMeteor, distance, FogCeiling);
      // Meteors more than 0.02 rad below the horizon get no light.
      if (elevation < -0.02f) cloudPass = 0; // below the horizon
      Color light = new Color(air.r * cloudPass, air.g * cloudPass, air.b * cloudPass, 1);
      double flux = MeteorMath.Flux(MeteorMath.ApparentMagnitude(m.Magnitude, distance));
      // Brightness follows the square root of flux to soften the magnitude range.
      float brightness = 0.7f * Mathf.Sqrt((float)flux) * Brightness, logFlux = Mathf.Log10(1 + (float)flux);
      // The core is at least 1.15 pixels wide and widens with log flux; bolides are 25% wider.
      float coreHalf = Mathf.Max(1.15f, 1f + 0.35f * logFlux) * pixel * (m.Bolide ? 1.25f : 1);
      // A slow beat of two sines gives about ±14% flicker.
      float scintillation = 1 + 0.14f * Mathf.Sin((float)now * 43 + m.Phase) * Mathf.Sin((float)now * 11.7f + m.Phase * 1.7f);
      float wakeFactor = m.Bolide ? 4f : 2.2f;
      // The wake covers the last 5 wake lifetimes in track units. Example: wake 0.4 s on a 1 s
      // meteor gives `tailFrom` = s - 2, clamped to 0.
      float tailFrom = Mathf.Clamp01((float)(s - wakeTail * 5 / m.Duration));
      if (tailFrom < progress) {
        Streak(m, m.Wake, start, end, along, tailFrom, progress, now, wakeTail, wakeFactor, cam, far, coreHalf * (m.Bolide ? 4.5f : 3.4f), false);
        // Later draws of this meteor send this `Phase` as `_Seed`.
        currentSeed = m.Phase;
        Draw(m.Wake, streakMaterial, matrix, camera, light, Mathf.Min(3f, brightness * wakeFactor * 0.38f));
        // Bloom needs the bundle shader, enough brightness, and a non-fragment or a fragment with
        // sparks.
        if (bloomMaterial != null && brightness * wakeFactor > 0.25f && (!m.Fragment || m.Sparks != null)) {
          if (m.Bloom == null) m.Bloom = Take();
          Streak(m, m.Bloom, start, end, along, tailFrom, progress, now, wakeTail * 0.8, wakeFactor, cam, far, coreHalf * (m.Bolide ? 18 : 12), false);
          Draw(m.Bloom, bloomMaterial, matrix, camera, light, Mathf.Min(1.2f, brightness * wakeFactor * 0.05f));
        }
        // The core spans only 2 wake lifetimes and decays about three times faster than the wake.
        float coreFrom = Mathf.Clamp01((float)(s - wakeTail * 2 / m.Duration));
        Streak(m, m.Core, start, end, along, coreFrom, progress, now, wakeTail * 0.35, wakeFactor, cam, far, coreHalf, true);
        Draw(m.Core, streakMaterial, matrix, camera, light, Mathf.Min(8f, brightness * wakeFactor * scintillation));
        // Cloud glow is opt-in, needs a cloud-band mesh and ready cloud data, and only runs for
        // flux above 0.25.
        if (CloudGlow && m.CloudBand != null && clouds != null && clouds.Ready) {
          if (flux > 0.25 && CloudBand(m, clouds, start, end, along, tailFrom, progress, now, wakeTail, wakeFactor, cam, far))
            Draw(m.CloudBand, softMaterial, matrix, camera, new Color(air.r, air.g, air.b), Mathf.Min(0.25f + 0.2f * m.Covered, brightness * wakeFactor * (m.Bolide ? 0.018f : 0.011f) * (1 + 1.6f * m.Covered)));
        }
      }
      if (s < 1) {
        // `Profile` over the wake factor gives the head's intensity for this moment.
        float fade = Profile(m, s) / wakeFactor;
        Head(m.Point, start, end, along, progress, cam, far, coreHalf * (m.Bolide ? 3.2f : 2.4f),
            coreHalf * (m.Bolide ? 7 : 5), Color.Lerp(Color.white, m.Head, 0.5f), fade);
        Draw(m.Point, pointMaterial, matrix, camera, light, Mathf.Min(10f, brightness * wakeFactor * 1.5f * scintillation));
        // The plasma head needs the bundle shader and a bolide or a meteor brighter than magnitude
        // -1.5.
        if (glintMaterial != null && (m.Bolide || m.Magnitude < -1.5) && brightness * wakeFactor * fade > 0.4f) {
          if (m.Plasma == null) m.Plasma = Take();
          PlasmaHead(m, head, along, cam, far, coreHalf * (m.Bolide ? 2.4f : 1.8f), now);
          Draw(m.Plasma, softMaterial, matrix, camera, light, Mathf.Min(4f, brightness * wakeFactor * fade * 0.35f * scintillation));
        }
        if (m.Sparks != null) EmitSparks(m, progress, now);
        if (m.Bolide) {
          // The bolide halo spans 0.25–0.45° in angular radius and grows with the head's
          // brightness.
          Quad(m.Halo, head, cam, far, Mathf.Deg2Rad * (0.25f + 0.2f * fade), 0.6f);
          Draw(m.Halo, softMaterial, matrix, camera, Multiply(Color.Lerp(Color.white, m.Glow, 0.5f), light), brightness * wakeFactor * fade * 0.05f);
          if (glintMaterial != null && fade > 0.6f) Draw(m.Halo, glintMaterial, matrix, camera, Multiply(Color.Lerp(Color.white, m.Head, 0.3f), light), Mathf.Min(1.5f, brightness * wakeFactor * (fade - 0.6f) * 0.03f));
          // The flash starts once flux times the head profile exceeds 300. It rises by 6e-5 per
          // unit above that and caps at 0.05. Clouds cut it to no less than 30%. Only the
          // strongest bolide of the frame lights the scene.
          float strength = Mathf.Clamp((float)(flux * Profile(m, s) / wakeFactor - 300) * 6e-5f * Brightness, 0, 0.05f) * Mathf.Max(0.3f, cloudPass);
          if (strength > flashStrength) { flashStrength = strength; flashColour = Color.Lerp(m.Head, Color.white, 0.5f); flashDir = -toMeteor; }
        }
      }
      // Trains are drawn whenever present, even after the track ends, until `BuildTrain` fades
      // them out.
      if (m.Train != null && m.TrainLife > 0) { BuildTrain(m, start, end, along, now, cam, far, pixel); Draw(m.Train, streakMaterial, matrix, camera, Multiply(m.TrainColour, light), brightness * 0.06f); }
      // Sparks keep drawing after the head ends until their list drains, which holds off removal.
      if (m.Sparks != null && m.SparkList.Count > 0) { BuildSparks(m, now, cam, far, pixel); Draw(m.Sparks, pointMaterial, matrix, camera, light, Mathf.Min(6f, brightness * wakeFactor * 0.35f)); }
    }
    DrawPuffs(camera, cam, far, matrix, now);
    UpdateFlash(flashStrength, flashColour, flashDir);
    // The status text is rebuilt every 30 frames.
    if (Time.frameCount % 30 == 0)
      Status = (Testing ? "test shower, " + Mathf.CeilToInt((float)(testUntil - now)) + " s left; " : "") + meteors.Count + " meteors" + (NightStatus.Length > 0 ? "; " + NightStatus : "");
  }

  /// <summary>
  /// Returns 0 outside 0 &lt; s &lt; 1. Fragments rise over the first 3% of life and then decay as
  /// (1 - s)^0.8. Bolides keep at least a 0.5 plateau that smoothsteps out over the last 15%.
  /// Flares are Gaussians 0.025 wide in s, damped where the base is faint. Example: a flare of size
  /// 1 at s = 0.6 on a base of 0.5 gives 1.5 there.
  /// </summary>
  private float Profile(Meteor m, double s) {
    if (s <= 0 || s >= 1) return 0;
    double flux = m.Fragment ? Math.Min(1, s * 25 + 0.25) * Math.Pow(1 - s, 0.8) : MeteorMath.LightCurve(s);
    if (m.Bolide) { double fd = Math.Max(0, Math.Min(1, (1 - s) / 0.15)); flux = Math.Max(flux, 0.5 * Math.Min(1, s * 5) * fd * fd * (3 - 2 * fd)); }
    for (int i = 0; i < m.FlareAt.Length; i++) {
      double x = (s - m.FlareAt[i]) / 0.025;
      flux += m.FlareSize[i] * Math.Exp(-x * x) * Math.Min(1, flux * 3 + 0.2);
    }
    if (m.TerminalBurst) flux += (m.Bolide ? 2.5 : 1.2) * MeteorMath.TerminalFlare(s);
    return (float)flux;
  }

  private void Begin() { vertices.Clear(); colours.Clear(); uvs.Clear(); indices.Clear(); }

  /// <summary>
  /// Pulls points beyond `far` onto a sphere of that radius round the camera. `scale` is the
  /// resulting distance, so a width in radians times `scale` keeps the same apparent size. Example:
  /// a point 1000 km away with `far` at 45 km lands 45 km away, where one pixel of width is `pixel`
  /// × 45 km.
  /// </summary>
  private static Vector3 Place(Vector3 world, Vector3 cam, float far, out float scale) {
    Vector3 rel = world - cam;
    float d = rel.magnitude;
    float clipped = Mathf.Min(d, far);
    scale = clipped; // size tracks the clipped distance, keeping angular size through everything
    return d > 0 ? rel * (clipped / d) : rel;
  }

  /// <summary>
  /// Clamps to 0..1 and truncates to bytes.
  /// </summary>
  private static Color32 ToColour(Color hue, float alpha) {
    return new Color32((byte)(Mathf.Clamp01(hue.r) * 255), (byte)(Mathf.Clamp01(hue.g) * 255), (byte)(Mathf.Clamp01(hue.b) * 255), (byte)(Mathf.Clamp01(alpha) * 255));
  }

  /// <summary>
  /// The alpha is forced to 1 because `Draw` ignores it.
  /// </summary>
  private static Color Multiply(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, 1); }

  /// <summary>
  /// Positions are camera-relative, so crossing the track with the point gives a side vector facing
  /// the camera. Each new pair of vertices is joined to the previous pair by two triangles.
  /// </summary>
  private void AddRibbonPoint(Vector3 p, Vector3 along, float halfWidth, Color32 colour, float u) {
    Vector3 side = (Vector3.Cross(along, p).normalized) * halfWidth;
    int start = vertices.Count;
    vertices.Add(p - side); vertices.Add(p + side);
    colours.Add(colour); colours.Add(colour);
    uvs.Add(new Vector2(u, 0)); uvs.Add(new Vector2(u, 1));
    if (start > 0) { indices.Add(start - 2); indices.Add(start - 1); indices.Add(start); indices.Add(start - 1); indices.Add(start + 1); indices.Add(start); }
  }

  /// <summary>
  /// Lays `Segments` + 1 ribbon points from s = `from` to `to`. Each point's alpha is `Profile` at
  /// that point, divided by `peak`, times `TailFade` of the time since the head passed it over
  /// `decay`. The first point is forced to 0 so the tail ends softly, and the width tapers to half
  /// at the tail.
  /// </summary>
  private void Streak(Meteor m, Mesh mesh, Vector3 start, Vector3 end, Vector3 along, float from, float to, double now, double decay, float peak, Vector3 cam, float far, float width, bool core) {
    Begin();
    for (int i = 0; i <= Segments; i++) {
      float u = i / (float)Segments, frac = Mathf.Lerp(from, to, u);
      double emitted = Math.Max(0, now - (m.Born + frac * m.Duration));
      float fade = Profile(m, frac) / peak * TailFade(emitted / decay);
      if (i == 0) fade = 0;
      float scale;
      Vector3 position = Place(Vector3.Lerp(start, end, frac), cam, far, out scale);
      float x = 1 - u;
      // Head colour at the front, blending into the glow over the first 15%,
      // then into the tail colour; the core stays near white.
      Color hue = core
          ? Color.Lerp(Color.white, m.Head, 0.35f + 0.4f * x)
          : (x < 0.15f ? Color.Lerp(m.Head, m.Glow, x / 0.15f)
                       : Color.Lerp(m.Glow, m.Tail, Mathf.Clamp01((x - 0.15f) / 0.85f)));
      AddRibbonPoint(position, along, width * scale * 0.5f * Mathf.Lerp(0.5f, 1f, u), ToColour(hue, fade), u);
    }
    Commit(mesh);
  }

  /// <summary>
  /// Builds a 15 × 5 grid of directions that runs past the head by 12%. Each direction's glow is
  /// weighted by how much cloud blocks it, so the band shows only where clouds would catch the
  /// light. The centre column sets `m.Covered`. Returns false, leaving the mesh empty, when no
  /// vertex passes 0.004.
  /// </summary>
  private bool CloudBand(Meteor m, EveCloudColumns clouds, Vector3 start, Vector3 end, Vector3 along,
      float from, float to, double now, double decay, float peak, Vector3 cam, float far) {
    Begin();
    const int steps = 14, cross = 4;
    float reach = m.Bolide ? 1.6f : 1f;
    float tailGlow = Profile(m, to) / peak;
    bool any = false;
    double coveredNumerator = 0, coveredDenominator = 0;
    for (int i = 0; i <= steps; i++) {
      float f = (float)(i / (double)steps) * 1.12f;
      // Past f = 1, `frac` keeps going beyond `to`. Example: f = 1.12 gives `to` + 0.12 × (`to` -
      // `from`).
      float frac = Mathf.Lerp(from, to, Mathf.Min(f, 1)) + Mathf.Max(0, f - 1) * (to - from);
      float glow;
      if (f <= 1) { double emitted = Math.Max(0, now - (m.Born + frac * m.Duration)); glow = Profile(m, frac) / peak * (float)Math.Exp(-emitted / decay); }
      else { float t2 = (f - 1) / 0.12f; glow = tailGlow * Mathf.Exp(-t2 * t2 * 3) * (1 - t2 * t2); }
      float appear = Mathf.Clamp01(f / 0.35f);
      // A smoothstep over the first 35% of the band fades its tail end in.
      glow *= appear * appear * (3 - 2 * appear);
      Vector3 toTrail = (Vector3.LerpUnclamped(start, end, frac) - cam).normalized;
      Vector3 across = Vector3.Cross(along, toTrail).normalized;
      float e = 1f - Mathf.Min(f, 1);
      Color hue = e < 0.2f ? Color.Lerp(m.Head, m.Glow, e / 0.2f) : Color.Lerp(m.Glow, m.Tail, (e - 0.2f) / 0.8f);
      float e2 = Mathf.Clamp01((f - 0.6f) / 0.5f);
      // The half-width grows from 1.6° to 3.2° as f goes from 0.6 to 1.1, and bolides are 1.6
      // times wider.
      float halfWidth = Mathf.Deg2Rad * (1.6f + 1.6f * e2 * e2 * (3 - 2 * e2)) * reach;
      for (int j = 0; j <= cross; j++) {
        float off = j / (float)cross * 2 - 1;
        Vector3 dir = (toTrail + across * Mathf.Tan(halfWidth * off)).normalized;
        // Cloud is sampled 400 km out. Transmission T becomes (1 - T)^1.3, so clear sky gives 0.
        float pass = Mathf.Pow(Mathf.Clamp01(1f - clouds.Transmission(cam, dir, 400000f, FogCeiling)), 1.3f);
        if (j == 2) { coveredNumerator += pass * glow; coveredDenominator += glow; }
        float value = glow * pass * Mathf.Exp(-off * off * 2.5f) * (1 - off * off);
        if (value > 0.004f) any = true;
        float scale;
        // Vertices are placed 1000 km out along each direction and pulled in by `Place`.
        vertices.Add(Place(cam + dir * 1e6f, cam, far, out scale));
        colours.Add(ToColour(hue, value));
        uvs.Add(new Vector2(0.5f, 0.5f));
      }
    }
    // `Covered` is the glow-weighted mean cover along the centre column, or 0 when the glow is
    // negligible.
    m.Covered = coveredDenominator > 1e-6 ? (float)(coveredNumerator / coveredDenominator) : 0;
    if (!any) { Begin(); Commit(m.CloudBand); return false; }
    int strip = cross + 1;
    // Each cell of the grid becomes two triangles; `strip` is the stride between rows.
    for (int i = 0; i < steps; i++) for (int j = 0; j < cross; j++) {
      int a = i * strip + j, b = a + strip;
      indices.Add(a); indices.Add(b); indices.Add(a + 1);
      indices.Add(a + 1); indices.Add(b); indices.Add(b + 1);
    }
    Commit(m.CloudBand);
    return true;
  }

  /// <summary>
  /// One quad at the head, aligned with the track as seen from the camera. Its centre is moved 45%
  /// of the half-length in the `back` direction.
  /// </summary>
  private void Head(Mesh mesh, Vector3 start, Vector3 end, Vector3 along, float s, Vector3 cam, float far, float width, float length, Color hue, float strength) {
    Begin();
    float scale;
    Vector3 position = Place(Vector3.Lerp(start, end, s), cam, far, out scale);
    Vector3 forward = position.normalized;
    Vector3 back = -Vector3.ProjectOnPlane(along, forward);
    // When the track points straight at the camera, any perpendicular axis is used instead.
    if (back.sqrMagnitude < 1e-10f) back = Vector3.Cross(forward, Vector3.up);
    back.Normalize();
    Vector3 side = Vector3.Cross(back, forward).normalized;
    float w = width * scale * 0.5f, l = length * scale * 0.5f;
    Vector3 centre = position + back * l * 0.45f; // light lives ahead of the body
    Color32 colour = ToColour(hue, strength);
    vertices.Add(centre - back * l - side * w); vertices.Add(centre - back * l + side * w);
    vertices.Add(centre + back * l + side * w); vertices.Add(centre + back * l - side * w);
    for (int i = 0; i < 4; i++) colours.Add(colour);
    uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
    // Absolute indices are safe because `Begin` has just emptied the lists.
    indices.Add(0); indices.Add(1); indices.Add(2); indices.Add(0); indices.Add(2); indices.Add(3);
    Commit(mesh);
  }

  /// <summary>
  /// Camera-facing square whose half-size is the angular radius times the clipped distance. The
  /// vertices are white with the given alpha; the tint comes from `Draw`.
  /// </summary>
  private void Quad(Mesh mesh, Vector3 world, Vector3 cam, float far, float angularRadius, float alpha) {
    Begin();
    float scale;
    Vector3 position = Place(world, cam, far, out scale);
    Vector3 n = position.normalized;
    Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
    Vector3 v = Vector3.Cross(u, n).normalized;
    float half = angularRadius * scale;
    Color32 colour = ToColour(Color.white, alpha);
    vertices.Add(position + (-u - v) * half); vertices.Add(position + (u - v) * half);
    vertices.Add(position + (u + v) * half); vertices.Add(position + (-u + v) * half);
    for (int i = 0; i < 4; i++) colours.Add(colour);
    uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
    indices.Add(0); indices.Add(1); indices.Add(2); indices.Add(0); indices.Add(2); indices.Add(3);
    Commit(mesh);
  }

  /// <summary>
  /// The train runs along the part of the track already flown. Each point's age is the time since
  /// the head passed it: it grows in from 0.4 s over 1.2 s, decays after 1.5 s, and eases out over
  /// the last 40% of `TrainLife`. The train is pushed sideways and writhes more as it ages. Both
  /// ends are forced to 0.
  /// </summary>
  private void BuildTrain(Meteor m, Vector3 start, Vector3 end, Vector3 along, double now, Vector3 cam, float far, float pixel) {
    Begin();
    const int steps = Segments;
    // One stable sideways direction per train, taken at the middle of the track.
    Vector3 cross = Vector3.Cross(along, Up(Vector3.Lerp(start, end, 0.5f))).normalized * (20f + (m.Phase % 30));
    double age = 0, maturity = Math.Min(1, (now - m.Born) / m.Duration);
    for (int i = 0; i <= steps; i++) {
      float u = i / (float)steps;
      float s = (float)(u * maturity);
      age = now - (m.Born + s * m.Duration);
      float grow = Mathf.Clamp01((float)(age - 0.4) / 1.2f);
      // Example: `TrainLife` 6 s at age 4.5 s gives exp(-3 / 3) ≈ 0.37, and the ease-out of (6 -
      // 4.5) / 2.4 = 0.625 gives about 0.68.
      float shrink = Mathf.Exp(-(float)(Math.Max(0, age - 1.5) / Math.Max(0.5, m.TrainLife * 0.5)));
      float dissipate = Mathf.Clamp01((float)((m.TrainLife - age) / (m.TrainLife * 0.4)));
      shrink *= dissipate * dissipate * (3 - 2 * dissipate); // ease out rather than pop
      // Deterministic per-knot patchiness; it fades with everything else.
      float patch = 0.55f + 0.45f * Mathf.PerlinNoise(m.Knots + u * 6.5f, m.Knots * 0.37f + (float)age * 0.08f);
      float value = Profile(m, s) / (m.Bolide ? 4 : 2.2f) * grow * shrink * patch;
      if (i == 0 || i == steps) value = 0;
      // A train is not a ray: the air along it drifts and writhes. The
      // displacement grows with age, plus a lateral shear that makes the
      // trail lag behind. Entirely cosmetic.
      Vector3 drift = body.transform.TransformDirection(m.Shear) * ((u - 0.5f) * (float)Math.Max(0, age));
      // The coil amplitude grows at `CoilRate` per second after 0.5 s, up to 600.
      float writhe = Mathf.Min(600f, (float)Math.Max(0, age - 0.5) * m.CoilRate);
      float phase = (float)(2 * Math.PI * (u * m.CoilK + m.Phase * 0.37f));
      Vector3 radial = Up(Vector3.Lerp(start, end, s));
      drift += (radial * Mathf.Sin(phase) + cross.normalized * Mathf.Cos(phase * 0.7f) * 0.6f) * writhe;
      float scale;
      Vector3 position = Place(Vector3.Lerp(start, end, s) + cross * (float)Math.Max(0, age) + drift, cam, far, out scale);
      // Width starts at 3 pixels and widens 1.8 pixels per second of age.
      float width = (3f + 1.8f * (float)Math.Max(0, age)) * pixel * (m.Bolide ? 1.6f : 1) * (0.75f + 0.5f * patch);
      AddRibbonPoint(position, along, width * scale * 0.5f, ToColour(Color.white, value), u);
    }
    Commit(m.Train);
  }

  /// <summary>
  /// Emits nothing before 20% of the track, and `NextSpark` = 0 marks "not started". It then adds
  /// sparks at exponential intervals averaging 1/45 s, catching up to now, each placed where the
  /// head was at its own birth time. 12% are slow sparks: larger, longer-lived and more orange.
  /// </summary>
  private void EmitSparks(Meteor m, float s, double now) {
    if (s < 0.2f) return;
    if (m.NextSpark == 0) m.NextSpark = now;
    Vector3 along = (m.End - m.Start).normalized;
    while (m.NextSpark <= now && m.SparkList.Count < MaximumSparks) {
      Vector3 at = Vector3.Lerp(m.Start, m.End, Mathf.Clamp01((float)((m.NextSpark - m.Born) / m.Duration)));
      Vector3 side = Vector3.Cross(along, at.normalized).normalized;
      bool slow = random.NextDouble() < 0.12;
      m.SparkList.Add(new Spark { Position = at + side * (float)(random.NextDouble() - 0.5) * 120, Drift = (-along * (float)(300 + random.NextDouble() * 900) + side * (float)((random.NextDouble() - 0.5) * 250)) * (slow ? 0.5f : 1),
          Born = m.NextSpark, Life = slow ? 1.1 + random.NextDouble() * 1.1 : 0.2 + random.NextDouble() * 0.7, Size = (float)(slow ? 1.6 + random.NextDouble() * 0.9 : 0.8 + random.NextDouble() * 0.9), Strength = (float)(slow ? 0.22 + random.NextDouble() * 0.2 : 0.05 + random.NextDouble() * random.NextDouble() * 0.4),
          Colour = slow ? Color.Lerp(new Color(1f, 0.5f, 0.2f), new Color(1f, 0.75f, 0.45f), (float)random.NextDouble()) : Color.Lerp(new Color(1f, 0.62f, 0.28f), new Color(1f, 0.92f, 0.7f), (float)random.NextDouble()) });
      m.NextSpark += -Math.Log(1 - random.NextDouble() * 0.999) / 45.0;
    }
    // After hitting the cap, the schedule jumps to now so no backlog bursts out later.
    if (m.NextSpark < now) m.NextSpark = now;
  }

  /// <summary>
  /// Drops expired sparks and draws the rest as flickering camera-facing squares sized in pixels.
  /// Each spark's offset approaches `Drift`/3 as it ages. Example: at 0.5 s it is (1 - e^-1.5) / 3
  /// ≈ 0.26 of `Drift`.
  /// </summary>
  private void BuildSparks(Meteor m, double now, Vector3 cam, float far, float pixel) {
    Begin();
    for (int i = m.SparkList.Count - 1; i >= 0; i--) {
      var spark = m.SparkList[i];
      double age = now - spark.Born;
      if (age > spark.Life) { m.SparkList.RemoveAt(i); continue; }
      float fade = (float)(age / spark.Life);
      float strength = spark.Strength * (1f - fade) * (1f - fade) * (0.65f + 0.35f * Mathf.Sin(((float)now) * 55 + i * 1.3f));
      Vector3 offset = spark.Drift * (float)((1 - Math.Exp(-age * 3)) / 3);
      float scale;
      Vector3 position = Place(body.transform.TransformPoint(spark.Position + offset), cam, far, out scale);
      Vector3 n = position.normalized;
      Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
      Vector3 v = Vector3.Cross(u, n).normalized;
      float half = spark.Size * pixel * scale;
      int start = vertices.Count;
      vertices.Add(position + (-u - v) * half); vertices.Add(position + (u - v) * half);
      vertices.Add(position + (u + v) * half); vertices.Add(position + (-u + v) * half);
      var colour = ToColour(Color.Lerp(spark.Colour, new Color(1f, 0.3f, 0.15f), fade), strength);
      for (int j = 0; j < 4; j++) colours.Add(colour);
      uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
      indices.Add(start); indices.Add(start + 1); indices.Add(start + 2); indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
    }
    Commit(m.Sparks);
  }

  private void Commit(Mesh mesh) {
    // Empty lists clear a mesh that still holds vertices and leave an empty one as it is.
    if (vertices.Count == 0) { if (mesh.vertexCount > 0) mesh.Clear(); return; }
    mesh.Clear();
    mesh.SetVertices(vertices);
    mesh.SetColors(colours);
    mesh.SetUVs(0, uvs);
    mesh.SetTriangles(indices, 0, false);
    // `SetTriangles` is told not to compute bounds; a fixed box 2e7 across around the
    // camera-relative origin stops frustum culling from dropping the mesh.
    mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2e7f);
  }

  /// <summary>
  /// Skips near-zero intensity and empty meshes. It scales the colour by intensity and sends it
  /// through a shared property block. In tint mode the colour is halved with alpha 0.5. `_Seed` is
  /// set only when bundle materials exist. Drawn without shadows or light probes.
  /// </summary>
  private void Draw(Mesh mesh, Material material, Matrix4x4 matrix, Camera camera, Color colour, float intensity) {
    if (intensity <= 1e-5f || mesh == null || mesh.vertexCount == 0) return;
    var multiplied = new Color(colour.r * intensity, colour.g * intensity, colour.b * intensity, 1);
    block.Clear();
    if (tintMode) block.SetColor("_TintColor", new Color(multiplied.r * 0.5f, multiplied.g * 0.5f, multiplied.b * 0.5f, 0.5f));
    else block.SetColor("_Color", multiplied);
    if (glintMaterial != null) block.SetFloat("_Seed", currentSeed);
    Graphics.DrawMesh(mesh, matrix, material, Layer, camera, 0, block, false, false, false);
  }

  /// <summary>
  /// The light is enabled only above 0.002 intensity and toggled only on change. Its forward axis
  /// is set along `direction`, which `Tick` points from the meteor toward the camera.
  /// </summary>
  private void UpdateFlash(float intensity, Color colour, Vector3 direction) {
    if (flash == null) return;
    bool lit = intensity > 0.002f;
    if (flash.enabled != lit) flash.enabled = lit;
    if (!lit) return;
    flash.intensity = intensity;
    flash.color = colour;
    flash.transform.rotation = Quaternion.LookRotation(direction);
  }

  /// <summary>
  /// Returns every meteor's meshes to the pool and drops puffs and the flash. The pool, puff mesh
  /// and materials stay.
  /// </summary>
  public void Clear() {
    foreach (var m in meteors) Release(m);
    meteors.Clear();
    puffs.Clear();
    UpdateFlash(0, Color.black, Vector3.down);
  }

  /// <summary>
  /// Destroys pooled meshes, the puff mesh, materials, textures and the light. Clearing
  /// `initialised` lets a later `Initialise` rebuild them. The static bundle stays loaded.
  /// </summary>
  public void Dispose() {
    Clear();
    testUntil = 0;
    while (pool.Count > 0) { var mesh = pool.Pop(); if (mesh != null) UnityEngine.Object.Destroy(mesh); }
    if (puffMesh != null) UnityEngine.Object.Destroy(puffMesh); puffMesh = null;
    foreach (var asset in new UnityEngine.Object[] { streakMaterial, pointMaterial, softMaterial, glintMaterial, bloomMaterial, streakTexture, pointTexture, softTexture, lightHost })
      if (asset != null) UnityEngine.Object.Destroy(asset);
    streakMaterial = pointMaterial = softMaterial = glintMaterial = bloomMaterial = null;
    streakTexture = pointTexture = softTexture = null;
    lightHost = null;
    flash = null;
    initialised = false; failed = false; body = null;
  }

  /// <summary>
  /// `Start`/`End` and spark positions are in the owning body's frame, and times are `Time.time`
  /// seconds. Mesh fields are pooled and null when unused.
  /// </summary>
  private sealed class Meteor {
    public Vector3 Start, End;
    public double Born, Duration, Magnitude, Speed, TrainLife;
    public Color Head, Glow, Tail, TrainColour;
    public bool Bolide, Fragment, Fragmented, TerminalBurst;
    public float Phase;
    public float[] FlareAt, FlareSize;
    public Mesh Core, Wake, Point, Sparks, Train, Halo, CloudBand, Bloom, Plasma;
    public float CoilK, CoilRate;
    public bool Grazer, Breakup;
    public double WakeLife;
    public float Covered;
    public Vector3 Shear;
    public float Knots, BreakAt;
    public double NextSpark;
    public readonly List<Spark> SparkList = new List<Spark>();
  }

  /// <summary>
  /// Per-body meteor band in metres above the surface, speed and magnitude adjustments, extinction,
  /// night seed and rate factor.
  /// </summary>
  private sealed class World {
    public double Low, High, Depth, SpeedScale, MagnitudeShift;
    public bool Oxygen;
    public int Seed;
    public string Summary;
    public float[] Tau = new float[] { 0.11f, 0.17f, 0.31f };
    public double RateScale = 1;
  }

  /// <summary>
  /// A breakup smoke glow at a body-frame point, fading over `Life` seconds.
  /// </summary>
  private struct Puff {
    public Vector3 Local;
    public double Born, Life, Magnitude;
    public float Size;
    public Color Colour;
  }

  /// <summary>
  /// `Position` is in the body frame and `Drift` sets how far the spark moves.
  /// </summary>
  private struct Spark {
    public Vector3 Position, Drift;
    public double Born, Life;
    public float Size, Strength;
    public Color Colour;
  }
}
