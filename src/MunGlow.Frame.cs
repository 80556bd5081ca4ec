/*
 * Drives the component's per-frame work and writes night and eclipse lighting into cloud
 * materials. Update resets per-frame scopes, restores materials if a previous render left them
 * modified, ticks the lighting solver and keeps one MoonSurface per visible body. Apply reads the
 * original values stored for a material in saved and either blends moonlight into its sun colour,
 * direction and phase vectors or, during a solar eclipse at the layer's height, dims and tints the
 * existing sunlight. Restore writes those stored values back and empties saved, so Apply only
 * works on materials captured after the last Restore. Smaller helpers cover eclipse visibility,
 * clamped config reads and saving or reloading cloud and body profiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public sealed partial class MunGlow : MonoBehaviour
{
    private void Apply(Material mat)
    {
        // The material must already have an entry in saved; the values stored there are the
        // originals that every branch below scales or restores.
        Saved entry = saved[mat];
        CloudLayerState layer = entry.layer;
        if (layer == null) return;
        float blend = layer.blend;

        // The eclipse path takes priority over the moonlight blend. When blend is zero or less and
        // no eclipse correction applies, the check on the next line returns without touching the
        // material.
        if (blend <= 0f || EclipseCloudCorrection(mat, layer.profile.Height))
        {
            if (!EclipseCloudCorrection(mat, layer.profile.Height)) return;

            // Solar eclipse: dim and tint the cloud sunlight instead of adding moonlight.
            double obscuration = cinematicEffects.CloudObscuration(layer.profile.Height);
            // When the policy keeps native partial-eclipse lighting, the material is given its
            // stored values back so no earlier moonlight or eclipse tint is left on it.
            if (EclipseCloudLightingPolicy.KeepNative(cinematicEffects.NativePartialCloudLighting, cinematicEffects.EclipsePreviewEnabled, obscuration, cinematicEffects.EclipseSunDiameterDeg, cinematicEffects.EclipseMoonDiameterDeg))
            {
                WriteSaved(mat, entry);
                return;
            }
            // The diameters are halved and converted to radians, so the dusk phase gets angular
            // radii.
            float duskPhase = SolarEclipseMath.VisualDuskPhase(obscuration, cinematicEffects.EclipseSunDiameterDeg * Mathf.Deg2Rad * 0.5f, cinematicEffects.EclipseMoonDiameterDeg * Mathf.Deg2Rad * 0.5f);
            // The cloud amount reaches full effect at 0.5. For example, an amount of 0.25 gives a
            // factor of 0.5, and any amount from 0.5 up gives 1.
            float eclipseWeight = duskPhase * cinematicEffects.EclipseStrength * Mathf.Clamp01(cinematicEffects.EclipseCloudAmount / 0.5f);
            BodyCatalog.Entry star = lighting.Catalog.Get(cinematicEffects.EclipseStar);
            Color starColour = star == null ? Color.white : BodyCatalog.Chroma(star.Colour);
            float warmth = Mathf.Clamp01(cinematicEffects.EclipseCloudWarmth);
            float glow = 0.33f * Mathf.Clamp01(cinematicEffects.EclipseCloudGlow) * duskPhase;
            // Warmth moves the horizon colour from blue-grey toward orange, but by at most 60
            // percent because it is scaled by 0.6.
            Color horizon = Color.Lerp(new Color(0.48f, 0.53f, 0.65f, 1f), new Color(0.9f, 0.5f, 0.32f, 1f), warmth * 0.6f);
            float bounce = Mathf.Clamp01(cinematicEffects.EclipseCloudBounce);
            // Because of the short-circuit, RealismCloudBridge.Bind is only called when realism is
            // enabled. A successful bind removes the ring light added here.
            bool realismBound = cinematicEffects.Realism.Enabled && RealismCloudBridge.Bind(mat, entry.diffuseScope, cinematicEffects.Realism.CloudSky, cinematicEffects.Realism.CloudGround, cinematicEffects.EclipseStrength);
            Color ring = MultiplyColor(starColour, horizon) * (glow + bounce * 0.6f);
            if (realismBound) ring = Color.black;
            ring *= 1f + 0.35f * Mathf.Clamp01(cinematicEffects.CloudSourceGlow) * eclipseWeight;
            float ringPeak = Mathf.Max(ring.r, Mathf.Max(ring.g, ring.b));
            // Caps the brightest channel at 0.55 and keeps the hue. For example, a ring of (1.1,
            // 0.55, 0.3) has a peak of 1.1 and is scaled by 0.5 to (0.55, 0.275, 0.15).
            if (ringPeak > 0.55f) ring *= 0.55f / ringPeak;
            float flux = Mathf.Clamp01(1f - (float)cinematicEffects.CloudFluxObscuration(layer.profile.Height));
            // The stored sunlight is reduced by the unobscured flux fraction, and the warm ring
            // light is added on top.
            Color sunColour = entry.color * flux + ring * eclipseWeight;
            // The floor fades out as the dusk phase approaches 1. The per-channel Max below means
            // the clouds never fall below it, even when flux is zero.
            float floorLevel = 0.27f * (1f - duskPhase) * cinematicEffects.EclipseStrength;
            Color floor = MultiplyColor(starColour, new Color(0.51f, 0.55f, 0.62f, 1f)) * floorLevel;
            sunColour.r = Mathf.Max(sunColour.r, floor.r);
            sunColour.g = Mathf.Max(sunColour.g, floor.g);
            sunColour.b = Mathf.Max(sunColour.b, floor.b);
            // The whole correction ramps in between 0.015 and 0.45 obscuration. For example, an
            // obscuration of 0.2325 gives a fade of 0.5, halfway between the stored colour and the
            // corrected one.
            float fade = Mathf.Clamp01(((float)obscuration - 0.015f) / 0.435f);
            sunColour = Color.Lerp(entry.color, sunColour, fade);
            mat.SetColor("_sunColor", sunColour);
            if (entry.hasSkylight)
                mat.SetFloat("skylightMultiplier", Mathf.Lerp(entry.skylight, Mathf.Min(entry.skylight, 0.26f + bounce * 0.35f), eclipseWeight));
            if (entry.hasPhase)
            {
                // Diameter × π / 360 is the sun's angular radius in radians.
                double sunRadius = cinematicEffects.EclipseSunDiameterDeg * Math.PI / 360d;
                double detail = Mathf.Clamp01(eclipseWeight * Mathf.Clamp01(cinematicEffects.CloudDetailLight)) * cinematicEffects.EclipseOccultorStyleWeight;
                Vector4 direct = entry.directPhase;
                Vector4 multiple = entry.multiplePhase;
                // Only the x and z phase components are dimmed by the dusk phase. y and w are
                // reweighted afterwards, and in the direct vector only where their partner
                // component is still positive.
                direct.x *= 1f - duskPhase;
                direct.z *= 1f - duskPhase;
                multiple.x *= 1f - duskPhase;
                multiple.z *= 1f - duskPhase;
                float edge = (float)CloudLayerMath.DiscEdgeWeight(detail, silverLiningStrength, sunRadius);
                if (direct.x > 0f) direct.y *= edge;
                if (direct.z > 0f) direct.w *= edge;
                float ambient = (float)CloudLayerMath.AmbientWeight(detail, diffuseCloudLight);
                multiple.y *= ambient;
                multiple.w *= ambient;
                mat.SetVector("directPhaseFunctionProperties", direct);
                mat.SetVector("multiplePhaseFunctionProperties", multiple);
                mat.SetVector("_Sun_WorldSunDir", entry.direction);
                mat.SetVector(eveDirectionId, entry.direction);
            }
            mat.SetFloat("useEclipses", 0f);
            // With native cloud rays, the stored godray switch and every stored keyword state are
            // written back. entry.keywords is indexed in step with Keywords, so it must be at
            // least as long.
            if (solarEclipseNativeCloudRays)
            {
                mat.SetFloat("godraysSoftwareSwitch", entry.floats[1]);
                for (int i = 0; i < Keywords.Length; i++)
                {
                    if (entry.keywords[i]) mat.EnableKeyword(Keywords[i]);
                    else mat.DisableKeyword(Keywords[i]);
                }
                return;
            }
            // Without native rays, the light volume is turned off and discrete light samples are
            // turned on, the same pair the moonlight path ends with when shadows are off.
            mat.SetFloat("godraysSoftwareSwitch", entry.floats[1]);
            mat.DisableKeyword("LIGHT_VOLUME_ON");
            mat.EnableKeyword("LIGHT_VOLUME_OFF");
            mat.DisableKeyword("DISCRETE_LIGHT_SAMPLES_OFF");
            mat.EnableKeyword("DISCRETE_LIGHT_SAMPLES_ON");
            return;
        }

        // The stored sun direction is normalized before the slerp toward the layer's source
        // direction, and the result is normalized again before it is written.
        Vector3 direction = Vector3.Slerp(((Vector3)entry.direction).normalized, layer.direction, (float)CloudLayerMath.DirectionWeight(blend)).normalized;
        mat.SetVector("_Sun_WorldSunDir", direction);
        if (entry.hasPhase) mat.SetVector(eveDirectionId, direction);
        // With no profile, the tint is white and the intensity is 1.
        Color tint = layer.profile == null ? Color.white : new Color((float)layer.profile.TintR, (float)layer.profile.TintG, (float)layer.profile.TintB, 1f);
        float intensity = layer.profile == null ? 1f : (float)layer.profile.Intensity;
        Color lunar = MultiplyColor(layer.colour, tint) * (intensity * (float)CloudLayerMath.LunarWeight(blend));
        // Rescales the lunar colour using its brightest channel and cloudPeakBrightness.
        lunar *= (float)CloudLayerMath.ExposureScale(Mathf.Max(lunar.r, lunar.g, lunar.b), cloudPeakBrightness);
        // The stored sunlight is weighted by the solar weight and the lunar colour is added, so
        // both can contribute during the transition.
        mat.SetColor("_sunColor", entry.color * (float)CloudLayerMath.SolarWeight(blend) + lunar);
        double lunarWeight = CloudLayerMath.LunarWeight(blend);
        if (entry.hasSkylight)
            mat.SetFloat("skylightMultiplier", entry.skylight * (float)CloudLayerMath.AmbientWeight(lunarWeight, nightSkylight));
        if (entry.hasPhase)
        {
            // sourceAngle stays 0 when there is no source or host, or when the cloud point lies
            // within the source's radius. That makes the halo and edge calls treat the source as a
            // point.
            double sourceAngle = 0d;
            if (layer.source != null && lighting.Host != null)
            {
                // The cloud point sits directly above the host's surface beneath the observer, at
                // the layer's target height. The source's angular radius is measured from there as
                // asin(R / d). For example, R = 200 km and d = 400 km give about 0.524 rad.
                Vector3d up = (lighting.Observer - lighting.Host.position).normalized;
                Vector3d cloudPoint = lighting.Host.position + up * (lighting.Host.Radius + entry.layer.target.Height);
                double distance = (layer.source.position - cloudPoint).magnitude;
                if (distance > layer.source.Radius) sourceAngle = Math.Asin(layer.source.Radius / distance);
            }
            HaloSettings halo = Halo(layer.source == null ? null : layer.source.name);
            // A value of 0 disables the extended-source widening while still passing the halo
            // settings through.
            double extended = extendedCloudSource ? extendedCloudStrength : 0f;
            Vector4 direct = entry.directPhase;
            Vector4 multiple = entry.multiplePhase;
            direct.x = (float)ExtendedSourceMath.Halo(direct.x, sourceAngle, extended, halo.Mode, halo.Size, lunarWeight);
            direct.z = (float)ExtendedSourceMath.Halo(direct.z, sourceAngle, extended, halo.Mode, halo.Size, lunarWeight);
            multiple.x = (float)ExtendedSourceMath.Halo(multiple.x, sourceAngle, extended, halo.Mode, halo.Size, lunarWeight);
            multiple.z = (float)ExtendedSourceMath.Halo(multiple.z, sourceAngle, extended, halo.Mode, halo.Size, lunarWeight);
            // A negative profile value means "not set" and falls back to the global setting. The
            // edge strength below follows the same rule.
            double diffuse = layer.profile != null && layer.profile.Diffuse >= 0d ? layer.profile.Diffuse : diffuseCloudLight;
            float ambient = (float)CloudLayerMath.AmbientWeight(lunarWeight, diffuse);
            multiple.y *= ambient;
            multiple.w *= ambient;
            double edgeStrength = layer.profile != null && layer.profile.EdgeStrength >= 0d ? layer.profile.EdgeStrength : silverLiningStrength;
            float edge = (float)CloudLayerMath.DiscEdgeWeight(lunarWeight, edgeStrength, sourceAngle);
            if (direct.x > 0f) direct.y *= edge;
            if (direct.z > 0f) direct.w *= edge;
            mat.SetVector("directPhaseFunctionProperties", direct);
            mat.SetVector("multiplePhaseFunctionProperties", multiple);
        }
        // The light march is only reshaped when the profile asks for steps and the stored step
        // count and finite, positive step size are usable. The new step size is derived from the
        // stored size and count, and the step count is chosen from the lunar weight.
        if (layer.profile.LightMarchSteps > 0 && entry.lightSteps > 0 && entry.lightStepSize > 0f && GlowPhysics.Finite(entry.lightStepSize) && phaseAdapterAvailable)
        {
            int steps = CloudLayerMath.DetailMarchSteps(entry.lightSteps, layer.profile.LightMarchSteps, lunarWeight);
            mat.SetInt("lightMarchSteps", steps);
            mat.SetFloat("stepSizeLight", (float)CloudLayerMath.DetailStepSize(entry.lightStepSize, entry.lightSteps, steps));
        }
        // Lunar shadows need a supported source, a profile that allows shadows, and an almost
        // complete blend of at least 0.99, so they stay off during the fade.
        bool lunarShadows = lunarVolumeBound && lunarVolume != null && lunarVolume.Supports(layer.source) && layer.blend >= 0.99f && layer.profile.Shadows;
        if (lunarShadows)
        {
            mat.EnableKeyword("LIGHT_VOLUME_ON");
            mat.DisableKeyword("LIGHT_VOLUME_OFF");
        }
        else
        {
            mat.DisableKeyword("LIGHT_VOLUME_ON");
            mat.EnableKeyword("LIGHT_VOLUME_OFF");
        }
        mat.DisableKeyword("DISCRETE_LIGHT_SAMPLES_OFF");
        mat.EnableKeyword("DISCRETE_LIGHT_SAMPLES_ON");
        mat.SetFloat("useEclipses", 0f);
        // Moonlight always sets the godray switch to 2 and eclipses to 0, whatever was stored.
        mat.SetFloat("godraysSoftwareSwitch", 2f);
    }

    /// <summary>
    /// Splits the colour into its hue, normalized to a peak of 1, and its peak level. Compensation
    /// then lerps the level toward 1. For example, (0.2, 0.1, 0.05) with compensation 0.5 has peak
    /// 0.2 and a level of 0.6, giving (0.6, 0.3, 0.15). The 0.0001 floor avoids division by zero
    /// for black.
    /// </summary>
    private static Color ExposureCompensatedTint(Color physical, float compensation)
    {
        float peak = Mathf.Max(0.0001f, physical.r, physical.g, physical.b);
        Color chroma = new Color(physical.r / peak, physical.g / peak, physical.b / peak, 1f);
        float level = Mathf.Lerp(peak, 1f, Mathf.Clamp01(compensation));
        return new Color(chroma.r * level, chroma.g * level, chroma.b * level, 1f);
    }

    /// <summary>
    /// True only when the eclipse is enabled with positive strength, glow and cloud amount, a star
    /// and a host exist, and both the rendered coverage and the obscuration at this height are
    /// above 0.001.
    /// </summary>
    private bool EclipseCloudCorrection(Material mat, double height)
    {
        if (!cinematicEffects.EclipseEnabled || cinematicEffects.EclipseStrength <= 0f || cinematicEffects.EclipseCloudGlow <= 0f || cinematicEffects.EclipseCloudAmount <= 0f || cinematicEffects.EclipseStar == null || lighting.Host == null)
            return false;
        return cinematicEffects.EclipseRenderedCoverage > 0.001f && cinematicEffects.CloudObscuration(height) > 0.001;
    }

    /// <summary>
    /// Multiplies channel by channel. Alpha is always 1, whatever the inputs.
    /// </summary>
    private static Color MultiplyColor(Color a, Color b)
    {
        return new Color(a.r * b.r, a.g * b.g, a.b * b.b, 1f);
    }

    /// <summary>
    /// A non-empty name is looked up by name and never falls back to the sun. Only an empty or null
    /// name uses the planetarium's sun.
    /// </summary>
    public static CelestialBody ResolveStar(string name)
    {
        if (!string.IsNullOrEmpty(name)) return FlightGlobals.GetBodyByName(name);
        if (Planetarium.fetch != null) return Planetarium.fetch.Sun;
        return null;
    }

    /// <summary>
    /// Takes the minimum over every other body, so the result reflects the single worst occluder.
    /// Overlaps from several bodies are not combined.
    /// </summary>
    public static double SunVisibility(CelestialBody moon, CelestialBody sun)
    {
        double visibility = 1d;
        foreach (CelestialBody body in FlightGlobals.Bodies)
        {
            if (body != moon && body != sun)
                visibility = Math.Min(visibility, SunVisibilityByBody(moon, sun, body));
        }
        return visibility;
    }

    public static double SunVisibilityByBody(CelestialBody moon, CelestialBody sun, CelestialBody body)
    {
        // Returns 1 (unobscured) for missing bodies, for a body that is the moon or the sun, when
        // the moon is inside the body, when the body is not closer than the sun, and when the body
        // lies behind the moon relative to the sun.
        if (moon == null || sun == null || body == null || body == moon || body == sun) return 1d;
        Vector3d toSun = sun.position - moon.position;
        double sunDistance = toSun.magnitude;
        if (sunDistance <= 0d) return 1d;
        Vector3d toBody = body.position - moon.position;
        double bodyDistance = toBody.magnitude;
        if (bodyDistance <= body.Radius || bodyDistance >= sunDistance || Vector3d.Dot(toBody, toSun) <= 0d) return 1d;
        // The Asin and Acos inputs are clamped to their valid ranges so rounding cannot produce
        // NaN. The overlap of the two angular discs is then subtracted from 1.
        double sunAngle = Math.Asin(Clamp(sun.Radius / sunDistance, 0d, 1d));
        double bodyAngle = Math.Asin(Clamp(body.Radius / bodyDistance, 0d, 1d));
        double separation = Math.Acos(Clamp(Vector3d.Dot(toBody / bodyDistance, toSun / sunDistance), -1d, 1d));
        return 1d - MoonMath.Overlap(sunAngle, bodyAngle, separation);
    }

    /// <summary>
    /// Returns degrees above the plane normal to up. Only direction is normalized here, so up must
    /// already be unit length.
    /// </summary>
    private static double Elevation(Vector3d up, Vector3d direction)
    {
        return Math.Asin(Clamp(Vector3d.Dot(up, direction.normalized), -1d, 1d)) * 180d / Math.PI;
    }

    /// <summary>
    /// Computed as Max(a, Min(b, x)), so with a greater than b the result is a.
    /// </summary>
    private static double Clamp(double x, double a, double b)
    {
        return Math.Max(a, Math.Min(b, x));
    }

    /// <summary>
    /// Smoothstep of x between a and b. For example, a = 0, b = 10 and x = 2.5 give t = 0.25 and a
    /// result of 0.15625.
    /// </summary>
    private static double Smooth(double a, double b, double x)
    {
        double t = Clamp((x - a) / (b - a), 0d, 1d);
        return t * t * (3d - 2d * t);
    }

    /// <summary>
    /// A missing, unparsable, NaN or infinite value returns the fallback unclamped. Any other value
    /// is parsed with the invariant culture and clamped to [min, max].
    /// </summary>
    private static float Read(ConfigNode c, string key, float fallback, float min, float max)
    {
        float value;
        if (!float.TryParse(c.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.IsNaN(value) || float.IsInfinity(value))
            return fallback;
        return Mathf.Clamp(value, min, max);
    }

    /// <summary>
    /// The flags are cleared first, so this also ends a render that did not finish.
    /// </summary>
    private void Restore()
    {
        rendering = false;
        lunarVolumeBound = false;
        if (lunarVolume != null) lunarVolume.Restore();
        foreach (KeyValuePair<Material, Saved> item in saved)
        {
            // Each material is restored inside its own try, so one failure does not stop the
            // others. Destroyed materials compare equal to null and are skipped.
            try
            {
                Material mat = item.Key;
                if (mat == null) continue;
                WriteSaved(mat, item.Value);
            }
            catch (Exception e)
            {
                RestoreError(e);
            }
        }
        // Clearing saved means later Apply calls need fresh entries for their materials.
        saved.Clear();
        ownerCamera = null;
        ownerRenderer = null;
    }

    /// <summary>
    /// Marks the component broken and opens the panel with a status message. Only the first
    /// restoration error is logged, to avoid flooding the log.
    /// </summary>
    private void RestoreError(Exception e)
    {
        broken = true;
        panel = true;
        SyncToolbarState();
        status = "State restoration failed. Restart the flight scene; see KSP.log.";
        if (!restoredWithError)
            Debug.LogError("[MunGlow] Restoration error: " + e);
        restoredWithError = true;
    }

    private void LateUpdate()
    {
        // Stars and meteors each run in their own try and are timed separately, so a failure in
        // one does not stop the other.
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            stars.Tick(FlightCamera.fetch == null ? null : FlightCamera.fetch.mainCamera);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[MunGlow.Stars] " + e.Message);
            stars.Enabled = false;
        }
        long afterStars = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            meteors.Tick(FlightCamera.fetch == null ? null : FlightCamera.fetch.mainCamera, cinematicEffects.Columns);
        }
        catch (Exception e)
        {
            meteors.Clear();
            meteors.StopTest();
            meteors.Status = "meteors stopped after error: " + e.GetBaseException().Message;
            Debug.LogWarning("[MunGlow.Meteors] " + e);
        }
        long afterMeteors = System.Diagnostics.Stopwatch.GetTimestamp();
        // Converts Stopwatch ticks to milliseconds. For example, a frequency of 10,000,000 gives
        // 0.0001 ms per tick.
        double msPerTick = 1000d / System.Diagnostics.Stopwatch.Frequency;
        double starsMs = (afterStars - start) * msPerTick;
        double meteorsMs = (afterMeteors - afterStars) * msPerTick;
        // Exponential moving averages with weight 0.05, so each new frame moves the average 5
        // percent of the way toward its sample.
        skyMs += (starsMs - skyMs) * 0.05;
        meteorMs += (meteorsMs - meteorMs) * 0.05;
        // Logs a spike when either part takes at least 12 ms, at most once per second of unscaled
        // time.
        if ((starsMs >= 12d || meteorsMs >= 12d) && Time.unscaledTime - lastLateUpdateSpikeLog >= 1f)
        {
            lastLateUpdateSpikeLog = Time.unscaledTime;
            Debug.LogWarning("[MunGlow.Performance] LateUpdate spike: stars=" + starsMs.ToString("F2", CultureInfo.InvariantCulture) + " ms; meteors=" + meteorsMs.ToString("F2", CultureInfo.InvariantCulture) + " ms; starStatus=" + stars.Status + "; meteorStatus=" + meteors.Status + "; cloudColumns=" + (cinematicEffects.Columns == null ? "none" : cinematicEffects.Columns.Status));
        }
    }

    private void Update()
    {
        receiverLights.ResetCameraScopes();
        postProcessing.ResetCameraScopes();
        cinematicEffects.ResetFrame();
        oceanGlints.EndFrame();
        // If rendering is still set or materials are still suspended, the previous frame left them
        // modified. They are restored here, and the recovery is counted.
        if (rendering || suspended.Count > 0)
        {
            Restore();
            suspended.Clear();
            recoveryCount++;
        }
        lighting.AtmosphereTint = atmosphereTint;
        lighting.TintStrength = tintStrength;
        lighting.SurfaceTintStrength = redMoonEnabled ? redMoonStrength : 0f;
        lighting.CloudAltitude = cloudAltitude;
        // Cached layer states are dropped while the master switch or cloud lighting is off, so
        // they are rebuilt when lighting resumes.
        if (!on || !cloudLightingEnabled) layerStates.Clear();

        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        if (alt && Input.GetKeyDown(KeyCode.K)) surfaceEnabled = !surfaceEnabled;
        if (alt && Input.GetKeyDown(KeyCode.J)) atmosphereTint = !atmosphereTint;
        if (alt && Input.GetKeyDown(KeyCode.N))
        {
            if (panel) RequestSettingsClose();
            else panel = true;
            SyncToolbarState();
        }
        if (alt && Input.GetKeyDown(KeyCode.M))
        {
            on = !on;
            Restore();
        }
        // Once the solver has failed, everything after the hotkeys is skipped for the rest of the
        // session.
        if (solverBroken) return;

        try
        {
            lighting.Tick();
        }
        catch (Exception e)
        {
            solverBroken = true;
            foreach (MoonSurface moonSurface in surfaces.Values) moonSurface.Active = false;
            Fail(e);
            return;
        }
        receiverLights.Transition = transitionSeconds;
        cinematicEffects.Transition = transitionSeconds;
        oceanGlints.Tick(lighting, on && !solverBroken && !broken && HighLogic.LoadedSceneIsFlight);
        try
        {
            receiverLights.Tick(lighting, on && !solverBroken && !broken);
        }
        catch (Exception e)
        {
            receiverLights.Enabled = false;
            receiverLights.Dispose();
            Debug.LogWarning("[MunGlow.Receivers] Disabled: " + e);
        }
        postProcessing.Transition = transitionSeconds;
        postProcessing.Prepare(FlightCamera.fetch == null ? null : FlightCamera.fetch.mainCamera, on && !broken && lighting.Host != null && !MapView.MapIsEnabled ? (float)lighting.SurfaceNight : 0f);

        // When the host body changes, every surface and all cached cloud state belong to the old
        // host and are discarded.
        if (surfaceHost != lighting.Host)
        {
            foreach (MoonSurface moonSurface in surfaces.Values)
            {
                moonSurface.Active = false;
                Destroy(moonSurface);
            }
            surfaces.Clear();
            surface = null;
            surfaceHost = lighting.Host;
            layerStates.Clear();
            layerWarnings.Clear();
            cloudBody = null;
            cloudLevel = 0f;
            cloudBlend = 0f;
            smoothedCloudColour = Color.black;
        }

        // Surfaces for bodies that are no longer visible are collected first and removed after the
        // loop, because a dictionary cannot be changed while it is being enumerated.
        List<CelestialBody> hidden = new List<CelestialBody>();
        foreach (KeyValuePair<CelestialBody, MoonSurface> item in surfaces)
        {
            bool visible = false;
            foreach (AutoLighting.Reflection reflection in lighting.VisibleBodies)
            {
                if (reflection.Body.Body == item.Key)
                {
                    visible = true;
                    break;
                }
            }
            if (!visible)
            {
                item.Value.Active = false;
                Destroy(item.Value);
                hidden.Add(item.Key);
            }
        }
        foreach (CelestialBody body in hidden) surfaces.Remove(body);

        // surface ends up as the first visible body's surface, or null when none is visible.
        surface = null;
        foreach (AutoLighting.Reflection reflection in lighting.VisibleBodies)
        {
            MoonSurface moonSurface;
            if (!surfaces.TryGetValue(reflection.Body.Body, out moonSurface))
            {
                moonSurface = gameObject.AddComponent<MoonSurface>();
                moonSurface.Configure(surfaceResolution);
                surfaces.Add(reflection.Body.Body, moonSurface);
            }
            moonSurface.Host = lighting.Host.name;
            moonSurface.Moon = reflection.Body.Body.name;
            moonSurface.Frame = reflection;
            moonSurface.Lighting = lighting;
            moonSurface.Active = on && surfaceEnabled;
            moonSurface.Brightness = surfaceBrightness * SurfaceMultiplier(reflection.Body);
            moonSurface.HighlightProtection = discHighlightProtection;
            moonSurface.HighlightKnee = discHighlightKnee;
            moonSurface.HighlightCeiling = discHighlightCeiling;
            moonSurface.RedMoonEnabled = redMoonEnabled;
            moonSurface.RedMoonStrength = redMoonStrength;
            moonSurface.ExposureCompensation = redMoonExposureCompensation;
            if (surface == null) surface = moonSurface;
        }

        // The snapshot is written every 10 seconds and the capability logs every 5 seconds, both
        // measured in unscaled time.
        if (writeDiagnosticSnapshot && Time.unscaledTime >= lastSnapshot + 10f)
        {
            lastSnapshot = Time.unscaledTime;
            WriteDiagnosticSnapshot();
        }
        if (diagnosticLogging && Time.unscaledTime >= lastDiagnostic + 5f)
        {
            lastDiagnostic = Time.unscaledTime;
            Debug.Log("[MunGlow.Capabilities] receivers=" + receiverLights.Status + "; cloudDirectionalSources=1; lunarVolume=" + (lunarVolume == null ? "unavailable" : lunarVolume.Status) + "; post=" + postProcessing.Status + "; exposure=" + exposureAdapter.Status + "; glowStatus=" + cinematicEffects.HaloStatus + "; oceanGlintStatus=" + oceanGlints.Status);
            Debug.Log("[MunGlow.Auto] " + lighting.Status + "; actual=" + peakCloudLuminance.ToString("G5", CultureInfo.InvariantCulture) + "; appliedLayers=" + appliedLayerCount.ToString() + "; cloudStatus=" + status + "; master=" + on.ToString() + "; clouds=" + cloudLightingEnabled.ToString() + "; extended=" + (extendedCloudSource && phaseAdapterAvailable).ToString() + "; solar refresh=" + refreshCount.ToString() + "; recovery=" + recoveryCount.ToString());
            foreach (KeyValuePair<string, string> item in layerDiagnostics)
                Debug.Log("[MunGlow.LayerState] " + hostName + "/" + item.Key + "; " + item.Value);
            foreach (AutoLighting.Reflection reflection in lighting.VisibleBodies)
            {
                Debug.Log("[MunGlow.Geometry] body=" + reflection.Body.Body.name + "; diameterDeg=" + reflection.AngularDiameter.ToString("G6", CultureInfo.InvariantCulture) + "; distanceM=" + reflection.ObserverDistance.ToString("G9", CultureInfo.InvariantCulture) + "; radiusM=" + reflection.Body.Body.Radius.ToString("G9", CultureInfo.InvariantCulture) + "; reflectedFlux=" + reflection.CloudScore.ToString("G6", CultureInfo.InvariantCulture) + "; visible=" + reflection.Visible.ToString("F3", CultureInfo.InvariantCulture));
            }
        }
    }

    private void OnGUI()
    {
        DrawSettingsUi(Screen.width, Screen.height);
    }

    /// <summary>
    /// Lists each distinct non-empty body name, sorted ignoring case. The duplicate check is
    /// case-sensitive, so names that differ only in case are both kept.
    /// </summary>
    private List<string> CloudBodyNames()
    {
        List<string> names = new List<string>();
        foreach (CloudProfiles.Profile profile in cloudProfiles.All)
        {
            if (!string.IsNullOrEmpty(profile.Body) && !names.Contains(profile.Body))
                names.Add(profile.Body);
        }
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>
    /// Matches the body exactly, with ordinal comparison, and sorts the layers by name ignoring
    /// case.
    /// </summary>
    private List<CloudProfiles.Profile> CloudLayersFor(string body)
    {
        List<CloudProfiles.Profile> layers = new List<CloudProfiles.Profile>();
        foreach (CloudProfiles.Profile profile in cloudProfiles.All)
        {
            if (string.Equals(profile.Body, body, StringComparison.Ordinal))
                layers.Add(profile);
        }
        layers.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        return layers;
    }

    /// <summary>
    /// The base profiles are loaded first and the saved overrides applied after them. Clearing the
    /// cached layer states and warnings makes them be rebuilt from the new values.
    /// </summary>
    private void ReloadCloudLayerProfiles()
    {
        cloudProfiles.Load(userConfig);
        cloudProfiles.ApplyOverrides(CloudLayerProfileStore.LoadAll(), true);
        layerStates.Clear();
        layerWarnings.Clear();
    }

    private ConfigNode CreateCloudProfile(CloudProfiles.Profile profile)
    {
        ConfigNode existing = CloudLayerProfileStore.Find(profile.Body, profile.Name);
        // Starting from a copy of any stored node keeps its other keys, while the fields below
        // overwrite theirs. Intensity uses G17 so the value round-trips, and the tint is written
        // with four decimals and alpha 1.
        ConfigNode node = existing == null ? new ConfigNode("MUN_GLOW_CLOUD_LAYER_PROFILE") : existing.CreateCopy();
        Put(node, "body", profile.Body);
        Put(node, "name", profile.Name);
        Put(node, "enabled", profile.Enabled.ToString());
        Put(node, "reflectedIntensity", profile.Intensity.ToString("G17", CultureInfo.InvariantCulture));
        Put(node, "reflectedTint", profile.TintR.ToString("F4", CultureInfo.InvariantCulture) + "," + profile.TintG.ToString("F4", CultureInfo.InvariantCulture) + "," + profile.TintB.ToString("F4", CultureInfo.InvariantCulture) + ",1");
        return node;
    }

    private void SaveSelectedCloudProfile(CloudProfiles.Profile profile)
    {
        if (profile == null) return;
        try
        {
            string path = CloudLayerProfileStore.Save(CreateCloudProfile(profile));
            // After saving, the profiles are reloaded and the selection is set back to the saved
            // layer.
            cloudProfileMessage = L("Saved: ", "Сохранено: ") + "GameData/MunGlow/CloudProfiles/" + Path.GetFileName(path);
            ReloadCloudLayerProfiles();
            selectedCloudBody = profile.Body;
            selectedCloudLayer = profile.Name;
            Debug.Log("[MunGlow.CloudProfile] Saved layer profile: " + path);
        }
        catch (Exception e)
        {
            cloudProfileMessage = L("Cloud profile save failed; see KSP.log", "Ошибка сохранения профиля облаков. См. KSP.log");
            Debug.LogError("[MunGlow.CloudProfile] Save failed: " + e);
        }
    }

    /// <summary>
    /// Returns true even when there was no saved profile to delete. Only an exception gives false.
    /// </summary>
    private bool DeleteSelectedCloudProfile(string body, string layer)
    {
        try
        {
            bool deleted = CloudLayerProfileStore.Delete(body, layer);
            ReloadCloudLayerProfiles();
            selectedCloudBody = body;
            selectedCloudLayer = layer;
            cloudProfileMessage = deleted ? L("Deleted layer profile; pack/automatic values restored.", "Профиль слоя удален. Восстановлены pack/авто значения.") : L("No saved layer profile.", "Сохраненного профиля слоя нет.");
            return true;
        }
        catch (Exception e)
        {
            cloudProfileMessage = L("Cloud profile delete failed; see KSP.log", "Ошибка удаления профиля облаков. См. KSP.log");
            Debug.LogError("[MunGlow.CloudProfile] Delete failed: " + e);
            return false;
        }
    }

    /// <summary>
    /// Later sources overwrite earlier ones with the same name: game database profiles first, then
    /// the user config's BODY, CLOUD_HALO and SURFACE_BODY nodes, and finally the stored body
    /// profiles. Surface multipliers default to 1 and are clamped to 0–3.
    /// </summary>
    private void ReloadBodyUiOverrides()
    {
        haloOverrides.Clear();
        surfaceOverrides.Clear();
        savedBodyProfiles.Clear();
        foreach (ConfigNode node in BodyProfileStore.LoadGameDatabaseProfiles(userConfig))
            ApplyBodyUiProfile(node, false);
        if (userConfig != null)
        {
            foreach (ConfigNode node in userConfig.GetNodes("BODY"))
                ApplyBodyUiProfile(node, false);
            foreach (ConfigNode node in userConfig.GetNodes("CLOUD_HALO"))
            {
                string name = node.GetValue("name");
                if (!string.IsNullOrEmpty(name)) haloOverrides[name] = ReadHalo(node);
            }
            foreach (ConfigNode node in userConfig.GetNodes("SURFACE_BODY"))
            {
                string name = node.GetValue("name");
                if (!string.IsNullOrEmpty(name)) surfaceOverrides[name] = Read(node, "multiplier", 1f, 0f, 3f);
            }
        }
        foreach (ConfigNode node in BodyProfileStore.LoadAll())
            ApplyBodyUiProfile(node, true);
    }
}
