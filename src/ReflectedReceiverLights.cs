/*
 * Drives up to four directional pixel lights that stand in for sunlight reflected off nearby
 * bodies onto the scene around the active vessel. Tick resamples and ranks sources only when the
 * solver's revision changes, keeps the winners in reusable slots, fades each slot's colour toward
 * its target, and aims each slot's light (plus extra sample lights for a wide disc) along the
 * direction to its source. BeginCamera and EndCamera push and pop a per-camera scope, so the
 * lights are enabled and masked only while an allowed camera renders, and the earlier state
 * returns afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ReflectedReceiverLights : IDisposable
{
    public bool Shadows;
    public bool DiscShadows;
    public bool FiniteDiscSpecular;
    CelestialBody host;
    /// <summary>
    /// Reusable light slots, created lazily up to min(MaximumSources, 4) and destroyed only by
    /// DisposeSlots, so lowering MaximumSources later leaves existing slots in place.
    /// </summary>
    readonly List<Slot> slots = new List<Slot>();
    /// <summary>
    /// Scratch copy of slots, re-sorted by DiscPriority each tick when multisampling so the limited
    /// extra-light budget goes to the strongest wide discs first.
    /// </summary>
    readonly List<Slot> ordered = new List<Slot>();
    /// <summary>
    /// Samples chosen at the last revision; reused unchanged on ticks where the revision did not
    /// move.
    /// </summary>
    readonly List<AutoLighting.LayerLight> selected = new List<AutoLighting.LayerLight>();
    /// <summary>
    /// Saved rendering flag and mask per nested BeginCamera call, restored in reverse order by
    /// EndCamera.
    /// </summary>
    readonly Stack<CameraScope> cameraScopes = new Stack<CameraScope>();
    /// <summary>
    /// rendering gates whether lights may be on right now; eligible is set by Tick and read by
    /// BeginCamera.
    /// </summary>
    bool rendering, eligible;
    public bool Enabled = true;
    public int MaximumSources = 3;
    public int MaximumLights = 6;
    public float Exposure = 160f, Ceiling = 0.08f;
    public float Transition = 1.1f, SwitchMargin = 0.25f;
    public string Status = "waiting for observer";
    /// <summary>
    /// A revision of -1 never matches the solver's, so it forces a full resample on the next
    /// eligible tick.
    /// </summary>
    int revision = -1, renderMask;
    public int ActiveSources { get; private set; }
    public int ActiveLights { get; private set; }

    public void Tick(AutoLighting lighting, bool master)
    {
        // Any ineligible tick turns every light off and empties targets and selection, so
        // re-enabling starts from a clean resample.
        if (!master || !Enabled || lighting.Host == null || MapView.MapIsEnabled) {
            eligible = false; ActiveSources = ActiveLights = 0; revision = -1;
            DisableAll(); ClearTargets(); selected.Clear();
            Status = "disabled / no flight observer"; return;
        }
        eligible = true;
        // A new host body discards all slots and their GameObjects before anything is reused.
        if (host != lighting.Host) { DisposeSlots(); host = lighting.Host; revision = -1; }
        if (revision != lighting.Revision) {
            revision = lighting.Revision;
            var observerVessel = FlightGlobals.ActiveVessel;
            Vector3d observer = observerVessel == null ? lighting.Observer : observerVessel.GetWorldPos3D();
            var samples = lighting.SampleReflectedLights(observer, lighting.Catalog.Bodies.Count, false);
            var ranked = new List<Ranked>();
            foreach (var sample in samples) {
                // Sources already lit get a score bonus of 1 + SwitchMargin, so a lit source at
                // luminance 0.10 scores 0.125 and a newcomer needs more than that to take its
                // place.
                bool active = slots.Exists(s => s.Source == sample.Source && Mathf.Max(s.Target.r, s.Target.g, s.Target.b) > 0f);
                double luminance = .2126 * sample.Colour.r + .7152 * sample.Colour.g + .0722 * sample.Colour.b;
                ranked.Add(new Ranked { Sample = sample, Score = luminance * (active ? 1 + Math.Max(0, SwitchMargin) : 1) });
            }
            // Highest score first; equal scores fall back to an ordinal name compare so the order
            // is the same every time.
            ranked.Sort((a, b) => { int r = b.Score.CompareTo(a.Score); return r == 0 ? StringComparer.Ordinal.Compare(a.Sample.Source.name, b.Sample.Source.name) : r; });
            selected.Clear();
            for (int i = 0; i < ranked.Count && i < Math.Min(4, MaximumSources); i++)
                selected.Add(ranked[i].Sample);
            // Slots are created disabled and are only switched on through the camera scopes.
            while (slots.Count < MaximumSources && slots.Count < 4) {
                var obj = new GameObject("MunGlow reflected receiver light"); obj.hideFlags = HideFlags.HideAndDontSave;
                var light = obj.AddComponent<Light>(); light.type = LightType.Directional; light.enabled = false;
                light.renderMode = LightRenderMode.ForcePixel; light.shadowStrength = .7f;
                light.shadowBias = .05f; light.shadowNormalBias = .4f;
                slots.Add(new Slot { Object = obj, Light = light });
            }
        }
        // Every target is cleared, then only selected sources get one back, so slots whose source
        // dropped out keep a black target and fade out below.
        ClearTargets();
        foreach (var sample in selected) {
            // A slot already tracking the source is preferred, otherwise a free one; a slot still
            // fading keeps its Source until dark, so when none is free the sample is skipped this
            // tick.
            var slot = slots.Find(s => s.Source == sample.Source);
            if (slot == null) slot = slots.Find(s => s.Source == null);
            if (slot == null) continue;
            // A newly claimed slot starts from black so it fades in, with its disc basis and
            // sample count reset.
            if (slot.Source == null) { slot.Current = Color.black; slot.Right = Vector3.zero; slot.SampleCount = 1; }
            slot.Source = sample.Source;
            slot.Target = sample.Colour * Exposure;
            slot.Target.a = 1;
        }
        // Frame time is clamped to 0.1 s before computing the blend factor.
        float alpha = (float)GlowPhysics.Alpha(Math.Min(Time.unscaledDeltaTime, .1f), Transition);
        Color total = Color.black;
        foreach (var slot in slots) {
            // A slot with no target shrinks by a fade scale driven by Remaining; a lit one resets
            // Remaining to 1 and lerps toward its target.
            if (Mathf.Max(slot.Target.r, slot.Target.g, slot.Target.b) <= 0) {
                double old = slot.Remaining;
                slot.Remaining = CloudLayerMath.Advance(old, false, Time.unscaledDeltaTime, CloudLayerMath.SourceFadeSeconds(Transition));
                slot.Current *= (float)CloudLayerMath.FadeScale(old, slot.Remaining);
            }
            else { slot.Remaining = 1; slot.Current = Color.Lerp(slot.Current, slot.Target, alpha); }
            total += slot.Current;
        }
        // One exposure scale, from the brightest channel of the summed slot colours against
        // Ceiling, is applied to every light.
        float exposure = (float)CloudLayerMath.ExposureScale(Mathf.Max(total.r, total.g, total.b), Ceiling);
        ActiveSources = ActiveLights = 0;
        var names = "";
        var originVessel = FlightGlobals.ActiveVessel;
        Vector3d origin = originVessel == null ? lighting.Observer : originVessel.GetWorldPos3D();
        ordered.Clear(); ordered.AddRange(slots);
        // Extra disc samples are only considered when finite-disc specular is on, or when shadows
        // and disc shadows are both on.
        bool multisample = FiniteDiscSpecular || Shadows && DiscShadows;
        if (multisample)
            ordered.Sort((a, b) => {
                int comparison = DiscPriority(b, origin).CompareTo(DiscPriority(a, origin));
                return comparison == 0
                    ? StringComparer.Ordinal.Compare(a.Source == null ? "" : a.Source.name, b.Source == null ? "" : b.Source.name)
                    : comparison;
            });
        // Lights left after one per slot, with MaximumLights capped at 16; e.g. MaximumLights 6
        // and 3 slots gives 3, enough to turn one slot into a 4-sample disc.
        int extraBudget = Math.Max(0, Math.Min(16, MaximumLights) - slots.Count);
        foreach (var slot in ordered) {
            // Extra lights are switched off first and only turned back on below if this slot still
            // uses them.
            foreach (var child in slot.ExtraLights) { child.enabled = false; child.intensity = 0; }
            float intensity = Mathf.Max(slot.Current.r, slot.Current.g, slot.Current.b);
            // A dark or empty slot is turned off, but its source is released only once its target
            // is also black, so a fading slot keeps its claim.
            if (slot.Source == null || intensity < 1e-7f) {
                slot.Light.enabled = false; slot.Light.intensity = 0;
                if (Mathf.Max(slot.Target.r, slot.Target.g, slot.Target.b) <= 0) slot.Source = null;
                continue;
            }
            Vector3 direction = (slot.Source.position - origin).normalized;
            // A source at the origin normalizes to a zero vector, which this check catches.
            if (direction.sqrMagnitude < .5f) { slot.Light.enabled = false; slot.Light.intensity = 0; continue; }
            double distance = (slot.Source.position - origin).magnitude;
            // Angular radius asin(R/d); zero when the origin is inside the body.
            double angular = distance > slot.Source.Radius ? Math.Asin(GlowPhysics.Clamp(slot.Source.Radius / distance, 0, 1)) : 0;
            const double SwitchRadians = .003;
            const double HysteresisRadians = .0025;
            // Hysteresis: a slot moves to 4 samples above 0.003 rad but drops back to 1 only below
            // 0.0025 rad, so it does not flicker near the boundary.
            double threshold = slot.SampleCount == 4 ? HysteresisRadians : SwitchRadians;
            int desired = multisample && angular > threshold && extraBudget >= 3 ? 4 : 1;
            slot.SampleCount = desired;
            if (desired == 4) extraBudget -= 3;
            // Extra sample lights are created lazily and live until DisposeSlots.
            while (slot.ExtraLights.Count < desired - 1) {
                var obj = new GameObject("MunGlow finite-disc shadow sample"); obj.hideFlags = HideFlags.HideAndDontSave;
                var light = obj.AddComponent<Light>(); light.type = LightType.Directional; light.enabled = false;
                light.renderMode = LightRenderMode.ForcePixel; light.shadowStrength = .7f;
                light.shadowBias = .05f; light.shadowNormalBias = .4f;
                slot.ExtraObjects.Add(obj); slot.ExtraLights.Add(light);
            }
            // Colour is normalised by its brightest channel and that channel becomes the
            // intensity; e.g. Current (2, 1, 0.5) gives colour (1, 0.5, 0.25) and intensity 2.
            slot.Light.color = new Color(slot.Current.r / intensity, slot.Current.g / intensity, slot.Current.b / intensity, 1);
            Vector3 up = Math.Abs(direction.y) < .9 ? new Vector3(0, 1, 0) : new Vector3(1, 0, 0);
            // The previous right vector is re-orthogonalised against the new direction to keep the
            // sample pattern steady, with a cross-product fallback when it is zero or parallel.
            Vector3 right = (slot.Right - direction * Vector3.Dot(slot.Right, direction)).normalized;
            if (right.sqrMagnitude < .5f) right = Vector3.Cross(direction, up).normalized;
            slot.Right = right;
            Vector3 discUp = Vector3.Cross(right, direction).normalized;
            for (int i = 0; i < desired; i++) {
                double x, y, z;
                ExtendedSourceMath.DiscOffset(i, desired, angular, out x, out y, out z);
                var obj = i == 0 ? slot.Object : slot.ExtraObjects[i - 1];
                var light = i == 0 ? slot.Light : slot.ExtraLights[i - 1];
                // LookRotation of the negated offset points each directional light from the sample
                // on the disc toward the receiver.
                obj.transform.rotation = Quaternion.LookRotation(-(direction * (float)z + right * (float)x + discUp * (float)y).normalized);
                light.color = slot.Light.color;
                // Intensity is split evenly across samples, so a disc's total stays intensity
                // times exposure.
                light.intensity = intensity * exposure / desired;
                light.shadows = Shadows ? LightShadows.Soft : LightShadows.None;
                // Lights follow the current camera scope; outside one, rendering is false and they
                // stay off.
                light.cullingMask = renderMask; light.enabled = rendering;
                ActiveLights++;
            }
            ActiveSources++;
            names += (names.Length > 0 ? "," : "") + slot.Source.name;
        }
        Status = ActiveSources > 0
            ? "sources=" + names + "; samples=" + ActiveLights
              + "; finiteDiscSpecular=" + FiniteDiscSpecular + "; shadows=" + Shadows
            : "no reflected flux above threshold";
    }

    /// <summary>
    /// Ranks slots for the extra-light budget by brightness times R/d, with a 1.2 bonus for slots
    /// already at 4 samples; empty slots and origins inside the body score 0.
    /// </summary>
    static double DiscPriority(Slot slot, Vector3d origin)
    {
        if (slot.Source == null) return 0;
        double distance = (slot.Source.position - origin).magnitude;
        if (distance <= slot.Source.Radius) return 0;
        return Math.Max(slot.Current.r, Math.Max(slot.Current.g, slot.Current.b))
            * slot.Source.Radius / distance * (slot.SampleCount == 4 ? 1.2 : 1);
    }

    void ClearTargets() { foreach (var slot in slots) slot.Target = Color.black; }
    void DisableAll() {
        foreach (var slot in slots) {
            if (slot.Light != null) slot.Light.enabled = false;
            foreach (var child in slot.ExtraLights) child.enabled = false;
        }
        rendering = false;
    }
    /// <summary>
    /// Only lights with a source and positive intensity are switched on, and only when allowed.
    /// </summary>
    void SetCameraLights(int mask, bool allowed) {
        foreach (var slot in slots) {
            if (slot.Light != null) {
                slot.Light.cullingMask = mask;
                slot.Light.enabled = allowed && slot.Source != null && slot.Light.intensity > 0;
            }
            foreach (var child in slot.ExtraLights) {
                child.cullingMask = mask;
                child.enabled = allowed && slot.Source != null && child.intensity > 0;
            }
        }
    }
    /// <summary>
    /// Saves the previous state, then lights render only if allowed, eligible, enabled and a source
    /// is lit; the mask is the camera's with the "Scaled Scenery" layer removed when that layer
    /// exists.
    /// </summary>
    public void BeginCamera(Camera camera, bool allowed)
    {
        cameraScopes.Push(new CameraScope {
            Camera = camera, Rendering = rendering, Mask = renderMask
        });
        rendering = allowed && eligible && Enabled && ActiveSources > 0;
        int basis = camera.cullingMask;
        int scaledScenery = LayerMask.NameToLayer("Scaled Scenery");
        if (scaledScenery >= 0) basis &= ~(1 << scaledScenery);
        renderMask = basis;
        SetCameraLights(basis, rendering);
    }
    /// <summary>
    /// Calls whose camera does not match the top scope are ignored, so unbalanced or out-of-order
    /// ends leave the stack as it is.
    /// </summary>
    public void EndCamera(Camera camera) {
        if (cameraScopes.Count == 0 || cameraScopes.Peek().Camera != camera) return;
        var previous = cameraScopes.Pop();
        rendering = previous.Rendering;
        renderMask = previous.Mask;
        SetCameraLights(renderMask, rendering);
    }
    public void ResetCameraScopes() { cameraScopes.Clear(); DisableAll(); }
    /// <summary>
    /// Turns lights off, destroys every created GameObject and empties all lists, so the next
    /// eligible tick rebuilds from nothing.
    /// </summary>
    void DisposeSlots() { DisableAll(); foreach (var slot in slots) { if (slot.Object != null) UnityEngine.Object.Destroy(slot.Object); foreach (var child in slot.ExtraObjects) if (child != null) UnityEngine.Object.Destroy(child); } slots.Clear(); ordered.Clear(); selected.Clear(); ActiveSources = ActiveLights = 0; }
    public void Dispose() { ResetCameraScopes(); DisposeSlots(); }
    sealed class Slot {
        public GameObject Object;
        public Light Light;
        public CelestialBody Source;
        public Color Current = Color.black, Target = Color.black;
        public Vector3 Right;
        /// <summary>
        /// Fade progress for a slot whose target went black; reset to 1 whenever the slot is lit.
        /// </summary>
        public double Remaining = 1;
        public readonly List<GameObject> ExtraObjects = new List<GameObject>();
        public readonly List<Light> ExtraLights = new List<Light>();
        /// <summary>
        /// Either 1 or 4; also read by the hysteresis and the DiscPriority bonus.
        /// </summary>
        public int SampleCount = 1;
    }
    sealed class Ranked { public AutoLighting.LayerLight Sample; public double Score; }
    struct CameraScope {
        public Camera Camera;
        public bool Rendering;
        public int Mask;
    }
}
