/*
 * Holds the settings and per-frame state of the MunGlow behaviour, along with four helper types.
 * MunGlowToolbar finds the ToolbarController type by name in the loaded assemblies and creates,
 * retargets or removes one button purely through reflection, using a single host object that
 * survives scene loads. NightCloudRims blits one halo pass per visible night-side source into a
 * command buffer, and loads and saves its clamped settings through ConfigNode keys.
 * MunGlowScattererProbe polls Scatterer's objects at most every five seconds without writing to
 * them and reports counts in Status. OptionalRenderApi offers find, get, set and shallow-clone by
 * reflection, and throws when a member is absent.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Reflection;

public sealed partial class MunGlow : MonoBehaviour {
	private static readonly string[] FloatNames = {"useEclipses", "godraysSoftwareSwitch"};
	private static readonly string[] Keywords = {
		"LIGHT_VOLUME_ON", "LIGHT_VOLUME_OFF", "DISCRETE_LIGHT_SAMPLES_ON", "DISCRETE_LIGHT_SAMPLES_OFF"
	};
	/// <summary>
	/// Ordinal comparison, so node names match only with exact case.
	/// </summary>
	private static readonly HashSet<string> WrittenSettingsNodes = new HashSet<string>(StringComparer.Ordinal) {
		"BODY", "CLOUD_LAYER", "SURFACE_BODY", "CLOUD_HALO"
	};
	/// <summary>
	/// Read once from the assembly's own version when the type is initialised.
	/// </summary>
	internal static readonly string PluginVersion = typeof(MunGlow).Assembly.GetName().Version.ToString();
	/// <summary>
	/// Keyed by material, so each material has at most one Saved record.
	/// </summary>
	private Dictionary<Material, Saved> saved = new Dictionary<Material, Saved>();
	private bool on = true;
	private bool cloudLightingEnabled = true;
	private bool extendedCloudSource = true;
	private float extendedCloudStrength = 1f;
	private readonly Dictionary<string, string> layerDiagnostics = new Dictionary<string, string>();
	private bool toolbarButton = true;
	private string toolbarMode = "Auto";
	private string status = "Starting";
	private string hostName = "Kerbin";
	private string moonName = "Mun";
	private string starName = "";
	private float gain = 160f;
	private float diffuseCloudLight = 0.12f;
	private float nightSkylight = 0.06f;
	private float cloudPeakBrightness = 0.12f;
	private float silverLiningStrength = 0.25f;
	private readonly ReflectedReceiverLights receiverLights = new ReflectedReceiverLights();
	private readonly CinematicPostProcessing postProcessing = new CinematicPostProcessing();
	private readonly CinematicLightEffects cinematicEffects = new CinematicLightEffects();
	private readonly MeteorShower meteors = new MeteorShower();
	private readonly StarTwinkle stars = new StarTwinkle();
	private readonly MunGlowScattererProbe scattererProbe = new MunGlowScattererProbe();
	private readonly ScattererOceanGlints oceanGlints = new ScattererOceanGlints();
	private readonly TufxExposureAdapter exposureAdapter = new TufxExposureAdapter();
	private bool atmosphereTint = true;
	private bool redMoonEnabled = true;
	private bool surfaceEnabled = true;
	private readonly Dictionary<CelestialBody, MoonSurface> surfaces = new Dictionary<CelestialBody, MoonSurface>();
	private readonly AutoLighting lighting = new AutoLighting();
	private Color smoothedCloudColour = Color.black;
	/// <summary>
	/// Starts at -1, which Unity's frame count never equals, so the first comparison against the
	/// current frame cannot match.
	/// </summary>
	private int computedFrame = -1;
	private float transitionSeconds = 1.1f;
	private float cloudStartupDelay = 3f;
	/// <summary>
	/// Pairs a child camera with its owner camera, an untyped renderer and a per-material snapshot,
	/// so all four can be handled together.
	/// </summary>
	private sealed class Suspended {
		internal Camera child;
		internal Camera owner;
		internal object renderer;
		internal Dictionary<Material, Saved> state;
	}
	/// <summary>
	/// A stack, so the most recently suspended entry is taken out first.
	/// </summary>
	private readonly Stack<Suspended> suspended = new Stack<Suspended>();
	private float surfaceBrightness = DefaultSurfaceBrightness;
	private bool discHighlightProtection = true;
	private float discHighlightKnee = 1f;
	private float discHighlightCeiling = 1.5f;
	private string selectedSurfaceBody = "";
	private string selectedCloudBody = "";
	private string selectedCloudLayer = "";
	private string cloudProfileMessage = "";
	private string profileMessage = "";
	private readonly HashSet<string> savedBodyProfiles = new HashSet<string>(StringComparer.Ordinal);
	/// <summary>
	/// A new entry starts as Soft mode with size and intensity 1.
	/// </summary>
	private sealed class HaloSettings {
		internal string Mode = "Soft";
		internal float Size = 1f;
		internal float Intensity = 1f;
	}
	/// <summary>
	/// Defaults and overrides are both keyed by ordinal, case-sensitive strings.
	/// </summary>
	private readonly Dictionary<string, HaloSettings> haloDefaults = new Dictionary<string, HaloSettings>(StringComparer.Ordinal);
	private readonly Dictionary<string, HaloSettings> haloOverrides = new Dictionary<string, HaloSettings>(StringComparer.Ordinal);
	private readonly Dictionary<string, float> surfaceOverrides = new Dictionary<string, float>(StringComparer.Ordinal);
	private int surfaceResolution = 256;
	private float tintStrength = 1f;
	private float cloudAltitude = 2500f;
	private float redMoonHorizonStart = 12f;
	private float redMoonHorizonFull = 1.5f;
	private float redMoonStrength = 0.75f;
	private float redMoonExposureCompensation = 0.55f;
	private float eclipseRedStrength = 1f;
	private float eclipseResidualLight = 0.04f;
	private double transmission = 1.0;
	private Color tint = Color.white;
	private int steps = 4;
	/// <summary>
	/// Starts far below any real frame number, so no early frame can look like a recent render.
	/// </summary>
	private int lastRenderFrame = -100;
	private readonly CloudProfiles cloudProfiles = new CloudProfiles();
	private readonly Dictionary<CloudProfiles.Profile, CloudLayerState> layerStates = new Dictionary<CloudProfiles.Profile, CloudLayerState>();
	/// <summary>
	/// Snapshot of one material's cloud-lighting values: vectors, colour, step settings and
	/// parallel float and keyword arrays.
	/// </summary>
	private sealed class Saved {
		internal CloudLayerState layer;
		internal int lightSteps;
		internal float lightStepSize;
		internal Vector4 direction;
		internal Vector4 directPhase;
		internal Vector4 multiplePhase;
		internal Vector4 eveDirection;
		internal bool hasPhase;
		internal bool hasSkylight;
		internal float skylight;
		internal Color color;
		internal float[] floats;
		internal bool[] keywords;
		internal RealismCloudBridge.Scope diffuseScope;
	}
	/// <summary>
	/// Per-profile lighting state: its target light, source body, direction, colour and blend, plus
	/// revision and frame markers that start at -1.
	/// </summary>
	private sealed class CloudLayerState {
		internal AutoLighting.LayerLight target;
		internal CelestialBody source;
		internal Vector3 direction;
		internal Color colour = Color.black;
		internal float blend;
		internal double sourceRemaining = 1.0;
		internal bool reflectedMode;
		internal CloudProfiles.Profile profile;
		internal int revision = -1;
		internal int frame = -1;
	}
	private readonly HashSet<string> layerWarnings = new HashSet<string>();
	private Rect settingsWindow = new Rect(20f, 70f, 560f, 620f);
	private string settingsMessage = "";
	private string eclipsePresetName = "My Gold Ring";
	private string selectedEclipsePresetPath = "";
	private sealed class EclipsePresetItem {
		public string DisplayName;
		public string Path;
		public bool IsUser;
	}
	/// <summary>
	/// Config nodes waiting to be used, keyed by ordinal name.
	/// </summary>
	private readonly Dictionary<string, ConfigNode> pendingBodies = new Dictionary<string, ConfigNode>(StringComparer.Ordinal);
	private readonly Dictionary<string, ConfigNode> pendingClouds = new Dictionary<string, ConfigNode>(StringComparer.Ordinal);
	/// <summary>
	/// Off gives 0, Original halves the size and any other mode uses the full size; for example,
	/// Original with Size 2 gives 1.
	/// </summary>
	private float BodyHaloWidth(CelestialBody body) {
		HaloSettings halo = Halo(body.name);
		return halo.Mode == "Off" ? 0f : halo.Size * (halo.Mode == "Original" ? 0.5f : 1f);
	}
	private double ReflectedLunarMultiplier(CelestialBody body) { return HaloIntensity(body); }
	/// <summary>
	/// All five conditions must hold; map view or a non-flight scene blocks the camera even when
	/// the effect is on.
	/// </summary>
	private bool ExposureCameraAllowed(Camera camera) {
		return on && !broken && HighLogic.LoadedSceneIsFlight && !MapView.MapIsEnabled && IsFlightCamera(camera);
	}
	/// <summary>
	/// Returns 0 whenever no eclipse star is set, so the visual dusk value is read only while an
	/// eclipse star exists.
	/// </summary>
	private double EclipseExposureDusk() {
		return cinematicEffects.EclipseStar == null ? 0d : cinematicEffects.EclipseVisualDusk;
	}
}
/// <summary>
/// Drives a ToolbarController button without a compile-time reference; every call goes through
/// reflection on the type found at runtime.
/// </summary>
public sealed class MunGlowToolbar : MonoBehaviour {
	/// <summary>
	/// One instance for the whole process; its host object is created once and kept across scene
	/// loads.
	/// </summary>
	private static MunGlowToolbar instance;
	private Component control;
	private string appliedMode;
	internal static System.Action Opened;
	internal static System.Action Closed;
	/// <summary>
	/// The first matching type across the loaded assemblies wins; GetType with false returns null
	/// instead of throwing, so a missing library gives null.
	/// </summary>
	private static Type ControlType() {
		foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
			Type type = assembly.GetType("ToolbarControl_NS.ToolbarControl", false);
			if (type != null) return type;
		}
		return null;
	}
	/// <summary>
	/// Returns false only when ToolbarController is absent. Otherwise it ensures the host exists,
	/// removes the button when it is not wanted, and either creates or reuses the button before
	/// applying the mode. Exceptions from CreateButton are not caught here.
	/// </summary>
	internal static bool Configure(bool wanted, string mode) {
		Type type = ControlType();
		if (type == null) return false;
		if (instance == null) {
			GameObject host = new GameObject("MunGlowToolbar");
			UnityEngine.Object.DontDestroyOnLoad(host);
			instance = host.AddComponent<MunGlowToolbar>();
		}
		if (!wanted) { instance.RemoveButton(); return true; }
		if (instance.control == null) instance.CreateButton(type);
		else Debug.Log("[MunGlow] Toolbar button reused (ToolbarController).");
		instance.ApplyMode(type, mode);
		return true;
	}
	/// <summary>
	/// Does nothing when no button exists. It calls SetTrue or SetFalse, each taking one bool and
	/// both passed false, and logs any reflection failure as a warning instead of throwing.
	/// </summary>
	internal static void SetState(bool open) {
		if (instance == null || instance.control == null) return;
		try {
			MethodInfo method = instance.control.GetType().GetMethod(open ? "SetTrue" : "SetFalse",
				BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
			if (method != null) method.Invoke(instance.control, new object[] { false });
		} catch (Exception exception) { Debug.LogWarning("[MunGlow] Toolbar state sync failed: " + exception.GetBaseException().Message); }
	}
	/// <summary>
	/// When nobody listens to Opened, the button is set back to false at once.
	/// </summary>
	private static void ButtonOn() { if (Opened != null) Opened(); else SetState(false); }
	private static void ButtonOff() { if (Closed != null) Closed(); }
	/// <summary>
	/// Both library methods are matched by name and parameter count only. The component is added
	/// only after every lookup succeeds, so a missing method throws before any control exists on
	/// the host.
	/// </summary>
	private void CreateButton(Type type) {
		MethodInfo register = null;
		foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
			if (candidate.Name == "RegisterMod" && candidate.GetParameters().Length == 5) {
				register = candidate;
				break;
			}
		}
		if (register == null) throw new MissingMethodException(type.FullName, "RegisterMod(5 args)");
		register.Invoke(null, new object[] { "MunGlow", "MunGlow", true, false, true });
		Type clickType = type.GetNestedType("TC_ClickHandler", BindingFlags.Public | BindingFlags.NonPublic);
		if (clickType == null) throw new MissingMemberException(type.FullName, "TC_ClickHandler");
		// The handlers are found by their private names; renaming ButtonOn or ButtonOff makes
		// GetMethod return null and CreateDelegate throw.
		Delegate onTrue = Delegate.CreateDelegate(clickType, typeof(MunGlowToolbar).GetMethod("ButtonOn", BindingFlags.Static | BindingFlags.NonPublic));
		Delegate onFalse = Delegate.CreateDelegate(clickType, typeof(MunGlowToolbar).GetMethod("ButtonOff", BindingFlags.Static | BindingFlags.NonPublic));
		MethodInfo add = null;
		foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
			if (candidate.Name == "AddToAllToolbars" && candidate.GetParameters().Length == 10) { add = candidate; break; }
		}
		if (add == null) throw new MissingMethodException(type.FullName, "AddToAllToolbars(10 args)");
		control = gameObject.AddComponent(type);
		add.Invoke(control, new object[] { onTrue, onFalse, KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT,
			"MunGlow", "MunGlowButton",
			"MunGlow/Icons/munglow_38_active", "MunGlow/Icons/munglow_38_inactive",
			"MunGlow/Icons/munglow_24_active", "MunGlow/Icons/munglow_24_inactive",
			"MunGlow settings" });
		// Cleared so the next ApplyMode call on this control is recorded fresh.
		appliedMode = null;
		Debug.Log("[MunGlow] Toolbar button created through ToolbarController (one per game session).");
	}
	/// <summary>
	/// Auto hands the choice to UseButtons. Any other mode selects Blizzy only when it is exactly
	/// "Blizzy" and stock otherwise. Methods the library lacks are skipped silently.
	/// </summary>
	private void ApplyMode(Type type, string mode) {
		if (mode == "Auto") {
			MethodInfo auto = type.GetMethod("UseButtons", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);
			if (auto != null) auto.Invoke(control, new object[] { "MunGlow" });
		} else {
			MethodInfo blizzy = type.GetMethod("UseBlizzy", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
			MethodInfo stock = type.GetMethod("UseStock", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
			bool blizzyMode = mode == "Blizzy";
			if (blizzy != null) blizzy.Invoke(control, new object[] { blizzyMode });
			if (stock != null) stock.Invoke(control, new object[] { !blizzyMode });
		}
		appliedMode = mode;
	}
	/// <summary>
	/// ReferenceEquals tests for a true null, so a component Unity already destroyed still gets the
	/// cleanup attempt. Unity's overloaded != then skips Destroy for such objects.
	/// </summary>
	private void RemoveButton() {
		if (ReferenceEquals(control, null)) return;
		try {
			// OnDestroy is invoked explicitly before Destroy, and a failure there is only logged
			// so removal still finishes.
			MethodInfo cleanup = control.GetType().GetMethod("OnDestroy", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
			if (cleanup != null) cleanup.Invoke(control, null);
		} catch (Exception exception) {
			Debug.LogWarning("[MunGlow] ToolbarController cleanup failed: " + exception.GetBaseException().Message);
		}
		if (control != null) UnityEngine.Object.Destroy(control);
		control = null; appliedMode = null; Debug.Log("[MunGlow] Toolbar button removed.");
	}
}
public sealed class NightCloudRims : IDisposable {
	public bool Enabled = true, AutoColour = true, AllSources;
	public float Brightness = 8f, Ceiling = 0.12f, EdgePixels = 6f, ReachDegrees = 6f, Depth = 1f, Falloff = 1f;
	public Color Tint = new Color(0.72f, 0.83f, 1f, 1f);
	public string Status = "night cloud rims: waiting";
	/// <summary>
	/// One material per source index, created on demand and reused on later draws.
	/// </summary>
	private readonly List<Material> materials = new List<Material>();
	private readonly EveScreenClouds screen = new EveScreenClouds();

	/// <summary>
	/// Draws a cloud rim halo for the first visible night-side source, or for up to four
	/// sources when all sources are enabled.
	/// </summary>
	public void Draw(AssetBundle bundle, CommandBuffer commands, EveCloudColumns columns, object renderer, Camera view,
		CelestialBody host, List<AutoLighting.LayerLight> sources, IDictionary<CelestialBody, Color> smoothed,
		Action<Material, Camera> rays) {
		if (!Enabled || Brightness <= 0f || Ceiling <= 0f) {
			Status = "night cloud rims: OFF"; return;
		}
		if (sources.Count == 0) { Status = "night cloud rims: daylight / no visible reflected source"; return; }
		if (!columns.Ready) { Status = "night cloud rims: waiting for EVE"; return; }
		// Example: with AllSources on and 6 sources, 4 are examined; with it off, only index 0 is
		// examined even when that source is skipped below.
		int count = AllSources ? Math.Min(4, sources.Count) : 1;
		int drawn = 0; string names = "";
		for (int index = 0; index < count; index++) {
			AutoLighting.LayerLight light = sources[index];
			// A skipped source still counts towards count, which lowers each drawn pass's ceiling
			// share.
			if (light.Source == null || light.Night <= 0.0 || light.Visible <= 0.0) continue;
			// Grows the list up to index + 1. An unavailable or unsupported shader ends the whole
			// draw, including the remaining sources.
			while (materials.Count <= index) {
				Shader shader = bundle.LoadAsset<Shader>("Assets/Shaders/BodyAureole.shader");
				if (shader == null || !shader.isSupported) { Status = "night cloud rims: shader unavailable"; return; }
				materials.Add(new Material(shader) { hideFlags = HideFlags.HideAndDontSave });
			}
			Material material = materials[index];
			// The material must expose a revision property of at least 59, or drawing stops for
			// every source.
			if (!material.HasProperty("_MGNightCloudRimRevision") || material.GetFloat("_MGNightCloudRimRevision") < 59f) {
				Status = "night cloud rims: shader bundle missing"; return;
			}
			// The column and screen bindings and the rays callback run first; the source-specific
			// values set afterwards overwrite anything they share.
			columns.Bind(material, view);
			if (!screen.Bind(material, renderer, view, true)) {
				Status = "night cloud rims: " + screen.Status; return;
			}
			// Example: EdgePixels 6 gives 2 + 6/6 = 3; the clamp keeps the value between about
			// 2.17 and 6.
			material.SetFloat("_MGUseArrayColumns", 2f + Mathf.Clamp(EdgePixels, 1f, 24f) / 6f);
			// Reads back the radii the bindings set and replaces only w with the clamped depth.
			Vector4 radii = material.GetVector("_MGCloudRadii");
			radii.w = Mathf.Clamp(Depth, 0.25f, 4f);
			material.SetVector("_MGCloudRadii", radii);
			rays(material, view);
			// The subtraction is done in double precision relative to the camera before casting to
			// float.
			material.SetVector("_MGPlanetCentre", (Vector3)(host.position - (Vector3d)view.transform.position));
			material.SetVector("_MGRadii", new Vector4((float)host.Radius, (float)(host.Radius + host.atmosphereDepth), 0f, 0f));
			material.SetVector("_MGSourceDirection", light.Direction);
			material.SetFloat("_MGAngularRadius", (float)light.AngularRadius);
			Color colour;
			// A smoothed colour for the body is preferred, with the light's raw colour as
			// fallback.
			if (!smoothed.TryGetValue(light.Source, out colour)) colour = light.Colour;
			// With AutoColour off, the colour becomes a grey of equal luminance before the tint is
			// applied.
			if (!AutoColour) {
				float luminance = (float)BodyCatalog.Luminance(colour);
				colour = new Color(luminance, luminance, luminance, 1f);
			}
			colour = BodyCatalog.Multiply(colour, Tint);
			// Example: Brightness 8 scales the colour by 2400 × 8 = 19200.
			material.SetColor("_MGSourceColour", colour * (2400f * Mathf.Clamp(Brightness, 0f, 32f)));
			// Width is the reach in radians divided by the source span, which never drops below
			// 0.0087. Example: reach 6° is about 0.1047 rad; with AngularRadius 0.0025 the span is
			// max(0.0087, 0.0045) = 0.0087, giving a width of about 12.
			double sourceSpan = Math.Max(0.0087, light.AngularRadius * 1.8);
			material.SetFloat("_MGHaloWidth", (float)(Mathf.Clamp(ReachDegrees, 1f, 14f) * Math.PI / 180.0 / sourceSpan));
			material.SetFloat("_MGHaloFalloff", Mathf.Clamp(Falloff, 0.25f, 4f));
			// Divided by the number of examined sources, so with Ceiling 0.12 and count 4 each
			// pass gets 0.03.
			material.SetFloat("_MGHaloCeiling", Mathf.Clamp(Ceiling, 0f, 1f) / count);
			material.SetFloat("_MGHaloHaze", 1f);
			material.SetFloat("_MGUseLinearDepth", 0f);
			material.SetFloat("_MGDitherStrength", 1f);
			// Blits with no source texture straight onto the camera target using pass 0.
			commands.Blit(null, BuiltinRenderTextureType.CameraTarget, material, 0);
			drawn++; names += (names.Length == 0 ? "" : ", ") + light.Source.name;
		}
		Status = drawn > 0
			? "night cloud rims: " + names + "; native EVE alpha"
			: "night cloud rims: no visible source";
	}
	/// <summary>
	/// Missing, unparsable, NaN or infinite values return the fallback unclamped; anything else is
	/// clamped. Example: "40" for brightness gives 32. A null GetValue result simply fails
	/// TryParse.
	/// </summary>
	private static float Read(ConfigNode n, string key, float fallback, float lo, float hi) {
		float value;
		if (!float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
			float.IsNaN(value) || float.IsInfinity(value)) {
			return fallback;
		}
		return Mathf.Clamp(value, lo, hi);
	}
	/// <summary>
	/// These ranges match the clamps Draw applies, so loaded values are already in range.
	/// </summary>
	public void Load(ConfigNode n) {
		Enabled = BodyCatalog.Bool(n, "nightCloudRims", true);
		AutoColour = BodyCatalog.Bool(n, "nightCloudRimAutoColour", true);
		AllSources = BodyCatalog.Bool(n, "nightCloudRimAllSources", false);
		Brightness = Read(n, "nightCloudRimBrightness", 8f, 0f, 32f);
		Ceiling = Read(n, "nightCloudRimCeiling", 0.12f, 0f, 1f);
		EdgePixels = Read(n, "nightCloudRimEdgePixels", 6f, 1f, 24f);
		ReachDegrees = Read(n, "nightCloudRimReachDegrees", 6f, 1f, 14f);
		Depth = Read(n, "nightCloudRimDepth", 1f, 0.25f, 4f);
		Falloff = Read(n, "nightCloudRimFalloff", 1f, 0.25f, 4f);
		Tint = new Color(Read(n, "nightCloudRimRed", 0.72f, 0f, 1f), Read(n, "nightCloudRimGreen", 0.83f, 0f, 1f), Read(n, "nightCloudRimBlue", 1f, 0f, 1f), 1f);
	}
	/// <summary>
	/// Keys are "nightCloudRim" plus each suffix, matching the keys Load reads. The name and value
	/// arrays must stay in the same order.
	/// </summary>
	public void Save(ConfigNode n) {
		n.AddValue("nightCloudRims", Enabled);
		n.AddValue("nightCloudRimAutoColour", AutoColour);
		n.AddValue("nightCloudRimAllSources", AllSources);
		string[] names = {"Brightness","Ceiling","EdgePixels","ReachDegrees","Depth","Falloff","Red","Green","Blue"};
		float[] values = {Brightness,Ceiling,EdgePixels,ReachDegrees,Depth,Falloff,Tint.r,Tint.g,Tint.b};
		for (int i = 0; i < names.Length; i++)
			n.AddValue("nightCloudRim" + names[i], values[i].ToString(CultureInfo.InvariantCulture));
	}
	/// <summary>
	/// Clears the list, so a later Draw builds fresh materials.
	/// </summary>
	public void Dispose() {
		foreach (Material material in materials)
			if (material != null) UnityEngine.Object.Destroy(material);
		materials.Clear();
	}
}
public sealed class MunGlowScattererProbe {
	private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
	public string Status = "Scatterer not scanned";
	private float nextTime;
	/// <summary>
	/// A Type argument reads a static member; any other object reads an instance member. Null input
	/// and any reflection exception both give null, so nested calls just carry null forward.
	/// </summary>
	private static object Member(object obj, string name) {
		if (obj == null) return null;
		Type type = obj as Type ?? obj.GetType();
		object instance = obj as Type == null ? obj : null;
		try {
			FieldInfo field = type.GetField(name, Flags);
			if (field != null) return field.GetValue(instance);
			PropertyInfo property = type.GetProperty(name, Flags);
			if (property != null) return property.GetValue(instance, null);
		} catch { }
		return null;
	}
	public void Inspect() {
		// The next allowed time is set before the scan, so a scan that throws also waits five
		// unscaled seconds.
		if (Time.unscaledTime < nextTime) return;
		nextTime = Time.unscaledTime + 5f;
		try {
			Type type = null;
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
				// Both namespace spellings are tried in each assembly before moving to the next
				// one.
				type = assembly.GetType("Scatterer.Scatterer", false);
				if (type == null) type = assembly.GetType("scatterer.Scatterer", false);
				if (type != null) break;
			}
			if (type == null) { Status = "Scatterer assembly / sky manager not found"; return; }
			object instance = Member(type, "Instance");
			if (instance == null) { Status = "Scatterer instance not ready"; return; }
			// Any missing link in this chain yields null; the IEnumerable test then fails and
			// every count stays 0.
			object bodies = Member(Member(instance, "planetsConfigsReader"), "scattererCelestialBodies");
			int nodes = 0, materials = 0, nativeEclipses = 0;
			string first = "unknown";
			if (bodies is System.Collections.IEnumerable enumerable)
				foreach (object body in enumerable) {
					object skyNode = Member(Member(body, "prolandManager"), "skyNode");
					if (skyNode != null) { nodes++;
						if (Member(skyNode, "skyMaterial") as Material != null) materials++;
						object native = Member(skyNode, "useEclipses");
						if (native is bool && (bool)native) nativeEclipses++;
						// Records the name of the first body that has a sky node.
						if (first == "unknown") first = Member(body, "celestialBodyName") as string ?? "unknown";
					}
				}
			Status = "Scatterer: skyNodes=" + nodes + ", skyMaterials=" + materials + ", nativeEclipses=" + nativeEclipses +
				", first=" + first + "; read-only (no global override)";
		} catch (Exception exception) {
			Status = "Scatterer probe: " + exception.GetType().Name + " " + exception.Message;
		}
	}
}
/// <summary>
/// Unlike the probe's Member, these helpers throw when a member is missing instead of returning
/// null.
/// </summary>
public static class OptionalRenderApi {
	public const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic |
		BindingFlags.Instance | BindingFlags.Static;
	/// <summary>
	/// Returns the first assembly's match, or null when no loaded assembly has the type.
	/// </summary>
	public static Type Find(string name) {
		foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
			Type result = assembly.GetType(name, false);
			if (result != null) return result;
		}
		return null;
	}
	/// <summary>
	/// A Type argument selects static lookup. A null obj throws from GetType, and a missing field
	/// or property throws MissingMemberException.
	/// </summary>
	public static object Get(object obj, string name) {
		Type type = obj as Type ?? obj.GetType(); object instance = obj is Type ? null : obj;
		FieldInfo field = type.GetField(name, Flags);
		if (field != null) return field.GetValue(instance);
		PropertyInfo property = type.GetProperty(name, Flags);
		if (property != null) return property.GetValue(instance, null);
		throw new MissingMemberException(type.FullName, name);
	}
	/// <summary>
	/// Looks up fields first, then properties, always on the object's runtime type, and sets the
	/// value on that instance.
	/// </summary>
	public static void Set(object obj, string name, object value) {
		Type type = obj.GetType();
		FieldInfo field = type.GetField(name, Flags);
		if (field != null) { field.SetValue(obj, value); return; }
		PropertyInfo property = type.GetProperty(name, Flags);
		if (property != null) { property.SetValue(obj, value, null); return; }
		throw new MissingMemberException(type.FullName, name);
	}
	/// <summary>
	/// Calls the protected MemberwiseClone through reflection, giving a shallow copy whose
	/// reference fields are shared with the original.
	/// </summary>
	public static object Clone(object obj) {
		return typeof(object).GetMethod("MemberwiseClone", Flags).Invoke(obj, null);
	}
}
