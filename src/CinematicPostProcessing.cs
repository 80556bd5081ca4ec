/*
 * Blends a night bloom and optional ACES tonemapping into the Post Processing Stack v2 profile of
 * whichever camera is rendering, and undoes each change after that camera finishes. Prepare runs
 * first each frame and eases a 0..1 weight toward the night value. BeginCamera then pushes a
 * scope, applies overrides scaled by that weight and records an undo for each; EndCamera pops the
 * matching scope and replays its undos in reverse. Settings blocks a profile lacked are created
 * once, reused, and destroyed by Dispose. An error while applying undoes the scope and turns the
 * effect off for good.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

// Optional night bloom and tonemapping through Post Processing Stack v2 (shipped by TUFX), found by
// reflection. Applied to the camera's volume profile between BeginCamera and EndCamera, then restored.
public sealed class CinematicPostProcessing : IDisposable
{
    const string Ppv2 = "UnityEngine.Rendering.PostProcessing.";
    readonly Type layerType = OptionalRenderApi.Find(Ppv2 + "PostProcessLayer");
    readonly Type volumeType = OptionalRenderApi.Find(Ppv2 + "PostProcessVolume");
    readonly Type profileType = OptionalRenderApi.Find(Ppv2 + "PostProcessProfile");
    readonly Type bloomType = OptionalRenderApi.Find(Ppv2 + "Bloom");
    readonly Type gradingType = OptionalRenderApi.Find(Ppv2 + "ColorGrading");
    /// <summary>
    /// Open scopes, innermost on top. Each BeginCamera that passes the availability and null checks
    /// pushes one, even when it changes nothing, so the matching EndCamera has one to pop.
    /// </summary>
    readonly Stack<CameraScope> cameraScopes = new Stack<CameraScope>();
    /// <summary>
    /// Profiles being edited by an open scope; a nested camera that shares one of them leaves it
    /// alone.
    /// </summary>
    readonly HashSet<object> openProfiles = new HashSet<object>();
    readonly List<Spare> spares = new List<Spare>();
    public bool Enabled, ToneMapping, PreserveTufxProfile = true;
    public float Bloom = 0.08f, Threshold = 1.1f, Transition = 1.1f;
    public string Status;
    float weight;
    bool preserve, broken;

    public CinematicPostProcessing() { Status = Available ? "waiting" : "unavailable: Post Processing Stack v2 not found"; }

    /// <summary>
    /// ColorGrading is not required: without it, bloom still works and tonemapping is skipped.
    /// </summary>
    public bool Available { get { return layerType != null && volumeType != null && profileType != null && bloomType != null; } }

    public void Prepare(Camera main, float night)
    {
        if (!Available) { weight = 0f; Status = "unavailable: Post Processing Stack v2 not found"; return; }
        if (broken) { weight = 0f; return; }
        preserve = Enabled && PreserveTufxProfile && TufxExposureAdapter.HasSelectedProfile();
        // The target is the clamped night level only when enabled, not deferring to a selected
        // TUFX profile, and night is finite; otherwise the target is 0 and the weight eases down.
        float target = Enabled && !preserve && GlowPhysics.Finite(night) ? Mathf.Clamp01(night) : 0f;
        // The weight moves at 1/Transition per second, with the frame time capped at 0.1 s:
        // Transition 1.1 and 20 ms frames give a step of about 0.018, so going from 0 to 1 takes
        // about 55 frames.
        float step = Math.Min(Time.unscaledDeltaTime, 0.1f) / Math.Max(Transition, 1e-3f);
        weight = weight < target ? Math.Min(target, weight + step) : Math.Max(target, weight - step);
        if (!Enabled) Status = "OFF";
        else if (preserve) Status = "TUFX profile preserved";
        else if (main == null) Status = "no flight camera";
        else if (Profile(main) == null) Status = "no PostProcessLayer/PostProcessVolume profile on " + main.name;
        else Status = "bloom=" + Bloom.ToString("0.###", CultureInfo.InvariantCulture)
            + "; threshold=" + Threshold.ToString("0.###", CultureInfo.InvariantCulture)
            + "; tonemapping=" + (ToneMapping && gradingType != null ? "ACES" : "off")
            + "; night weight=" + weight.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public void BeginCamera(Camera camera, bool allowed)
    {
        if (!Available || camera == null) return;
        var scope = new CameraScope { Camera = camera };
        cameraScopes.Push(scope);
        // Returns only after pushing, so EndCamera still finds this scope when nothing is applied.
        if (!allowed || broken || !Enabled || preserve || weight <= 0f) return;
        // Tonemapping switches on whole once the weight reaches 0.5 rather than blending.
        bool bloom = Bloom > 0f, tonemap = ToneMapping && gradingType != null && weight >= 0.5f;
        if (!bloom && !tonemap) return;
        object profile = Profile(camera);
        if (profile == null || openProfiles.Contains(profile)) return;   // an enclosing camera already holds it
        scope.Profile = profile;
        openProfiles.Add(profile);
        try {
            if (bloom) {
                bool existed;
                object settings = Settings(profile, bloomType, scope.Undo, out existed);
                // Bloom counts as already on only when an existing block is active and its enabled
                // flag is true; only then do its own overridden intensity and threshold serve as
                // the starting point.
                bool on = existed && (bool)OptionalRenderApi.Get(settings, "active")
                    && (bool)OptionalRenderApi.Get(OptionalRenderApi.Get(settings, "enabled"), "value");
                float baseIntensity = on ? Current(settings, "intensity", 0f) : 0f;
                float baseThreshold = on ? Current(settings, "threshold", Threshold) : Threshold;
                Enable(settings, scope.Undo);
                // Blends from the profile's own value to the target by weight: an existing
                // intensity 2 at weight 0.25 gives 2 + (0.08 − 2) × 0.25 = 1.52. With bloom off
                // the start is 0, and the threshold stays at Threshold.
                Override(settings, "intensity", baseIntensity + (Bloom - baseIntensity) * weight, scope.Undo);
                Override(settings, "threshold", baseThreshold + (Threshold - baseThreshold) * weight, scope.Undo);
            }
            if (tonemap) {
                bool existed;
                object settings = Settings(profile, gradingType, scope.Undo, out existed);
                Enable(settings, scope.Undo);
                object tonemapper = OptionalRenderApi.Get(OptionalRenderApi.Get(settings, "tonemapper"), "value");
                // ACES is parsed from the enum type of the current tonemapper value, so no
                // compile-time reference to that type is needed.
                Override(settings, "tonemapper", Enum.Parse(tonemapper.GetType(), "ACES"), scope.Undo);
            }
        } catch (Exception ex) {
            // Undoes whatever this scope already changed; the flag then keeps the effect off for
            // the rest of this instance's life.
            Restore(scope);
            broken = true; weight = 0f;
            Status = "disabled after error: " + ex.GetBaseException().Message;
            Debug.LogWarning("[MunGlow.PostProcessing] " + Status);
        }
    }

    public void EndCamera(Camera camera)
    {
        // Only the innermost scope's camera may close it; EndCamera for any other camera is
        // ignored.
        if (cameraScopes.Count == 0 || cameraScopes.Peek().Camera != camera) return;
        Restore(cameraScopes.Pop());
    }

    /// <summary>
    /// Unwinds all open scopes, innermost first.
    /// </summary>
    public void ResetCameraScopes() { while (cameraScopes.Count > 0) Restore(cameraScopes.Pop()); }

    public void Dispose()
    {
        ResetCameraScopes();
        // Spare blocks are destroyed only here; restoring the scopes above has already taken them
        // out of their profiles.
        foreach (var spare in spares) {
            var asset = spare.Settings as UnityEngine.Object;
            if (asset != null) UnityEngine.Object.Destroy(asset);
        }
        spares.Clear(); openProfiles.Clear(); weight = 0f;
    }

    // The volume on a camera whose PostProcessLayer is on (TUFX keeps both on the camera).
    object Profile(Camera camera)
    {
        var layer = camera.GetComponent(layerType);
        var behaviour = layer as Behaviour;
        // A PostProcessLayer that is a disabled Behaviour counts as absent.
        if (layer == null || behaviour != null && !behaviour.enabled) return null;
        var volume = camera.GetComponent(volumeType);
        return volume == null ? null : OptionalRenderApi.Get(volume, "sharedProfile");
    }

    // The profile's settings of this type; a missing one is added for the scope (reused on later frames)
    // and taken out of the profile again on restore.
    object Settings(object profile, Type type, List<Action> undo, out bool existed)
    {
        var list = (IList)OptionalRenderApi.Get(profile, "settings");
        foreach (object item in list) if (type.IsInstanceOfType(item)) { existed = true; return item; }
        existed = false;
        // There is one spare per profile and type, created through AddSettings(Type) on first
        // need; later frames put the same object back into the list instead of making another.
        Spare spare = spares.Find(s => s.Profile == profile && s.Type == type);
        if (spare != null) list.Add(spare.Settings);
        else {
            MethodInfo add = profileType.GetMethod("AddSettings", new[] { typeof(Type) });
            if (add == null) throw new MissingMethodException(profileType.FullName, "AddSettings(Type)");
            spare = new Spare { Profile = profile, Type = type, Settings = add.Invoke(profile, new object[] { type }) };
            spares.Add(spare);
        }
        object added = spare.Settings;
        // Whether new or reused, the block is taken out of the list again on restore.
        undo.Add(() => list.Remove(added));
        return added;
    }

    static float Current(object settings, string parameter, float fallback)
    {
        object p = OptionalRenderApi.Get(settings, parameter);
        // Returns the parameter's value only when its override is on; otherwise the fallback.
        return (bool)OptionalRenderApi.Get(p, "overrideState") ? Convert.ToSingle(OptionalRenderApi.Get(p, "value"), CultureInfo.InvariantCulture) : fallback;
    }

    static void Enable(object settings, List<Action> undo)
    {
        object active = OptionalRenderApi.Get(settings, "active");
        // Records the old active flag before setting it; Override records the old value and
        // override state of enabled.
        undo.Add(() => OptionalRenderApi.Set(settings, "active", active));
        OptionalRenderApi.Set(settings, "active", true);
        Override(settings, "enabled", true, undo);
    }

    static void Override(object settings, string parameter, object value, List<Action> undo)
    {
        object p = OptionalRenderApi.Get(settings, parameter);
        object oldValue = OptionalRenderApi.Get(p, "value"), oldState = OptionalRenderApi.Get(p, "overrideState");
        undo.Add(() => { OptionalRenderApi.Set(p, "value", oldValue); OptionalRenderApi.Set(p, "overrideState", oldState); });
        OptionalRenderApi.Set(p, "value", value);
        OptionalRenderApi.Set(p, "overrideState", true);
    }

    void Restore(CameraScope scope)
    {
        // Undos replay newest first, so when one parameter was changed twice its oldest saved
        // value is written last. A failing undo is logged and the rest still run.
        for (int i = scope.Undo.Count - 1; i >= 0; i--) {
            try { scope.Undo[i](); } catch (Exception ex) { Debug.LogWarning("[MunGlow.PostProcessing] Restore failed: " + ex.GetBaseException().Message); }
        }
        scope.Undo.Clear();
        // Frees the profile for a later or enclosing scope.
        if (scope.Profile != null) openProfiles.Remove(scope.Profile);
        scope.Profile = null;
    }

    sealed class CameraScope {
        public Camera Camera;
        public object Profile;
        public readonly List<Action> Undo = new List<Action>();
    }
    sealed class Spare { public object Profile, Settings; public Type Type; }
}
