/*
 * Draws two tabs of an immediate-mode settings window, plus a list picker and a template export,
 * and runs again on every GUI pass. Each control is seeded from the current value on
 * `cinematicEffects`, a catalog entry or a field of this class, and its result is written straight
 * back, so edits apply at once. The eclipse tab shows measured eclipse geometry, then the live
 * eclipse, ring, twilight, cloud and preview controls. The body tab picks a body through
 * `SettingsPicker`, writes halo and disc overrides, and queues a profile in `pendingBodies` only
 * when `GUI.changed` shows an edit. Both pickers keep separate open flags but share
 * `pickerScroll`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

public sealed partial class MunGlow : MonoBehaviour
{
void DrawEclipseSettings()
{
    // Inspect runs before anything is drawn, so the `scattererProbe.Status` label near the end of
    // this tab shows the state from this same pass.
    scattererProbe.Inspect();
    SettingsSection(L("Actual celestial geometry", "Реальная геометрия небесных тел"));
    GUILayout.Label(cinematicEffects.EclipseStatus, settingsLabel);
    GUILayout.Label(L("Occulter", "Закрывающее тело") + ": " + cinematicEffects.EclipseBodyName, settingsLabel);
    // Diameters use four decimals and the invariant culture, so the separator is always a point
    // whatever the system locale, e.g. "0.5333°".
    GUILayout.Label(
        L("Real Sun diameter", "Реальный диаметр Солнца") + ": " +
        cinematicEffects.EclipseSunDiameterDeg.ToString("F4", CultureInfo.InvariantCulture) + "°",
        settingsLabel);
    GUILayout.Label(
        L("Real body diameter", "Реальный диаметр тела") + ": " +
        cinematicEffects.EclipseMoonDiameterDeg.ToString("F4", CultureInfo.InvariantCulture) + "°",
        settingsLabel);
    GUILayout.Label(
        L("Camera FOV", "Угол обзора камеры") + ": " +
        cinematicEffects.EclipseCameraFov.ToString("F1", CultureInfo.InvariantCulture) + "°",
        settingsLabel);
    // Coverage is a 0..1 fraction turned into a percent, e.g. 0.87345 becomes "87.35%".
    GUILayout.Label(
        L("Actual overlap", "Реальное перекрытие") + ": " +
        (cinematicEffects.EclipseActualCoverage * 100f).ToString("F2", CultureInfo.InvariantCulture) + "%",
        settingsLabel);

    SettingsSection(L("Eclipse studio - live controls",
        "Студия затмения — настройки в реальном времени"));
    cinematicEffects.EclipseEnabled = GUILayout.Toggle(cinematicEffects.EclipseEnabled,
        L("Eclipse enabled", "Затмение включено"));
    cinematicEffects.EclipseStrength = SettingsSlider(L("Effect strength", "Сила эффекта"), cinematicEffects.EclipseStrength, 0f, 1f, "F2");
    cinematicEffects.EclipseCoronaStrength = SettingsSlider(L("Corona brightness", "Яркость короны"),
        cinematicEffects.EclipseCoronaStrength, 0f, 8f, "F2");
    // A single button both starts and stops the probe, and its caption follows
    // `CoronaMaskProbeActive`.
    if (GUILayout.Button(cinematicEffects.CoronaMaskProbeActive
                ? L("Stop cloud-mask test",
                    "Завершить тест облачной маски")
                : L("Test: 12 seconds without solar cloud mask",
                    "Тест: 12 секунд без облачной маски Солнца")))
    {
        if (cinematicEffects.CoronaMaskProbeActive)
            cinematicEffects.StopCoronaMaskProbe();
        else
            cinematicEffects.StartCoronaMaskProbe();
    }
    // The countdown appears only while the probe runs and is shown to one decimal.
    if (cinematicEffects.CoronaMaskProbeActive)
    {
        GUILayout.Label(
            L("DIAGNOSTIC: solar emission ignores cloud attenuation; automatic restore in ",
                "ДИАГНОСТИКА: солнечные эффекты временно без облачного ослабления; возврат через ") +
            cinematicEffects.CoronaMaskProbeRemaining.ToString("F1", CultureInfo.InvariantCulture) + " s", settingsLabel);
    }
    cinematicEffects.EclipseAnnularHalo = SettingsSlider(
        L("Annular amber halo (cinematic, 0 = physical)",
            "Янтарный ореол кольцеобразной фазы (0 = физический)"), cinematicEffects.EclipseAnnularHalo, 0f, 1f, "F2");
    cinematicEffects.EclipseAmberTransition = SettingsSlider(
        L("Amber transition at narrow crescent",
            "Оранжевый переход при узком серпе"),
        cinematicEffects.EclipseAmberTransition, 0f, 1f, "F2");
    GUILayout.Label(L("Annular ring keeps actual Sun/Mun sizes; this is NOT totality.",
        "Кольцо сохраняет реальные размеры Солнца и Муны; это НЕ полная фаза."), settingsLabel);
    GUILayout.Label(L("Maximum possible coverage", "Максимальное перекрытие") + ": " +
        (cinematicEffects.EclipseMaximumCoverage * 100f).ToString("F2", CultureInfo.InvariantCulture) + "%", settingsLabel);
    GUILayout.Label(L("Live geometry probe", "Диагностика геометрии") + ": " +
        cinematicEffects.EclipseGeometryReport, settingsLabel);
    if (cinematicEffects.EclipseStockKerbolRadiusCorrected)
        GUILayout.Label(L("Stock Kerbol visual-radius mismatch corrected for eclipse geometry.",
            "Исправлено несоответствие радиуса штатного Кербола для геометрии затмения."), settingsLabel);
    // A margin of 0.05 above 1 keeps the note away from ratios near 1, e.g. 1.03 shows nothing
    // while 1.2 shows the note.
    if (cinematicEffects.EclipseAngularRadiusRatio > 1.05f)
        GUILayout.Label(L("The occultor is larger than the Sun. A large planet can also hide the near solar corona; totality does not imply a glowing planetary outline.",
            "Закрывающее тело крупнее Солнца. Большая планета закрывает и ближнюю солнечную корону; полное затмение не означает светящуюся обводку планеты."), settingsLabel);
    if (cinematicEffects.EclipseGeometryInconsistent)
        GUILayout.Label(L("WARNING: impossible overlap for these angular radii; report this geometry.",
            "ВНИМАНИЕ: перекрытие невозможно при этих угловых радиусах; сохраните диагностику."), settingsLabel);
    GUILayout.Label(L("Automatic limb style: airless solid bodies use the size-limited MunGlow effect; atmospheric bodies use their native atmosphere. Solar rings follow solar geometry.",
        "Обводка выбирается автоматически: безатмосферные твёрдые тела — эффект MunGlow с учётом размера; атмосферные — штатная атмосфера. Солнечное кольцо зависит от геометрии Солнца."), settingsLabel);
    cinematicEffects.EclipseCoronaRays = SettingsSlider(
        L("Corona plume structure", "Структура стримеров короны"),
        cinematicEffects.EclipseCoronaRays, 0f, 1f, "F2");
    cinematicEffects.EclipseCoronaMotion = SettingsSlider(
        L("Corona movement", "Динамика короны"),
        cinematicEffects.EclipseCoronaMotion, 0f, 1f, "F2");
    cinematicEffects.EclipseDiamondRing = SettingsSlider(
        L("Totality diamond ring", "Бриллиантовое кольцо полной фазы"),
        cinematicEffects.EclipseDiamondRing, 0f, 2f, "F2");
    SettingsSection(L("KSPEclipse-inspired annular ring",
        "Золотое кольцо — стиль KSPEclipse"));
    cinematicEffects.EclipseRingBloom = SettingsSlider(L("Ring brightness / bloom", "Яркость / свечение кольца"), cinematicEffects.EclipseRingBloom, 0f, 6f, "F2");
    // Width and the other narrow ranges below use three decimals, so steps such as 0.010 to 0.400
    // stay visible in the readout.
    cinematicEffects.EclipseRingWidth = SettingsSlider(L("Ring glow width (not body size)", "Ширина свечения кольца (не размер тел)"),
        cinematicEffects.EclipseRingWidth, 0.010f, 0.400f, "F3");
    cinematicEffects.EclipseChromoIntensity = SettingsSlider(L("Red chromosphere intensity", "Интенсивность красной хромосферы"), cinematicEffects.EclipseChromoIntensity, 0f, 6f, "F2");
    cinematicEffects.EclipseChromoWidth = SettingsSlider(L("Chromosphere thickness", "Толщина хромосферы"),
        cinematicEffects.EclipseChromoWidth, 0.002f, 0.080f, "F3");
    cinematicEffects.EclipseHaloIntensity = SettingsSlider(L("Golden halo intensity", "Интенсивность золотого гало"), cinematicEffects.EclipseHaloIntensity, 0f, 5f, "F2");
    cinematicEffects.EclipseHaloWidth = SettingsSlider(L("Golden halo width", "Ширина золотого гало"), cinematicEffects.EclipseHaloWidth, 0.10f, 3.0f, "F2");
    cinematicEffects.EclipseBeadIntensity = SettingsSlider(L("Bright bead intensity", "Яркость светящейся бусины"), cinematicEffects.EclipseBeadIntensity, 0f, 6f, "F2");
    cinematicEffects.EclipseBeadSize = SettingsSlider(L("Bright bead size", "Размер светящейся бусины"),
        cinematicEffects.EclipseBeadSize, 0.020f, 0.600f, "F3");
    cinematicEffects.EclipseMotionSpeed = SettingsSlider(L("Animation speed", "Скорость анимации"), cinematicEffects.EclipseMotionSpeed, 0f, 3.0f, "F2");
    cinematicEffects.EclipseRingMotion = SettingsSlider(L("Ring shimmer / drift", "Мерцание / дрейф кольца"), cinematicEffects.EclipseRingMotion, 0f, 1f, "F2");
    GUILayout.Label(L("Ring glow controls affect only the artistic rim and halo. The real Sun and occultor sizes stay physical.",
        "Эти параметры меняют только художественное свечение каймы. Реальные угловые размеры Солнца и закрывающего тела не меняются."), settingsLabel);
    DrawEclipsePresetControls();
    cinematicEffects.EclipseCeiling = SettingsSlider(L("HDR cap", "Предел яркости HDR"), cinematicEffects.EclipseCeiling, 0f, 3f, "F3");
    SettingsSection(L("360 degree twilight", "Круговая заря на горизонте"));
    cinematicEffects.EclipseHorizonGlow = SettingsSlider(L("Horizon glow", "Яркость зари"), cinematicEffects.EclipseHorizonGlow, 0f, 1f, "F2");
    cinematicEffects.EclipseSkyDim = SettingsSlider(L("Scene dimming", "Затемнение сцены"), cinematicEffects.EclipseSkyDim, 0f, 1f, "F2");
    cinematicEffects.EclipseSurfaceDesaturation = SettingsSlider(L("Terrain desaturation", "Обесцвечивание поверхности"),
        cinematicEffects.EclipseSurfaceDesaturation, 0f, 1f, "F2");
    cinematicEffects.EclipseSkyFill = SettingsSlider(L("Sky twilight brightness", "Сумеречная яркость неба"), cinematicEffects.EclipseSkyFill, 0f, 1f, "F2");
    GUILayout.Label(L("Horizon sunset colour", "Цвет круговой зари"), settingsLabel);
    SettingsSwatch(cinematicEffects.EclipseHorizonColour);
    // `Color` is a struct, so the channels are edited on a copy and the copy is assigned back.
    // Without that assignment the slider edits would be lost, and alpha is carried over untouched.
    Color horizonColour = cinematicEffects.EclipseHorizonColour;
    horizonColour.r = SettingsSlider("R", horizonColour.r, 0f, 1f, "F2");
    horizonColour.g = SettingsSlider("G", horizonColour.g, 0f, 1f, "F2");
    horizonColour.b = SettingsSlider("B", horizonColour.b, 0f, 1f, "F2");
    cinematicEffects.EclipseHorizonColour = horizonColour;
    GUILayout.Label(L("Zenith indigo colour", "Цвет неба в зените"), settingsLabel);
    SettingsSwatch(cinematicEffects.EclipseSkyColour);
    // Same copy, edit and assign-back pattern as the horizon colour, for the zenith colour.
    Color skyColour = cinematicEffects.EclipseSkyColour;
    skyColour.r = SettingsSlider("R", skyColour.r, 0f, 1f, "F2");
    skyColour.g = SettingsSlider("G", skyColour.g, 0f, 1f, "F2");
    skyColour.b = SettingsSlider("B", skyColour.b, 0f, 1f, "F2");
    cinematicEffects.EclipseSkyColour = skyColour;
    SettingsSection(L("Real volumetric EVE clouds",
        "Настоящие объёмные облака EVE"));
    cinematicEffects.EclipseCloudGlow = SettingsSlider(L("EVE residual sunlight", "Остаточный солнечный свет EVE"),
        cinematicEffects.EclipseCloudGlow, 0f, 1f, "F2");
    cinematicEffects.EclipseCloudBounce = SettingsSlider(L("EVE twilight ambient", "Сумеречная подсветка EVE"),
        cinematicEffects.EclipseCloudBounce, 0f, 1f, "F2");
    cinematicEffects.EclipseCloudWarmth = SettingsSlider(L("Warmth - blue to amber",
        "Теплота — синий / янтарный"), cinematicEffects.EclipseCloudWarmth, 0f, 1f, "F2");
    // The new toggle value is compared with the stored one, so `Restore` runs only on a real flip
    // and not on every GUI pass.
    bool nativePartialClouds = GUILayout.Toggle(
        cinematicEffects.NativePartialCloudLighting,
        L("Native partial cloud lighting (experimental)", "Штатный свет EVE в частной фазе (эксперимент)"));
    if (nativePartialClouds != cinematicEffects.NativePartialCloudLighting)
    {
        cinematicEffects.NativePartialCloudLighting = nativePartialClouds;
        Restore();
    }
    GUILayout.Label(L("Experimental native eclipse lighting may extinguish clouds. Leave off for residual recovery.",
        "Экспериментальный режим может погасить облака в реальном затмении. Для восстановления света оставь выключенным."),
        settingsLabel);
    GUILayout.Label(cinematicEffects.CloudLightStatus, settingsLabel);
    cinematicEffects.CloudDetailLight = SettingsSlider(L("Cloud edge light", "Подсветка краёв облаков"), cinematicEffects.CloudDetailLight, 0f, 1f, "F2");
    cinematicEffects.CloudSourceGlow = SettingsSlider(L("Cloud glow near light source", "Свечение облаков около источника"), cinematicEffects.CloudSourceGlow, 0f, 1f, "F2");
    cinematicEffects.CloudShaftLight = SettingsSlider(L("Cloud light bands", "Полосы света в облаках"), cinematicEffects.CloudShaftLight, 0f, 1f, "F2");
    // Same change-detection as above, but this flag is a field of this class and not of
    // `cinematicEffects`.
    bool nativeRays = GUILayout.Toggle(solarEclipseNativeCloudRays,
        L("Native cloud rays (experimental)", "Штатные лучи облаков (эксперимент)"));
    if (nativeRays != solarEclipseNativeCloudRays)
    {
        solarEclipseNativeCloudRays = nativeRays;
        Restore();
    }
    GUILayout.Label(
        L("Uses EVE/Scatterer light volumes. Switch off if clouds become too dark; full totality may produce no visible rays.",
            "Использует световые объёмы EVE/Scatterer. Выключи, если облака слишком темнеют; в полной фазе лучи могут быть не видны."),
        settingsLabel);
    GUILayout.Label(L("Cloud renderer", "Рендер облаков") + ": " + status, settingsLabel);
    GUILayout.Label(scattererProbe.Status, settingsLabel);
    // Shows `appliedLayerCount` as it stands when this tab is drawn.
    GUILayout.Label(L("Cloud layers patched this frame", "Слоёв EVE с подсветкой") + ": " +
        appliedLayerCount.ToString(), settingsLabel);
    GUILayout.Label(L("EVE volumetric lighting needs active Scatterer/EVE cloud hook. No global AmbientLight overrides.", "Для объёмной подсветки нужен активный перехват EVE/Scatterer. Глобальный AmbientLight не меняется."), settingsLabel);
    SettingsSection(L("Preview: nonphysical alignment ONLY", "Предпросмотр: искусственное совмещение"));
    cinematicEffects.EclipsePreviewEnabled = GUILayout.Toggle(cinematicEffects.EclipsePreviewEnabled,
        L("Simulate eclipse (temporarily)", "Симулировать затмение (временно)"));
    if (cinematicEffects.EclipsePreviewEnabled)
    {
        GUILayout.Label(L("Moves the body only in the eclipse shader. Its angular SIZE stays physical. Disable to return to real orbits.", "Меняет только направление диска в шейдере. УГЛОВОЙ РАЗМЕР остаётся реальным. Выключи для настоящих орбит."), settingsLabel);
        // Candidates are rebuilt every pass: bodies whose `referenceBody` is `lighting.Host` and
        // whose radius is positive. If `lighting.Host` is null the list stays empty.
        List<string> coverageBodies = new List<string>();
        if (FlightGlobals.Bodies != null)
        {
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (body != null && lighting.Host != null &&
                    body.referenceBody == lighting.Host && body.Radius > 0d)
                    coverageBodies.Add(body.name);
            }
        }
        if (coverageBodies.Count == 0)
            GUILayout.Label(L("No satellite available", "Нет доступных спутников"), settingsLabel);
        else
        {
            // If the stored preview body is missing from the list, the index falls back to 0. The
            // assignment below then overwrites `EclipsePreviewBody` with the first candidate.
            int bodyIndex = coverageBodies.IndexOf(cinematicEffects.EclipsePreviewBody);
            if (bodyIndex < 0) bodyIndex = 0;
            int selected = SettingsPicker(L("Preview body", "Тело для просмотра"), coverageBodies, bodyIndex, ref eclipseBodyPicker);
            cinematicEffects.EclipsePreviewBody = coverageBodies[selected];
        }
        // The requested overlap uses four decimals. The shown overlap below can differ from it,
        // because the body's real size limits it.
        cinematicEffects.EclipsePreviewCoverage = SettingsSlider(
            L("Requested overlap", "Перекрытие (запрос)"), cinematicEffects.EclipsePreviewCoverage, 0f, 1f, "F4");
        GUILayout.Label(L("Shown overlap", "Показанное перекрытие") + ": " +
            (cinematicEffects.EclipseRenderedCoverage * 100f).ToString("F2", CultureInfo.InvariantCulture) + "%",
            settingsLabel);
        GUILayout.Label(L("Maximum overlap is limited by true size of the body.", "Максимальное перекрытие ограничено настоящим размером тела."), settingsLabel);
        // Leaving preview only clears the flag. The body and coverage choices stay stored for the
        // next time preview is switched on.
        if (GUILayout.Button(L("Exit simulation", "Выйти из симуляции")))
            cinematicEffects.EclipsePreviewEnabled = false;
    }
    GUILayout.Label(L("Changes take effect immediately. Save writes visual settings; simulation state is never saved.", "Изменения видны сразу. «Сохранить» записывает визуальные настройки; режим симуляции не сохраняется."), settingsLabel);
}
/// <summary>
/// Returns the chosen index into `names`, or -1 for an empty list. The caller keeps the expanded or
/// collapsed state in `open`, passed by reference, so each picker has its own flag. Buttons show
/// `ShortName` text, with the full name as tooltip. Clicking an entry selects it and collapses the
/// list.
/// </summary>
int SettingsPicker(string label, List<string> names, int current, ref bool open)
{
    if (names.Count == 0)
        return -1;
    // Out-of-range indices are pulled into the list, e.g. 5 with three names becomes 2 and -1
    // becomes 0.
    current = Mathf.Clamp(current, 0, names.Count - 1);
    string button = label + ": " + SettingsUiLayout.ShortName(names[current]);
    // The header button flips the open flag, so the same button both expands and collapses the
    // list.
    if (GUILayout.Button(new GUIContent(button, names[current]), GUILayout.Height(28f)))
        open = !open;
    if (open)
    {
        // The list scrolls inside a fixed 150-pixel-high view, so long body lists don't stretch
        // the window.
        pickerScroll = GUILayout.BeginScrollView(pickerScroll, GUILayout.Height(150f));
        for (int i = 0; i < names.Count; i++)
        {
            if (GUILayout.Button(new GUIContent(SettingsUiLayout.ShortName(names[i]), names[i]),
                    GUILayout.Height(25f)))
            {
                current = i;
                open = false;
            }
        }
        GUILayout.EndScrollView();
    }
    return current;
}
void DrawBodySettings()
{
    // Stars and excluded entries are dropped. The early return below also keeps `SettingsPicker`'s
    // -1 from ever being used as an index here.
    List<BodyCatalog.Entry> bodies = lighting.Catalog.Bodies.FindAll(delegate(BodyCatalog.Entry entry) { return !entry.Star && !entry.Excluded; });
    if (bodies.Count == 0)
    {
        GUILayout.Label(L("No bodies found", "Тела не найдены"), settingsLabel);
        return;
    }

    List<string> names = bodies.ConvertAll(delegate(BodyCatalog.Entry entry) { return entry.Body.name; });
    // If the remembered body is gone, selection falls back to `moonName`. If that is also missing,
    // `IndexOf` gives -1 and `Math.Max` turns it into 0.
    int selectedIndex = names.IndexOf(selectedSurfaceBody);
    if (selectedIndex < 0)
        selectedIndex = Math.Max(0, names.IndexOf(moonName));
    selectedIndex = SettingsPicker(L("Body", "Тело"), names, selectedIndex, ref bodyPicker);
    BodyCatalog.Entry selected = bodies[selectedIndex];
    // The chosen name is stored back so the next pass keeps the same selection.
    selectedSurfaceBody = selected.Body.name;
    EclipseOccultorKind occultorKind = EclipseVisualScale.Classify(
        true, selected.Body.isStar, selected.Body.atmosphere, selected.Body.hasSolidSurface);
    // Any kind that is not gas giant, atmospheric solid or airless solid falls through to the "no
    // synthetic limb" text.
    string eclipseStyle = occultorKind == EclipseOccultorKind.GasGiant
        ? L("Gas giant: native atmosphere, no full solar outline",
            "Газовый гигант: штатная атмосфера без полной солнечной обводки")
        : occultorKind == EclipseOccultorKind.AtmosphericSolid
            ? L("Atmospheric solid: native atmospheric limb",
                "Твёрдое тело с атмосферой: штатное атмосферное свечение")
            : occultorKind == EclipseOccultorKind.AirlessSolid
                ? L("Airless solid: MunGlow limb, limited by apparent size",
                    "Без атмосферы: обводка MunGlow с учётом видимого размера")
                : L("No synthetic eclipse limb", "Без искусственной обводки затмения");
    GUILayout.Label(L("Eclipse effect", "Эффект при затмении") + ": " + eclipseStyle, settingsLabel);

    // Edits made before this point, such as a picker click, are saved and `GUI.changed` is
    // cleared. The check below then reacts only to edits of this body's values, and the saved flag
    // is merged back at the end.
    bool bodyChanged = GUI.changed;
    GUI.changed = false;
    HaloSettings settings = Halo(selectedSurfaceBody);
    GUILayout.Label(L("Aureole mode", "Режим ореола"), settingsLabel);
    // Any mode string other than "Off" or "Original" maps to index 2 and is written back as
    // "Soft".
    int mode = settings.Mode == "Off" ? 0 : settings.Mode == "Original" ? 1 : 2;
    mode = GUILayout.SelectionGrid(mode, new[] { L("Off", "Выкл"), L("Original", "Обычный"), L("Soft", "Мягкий") }, 3, GUILayout.Height(28f));
    float size = SettingsSlider(L("Glow width", "Ширина свечения"), settings.Size, 0.25f, 4f, "F2");
    float intensity = SettingsSlider(L("Reflected light", "Отражённый свет"), settings.Intensity, 0f, 3f, "F2");
    // The halo override is rebuilt and stored on every pass, even when nothing changed, so the
    // dictionary always holds an entry for a viewed body.
    haloOverrides[selectedSurfaceBody] = new HaloSettings { Mode = mode == 0 ? "Off" : mode == 1 ? "Original" : "Soft", Size = size, Intensity = intensity };
    // The disc brightness slider is seeded from `SurfaceMultiplier`, and its result is stored in
    // `surfaceOverrides` on every pass.
    surfaceOverrides[selectedSurfaceBody] = SettingsSlider(L("Disc brightness", "Яркость диска"), SurfaceMultiplier(selected), 0f, 3f, "F2");

    SettingsSection(L("Light colour", "Цвет света"));
    Color before = selected.Colour;
    SettingsSwatch(before);
    Color colour = before;
    colour.r = SettingsSlider("R", colour.r, 0f, 1f, "F2");
    colour.g = SettingsSlider("G", colour.g, 0f, 1f, "F2");
    colour.b = SettingsSlider("B", colour.b, 0f, 1f, "F2");
    // Colour is treated as changed only when the summed channel difference exceeds 0.00001, e.g.
    // red moved from 0.80 to 0.85 gives 0.05. The stored value passes through
    // `BodyCatalog.Chroma`, so it may not equal the slider values exactly.
    if (Mathf.Abs(colour.r - before.r) + Mathf.Abs(colour.g - before.g) + Mathf.Abs(colour.b - before.b) > 0.00001f)
    {
        selected.Colour = BodyCatalog.Chroma(colour);
        selected.ExplicitColour = true;
    }

    // The Advanced toggle only expands the section, so `GUI.changed` is restored around it.
    // Opening the section is then not counted as a body edit.
    bool wasGuiChanged = GUI.changed;
    bodyAdvanced = GUILayout.Toggle(bodyAdvanced, L("Advanced", "Дополнительно"));
    GUI.changed = wasGuiChanged;
    if (bodyAdvanced)
    {
        // Albedo is shown as a float slider over 0..1 with three decimals, and the result is
        // assigned back to the entry.
        selected.Albedo = SettingsSlider(L("Albedo", "Альбедо"),
            (float)selected.Albedo, 0, 1, "F3");
        // Grid index 0 means Lunar and 1 means Lambert, so the flag is true exactly when the grid
        // returns 0.
        selected.LunarSurface = GUILayout.SelectionGrid(selected.LunarSurface ? 0 : 1, new[] { "Lunar", "Lambert" }, 2, GUILayout.Height(26f)) == 0;
    }
    // Any edit to halo, disc brightness, colour or the advanced fields rebuilds this body's
    // profile into `pendingBodies` and clears the status message. A plain body switch does not.
    if (GUI.changed)
    {
        pendingBodies[selectedSurfaceBody] = CreateBodyProfile(selected);
        settingsMessage = "";
    }
    GUI.changed |= bodyChanged;
    // The button only sets `settingsDialog`; no profile data changes in this method.
    if (GUILayout.Button(L("Reset body profile", "Сбросить профиль тела")))
        settingsDialog = 2;

    SettingsSection(L("Planet packs", "Планетные паки"));
    GUILayout.Label(PackReport.Summary, settingsLabel);
    // The log hint appears only when `PackReport` counted at least one warning.
    if (PackReport.Warnings > 0)
        GUILayout.Label(L("Config warnings: see [MunGlow.Pack] in KSP.log", "Предупреждения конфигов: см. [MunGlow.Pack] в KSP.log"), settingsLabel);
    if (GUILayout.Button(L("Export template for all bodies and cloud layers", "Экспорт шаблона для всех тел и слоёв облаков")))
        ExportPackTemplate();
}
/// <summary>
/// Writes `PackTemplateText()` to a fixed file under the application root and creates the folder
/// first if needed. Any exception is caught, logged and reported through `settingsMessage`, so a
/// failed write does not break the GUI pass that clicked the button.
/// </summary>
void ExportPackTemplate()
{
    try
    {
        string root = Path.Combine(KSPUtil.ApplicationRootPath,
            "GameData/MunGlow/PackTemplate");
        Directory.CreateDirectory(root);
        string target = Path.Combine(root, "MunGlow_PackTemplate.txt");
        // `WriteAllText` replaces an existing template. `UTF8Encoding(false)` writes the file
        // without a byte-order mark.
        File.WriteAllText(target, PackTemplateText(), new UTF8Encoding(false));
        // The status message shows the path relative to the game folder, while the log line
        // records the full path.
        settingsMessage = L("Template written: ", "Шаблон записан: ") +
            "GameData/MunGlow/PackTemplate/MunGlow_PackTemplate.txt";
        UnityEngine.Debug.Log("[MunGlow.Pack] Template written: " + target);
    }
    catch (Exception x)
    {
        settingsMessage = L("Template export failed; see KSP.log", "Не удалось записать шаблон, см. KSP.log");
        UnityEngine.Debug.LogError("[MunGlow.Pack] Template export failed: " + x);
    }
}
}
