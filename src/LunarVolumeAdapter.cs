/*
 * Builds a second, adapter-owned light volume lit from a secondary body instead of the sun, using
 * reflection against types found by name. The constructor resolves the volume, layer and
 * shader-property types and caches shader global IDs. Build gives each participating cloud layer a
 * copy with its own materials aimed at the source, runs the volume's Update once and snapshots the
 * resulting shader globals as the lunar state. It then puts back the solar globals and render
 * target. Bind swaps the lunar globals in and Restore returns the solar ones, so each Bind needs a
 * later Restore. The two static methods react only while the static building field is set, which
 * happens just around Build's Update call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>Reflection adapter that builds a private lunar copy of EVE's light volume.</summary>
public sealed class LunarVolumeAdapter : IDisposable
{
    /// <summary>
    /// Capture and Publish walk these shader global names in the same order as their cached IDs.
    /// </summary>
    private static readonly string[] vectorNames =
    {
        "lightVolumeDimensions", "combinedLightVolumeDimensions", "invCombinedLightVolumeDimensions",
        "lightVolumeZClamp", "ambientVolumeZClamp", "paraboloidPosition"
    };
    private static readonly string[] matrixNames = { "paraboloidToWorld", "worldToParaboloid" };
    private static readonly string[] floatNames = { "innerLightVolumeRadius", "outerLightVolumeRadius" };
    private static readonly string[] textureNames = { "lightVolume", "directLightVolume" };

    /// <summary>
    /// Holds one snapshot of the globals; each array is indexed in parallel with its ID array.
    /// </summary>
    private sealed class GlobalState
    {
        public Vector4[] Vectors;
        public Matrix4x4[] Matrices;
        public float[] Floats;
        public Texture[] Textures;
    }
    /// <summary>
    /// Pairs a renderer layer with its reflected copy and two materials owned here, which are
    /// destroyed when the layer leaves the list or on dispose.
    /// </summary>
    private sealed class CloneLayer
    {
        public object Original;
        public object Clone;
        public Material Main;
        public Material Probe;
    }

    private readonly Type volumeType;
    private readonly Type layerType;
    private readonly Type propertiesType;
    private readonly MethodInfo update;
    private readonly MethodInfo init;
    private readonly MethodInfo release;
    private readonly MethodInfo notify;
    private readonly List<CloneLayer> clones = new List<CloneLayer>();
    private readonly int[] vectors;
    private readonly int[] matrices;
    private readonly int[] floats;
    private readonly int[] textures;
    private readonly int sunDirectionId;
    private object volume;
    private GameObject lightObject;
    /// <summary>
    /// Holds the globals saved by Bind so Restore can republish them; it is null when nothing is
    /// bound.
    /// </summary>
    private GlobalState solar;
    /// <summary>
    /// Holds the globals captured after a successful Build; while it is null, Bind does nothing.
    /// </summary>
    private GlobalState lunar;
    private CelestialBody host;
    /// <summary>
    /// Set by any exception in Build and never cleared, so the adapter stays disabled afterwards.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Asks the next Update to refresh every slice; it is set when layers, the volume or the source
    /// change and cleared after a build.
    /// </summary>
    private bool fullRefresh;
    private Vector3 previousDirection;
    /// <summary>
    /// Non-null only between setting it before Update and the finally block of Build.
    /// </summary>
    private static LunarVolumeAdapter building;

    public bool Available { get; private set; }
    public bool Enabled = true;
    /// <summary>
    /// Checked against horizontal² × vertical before creation and resolution² × slices after.
    /// </summary>
    public int MaximumVoxels = 2097152;
    public string Status = "adapter unavailable";
    public CelestialBody Source { get; private set; }

    public LunarVolumeAdapter(bool supported)
    {
        volumeType = OptionalRenderApi.Find("Atmosphere.LightVolume");
        layerType = OptionalRenderApi.Find("Atmosphere.CloudsRaymarchedVolume");
        propertiesType = OptionalRenderApi.Find("Utils.ShaderProperties");
        // When the host is unsupported, any type is missing, or the layer type derives from
        // UnityEngine.Object, construction stops with Available false and the default Status.
        if (!supported || volumeType == null || layerType == null || propertiesType == null || typeof(UnityEngine.Object).IsAssignableFrom(layerType)) return;
        init = volumeType.GetMethod("Init", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        release = volumeType.GetMethod("Release", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        notify = volumeType.GetMethod("NotifyRenderingEnded", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // Update is chosen by its 8-parameter overload, which matches the argument array Build
        // passes.
        foreach (var candidate in volumeType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            if (candidate.Name == "Update" && candidate.GetParameters().Length == 8) update = candidate;
        // 3D texture support is required as well as every method.
        Available = init != null && release != null && notify != null && update != null && SystemInfo.supports3DTextures;
        if (!Available) return;
        Status = "ready; private lunar volume";
        // If any property is absent, Id throws MissingMemberException, and that escapes the
        // constructor.
        vectors = Ids(vectorNames); matrices = Ids(matrixNames); floats = Ids(floatNames);
        textures = Ids(textureNames); sunDirectionId = Id("SUNDIR");
    }

    private int Id(string name)
    {
        var property = propertiesType.GetProperty(name + "_PROPERTY", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (property == null) throw new MissingMemberException(propertiesType.FullName, name + "_PROPERTY");
        // This reads a static property with a null target and casts its value to int.
        return (int)property.GetValue(null, null);
    }

    private int[] Ids(string[] names)
    {
        var result = new int[names.Length];
        for (var i = 0; i < result.Length; i++) result[i] = Id(names[i]);
        return result;
    }

    private GlobalState Capture()
    {
        var state = new GlobalState { Vectors = new Vector4[vectors.Length], Matrices = new Matrix4x4[matrices.Length], Floats = new float[floats.Length], Textures = new Texture[textures.Length] };
        for (var i = 0; i < vectors.Length; i++) state.Vectors[i] = Shader.GetGlobalVector(vectors[i]);
        for (var i = 0; i < matrices.Length; i++) state.Matrices[i] = Shader.GetGlobalMatrix(matrices[i]);
        for (var i = 0; i < floats.Length; i++) state.Floats[i] = Shader.GetGlobalFloat(floats[i]);
        for (var i = 0; i < textures.Length; i++) state.Textures[i] = Shader.GetGlobalTexture(textures[i]);
        return state;
    }

    private void Publish(GlobalState s)
    {
        for (var i = 0; i < vectors.Length; i++) Shader.SetGlobalVector(vectors[i], s.Vectors[i]);
        for (var i = 0; i < matrices.Length; i++) Shader.SetGlobalMatrix(matrices[i], s.Matrices[i]);
        for (var i = 0; i < floats.Length; i++) Shader.SetGlobalFloat(floats[i], s.Floats[i]);
        for (var i = 0; i < textures.Length; i++) Shader.SetGlobalTexture(textures[i], s.Textures[i]);
    }

    /// <summary>Builds the private lunar volume, then restores the solar globals and render target.</summary>
    public bool Build(object renderer, Camera camera, CelestialBody receiver, CelestialBody source, Func<Material, bool> receives)
    {
        // Unbinding first means the solar backup below captures solar values, not lunar ones.
        Restore();
        if (!Enabled || !Available || failed || receiver == null || source == null) { lunar = null; Status = failed ? "disabled after adapter error" : "disabled / no lunar source"; return false; }
        var targetBackup = RenderTexture.active;
        var solarBackup = Capture();
        try
        {
            // A new receiver discards the volume, light object and all clones, so they are rebuilt
            // for it.
            if (host != receiver) { DisposeVolume(); host = receiver; }
            if (!(OptionalRenderApi.Get(renderer, "volumesAdded") is IList volumes) || volumes.Count == 0) { lunar = null; Status = "pack has no participating light-volume layers"; return false; }
            // Clones whose original has left the list are destroyed. Walking backwards keeps
            // RemoveAt indices valid, and any removal forces a full refresh.
            for (var i = clones.Count - 1; i >= 0; i--)
                if (!volumes.Contains(clones[i].Original)) { UnityEngine.Object.Destroy(clones[i].Main); UnityEngine.Object.Destroy(clones[i].Probe); clones.RemoveAt(i); fullRefresh = true; }

            var layers = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(layerType));
            // inner keeps the smallest inner radius, outer the largest, maxDistance the smallest
            // limit, and main the layer with the smallest MainPeriodMagnitude.
            var inner = float.MaxValue; var outer = 0f; var maxDistance = float.PositiveInfinity; var strongest = float.MaxValue; object main = null;
            // The camera-to-source vector is formed in double precision before normalising.
            Vector3d target = source.position - (Vector3d)camera.transform.position;
            var direction = (Vector3)target.normalized;
            foreach (var original in volumes)
            {
                var settings = OptionalRenderApi.Get(original, "LightVolumeSettings");
                if (!(bool)OptionalRenderApi.Get(settings, "UseLightVolume")) continue;
                var material = OptionalRenderApi.Get(original, "RaymarchedCloudMaterial") as Material;
                if (material == null || material.shader == null || material.shader.name != "Scatterer-EVE/RaymarchCloud") continue;
                // One layer that samples the shared volume but fails receives aborts the whole
                // build, leaving the globals untouched.
                if (material.IsKeywordEnabled("LIGHT_VOLUME_ON") && !receives(material)) { lunar = null; Status = "mixed solar/lunar receivers; global volume left unchanged"; return false; }
                var clone = clones.Find(c => c.Original == original);
                // A layer seen for the first time gets a copy plus two new hidden, unsaved
                // materials, and forces a full refresh.
                if (clone == null) { clone = new CloneLayer { Original = original, Clone = OptionalRenderApi.Clone(original), Main = new Material(material), Probe = new Material(material) }; clone.Main.hideFlags = clone.Probe.hideFlags = HideFlags.HideAndDontSave; OptionalRenderApi.Set(clone.Clone, "raymarchedCloudMaterial", clone.Main); OptionalRenderApi.Set(clone.Clone, "reflectionProbeRaymarchedCloudMaterial", clone.Probe); clones.Add(clone); fullRefresh = true; }
                // Properties are recopied on every build so the materials follow the originals
                // before the overrides below.
                clone.Main.CopyPropertiesFromMaterial(material); clone.Probe.CopyPropertiesFromMaterial(material);
                // Both materials face the source, eclipses are turned off, and the LIGHT_VOLUME_ON
                // keyword is swapped for LIGHT_VOLUME_OFF.
                foreach (var m in new[] { clone.Main, clone.Probe }) { m.SetVector(sunDirectionId, direction); m.SetVector("_Sun_WorldSunDir", direction); m.SetFloat("useEclipses", 0f); m.DisableKeyword("LIGHT_VOLUME_ON"); m.EnableKeyword("LIGHT_VOLUME_OFF"); }
                layers.Add(clone.Clone);
                inner = Math.Min(inner, (float)OptionalRenderApi.Get(original, "InnerSphereRadius"));
                outer = Math.Max(outer, (float)OptionalRenderApi.Get(original, "OuterSphereRadius"));
                maxDistance = Math.Min(maxDistance, (float)OptionalRenderApi.Get(settings, "MaxLightVolumeRadius"));
                var period = (float)OptionalRenderApi.Get(original, "MainPeriodMagnitude");
                if (period < strongest) { strongest = period; main = original; }
            }
            if (layers.Count == 0) { lunar = null; Status = "pack has no participating light-volume layers"; return false; }

            // The volume, its Init call and the direction light are created once per receiver.
            if (volume == null)
            {
                var quality = OptionalRenderApi.Get(OptionalRenderApi.Find("Atmosphere.RaymarchedCloudsQualityManager"), "LightVolumeSettings");
                var horizontal = Convert.ToDouble(OptionalRenderApi.Get(quality, "HorizontalResolution"));
                var vertical = Convert.ToDouble(OptionalRenderApi.Get(quality, "VerticalResolution"));
                // For example, 128 and 128 give 2097152, exactly the default budget and still
                // allowed.
                if (!GlowPhysics.Finite(horizontal) || !GlowPhysics.Finite(vertical) || horizontal < 1 || vertical < 1 ||
                    horizontal * horizontal * vertical > MaximumVoxels) { lunar = null; Status = "pack volume exceeds lunar voxel budget"; return false; }
                volume = Activator.CreateInstance(volumeType, true);
                init.Invoke(volume, null);
                lightObject = new GameObject("MunGlow lunar volume direction")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                // This light is only an orientation carrier: it is disabled and has culling mask
                // 0.
                var light = lightObject.AddComponent<Light>(); light.enabled = false; light.cullingMask = 0;
                OptionalRenderApi.Set(volume, "sunlight", light);
                fullRefresh = true;
            }
            // The size is checked again after Init; the long keeps resolution² from overflowing
            // int.
            var resolution = (long)(int)OptionalRenderApi.Get(volume, "volumeResolution");
            var estimatedVoxels = resolution * resolution * (int)OptionalRenderApi.Get(volume, "volumeSlices");
            // Exceeding the budget here discards the whole volume and every clone.
            if (estimatedVoxels > MaximumVoxels) { DisposeVolume(); Status = "pack light-volume size exceeds lunar voxel budget"; return false; }
            // A new source, or a turn of about 1.8° or more (dot below 0.9995), also forces a full
            // refresh.
            fullRefresh = fullRefresh || Source != source || Vector3.Dot(previousDirection, direction) < .9995f;
            lightObject.transform.rotation = Quaternion.LookRotation(-direction);
            // NotifyRenderingEnded runs before Update on every build.
            notify.Invoke(volume, null);
            var transform = ((Matrix4x4)OptionalRenderApi.Get(main, "PlanetOppositeFrameDeltaRotationMatrix")).inverse;
            // Setting building here lets AfterNativeSettings and BeforeSolarShadowRegistration
            // react during Update.
            building = this;
            update.Invoke(volume, new object[] { layers, camera.transform.position, receiver.transform, (float)receiver.Radius, inner, outer, transform, maxDistance });
            // Capturing straight after Update records the lunar globals; the finally block then
            // republishes the solar ones.
            lunar = Capture(); Source = source; previousDirection = direction; fullRefresh = false;
            Status = "source=" + source.name + "; layers=" + layers.Count + "; voxels=" + estimatedVoxels;
            return true;
        }
        catch (Exception e) { failed = true; lunar = null; Status = "adapter failed: " + e.GetBaseException().Message; Debug.LogWarning("[MunGlow.LunarVolume] " + Status); DisposeVolume(); return false; }
        finally { building = null; Publish(solarBackup); RenderTexture.active = targetBackup; }
    }

    /// <summary>Publishes the built lunar volume, remembering the solar globals first.</summary>
    public bool Bind()
    {
        if (lunar == null || failed) return false;
        // Only the first Bind snapshots solar, so a repeated Bind without Restore cannot save
        // lunar values as solar.
        if (solar == null) solar = Capture();
        Publish(lunar);
        return true;
    }

    public bool Supports(CelestialBody source) { return lunar != null && !failed && Source == source; }

    public void Restore()
    {
        // Does nothing when nothing is bound.
        if (solar != null) { Publish(solar); solar = null; }
    }

    /// <summary>False while a lunar volume is being built.</summary>
    public static bool BeforeSolarShadowRegistration()
    {
        // Returns false only while Build is inside its Update call.
        return building == null;
    }

    /// <summary>During a full lunar refresh, updates every volume slice in a single pass.</summary>
    public static void AfterNativeSettings(object __instance)
    {
        // Acts only on this adapter's own volume, and only during a full refresh.
        if (building == null || building.volume != __instance || !building.fullRefresh) return;
        var slices = (int)OptionalRenderApi.Get(__instance, "volumeSlices");
        // Setting both per-frame counts to the slice total refreshes the whole volume in one
        // Update.
        OptionalRenderApi.Set(__instance, "directLightSlicesToUpdateEveryFrame", slices);
        OptionalRenderApi.Set(__instance, "ambientLightSlicesToUpdateEveryFrame", slices);
    }

    private void DisposeVolume()
    {
        // The solar globals are republished before anything is destroyed.
        Restore(); lunar = null; Source = null;
        if (volume != null)
        {
            // A failed Release is logged and cleanup carries on.
            try { release.Invoke(volume, null); }
            catch (Exception e) { Debug.LogWarning("[MunGlow.LunarVolume] Release: " + e.GetBaseException().Message); }
            foreach (var property in new[] { "reprojectLightVolumeMaterial", "lightVolumeShadowMaterial" })
            {
                var material = OptionalRenderApi.Get(volume, property) as Material;
                if (material != null) UnityEngine.Object.Destroy(material);
            }
            volume = null;
        }
        if (lightObject != null) UnityEngine.Object.Destroy(lightObject);
        lightObject = null;
        // The material pairs are destroyed; the layer copies are simply dropped with the list.
        foreach (var clone in clones) { UnityEngine.Object.Destroy(clone.Main); UnityEngine.Object.Destroy(clone.Probe); }
        clones.Clear();
    }

    public void Dispose() { DisposeVolume(); }

}
