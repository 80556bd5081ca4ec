/*
 * Adds specular glints on an ocean surface from light reflected off other bodies, by drawing the
 * ocean renderer again with copies of its material whose directional-light uniforms point at each
 * reflected source. Begin accepts an ocean object read through OptionalRenderApi and, for the main
 * flight camera, fills a per-ocean command buffer that renders each disc sample into a temporary
 * HDR target and blits it onto the camera through a composite material from ShadowProvider. Tick
 * first detaches last frame's buffers and decides eligibility; EndCamera and EndFrame detach them
 * again, and RefreshCameraUniforms reapplies the stored per-sample uniforms.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class ScattererOceanGlints : IDisposable
{
    /// <summary>
    /// Materials, Directions and Colours are parallel lists indexed by scheduled sample; Composites
    /// is indexed by source.
    /// </summary>
    sealed class Scope
    {
        public Camera Camera;
        public CameraEvent Event;
        public CommandBuffer Commands;
        public Material Native;
        public bool Attached;
        public readonly List<Material> Materials = new List<Material>();
        public readonly List<Vector3> Directions = new List<Vector3>();
        public readonly List<Color> Colours = new List<Color>();
        public readonly List<Material> Composites = new List<Material>();
    }
    AutoLighting lighting;
    /// <summary>
    /// Keyed by the ocean object passed to Begin.
    /// </summary>
    readonly Dictionary<object, Scope> scopes = new Dictionary<object, Scope>();
    bool eligible, failed;
    /// <summary>
    /// Starting at -10 keeps ActiveSamples at 0 until something is scheduled.
    /// </summary>
    int lastScheduledFrame = -10, samplesScheduled;
    public bool Enabled = true;
    public float Exposure = 160f, Ceiling = .06f;
    public string Status = "waiting for Scatterer ocean";
    public CinematicLightEffects ShadowProvider;
    readonly List<object> deadScopes = new List<object>();
    /// <summary>
    /// Reports samples only if they were scheduled this frame or the previous one.
    /// </summary>
    public int ActiveSamples { get { return failed || !eligible || Time.frameCount - lastScheduledFrame > 1 ? 0 : samplesScheduled; } }

    public void Tick(AutoLighting solver, bool master)
    {
        // Buffers still attached from the last frame are detached before eligibility is
        // recomputed.
        EndFrame(); lighting = solver;
        eligible = master && Enabled && !failed && solver.Host != null && solver.Host.ocean && !MapView.MapIsEnabled;
        if (!eligible) Status = "disabled / no ocean";
    }

    public void Begin(object ocean)
    {
        if (!eligible || lighting == null) return;
        // Any exception in this block sets failed, which keeps eligible false for the rest of this
        // object's life, detaches every buffer and logs a warning.
        try {
            Type type = ocean.GetType();
            Camera camera = OptionalRenderApi.Get(ocean, "targetCamera") as Camera;
            // Only the main flight camera, non-stereo and perspective, gets glints.
            if (FlightCamera.fetch == null || camera != FlightCamera.fetch.mainCamera
                || camera.stereoEnabled || camera.orthographic) return;
            Material native = OptionalRenderApi.Get(ocean, "targetMaterial") as Material;
            Renderer renderer = OptionalRenderApi.Get(ocean, "targetRenderer") as Renderer;
            // A specific shader name and a specific assembly version are both required; otherwise
            // the ocean is left unchanged.
            if (native == null || renderer == null
                || native.shader.name != "Scatterer/OceanWhiteCapsDeferred"
                || type.Assembly.GetName().Version.ToString() != "0.908.0.0") {
                Status = "unsupported ocean shader/ABI; unchanged";
                return;
            }
            if (!(bool)OptionalRenderApi.Get(ocean, "renderingEnabled")) return;
            // The glints are added on top of the image, so without HDR they are skipped and the
            // status says so.
            if (!camera.allowHDR) { Status = "HDR disabled; additive ocean glints suppressed"; return; }
            Scope scope;
            if (!scopes.TryGetValue(ocean, out scope)) {
                PruneDestroyedScopes();
                // The pass constant must be 3, the pass DrawRenderer uses below; otherwise the
                // throw sends this through the failure path.
                Type passes = type.GetNestedType("OceanShaderPasses", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Static | BindingFlags.Instance);
                if (passes == null || Convert.ToInt32(passes.GetField("GbufferForwardAdd",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                    .GetRawConstantValue()) != 3) throw new NotSupportedException("Scatterer ocean pass numbering changed.");
                scope = new Scope {
                    Camera = camera,
                    Event = (CameraEvent)OptionalRenderApi.Get(type, "OceanShadingCameraEvent"),
                    Commands = new CommandBuffer { name = "MunGlow native reflected ocean glints" }
                };
                scopes.Add(ocean, scope);
            }
            // Native is refreshed on every call so RefreshCameraUniforms matches against the
            // current material.
            scope.Native = native;
            // One build per attach; the buffer is reused until EndCamera or EndFrame clears it.
            if (scope.Attached) return;
            scope.Commands.Clear();
            var samples = lighting.SampleReflectedLights(camera.transform.position, 2, false);
            Color exposure = Color.black;
            // Exposure is measured over all sources together, so one shared scale keeps their sum
            // under Ceiling.
            foreach (var sample in samples) exposure += sample.Colour * Exposure;
            float exposureScale = (float)CloudLayerMath.ExposureScale(Mathf.Max(exposure.r, exposure.g, exposure.b), Ceiling);
            int scheduled = 0;
            foreach (var item in samples) {
                Vector3 direction = (item.Source.position - camera.transform.position).normalized;
                // The ratio is capped at 0.99 so the asin stays finite when the camera is inside
                // or at the body's surface.
                float angular = (float)Math.Asin(Math.Min(.99, item.Source.Radius / (item.Source.position - camera.transform.position).magnitude));
                int count = angular > .003f ? 4 : 1;
                // Perpendicular basis around the source direction, switching helper axis when the
                // direction is nearly vertical.
                Vector3 aside = Vector3.Cross(direction, Mathf.Abs(direction.y) > .9f ? Vector3.forward : Vector3.up).normalized;
                Vector3 up = Vector3.Cross(direction, aside).normalized;
                int compositeIndex = samples.IndexOf(item);
                // Composites are added lazily, one per source index.
                if (compositeIndex == scope.Composites.Count)
                    scope.Composites.Add(ShadowProvider.CreateOceanComposite());
                Material composite = scope.Composites[compositeIndex];
                // A source whose shadow data is not ready adds no draws, but the remaining sources
                // still run.
                bool shadowReady = ShadowProvider.ConfigureOceanComposite(composite, camera, direction, angular);
                if (!shadowReady)
                    Status = "waiting for valid lunar cloud columns";
                else {
                    // Each source gets an equal share of the ceiling.
                    composite.SetFloat("_MGGlintCeiling", Ceiling / Math.Max(1, samples.Count));
                    int glintRT = Shader.PropertyToID("_MGNativeGlint");
                    // Colour goes to a camera-sized half-float temporary while depth testing uses
                    // the camera target's depth, and only the colour is cleared.
                    scope.Commands.GetTemporaryRT(glintRT, camera.pixelWidth, camera.pixelHeight,
                        0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
                    scope.Commands.SetRenderTarget(new RenderTargetIdentifier(glintRT), BuiltinRenderTextureType.CameraTarget);
                    scope.Commands.ClearRenderTarget(false, true, Color.black);
                    for (int sample = 0; sample < count; sample++) {
                    // Materials are grown lazily and indexed by the running count across all
                    // sources, not per source.
                    if (scheduled == scope.Materials.Count) {
                        var material = new Material(native) { hideFlags = HideFlags.HideAndDontSave };
                        scope.Materials.Add(material);
                        scope.Directions.Add(Vector3.zero);
                        scope.Colours.Add(Color.black);
                    }
                    Material mapped = scope.Materials[scheduled];
                    // Samples sit at half-step azimuths, e.g. 45°, 135°, 225° and 315° for 4,
                    // offset by tan(angular) times 0.7071 around the centre direction.
                    float azimuth = 2 * Mathf.PI * (sample + .5f) / count;
                    Vector3 sampleDirection = count == 1 ? direction
                        : (direction + (aside * Mathf.Cos(azimuth) + up * Mathf.Sin(azimuth))
                        * Mathf.Tan(angular) * .70710678f).normalized;
                    // Colour is divided by the sample count so a disc's samples together equal one
                    // centre sample.
                    Color sampleColour = item.Colour * (Exposure * exposureScale / count);
                    scope.Directions[scheduled] = sampleDirection;
                    scope.Colours[scheduled] = sampleColour;
                    scheduled++;
                    ConfigureNative(mapped, native, sampleDirection, sampleColour);
                    scope.Commands.DrawRenderer(renderer, mapped, 0, 3);
                    }
                    scope.Commands.SetGlobalTexture("_MGNativeGlint", new RenderTargetIdentifier(glintRT));
                    // The composite blends the glint texture onto the camera target, then the
                    // temporary is released.
                    scope.Commands.Blit(null, BuiltinRenderTextureType.CameraTarget, composite, 0);
                    scope.Commands.ReleaseTemporaryRT(glintRT);
                }
            }
            // With nothing scheduled the buffer is not attached, so the ocean renders unchanged.
            if (scheduled == 0) { Status = "no reflected ocean source"; return; }
            camera.AddCommandBuffer(scope.Event, scope.Commands);
            scope.Attached = true; samplesScheduled = scheduled;
            lastScheduledFrame = Time.frameCount;
            Status = "native ocean BRDF + thin-shell cloud shadows; reflected samples=" + scheduled;
        } catch (Exception error) { failed = true; EndFrame(); Status = "disabled after error: " + error.GetBaseException().Message; Debug.LogWarning("[MunGlow.Ocean] " + Status); }
    }

    /// <summary>
    /// Drops scopes whose ocean object was destroyed (a destroyed engine object compares equal to
    /// null) or whose camera is gone, detaching and releasing their buffers and materials.
    /// </summary>
    void PruneDestroyedScopes()
    {
        deadScopes.Clear();
        foreach (var entry in scopes) {
            var engineObject = entry.Key as UnityEngine.Object;
            if ((entry.Key is UnityEngine.Object && engineObject == null) || entry.Value.Camera == null)
                deadScopes.Add(entry.Key);
        }
        foreach (var key in deadScopes) {
            var scope = scopes[key];
            scopes.Remove(key);
            if (scope.Attached && scope.Camera != null) scope.Camera.RemoveCommandBuffer(scope.Event, scope.Commands);
            scope.Commands.Release();
            foreach (Material material in scope.Materials) if (material != null) UnityEngine.Object.Destroy(material);
            foreach (Material material in scope.Composites) if (material != null) UnityEngine.Object.Destroy(material);
        }
        deadScopes.Clear();
    }

    /// <summary>
    /// Recopies every property from the live ocean material, then forces a plain directional light
    /// with ocean shadows off; w = 0 marks the light vector as a direction.
    /// </summary>
    static void ConfigureNative(Material material, Material native, Vector3 direction, Color colour)
    {
        material.CopyPropertiesFromMaterial(native);
        material.DisableKeyword("POINT"); material.DisableKeyword("SPOT");
        material.DisableKeyword("POINT_COOKIE"); material.DisableKeyword("DIRECTIONAL_COOKIE");
        material.EnableKeyword("DIRECTIONAL");
        material.DisableKeyword("SHADOWS_SCREEN"); material.DisableKeyword("SHADOWS_DEPTH");
        material.DisableKeyword("SHADOWS_CUBE"); material.DisableKeyword("OCEAN_SHADOWS_HARD");
        material.DisableKeyword("OCEAN_SHADOWS_SOFT"); material.EnableKeyword("OCEAN_SHADOWS_OFF");
        material.SetVector("_WorldSpaceLightPos0", new Vector4(direction.x, direction.y, direction.z, 0));
        material.SetColor("_LightColor0", colour); material.SetColor("unity_LightColor", colour);
    }

    /// <summary>
    /// Reapplies the stored direction and colour to every copied material of attached scopes that
    /// match this camera and native material.
    /// </summary>
    public void RefreshCameraUniforms(Material native, Camera view)
    {
        if (failed) return;
        try {
            foreach (var scope in scopes.Values) if (scope.Attached && scope.Camera == view && scope.Native == native)
                for (int i = 0; i < scope.Materials.Count; i++)
                    ConfigureNative(scope.Materials[i], native, scope.Directions[i], scope.Colours[i]);
        } catch (Exception error) { failed = true; EndFrame(); Status = "camera-uniform refresh failed: " + error.GetBaseException().Message; Debug.LogWarning("[MunGlow.Ocean] " + Status); }
    }
    /// <summary>
    /// Detaches and clears only this camera's attached buffers, so the next Begin rebuilds them.
    /// </summary>
    public void EndCamera(Camera view) { foreach (var scope in scopes.Values) if (scope.Camera == view && scope.Attached) { view.RemoveCommandBuffer(scope.Event, scope.Commands); scope.Attached = false; scope.Commands.Clear(); } }
    public void EndFrame() { foreach (var scope in scopes.Values) if (scope.Attached) { if (scope.Camera != null) scope.Camera.RemoveCommandBuffer(scope.Event, scope.Commands); scope.Attached = false; scope.Commands.Clear(); } }
    /// <summary>
    /// Detaches everything, then releases every buffer and destroys all copied and composite
    /// materials.
    /// </summary>
    public void Dispose()
    {
        EndFrame();
        foreach (var scope in scopes.Values) {
            scope.Commands.Release();
            foreach (Material material in scope.Materials) if (material != null) UnityEngine.Object.Destroy(material);
            foreach (Material material in scope.Composites) if (material != null) UnityEngine.Object.Destroy(material);
        }
        scopes.Clear();
    }
}
