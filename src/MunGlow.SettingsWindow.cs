/*
 * Holds the diagnostics dump, failure handling, teardown and the IMGUI settings window of the
 * MunGlow behaviour. DrawSettingsUi is the entry point for the panel: it fits the window to the
 * screen, locks game input while the cursor is over it, and hands drawing to DrawSettingsWindow.
 * That method draws the header, language switch and tabs, then dispatches to one drawer per tab
 * inside a scroll view. The tab drawers write straight into live component properties, so edits
 * take effect at once. Unsaved edits are tracked through GUI.changed, settingsDirty and the
 * pending body and cloud collections until Save calls SaveAllSettings.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public sealed partial class MunGlow : MonoBehaviour {
    /// <summary>
    /// Builds a ConfigNode tree with one MUN_GLOW_DIAGNOSTICS node of flat values plus one LAYER
    /// child per cloud profile, then saves it to disk. Any exception clears writeDiagnosticSnapshot
    /// and logs a warning instead of propagating.
    /// </summary>
    void WriteDiagnosticSnapshot() {
        try {
            var root = new ConfigNode();
            ConfigNode n = root.AddNode("MUN_GLOW_DIAGNOSTICS");
            n.AddValue("schemaVersion", 1);
            n.AddValue("pluginVersion", PluginVersion);
            // A missing observer host is written as "none" rather than dereferenced.
            n.AddValue("observerBody", lighting.Host == null ? "none" : lighting.Host.name);
            n.AddValue("catalog", lighting.Catalog.Summary);
            // This entry and the spatialCloudLighting and lunarGodrays entries below are written
            // as fixed values, not read from any state.
            n.AddValue("cloudDirectionalSources", 1);
            n.AddValue("receiverSources", receiverLights.ActiveSources);
            n.AddValue("receiverLightSamples", receiverLights.ActiveLights);
            n.AddValue("finiteDiscSpecularSampling", receiverLights.FiniteDiscSpecular);
            n.AddValue("receivers", receiverLights.Status);
            n.AddValue("clouds", status);
            n.AddValue("phaseAdapter", phaseAdapterAvailable);
            n.AddValue("solarEclipseNativeCloudRays", solarEclipseNativeCloudRays);
            n.AddValue("lunarVolume", lunarVolume == null ? "unavailable" : lunarVolume.Status);
            n.AddValue("postProcessing", postProcessing.Status);
            n.AddValue("exposure", exposureAdapter.Status);
            n.AddValue("spatialCloudLighting", false);
            n.AddValue("lunarGodrays", false);
            n.AddValue("customOceanGlints", oceanGlints.ActiveSamples > 0);
            n.AddValue("bodyAureoleStatus", cinematicEffects.HaloStatus);
            n.AddValue("oceanGlintStatus", oceanGlints.Status);
            // The invariant culture keeps a dot as the decimal separator whatever the player's
            // locale, so the file reads the same on every machine.
            n.AddValue("aureoleEffectiveExtinction", cinematicEffects.EffectiveExtinction.ToString(CultureInfo.InvariantCulture));
            n.AddValue("cloudShadowModel", "thin-shell-coverage");
            foreach (CloudProfiles.Profile profile in cloudProfiles.All) {
                ConfigNode l = n.AddNode("LAYER");
                l.AddValue("body", profile.Body);
                l.AddValue("name", profile.Name);
                l.AddValue("eligible", profile.Eligible);
                l.AddValue("reason", profile.Reason);
                CloudLayerState state;
                // Per-layer detail is written only when a state exists for the profile and has a
                // target. Otherwise the LAYER node keeps just body, name, eligible and reason.
                if (layerStates.TryGetValue(profile, out state) && state.target != null) {
                    l.AddValue("source", state.source == null ? "none" : state.source.name);
                    l.AddValue("selectionReason", state.target.Reason);
                    // "G17" prints up to 17 significant digits in invariant culture, which is
                    // enough to round-trip a double.
                    l.AddValue("night", state.target.Night.ToString("G17", CultureInfo.InvariantCulture));
                    l.AddValue("blend", state.blend.ToString(CultureInfo.InvariantCulture));
                    l.AddValue("sourceElevationDeg", state.target.Elevation.ToString("G17", CultureInfo.InvariantCulture));
                    l.AddValue("visibleDiscFraction", state.target.Visible.ToString("G17", CultureInfo.InvariantCulture));
                    l.AddValue("airTransmission", state.target.AirTransmission.ToString("G17", CultureInfo.InvariantCulture));
                    l.AddValue("rawReflectedFlux", state.target.RawFlux.ToString("G17", CultureInfo.InvariantCulture));
                    // selectedFlux is derived from the target colour through
                    // BodyCatalog.Luminance, so it can differ from rawReflectedFlux above.
                    l.AddValue("selectedFlux", BodyCatalog.Luminance(state.target.Colour).ToString("G17", CultureInfo.InvariantCulture));
                    l.AddValue("sourceFadeRemaining", state.sourceRemaining.ToString("G17", CultureInfo.InvariantCulture));
                    l.AddValue("requestedLightMarchSteps", profile.LightMarchSteps);
                }
            }
            // The path is resolved against KSP's application root, so the snapshot lands in
            // GameData/MunGlow/Diagnostics.cfg of the running install.
            root.Save(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/MunGlow/Diagnostics.cfg"));
        } catch (Exception e) {
            writeDiagnosticSnapshot = false;
            Debug.LogWarning("[MunGlow.Diagnostics] Snapshot disabled: " + e.Message);
        }
    }
    /// <summary>
    /// Marks the plugin broken and undoes its changes through Restore. It puts the message into
    /// status and opens the panel so the error is visible, then logs the full exception including
    /// its stack trace.
    /// </summary>
    void Fail(Exception e) {
        broken = true; Restore(); status = "ERROR: " + e.Message; panel = true; SyncToolbarState();
        Debug.LogError("[MunGlow] " + e);
    }

    /// <summary>
    /// Tears the behaviour down. The input lock is released first so the game is not left locked,
    /// then the helpers are disposed, hooks are removed, surface objects are destroyed and Harmony
    /// patches are undone.
    /// </summary>
    void OnDestroy() {
        SetSettingsInputLock(false);
        exposureAdapter.Deactivate();
        receiverLights.Dispose();
        postProcessing.Dispose();
        oceanGlints.Dispose();
        cinematicEffects.Dispose();
        if (lunarVolume != null) lunarVolume.Dispose();
        if (sceneChangeHooked) { GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested); sceneChangeHooked = false; }
        if (usingSharedToolbar) {
            // The shared toolbar callbacks are cleared only if Opened still points at this
            // instance's ToolbarOpen. Callbacks installed by another instance are left alone.
            if (MunGlowToolbar.Opened == (Action)ToolbarOpen) { MunGlowToolbar.Opened = null; MunGlowToolbar.Closed = null; MunGlowToolbar.SetState(false); }
            usingSharedToolbar = false;
        }
        meteors.Dispose();
        stars.Dispose();
        Restore();
        suspended.Clear();
        // Removing a delegate that was never added is a no-op in C#, so these unsubscriptions are
        // harmless even if BeforeCamera and EndCamera were never hooked.
        Camera.onPostRender -= EndCamera;
        Camera.onPreCull -= BeforeCamera;
        RemoveToolbarButton();
        // Each surface object is deactivated and destroyed inside the loop. The dictionary is
        // cleared only afterwards, because changing it during enumeration would throw.
        foreach (var obj in surfaces.Values) { obj.Active = false; Destroy(obj); }
        surfaces.Clear();
        if (harmony != null) {
            // The unpatch runs in its own try, so a failure is logged and the instance reference
            // below is still cleared.
            try { harmony.UnpatchAll(PatchId); } catch (Exception e) { Debug.LogError("[MunGlow] Unpatch failed: " + e); }
        }
        // The static instance is cleared only when it is this object, so a newer instance is not
        // detached.
        if (instance == this) instance = null;
    }

    public void DrawSettingsUi(float screenWidth, float screenHeight) {
        // With the panel closed, the input lock is still released on every call, so a lock set
        // while the cursor was over the window does not outlive it.
        if (!panel) { SetSettingsInputLock(false); return; }
        float x = settingsWindow.x, y = settingsWindow.y, width, height;
        // Fit adjusts position and size to the given screen dimensions, and the adjusted rect
        // replaces settingsWindow before the hit test below.
        SettingsUiLayout.Fit(screenWidth, screenHeight, ref x, ref y, out width, out height);
        settingsWindow = new Rect(x, y, width, height);
        // IMGUI event mouse y is taken from the top of the screen; Unity's
        // cursor position uses the bottom as origin.
        var pointer = new Vector2(Input.mousePosition.x, screenHeight - Input.mousePosition.y);
        // Example: with screenHeight 1080 and the cursor at Unity y 1000, the pointer becomes y
        // 80, near the top in GUI space. Input stays locked only while that point is inside the
        // window.
        SetSettingsInputLock(settingsWindow.Contains(pointer));
        // The styles are built once, on the first draw, by copying GUI.skin.label. The heading and
        // value styles derive from the wrapped, plain-text label style.
        if (settingsLabel == null) {
            settingsLabel = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false };
            settingsHeading = new GUIStyle(settingsLabel) { fontStyle = FontStyle.Bold };
            settingsValue = new GUIStyle(settingsLabel) { alignment = TextAnchor.MiddleRight };
        }
        // GUI.Window returns the rect after any drag handled in DrawSettingsWindow, and storing it
        // keeps the window where the user moved it.
        settingsWindow = GUI.Window(610619, settingsWindow, DrawSettingsWindow,
            "MunGlow " + PluginVersion);
    }

    void DrawSettingsWindow(int id) {
        // The close button sits 31 px in from the right edge of the window.
        if (GUI.Button(new Rect(settingsWindow.width - 31f, 3f, 25f, 22f),
            new GUIContent("x", L("Close", "Закрыть")))) RequestSettingsClose();
        GUILayout.Space(5f);
        // A nonzero settingsDialog replaces all window content with the confirmation view. The
        // window stays draggable, and returning early skips the tabs and footer.
        if (settingsDialog != 0) { DrawSettingsConfirmation(); GUI.DragWindow(new Rect(0f, 0f, settingsWindow.width - 35f, 24f)); return; }
        GUILayout.BeginHorizontal();
        GUILayout.Label(lighting.Host == null ? L("No observer", "Нет наблюдателя") : SettingsUiLayout.ShortName(lighting.Host.name),
            settingsHeading, GUILayout.ExpandWidth(true));
        // Index 0 is EN and 1 is RU. A change flips russianUi and marks settings dirty, so the
        // language choice counts as an unsaved edit.
        int language = GUILayout.SelectionGrid(russianUi ? 1 : 0, new[] { "EN", "RU" }, 2,
            GUILayout.Width(88f), GUILayout.Height(24f));
        if (language != (russianUi ? 1 : 0)) {
            russianUi = language == 1;
            settingsDirty = true;
        }
        GUILayout.EndHorizontal();
        int tab = GUILayout.Toolbar(settingsTab,
            new[] { L("General", "Общее"), L("Glow", "Ореол"), L("Eclipse", "Затмение"),
                L("Bodies", "Тела"), L("Clouds", "Облака") },
            GUILayout.Height(30f));
        // Switching tabs resets the scroll position and closes every picker, so a picker open on
        // one tab does not carry over to another.
        if (tab != settingsTab) {
            settingsTab = tab;
            settingsScroll = Vector2.zero;
            bodyPicker = cloudBodyPicker = cloudLayerPicker = eclipseBodyPicker = false;
        }
        // 146 px is kept for the header, tabs and footer, with at least 50 px of scroll area.
        // Example: a 400 px window gives a 254 px scroll view.
        settingsScroll = GUILayout.BeginScrollView(settingsScroll,
            GUILayout.Height(Mathf.Max(50f, settingsWindow.height - 146f)));
        // The outer GUI.changed is saved and cleared so that only edits made in this tab are
        // detected. It is then ORed back, so callers still see earlier changes.
        bool previousChanged = GUI.changed;
        GUI.changed = false;
        switch (settingsTab) {
        case 0: DrawGeneralSettings(); break;
        case 1: DrawGlowSettings(); break;
        case 2: DrawEclipseSettings(); break;
        case 3: DrawBodySettings(); break;
        case 4: DrawCloudSettings(); break;
        }
        // Only tabs 0–2 set settingsDirty from GUI.changed. The Bodies and Clouds tabs are not
        // covered here, and HasSettingsChanges also counts pendingBodies and pendingClouds.
        if (settingsTab < 3 && GUI.changed) settingsDirty = true;
        GUI.changed |= previousChanged;
        GUILayout.EndScrollView();
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        // The footer shows settingsMessage when one is set. Otherwise it shows "Unsaved changes"
        // while HasSettingsChanges holds, or nothing.
        GUILayout.Label(string.IsNullOrEmpty(settingsMessage)
            ? (HasSettingsChanges ? L("Unsaved changes", "Есть изменения") : "")
            : settingsMessage, settingsLabel, GUILayout.ExpandWidth(true));
        if (GUILayout.Button(L("Save", "Сохранить"), GUILayout.Width(125f), GUILayout.Height(29f))) SaveAllSettings();
        GUILayout.EndHorizontal();
        GUI.DragWindow(new Rect(0f, 0f, settingsWindow.width - 35f, 24f));
    }
    bool HasSettingsChanges { get { return settingsDirty || pendingBodies.Count > 0 || pendingClouds.Count > 0; } }
    /// <summary>
    /// Draws a label row with the formatted value, then a slider on a 24 px rect narrowed to a 16
    /// px track. It returns the new value for the caller to assign.
    /// </summary>
    float SettingsSlider(string label, float value, float minimum, float maximum,
        string format = "F2", bool logarithmic = false) {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, settingsLabel, GUILayout.ExpandWidth(true), GUILayout.MinHeight(22f));
        GUILayout.Label(value.ToString(format, CultureInfo.InvariantCulture), settingsValue,
            GUILayout.Width(68f), GUILayout.MinHeight(22f));
        GUILayout.EndHorizontal();
        Rect r = GUILayoutUtility.GetRect(1f, 24f, GUILayout.ExpandWidth(true));
        r.y += 4f; r.height = 16f;
        // In logarithmic mode the slider moves in log10 space. Example: range 0.25 to 512 maps to
        // about −0.60 to 2.71, and a value of 8 sits at 0.90. The value is raised to at least the
        // minimum first, so log10 never sees zero or a negative.
        float next = logarithmic
            ? Mathf.Pow(10f, GUI.HorizontalSlider(r, Mathf.Log10(Mathf.Max(minimum, value)),
                Mathf.Log10(minimum), Mathf.Log10(maximum)))
            : GUI.HorizontalSlider(r, value, minimum, maximum);
        GUILayout.Space(6f);
        return next;
    }
    void SettingsSection(string title) { GUILayout.Space(8f); GUILayout.Label(title, settingsHeading); }
    /// <summary>
    /// Fills a full-width 16 px strip by tinting the white texture with the colour, then restores
    /// GUI.color so later controls are not tinted.
    /// </summary>
    void SettingsSwatch(Color colour) {
        Rect r = GUILayoutUtility.GetRect(1f, 16f, GUILayout.ExpandWidth(true));
        Color old = GUI.color; GUI.color = colour; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old;
    }

    /// <summary>
    /// Draws the General tab. Toggling the master switch or cloud lighting calls Restore at once,
    /// so the change takes effect immediately.
    /// </summary>
    void DrawGeneralSettings() {
        bool next = GUILayout.Toggle(on, L("MunGlow enabled", "MunGlow включён"));
        if (next != on) { on = next; Restore(); }
        SettingsSection(L("Cloud light", "Подсветка облаков"));
        bool wasEnabled = GUI.enabled;
        // Cloud lighting, its brightness and the atmosphere tint are greyed out while the cloud
        // integration is unavailable. The outer enabled state is restored afterwards.
        GUI.enabled = wasEnabled && cloudIntegrationAvailable;
        next = GUILayout.Toggle(cloudLightingEnabled, L("Cloud lighting", "Освещение облаков"));
        if (next != cloudLightingEnabled) { cloudLightingEnabled = next; Restore(); }
        gain = SettingsSlider(L("Brightness", "Яркость"), gain, 0.25f, 512f, "F1", true);
        atmosphereTint = GUILayout.Toggle(atmosphereTint, L("Atmospheric colour", "Атмосферный оттенок"));
        GUI.enabled = wasEnabled;
        if (!cloudIntegrationAvailable)
            GUILayout.Label(L("EVE integration unavailable", "EVE недоступен"), settingsLabel);
        SettingsSection(L("Scene light", "Освещение сцены"));
        receiverLights.Enabled = GUILayout.Toggle(receiverLights.Enabled,
            L("Ship and terrain light", "Свет на корабле и поверхности"));
        if (receiverLights.Enabled)
            receiverLights.Exposure = SettingsSlider(L("Brightness", "Яркость"),
                receiverLights.Exposure, 1f, 512f, "F1", true);
        oceanGlints.Enabled = GUILayout.Toggle(oceanGlints.Enabled,
            L("Water highlights", "Блики на воде"));
        // Ocean shadows in the cinematic effects follow the water highlight toggle on every draw.
        cinematicEffects.OceanShadowsEnabled = oceanGlints.Enabled;
        if (oceanGlints.Enabled)
            oceanGlints.Exposure = SettingsSlider(L("Highlight brightness", "Яркость бликов"),
                oceanGlints.Exposure, 0.25f, 512f, "F1", true);
        SettingsSection(L("Meteors", "Метеоры"));
        meteors.Natural = GUILayout.Toggle(meteors.Natural, L("Natural meteors at night (rare showers)", "Природные метеоры ночью (редкие потоки)"));
        meteors.CloudGlow = GUILayout.Toggle(meteors.CloudGlow,
            L("Glow on clouds behind meteors (experimental, costly)",
            "Подсветка облаков от метеоров (экспериментально, тяжёлая)"));
        GUILayout.BeginHorizontal();
        // The camera is null when no FlightCamera exists, and that null is passed on to the meteor
        // test calls.
        Camera cam = FlightCamera.fetch == null ? null : FlightCamera.fetch.mainCamera;
        // One button both starts and stops the test shower, depending on meteors.Testing.
        if (GUILayout.Button(meteors.Testing ? L("Stop shower", "Остановить поток") : L("Meteor shower, 60 s", "Метеорный поток, 60 с"), GUILayout.Height(26f)))
            { if (meteors.Testing) meteors.StopTest(); else meteors.StartTest(cam); }
        if (GUILayout.Button(L("Bolide", "Болид"), GUILayout.Width(90f), GUILayout.Height(26f))) meteors.Bolide(cam);
        if (GUILayout.Button(L("Break-up", "Распад"), GUILayout.Width(90f), GUILayout.Height(26f))) meteors.Breakup(cam);
        GUILayout.EndHorizontal();
        meteors.Brightness = SettingsSlider(L("Meteor brightness", "Яркость метеоров"), meteors.Brightness, 0.05f, 50f, "F2", true);
        GUILayout.Label(L("Test buttons work any time; natural meteors only on dark nights. Any planet or moon with air and a surface.", "Тест работает в любое время; природные метеоры только тёмной ночью. На любой планете и луне с атмосферой и поверхностью.") + "  " + meteors.Status + "  [" + meteorMs.ToString("0.0") + " ms]", settingsLabel);
        SettingsSection(L("Night sky", "Ночное небо"));
        if (GUILayout.Button(stars.ReplaceSky ? L("Turn MunGlow sky off (back to your skybox)", "Выключить небо MunGlow (вернуть ваш скайбокс)") : L("Turn on MunGlow sky: the real night sky as the eye sees it", "Включить небо MunGlow: настоящее ночное небо, как его видит глаз"), GUILayout.Height(26f))) stars.ReplaceSky = !stars.ReplaceSky;
        if (stars.ReplaceSky) {
            stars.SkyBrightness = SettingsSlider(L("Milky Way brightness", "Яркость Млечного Пути"), stars.SkyBrightness, 0f, 3f);
            stars.SkyColour = SettingsSlider(L("Milky Way colour (0 = as the eye sees it)", "Цвет Млечного Пути (0 — как видит глаз)"), stars.SkyColour, 0f, 1f);
            stars.MatchSkybox = GUILayout.Toggle(stars.MatchSkybox, L("Turn the sky like my installed skybox", "Повернуть небо как мой установленный скайбокс"));
            stars.Enabled = GUILayout.Toggle(stars.Enabled, L("Bright stars as point lights (twinkle in air)", "Яркие звёзды как источники света (мерцают в атмосфере)"));
            if (stars.Enabled) {
                stars.Glow = SettingsSlider(L("Star brightness", "Яркость звёзд"), stars.Glow, 0f, 4f);
                stars.Strength = SettingsSlider(L("Twinkle strength", "Сила мерцания"), stars.Strength, 0f, 3f);
                stars.Extinction = SettingsSlider(L("Dimming near the horizon", "Потускнение у горизонта"), stars.Extinction, 0f, 1f);
                stars.Airglow = SettingsSlider(L("Night sky glow", "Свечение ночного неба"), stars.Airglow, 0f, 3f);
            }
        }
        GUILayout.Label(L("Off by default: your installed skybox is shown unchanged.", "По умолчанию выключено: показывается ваш установленный скайбокс без изменений.")
            + "  " + stars.Status + "  [" + skyMs.ToString("0.0") + " ms]", settingsLabel);
        SettingsSection(L("Body discs", "Диски тел"));
        surfaceEnabled = GUILayout.Toggle(surfaceEnabled,
            L("Disc enhancement", "Улучшение дисков"));
        if (surfaceEnabled)
            surfaceBrightness = SettingsSlider(L("Disc brightness", "Яркость дисков"),
                surfaceBrightness, 0f, 5f);
        redMoonEnabled = GUILayout.Toggle(redMoonEnabled,
            L("Horizon colour", "Оттенок у горизонта"));
        SettingsSection(L("Diagnostics", "Диагностика"));
        // The diagnostics toggle is kept out of change detection by restoring GUI.changed. Showing
        // status therefore never marks settings as unsaved.
        bool diagnosticsChanged = GUI.changed;
        diagnostics = GUILayout.Toggle(diagnostics, L("Show status", "Показать состояние"));
        GUI.changed = diagnosticsChanged;
        if (diagnostics) {
            GUILayout.Label(status, settingsLabel);
            GUILayout.Label(cinematicEffects.HaloStatus, settingsLabel);
            GUILayout.Label(cinematicEffects.EclipseStatus, settingsLabel);
            GUILayout.Label(receiverLights.Status, settingsLabel);
            GUILayout.Label(oceanGlints.Status, settingsLabel);
            // Reconnect calls cinematicEffects.Retry.
            if (GUILayout.Button(L("Reconnect", "Переподключить"))) cinematicEffects.Retry();
        }
    }

    /// <summary>
    /// Draws the Glow tab, writing aureole and night-rim values directly into cinematicEffects and
    /// its NightRims.
    /// </summary>
    void DrawGlowSettings() {
        cinematicEffects.HaloEnabled = GUILayout.Toggle(cinematicEffects.HaloEnabled, L("Body aureoles", "Ореолы тел"));
        cinematicEffects.HaloBrightness = SettingsSlider(L("Brightness", "Яркость"), cinematicEffects.HaloBrightness, 0f, 20f);
        cinematicEffects.HaloWidth = SettingsSlider(L("Width", "Ширина"), cinematicEffects.HaloWidth, 0.25f, 6f);
        cinematicEffects.HaloFalloff = SettingsSlider(L("Edge softness", "Мягкость краёв"), cinematicEffects.HaloFalloff, 0.25f, 3f);
        cinematicEffects.HaloWarmth = SettingsSlider(L("Warmth", "Теплота оттенка"), cinematicEffects.HaloWarmth, 0f, 1f);
        cinematicEffects.HaloAtmosphereOnly = GUILayout.Toggle(cinematicEffects.HaloAtmosphereOnly, L("Atmosphere only", "Только в атмосфере"));
        // As with diagnostics, toggling the Advanced section is hidden from change detection.
        bool advancedChanged = GUI.changed;
        glowAdvanced = GUILayout.Toggle(glowAdvanced, L("Advanced", "Дополнительно"));
        GUI.changed = advancedChanged;
        if (glowAdvanced) {
            cinematicEffects.HaloCeiling = SettingsSlider(L("HDR limit", "Предел HDR"),
                cinematicEffects.HaloCeiling, 0f, 0.5f, "F3");
        }
        GUILayout.BeginHorizontal();
        // Values assigned in code do not raise GUI.changed, so each preset sets it explicitly to
        // mark settings dirty. Soft warm leaves HaloAtmosphereOnly as it is.
        if (GUILayout.Button(L("Soft warm", "Мягкий тёплый"))) {
            cinematicEffects.HaloEnabled = true; cinematicEffects.HaloBrightness = 3f;
            cinematicEffects.HaloWidth = 2f; cinematicEffects.HaloFalloff = 0.8f;
            cinematicEffects.HaloWarmth = 0.5f; cinematicEffects.HaloCeiling = 0.12f;
            GUI.changed = true;
        }
        // Default also turns atmosphere-only back on and calls Retry after resetting the values.
        if (GUILayout.Button(L("Default", "По умолчанию"))) {
            cinematicEffects.HaloEnabled = cinematicEffects.HaloAtmosphereOnly = true;
            cinematicEffects.HaloBrightness = cinematicEffects.HaloWidth = cinematicEffects.HaloFalloff = 1f;
            cinematicEffects.HaloCeiling = 0.06f; cinematicEffects.HaloWarmth = 0f;
            cinematicEffects.Retry();
            GUI.changed = true;
        }
        GUILayout.EndHorizontal();
        GUILayout.Label(L("Night look (aureole, cloud rims, discs):", "Ночной вид (ореол, контуры облаков, диски):"), settingsLabel);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(L("Realistic", "Реалистичный"))) { ApplyVisualLook(VisualLookPresets.Realistic); GUI.changed = true; }
        if (GUILayout.Button(L("Cinematic", "Кинематографичный"))) { ApplyVisualLook(VisualLookPresets.Cinematic); GUI.changed = true; }
        GUILayout.EndHorizontal();
        // Warns when either brightness or the HDR ceiling is zero or below, since either one alone
        // is flagged.
        if (cinematicEffects.HaloBrightness <= 0f || cinematicEffects.HaloCeiling <= 0f)
            GUILayout.Label(L("Zero glow brightness", "Нулевая яркость ореола"), settingsLabel);
        SettingsSection(L("Night cloud rims", "Ночные контуры облаков"));
        NightCloudRims rims = cinematicEffects.NightRims;
        rims.Enabled = GUILayout.Toggle(rims.Enabled, L("Reflected-light cloud rims", "Контуры от отражённого света"));
        rims.Brightness = SettingsSlider(L("Rim brightness", "Яркость контуров"), rims.Brightness, 0f, 32f);
        rims.Ceiling = SettingsSlider(L("Peak brightness", "Предельная яркость"), rims.Ceiling, 0f, 1f);
        rims.EdgePixels = SettingsSlider(L("Edge width (pixels)", "Ширина края (пиксели)"), rims.EdgePixels, 1f, 24f, "F1");
        rims.ReachDegrees = SettingsSlider(L("Maximum reach from source (degrees)", "Предел области от источника (градусы)"), rims.ReachDegrees, 1f, 14f, "F1");
        rims.Depth = SettingsSlider(L("Cloud density contrast", "Глубина / контраст плотности"), rims.Depth, 0.25f, 4f);
        rims.Falloff = SettingsSlider(L("Distance falloff", "Спад от источника"), rims.Falloff, 0.25f, 4f);
        rims.AutoColour = GUILayout.Toggle(rims.AutoColour, L("Use source colour", "Учитывать цвет источника"));
        rims.AllSources = GUILayout.Toggle(rims.AllSources, L("All visible reflected sources", "Все видимые отражающие источники"));
        GUILayout.Label(L("Rim tint", "Оттенок контуров"), settingsLabel);
        SettingsSwatch(rims.Tint);
        // UnityEngine.Color is a struct, so the tint is copied, edited per channel and assigned
        // back through the property.
        Color c = rims.Tint;
        c.r = SettingsSlider("R", c.r, 0f, 1f); c.g = SettingsSlider("G", c.g, 0f, 1f); c.b = SettingsSlider("B", c.b, 0f, 1f);
        rims.Tint = c;
        GUILayout.Label(L("Follows visible reflected light at night; eclipse controls are separate.", "Учитывает видимый отражённый свет ночью; настройки затмения отдельные."), settingsLabel);
        GUILayout.Label(rims.Status, settingsLabel);
    }

    /// <summary>
    /// Copies a preset into the aureole, rim and disc settings and turns on the halo and disc
    /// highlight protection. It only sets a message and does not save; the caller raises
    /// GUI.changed.
    /// </summary>
    void ApplyVisualLook(VisualLookPresets.Look look) {
        cinematicEffects.HaloEnabled = true;
        cinematicEffects.HaloBrightness = look.AureoleBrightness;
        cinematicEffects.HaloWidth = look.AureoleWidth;
        cinematicEffects.HaloFalloff = look.AureoleFalloff;
        cinematicEffects.HaloWarmth = look.AureoleWarmth;
        cinematicEffects.HaloCeiling = look.AureoleCeiling;
        cinematicEffects.NightRims.Brightness = look.RimBrightness;
        cinematicEffects.NightRims.Ceiling = look.RimCeiling;
        surfaceBrightness = look.DiscBrightness;
        discHighlightProtection = true;
        discHighlightKnee = look.DiscKnee;
        // The disc ceiling is kept at least 0.05 above the knee. Example: a knee of 0.8 with a
        // ceiling of 0.7 yields 0.85.
        discHighlightCeiling = Math.Max(look.DiscKnee + 0.05f, look.DiscCeiling);
        // The Russian preset name is picked by comparing look.Name with "Cinematic". Any other
        // name gets the Realistic translation.
        settingsMessage = L("Look applied: ", "Применён вид: ") +
            L(look.Name, look.Name == "Cinematic" ? "Кинематографичный" : "Реалистичный") +
            L(" (press Save to keep)", " (нажмите «Сохранить»)");
    }
}
