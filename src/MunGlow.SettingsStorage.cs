/*
 * Loads, saves and deletes the mod's settings and per-body profiles, each stored as a KSP
 * ConfigNode. Body profiles flow in two directions. ApplyBodyUiProfile reads a node into the
 * surfaceOverrides and haloOverrides dictionaries. CreateBodyProfile does the reverse, turning a
 * catalog entry plus those overrides into a node that BodyProfileStore saves. After each save,
 * delete or reset, the catalog and the UI overrides are reloaded so they match the stored files
 * again. SaveSettings writes the whole global state into one fresh MUN_GLOW node and carries over
 * keys it does not know from the previously loaded userConfig. ReapplySettingsDrafts pushes
 * unsaved body and cloud edits back onto the live catalog and cloud layers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public sealed partial class MunGlow : MonoBehaviour {
    /// <summary>
    /// Merges one body's profile node into the in-memory overrides. When savedProfile is true, the
    /// body is recorded as having a saved profile before any keys are checked, so a node holding
    /// only a name still counts as saved. A null node, or one without a name, changes nothing.
    /// </summary>
    void ApplyBodyUiProfile(ConfigNode n, bool savedProfile) {
        if (n == null) return;
        string body = n.GetValue("name");
        if (string.IsNullOrEmpty(body)) return;
        if (savedProfile) savedBodyProfiles.Add(body);

        // The surface override is set only when its key is present, so a profile without it leaves
        // any existing override for that body in place. The range passed to Read is 0 to 3.
        if (n.HasValue("surfaceBrightnessMultiplier")) {
            surfaceOverrides[body] = Read(n, "surfaceBrightnessMultiplier",
                1f, 0f, 3f);
        }
        // The halo override is rebuilt only if at least one halo-related key exists. Otherwise
        // haloOverrides keeps whatever entry it already had for this body.
        bool hasHalo = n.HasValue("haloMode") || n.HasValue("haloSize") ||
            n.HasValue("reflectedLightMultiplier") || n.HasValue("reflectedCloudLight");
        if (hasHalo) {
            // Editing starts from the body's current halo settings, so each key missing from the
            // node keeps its current value through the Read defaults below.
            HaloSettings h = CopyHalo(Halo(body));
            string mode = n.GetValue("haloMode");
            // Mode matching ignores case and stores the canonical spelling, so "soft" becomes
            // "Soft". A missing or unrecognised mode leaves h.Mode as it was.
            if (string.Equals(mode, "Original", StringComparison.OrdinalIgnoreCase)) h.Mode = "Original";
            else if (string.Equals(mode, "Soft", StringComparison.OrdinalIgnoreCase)) h.Mode = "Soft";
            else if (string.Equals(mode, "Off", StringComparison.OrdinalIgnoreCase)) h.Mode = "Off";
            h.Size = Read(n, "haloSize", h.Size, 0.25f, 4f);
            // reflectedLightMultiplier takes precedence. reflectedCloudLight is read only when the
            // newer key is absent. CreateBodyProfile writes both keys with the same value, so
            // either one gives the same result.
            if (n.HasValue("reflectedLightMultiplier")) {
                h.Intensity = Read(n, "reflectedLightMultiplier",
                    h.Intensity, 0f, 3f);
            } else {
                h.Intensity = Read(n, "reflectedCloudLight",
                    h.Intensity, 0f, 3f);
            }
            haloOverrides[body] = h;
        }
    }


    /// <summary>
    /// Builds the node that gets written to disk for the selected body. It starts from a copy of
    /// the body's stored profile when there is one, so keys this method never writes are carried
    /// into the new node. It copies rather than reuses the stored node, so the stored one is not
    /// edited directly.
    /// </summary>
    ConfigNode CreateBodyProfile(BodyCatalog.Entry selected) {
        string name = selected.Body.name;
        ConfigNode existing = BodyProfileStore.Find(name);
        ConfigNode c = existing != null ? existing.CreateCopy() : new ConfigNode("MUN_GLOW_BODY_PROFILE");
        Put(c, "name", name);
        // "G17" gives enough digits for a double to parse back to the same value, and the
        // invariant culture keeps a decimal point in every UI locale.
        Put(c, "albedo", selected.Albedo.ToString("G17", CultureInfo.InvariantCulture));
        Put(c, "albedoKind", "Geometric");
        Put(c, "colour", ColourText(selected.Colour));
        Put(c, "surfaceModel", selected.LunarSurface ? "Lunar" : "Lambert");
        // Uses the effective multiplier: the user override if one exists, otherwise the catalog
        // value.
        Put(c, "surfaceBrightnessMultiplier",
            SurfaceMultiplier(selected).ToString(CultureInfo.InvariantCulture));
        HaloSettings h = Halo(name);
        Put(c, "haloMode", h.Mode);
        Put(c, "haloSize", h.Size.ToString(CultureInfo.InvariantCulture));
        Put(c, "reflectedLightMultiplier",
            h.Intensity.ToString(CultureInfo.InvariantCulture));
        // The intensity is written under both keys so that a reader looking for either one finds
        // it. ApplyBodyUiProfile prefers reflectedLightMultiplier.
        Put(c, "reflectedCloudLight", h.Intensity.ToString(CultureInfo.InvariantCulture));
        // A negative cloud height is not written. A height of zero is written.
        if (selected.CloudHeight >= 0)
            Put(c, "cloudReferenceAltitude",
                selected.CloudHeight.ToString("G17", CultureInfo.InvariantCulture));
        // The scale height is written only when it is positive, and the atmosphere values only for
        // bodies flagged as having an atmosphere.
        if (selected.ScaleHeight > 0)
            Put(c, "scaleHeight", selected.ScaleHeight.ToString("G17", CultureInfo.InvariantCulture));
        if (selected.HasAtmosphere) {
            Put(c, "extinctionRGB", ColourText(selected.Extinction));
            Put(c, "atmosphereOpticalScale",
                selected.AtmosphereOpticalScale.ToString("G17", CultureInfo.InvariantCulture));
        }
        return c;
    }

    /// <summary>
    /// Saves the selected body's profile, then reloads the lighting catalog and the UI overrides so
    /// that both reflect the new file. Any exception is caught, and the user sees a short status
    /// message while the details go to the log.
    /// </summary>
    void SaveSelectedBodyProfile(BodyCatalog.Entry selected) {
        if (selected == null || selected.Body == null) return;
        try {
            string body = selected.Body.name;
            string path = BodyProfileStore.Save(CreateBodyProfile(selected));
            // This point is reached only after Save has returned, so a failed write never marks
            // the body as saved.
            savedBodyProfiles.Add(body);
            // The status text shows only the file name from the returned path, placed after a
            // fixed folder prefix.
            profileMessage = L("Saved: ", "Сохранено: ") +
                "GameData/MunGlow/BodyProfiles/" + Path.GetFileName(path);
            lighting.ReloadCatalog();
            ReloadBodyUiOverrides();
            Debug.Log("[MunGlow.Profile] Saved body profile: " + path);
        } catch (Exception e) {
            profileMessage = L("Profile save failed; see KSP.log", "Ошибка сохранения профиля. См. KSP.log");
            Debug.LogError("[MunGlow.Profile] Save failed: " + e);
        }
    }

    /// <summary>
    /// Returns true whenever no exception occurs, including when there was no file to delete. The
    /// deleted flag only decides which message is shown.
    /// </summary>
    bool DeleteSelectedBodyProfile(string name) {
        try {
            bool deleted = BodyProfileStore.Delete(name);
            // Both reloads run even when nothing was deleted, so the live values always match what
            // is on disk.
            ReloadBodyUiOverrides(); lighting.ReloadCatalog();
            profileMessage = deleted
                ? L("Deleted ", "Удален ") + name + L(".cfg; automatic/pack defaults restored.", ".cfg. Восстановлены авто/pack значения.")
                : L("No saved profile for ", "Нет сохраненного профиля для ") + name;
            return true;
        } catch (Exception e) {
            profileMessage = L("Profile delete failed; see KSP.log", "Ошибка удаления профиля. См. KSP.log");
            Debug.LogError("[MunGlow.Profile] Delete failed: " + e);
            return false;
        }
    }

    /// <summary>
    /// Throws away this body's unsaved halo and surface overrides, then rebuilds from the stored
    /// profiles and the catalog. Nothing is written to disk, which is what the status text tells
    /// the user.
    /// </summary>
    void ReloadSelectedBodyDefaults(string name) {
        haloOverrides.Remove(name); surfaceOverrides.Remove(name);
        ReloadBodyUiOverrides(); lighting.ReloadCatalog();
        profileMessage = L("Reloaded automatic/pack defaults for ", "Загружены авто/pack значения для ") + name + L(" (not saved).", " (не сохранено).");
    }

    /// <summary>
    /// Returns the user override when one exists, otherwise the catalog's own multiplier cast to
    /// float. For example, an override of 1.5 returns 1.5, and with no override a catalog value of
    /// 0.8 returns 0.8f.
    /// </summary>
    float SurfaceMultiplier(BodyCatalog.Entry body) {
        float value;
        return surfaceOverrides.TryGetValue(body.Body.name, out value)
            ? value : (float)body.SurfaceBrightnessMultiplier;
    }

    /// <summary>
    /// Rebuilds the settings file from scratch instead of editing the loaded node. Every known
    /// setting is written from its live value. A few entries are carried over unchanged from
    /// userConfig, the node loaded or saved last time. Returns false on any failure after logging
    /// it.
    /// </summary>
    bool SaveSettings() {
        try {
            // The saved root wraps a single MUN_GLOW child. Only that child, c, becomes userConfig
            // at the end.
            ConfigNode root = new ConfigNode(); ConfigNode c = root.AddNode("MUN_GLOW");
            c.AddValue("schemaVersion", "0.6");
            c.AddValue("enabled", on);
            c.AddValue("uiLanguage", russianUi ? "RU" : "EN");
            // Each float goes through the invariant culture. Formatting with the current culture
            // could produce "0,5" on a Russian system, and that would not read back as 0.5.
            c.AddValue("meteorBrightness", meteors.Brightness.ToString(CultureInfo.InvariantCulture));
            c.AddValue("meteorsNatural", meteors.Natural);
            c.AddValue("meteorCloudGlow", meteors.CloudGlow);
            c.AddValue("brightStars", stars.Enabled);
            c.AddValue("munglowSky", stars.ReplaceSky);
            c.AddValue("starTwinkleStrength", stars.Strength.ToString(CultureInfo.InvariantCulture));
            c.AddValue("starExtinction", stars.Extinction.ToString(CultureInfo.InvariantCulture));
            c.AddValue("starGlow", stars.Glow.ToString(CultureInfo.InvariantCulture));
            c.AddValue("skyAirglow", stars.Airglow.ToString(CultureInfo.InvariantCulture));
            c.AddValue("skyBrightness", stars.SkyBrightness.ToString(CultureInfo.InvariantCulture));
            c.AddValue("skyColour", stars.SkyColour.ToString(CultureInfo.InvariantCulture));
            c.AddValue("skyMatchSkybox", stars.MatchSkybox);
            c.AddValue("extendedCloudSource", extendedCloudSource);
            c.AddValue("extendedCloudStrength", extendedCloudStrength.ToString(CultureInfo.InvariantCulture));
            c.AddValue("autoBodies", lighting.Enabled);
            // This setting has no live field here, so it is read back from the previous config,
            // with true as the default when the key is absent.
            c.AddValue("stockColourPresets", BodyCatalog.Bool(userConfig, "stockColourPresets", true));
            c.AddValue("useFlightCamera", lighting.UseFlightCamera);
            // fluxReferenceDistance is only passed through. It is written only if the old config
            // had it, and the string is copied unchanged.
            if (userConfig != null && userConfig.HasValue("fluxReferenceDistance"))
                c.AddValue("fluxReferenceDistance", userConfig.GetValue("fluxReferenceDistance"));
            c.AddValue("sampleSurfaceColour", lighting.SampleSurfaceColour);
            c.AddValue("stellarFluxMode", lighting.StellarFluxMode);
            c.AddValue("discEnhancement", lighting.DirectDiscHdr);
            c.AddValue("discExposure", lighting.DirectDiscExposure.ToString(CultureInfo.InvariantCulture));
            c.AddValue("minimumSecondaryFlux",
                lighting.MinimumSecondaryFlux.ToString("G17", CultureInfo.InvariantCulture));
            c.AddValue("minimumCloudContribution",
                lighting.MinimumCloudContribution.ToString("G17", CultureInfo.InvariantCulture));
            c.AddValue("autoAtmosphereDensity", lighting.AutoAtmosphereDensity);
            c.AddValue("solverInterval", lighting.Interval.ToString(CultureInfo.InvariantCulture));
            c.AddValue("sourceSwitchMargin", lighting.SwitchMargin.ToString(CultureInfo.InvariantCulture));
            c.AddValue("maxSurfaceBodies", lighting.MaxSurfaces);
            c.AddValue("minimumAngularDiameter", lighting.MinimumAngularDegrees.ToString(CultureInfo.InvariantCulture));
            c.AddValue("transitionSeconds", transitionSeconds.ToString(CultureInfo.InvariantCulture));
            c.AddValue("cloudStartupDelay", cloudStartupDelay.ToString(CultureInfo.InvariantCulture));
            c.AddValue("diagnosticLogging", diagnosticLogging);
            c.AddValue("writeDiagnosticSnapshot", writeDiagnosticSnapshot);
            // User-authored BODY and CLOUD_LAYER nodes have no live counterpart in this method, so
            // copies of the old nodes are appended as they are.
            if (userConfig != null)
                foreach (ConfigNode b in userConfig.GetNodes("BODY"))
                    c.AddNode(b.CreateCopy());
            if (userConfig != null)
                foreach (ConfigNode layer in userConfig.GetNodes("CLOUD_LAYER"))
                    c.AddNode(layer.CreateCopy());
            // Falls back to "Kerbin" when there is no previous config or it lacks the key.
            // moonBody falls back to "Mun" in the same way.
            c.AddValue("observerBody",
                userConfig != null ? userConfig.GetValue("observerBody") ?? "Kerbin" : "Kerbin");
            c.AddValue("moonBody",
                userConfig != null ? userConfig.GetValue("moonBody") ?? "Mun" : "Mun");
            c.AddValue("starBody", starName);
            c.AddValue("secondaryVisualExposure", gain.ToString(CultureInfo.InvariantCulture));
            c.AddValue("diffuseCloudLight", diffuseCloudLight.ToString(CultureInfo.InvariantCulture));
            c.AddValue("nightSkylight", nightSkylight.ToString(CultureInfo.InvariantCulture));
            c.AddValue("cloudPeakBrightness", cloudPeakBrightness.ToString(CultureInfo.InvariantCulture));
            c.AddValue("silverLiningStrength", silverLiningStrength.ToString(CultureInfo.InvariantCulture));
            c.AddValue("finiteAtmosphericSource", lighting.FiniteAtmosphericSource);
            c.AddValue("atmosphericDiscSamples", lighting.AtmosphericDiscSamples);
            c.AddValue("reflectedHorizonSoftening",
                lighting.ReflectedHorizonSoftening.ToString(CultureInfo.InvariantCulture));
            c.AddValue("receiverSwitchMargin",
                receiverLights.SwitchMargin.ToString(CultureInfo.InvariantCulture));
            c.AddValue("lunarInterLayerShadows", lunarInterLayerShadows);
            c.AddValue("receiverLighting", receiverLights.Enabled);
            c.AddValue("receiverShadows", receiverLights.Shadows);
            c.AddValue("maxReceiverSources", receiverLights.MaximumSources);
            c.AddValue("receiverExposure", receiverLights.Exposure.ToString(CultureInfo.InvariantCulture));
            c.AddValue("receiverPeakBrightness", receiverLights.Ceiling.ToString(CultureInfo.InvariantCulture));
            c.AddValue("receiverDiscShadows", receiverLights.DiscShadows);
            c.AddValue("maxReceiverLights", receiverLights.MaximumLights);
            c.AddValue("receiverFiniteDiscSpecular", receiverLights.FiniteDiscSpecular);
            c.AddValue("bodyAureole", cinematicEffects.HaloEnabled);
            c.AddValue("aureoleAtmosphereOnly", cinematicEffects.HaloAtmosphereOnly);
            // The night-rim settings write their own values into c at this point.
            cinematicEffects.NightRims.Save(c);
            c.AddValue("aureoleBrightness", cinematicEffects.HaloBrightness.ToString(CultureInfo.InvariantCulture));
            c.AddValue("aureoleWidth", cinematicEffects.HaloWidth.ToString(CultureInfo.InvariantCulture));
            c.AddValue("aureoleFalloff", cinematicEffects.HaloFalloff.ToString(CultureInfo.InvariantCulture));
            c.AddValue("aureolePeakBrightness", cinematicEffects.HaloCeiling.ToString(CultureInfo.InvariantCulture));
            c.AddValue("aureoleWarmth", cinematicEffects.HaloWarmth.ToString(CultureInfo.InvariantCulture));
            // Fixed revision numbers are written as constants, not taken from any live field.
            c.AddValue("solarEclipseLightingRevision", 43);
            c.AddValue("solarEclipseEnabled", cinematicEffects.EclipseEnabled);
            c.AddValue("solarEclipseStrength", cinematicEffects.EclipseStrength.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseCoronaStrength", cinematicEffects.EclipseCoronaStrength.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseSkyDim", cinematicEffects.EclipseSkyDim.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseSurfaceDesaturation", cinematicEffects.EclipseSurfaceDesaturation.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseSkyFill", cinematicEffects.EclipseSkyFill.ToString(CultureInfo.InvariantCulture));
            // Each eclipse colour is stored as three separate float keys, one per channel. Alpha
            // is not saved.
            c.AddValue("solarEclipseSkyRed", cinematicEffects.EclipseSkyColour.r.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseSkyGreen", cinematicEffects.EclipseSkyColour.g.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseSkyBlue", cinematicEffects.EclipseSkyColour.b.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseHorizonRed", cinematicEffects.EclipseHorizonColour.r.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseHorizonGreen", cinematicEffects.EclipseHorizonColour.g.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseHorizonBlue", cinematicEffects.EclipseHorizonColour.b.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseHorizonGlow", cinematicEffects.EclipseHorizonGlow.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseCoronaStructure",
                cinematicEffects.EclipseCoronaRays.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseCoronaMotion",
                cinematicEffects.EclipseCoronaMotion.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseAnnularHalo",
                cinematicEffects.EclipseAnnularHalo.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseAmberTransition",
                cinematicEffects.EclipseAmberTransition.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseDiamondRing",
                cinematicEffects.EclipseDiamondRing.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseRingBloom",
                cinematicEffects.EclipseRingBloom.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseRingWidth",
                cinematicEffects.EclipseRingWidth.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseChromoIntensity",
                cinematicEffects.EclipseChromoIntensity.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseChromoWidth",
                cinematicEffects.EclipseChromoWidth.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseHaloIntensity",
                cinematicEffects.EclipseHaloIntensity.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseHaloWidth",
                cinematicEffects.EclipseHaloWidth.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseBeadIntensity",
                cinematicEffects.EclipseBeadIntensity.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseBeadSize",
                cinematicEffects.EclipseBeadSize.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseMotionSpeed",
                cinematicEffects.EclipseMotionSpeed.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseRingMotion",
                cinematicEffects.EclipseRingMotion.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseCloudFill",
                cinematicEffects.EclipseCloudGlow.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseCloudBounce",
                cinematicEffects.EclipseCloudBounce.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseCloudWarmth",
                cinematicEffects.EclipseCloudWarmth.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseNativeCloudRays",
                solarEclipseNativeCloudRays);
            c.AddValue("solarEclipseCloudDetailLight",
                cinematicEffects.CloudDetailLight.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseCloudShaftLight",
                cinematicEffects.CloudShaftLight.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseCloudSourceGlow",
                cinematicEffects.CloudSourceGlow.ToString(CultureInfo.InvariantCulture));
            c.AddValue("solarEclipseNativePartialCloudLighting",
                cinematicEffects.NativePartialCloudLighting);
            c.AddValue("solarEclipseCloudLightingSafetyRevision", 2);
            c.AddValue("solarEclipseCloudVisualRevision", 1);
            c.AddValue("solarEclipsePeakBrightness", cinematicEffects.EclipseCeiling.ToString(CultureInfo.InvariantCulture));
            c.AddValue("oceanGlints", oceanGlints.Enabled);
            c.AddValue("oceanGlintExposure", oceanGlints.Exposure.ToString(CultureInfo.InvariantCulture));
            c.AddValue("oceanGlintPeakBrightness", oceanGlints.Ceiling.ToString(CultureInfo.InvariantCulture));
            c.AddValue("cinematicPostProcessing", postProcessing.Enabled);
            c.AddValue("cinematicTonemapping", postProcessing.ToneMapping);
            c.AddValue("cinematicBloom", postProcessing.Bloom.ToString(CultureInfo.InvariantCulture));
            c.AddValue("cinematicBloomThreshold", postProcessing.Threshold.ToString(CultureInfo.InvariantCulture));
            c.AddValue("preserveTufxProfile", postProcessing.PreserveTufxProfile);
            c.AddValue("nativeExposureAdaptation", exposureAdapter.Enabled);
            c.AddValue("exposureProfile", exposureAdapter.Profile);
            c.AddValue("exposureSpeedUp", exposureAdapter.SpeedUp.ToString(CultureInfo.InvariantCulture));
            c.AddValue("exposureSpeedDown", exposureAdapter.SpeedDown.ToString(CultureInfo.InvariantCulture));
            c.AddValue("cloudLightingEnabled", cloudLightingEnabled);
            c.AddValue("atmosphereTint", atmosphereTint);
            c.AddValue("redMoonEnabled", redMoonEnabled);
            c.AddValue("redMoonHorizonStart", redMoonHorizonStart.ToString(CultureInfo.InvariantCulture));
            c.AddValue("redMoonHorizonFull", redMoonHorizonFull.ToString(CultureInfo.InvariantCulture));
            c.AddValue("redMoonStrength", redMoonStrength.ToString(CultureInfo.InvariantCulture));
            c.AddValue("redMoonExposureCompensation", redMoonExposureCompensation.ToString(CultureInfo.InvariantCulture));
            c.AddValue("tintStrength", tintStrength.ToString(CultureInfo.InvariantCulture));
            c.AddValue("cloudReferenceAltitude", cloudAltitude.ToString(CultureInfo.InvariantCulture));
            c.AddValue("surfaceEnabled", surfaceEnabled);
            c.AddValue("surfaceBrightness", surfaceBrightness.ToString(CultureInfo.InvariantCulture));
            c.AddValue("discHighlightProtection", discHighlightProtection);
            c.AddValue("discHighlightKnee", discHighlightKnee.ToString(CultureInfo.InvariantCulture));
            c.AddValue("discHighlightCeiling", discHighlightCeiling.ToString(CultureInfo.InvariantCulture));
            // SURFACE_BODY and CLOUD_HALO nodes are also copied unchanged from the old config.
            if (userConfig != null)
                foreach (ConfigNode sb in userConfig.GetNodes("SURFACE_BODY"))
                    c.AddNode(sb.CreateCopy());
            if (userConfig != null)
                foreach (ConfigNode ch in userConfig.GetNodes("CLOUD_HALO"))
                    c.AddNode(ch.CreateCopy());
            c.AddValue("surfaceResolution", surfaceResolution);
            c.AddValue("panelStartsOpen", panelStartsOpen);
            c.AddValue("toolbarButton", toolbarButton);
            c.AddValue("toolbarMode", toolbarMode);
            // This must stay after every AddValue above. Unknown keys are found by comparing
            // against what c already holds, so a key written after this call could end up
            // duplicated from the old config.
            PreserveUnknownSettings(c, userConfig);
            // The file path is relative to the KSP install root. A false return from Save is
            // turned into an exception so that it takes the same logging path as any other
            // failure.
            if (!root.Save(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/MunGlow/Settings.cfg")))
                throw new IOException("Could not save settings");
            // userConfig is replaced only after a successful write. If the save fails, the
            // previous node, and the keys it preserves, are kept.
            userConfig = c;
            return true;
        } catch (Exception e) {
            Debug.LogError("[MunGlow] Settings save failed: " + e); return false;
        }
    }

    /// <summary>
    /// Carries forward any values and nodes from the previous config that the new node does not
    /// already contain. Values are matched by exact, case-sensitive name. For example, an old
    /// "futureOption = 2" with no match in written is appended with its raw string.
    /// </summary>
    internal static void PreserveUnknownSettings(ConfigNode written, ConfigNode previous) {
        // Passing the same node for both arguments would append copies of its own child nodes
        // while iterating over that same collection, so this case returns without doing anything.
        if (written == null || previous == null || written == previous) return;
        // The set is built once, before any copying. If the old config holds one unknown name
        // twice, both entries are appended.
        HashSet<string> writtenValues = new HashSet<string>(StringComparer.Ordinal);
        foreach (ConfigNode.Value v in written.values) writtenValues.Add(v.name);

        foreach (ConfigNode.Value v in previous.values) {
            // Values without a name are skipped.
            if (!string.IsNullOrEmpty(v.name) && !writtenValues.Contains(v.name))
                written.AddValue(v.name, v.value);
        }

        foreach (ConfigNode node in previous.nodes) {
            // Child nodes are filtered by name against WrittenSettingsNodes, not against the nodes
            // actually present in written. A node type missing from that set is copied again, even
            // if SaveSettings already added it.
            if (node != null && !WrittenSettingsNodes.Contains(node.name))
                written.AddNode(node.CreateCopy());
        }
    }

    /// <summary>
    /// Uses one fixed lock id for both setting and removing the lock, so unlocking removes exactly
    /// the lock that locking created. While the lock is set, it covers every control type.
    /// </summary>
    void SetSettingsInputLock(bool locked) {
        string lockId = "MunGlow.Settings";
        if (locked)
            InputLockManager.SetControlLock(
                ControlTypes.All, lockId);
        else InputLockManager.RemoveControlLock(lockId);
    }

    /// <summary>
    /// Re-applies the pending, unsaved drafts to the live state. Body drafts update both the UI
    /// overrides and the catalog entries, and cloud drafts update the matching cloud layer
    /// profiles.
    /// </summary>
    void ReapplySettingsDrafts() {
        foreach (ConfigNode source in pendingBodies.Values) {
            // Passing false keeps a draft from marking the body as having a saved profile.
            ApplyBodyUiProfile(source, false);
            BodyCatalog.Entry body = lighting.Catalog.Bodies.Find(
                e => e.Body.name == source.GetValue("name"));
            // A draft for a body missing from the catalog has already updated the overrides above.
            // It is skipped only for the catalog fields.
            if (body == null) continue;
            body.Albedo = Read(source, "albedo", (float)body.Albedo, 0f, 1f);
            body.Colour = BodyCatalog.ParseColour(source.GetValue("colour"), body.Colour);
            // The entry is marked as having an explicit colour even when the draft has no colour
            // key. In that case ParseColour is given the current colour as its fallback.
            body.ExplicitColour = true;
            // Any value other than "Lunar", compared without regard to case, clears the flag. This
            // includes a missing key, because string.Equals returns false for null.
            body.LunarSurface = string.Equals(source.GetValue("surfaceModel"),
                "Lunar", StringComparison.OrdinalIgnoreCase);
        }
        foreach (ConfigNode source in pendingClouds.Values) {
            // Layers are matched by body and then by exact layer name. Every layer on that body
            // with the same name gets the update.
            foreach (CloudProfiles.Profile c in CloudLayersFor(source.GetValue("body"))) {
                if (c.Name != source.GetValue("name")) continue;
                c.Enabled = BodyCatalog.Bool(source, "enabled", c.Enabled);
                // Eligibility is recomputed from the base eligibility together with the new
                // enabled state, so disabling a layer takes effect even when its base eligibility
                // is true.
                c.Eligible = c.BaseEligible && c.Enabled;
                c.Intensity = Read(source, "reflectedIntensity",
                    (float)c.Intensity, 0f, 3f);
                // White is passed as the fallback tint. Only the r, g and b channels are copied
                // into the profile, and alpha is dropped.
                Color tint = BodyCatalog.ParseColour(source.GetValue(
                    "reflectedTint"), Color.white);
                c.TintR = tint.r; c.TintG = tint.g; c.TintB = tint.b;
            }
        }
    }
}
