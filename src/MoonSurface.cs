/*
 * Paints reflected light onto a moon's scaled-space mesh through an overlay. MoonMath supplies the
 * phase, surface and disc-overlap formulas. Each frame MoonSurface reads the AutoLighting
 * Reflection in Frame. On first use Build rasterises the mesh's vertex normals into a UV-space
 * normal map and creates a child overlay that shares the mesh and uses a shader from a bundle
 * shared by all instances. BakeAutomatic sums each Term's radiance per texel into a light texture;
 * it reruns only when the view, terms or tint change, and no more often than Lighting.Interval.
 * ReleaseSurface and OnDestroy tear the overlay down and reference-count the bundle.
 */
using System;
using System.Globalization;
using UnityEngine;

public static class MoonMath
{
    /// <summary>
    /// Both cosines are clamped to 0..1. A linear term plus u/(u+v+0.025), which grows as the view
    /// cosine drops; u=v=1 gives 0.25+1.5/2.025 ≈ 0.991.
    /// </summary>
    public static double SurfaceReflection(double sunCosine, double viewCosine)
    {
        double u = Clamp(sunCosine, 0, 1), v = Clamp(viewCosine, 0, 1);
        return 0.25 * u + 1.5 * u / (u + v + 0.025);
    }

    /// <summary>
    /// Phase function of a Lambert sphere, given the cosine of the phase angle: 1 at cosine 1, 1/π
    /// ≈ 0.318 at 0, and 0 at -1.
    /// </summary>
    public static double Lambert(double cosine)
    {
        double a = Math.Acos(Clamp(cosine, -1, 1));
        return Math.Max(0, (Math.Sin(a) + (Math.PI - a) * Math.Cos(a)) / Math.PI);
    }

    /// <summary>
    /// Fraction of a disc of radius r covered by a disc of radius s with centres d apart. It is 0
    /// when they are apart, (s/r)² capped at 1 when one lies inside the other, and otherwise the
    /// lens area over πr². Equal discs with d=0 give 1.
    /// </summary>
    public static double Overlap(double r, double s, double d)
    {
        if (r <= 0 || s <= 0 || d >= r + s) return 0;
        if (d <= Math.Abs(r - s)) return Math.Min(1, s * s / (r * r));
        double alpha = Math.Acos(Clamp((d * d + r * r - s * s) / (2 * d * r), -1, 1));
        double beta = Math.Acos(Clamp((d * d + s * s - r * r) / (2 * d * s), -1, 1));
        return Clamp((r * r * alpha + s * s * beta -
            0.5 * Math.Sqrt(Math.Max(0, (-d + r + s) * (d + r - s) * (d - r + s) * (d + r + s)))) / (Math.PI * r * r),
            0, 1);
    }
    private static double Clamp(double x, double a, double b) { return Math.Max(a, Math.Min(b, x)); }
}

public sealed class MoonSurface : MonoBehaviour
{
    /// <summary>
    /// InScope compares the active main body with Host; Moon appears only in error status text.
    /// </summary>
    public string Host = "Kerbin", Moon = "Mun", Star = "", Status = "Surface R3.2: waiting";
    public bool Active = true;
    public float Brightness = 1, HighlightKnee = 1, HighlightCeiling = 1.5f,
        HorizonStartDegrees = 12, HorizonFullDegrees = 1.5f,
        RedMoonStrength = 0.75f, ExposureCompensation = 0.55f,
        EclipseRedStrength = 1, EclipseResidualLight = 0.04f;
    public bool HighlightProtection = true, RedMoonEnabled = true,
        EclipseBloodMoonEnabled = true;
    public AutoLighting.Reflection Frame;
    public AutoLighting Lighting;
    /// <summary>
    /// lastTermCount and lastGain at -1 mean nothing has been baked yet.
    /// </summary>
    private int lastTermCount = -1, resolution = 256;
    /// <summary>
    /// displayFade is a smoothed copy of Frame.SurfaceFade that drives overlay brightness and tint.
    /// </summary>
    private float lastGain = -1, displayFade;
    private Color lastLightColor = Color.white, lastFilterColor = Color.white;
    public float HorizonRedAmount { get; private set; }
    public float BloodMoonAmount { get; private set; }
    /// <summary>
    /// Rounds down to a supported size: 700 gives 512, and 100 gives 256.
    /// </summary>
    public void Configure(int size) { resolution = size >= 1024 ? 1024 : size >= 512 ? 512 : 256; }

    private bool InScope()
    {
        return Active && HighLogic.LoadedSceneIsFlight && !MapView.MapIsEnabled &&
            FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.mainBody != null &&
            FlightGlobals.ActiveVessel.mainBody == FlightGlobals.GetBodyByName(Host);
    }

    /// <summary>
    /// Static, so across every instance at most one Build runs per frame.
    /// </summary>
    private static int lastBuildFrame = -1;
    /// <summary>
    /// Mesh-local light directions and radiances from the last bake, used to detect when a rebake
    /// is needed.
    /// </summary>
    private Vector3[] bakedDirections; private Color[] bakedRadiances;
    private Renderer sourceRenderer; private MeshFilter sourceFilter; private Mesh sourceMesh;
    private GameObject overlayObject; private MeshRenderer overlayRenderer; private Material overlayMaterial;

    private void SetOverlay(bool enabled)
    {
        if (overlayRenderer != null) overlayRenderer.enabled = enabled;
    }

    private void LateUpdate()
    {
        // Hides the overlay and resets the fade, so it eases back in when conditions return.
        if (failed || !InScope() || Frame == null || Lighting == null || Brightness <= 0) {
            SetOverlay(false); displayFade = 0; return;
        }
        try {
            CelestialBody moon = Frame.Body.Body;
            if (moon == null || moon.scaledBody == null) { SetOverlay(false); return; }
            // A renderer whose mesh was swapped or destroyed invalidates the normal map, so
            // everything is released and rebuilt.
            if (sourceRenderer != null && (sourceFilter == null || sourceFilter.sharedMesh != sourceMesh)) ReleaseSurface();
            if (sourceRenderer == null) {
                // Build attempts are spaced at least 2 seconds apart.
                if (Time.unscaledTime < nextAttempt || lastBuildFrame == Time.frameCount) return;
                lastBuildFrame = Time.frameCount;
                nextAttempt = Time.unscaledTime + 2; Build(moon);
                if (sourceRenderer == null) return;
            }

            float targetFade = (float)Frame.SurfaceFade;
            // Exponential approach toward the target fade, with frame time capped at 0.1 s so a
            // long hitch cannot jump it.
            displayFade = Mathf.Lerp(displayFade, targetFade, (float)GlowPhysics.Alpha(Math.Min(Time.unscaledDeltaTime, 0.1f), 0.5));
            Color physicalTint = ExposureCompensatedTint(RedMoonEnabled ? Frame.SurfaceTint : Color.white, ExposureCompensation);
            overlayMaterial.SetColor("_FilterColor", Color.Lerp(Color.white, physicalTint, displayFade));
            overlayMaterial.SetFloat("_Brightness", Mathf.Max(0, Brightness) * 1.25f * displayFade);

            // The view direction is taken into mesh-local space so it can be compared with the
            // baked normals.
            Vector3 localView = sourceRenderer.transform.InverseTransformDirection((Vector3)(Lighting.Observer - moon.position).normalized).normalized;
            // Rebake triggers: term count changed, nothing baked yet, view turned by more than
            // about 0.26 degrees (dot below 0.99999), tint moved over 0.002 in any channel, or
            // distance changed by more than max(1, 0.1%).
            bool changed = lastTermCount != Frame.Terms.Count || lastGain < 0 ||
                Vector3.Dot(localView, lastView) < 0.99999f || ColorDistance(lastFilterColor, physicalTint) > 0.002f ||
                Math.Abs(Frame.ObserverDistance - lastObserverDistance) > Math.Max(1, Frame.ObserverDistance * 0.001);
            // Because the term count is unchanged here, the baked arrays are the same length as
            // Frame.Terms.
            if (!changed && bakedDirections != null) {
                for (int i = 0; i < Frame.Terms.Count; i++) {
                    Vector3 term = sourceRenderer.transform.InverseTransformDirection((Vector3)Frame.Terms[i].Direction).normalized;
                    if (Vector3.Dot(term, bakedDirections[i]) < 0.99999f ||
                        RadianceChanged(Frame.Terms[i].SurfaceRadiance, bakedRadiances[i])) { changed = true; break; }
                }
            }
            // The first bake runs at once; later rebakes wait for the solver interval.
            if (changed && (lastGain < 0 || Time.unscaledTime >= nextBake)) {
                BakeAutomatic(localView, physicalTint);
                nextBake = Time.unscaledTime + (float)Lighting.Interval;
                lastFilterColor = physicalTint;
            }
            // The overlay is shown only while the moon's own renderer is visible, the fade is
            // above 0.0001 and a bake exists.
            SetOverlay(sourceRenderer.enabled && sourceRenderer.gameObject.activeInHierarchy && displayFade > 0.0001f && lastGain >= 0);
            Status = moon.name + ": direct " + Frame.DirectTerms + " + secondary " + Frame.SecondaryTerms + " | fade " + displayFade.ToString("F2");
        } catch (Exception e) {
            SetOverlay(false); ReleaseSurface(); nextAttempt = Time.unscaledTime + 10;
            Status = Moon + " surface ERROR: " + e.Message; Debug.LogError("[MunGlow.Auto.Surface] " + e);
        }
    }

    /// <summary>
    /// Recomputes every texel from the current Terms and stores the directions and radiances used,
    /// for later change checks.
    /// </summary>
    private void BakeAutomatic(Vector3 view, Color filter)
    {
        int terms = Frame.Terms.Count;
        bakedDirections = new Vector3[terms];
        bakedRadiances = new Color[terms];
        for (int t = 0; t < terms; t++) {
            bakedDirections[t] = sourceRenderer.transform.InverseTransformDirection((Vector3)Frame.Terms[t].Direction).normalized;
            bakedRadiances[t] = Frame.Terms[t].SurfaceRadiance;
        }
        float maximum = 0;
        for (int p = 0; p < pixels.Length; p++) {
            // View cosine from DiscGeometry, using the body radius and observer distance, clamped
            // at 0 for texels facing away.
            float viewCos = (float)Math.Max(0, DiscGeometry.ViewCosine(Vector3.Dot(normals[p], view), Frame.Body.Body.Radius, Frame.ObserverDistance));
            Color color = Color.black;
            for (int t = 0; t < terms; t++) {
                float n = Mathf.Max(0, Vector3.Dot(normals[p], bakedDirections[t]));
                // Catalog lunar surfaces use SurfaceReflection; other bodies use the plain
                // incidence cosine.
                float lighting = Frame.Body.LunarSurface ? (float)MoonMath.SurfaceReflection(n, viewCos) : n;
                Color radiance = Frame.Terms[t].SurfaceRadiance;
                // Direct and secondary energy simply accumulate.
                color.r += radiance.r * lighting; color.g += radiance.g * lighting; color.b += radiance.b * lighting;
            }
            float colorMaximum = Mathf.Max(color.r, color.g, color.b);
            // Caps the brightest channel at 8 while keeping the hue: (16, 8, 4) becomes (8, 4, 2).
            if (colorMaximum > 8) color *= 8 / colorMaximum;
            pixels[p] = new Color(color.r * filter.r, color.g * filter.g, color.b * filter.b, 1);
            // Only texels facing the observer set the peak used for highlight protection.
            if (viewCos > 0) maximum = Mathf.Max(maximum, pixels[p].r, pixels[p].g, pixels[p].b);
        }
        if (HighlightProtection) {
            float scale = (float)GlowPhysics.HighlightScale(maximum, HighlightKnee, HighlightCeiling);
            if (scale < 1) for (int p = 0; p < pixels.Length; p++) {
                    Color c = pixels[p]; pixels[p] = new Color(c.r * scale, c.g * scale, c.b * scale, 1);
                }
        }
        // Uploads without mipmaps and keeps the texture readable.
        lightTexture.SetPixels(pixels); lightTexture.Apply(false, false);
        lastObserverDistance = Frame.ObserverDistance; lastView = view;
        // lastGain at 1 marks a bake as present.
        lastGain = 1; lastTermCount = terms;
    }

    private static bool RadianceChanged(Color a, Color b)
    {
        return GlowPhysics.RadianceChanged(a.r, b.r) || GlowPhysics.RadianceChanged(a.g, b.g) || GlowPhysics.RadianceChanged(a.b, b.b);
    }

    /// <summary>
    /// Bundle and shader are shared statically; bundleUsers counts instances holding them so the
    /// last one unloads.
    /// </summary>
    private static AssetBundle sharedBundle;
    private static Shader sharedShader;
    private static int bundleUsers;
    /// <summary>
    /// True once this instance has been counted in bundleUsers, so each instance counts at most
    /// once.
    /// </summary>
    private bool ownsBundle;
    private AssetBundle bundle;
    private Shader bundledShader;
    private Texture2D lightTexture; private Color[] pixels; private Vector3[] normals;
    private float nextAttempt, nextBake;
    private double lastObserverDistance;
    private Vector3 lastSun, lastView;
    private bool failed;
    /// <summary>
    /// The first caller loads and validates the bundle: the shader's name, its support, and the
    /// three properties the overlay sets. On any failure it unloads the bundle and throws. Later
    /// callers reuse the loaded shader.
    /// </summary>
    private Shader LoadShader()
    {
        if (bundledShader != null) return bundledShader;
        if (sharedShader == null) {
            if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
                throw new NotSupportedException("The supplied MunGlow shader bundle targets Windows");
            string path = System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData/MunGlow/AssetBundles/munglow-surface-windows.bundle");
            if (!System.IO.File.Exists(path)) throw new Exception("Missing existing R3.2/R3.3 MunGlow shader bundle");
            AssetBundle loaded = AssetBundle.LoadFromFile(path);
            if (loaded == null) throw new Exception("Cannot load MunGlow shader bundle");
            Shader loadedShader = loaded.LoadAsset<Shader>("assets/munglow/munreflectedsurface.shader");
            if (loadedShader == null || loadedShader.name != "MunGlow/ReflectedSurface" || !loadedShader.isSupported) {
                loaded.Unload(true);
                throw new Exception("Missing or unsupported MunGlow overlay shader");
            }
            Material probe = new Material(loadedShader);
            bool wrongBundle = !probe.HasProperty("_LightTex") || !probe.HasProperty("_FilterColor") || !probe.HasProperty("_Brightness");
            UnityEngine.Object.Destroy(probe);
            if (wrongBundle) { loaded.Unload(true); throw new Exception("Old MunGlow bundle: R3.2 overlay properties are required"); }
            sharedBundle = loaded; sharedShader = loadedShader;
        }
        bundledShader = sharedShader; bundle = sharedBundle;
        if (!ownsBundle) { bundleUsers++; ownsBundle = true; }
        return bundledShader;
    }

    private void Build(CelestialBody moon)
    {
        Renderer renderer = BodyCatalog.FindSurfaceRenderer(moon);
        MeshFilter filter = renderer == null ? null : renderer.GetComponent<MeshFilter>();
        if (renderer == null || filter == null || filter.sharedMesh == null) {
            Status = "Surface R3.2: scaled mesh not ready"; return;
        }

        Mesh source = filter.sharedMesh;
        Vector2[] uv = source.uv; Vector3[] sourceNormals = source.normals; int[] triangles = source.triangles;
        // Normals must line up one-to-one with UVs for the rasteriser to index both.
        if (uv.Length == 0 || sourceNormals.Length != uv.Length) throw new Exception("Scaled-space mesh has no readable UV/normal data");
        Shader shader = LoadShader();
        // One normal per texel; texels no triangle covers stay zero.
        normals = new Vector3[resolution * resolution];
        for (int i = 0; i < triangles.Length; i += 3) {
            int ia = triangles[i], ib = triangles[i + 1], ic = triangles[i + 2];
            Raster(uv[ia], uv[ib], uv[ic], sourceNormals[ia], sourceNormals[ib], sourceNormals[ic]);
        }
        int coverage = 0;
        for (int i = 0; i < normals.Length; i++) if (normals[i].sqrMagnitude > 0.1f) coverage++;
        // At least 85% of texels must be covered, which means at least 55706 of 65536 at 256².
        if (coverage < normals.Length * 0.85f) throw new Exception("Scaled-space UV coverage is unusable");

        pixels = new Color[normals.Length];
        // A half-float linear texture keeps values above 1 for the HDR overlay.
        lightTexture = new Texture2D(resolution, resolution, TextureFormat.RGBAHalf, false, true) { name = "MunGlow universal illumination mask" };
        // Repeat wrapping matches the U seam handled in Raster.
        lightTexture.wrapMode = TextureWrapMode.Repeat; lightTexture.filterMode = FilterMode.Bilinear;
        overlayMaterial = new Material(shader) { name = "MunGlow universal HDR overlay" };
        overlayMaterial.SetTexture("_LightTex", lightTexture);
        overlayMaterial.SetColor("_FilterColor", Color.white);
        // Queue 2900 draws after the default geometry queues and before the default transparent
        // queue at 3000.
        overlayMaterial.renderQueue = 2900;
        overlayObject = new GameObject("MunGlow universal surface overlay") { hideFlags = HideFlags.HideAndDontSave };
        overlayObject.layer = renderer.gameObject.layer;
        // Parenting with an identity local transform makes the overlay follow the body's
        // scaled-space renderer exactly.
        overlayObject.transform.SetParent(renderer.transform, false);
        overlayObject.transform.localPosition = Vector3.zero;
        overlayObject.transform.localRotation = Quaternion.identity;
        overlayObject.transform.localScale = Vector3.one;
        MeshFilter overlayFilter = overlayObject.AddComponent<MeshFilter>();
        // Share the scaled-space mesh; do not recreate geometry or move the body.
        overlayFilter.sharedMesh = source;
        overlayRenderer = overlayObject.AddComponent<MeshRenderer>();
        // One material slot per submesh, so every submesh receives the overlay.
        Material[] overlayMaterials = new Material[Math.Max(1, source.subMeshCount)];
        for (int m = 0; m < overlayMaterials.Length; m++) overlayMaterials[m] = overlayMaterial;
        overlayRenderer.sharedMaterials = overlayMaterials;
        // The overlay stays hidden until the first bake.
        overlayRenderer.enabled = false;
        sourceRenderer = renderer; sourceFilter = filter; sourceMesh = source;
        Vector3 scale = renderer.transform.lossyScale;
        Vector3 extents = source.bounds.extents;
        // Mesh radius from bounds times lossy scale, used only in the diagnostic log below.
        double meshRadius = Math.Max(Math.Abs(extents.x * scale.x), Math.Max(Math.Abs(extents.y * scale.y), Math.Abs(extents.z * scale.z)));
        double renderedDistance = ((Vector3d)renderer.bounds.center - ScaledSpace.LocalToScaledSpace(Lighting.Observer)).magnitude;
        Debug.Log("[MunGlow.Geometry] " + moon.name + "; physicalDiameterDeg=" + Frame.AngularDiameter.ToString("G6", CultureInfo.InvariantCulture) +
            "; meshDiameterDeg=" + DiscGeometry.AngularDiameter(meshRadius, renderedDistance).ToString("G6", CultureInfo.InvariantCulture) +
            "; renderer=" + renderer.name + "; shader=" + (renderer.sharedMaterial == null ? "none" : renderer.sharedMaterial.shader.name));
        lastGain = -1; Status = "Universal surface ready: original material preserved";
        Debug.Log("[MunGlow.Surface.R3.2] Ready. Original renderer/materials are NOT replaced. Mesh=" + source.name + "; subMeshes=" + source.subMeshCount + "; lightMask=" + resolution + "x" + resolution);
    }

    /// <summary>
    /// Fills the normal of every texel whose centre lies in a UV triangle by barycentric
    /// interpolation. U is wrapped to 0..1 and vertices shifted by ±1 so triangles that cross the
    /// seam stay contiguous: u values 0.98 and 0.02 become 0.98 and 1.02. x is then wrapped back
    /// modulo resolution.
    /// </summary>
    private void Raster(Vector2 a, Vector2 b, Vector2 c, Vector3 na, Vector3 nb, Vector3 nc)
    {
        a.x = Mathf.Repeat(a.x, 1); b.x = Mathf.Repeat(b.x, 1); c.x = Mathf.Repeat(c.x, 1);
        if (b.x - a.x > 0.5f) b.x -= 1; else if (a.x - b.x > 0.5f) b.x += 1;
        if (c.x - a.x > 0.5f) c.x -= 1; else if (a.x - c.x > 0.5f) c.x += 1;
        float denominator = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
        // Zero-area triangles in UV space are skipped.
        if (Mathf.Abs(denominator) < 1e-10f) return;
        int xmin = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) * resolution);
        int xmax = Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) * resolution);
        // Rows are clamped to the texture; columns are not, because they are wrapped when written.
        int ymin = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y)) * resolution));
        int ymax = Mathf.Min(resolution - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y)) * resolution));
        for (int y = ymin; y <= ymax; y++) for (int x = xmin; x <= xmax; x++) {
                float px = (x + 0.5f) / resolution, py = (y + 0.5f) / resolution;
                float wa = ((b.y - c.y) * (px - c.x) + (c.x - b.x) * (py - c.y)) / denominator;
                float wb = ((c.y - a.y) * (px - c.x) + (a.x - c.x) * (py - c.y)) / denominator;
                float wc = 1 - wa - wb;
                // A small tolerance keeps texels on shared edges from being missed by both
                // triangles.
                if (wa < -1e-5f || wb < -1e-5f || wa + wb > 1.00001f) continue;
                int xx = ((x % resolution) + resolution) % resolution;
                normals[y * resolution + xx] = (na * wa + nb * wb + nc * wc).normalized;
            }
    }
    /// <summary>
    /// Keeps the tint's hue and lifts its brightness toward 1 by compensation. (0.4, 0.2, 0.1) at
    /// 0.55 has peak 0.4, becomes 0.73 and yields (0.73, 0.365, 0.1825).
    /// </summary>
    private static Color ExposureCompensatedTint(Color physical, float compensation)
    {
        float maximum = Mathf.Max(0.0001f, physical.r, physical.g, physical.b);
        Color chroma = new Color(physical.r / maximum, physical.g / maximum, physical.b / maximum, 1);
        float luminance = Mathf.Lerp(maximum, 1f, Mathf.Clamp01(compensation));
        return new Color(chroma.r * luminance, chroma.g * luminance, chroma.b * luminance, 1);
    }
    private static Color MultiplyColor(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, 1); }
    private static float Smooth(float a, float b, float x)
    {
        if (Mathf.Abs(b - a) < 1e-6f) return x >= b ? 1 : 0;
        float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3 - 2 * t);
    }
    /// <summary>
    /// Largest per-channel difference.
    /// </summary>
    private static float ColorDistance(Color a, Color b) { return Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Abs(a.g - b.g), Mathf.Abs(a.b - b.b)); }

    /// <summary>
    /// Releases the overlay, then unloads the shared bundle when the last counted instance goes.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseSurface();
        bundledShader = null;
        if (ownsBundle) {
            ownsBundle = false; bundleUsers--;
            if (bundleUsers == 0) { if (sharedBundle != null) sharedBundle.Unload(true); sharedBundle = null; sharedShader = null; }
        }
        bundle = null;
    }

    /// <summary>
    /// Destroys the overlay objects this instance created, but not the shared source mesh. It
    /// resets the bake state so the next LateUpdate rebuilds from scratch.
    /// </summary>
    private void ReleaseSurface()
    {
        if (overlayRenderer != null) overlayRenderer.enabled = false;
        if (overlayObject != null) Destroy(overlayObject);
        if (overlayMaterial != null) Destroy(overlayMaterial);
        if (lightTexture != null) Destroy(lightTexture);
        overlayObject = null; overlayRenderer = null; overlayMaterial = null; lightTexture = null;
        sourceRenderer = null; sourceFilter = null; sourceMesh = null; pixels = null; normals = null;
        lastGain = -1; lastLightColor = Color.white; lastFilterColor = Color.white;
        HorizonRedAmount = 0; BloodMoonAmount = 0;
    }
}
