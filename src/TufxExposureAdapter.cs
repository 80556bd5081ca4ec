/*
 * Temporarily rewrites a post-processing auto-exposure settings object for the length of one
 * render. BeforeRender reads the static active adapter, checks the camera and the loader's current
 * profile, and calls Begin. Begin saves the speed, eye-adaptation and optionally the
 * luminance-bound parameters in a Scope, then overwrites them. AfterRender hands that Scope back
 * so the originals are written again. Activate must be called first, because the static hooks only
 * see the adapter stored in active.
 */
using System;
using System.Reflection;
using UnityEngine;

public sealed class TufxExposureAdapter
{
    /// <summary>
    /// The one adapter the static hooks use; Deactivate clears it only while this instance still
    /// owns it.
    /// </summary>
    private static TufxExposureAdapter active;
    private static Type loaderTypeCache;
    /// <summary>
    /// While the loader type is missing, HasSelectedProfile searches for it at most once per five
    /// seconds of unscaled time.
    /// </summary>
    private static float nextLoaderLookup;
    private readonly Type loaderType = OptionalRenderApi.Find("TUFX.TexturesUnlimitedFXLoader");
    private readonly Type rendererType = OptionalRenderApi.Find("UnityEngine.Rendering.PostProcessing.AutoExposureRenderer");
    public bool Enabled = true;
    /// <summary>
    /// Begin only alters settings when the loader's profile name equals this exactly (ordinal); a
    /// null or empty value accepts any profile.
    /// </summary>
    public string Profile = "Blackrack_TUFX";
    public string Status = "waiting for native exposure";
    public float SpeedUp = 2.4f;
    public float SpeedDown = 0.65f;
    public bool LimitEclipseGain = true;
    public double MaximumEclipseGain = 2.0;
    /// <summary>
    /// When null, BeforeRender rejects every camera.
    /// </summary>
    public Func<Camera, bool> CameraAllowed;
    /// <summary>
    /// Clamped to 0..1 in Begin; null counts as 0, which skips the luminance limit.
    /// </summary>
    public Func<double> EclipseDusk;

    public bool Available { get { return loaderType != null && rendererType != null; } }
    public MethodInfo RenderMethod
    {
        get
        {
            if (!Available) return null;
            return rendererType.GetMethod("Render", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        }
    }
    public void Activate() { active = this; }
    public void Deactivate() { if (object.ReferenceEquals(active, this)) active = null; }

    /// <summary>
    /// Returns null and changes nothing when disabled, not allowed, given no settings, on a profile
    /// mismatch, when native auto exposure is off, or for non-finite or non-positive deltas.
    /// Otherwise the caller owns the returned Scope and must Restore it.
    /// </summary>
    public Scope Begin(object settings, string profile, bool allowed, float scaledDelta, float realDelta)
    {
        if (!Enabled || !allowed || settings == null) return null;
        if (!String.IsNullOrEmpty(Profile) && !String.Equals(Profile, profile, StringComparison.Ordinal))
        {
            Status = "profile preserved: " + profile;
            return null;
        }
        object enabled = OptionalRenderApi.Get(settings, "enabled");
        if (!(bool)OptionalRenderApi.Get(enabled, "value"))
        {
            Status = "native auto exposure disabled; preserved";
            return null;
        }
        // The delta check comes before any write, so an early return leaves nothing to restore.
        if (!GlowPhysics.Finite(scaledDelta) || !GlowPhysics.Finite(realDelta) || scaledDelta <= 0f || realDelta <= 0f) return null;

        Scope scope = new Scope();
        try
        {
            scope.Up = OptionalRenderApi.Get(settings, "speedUp");
            scope.UpValue = OptionalRenderApi.Get(scope.Up, "value");
            scope.Down = OptionalRenderApi.Get(settings, "speedDown");
            scope.DownValue = OptionalRenderApi.Get(scope.Down, "value");
            scope.Eye = OptionalRenderApi.Get(settings, "eyeAdaptation");
            scope.EyeValue = OptionalRenderApi.Get(scope.Eye, "value");
            // Captured becomes true only after all six reads succeed; if a read throws first,
            // Restore does nothing.
            scope.Captured = true;

            double dusk = EclipseDusk == null ? 0d : RealismMath.Clamp(EclipseDusk(), 0d, 1d);
            if (LimitEclipseGain && dusk > 0d)
            {
                scope.Min = OptionalRenderApi.Get(settings, "minLuminance");
                scope.MinValue = OptionalRenderApi.Get(scope.Min, "value");
                scope.Max = OptionalRenderApi.Get(settings, "maxLuminance");
                scope.MaxValue = OptionalRenderApi.Get(scope.Max, "value");
                object key = OptionalRenderApi.Get(settings, "keyValue");
                double keyValue = Convert.ToDouble(OptionalRenderApi.Get(key, "value"));
                double minValue = Convert.ToDouble(scope.MinValue);
                double maxValue = Convert.ToDouble(scope.MaxValue);
                if (RealismMath.Finite(keyValue) && keyValue > 0.0 &&
                    RealismMath.Finite(minValue) && RealismMath.Finite(maxValue))
                {
                    double lower = Math.Min(minValue, maxValue);
                    double upper = Math.Max(minValue, maxValue);
                    double maximumGain = RealismMath.Clamp(MaximumEclipseGain, 1.0, 8.0);
                    // The minimum is raised toward log2(key / gain), so exposure can brighten by
                    // at most about gain times. Example: key 0.18 and gain 2 give log2(0.09) ≈
                    // -3.47. With lower -9 and dusk 0.5, lower becomes -9 + 5.53 × 0.5 ≈ -6.24.
                    double limit = Math.Max(lower, Math.Log(keyValue / maximumGain, 2.0));
                    lower = lower + (limit - lower) * dusk;
                    OptionalRenderApi.Set(scope.Min, "value", (float)lower);
                    OptionalRenderApi.Set(scope.Max, "value", (float)Math.Max(upper, lower));     // keep the native min ≤ max invariant
                }
            }

            // Multiplying by real over scaled delta makes speed × scaled delta equal configured
            // speed × real delta. Example: real 0.02 and scaled 0.08 give 0.25, so up = 2.4 × 0.25
            // = 0.6. Capping the real delta at 0.1 keeps a long frame from inflating the speed.
            double speedScale = Math.Min(realDelta, 0.1) / scaledDelta;
            float up = (float)(GlowPhysics.Clamp(GlowPhysics.Finite(SpeedUp) ? SpeedUp : 2.4, 0.05, 10.0) * speedScale);
            float down = (float)(GlowPhysics.Clamp(GlowPhysics.Finite(SpeedDown) ? SpeedDown : 0.65, 0.05, 10.0) * speedScale);
            OptionalRenderApi.Set(scope.Up, "value", up);
            OptionalRenderApi.Set(scope.Down, "value", down);
            // Progressive is parsed through the captured value's own enum type, because that type
            // is only reached by reflection.
            OptionalRenderApi.Set(scope.Eye, "value", Enum.Parse(scope.EyeValue.GetType(), "Progressive"));
            Status = "native histogram; profile=" + profile + "; real-time progressive adaptation";
            return scope;
        }
        catch
        {
            // Writes back whatever was captured before the failure, then rethrows so BeforeRender
            // can disable the adapter.
            scope.Restore();
            throw;
        }
    }

    /// <summary>
    /// Its out Scope carries the changes to AfterRender. Any exception turns the adapter off until
    /// Enabled is set again, and the warning is logged.
    /// </summary>
    public static void BeforeRender(object __instance, object __0, out Scope __state)
    {
        __state = null;
        TufxExposureAdapter adapter = active;
        if (adapter == null || !adapter.Enabled || !adapter.Available) return;
        try
        {
            Camera camera = OptionalRenderApi.Get(__0, "camera") as Camera;
            if (adapter.CameraAllowed == null || !adapter.CameraAllowed(camera)) return;
            object loader = OptionalRenderApi.Get(adapter.loaderType, "INSTANCE");
            if (loader == null) return;
            string profile = OptionalRenderApi.Get(loader, "CurrentProfileName") as string;
            object settings = OptionalRenderApi.Get(__instance, "settings");
            // Allowed is passed as true because the camera was already checked; Time.deltaTime is
            // the scaled frame time.
            __state = adapter.Begin(settings, profile, true, Time.deltaTime, Time.unscaledDeltaTime);
        }
        catch (Exception ex)
        {
            adapter.Enabled = false;
            adapter.Status = "disabled after error: " + ex.GetBaseException().Message;
            Debug.LogWarning("[MunGlow.Exposure] " + adapter.Status);
        }
    }
    /// <summary>
    /// Restores the settings even when the render threw, then returns the exception unchanged.
    /// </summary>
    public static Exception AfterRender(Exception __exception, Scope __state)
    {
        if (__state != null) __state.Restore();
        return __exception;
    }

    public static bool HasSelectedProfile()
    {
        Type loader = loaderTypeCache;
        if (loader == null && Time.unscaledTime >= nextLoaderLookup)
        {
            loader = loaderTypeCache = OptionalRenderApi.Find("TUFX.TexturesUnlimitedFXLoader");
            nextLoaderLookup = Time.unscaledTime + 5f;
        }
        if (loader == null) return false;
        object instance = OptionalRenderApi.Get(loader, "INSTANCE");
        // True only when the loader singleton exists and has a non-null CurrentProfile.
        return instance != null && OptionalRenderApi.Get(instance, "CurrentProfile") != null;
    }
    /// <summary>
    /// Holds the parameter objects Begin changed together with their original values.
    /// </summary>
    public sealed class Scope
    {
        internal object Up, Down, Eye, UpValue, DownValue, EyeValue, Min, Max, MinValue, MaxValue;
        internal bool Captured;
        public void Restore()
        {
            // Up is cleared after restoring, so a second Restore call does nothing.
            if (!Captured || Up == null) return;
            OptionalRenderApi.Set(Up, "value", UpValue);
            OptionalRenderApi.Set(Down, "value", DownValue);
            OptionalRenderApi.Set(Eye, "value", EyeValue);
            // Min and Max are only set when the eclipse luminance limit ran.
            if (Min != null) OptionalRenderApi.Set(Min, "value", MinValue);
            if (Max != null) OptionalRenderApi.Set(Max, "value", MaxValue);
            Up = null;
        }
    }
}
