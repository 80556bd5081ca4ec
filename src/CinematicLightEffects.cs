/*
 * Draws per-camera post effects for a flight observer: atmospheric aureoles around reflected light
 * sources, a solar-eclipse composite, and night cloud rims. All of them go through one command
 * buffer attached after image effects. Prepare is the per-frame entry point. It checks settings
 * and observer state, smooths the halo colour for each source, refreshes cloud columns, and picks
 * the strongest eclipse over the visible stars or builds a preview one. It then publishes
 * diagnostics and rebuilds the command buffer. Materials load lazily from a shader asset bundle
 * and persist. Clear only empties the buffer, and Dispose releases everything. CloudObscuration
 * and CloudFluxObscuration reuse the star and occluder chosen by the last Prepare.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Owns the attached command buffer, the lazily created materials and the loaded bundle. Callers
/// must call Dispose to release all three. Public float and bool fields are settings that Prepare
/// reads each pass. Properties with private setters are diagnostics that Prepare writes.
/// </summary>
public sealed class CinematicLightEffects : IDisposable
{
    /// <summary>
    /// Makes Realism.Load run only once, on the first Prepare call, rather than on every frame.
    /// </summary>
    private bool realismLoaded;
    /// <summary>
    /// Loaded on first need by EnsureBundle. Dispose unloads it together with every asset loaded
    /// from it.
    /// </summary>
    private AssetBundle bundle;
    /// <summary>
    /// Material for the per-frame depth copy. It also carries the _MGOceanDepthValid flag, which
    /// ResetFrame sets to 0 and OceanDepthAvailable sets to 1.
    /// </summary>
    private Material copyDepth;
    private Material eclipseMaterial;
    /// <summary>
    /// The camera that effectCommands is currently added to. It changes only through Detach
    /// followed by reassignment in Prepare.
    /// </summary>
    private Camera camera;
    private CommandBuffer effectCommands;
    /// <summary>
    /// The body the previous pass was lit around. When it changes, Prepare throws away the column
    /// cache, halo colours and eclipse smoothing built for the old body.
    /// </summary>
    private CelestialBody host;
    public readonly RealismAtmospheres Realism = new RealismAtmospheres();
    private readonly EveCloudColumns columns = new EveCloudColumns();
    public readonly NightCloudRims NightRims = new NightCloudRims();
    private readonly EveScreenClouds screenClouds = new EveScreenClouds();
    private readonly List<Material> aureoles = new List<Material>();
    /// <summary>
    /// Smoothed colour for each reflected source. An entry is removed as soon as its source
    /// disappears from the sampled list.
    /// </summary>
    private readonly Dictionary<CelestialBody, Color> haloColours = new Dictionary<CelestialBody, Color>();
    /// <summary>
    /// Scratch list that collects bodies to remove, so haloColours is never changed while its keys
    /// are being enumerated.
    /// </summary>
    private readonly List<CelestialBody> staleHaloBodies = new List<CelestialBody>();
    /// <summary>
    /// Frame stamps. A value of -1 means the step has not run yet. Each stamp lets its step run at
    /// most once per Time.frameCount, even when Prepare is called several times in one frame.
    /// </summary>
    private int frame = -1;
    private int columnFrame = -1;
    private int preparedFrame = -1;
    /// <summary>
    /// Set by the catch block in Prepare. While it is true, every pass takes the disabled path
    /// until unscaled time reaches retryAt.
    /// </summary>
    private bool failed;
    private float retryAt;
    /// <summary>
    /// The last failure message that was logged, so a repeating error is written once and not every
    /// frame.
    /// </summary>
    private string lastError;
    /// <summary>
    /// Together with preparedFrame, these identify the last completed pass so Prepare can skip an
    /// identical repeat call.
    /// </summary>
    private Camera preparedCamera;
    private object preparedRenderer;
    public bool OceanShadowsEnabled = true;
    public bool HaloEnabled = true;
    public bool HaloAtmosphereOnly = true;
    public float HaloBrightness = 1.0f;
    public float HaloWidth = 1.0f;
    public float HaloFalloff = 1f;
    public float HaloCeiling = 0.06f;
    public float HaloWarmth = 0f;
    public float Transition = 1.1f;
    public string Status = "waiting for flight camera";
    public string HaloStatus = "waiting for flight camera";
    public bool EclipseEnabled = true;
    public float EclipseStrength = 1f;
    public float EclipseCoronaStrength = 4.8f;
    public float EclipseSkyDim = 0.58f;
    public float EclipseSurfaceDesaturation = 0.3f;
    public float EclipseSkyFill = 0.84f;
    public float EclipseHorizonGlow = 0.84f;
    public float EclipseCoronaRays = 0.15f;
    public float EclipseAnnularHalo = 0.18f;
    public float EclipseAmberTransition = 0.82f;
    public float EclipseDiamondRing = 1f;
    public float EclipseRingBloom = 2.4f;
    public float EclipseRingWidth = 0.075f;
    public float EclipseChromoIntensity = 1.6f;
    public float EclipseChromoWidth = 0.012f;
    public float EclipseHaloIntensity = 0.85f;
    public float EclipseHaloWidth = 0.75f;
    public float EclipseBeadIntensity = 1.4f;
    public float EclipseBeadSize = 0.16f;
    public float EclipseMotionSpeed = 0.8f;
    public float EclipseRingMotion = 0.3f;
    public float EclipseCloudGlow = 0.9f;
    public float EclipseCloudBounce = 0.52f;
    public float EclipseCloudWarmth = 0.42f;
    public float CloudDetailLight = 0.66f;
    public float CloudShaftLight = 0.48f;
    public float CloudSourceGlow = 0.82f;
    public string CloudLightStatus = "cloud-light diagnostics waiting for eclipse";
    private string cloudOpticalSummary = "not sampled";
    /// <summary>
    /// Optional multiplier for each body's aureole width. A null delegate means 1. A result of zero
    /// or less skips that source.
    /// </summary>
    public Func<CelestialBody, float> BodyHaloWidth;
    /// <summary>
    /// Deadline in unscaled time for the corona mask probe. Zero means the probe is inactive.
    /// </summary>
    private float coronaMaskProbeUntil;
    public float EclipseCoronaMotion = 0f;
    public bool NativePartialCloudLighting = false;
    private float nextCloudLightLog;
    private float nextReportTime;
    /// <summary>
    /// Minimum obscuration the selected eclipse must reach before the composite is drawn.
    /// </summary>
    private const float EclipseThreshold = 0.001f;
    /// <summary>
    /// The eclipse values last passed to the shader. In preview mode CloudFluxObscuration reads
    /// these instead of recomputing the geometry.
    /// </summary>
    private SolarEclipseMath.DiscEclipse renderedEclipse;
    /// <summary>
    /// Report strings that are rebuilt only on report ticks and reused in the passes between them.
    /// </summary>
    private string cachedGeometryReport = "geometry not evaluated";
    private string cachedOccultorSuffix = "";
    public bool AtmosphereShaderAvailable { get; private set; }
    public EveCloudColumns Columns { get { return columns; } }
    public float EffectiveExtinction { get; private set; }
    public bool RaysAttached { get { return false; } }
    public float EclipseOccultorStyleWeight { get; private set; }
    public EclipseOccultorKind EclipseOccultorType { get; private set; }
    /// <summary>
    /// Uses unscaled time, so the 12-second probe runs out on real time even when the game is
    /// paused or time-warped.
    /// </summary>
    public bool CoronaMaskProbeActive { get { return Time.unscaledTime < coronaMaskProbeUntil; } }
    public float CoronaMaskProbeRemaining { get { return Mathf.Max(0.0f, coronaMaskProbeUntil - Time.unscaledTime); } }
    /// <summary>
    /// While the probe is active, Prepare uploads a cloud attenuation of 0. Resetting
    /// nextCloudLightLog makes the next eclipse pass log at once.
    /// </summary>
    public void StartCoronaMaskProbe()
    {
        coronaMaskProbeUntil = Time.unscaledTime + 12.0f;
        nextCloudLightLog = 0.0f;
        Debug.Log("[MunGlow.CoronaProbe] START: solar cloud attenuation bypassed for 12 real-time seconds; EVE rendering retained; automatic restore.");
    }
    /// <summary>
    /// Ends the probe immediately and forces the next eclipse pass to log.
    /// </summary>
    public void StopCoronaMaskProbe()
    {
        coronaMaskProbeUntil = 0.0f;
        nextCloudLightLog = 0.0f;
        Debug.Log("[MunGlow.CoronaProbe] STOP: original solar cloud attenuation restored.");
    }

    /// <summary>
    /// When true, the eclipse is placed artificially at the coverage and body given by the next two
    /// fields instead of using real geometry.
    /// </summary>
    public bool EclipsePreviewEnabled = false;
    /// <summary>
    /// Clamped to 0..1, then capped at the largest obscuration the chosen body can produce against
    /// the star.
    /// </summary>
    public float EclipsePreviewCoverage = 1f;
    // Preview is deliberately restricted to natural bodies. A star has no
    // native landform mask for the composite shader, and a missing name should
    // not cause the most asymmetric available body to be used implicitly.
    public string EclipsePreviewBody = "Mun";
    /// <summary>
    /// These eclipse diagnostics are reset at the start of each full Prepare pass. They are filled
    /// only when both an occluder and a star are selected.
    /// </summary>
    public float EclipseVisualDusk { get; private set; }
    public float EclipseMaximumCoverage { get; private set; }
    public float EclipseActualCoverage { get; private set; }
    public float EclipseRenderedCoverage { get; private set; }
    public float EclipseSunDiameterDeg { get; private set; }
    public float EclipseMoonDiameterDeg { get; private set; }
    public float EclipseCameraFov { get; private set; }
    public double EclipseSunDistanceKm { get; private set; }
    public double EclipseBodyDistanceKm { get; private set; }
    public double EclipseNativeSunRadiusKm { get; private set; }
    public double EclipseEffectiveSunRadiusKm { get; private set; }
    /// <summary>
    /// True when the effective star radius from SolarEclipseMath exceeds the star's native radius
    /// by more than 0.1 percent.
    /// </summary>
    public bool EclipseStockKerbolRadiusCorrected { get; private set; }
    public double EclipseObserverAltitudeKm { get; private set; }
    public float EclipseSeparationDeg { get; private set; }
    public float EclipseAngularRadiusRatio { get; private set; }
    /// <summary>
    /// Set when a body smaller than the star reports more coverage than its geometric maximum, or
    /// when the angular-radius cross-check fails.
    /// </summary>
    public bool EclipseGeometryInconsistent { get; private set; }
    private string eclipseGeometryReport = "geometry not evaluated";
    public string EclipseGeometryReport { get { return eclipseGeometryReport; } private set { eclipseGeometryReport = value; } }
    private string eclipseBodyName = "none";
    public string EclipseBodyName { get { return eclipseBodyName; } private set { eclipseBodyName = value; } }
    /// <summary>
    /// Both colours go to the eclipse shader as uniforms and are also passed to Realism.Apply.
    /// </summary>
    public Color EclipseSkyColour = new Color(0.10f, 0.16f, 0.30f, 1.0f);
    public Color EclipseHorizonColour = new Color(1.0f, 0.28f, 0.13f, 1.0f);
    /// <summary>
    /// Eased toward the clamped obscuration of the current eclipse once per frame. It is reset to
    /// zero whenever effects are off or the host changes.
    /// </summary>
    public float EclipseCloudAmount { get; private set; }
    public string EclipseStatus = "eclipse idle";
    public float EclipseCeiling = 2.2f;
    /// <summary>
    /// Frame stamp so the EclipseCloudAmount easing advances only once per frame.
    /// </summary>
    private int eclipseFrame = -1;
    public CelestialBody EclipseStar { get; private set; }
    public CelestialBody EclipseOccluder { get; private set; }

    /// <summary>
    /// The renderer is passed through untouched to the columns, screen clouds and night rims. Only
    /// a call with master true, a non-null view and lighting with a host can draw anything. The
    /// method rebuilds effectCommands from scratch on each completed pass.
    /// </summary>
    public void Prepare(object renderer, Camera view, AutoLighting lighting, bool master)
    {
        // A repeat call for the same frame, camera and renderer returns at once. A call with a
        // null view is never skipped.
        if (view != null && preparedFrame == Time.frameCount && preparedCamera == view && preparedRenderer == renderer) return;
        // Loads realism data on the first call, before any early return, so later passes can use
        // Realism.
        if (!realismLoaded)
        {
            Realism.Load();
            realismLoaded = true;
        }
        // Once the retry delay has passed, Retry clears the failed flag and this pass tries again.
        // A new error sets the flag once more.
        if (failed && Time.unscaledTime >= retryAt) Retry();
        // The eclipse path needs the master observer, a camera, a lighting host and the map view
        // closed.
        bool eclipse = EclipseEnabled && master && view != null && lighting != null
            && lighting.Host != null && !MapView.MapIsEnabled;
        // Disabled path. It clears the buffer and eclipse state and stamps the pass as prepared.
        // Status keeps the failure message when failed is set.
        if (failed || (!OceanShadowsEnabled && !HaloEnabled && !NightRims.Enabled && !eclipse)
            || !master || view == null || lighting == null || lighting.Host == null || MapView.MapIsEnabled)
        {
            EclipseCloudAmount = 0f;
            EclipseStar = null;
            Clear();
            Status = failed ? Status : "glow disabled / no flight observer";
            HaloStatus = Status; EclipseStatus = Status; preparedFrame = Time.frameCount;
            preparedCamera = view; preparedRenderer = renderer; return;
        }
        try
        {
            // Stereo and orthographic cameras are rejected, and so are platforms without ARGBHalf
            // targets. The eclipse temporary below uses ARGBHalf.
            if (view.stereoEnabled || view.orthographic || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf))
            {
                EclipseCloudAmount = 0f;
                EclipseStar = null;
                Clear();
                EclipseStatus = HaloStatus = Status = "unsupported camera / HDR target"; preparedFrame = Time.frameCount;
                preparedCamera = view; preparedRenderer = renderer; return;
            }
            // Required for reliable atmosphere, body and aggregate-cloud offscreen depth.
            view.depthTextureMode |= DepthTextureMode.Depth;
            // A new host invalidates the per-body caches. Columns are disposed, halo colours are
            // cleared, and the frame stamps force both the columns and the eclipse easing to
            // restart.
            if (host != lighting.Host)
            {
                columns.Dispose();
                haloColours.Clear();
                host = lighting.Host; EclipseCloudAmount = 0.0f; eclipseFrame = -1; // drop cached cloud pressure for previous host
                columnFrame = -1;
            }
            // Reflected sources as seen from the camera. This list drives halo colour smoothing,
            // aureole drawing and night rims.
            List<AutoLighting.LayerLight> sourceLights = lighting.SampleReflectedLights((Vector3d)view.transform.position, 4, false);
            if (frame != Time.frameCount)
            {
                // The frame delta is capped at 0.1 s, so one long frame cannot make the colours
                // jump. The Alpha result becomes the Lerp factor toward each sample colour.
                float smoothing = (float)GlowPhysics.Alpha(Math.Min(0.1f, Time.unscaledDeltaTime), Transition);
                staleHaloBodies.Clear();
                // Sources that are no longer sampled are collected first and removed afterwards,
                // because removing while enumerating Keys would throw.
                foreach (CelestialBody body in haloColours.Keys)
                    if (!sourceLights.Exists(sample => sample.Source == body)) staleHaloBodies.Add(body);
                for (int index = 0; index < staleHaloBodies.Count; index++) haloColours.Remove(staleHaloBodies[index]);
                // A new source starts from default(Color), which is transparent black, so it fades
                // in. For example, with a smoothing of 0.2 its first frame gets 20 percent of the
                // sample colour.
                foreach (AutoLighting.LayerLight sample in sourceLights)
                {
                    Color old;
                    haloColours.TryGetValue(sample.Source, out old);
                    haloColours[sample.Source] = Color.Lerp(old, sample.Colour, smoothing);
                }
                frame = Time.frameCount;
            }
            // Columns refresh at most once per frame, only when a renderer is given and the host
            // has an atmosphere.
            if (renderer != null && columnFrame != Time.frameCount && host.atmosphere)
            {
                columns.Update(renderer, host, view.transform.position);
                columnFrame = Time.frameCount;
            }
            BodyCatalog.Entry entry = lighting.Catalog.Get(host);
            // Falls back to the atmosphere depth divided by 10, clamped to 1 000–20 000 m, when
            // the catalog has no positive scale height. A depth of 70 000 m gives 7 000, and 5 000
            // m gives 500, which is raised to 1 000.
            float columnScale = entry != null && entry.ScaleHeight > 0.0 ? (float)entry.ScaleHeight : Mathf.Clamp((float)host.atmosphereDepth / 10f, 1000f, 20000f);
            // Falls back to 1.5e-5 when the catalog has no extinction value or a negative one.
            float effectiveExtinction = entry != null && entry.RayExtinction >= 0.0 ? (float)entry.RayExtinction : 1.5e-5f;
            EffectiveExtinction = effectiveExtinction;
            float altitude = 0.0f;
            {
                // Camera height above the host surface, clamped at zero so a camera below the
                // surface counts as altitude 0.
                altitude = Mathf.Max(0.0f, (float)(((Vector3d)view.transform.position - host.position).magnitude - host.Radius));
            }
            // True only for a camera below the top of the host's atmosphere. An airless host is
            // never inside.
            bool inside = host.atmosphere && altitude < host.atmosphereDepth;
            // Coverage is usable when the columns are not unavailable and are either empty or
            // ready.
            bool coverage = !columns.Unavailable && (columns.Count == 0 || columns.Ready);
            // Night rims need ready columns, which is stricter than coverage, plus at least one
            // sampled source and a positive brightness and ceiling.
            bool nightClouds = NightRims.Enabled && inside && columns.Ready && sourceLights.Count > 0 && NightRims.Brightness > 0f && NightRims.Ceiling > 0f;
            if (!nightClouds)
                NightRims.Status = NightRims.Enabled ? "night cloud rims: daylight / no visible reflected source / EVE not ready" : "night cloud rims: OFF";
            // The aureole condition. In atmosphere-only mode the camera must be inside, coverage
            // must be usable, the brightness and ceiling must be positive, and a source must
            // exist.
            bool haloActive = (HaloEnabled && (!HaloAtmosphereOnly || inside)) && coverage && HaloBrightness > 0f && HaloCeiling > 0f && sourceLights.Count > 0;
            // Every eclipse diagnostic is reset here, so values from an earlier eclipse never
            // persist into a pass that finds none.
            EclipseCameraFov = view.fieldOfView;
            EclipseActualCoverage = 0f; EclipseRenderedCoverage = 0f;
            renderedEclipse = new SolarEclipseMath.DiscEclipse();
            EclipseMaximumCoverage = 0f; EclipseVisualDusk = 0f;
            EclipseSunDiameterDeg = EclipseMoonDiameterDeg = 0f; EclipseBodyName = "none";
            EclipseBodyDistanceKm = EclipseObserverAltitudeKm = EclipseSunDistanceKm = 0.0;
            EclipseEffectiveSunRadiusKm = 0.0; EclipseNativeSunRadiusKm = 0.0; EclipseStockKerbolRadiusCorrected = false; EclipseAngularRadiusRatio = EclipseSeparationDeg = 0f; EclipseGeometryInconsistent = false; EclipseGeometryReport = "geometry not evaluated";
            // Diagnostic strings are rebuilt at most every 0.25 s of unscaled time, to avoid
            // building strings every frame.
            bool writeReport = Time.unscaledTime >= nextReportTime;
            if (writeReport) nextReportTime = Time.unscaledTime + 0.25f;
            SolarEclipseMath.DiscEclipse bestEclipse = new SolarEclipseMath.DiscEclipse(); CelestialBody bestBody = null; CelestialBody bestStar = null; float bestWeight = 0f; bool eclipseActive = false;
            if (eclipse && EclipseStrength > 0.0f)
            {
                // Picks the pairing of star and occluder with the highest flux-weighted
                // obscuration. bestWeight is that star's share of the total visible flux.
                bestEclipse = EvaluateBestEclipse(view.transform.position, lighting, out bestBody, out bestStar, out bestWeight);
                // An occluder only counts while the star itself is above the
                // observer's horizon.
                if (bestBody != null && !SunVisibleFromObserver(view.transform.position, host, bestStar)) { bestEclipse = new SolarEclipseMath.DiscEclipse(); bestBody = null; }
                // Records the real obscuration before preview mode replaces bestEclipse.
                EclipseActualCoverage = bestEclipse.obscuration;
                if (EclipsePreviewEnabled)
                {
                    // An unknown name, the host itself, the selected star, or any catalogued star
                    // falls back to the first body orbiting the host.
                    CelestialBody previewBody = FlightGlobals.GetBodyByName(EclipsePreviewBody);
                    // A named star can have a finite radius but is still unsuitable
                    // as an occluder.
                    if (previewBody == null || previewBody == lighting.Host || previewBody == bestStar
                        || (lighting.Catalog.Get(previewBody) != null && lighting.Catalog.Get(previewBody).Star))
                        previewBody = DefaultPreviewBody(lighting.Host);
                    if (previewBody != null)
                    {
                        // Uses the real selected star if there is one. Otherwise it uses the first
                        // catalogued star above the observer's horizon.
                        CelestialBody previewStar = bestStar;
                        if (previewStar == null)
                            foreach (BodyCatalog.Entry starEntryCandidate in lighting.Catalog.Stars)
                                if (starEntryCandidate.Body != null && SunVisibleFromObserver(view.transform.position, lighting.Host, starEntryCandidate.Body)) { previewStar = starEntryCandidate.Body; break; }
                        if (previewStar != null)
                        {
                            Vector3d toSun = previewStar.position - (Vector3d)view.transform.position;
                            Vector3d toBody = previewBody.position - (Vector3d)view.transform.position;
                            double sunDistance = toSun.magnitude;
                            double bodyDistance = toBody.magnitude;
                            double sunRadius = SolarEclipseMath.EffectiveStarRadius(
                                previewStar.name, previewStar.Radius, lighting.Host.name, lighting.Host.Radius, sunDistance);
                            // The preview body must be outside the camera and nearer than the
                            // star, the same test the real search uses.
                            bool visiblyInFront = bodyDistance > previewBody.Radius && bodyDistance < sunDistance;
                            if (visiblyInFront)
                            {
                                // Zero separation gives the largest obscuration this body and star
                                // can reach, which caps the requested coverage.
                                SolarEclipseMath.DiscEclipse full = SolarEclipseMath.Evaluate(sunDistance, sunRadius, bodyDistance, previewBody.Radius, 0.0);
                                double wanted = Mathf.Min(Mathf.Clamp01(EclipsePreviewCoverage), full.obscuration);
                                // Bisection on separation. The search runs from centred discs to
                                // the separation where the two disc edges just touch. Coverage
                                // falls as separation grows, so too much coverage moves the low
                                // bound up. Forty halvings shrink the interval by a factor of
                                // 2^40.
                                double low = 0.0, high = full.sunAngularRadius + full.moonAngularRadius;
                                for (int iteration = 0; iteration < 40; iteration++)
                                {
                                    double middle = (low + high) * 0.5;
                                    if (SolarEclipseMath.Evaluate(sunDistance, sunRadius, bodyDistance, previewBody.Radius, middle).obscuration > wanted)
                                        low = middle;
                                    else high = middle;
                                }
                                double previewSeparation = (low + high) * 0.5;
                                bestEclipse = SolarEclipseMath.Evaluate(sunDistance, sunRadius, bodyDistance, previewBody.Radius, previewSeparation);
                                // A preview counts as if the chosen star supplied all the flux.
                                bestBody = previewBody; bestStar = previewStar; bestWeight = 1f;
                            }
                        }
                    }
                }
                // Drawing needs both bodies and an obscuration of at least EclipseThreshold.
                // Smaller overlaps still fill in the diagnostics below.
                eclipseActive = bestBody != null && bestStar != null && bestEclipse.obscuration >= EclipseThreshold;
                EclipseRenderedCoverage = bestEclipse.obscuration;
                renderedEclipse = bestEclipse;

                // Tune against the actual overlap area rather than the
                // programmed separation.
                EclipseMaximumCoverage = SolarEclipseMath.MaximumCoverage(bestEclipse.sunAngularRadius, bestEclipse.moonAngularRadius);
                // Computed even when no pairing was found. The zeroed DiscEclipse is then passed
                // in.
                EclipseVisualDusk = SolarEclipseMath.VisualDuskPhase(
                    bestEclipse.obscuration, bestEclipse.sunAngularRadius, bestEclipse.moonAngularRadius);
                if (bestBody != null && bestStar != null)
                {
                    EclipseBodyName = bestBody.name;
                    // Diameters are twice the angular radius, converted to degrees. For example,
                    // 0.0045 rad gives about 0.516°.
                    EclipseSunDiameterDeg = bestEclipse.sunAngularRadius * 2.0f * Mathf.Rad2Deg;
                    EclipseMoonDiameterDeg = bestEclipse.moonAngularRadius * 2.0f * Mathf.Rad2Deg;
                    Vector3d observerPosition = view.transform.position;
                    Vector3d toStar = bestStar.position - observerPosition;
                    double sunDistance = toStar.magnitude;
                    double sunRadius = SolarEclipseMath.EffectiveStarRadius(
                        bestStar.name, bestStar.Radius, host.name, host.Radius, sunDistance);
                    Vector3d toBody = bestBody.position - observerPosition;
                    EclipseSunDistanceKm = sunDistance / 1000.0;
                    EclipseBodyDistanceKm = toBody.magnitude / 1000.0;
                    EclipseNativeSunRadiusKm = bestStar.Radius / 1000.0;
                    EclipseEffectiveSunRadiusKm = sunRadius / 1000.0;
                    // The 0.1 percent margin keeps rounding from marking an unchanged radius as
                    // corrected.
                    EclipseStockKerbolRadiusCorrected = sunRadius > bestStar.Radius * 1.001;
                    // Altitude is clamped at zero, as for the altitude used by the effects.
                    EclipseObserverAltitudeKm = Math.Max(
                        0.0,
                        (observerPosition - host.position).magnitude - host.Radius) / 1000.0;
                    // All MunGlow diagnostics are angular radii in degrees.
                    // Diameters are derived exactly from those angular radii.
                    EclipseSeparationDeg = bestEclipse.separation * Mathf.Rad2Deg;
                    // A ratio above 1 means the occluder looks larger than the star, so a total
                    // phase is possible. The guard avoids division by zero.
                    EclipseAngularRadiusRatio = bestEclipse.sunAngularRadius > 0.0
                        ? bestEclipse.moonAngularRadius / bestEclipse.sunAngularRadius : 0f;
                    // Recomputes the star's angular radius as asin(R/d) and compares it with
                    // Evaluate's value, allowing 2e-5 rad of difference. The 0.999999 clamp keeps
                    // asin defined for an observer inside the star's radius.
                    bool radiusMismatch = Math.Abs(Math.Asin(Math.Min(0.999999, sunRadius / sunDistance))
                        - bestEclipse.sunAngularRadius) > 2.0e-5;
                    // A smaller occluder cannot cover more than MaximumCoverage. Going more than
                    // 0.002 over it, or failing the radius check, flags the geometry.
                    EclipseGeometryInconsistent =
                        (bestEclipse.moonAngularRadius < bestEclipse.sunAngularRadius
                            && bestEclipse.obscuration > EclipseMaximumCoverage + 0.002f) || radiusMismatch;
                    // Between report ticks the cached string is republished unchanged, even though
                    // the numeric properties above update every pass.
                    if (writeReport) cachedGeometryReport = string.Format(CultureInfo.InvariantCulture,
                        "Sun={0:0.000}° dia, {1:0} km; {2}={3:0.000}° dia, {4:0} km; body/Sun angular-radius ratio={5:0.000}; separation={6:0.000}°; max area coverage={7:0.00}%; observer altitude={8:0.0} km{9}",
                        EclipseSunDiameterDeg, EclipseSunDistanceKm, bestBody.name, EclipseMoonDiameterDeg,
                        EclipseBodyDistanceKm, EclipseAngularRadiusRatio, EclipseSeparationDeg,
                        EclipseMaximumCoverage * 100.0f, EclipseObserverAltitudeKm,
                        EclipseGeometryInconsistent ? "; GEOMETRY INCONSISTENCY" : "");
                    if (writeReport) cachedGeometryReport += string.Format(CultureInfo.InvariantCulture,
                        "; Sun radius source: native {0:0} km -> effective {1:0} km ({2}); angular-radius cross-check {3}",
                        EclipseNativeSunRadiusKm, EclipseEffectiveSunRadiusKm,
                        EclipseStockKerbolRadiusCorrected ? "stock Kerbol correction" : "native radius",
                        radiusMismatch ? "MISMATCH" : "OK");
                    if (writeReport) cachedGeometryReport += string.Format(CultureInfo.InvariantCulture,
                        "; mode={0}; coronaGain={1:0.00}; phase={2}",
                        EclipsePreviewEnabled ? "simulation" : "real", EclipseCoronaStrength,
                        bestEclipse.totality ? "total" : bestEclipse.annular ? "annular" : "partial");
                    EclipseGeometryReport = cachedGeometryReport;
                }
            }
            // The easing target is zero whenever eclipses are off or no occluder survived the
            // horizon check.
            float targetEclipse = eclipse && bestBody != null ? Mathf.Clamp01(bestEclipse.obscuration) : 0f;
            if (eclipseFrame != Time.frameCount)
            {
                // Eased with a constant of 0.35 and the frame delta capped at 0.1 s, so cloud
                // pressure follows the eclipse gradually.
                EclipseCloudAmount = Mathf.Lerp(EclipseCloudAmount, targetEclipse, (float)GlowPhysics.Alpha(Math.Min(0.1f, Time.unscaledDeltaTime), 0.35));
                eclipseFrame = Time.frameCount;
            }
            // Published even below the drawing threshold. CloudObscuration and
            // CloudFluxObscuration rely on these bodies.
            EclipseStar = bestStar; EclipseOccluder = bestBody;
            EclipseOccultorType = EclipseOccluder == null ? EclipseOccultorKind.Unknown
                : EclipseVisualScale.Classify(true, EclipseOccluder.isStar, EclipseOccluder.atmosphere,
                    EclipseOccluder.hasSolidSurface);
            // A style weight of zero selects the occultor's native limb look. It also zeroes the
            // ring bloom, bead and detail terms further down.
            EclipseOccultorStyleWeight = EclipseVisualScale.BodyStyleWeight(
                EclipseOccultorType, bestEclipse.sunAngularRadius, bestEclipse.moonAngularRadius);
            // The suffix is rebuilt on report ticks, or when it is still empty on the first pass.
            // It is appended every pass because the geometry report was reset above.
            if (writeReport || cachedOccultorSuffix.Length == 0)
                cachedOccultorSuffix = "; occultorType=" + EclipseOccultorType.ToString()
                    + "; limb=" + (EclipseOccultorStyleWeight > 0.0f ? "MunGlow airless (size-limited)" : "native geometry/atmosphere");
            EclipseGeometryReport += cachedOccultorSuffix;
            Status = "aureole renderer ready"; // EVE cloud cache is a diagnostic, not a hard halo gate
            bool eclipseVisible = eclipseActive;
            // The first failing condition, in this order, names why aureoles are off.
            string haloOff = !HaloEnabled ? "aureole OFF" : !coverage ? columns.Status
                : (HaloAtmosphereOnly && !inside) ? "vacuum: atmospheric aureole OFF"
                : sourceLights.Count == 0 ? "no visible reflected source / daylight" : "aureole brightness is zero";
            // When nothing will be drawn, only the buffer is emptied. Materials and the bundle
            // stay loaded for later passes.
            if (!haloActive && !eclipseVisible && !nightClouds)
            {
                Clear();
                HaloStatus = haloOff;
                EclipseStatus = !EclipseEnabled ? "eclipse OFF" : "no significant solar eclipse";
                CloudLightStatus = EclipseStatus + "; " + columns.Status;
                preparedFrame = Time.frameCount; preparedCamera = view; preparedRenderer = renderer; return;
            }
            // Loads the bundle and the depth-copy material. A missing or unsupported shader throws
            // into the catch below.
            EnsureShader();
            // On a camera change the buffer is removed from the old camera and released, then a
            // new one is attached to the current camera.
            if (camera != view)
            {
                Detach(); camera = view;
                effectCommands = new CommandBuffer { name = "MunGlow body aureoles" };
                camera.AddCommandBuffer(CameraEvent.AfterImageEffects, effectCommands);
            }
            // The buffer is rebuilt from empty each pass, so commands never pile up across frames.
            effectCommands.Clear();
            int depthCopy = Shader.PropertyToID("_MGRayDepthCopy");
            // A camera-sized single-channel float target with point filtering holds the scene
            // depth copy. It is published globally as _MGSceneDepth for every later blit in this
            // buffer.
            effectCommands.GetTemporaryRT(depthCopy, -1, -1, 0, FilterMode.Point, RenderTextureFormat.RFloat);
            effectCommands.Blit((Texture)null, depthCopy, copyDepth, 0);
            effectCommands.SetGlobalTexture("_MGSceneDepth", depthCopy);
            if (eclipseVisible)
            {
                // Created on first use. It throws, and the renderer enters the failed state, when
                // the installed shader revisions are too old.
                EnsureEclipseMaterial();
                SetCameraRays(eclipseMaterial, view);
                columns.Bind(eclipseMaterial, view); screenClouds.Bind(eclipseMaterial, renderer, view, columns.Ready);
                Vector3 observer = view.transform.position;
                Vector3 sunRelative = (Vector3)(bestStar.position - (Vector3d)observer);
                Vector3 bodyRelative = (Vector3)(bestBody.position - (Vector3d)observer);
                // Preview mode replaces the real body direction with one turned away from the sun
                // by the bisected separation. The turn axis is perpendicular to the camera's up
                // vector, or to its right vector when the sun lies along up. The result is a unit
                // vector at exactly that angle.
                if (EclipsePreviewEnabled && bestStar != null && bestBody != null)
                {
                    Vector3 towardSun = sunRelative.normalized;
                    Vector3 reference = Vector3.Cross(towardSun, view.transform.up);
                    if (reference.sqrMagnitude < 1.0e-8f) reference = Vector3.Cross(towardSun, view.transform.right);
                    reference.Normalize();
                    bodyRelative = towardSun * Mathf.Cos(bestEclipse.separation) + reference * Mathf.Sin(bestEclipse.separation);
                }
                // "Up" is the direction away from the host centre. Camera up is kept only when the
                // camera sits at the centre.
                Vector3 up = view.transform.up;
                if (host != null)
                {
                    Vector3 hostUp = (Vector3)(host.position - (Vector3d)observer);
                    if (hostUp.sqrMagnitude > 0.0001f) up = (-hostUp).normalized;
                }
                // The default of (-10, -10) lies well outside the viewport. It stays there when
                // the body is behind the camera.
                Vector4 moonScreen = new Vector4(-10.0f, -10.0f, 0.0f, 0.0f);
                float tanHalf = Mathf.Max(0.00001f, Mathf.Tan(view.fieldOfView * Mathf.Deg2Rad * 0.5f));
                // The angle covered by one pixel. For example, a 60° field of view gives tanHalf
                // 0.577, and over 1080 pixels that is about 0.00107 rad per pixel.
                float texelRadians = 2.0f * tanHalf / Mathf.Max(1, view.pixelHeight);
                // Keep the exact real/preview angular ordering, but encode an
                // offscreen body as a finite bounded screen conic.
                Vector3 offscreenSample = view.transform.position + bodyRelative.normalized * Mathf.Max(1000.0f, view.nearClipPlane * 100.0f);
                Vector3 offscreenPoint = view.WorldToViewportPoint(offscreenSample);
                if (offscreenPoint.z > 0.0001f && texelRadians > 0.0000001f)
                {
                    float moonRadians = bestEclipse.moonAngularRadius;
                    float sunRadians = bestEclipse.sunAngularRadius;
                    float separationRadians = bestEclipse.separation;
                    // Continuing the 1080-pixel example, a 0.0045 rad body is about 4.2 px, a
                    // 0.0043 rad sun about 4.0 px, and a 0.002 rad separation about 1.9 px. The
                    // bound is then max(8.2, 9.9) + max(1, 0.17), about 10.9 px.
                    float moonPixels = moonRadians / texelRadians;
                    float sunPixels = sunRadians / texelRadians;
                    float separationPixels = separationRadians / texelRadians;
                    float boundPixels = Mathf.Max(moonPixels + 4.0f, sunPixels + separationPixels + 4.0f)
                        + Mathf.Max(1.0f, moonPixels * 0.04f);
                    moonScreen = new Vector4(offscreenPoint.x, offscreenPoint.y, moonPixels, boundPixels);
                }
                eclipseMaterial.SetVector("_MGEclipseMoonScreen", moonScreen);
                eclipseMaterial.SetVector("_MGEclipseSunDir", sunRelative.normalized);
                eclipseMaterial.SetVector("_MGEclipseMoonDir", bodyRelative.normalized);
                eclipseMaterial.SetVector("_MGEclipseUp", up.normalized);
                eclipseMaterial.SetFloat("_MGEclipseSunRadius", bestEclipse.sunAngularRadius);
                eclipseMaterial.SetFloat("_MGEclipseMoonRadius", bestEclipse.moonAngularRadius);
                eclipseMaterial.SetFloat("_MGEclipseSeparation", bestEclipse.separation);
                eclipseMaterial.SetFloat("_MGEclipseObscuration", bestEclipse.obscuration);
                // Strength and corona strength go up unclamped. Most of the tuning values below
                // are clamped to fixed ranges first.
                eclipseMaterial.SetFloat("_MGEclipseStrength", EclipseStrength);
                eclipseMaterial.SetFloat("_MGEclipseCoronaStrength", EclipseCoronaStrength);
                eclipseMaterial.SetFloat("_MGEclipseAnnularHalo", Mathf.Clamp01(EclipseAnnularHalo));
                eclipseMaterial.SetFloat("_MGEclipseAmberTransition", Mathf.Clamp01(EclipseAmberTransition));
                eclipseMaterial.SetFloat("_MGEclipseVisualDusk", EclipseVisualDusk);
                eclipseMaterial.SetFloat("_MGEclipseMaxCoverage", EclipseMaximumCoverage);
                // Sky dimming is scaled by the selected star's share of the total flux. With two
                // equally bright visible stars and one eclipsed, the share is 0.5.
                eclipseMaterial.SetFloat("_MGEclipseSkyDim", Mathf.Clamp01(EclipseSkyDim) * bestWeight);
                eclipseMaterial.SetFloat("_MGEclipseSurfaceDesaturation", Mathf.Clamp01(EclipseSurfaceDesaturation));
                eclipseMaterial.SetFloat("_MGEclipseSkyFill", Mathf.Clamp01(EclipseSkyFill));
                eclipseMaterial.SetFloat("_MGEclipseStellarWeight", bestWeight);
                // An airless host passes zero depth to AtmosphereFade, and the horizon helpers
                // below do the same.
                eclipseMaterial.SetFloat("_MGEclipseAtmosphere", SolarEclipseMath.AtmosphereFade(altitude,
                    host.atmosphere ? host.atmosphereDepth : 0.0));
                eclipseMaterial.SetFloat("_MGEclipseTotality", bestEclipse.totality ? 1.0f : 0.0f);
                eclipseMaterial.SetFloat("_MGEclipseAnnular", bestEclipse.annular ? 1.0f : 0.0f);
                eclipseMaterial.SetFloat("_MGEclipseCeiling", Mathf.Clamp(EclipseCeiling, 0.0f, 3.0f));
                // Cloud attenuation is on only inside the atmosphere with ready columns, and never
                // while the corona mask probe runs.
                eclipseMaterial.SetFloat("_MGEclipseCloudAttenuation", inside && coverage && columns.Ready && !CoronaMaskProbeActive ? 1f : 0f);
                // Keeping native cloud lighting zeroes the detail and source-glow terms. It
                // applies whenever the occultor style weight is zero, or when the policy chooses
                // it.
                bool keepNative = EclipseOccultorStyleWeight <= 0.0f || EclipseCloudLightingPolicy.KeepNative(
                    NativePartialCloudLighting, EclipsePreviewEnabled, bestEclipse.obscuration,
                    EclipseSunDiameterDeg, EclipseMoonDiameterDeg);
                eclipseMaterial.SetFloat("_MGEclipseCloudBounce", 0f); // ambient fill is in the recomposed base colour, not a second eclipse-only shaft
                eclipseMaterial.SetFloat("_MGEclipseCloudWarmth", Mathf.Clamp01(EclipseCloudWarmth));
                // Material/detail and source glow are lighting signals.
                // Disable only the misaligned compact shaft.
                eclipseMaterial.SetFloat("_MGCloudDetailLight", keepNative ? 0f : Mathf.Clamp01(CloudDetailLight) * EclipseOccultorStyleWeight);
                // The shaft term is always uploaded as zero. CloudShaftLight appears only in the
                // status string.
                eclipseMaterial.SetFloat("_MGCloudShaftLight", 0f);
                // 0.015625 is 1/64.
                eclipseMaterial.SetFloat("_MGCloudLightTexel", 0.015625f);
                eclipseMaterial.SetFloat("_MGCloudSourceGlow", keepNative ? 0f : Mathf.Clamp01(CloudSourceGlow));
                eclipseMaterial.SetFloat("_MGEclipseUseLinearDepth", 0.0f);
                eclipseMaterial.SetVector("_MGPlanetCentre", (Vector3)(host.position - (Vector3d)view.transform.position));
                eclipseMaterial.SetVector("_MGEclipsePlanetRadii", new Vector4((float)host.Radius, (float)(host.Radius + host.atmosphereDepth), 0.0f, 0.0f));
                BodyCatalog.Entry sunEntry = lighting.Catalog.Get(bestStar);
                // The star's catalogued colour is reduced to its chroma. A star missing from the
                // catalog is treated as white.
                eclipseMaterial.SetColor("_MGEclipseSunColour", sunEntry == null ? Color.white : BodyCatalog.Chroma(sunEntry.Colour));
                eclipseMaterial.SetFloat("_MGEclipseHorizonGlow", host.atmosphere ? Mathf.Clamp01(EclipseHorizonGlow) : 0.0f);
                eclipseMaterial.SetFloat("_MGEclipseSurfaceHorizon", SolarEclipseMath.SurfaceHorizon(
                    altitude, host.atmosphere ? host.atmosphereDepth : 0.0));
                eclipseMaterial.SetFloat("_MGEclipseOrbitalLimb", SolarEclipseMath.OrbitalLimb(
                    altitude, host.atmosphere ? host.atmosphereDepth : 0.0));
                eclipseMaterial.SetFloat("_MGEclipseCoronaRays", EclipseCoronaRays);
                eclipseMaterial.SetFloat("_MGEclipseCoronaMotion", Mathf.Clamp01(EclipseCoronaMotion));
                // Unscaled time keeps the corona animation independent of the game's time scale.
                eclipseMaterial.SetFloat("_MGEclipseTime", Time.unscaledTime);
                eclipseMaterial.SetFloat("_MGEclipseDiamondRing", EclipseDiamondRing);
                // Ring bloom and bead intensity are multiplied by the style weight, so a weight of
                // zero removes both.
                eclipseMaterial.SetFloat("_MGEclipseRingBloom", Mathf.Clamp(EclipseRingBloom, 0f, 6f) * EclipseOccultorStyleWeight);
                eclipseMaterial.SetFloat("_MGEclipseRingWidth", Mathf.Clamp(EclipseRingWidth, 0.01f, 0.4f));
                eclipseMaterial.SetFloat("_MGEclipseChromoIntensity", Mathf.Clamp(EclipseChromoIntensity, 0f, 6f));
                eclipseMaterial.SetFloat("_MGEclipseChromoWidth", Mathf.Clamp(EclipseChromoWidth, 0.002f, 0.08f));
                eclipseMaterial.SetFloat("_MGEclipseHaloIntensity", Mathf.Clamp(EclipseHaloIntensity, 0f, 5f));
                eclipseMaterial.SetFloat("_MGEclipseHaloWidth", Mathf.Clamp(EclipseHaloWidth, 0.1f, 3.0f));
                eclipseMaterial.SetFloat("_MGEclipseBeadIntensity", Mathf.Clamp(EclipseBeadIntensity, 0f, 6f) * EclipseOccultorStyleWeight);
                eclipseMaterial.SetFloat("_MGEclipseBeadSize", Mathf.Clamp(EclipseBeadSize, 0.02f, 0.6f));
                eclipseMaterial.SetFloat("_MGEclipseMotionSpeed", Mathf.Clamp(EclipseMotionSpeed, 0f, 3f));
                eclipseMaterial.SetFloat("_MGEclipseRingMotion", Mathf.Clamp01(EclipseRingMotion));
                eclipseMaterial.SetColor("_MGEclipseSkyColour", EclipseSkyColour);
                eclipseMaterial.SetColor("_MGEclipseHorizonColour", EclipseHorizonColour);
                BodyCatalog.Entry starEntry = lighting.Catalog.Get(bestStar);
                // Receives the host's catalog entry, both bodies, the observer position, the
                // star's chroma, and the same sky and horizon colours sent to the shader.
                Realism.Apply(eclipseMaterial, entry, bestStar, bestBody, (Vector3d)observer,
                    starEntry == null ? Color.white : BodyCatalog.Chroma(starEntry.Colour),
                    EclipseSkyColour, EclipseHorizonColour, EclipseVisualDusk);
                // The realism toggle is uploaded only when the shader's atmosphere revision
                // supports it.
                if (AtmosphereShaderAvailable)
                    eclipseMaterial.SetFloat("_MGRealisticAtmosphere", Realism.Enabled ? 1.0f : 0.0f);
                int eclipseTemporary = Shader.PropertyToID("_MGEclipseTemp");
                // The camera image is copied into a half-float temporary and blitted back through
                // the material, so the shader reads a source separate from the target it writes.
                // The temporary is released in the same buffer.
                effectCommands.GetTemporaryRT(eclipseTemporary, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
                effectCommands.Blit(BuiltinRenderTextureType.CameraTarget, eclipseTemporary);
                effectCommands.Blit(eclipseTemporary, BuiltinRenderTextureType.CameraTarget, eclipseMaterial, 0);
                effectCommands.ReleaseTemporaryRT(eclipseTemporary);
                string eclipsePhase = bestEclipse.totality ? "total" : bestEclipse.annular ? "annular" : "partial";
                // Updated only on report ticks. Between ticks the previous eclipse status text
                // stays in place.
                if (writeReport) EclipseStatus = (EclipsePreviewEnabled ? "PREVIEW " : "eclipse ") + eclipsePhase
                    + " via " + bestBody.name + "; obscuration=" + bestEclipse.obscuration.ToString("0.000")
                    + "; max=" + EclipseMaximumCoverage.ToString("0.000") + "; dusk=" + EclipseVisualDusk.ToString("0.000")
                    + "; geometry=" + EclipseGeometryReport
                    + "; light=" + (EclipseOccultorStyleWeight <= 0.0f ? "native occultor limb; solar geometry" : (bestEclipse.moonAngularRadius >= bestEclipse.sunAngularRadius ? "pearly corona near totality" : (EclipseAnnularHalo > 0f ? "warm annular halo" : "physical annular ring")))
                    + "; cloud mask=" + (inside && coverage && columns.Ready ? "active" : "unavailable / clear") + "; occultorType=" + EclipseOccultorType.ToString() + "; occultorStyle=" + EclipseOccultorStyleWeight.ToString("0.000") + "; shader=44; composite=" + (effectCommands == null ? "missing" : "attached");
                // The same condition that sets _MGEclipseCloudAttenuation, restated for the status
                // text.
                bool nativeMask = inside && coverage && columns.Ready && !CoronaMaskProbeActive;
                bool cloudTime = Time.unscaledTime >= nextCloudLightLog;
                // The optical summary and the cloud logs run at most every 5 s. Starting or
                // stopping the probe sets the deadline to 0, so the next eclipse pass logs at
                // once.
                if (cloudTime) { cloudOpticalSummary = columns.OpticalSummary(); nextCloudLightLog = Time.unscaledTime + 5f; }
                if (writeReport || cloudTime)
                {
                    CloudLightStatus = "NativeCloudMaterialLighting; shaderFeature=" + eclipseMaterial.GetFloat("_MGCloudLightRevision").ToString() + "; mask=" + (nativeMask ? "active" : "inactive") + "; detail=" + CloudDetailLight.ToString("0.00") + "; bands=" + CloudShaftLight.ToString("0.00") + "; sourceGlow=" + CloudSourceGlow.ToString("0.00") + "; atmosphere=" + SolarEclipseMath.AtmosphereFade(altitude, host.atmosphere ? host.atmosphereDepth : 0.0).ToString("0.000") + "; coverage=" + bestEclipse.obscuration.ToString("0.000") + "; dusk=" + EclipseVisualDusk.ToString("0.000") + "; phase=" + eclipsePhase + "; path=" + (keepNative ? "native EVE (screen cloud overlays OFF)" : "residual/experimental") + "; " + cloudOpticalSummary + "; " + screenClouds.Status + "; occultorType=" + EclipseOccultorType.ToString() + "; occultorStyle=" + EclipseOccultorStyleWeight.ToString("0.000") + "; realism=" + Realism.Status + "; " + RealismCloudBridge.Status;
                    CloudLightStatus += (AtmosphereShaderAvailable ? "; atmosphereShader=body-specific" : "; atmosphereShader=legacy bundle: pending Unity build") + "; corona=existing";
                }
                if (cloudTime)
                {
                    Debug.Log("[MunGlow.CloudLight] " + CloudLightStatus + "; " + columns.Status);
                    // Falls back to 2.15 for the diagnostic when the installed shader does not
                    // declare the mask power property.
                    float diagnosticMaskPower = eclipseMaterial.HasProperty("_MGCoronaCloudMaskPower") ? eclipseMaterial.GetFloat("_MGCoronaCloudMaskPower") : 2.15f;
                    // Reads the uniforms back from the material, so the log shows the values
                    // actually uploaded this pass.
                    Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[MunGlow.Corona] mode={0}; phase={1}; coverage={2:0.000000}; gain={3:0.###}; strength={4:0.###}; hdrCeiling={5:0.###}; stellarWeight={6:0.######}; cloudAttenuation={7}; probeSeconds={8:0.0}; cloudDisplayPower={9:0.00}; {10}",
                        EclipsePreviewEnabled ? "simulation" : "real", eclipsePhase, bestEclipse.obscuration,
                        eclipseMaterial.GetFloat("_MGEclipseCoronaStrength"), eclipseMaterial.GetFloat("_MGEclipseStrength"),
                        eclipseMaterial.GetFloat("_MGEclipseCeiling"), eclipseMaterial.GetFloat("_MGEclipseStellarWeight"),
                        eclipseMaterial.GetFloat("_MGEclipseCloudAttenuation"), CoronaMaskProbeRemaining, diagnosticMaskPower,
                        (screenClouds.Active ? "nativeScreenAlpha=active; CPU-column probe is fallback only; " : "nativeScreenAlpha=inactive; ")
                        + columns.DiagnosticCoronalTransmission(view, bodyRelative.normalized, bestEclipse.moonAngularRadius,
                            bestEclipse.sunAngularRadius, diagnosticMaskPower)));
                }
            }
            else
            {
                // Reached when any effect other than the eclipse is active. The eclipse status
                // then explains its absence.
                EclipseStatus = EclipseEnabled ? "no significant solar eclipse" : "eclipse OFF";
                CloudLightStatus = EclipseStatus + "; " + columns.Status;
            }
            // Host centre relative to the camera, as used by the aureole shader for ray and sphere
            // work.
            Vector3 rayCentre = (Vector3)(host.position - (Vector3d)view.transform.position);
            int active = 0;
            // Each drawn source gets its own material through Aureole(active++). The buffer runs
            // later, so one shared material would carry only the last values set into every blit.
            if (haloActive)
            {
                foreach (AutoLighting.LayerLight sample in sourceLights)
                {
                    // A body width of zero disables that body's aureole.
                    float bodyWidth = BodyHaloWidth == null ? 1.0f : BodyHaloWidth(sample.Source);
                    // Skipped sources do not use up a material slot, so active counts only the
                    // aureoles actually drawn.
                    if (bodyWidth <= 0.0f) continue;
                    Material material = Aureole(active++);
                    columns.Bind(material, view);
                    SetCameraRays(material, view);
                    material.SetVector("_MGPlanetCentre", rayCentre);
                    material.SetVector("_MGRadii", new Vector4((float)host.Radius, (float)(host.Radius + host.atmosphereDepth), 0, 0));
                    material.SetVector("_MGSourceDirection", sample.Direction);
                    material.SetFloat("_MGAngularRadius", (float)sample.AngularRadius);
                    Color colour;
                    // Falls back to the raw sample colour for a source that missed this frame's
                    // smoothing pass.
                    if (!haloColours.TryGetValue(sample.Source, out colour)) colour = sample.Colour;
                    float warmth = HaloWarmth;
                    // Warmth reduces green by 18 percent and blue by 48 percent per unit. A warmth
                    // of 1 multiplies by (1, 0.82, 0.52).
                    colour = BodyCatalog.Multiply(colour, new Color(1.0f, 1.0f - 0.18f * warmth, 1.0f - 0.48f * warmth, 1.0f));
                    // The source colour is scaled by 2400 × HaloBrightness before upload.
                    material.SetColor("_MGSourceColour", colour * (2400.0f * HaloBrightness));
                    material.SetFloat("_MGHaloWidth", HaloWidth * bodyWidth);
                    material.SetFloat("_MGHaloFalloff", HaloFalloff);
                    // The uploaded ceiling is a quarter of HaloCeiling.
                    material.SetFloat("_MGHaloCeiling", HaloCeiling / 4f);
                    // Inside the atmosphere, haze is 1 − exp(−extinction × 8000 × exp(−altitude /
                    // scale height)). With the default extinction at altitude 0 this gives about
                    // 0.113, and at one scale height about 0.043. Outside the atmosphere a fixed
                    // 0.12 is used, which is reachable only when atmosphere-only mode is off.
                    float surfaceHaze = inside ? 1.0f - Mathf.Exp(-effectiveExtinction * 8000.0f * Mathf.Exp(-altitude / columnScale)) : 0.12f;
                    material.SetFloat("_MGHaloHaze", surfaceHaze);
                    material.SetFloat("_MGUseLinearDepth", 0f);
                    material.SetFloat("_MGDitherStrength", 1f);
                    // Blitting with a null source lets the shader build each pixel from the camera
                    // rays and the published depth.
                    effectCommands.Blit((Texture)null, BuiltinRenderTextureType.CameraTarget, material, 0);
                }
            }
            // Night rims draw into the same buffer after the aureoles, reusing the smoothed halo
            // colours and the ray setup.
            if (nightClouds)
                NightRims.Draw(bundle, effectCommands, columns, renderer, view, host,
                    sourceLights, haloColours, SetCameraRays);
            // Released only after every blit that reads _MGSceneDepth has been recorded.
            effectCommands.ReleaseTemporaryRT(depthCopy);
            // The status separates three cases: aureoles off, aureoles on but every body's width
            // disabled, and aureoles drawn.
            HaloStatus = !haloActive ? haloOff : active == 0 ? "aureoles OFF in body profiles"
                : "aureoles=" + active + "; automatic body colour / angular size";
            // Stamped only after a full successful pass, so a repeat call in this frame skips the
            // work.
            preparedFrame = Time.frameCount; preparedCamera = view; preparedRenderer = renderer;
        }
        catch (Exception error)
        {
            EclipseCloudAmount = 0f;
            EclipseStar = null;
            // The buffer is cleared and the failed state is entered. The next three seconds of
            // Prepare calls take the disabled path before Retry runs.
            failed = true; retryAt = Time.unscaledTime + 3.0f; Clear();
            preparedFrame = Time.frameCount; preparedCamera = view; preparedRenderer = renderer;
            // The innermost exception's message is used, which avoids wrapper text from reflection
            // or invocation layers.
            string message = error.GetBaseException().Message;
            // Immediately suspend editor commands and publish a bounded retry.
            EclipseStatus = HaloStatus = Status = "temporarily unavailable: " + message + "; automatic retry in 3 s";
            // Each distinct message is logged once. A message that repeats on every retry stays
            // out of the log.
            if (lastError != message) { lastError = message; Debug.LogWarning("[MunGlow.Glow] " + Status); }
        }
    }

    /// <summary>
    /// Returns the first body in FlightGlobals.Bodies order that orbits the given body and has a
    /// positive radius. Returns null when there is none.
    /// </summary>
    private static CelestialBody DefaultPreviewBody(CelestialBody home)
    {
        if (home == null || FlightGlobals.Bodies == null) return null;
        foreach (CelestialBody body in FlightGlobals.Bodies)
            if (body != null && body.referenceBody == home && body.Radius > 0.0) return body;
        return null;
    }

    /// <summary>
    /// Horizon test. It compares the angle between local up and the star direction with the angle
    /// of the geometric horizon.
    /// </summary>
    private static bool SunVisibleFromObserver(Vector3 observerWorld, CelestialBody body, CelestialBody star)
    {
        if (body == null || star == null) return false;
        Vector3d observer = observerWorld;
        Vector3d fromCenter = observer - body.position;
        double centerDistance = fromCenter.magnitude;
        // The radius is floored at 1 m, so a body with zero radius still produces a finite ratio.
        double planetRadius = System.Math.Max(1.0, body.Radius);
        // A camera exactly at the body centre has no local up, so the star is reported as not
        // visible.
        if (centerDistance <= 0.0) return false;

        Vector3d toSun = star.position - observer;
        double distanceToSun = toSun.magnitude;
        if (distanceToSun <= 0.0) return false;

        Vector3 centerToObserver = (Vector3)fromCenter.normalized;
        Vector3 observerToSun = (Vector3)toSun.normalized;
        float cosAngleToSun = Vector3.Dot(centerToObserver, observerToSun);
        // This is the cosine of the horizon's angle from local up. At twice the radius, R/d = 0.5
        // gives −0.866, so the horizon lies 150° from up. The clamp keeps the square root real for
        // an observer inside the radius.
        double horizonCos = -System.Math.Sqrt(System.Math.Max(0.0,
            1.0 - System.Math.Pow(System.Math.Min(1.0, planetRadius / centerDistance), 2.0)));
        double sunRadius = SolarEclipseMath.EffectiveStarRadius(star.name, star.Radius, body.name, body.Radius, distanceToSun);
        // The clamp just below 1 keeps asin defined when the observer is within the star's radius.
        float sunAngularRadius = (float)System.Math.Asin(System.Math.Min(1.0 - 1e-6, sunRadius / distanceToSun));
        // Subtracting the star's angular radius from the threshold loosens it slightly, so a star
        // whose centre has just set still counts.
        return cosAngleToSun > horizonCos - sunAngularRadius;
    }

    /// <summary>
    /// Ranks every pairing of visible star and non-star body by obscuration times stellar flux. The
    /// out weight is the winning star's flux divided by the total flux of all visible stars.
    /// </summary>
    private static SolarEclipseMath.DiscEclipse EvaluateBestEclipse(Vector3 observerWorld, AutoLighting lighting,
        out CelestialBody occluder, out CelestialBody selectedStar, out float weight)
    {
        occluder = null; selectedStar = null; weight = 0.0f;
        SolarEclipseMath.DiscEclipse best = new SolarEclipseMath.DiscEclipse();
        // With no body list, nothing is selected and the weight stays 0.
        if (FlightGlobals.Bodies == null) return best;
        Vector3d observer = observerWorld;
        double bestObscuration = 0.0;
        double totalStarFlux = 0.0;
        double selectedStarFlux = 0.0;
        // Evaluate EVERY visible stellar source against every non-star body.
        // A fixed selection order turns a later partial disc into a spurious
        // Kerbol event in multi-star systems.
        foreach (BodyCatalog.Entry entry in lighting.Catalog.Stars)
        {
            CelestialBody star = entry.Body;
            // Stars below the observer's horizon add neither occlusion candidates nor flux to the
            // total.
            if (star == null || !SunVisibleFromObserver(observerWorld, lighting.Host, star)) continue;
            Vector3d toStar = star.position - observer;
            double starDistance = toStar.magnitude;
            double starRadius = SolarEclipseMath.EffectiveStarRadius(star.name, star.Radius, lighting.Host.name, lighting.Host.Radius, starDistance);
            // An observer at or inside the effective star radius cannot see a disc eclipse of that
            // star.
            if (starDistance <= starRadius) continue;
            // Star strength follows the user's equivalent-flux setting.
            double starFlux = entry.FluxAt(starDistance, lighting.StellarFluxMode);
            // Stars with non-finite or non-positive flux are skipped and do not count toward the
            // total.
            if (!GlowPhysics.Finite(starFlux) || starFlux <= 0.0) continue;
            // The total includes stars that nothing covers. For example, with star A at flux 3
            // eclipsed and star B at flux 1 clear, the weight is 0.75.
            totalStarFlux += starFlux;
            Vector3d starDirection = toStar / starDistance;
            foreach (CelestialBody candidate in FlightGlobals.Bodies)
            {
                if (candidate == null) continue;
                BodyCatalog.Entry candidateEntry = lighting.Catalog.Get(candidate);
                if (candidate == null || candidate == star || candidate == lighting.Host) continue;
                // Uncatalogued bodies still count as occluders.
                if (candidateEntry != null && (candidateEntry.Excluded || candidateEntry.Star)) continue;
                Vector3d toBody = candidate.position - observer;
                double bodyDistance = toBody.magnitude;
                // Only a body genuinely in front of the Sun can eclipse it.
                if (bodyDistance <= candidate.Radius || bodyDistance >= starDistance) continue;
                // Separation is atan2(|cross|, dot), which stays accurate for the very small
                // angles typical of eclipses, where acos loses precision.
                Vector3d bodyDirection = toBody / bodyDistance;
                double separation = Math.Atan2(Vector3d.Cross(starDirection, bodyDirection).magnitude,
                    Vector3d.Dot(starDirection, bodyDirection));
                SolarEclipseMath.DiscEclipse discEclipse = SolarEclipseMath.Evaluate(starDistance, starRadius,
                    bodyDistance, candidate.Radius, separation);
                double weightedEclipse = discEclipse.obscuration * starFlux;
                // Because the comparison is strict, ties keep the earlier pairing. A zero
                // obscuration is never selected, since the best score starts at 0.
                if (weightedEclipse <= bestObscuration) continue;
                bestObscuration = weightedEclipse;
                best = discEclipse; occluder = candidate; selectedStar = star; selectedStarFlux = starFlux;
            }
        }
        // Capped at 1. It is zero when no visible star had usable flux.
        weight = totalStarFlux > 0.0 ? (float)System.Math.Min(1.0, selectedStarFlux / totalStarFlux) : 0f;
        return best;
    }

    /// <summary>Disc-integrated flux obscuration of the current eclipse for an
    /// observer at the given height above the host's surface, below the camera.
    /// The result is independent of the EclipseCeiling output cap.</summary>
    public double CloudFluxObscuration(double height)
    {
        // In preview mode the rendered geometry is returned for every height, because the preview
        // separation is synthetic.
        if (EclipsePreviewEnabled) return SolarEclipseMath.FluxObscuration(renderedEclipse.sunAngularRadius, renderedEclipse.moonAngularRadius, renderedEclipse.separation, SolarEclipseMath.PhotosphereLimbDarkening);
        // Needs an attached camera and the star and occluder published by the last Prepare.
        // Otherwise it reports no obscuration.
        if (host == null || camera == null || EclipseStar == null || EclipseOccluder == null) return 0.0;
        Vector3d cameraPosition = camera.transform.position;
        // The observer moves along the line from the host centre through the camera, to the host
        // radius plus the height clamped at zero. With a 600 km radius and a height of 2 000 m,
        // that point is 602 km from the centre.
        Vector3d obPos = host.position + (cameraPosition - host.position).normalized
            * (host.Radius + System.Math.Max(0.0, height));
        Vector3d toStar = EclipseStar.position - obPos;
        Vector3d toBody = EclipseOccluder.position - obPos;
        double d = toStar.magnitude, bodyD = toBody.magnitude;
        if (d <= 0.0 || bodyD <= 0.0) return 0.0;
        double starR = SolarEclipseMath.EffectiveStarRadius(EclipseStar.name, EclipseStar.Radius, host.name, host.Radius, d);
        SolarEclipseMath.DiscEclipse e = SolarEclipseMath.Evaluate(d, starR, bodyD, EclipseOccluder.Radius,
            System.Math.Atan2(Vector3d.Cross(toStar / d, toBody / bodyD).magnitude, Vector3d.Dot(toStar / d, toBody / bodyD)));
        // Without overlap, zero is returned before the limb-darkened flux integral is evaluated.
        if (e.obscuration <= 0f) return 0.0;
        return SolarEclipseMath.FluxObscuration(e.sunAngularRadius, e.moonAngularRadius, e.separation, SolarEclipseMath.PhotosphereLimbDarkening);
    }

    public double CloudObscuration(double height)
    {
        // In preview mode the rendered area coverage is returned for every height.
        if (EclipsePreviewEnabled) return EclipseRenderedCoverage;
        if (host == null || camera == null || EclipseStar == null || EclipseOccluder == null) return 0.0;
        Vector3d cameraPosition = camera.transform.position;
        Vector3d observerPosition = host.position + (cameraPosition - host.position).normalized
            * (host.Radius + System.Math.Max(0.0, height));
        Vector3d toStar = EclipseStar.position - observerPosition;
        Vector3d toBody = EclipseOccluder.position - observerPosition;
        double d = toStar.magnitude;
        double bodyD = toBody.magnitude;
        if (d <= 0.0 || bodyD <= 0.0) return 0.0;
        // Both vectors are normalised in place before the separation and the Evaluate call, the
        // same way the flux variant works.
        toStar /= d;
        toBody /= bodyD;
        double separation = Math.Atan2(Vector3d.Cross(toStar, toBody).magnitude,
            Vector3d.Dot(toStar, toBody));
        double starRadius = SolarEclipseMath.EffectiveStarRadius(
            EclipseStar.name, EclipseStar.Radius, host.name, host.Radius, d);
        // Returns area obscuration without limb darkening, unlike CloudFluxObscuration.
        return SolarEclipseMath.Evaluate(d, starRadius, bodyD, EclipseOccluder.Radius,
            separation).obscuration;
    }

    /// <summary>
    /// Grows the material list on demand until the index exists, so the list only ever grows up to
    /// the most aureoles drawn in one pass.
    /// </summary>
    private Material Aureole(int index)
    {
        while (aureoles.Count <= index)
        {
            EnsureBundle();
            Shader shader = bundle.LoadAsset<Shader>("Assets/Shaders/BodyAureole.shader");
            // The exception reaches Prepare's catch and starts the timed retry.
            if (shader == null || !shader.isSupported) throw new InvalidOperationException("Body aureole shader unsupported.");
            aureoles.Add(new Material(shader) { hideFlags = HideFlags.HideAndDontSave });
        }
        return aureoles[index];
    }

    /// <summary>
    /// Loads the bundle once from a fixed path under the game data folder. A missing file or a
    /// failed load throws instead of returning null.
    /// </summary>
    private void EnsureBundle()
    {
        if (bundle != null) return;
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/MunGlow/Assets/munglow-cinematic-windows.bundle");
        if (!File.Exists(path)) throw new FileNotFoundException("Cinematic shader bundle not installed.", path);
        bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null) throw new InvalidOperationException("Cannot load cinematic shader bundle.");
    }

    /// <summary>
    /// The bundle is ensured before the copyDepth check, so later loads from the bundle can rely on
    /// it.
    /// </summary>
    private void EnsureShader()
    {
        EnsureBundle();
        if (copyDepth != null) return;
        Shader copyShader = bundle.LoadAsset<Shader>("Assets/Shaders/CopyDepth.shader");
        if (copyShader == null || !copyShader.isSupported) throw new InvalidOperationException("Depth-copy shader unsupported.");
        copyDepth = new Material(copyShader) { hideFlags = HideFlags.HideAndDontSave };
    }

    /// <summary>
    /// Loads the composite shader once and checks revision properties declared by the shader. Too
    /// old a shader destroys the material and throws.
    /// </summary>
    private void EnsureEclipseMaterial()
    {
        if (eclipseMaterial != null) return;
        EnsureBundle();
        Shader shader = bundle.LoadAsset<Shader>("Assets/Shaders/SolarEclipseComposite.shader");
        if (shader == null || !shader.isSupported) throw new InvalidOperationException("Solar eclipse composite shader unsupported.");
        eclipseMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        // The body-specific atmosphere path needs an atmosphere revision of at least 65.
        AtmosphereShaderAvailable = eclipseMaterial.HasProperty("_MGAtmosphereRevision") && eclipseMaterial.GetFloat("_MGAtmosphereRevision") >= 65.0f;
        if (!AtmosphereShaderAvailable)
            Debug.LogWarning("[MunGlow.Realism] Legacy bundle: atmosphere colours, disc colour and TUFX adapter active; body-specific atmosphere shader pending Unity build. EVE density hook remains separate.");
        // The material needs an eclipse revision of at least 44 and a cloud-light revision of at
        // least 3. The material is destroyed before throwing, so the check repeats on the next
        // retry.
        if (!eclipseMaterial.HasProperty("_MGEclipseRevision")
            || eclipseMaterial.GetFloat("_MGEclipseRevision") < 44.0f
            || !eclipseMaterial.HasProperty("_MGCloudLightRevision")
            || eclipseMaterial.GetFloat("_MGCloudLightRevision") < 3f)
        {
            UnityEngine.Object.Destroy(eclipseMaterial); eclipseMaterial = null;
            throw new InvalidOperationException("Outdated eclipse shader bundle: rebuild revision 44 shaders with Moon/cloud optical occlusion in Unity and install with the matching plugin.");
        }
        // The limb and mask-power revisions only log warnings. The composite still runs without
        // them.
        if (!eclipseMaterial.HasProperty("_MGMunLimbCoronaRevision")
            || Math.Abs(eclipseMaterial.GetFloat("_MGMunLimbCoronaRevision") - 57.0f) > 0.0001f)
            Debug.LogWarning("[MunGlow.Corona] Mun-limb shader not installed. Replace GameData/MunGlow/Assets/munglow-cinematic-windows.bundle; updating the DLL alone is not enough.");
        else Debug.Log("[MunGlow.Corona] Aligned EVE rims and native lighting shader ready; native celestial radii retained.");
        if (!eclipseMaterial.HasProperty("_MGCoronaCloudMaskPower") || Math.Abs(eclipseMaterial.GetFloat("_MGCoronaCloudMaskPower") - 1.0f) > 0.0001f)
            Debug.LogWarning("[MunGlow.Corona] Physical-transmission bundle not installed; legacy display mask remains. Install GameData/MunGlow/Assets/munglow-cinematic-windows.bundle.");
    }

    /// <summary>
    /// Unprojects the four far-plane corners of normalised device space and turns them into
    /// world-space view directions. The shader interpolates between these four rays to get a
    /// direction for each pixel.
    /// </summary>
    private static void SetCameraRays(Material material, Camera view)
    {
        Matrix4x4 inverse = view.projectionMatrix.inverse;
        Vector3[] corners = { new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(-1, 1, 1), new Vector3(1, 1, 1) };
        string[] names = { "_MGRay00", "_MGRay10", "_MGRay01", "_MGRay11" };
        for (int index = 0; index < 4; index++)
            material.SetVector(names[index], view.cameraToWorldMatrix.MultiplyVector(inverse.MultiplyPoint(corners[index])).normalized);
        material.SetVector("_MGCameraForward", view.transform.forward);
    }

    /// <summary>
    /// Safe to call at any time. It does nothing before a buffer exists.
    /// </summary>
    public void Clear()
    {
        // Keep the retained materials alive; only stop issuing render commands.
        if (effectCommands != null) effectCommands.Clear();
    }

    /// <summary>
    /// Drops all per-host caches and sets host to null, so the next Prepare rebuilds them.
    /// Materials and the bundle are kept.
    /// </summary>
    public void Retry()
    {
        Clear(); columns.Dispose(); haloColours.Clear(); host = null;
        failed = false; retryAt = 0f; frame = columnFrame = eclipseFrame = -1;
        EclipseCloudAmount = 0.0f;
        EclipseStar = null;
        Status = "glow renderer reconnecting"; HaloStatus = "reconnecting; waiting for EVE coverage"; EclipseStatus = "eclipse reconnecting";
    }

    // New camera/save/scene boundary: invalidate the prepared frame.
    public void ResetFrame()
    {
        // Invalidates the skip-repeat stamp and empties the buffer.
        preparedFrame = -1; preparedCamera = null; preparedRenderer = null; Clear();
        // Ocean depth stays invalid until OceanDepthAvailable confirms it for the attached camera.
        if (copyDepth != null) copyDepth.SetFloat("_MGOceanDepthValid", 0f);
    }

    // Report body/terrain depth only for the camera these effects are attached to.
    public void OceanDepthAvailable(Camera view)
    {
        // Ignored for any camera other than the one the buffer is attached to.
        if (camera == view && copyDepth != null) copyDepth.SetFloat("_MGOceanDepthValid", 1f);
    }

    /// <summary>
    /// Each call returns a new material. The caller owns it and must destroy it.
    /// </summary>
    public Material CreateOceanComposite()
    {
        EnsureBundle();
        Shader shader = bundle.LoadAsset<Shader>("Assets/Shaders/OceanGlintComposite.shader");
        if (shader == null || !shader.isSupported) throw new InvalidOperationException("Ocean-glint composite shader unsupported.");
        return new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
    }

    public bool ConfigureOceanComposite(Material material, Camera view, Vector3 direction, float radius)
    {
        // Ocean highlights are lit by the current light in the reflection
        // direction; they do not gate the atmosphere, aureole or eclipse.
        if (failed || columns.Unavailable || (columns.Count > 0 && !columns.Ready)) return false;
        columns.Bind(material, view); SetCameraRays(material, view);
        // A null host uploads the zero vector as the planet centre.
        material.SetVector("_MGPlanetCentre", host == null ? Vector4.zero : (Vector4)(Vector3)(host.position - (Vector3d)view.transform.position));
        // The helper switches to forward when the direction is close to world up, so the cross
        // product never collapses. Right and up then form an orthonormal frame around the
        // direction for the glint disc.
        Vector3 helper = Mathf.Abs(direction.y) > 0.9f ? Vector3.forward : Vector3.up;
        Vector3 right = Vector3.Cross(direction, helper).normalized;
        material.SetVector("_MGSourceDirection", direction);
        material.SetFloat("_MGDiscRadius", radius);
        material.SetVector("_MGDiscRight", right);
        material.SetVector("_MGDiscUp", Vector3.Cross(direction, right).normalized);
        return true;
    }

    /// <summary>
    /// Removes the buffer from its camera before releasing it, then forgets both so Prepare
    /// attaches a fresh buffer.
    /// </summary>
    private void Detach()
    {
        if (camera != null && effectCommands != null) camera.RemoveCommandBuffer(CameraEvent.AfterImageEffects, effectCommands);
        if (effectCommands != null) effectCommands.Release();
        camera = null; effectCommands = null;
    }

    /// <summary>
    /// Clears the prepared stamp, detaches the buffer, disposes the columns and rims, and destroys
    /// every material before unloading the bundle. Unload(true) also unloads the assets loaded from
    /// it.
    /// </summary>
    public void Dispose()
    {
        preparedFrame = -1; preparedCamera = null; preparedRenderer = null;
        Detach(); columns.Dispose(); NightRims.Dispose(); foreach (Material material in aureoles) if (material != null) UnityEngine.Object.Destroy(material);
        aureoles.Clear();
        if (copyDepth != null) UnityEngine.Object.Destroy(copyDepth); copyDepth = null;
        if (eclipseMaterial != null) UnityEngine.Object.Destroy(eclipseMaterial); eclipseMaterial = null;
        if (bundle != null) bundle.Unload(true); bundle = null;
    }
}
