/*
 * Bakes a 64x64 grid of vertical optical depths for each external cloud layer. Each grid covers a
 * square patch of the body-local tangent plane under the camera, and the grids are uploaded as
 * slices of one texture array. Update syncs the layer list with the renderer's enabled volumes. It
 * then re-bakes at most 1024 columns per call, round-robin across layers, and publishes a layer's
 * Pending rows to Front only after all rows are done. Bind writes per-layer patch matrices and
 * radii for the shader, and the CPU queries read the same Front buffers through a ray/sphere hit.
 * Layer index, Front buffer and array slice share one order, so removing a layer forces a full
 * re-upload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Borrowed-only EVE/Scatterer cloud overlap coverage. It never owns, creates,
/// destroys, or mutates EVE's materials, textures, or coverage data.
/// </summary>
public sealed class EveCloudColumns : IDisposable
{
    /// <summary>
    /// Texels per side of every baked grid and of each texture array slice; each grid holds
    /// Resolution*Resolution colors.
    /// </summary>
    public const int Resolution = 64;
    /// <summary>
    /// Columns baked per Update across all layers; divided by Resolution this gives 16 rows per
    /// call.
    /// </summary>
    public const int SampleColumnBudget = 1024;
    /// <summary>
    /// A single layer advances at most 8 rows per visit, so the 16-row budget reaches at least two
    /// layers when two or more need baking.
    /// </summary>
    public const int MaxRowsPerLayerUpdate = 8;
    /// <summary>
    /// Depth of the texture array and length of the mappings and radii arrays; more enabled volumes
    /// than this disables the component.
    /// </summary>
    public const int MaximumLayers = 64;
    public const float CloudRefreshInterval = 0.25f;
    /// <summary>
    /// A finished patch is re-baked once its centre drifts more than this fraction of its
    /// half-width, with a 250 floor.
    /// </summary>
    public const float PatchMoveFraction = 0.02f;
    /// <summary>
    /// A baked patch stays usable while the camera's sub-point is within 85% of its half-width from
    /// the baked centre, e.g. 20400 for a half-width of 24000.
    /// </summary>
    public const float StalePatchFraction = 0.85f;
    /// <summary>
    /// Lower bound for every layer's bake half-width; the horizon-based estimate replaces it when
    /// larger.
    /// </summary>
    public float Extent = 24000f;
    public string Status = "waiting for EVE coverage";
    /// <summary>
    /// Index i here is also texture slice i and entry i of mappings and radii.
    /// </summary>
    private readonly List<Layer> layers = new List<Layer>();
    private Texture2DArray columnArray;
    private readonly Matrix4x4[] mappings = new Matrix4x4[MaximumLayers];
    private readonly float[] radii = new float[MaximumLayers];
    /// <summary>
    /// A full upload of every slice is pending, which makes the per-slice list redundant.
    /// </summary>
    private bool allSlicesDirty;
    private readonly List<int> dirtySlices = new List<int>();
    /// <summary>
    /// Round-robin start, so successive calls spread the row budget over all layers.
    /// </summary>
    private int nextLayer;
    /// <summary>
    /// Body the layers were baked for; a different body drops everything in Update.
    /// </summary>
    private CelestialBody host;
    public bool Unavailable { get; private set; }
    public int Count { get { return layers.Count; } }

    /// <summary>
    /// Sums each layer's minimum and maximum red value from Front and counts layers whose range is
    /// under 0.0001. For example, ranges 0..2 and 1..1 give opticalSumRange=1.000..3.000 and
    /// uniform=1.
    /// </summary>
    public string OpticalSummary()
    {
        if (!Ready)
        {
            return Status;
        }
        float min = 0f;
        float max = 0f;
        int uniform = 0;
        foreach (Layer layer in layers)
        {
            float layerMin = float.MaxValue;
            float layerMax = 0f;
            foreach (Color color in layer.Front)
            {
                layerMin = Mathf.Min(layerMin, color.r);
                layerMax = Mathf.Max(layerMax, color.r);
            }
            min += layerMin;
            max += layerMax;
            if (layerMax - layerMin < 0.0001f)
            {
                uniform++;
            }
        }
        return "layers=" + layers.Count +
            "; uniform=" + uniform +
            "; opticalSumRange=" + min.ToString("0.000", CultureInfo.InvariantCulture) +
            ".." + max.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True only with at least one layer, no unavailable flag, and every layer Usable.
    /// </summary>
    public bool Ready
    {
        get
        {
            if (Unavailable || layers.Count == 0)
            {
                return false;
            }
            foreach (Layer layer in layers)
            {
                if (!layer.Usable)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Matches the owner's SampleCoverage method bound by reflection; the callee writes a cloud
    /// type value that is clamped to 0..1 when used.
    /// </summary>
    private delegate float SampleCoverage(Vector3 position, ref float type, bool checkBelow);

    /// <summary>
    /// Per-volume bake state. Front is the last complete grid and Pending is filled row by row. The
    /// Bake* fields freeze the frame of a running bake and are copied into Centre/Right/Up/Extent
    /// only on completion. Row 0 means idle or starting, Ready means one bake has finished, and
    /// Usable additionally needs the camera inside the stale range.
    /// </summary>
    private sealed class Layer
    {
        public object Owner;
        public SampleCoverage Sample;
        public Color[] Front;
        public Color[] Pending;
        public Texture2D Curves;
        public float[] Densities;
        public float Inner, Outer, Extent, BakeExtent;
        public Vector3 Centre, Right, Up, BakeCentre, BakeRight, BakeUp;
        public int Row;
        public bool Ready;
        public bool Usable;
        public float NextBakeTime;
    }

    /// <summary>
    /// Invalid radii mark the whole component unavailable and make Update stop for this call. A
    /// changed shell restarts that layer's bake and hides it until rebaked. A new layer starts with
    /// zero radii, so a valid shell always differs and is stored.
    /// </summary>
    private bool ReadBounds(Layer layer)
    {
        float inner = (float)OptionalRenderApi.Get(layer.Owner, "InnerSphereRadius");
        float outer = (float)OptionalRenderApi.Get(layer.Owner, "OuterSphereRadius");
        if (!GlowPhysics.Finite(inner) || !GlowPhysics.Finite(outer) || inner <= 0f || outer <= inner)
        {
            Unavailable = true;
            Status = "waiting for valid EVE shell: inner=" + inner + "; outer=" + outer +
                     "; planet=" + host.Radius;
            return false;
        }
        if (layer.Inner != inner || layer.Outer != outer)
        {
            layer.Ready = false;
            layer.Usable = false;
            layer.Row = 0;
            layer.Inner = inner;
            layer.Outer = outer;
        }
        return true;
    }

    /// <summary>
    /// Bottom of the shell clipped to the surface, e.g. inner 590000 on a 600000 body gives 600000.
    /// </summary>
    private float Lower(Layer layer)
    {
        return Mathf.Max(layer.Inner, (float)host.Radius);
    }
    /// <summary>
    /// Sphere radius used for patch centres, shader radii and CPU hits, e.g. clipped bottom 600000
    /// and outer 604000 give 602000.
    /// </summary>
    private float Midpoint(Layer layer)
    {
        return Mathf.Max((float)host.Radius, (Lower(layer) + layer.Outer) * 0.5f);
    }

    public void Update(object renderer, CelestialBody body, Vector3 camera)
    {
        // Dropping layers on a body change keeps frames baked for another body from being reused.
        if (host != body)
        {
            DisposeLayers();
            host = body;
        }
        if (body == null || !body.atmosphere)
        {
            return;
        }
        // Cleared every call; any failing check below sets it again.
        Unavailable = false;
        IList owners = OptionalRenderApi.Get(renderer, "volumesAdded") as IList;
        if (owners == null)
        {
            return;
        }

        // Enabled volumes are counted before any allocation so the capacity check can refuse
        // early.
        int enabled = 0;
        foreach (object owner in owners)
        {
            if ((bool)OptionalRenderApi.Get(owner, "enabled"))
            {
                enabled++;
            }
        }
        if (enabled > MaximumLayers)
        {
            DisposeLayers();
            Unavailable = true;
            Status = "EVE layers=" + enabled + " exceed shader capacity=" + MaximumLayers;
            return;
        }
        if (!SystemInfo.supports2DArrayTextures)
        {
            Unavailable = true;
            Status = "GPU texture arrays unsupported";
            return;
        }

        // Reverse order keeps RemoveAt from skipping entries. Removal shifts later indices, so all
        // slices are re-uploaded and queued per-slice indices are discarded.
        for (int i = layers.Count - 1; i >= 0; i--)
        {
            if (!owners.Contains(layers[i].Owner) || !(bool)OptionalRenderApi.Get(layers[i].Owner, "enabled"))
            {
                layers.RemoveAt(i);
                allSlicesDirty = true;
                dirtySlices.Clear();
            }
        }
        foreach (object original in owners)
        {
            if (!(bool)OptionalRenderApi.Get(original, "enabled") ||
                layers.Exists(delegate (Layer existing) { return existing.Owner == original; }))
            {
                continue;
            }
            Type ownerType = original.GetType();
            // Any other assembly version throws NotSupportedException out of Update instead of
            // binding members by reflection.
            if (ownerType.Assembly.GetName().Version.ToString() != "3.2.2.0")
            {
                throw new NotSupportedException("Unvalidated EVE coverage ABI.");
            }
            Layer layer = new Layer();
            layer.Owner = original;
            // An invalid shell returns before the layer is added, so the volume is tried again
            // next call.
            if (!ReadBounds(layer))
            {
                return;
            }
            // Delegate.CreateDelegate throws when no matching method exists, so a mismatched
            // signature fails here, not during sampling.
            layer.Sample = (SampleCoverage)Delegate.CreateDelegate(
                typeof(SampleCoverage), original, ownerType.GetMethod(
                    "SampleCoverage", BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.Static));
            layer.Curves = OptionalRenderApi.Get(original, "curvesTexture") as Texture2D;
            IList types = OptionalRenderApi.Get(original, "CloudTypes") as IList;
            if (layer.Curves == null || types == null || types.Count == 0)
            {
                Unavailable = true;
                Status = "waiting for EVE cloud curves";
                return;
            }
            layer.Densities = new float[types.Count];
            for (int i = 0; i < types.Count; i++)
            {
                layer.Densities[i] = Mathf.Max(0f, (float)
                    OptionalRenderApi.Get(types[i], "Density"));
            }
            // New buffers start as default colors, and the layer is not Ready until a first full
            // bake completes.
            layer.Front = new Color[Resolution * Resolution];
            layer.Pending = new Color[Resolution * Resolution];
            layers.Add(layer);
            allSlicesDirty = true;
        }

        // Body-local unit vector toward the camera. The helper axis switches to forward near the
        // poles so the cross product never nears zero, and right, up and direction form an
        // orthonormal frame.
        Vector3 localCamera = body.transform.InverseTransformPoint(camera);
        Vector3 direction = localCamera.normalized;
        Vector3 right = Vector3.Cross(direction,
            Mathf.Abs(direction.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
        Vector3 up = Vector3.Cross(direction, right).normalized;

        // Usable is rechecked every call against the current sub-point, so an old bake stays drawn
        // while it still covers the camera.
        foreach (Layer layer in layers)
        {
            if (!ReadBounds(layer))
            {
                return;
            }
            float distance = Vector3.Distance(direction * Midpoint(layer), layer.Centre);
            layer.Usable = layer.Ready && distance <= layer.Extent * StalePatchFraction;
        }
        int remaining = SampleColumnBudget / Resolution;
        int first = layers.Count == 0 ? 0 : nextLayer % layers.Count;
        for (int visited = 0; visited < layers.Count && remaining > 0; visited++)
        {
            int index = (first + visited) % layers.Count;
            Layer layer = layers[index];
            Vector3 centre = direction * Midpoint(layer);
            // Rotation counts as movement when either axis dot drops below 0.9995, about 1.8
            // degrees. With a half-width of 24000 the drift threshold is 480. A bake already in
            // progress keeps its frozen frame.
            bool moved = !layer.Ready ||
                Vector3.Distance(centre, layer.Centre) >
                    Mathf.Max(250f, layer.Extent * PatchMoveFraction) ||
                Vector3.Dot(layer.Right, right) < 0.9995f ||
                Vector3.Dot(layer.Up, up) < 0.9995f;
            // Fresh, unmoved idle layers are skipped without spending budget.
            if (layer.Row == 0 && layer.Ready && layer.Usable && !moved &&
                Time.unscaledTime < layer.NextBakeTime)
            {
                continue;
            }
            // A new bake re-reads curves and densities and freezes the frame, so all rows of one
            // bake share them.
            if (layer.Row == 0)
            {
                layer.Curves = OptionalRenderApi.Get(layer.Owner, "curvesTexture") as Texture2D;
                IList types = OptionalRenderApi.Get(layer.Owner, "CloudTypes") as IList;
                if (layer.Curves == null || types == null || types.Count == 0)
                {
                    Unavailable = true;
                    Status = "waiting for rebuilt EVE curves";
                    return;
                }
                if (layer.Densities.Length != types.Count)
                {
                    layer.Densities = new float[types.Count];
                }
                for (int i = 0; i < types.Count; i++)
                {
                    layer.Densities[i] = Mathf.Max(0f, (float)
                        OptionalRenderApi.Get(types[i], "Density"));
                }
                layer.BakeCentre = centre;
                layer.BakeRight = right;
                layer.BakeUp = up;
                // Half-width covers the horizon distance from the outer shell plus 16000, capped
                // at 500000. For a 600000 body and outer 604000, sqrt(604000²−600000²) is about
                // 69397, giving roughly 85397.
                layer.BakeExtent = Mathf.Max(Extent, (float)Math.Min(500000.0,
                    Math.Sqrt(Math.Max(0.0,
                    (double)layer.Outer * layer.Outer - body.Radius * body.Radius)) +
                    16000.0));
            }

            // The row budget is capped by this layer's per-visit limit and the grid's last row.
            int end = Math.Min(layer.Row + Math.Min(MaxRowsPerLayerUpdate, remaining),
                Resolution);
            for (int y = layer.Row; y < end; y++)
            {
                for (int x = 0; x < Resolution; x++)
                {
                    // Texel centres map x in 0..63 to offsets from −0.492 to 0.492 of the full
                    // width. Normalising the plane point gives the radial direction sampled on the
                    // shell.
                    Vector3 plane = layer.BakeCentre +
                        layer.BakeRight * ((x + 0.5f) / Resolution - .5f) * 2f *
                        layer.BakeExtent +
                        layer.BakeUp * ((y + 0.5f) / Resolution - .5f) * 2f *
                        layer.BakeExtent;
                    Vector3 sample = plane.normalized;
                    float optical = 0f;
                    float thickness = Mathf.Max(0f, layer.Outer - Lower(layer));
                    // Midpoint rule over three sub-shells at 1/6, 3/6 and 5/6 of the clipped
                    // thickness; zero thickness leaves optical at 0.
                    for (int step = 0; step < 3 && thickness > 0f; step++)
                    {
                        float radius = Lower(layer) + thickness * (step + .5f) / 3f;
                        // Height fraction within the unclipped shell, used as the curve texture's
                        // V coordinate.
                        float vertical = Mathf.Clamp01((radius - layer.Inner) /
                            (layer.Outer - layer.Inner));
                        Vector3 world = body.transform.TransformPoint(sample * radius);
                        float type = 0f;
                        float coverage = layer.Sample(world, ref type, true);
                        // Type selects interpolated density, e.g. three types and type 0.75 give
                        // position 1.5, halfway between densities 1 and 2. With one type, lower
                        // and upper are both 0.
                        float curvePosition = Mathf.Clamp01(type) *
                            (layer.Densities.Length - 1);
                        int lower = (int)curvePosition;
                        int upper = Math.Min(lower + 1, layer.Densities.Length - 1);
                        float density = Mathf.Lerp(layer.Densities[lower],
                            layer.Densities[upper], curvePosition - lower);
                        // Vertical profile comes from the curve texture's green channel at (type,
                        // height).
                        float profile = Mathf.Max(0f,
                            layer.Curves.GetPixelBilinear(Mathf.Clamp01(type), vertical).g);
                        optical += Mathf.Max(0f, coverage) * density * profile *
                            thickness / 3f;
                    }
                    // A non-finite column throws before Row advances, so the same rows are retried
                    // on the next call.
                    if (!GlowPhysics.Finite(optical))
                    {
                        throw new InvalidOperationException("Non-finite EVE optical column.");
                    }
                    // Depth is stored in red, clamped at 40.
                    layer.Pending[x + y * Resolution] =
                        new Color(Mathf.Min(40f, optical), 0f, 0f, 1f);
                }
            }
            // Budget and row advance together, and the next call resumes after the last layer
            // worked on.
            remaining -= end - layer.Row;
            layer.Row = end;
            nextLayer = (index + 1) % layers.Count;
            // The grid and its frame are published together, so readers never mix a new grid with
            // an old frame.
            if (layer.Row >= Resolution)
            {
                Array.Copy(layer.Pending, layer.Front, layer.Pending.Length);
                layer.Centre = layer.BakeCentre;
                layer.Right = layer.BakeRight;
                layer.Up = layer.BakeUp;
                layer.Extent = layer.BakeExtent;
                layer.Ready = true;
                layer.Row = 0;
                layer.Usable = Vector3.Distance(direction * Midpoint(layer), layer.Centre) <=
                    layer.Extent * StalePatchFraction;
                layer.NextBakeTime = Time.unscaledTime + CloudRefreshInterval;
                // A single slice is queued only when no full upload is already pending.
                if (!allSlicesDirty && !dirtySlices.Contains(index))
                {
                    dirtySlices.Add(index);
                }
            }
        }

        if (allSlicesDirty || dirtySlices.Count > 0)
        {
            if (layers.Count > 0)
            {
                // Created lazily at full capacity as half-float, linear and without mips. A new
                // array has empty slices, so it forces a full upload.
                if (columnArray == null)
                {
                    columnArray = new Texture2DArray(Resolution, Resolution,
                        MaximumLayers, TextureFormat.RGBAHalf, false, true);
                    columnArray.name = "MunGlow all-layer optical columns";
                    columnArray.hideFlags = HideFlags.HideAndDontSave;
                    columnArray.wrapMode = TextureWrapMode.Clamp;
                    columnArray.filterMode = FilterMode.Bilinear;
                    allSlicesDirty = true;
                }
                if (allSlicesDirty)
                {
                    // Only slices below layers.Count are written.
                    for (int index = 0; index < layers.Count; index++)
                    {
                        columnArray.SetPixels(layers[index].Front, index, 0);
                    }
                }
                else
                {
                    for (int item = 0; item < dirtySlices.Count; item++)
                    {
                        int index = dirtySlices[item];
                        if (index >= 0 && index < layers.Count)
                        {
                            columnArray.SetPixels(layers[index].Front, index, 0);
                        }
                    }
                }
                // No mip update, and the CPU copy is kept readable for later SetPixels calls.
                columnArray.Apply(false, false);
                allSlicesDirty = false;
                dirtySlices.Clear();
            }
        }
        int ready = 0, surface = 0;
        foreach (Layer layer in layers)
        {
            if (layer.Usable)
            {
                ready++;
            }
            // Counts shells whose inner radius lies below the surface and so were clipped by
            // Lower.
            if (layer.Inner < host.Radius)
            {
                surface++;
            }
        }
        Status = Ready ? "EVE thin-shell columns; layers=" + layers.Count + "; surface-clipped=" + surface :
            "building EVE coverage: " + ready + "/" + layers.Count + " layers";
    }

    /// <summary>
    /// Must run after Update each frame. The count is 0 until Ready so the shader ignores the
    /// columns. The radii and mappings filled here are also what DiagnosticCoronalTransmission
    /// reads.
    /// </summary>
    public void Bind(Material material, Camera camera)
    {
        material.SetFloat("_MGCloudCount", Ready ? layers.Count : 0);
        material.SetFloat("_MGUseArrayColumns", 1f);
        for (int i = 0; i < layers.Count; i++)
        {
            Layer layer = layers[i];
            radii[i] = Midpoint(layer);
            Vector3 localCentre = host.transform.TransformPoint(layer.Centre) -
                camera.transform.position;
            Vector3 worldRight = host.transform.TransformDirection(layer.Right);
            Vector3 worldUp = host.transform.TransformDirection(layer.Up);
            Matrix4x4 map = Matrix4x4.zero;
            // Row 0 maps a camera-relative world point p to u = dot(right, p − centre)/(2·Extent)
            // + 0.5. Row 1 does the same for v, so the patch spans 0..1, and a point one
            // half-width along right gives u = 1.
            map.SetRow(0, new Vector4(worldRight.x, worldRight.y, worldRight.z,
                -Vector3.Dot(worldRight, localCentre)) / (2f * layer.Extent));
            map.m03 += 0.5f;
            map.SetRow(1, new Vector4(worldUp.x, worldUp.y, worldUp.z,
                -Vector3.Dot(worldUp, localCentre)) / (2f * layer.Extent));
            map.m13 += 0.5f;
            // m33 of 1 keeps the mapping affine for MultiplyPoint3x4.
            map.m33 = 1f;
            mappings[i] = map;
        }
        material.SetMatrixArray("_MGColumnMatrices", mappings);
        material.SetFloatArray("_MGColumnRadii", radii);
        if (columnArray != null)
        {
            material.SetTexture("_MGColumns", columnArray);
        }
    }

    /// <summary>
    /// Traces eight rays on a ring around moonDirection at 45° steps. The ring's angular radius is
    /// moonRadius plus a quarter of sunRadius. It returns the min and max of exp(−optical) and
    /// those values raised to displayPower, and any exception becomes an unavailable message.
    /// </summary>
    public string DiagnosticCoronalTransmission(Camera camera, Vector3 moonDirection,
        float moonRadius, float sunRadius, float displayPower = 2.15f)
    {
        try
        {
            if (!Ready || camera == null || host == null)
            {
                return "coronalCloudProbe=not-ready";
            }
            Vector3 right = Vector3.Cross(moonDirection,
                Mathf.Abs(moonDirection.y) > .9f ? Vector3.forward : Vector3.up).normalized;
            Vector3 up = Vector3.Cross(moonDirection, right).normalized;
            float apparent = moonRadius + sunRadius * CloudRefreshInterval;
            // Body centre relative to the camera.
            Vector3 origin = host.position - (Vector3d)camera.transform.position;
            double minimum = 1.0;
            double maximum = 0.0;
            for (int ring = 0; ring < 8; ring++)
            {
                float angle = ring * Mathf.PI / 4f;
                Vector3 ray = (moonDirection * Mathf.Cos(apparent) + (right *
                    Mathf.Cos(angle) + up * Mathf.Sin(angle)) *
                    Mathf.Sin(apparent)).normalized;
                double optical = 0.0;
                for (int i = 0; i < layers.Count; i++)
                {
                    double radius = radii[i];
                    if (radius <= 0)
                    {
                        continue;
                    }
                    // Ray/sphere hit in units of the radius, taking the near root if positive and
                    // otherwise the far one. For example, a camera at the centre gives b = 0 and a
                    // root of 1, so the hit is at distance radius.
                    Vector3 local = -origin / (float)radius;
                    double b = Vector3.Dot(local, ray);
                    double discriminant = b * b - Vector3.Dot(local, local) + 1.0;
                    if (discriminant < 0)
                    {
                        continue;
                    }
                    double sqrt = Math.Sqrt(Math.Max(0.0, discriminant));
                    double entry = (-b - sqrt) * radius;
                    if (entry <= 0) entry = (-b + sqrt) * radius;
                    if (entry <= 0) continue;
                    Vector3 planet = ray * (float)entry;
                    // Cached mappings are camera-relative, matching the camera-relative hit point.
                    Vector3 camLocal = mappings[i].MultiplyPoint3x4(planet);
                    if (camLocal.x < 0f || camLocal.x > 1f || camLocal.y < 0f ||
                        camLocal.y > 1f)
                    {
                        continue;
                    }
                    // The half-texel shift matches texel centres, e.g. u = 0.5 gives fx = 31.5,
                    // averaging texels 31 and 32; indices clamp at the edges.
                    float fx = camLocal.x * Resolution - .5f;
                    float fy = camLocal.y * Resolution - .5f;
                    int sx = (int)Math.Floor(fx);
                    int sy = (int)Math.Floor(fy);
                    float wx = fx - sx;
                    float wy = fy - sy;
                    Color[] plane = layers[i].Front;
                    int x0 = Mathf.Clamp(sx, 0, Resolution - 1);
                    int x1 = Mathf.Clamp(sx + 1, 0, Resolution - 1);
                    int y0 = Mathf.Clamp(sy, 0, Resolution - 1);
                    int y1 = Mathf.Clamp(sy + 1, 0, Resolution - 1);
                    float red = Mathf.Lerp(
                        Mathf.Lerp(plane[x0 + y0 * Resolution].r, plane[x1 + y0 * Resolution].r, wx),
                        Mathf.Lerp(plane[x0 + y1 * Resolution].r, plane[x1 + y1 * Resolution].r, wx), wy);
                    // Dividing by the cosine between the radial direction and the ray turns a
                    // vertical column into a slant path. The 0.08 floor limits this to 12.5 times,
                    // and each layer adds at most 40.
                    double obliquity = Math.Max(0.08,
                        Mathf.Abs(Vector3.Dot((planet - origin).normalized, ray)));
                    optical += Math.Min(40.0, Math.Max(0f, red) / obliquity);
                }
                double transfer = Math.Exp(-optical);
                minimum = Math.Min(minimum, transfer);
                maximum = Math.Max(maximum, transfer);
            }
            return string.Format(CultureInfo.InvariantCulture,
                "coronalCloudPhysical={0:0.000000}..{1:0.000000}; coronalCloudDisplay={2:0.000000}..{3:0.000000}; samples=8; cpuApprox=True",
                minimum, maximum, Math.Pow(minimum, displayPower), Math.Pow(maximum, displayPower));
        }
        catch (Exception exception)
        {
            return "coronalCloudProbe=unavailable:" + exception.GetBaseException().Message;
        }
    }

    /// <summary>
    /// No altitude filter: every layer counts.
    /// </summary>
    public float Transmission(Vector3 cameraWorld, Vector3 direction, float maxDistance)
    {
        return Transmission(cameraWorld, direction, maxDistance, double.NegativeInfinity);
    }

    /// <summary>
    /// Expects a unit direction, since the intersection assumes one. Layers whose mid-shell
    /// altitude is below minimumAltitude, or whose hit lies beyond maxDistance, are skipped, and 1
    /// is returned when not Ready. Its mapping is rebuilt from the layer frame, so it does not
    /// depend on Bind.
    /// </summary>
    public float Transmission(Vector3 cameraWorld, Vector3 direction,
        float maxDistance, double minimumAltitude)
    {
        if (!Ready || host == null || layers.Count == 0)
        {
            return 1f;
        }
        Vector3 origin = host.position - (Vector3d)cameraWorld;
        double optical = 0.0;
        foreach (Layer layer in layers)
        {
            float radius = Midpoint(layer);
            if (radius <= 0 || radius - host.Radius < minimumAltitude)
            {
                continue;
            }
            Vector3 local = -origin / radius;
            double b = Vector3.Dot(local, direction);
            double discriminant = b * b - Vector3.Dot(local, local) + 1.0;
            if (discriminant < 0)
            {
                continue;
            }
            double sqrt = Math.Sqrt(discriminant);
            double distance = (-b - sqrt) * radius;
            if (distance <= 0)
            {
                distance = (-b + sqrt) * radius;
            }
            if (distance <= 0 || distance > maxDistance)
            {
                continue;
            }
            Vector3 planet = direction * (float)distance;
            Vector3 cam = host.transform.TransformPoint(layer.Centre) - cameraWorld;
            Vector3 right = host.transform.TransformDirection(layer.Right);
            Vector3 up = host.transform.TransformDirection(layer.Up);
            float x = Vector3.Dot(right, planet - cam) / (2f * layer.Extent) + 0.5f;
            float y = Vector3.Dot(up, planet - cam) / (2f * layer.Extent) + 0.5f;
            if (x < 0f || x > 1f || y < 0f || y > 1f)
            {
                continue;
            }
            float fx = x * Resolution - .5f;
            float fy = y * Resolution - .5f;
            int sx = (int)Math.Floor(fx);
            int sy = (int)Math.Floor(fy);
            float wx = fx - sx;
            float wy = fy - sy;
            Color[] plane = layer.Front;
            int x0 = Mathf.Clamp(sx, 0, Resolution - 1);
            int x1 = Mathf.Clamp(sx + 1, 0, Resolution - 1);
            int y0 = Mathf.Clamp(sy, 0, Resolution - 1);
            int y1 = Mathf.Clamp(sy + 1, 0, Resolution - 1);
            float red = Mathf.Lerp(
                Mathf.Lerp(plane[x0 + y0 * Resolution].r, plane[x1 + y0 * Resolution].r, wx),
                Mathf.Lerp(plane[x0 + y1 * Resolution].r, plane[x1 + y1 * Resolution].r, wx), wy);
            double obliquity = Math.Max(0.08,
                Mathf.Abs(Vector3.Dot((planet - origin).normalized, direction)));
            optical += Math.Min(40.0, Math.Max(0f, red) / obliquity);
        }
        return (float)Math.Exp(-optical);
    }

    /// <summary>
    /// Only the texture array created here is destroyed; layer entries are just dropped. The
    /// round-robin start also resets.
    /// </summary>
    private void DisposeLayers()
    {
        layers.Clear();
        if (columnArray != null)
        {
            UnityEngine.Object.Destroy(columnArray);
        }
        columnArray = null;
        allSlicesDirty = false;
        dirtySlices.Clear();
        nextLayer = 0;
    }

    public void Dispose()
    {
        // A null host makes the next Update treat any body as new.
        DisposeLayers();
        host = null;
    }
}
