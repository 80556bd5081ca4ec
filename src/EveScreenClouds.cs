/*
 * Lets a shader use the external cloud renderer's own history texture and fade instead of the
 * baked columns when possible. Bind resets the material to column mode first, checks the camera,
 * renderer type and assembly version, and caches reflected members per type. It switches
 * _MGUseArrayColumns to 2 only when the texture and fade are both read. Every outcome, exceptions
 * included, goes through Report, which updates Status and returns Active.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Zero-copy version-pinned adapter for EVE's already-rendered cloud RT.
/// </summary>
public sealed class EveScreenClouds
{
    public string Status { get; private set; } = "EVE screen clouds: waiting";
    public bool Active { get; private set; }
    private Type rendererType;
    private FieldInfo targetCamera, enabled, history, flip, screenRenderer;
    private MethodInfo historyItem;
    private FieldInfo composite;
    /// <summary>
    /// Last message logged and the earliest time another may be logged.
    /// </summary>
    private string lastReport;
    private float nextReport;

    public bool Bind(Material material, object renderer, Camera camera, bool columnsReady)
    {
        // Resetting first means any early return or exception leaves the column fallback bound.
        Active = false;
        material.SetFloat("_MGUseArrayColumns", 1f);
        material.SetTexture("_MGColumn0", Texture2D.whiteTexture);
        try
        {
            if (renderer == null || camera == null || camera.stereoEnabled ||
                camera.orthographic || !columnsReady)
            {
                return Report("EVE screen clouds: fallback columns / camera not ready");
            }
            Type type = renderer.GetType();
            if (type.FullName != "Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer" ||
                type.Assembly.GetName().Version.ToString() != "3.2.2.0")
            {
                return Report("EVE screen clouds: unsupported renderer ABI; fallback columns");
            }
            // Reflection lookup reruns only when the renderer type changes; missing members throw
            // and are caught below.
            if (rendererType != type)
            {
                rendererType = type;
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.Static;
                targetCamera = type.GetField("targetCamera", flags);
                enabled = type.GetField("renderingEnabled", flags);
                history = type.GetField("historyRT", flags);
                flip = type.GetField("useFlipUpscalingBuffer", flags);
                screenRenderer = type.GetField("deferredRaymarchedRendererToScreen", flags);
                if (targetCamera == null || enabled == null || history == null || flip == null || screenRenderer == null)
                {
                    throw new MissingFieldException("EVE screen reconstruction contract");
                }
                // Looks up the history indexer taking (bool, bool, int).
                historyItem = history.FieldType.GetMethod("get_Item", flags, null,
                    new Type[] { typeof(bool), typeof(bool), typeof(int) }, null);
                composite = screenRenderer.FieldType.GetField("compositeColorMaterial", flags);
                if (historyItem == null || composite == null)
                {
                    throw new MissingMemberException("EVE history/composite contract");
                }
            }
            if ((Camera)targetCamera.GetValue(renderer) != camera || !(bool)enabled.GetValue(renderer))
            {
                return Report("EVE screen clouds: renderer inactive; fallback columns");
            }
            object historyRT = history.GetValue(renderer);
            // Read with a null target, so this is a static field.
            object toScreenRenderer = screenRenderer.GetValue(null);
            if (historyRT == null || toScreenRenderer == null)
            {
                return Report("EVE screen clouds: reconstruction unavailable; fallback columns");
            }
            RenderTexture cloudRT = historyItem.Invoke(historyRT,
                new object[] { (bool)flip.GetValue(renderer), false, 0 }) as RenderTexture;
            Material compositeMaterial = composite.GetValue(toScreenRenderer) as Material;
            if (cloudRT == null || !cloudRT.IsCreated() || compositeMaterial == null)
            {
                return Report("EVE screen clouds: texture/fade unavailable; fallback columns");
            }
            float fade = Mathf.Clamp01(compositeMaterial.GetFloat("cloudFade"));
            material.SetTexture("_MGColumn0", cloudRT);
            // x and y give six texels in UV units, e.g. 6/1920 = 0.003125; z carries the composite
            // fade clamped to 0..1.
            material.SetVector("_MGCloudRadii", new Vector4(
                6f / cloudRT.width, 6f / cloudRT.height, fade, 0f));
            material.SetFloat("_MGUseArrayColumns", 2f);
            Active = true;
            return Report("EVE screen clouds: native alpha; " +
                cloudRT.width + "x" + cloudRT.height + "; fade=" + fade.ToString("0.000", CultureInfo.InvariantCulture));
        }
        catch (Exception exception)
        {
            return Report("EVE screen clouds: fallback columns; " +
                exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Logs only when the message changes and at least 5 s have passed. A change inside the window
    /// is logged later only if the same message is still reported then. Returning Active lets Bind
    /// return its result directly.
    /// </summary>
    private bool Report(string value)
    {
        Status = value;
        if (value != lastReport && Time.unscaledTime >= nextReport)
        {
            lastReport = value;
            nextReport = Time.unscaledTime + 5f;
            Debug.Log("[MunGlow.EveScreen] " + value);
        }
        return Active;
    }
}
