/*
 * Holds the per-flight state of a MonoBehaviour started in the flight scene, covering toolbar
 * buttons, cloud and eclipse integration, settings-window flags, timing counters and diagnostics.
 * The helpers shown here read per-body halo settings from ConfigNodes, copy them, look them up
 * with overrides taking precedence over defaults, and write colours and keys back to ConfigNodes.
 * UI text goes through L, which picks English or Russian from a single flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.Flight, false)]
public sealed partial class MunGlow : MonoBehaviour
{
	internal const string PatchId = "local.munglow.universal.rc0619";

	private static MunGlow instance;

	private Harmony harmony;

	/// <summary>
	/// Covers public and non-public, instance and static members, so reflection lookups made with
	/// it find a member whatever its access or binding.
	/// </summary>
	private const BindingFlags Flags = (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

	private bool panel;

	private bool broken;

	private bool rendering;

	private bool russianUi;

	private bool phaseAdapterAvailable;

	private int appliedLayerCount;

	private int cloudCandidatesSeen;

	private int cloudMaterialsRecognized;

	private bool panelStartsOpen;

	private bool usingSharedToolbar;

	private ApplicationLauncherButton stockToolbarButton;

	private Texture2D stockToolbarIconActive;

	private Texture2D stockToolbarIconInactive;

	private bool stockToolbarEventsRegistered;

	private bool sceneChangeHooked;

	private bool restoredWithError;

	private bool cloudIntegrationAvailable;

	private bool solarEclipseNativeCloudRays;

	internal double skyMs;

	internal double meteorMs;

	private float lastLateUpdateSpikeLog;

	private LunarVolumeAdapter lunarVolume;

	private bool lunarVolumeBound;

	private bool lunarInterLayerShadows;

	private int eveDirectionId;

	private bool eclipseBloodMoonEnabled;

	private MoonSurface surface;

	private ConfigNode userConfig;

	private CelestialBody cloudBody;

	private CelestialBody surfaceHost;

	private float cloudLevel;

	private float cloudBlend;

	private object ownerRenderer;

	private int refreshCount;

	private int recoveryCount;

	private float lastDiagnostic;

	private bool diagnosticLogging;

	private bool solverBroken;

	private bool writeDiagnosticSnapshot;

	private float lastSnapshot;

	private float flightStartTime;

	private const float DefaultSurfaceBrightness = 1f;

	private double airColumn;

	private double bloodMoonAmount;

	private System.Type scattererType;

	private Camera ownerCamera;

	private Vector3 moonDirection;

	private Color moonColor;

	private double sunElevation;

	private double moonElevation;

	private double phase;

	private double lunarEclipse;

	private double peakCloudLuminance;

	private int settingsTab;

	private int settingsDialog;

	private bool bodyPicker;

	private bool cloudBodyPicker;

	private bool cloudLayerPicker;

	private bool eclipseBodyPicker;

	private bool bodyAdvanced;

	private bool glowAdvanced;

	private bool diagnostics;

	private bool settingsDirty;

	private Vector2 settingsScroll;

	private Vector2 pickerScroll;

	private GUIStyle settingsLabel;

	private GUIStyle settingsHeading;

	private GUIStyle settingsValue;

	private bool eclipsePresetPicker;

	private List<EclipsePresetItem> eclipsePresetCache;

	private float eclipsePresetCacheUntil;

	private bool eclipsePresetCacheRussian;

    // Halo keys are CelestialBody.name.
    private static HaloSettings ReadHalo(ConfigNode n)
	{
		HaloSettings h = new HaloSettings();
		// Mode matching ignores case and stores the canonical spelling, so "off" becomes "Off".
		// Any other value, or a missing key, leaves the mode set by new HaloSettings.
		string mode = n.GetValue("mode");
		if (string.Equals(mode, "Original", StringComparison.OrdinalIgnoreCase)) {
			h.Mode = "Original";
		} else if (string.Equals(mode, "Off", StringComparison.OrdinalIgnoreCase)) {
			h.Mode = "Off";
		}
		h.Size = Read(n, "size", 1f, 0.25f, 4f);
		h.Intensity = Read(n, "intensity", 1f, 0f, 3f);
		return h;
	}

    private static HaloSettings CopyHalo(HaloSettings h)
	{
		// Builds a separate object, so later edits to the copy leave the source settings
		// unchanged.
		return new HaloSettings {
			Mode = h.Mode,
			Size = h.Size,
			Intensity = h.Intensity
		};
	}

    private static string ColourText(Color c)
	{
		// Invariant culture keeps the decimal separator a dot in any locale. Alpha is always
		// written as 1, so (1, 0, 0.5, 0.3) becomes "1.0000,0.0000,0.5000,1".
		return c.r.ToString("F4", CultureInfo.InvariantCulture) + "," + c.g.ToString("F4", CultureInfo.InvariantCulture) + "," + c.b.ToString("F4", CultureInfo.InvariantCulture) + ",1";
	}

    private static void Put(ConfigNode n, string key, string value)
	{
		// Overwrites an existing key and adds only a missing one, so repeated saves never leave
		// duplicate entries for a key.
		if (n.HasValue(key)) {
			n.SetValue(key, value, false);
		} else {
			n.AddValue(key, value);
		}
	}

	private HaloSettings Halo(string name)
	{
		HaloSettings h;
		// Overrides are checked before defaults. A null name or an unknown body gets a fresh
		// default object, so callers never share or alter a stored entry.
		if (name != null && (haloOverrides.TryGetValue(name, out h) || haloDefaults.TryGetValue(name, out h))) {
			return h;
		}
		return new HaloSettings();
	}

    private float HaloIntensity(CelestialBody body)
	{
		// A null body falls back to intensity 1.
		return ((body == null) ? 1f : Halo(body.name).Intensity);
	}

	// ---- UI -----------------------------------------------------------------

	private string L(string en, string ru)
	{
		// Every translated label passes through here, so switching russianUi changes all UI text
		// at once.
		return russianUi ? ru : en;
	}

	private string ProfileState(bool saved)
	{
		return L(saved ? "SAVED" : "auto", saved ? "СОХРАНЕН" : "авто");
	}
}
