/*
 * Puts a shader-based sky made from six DXT1 faces onto the galaxy cube's renderers, and each
 * frame builds quad meshes for catalogue stars set on a sphere around the galaxy camera, drawing
 * them with Graphics.DrawMesh. Tick is the per-frame entry. It loads the files once into static
 * state and finds the home planet's celestial frame. It can spend one frame per cube renderer
 * sampling the game's skybox, then solve a rotation that replaces that frame. It then puts the sky
 * material on and calls DrawStars. Dispose gives the cube its materials back and destroys
 * per-instance meshes and materials, while the static textures, catalogue and shader stay loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

    /// <summary>
    /// Puts a sky baked from six textures on the game's galaxy cube, turned to
    /// match the player's skybox, and draws the bright catalogue stars on a
    /// sphere in front of it.
    ///
    /// - Seen through air the stars twinkle, are dimmed and reddened by the
    ///   air mass along their line of sight, and a faint glow sits over the
    ///   horizon.
    /// - In vacuum they stay steady.
    /// </summary>
    public sealed class StarTwinkle : IDisposable
    {
        /// <summary>
        /// Settings read on every Tick. Strength scales twinkling, Glow scales all star light,
        /// Extinction scales the slant air depth that reddens stars, and Airglow scales the horizon
        /// dome. SkyBrightness and SkyColour feed the sky material. Status holds the line of text
        /// reporting the current state.
        /// </summary>
        public bool Enabled = true;
        public bool MatchSkybox = true;
        public bool ReplaceSky;
        public float Strength = 1f;
        public float Glow = 1f;
        public float Extinction = 0.6f;
        public float Airglow = 1f;
        public float SkyBrightness = 0.8f;
        public float SkyColour = 0.6f;
        public string Status = "";

        /// <summary>
        /// One property block is cleared and refilled for each Draw call, so the four draws in a
        /// frame never share a tint.
        /// </summary>
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Stars are split by brightness into dim and bright batches, which are drawn with
        /// different tint strengths, plus a batch of larger glow quads for the brightest stars.
        /// </summary>
        readonly Batch dim = new Batch();
        readonly Batch bright = new Batch();
        readonly Batch glow = new Batch();

        // The airglow dome over the horizon.
        readonly Batch dome = new Batch();

        /// <summary>
        /// Each cube renderer's material from before the sky material replaced it. ScanFace reads
        /// these to sample the game's own texture, and ShowKspSky puts them back.
        /// </summary>
        readonly Dictionary<Renderer, Material> originals = new Dictionary<Renderer, Material>();

        /// <summary>
        /// The face order matches the _PX to _NZ texture slots set in WearSky and the file names
        /// read in Load.
        /// </summary>
        static readonly string[] FaceNames = {"px", "nx", "py", "ny", "pz", "nz"};

        // Face frames (u, v, out) of the six cube faces.
        static readonly Vector3[,] FaceFrames = {
            { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) },
            { new Vector3(-1, 0, 0), new Vector3(0, -1, 0), new Vector3(0, 0, 1) },
            { new Vector3(0, 1, 0), new Vector3(-1, 0, 0), new Vector3(0, 0, 1) },
            { new Vector3(0, -1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1) },
            { new Vector3(0, 0, 1), new Vector3(0, 1, 0), new Vector3(-1, 0, 0) },
            { new Vector3(0, 0, -1), new Vector3(0, 1, 0), new Vector3(1, 0, 0) }
        };

        /// <summary>
        /// The last load or shader problem. Tick copies it into Status when the sky cannot be
        /// shown.
        /// </summary>
        static string loadError = "";

        // Elevations in degrees of the dome's rings.
        static readonly float[] DomeElevations = {-6f, 0f, 1f, 2.5f, 5f, 9f, 15f, 25f, 40f, 60f, 90f};

        /// <summary>
        /// A summary of the skybox match, written once by SolveStep and appended to Status.
        /// </summary>
        static string orientation = "";

        /// <summary>
        /// Every data file (star catalogue, sky faces, Milky Way reference) is read from this
        /// folder under the game root.
        /// </summary>
        static string Folder
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/MunGlow/Sky"); }
        }

        /// <summary>
        /// Builds a ring-and-band dome centred on eye around the up axis. There are 11 rings of 49
        /// vertices each; the last vertex repeats the first at azimuth 2π so the seam closes. right
        /// is taken from whichever world axis is not near up, so the cross product never collapses.
        /// </summary>
        static void Dome(Batch b, Vector3 eye, Vector3 up, float radius)
        {
            var right = Vector3.Cross(up,
                Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var f = Vector3.Cross(right, up);
            const float limit = 0.2f;
            // sweep works out to 1 / limit = 5.
            var sweep = 1f / Mathf.Sqrt(1 - (1 - limit * limit));
            for (int ring = 0; ring < DomeElevations.Length; ring++)
            {
                var e = DomeElevations[ring] * Mathf.Deg2Rad;
                var cosE = Mathf.Cos(Mathf.Max(0f, e));
                var a = DomeElevations[ring] < 0f ? 0.6f : 1f;
                // The ring's alpha is an air-mass-like term over sweep and 5. At elevation 0, cosE
                // = 1 gives 1/0.2 = 5, so 5/5/5 = 0.2. At 90°, cosE ≈ 0 gives 1/25 = 0.04. The
                // ring below the horizon uses cosE = 1 and the 0.6 factor, giving 0.12, so the
                // glow is densest at the horizon and fades upward.
                var clamp = Mathf.Clamp01(1f / Mathf.Sqrt(1 - (1 - limit*limit) * cosE*cosE) / sweep / 5f);
                var c = (Color32)new Color(0.84f, 0.93f, 0.78f, clamp * a);
                for (int step = 0; step <= 48; step++)
                {
                    var azimuth = step * 2 * Mathf.PI / 48f;
                    var p = (Mathf.Cos(e) * (Mathf.Cos(azimuth) * f + Mathf.Sin(azimuth) * right)
                             + Mathf.Sin(e) * up).normalized;
                    b.V.Add(eye + p * radius);
                    b.C.Add(c);
                    b.U.Add(new Vector2(0.5f, 0.5f));
                }
            }
            // The 10 bands between adjacent rings each get 48 pairs of triangles. r2 is the same
            // step one ring up, because each ring holds 49 vertices.
            for (int i = 0; i < DomeElevations.Length - 1; i++)
                for (int step = 0; step < 48; step++)
                {
                    var r1 = i * 49 + step;
                    var r2 = r1 + 48 + 1;
                    b.I.Add(r1); b.I.Add(r2); b.I.Add(r1 + 1);
                    b.I.Add(r1 + 1); b.I.Add(r2); b.I.Add(r2 + 1);
                }
        }

        /// <summary>
        /// A catalogue entry. Celestial, Magnitude and Colour come from the file. Seed is a
        /// per-star offset into the Perlin noise. Intensity and Seen are derived once in Load.
        /// </summary>
        struct Star
        {
            public Vector3 Celestial;
            public float Magnitude;
            public Color Colour;
            public float Seed;
            public float Intensity;
            public Color Seen;
        }

        /// <summary>
        /// Vertex, colour, UV and index lists that are filled on the CPU and then copied into a
        /// Mesh by Commit.
        /// </summary>
        sealed class Batch
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Color32> C = new List<Color32>();
            public readonly List<Vector2> U = new List<Vector2>();
            public readonly List<int> I = new List<int>();
            public void Clear() { V.Clear(); C.Clear(); U.Clear(); I.Clear(); }
            /// <summary>
            /// Adds a camera-facing square of half-width size around p. right and up are the galaxy
            /// camera's axes, so the quad spans 2·size along each. The colour and alpha are clamped
            /// to 0..1 before the Color32 conversion, so values above one saturate rather than
            /// wrap.
            /// </summary>
            public void Quad(Vector3 p, Vector3 right, Vector3 up, float size, Color colour, float alpha)
            {
                var b = V.Count;
                V.Add(p + (-right - up) * size);
                V.Add(p + (right - up) * size);
                V.Add(p + (right + up) * size);
                V.Add(p + (-right + up) * size);
                Color32 c = new Color(
                    Mathf.Clamp01(colour.r), Mathf.Clamp01(colour.g),
                    Mathf.Clamp01(colour.b), Mathf.Clamp01(alpha));
                C.Add(c);
                C.Add(c);
                C.Add(c);
                C.Add(c);
                U.Add(new Vector2(0, 0)); U.Add(new Vector2(1, 0));
                U.Add(new Vector2(1, 1)); U.Add(new Vector2(0, 1));
                I.Add(b); I.Add(b + 1); I.Add(b + 2);
                I.Add(b); I.Add(b + 2); I.Add(b + 3);
            }
            /// <summary>
            /// Creates the mesh on first use, hidden and unsaved. The mesh is always cleared, so an
            /// empty batch leaves an empty mesh, which Draw skips. The bounds are set by hand to a
            /// box of half-width 2·radius around the camera, which encloses the whole star sphere
            /// and keeps it from being culled.
            /// </summary>
            public void Commit(ref Mesh mesh, Vector3 centre, float radius)
            {
                if (mesh == null) { mesh = new Mesh(); mesh.hideFlags = HideFlags.HideAndDontSave; mesh.MarkDynamic(); }
                mesh.Clear();
                if (V.Count == 0) return;
                mesh.SetVertices(V);
                mesh.SetColors(C);
                mesh.SetUVs(0, U);
                mesh.SetTriangles(I, 0, false);
                mesh.bounds = new Bounds(centre, Vector3.one * radius * 4);
            }
        }

        /// <summary>
        /// The catalogue, the sky faces and the load flags are static and shared by every instance.
        /// Only the first Load call in the process reads files.
        /// </summary>
        static Star[] stars;

        // The sky's six faces, each with its mip chain.
        static Texture2D[] faces;

        static bool loadTried;

        /// <summary>
        /// Whether the one-time diagnostic log in DrawStars has been written.
        /// </summary>
        bool logged;
        Material core;
        Material halo;
        Mesh dimMesh;
        Mesh brightMesh;
        Mesh haloMesh;
        Mesh domeMesh;
        /// <summary>
        /// The zenith, camera position and radius the dome mesh was last built with. DrawStars
        /// rebuilds the dome only when these drift.
        /// </summary>
        Vector3 domeUp;
        Vector3 domeEye;
        float domeRadius;

        Material skyMaterial;
        /// <summary>
        /// The sky shader is looked up once per process. If its check fails in WearSky, it is set
        /// back to null and never fetched again.
        /// </summary>
        static Shader skyShader;
        static bool skyShaderTried;

        /// <summary>
        /// Because loadTried is set before any work, a missing or broken file is not retried. faces
        /// or stars stay null and Tick shows loadError instead.
        /// </summary>
        static void Load()
        {
            if (loadTried) return;
            loadTried = true;
            try
            {
                var starFile = Path.Combine(Folder, "munglow_stars.bin");
                if (File.Exists(starFile))
                {
                    var bytes = File.ReadAllBytes(starFile);
                    // The header holds a four-byte tag and a star count at offset 8. Records of 28
                    // bytes follow from offset 12: direction xyz, magnitude, then colour rgb, each
                    // as a float.
                    if (bytes.Length < 12 || bytes[0] != 'M' || bytes[1] != 'G'
                        || bytes[2] != 'S' || bytes[3] != 'T')
                        throw new InvalidDataException("star file header");
                    var n = BitConverter.ToInt32(bytes, 8);
                    stars = new Star[n];
                    for (int i = 0; i < n; i++)
                    {
                        var j = 12 + i * 28;
                        stars[i] = new Star
                        {
                            Celestial = new Vector3(BitConverter.ToSingle(bytes, j),
                                BitConverter.ToSingle(bytes, j + 4),
                                BitConverter.ToSingle(bytes, j + 8)),
                            Magnitude = BitConverter.ToSingle(bytes, j + 12),
                            Colour = new Color(BitConverter.ToSingle(bytes, j + 16),
                                BitConverter.ToSingle(bytes, j + 20),
                                BitConverter.ToSingle(bytes, j + 24)),
                            Seed = 11.3f + i * 2.917f
                        };
                    }
                }
                else loadError = "star catalogue missing";

                if (stars != null)
                {
                    for (int i = 0; i < stars.Length; i++)
                    {
                        var star = stars[i];
                        // Intensity is relative to magnitude 6, so magnitude 6 gives 1 and
                        // magnitude 1 gives 100.
                        star.Intensity = Mathf.Pow(10, -0.4f * (star.Magnitude - 6));
                        // keep is how much of the catalogue colour survives. It is 1 at magnitude
                        // −1 or brighter and 0.15 at magnitude 3.5 or fainter; magnitude 2 gives
                        // 0.15 + 0.85·0.333 ≈ 0.43. Faint stars therefore lean toward their grey
                        // luminance.
                        var keep = 0.15f + 0.85f * Mathf.Clamp01((3.5f - star.Magnitude) / 4.5f);
                        var l = star.Colour.r * 0.2126f + star.Colour.g * 0.7152f + star.Colour.b * 0.0722f;
                        var seen = Color.Lerp(new Color(l, l, l), star.Colour, keep);
                        var hi = Mathf.Max(seen.r, Mathf.Max(seen.g, seen.b));
                        // The colour is scaled so its largest channel is 1, which leaves
                        // brightness to Intensity alone. A black colour is left as it is.
                        if (hi > 0) seen = new Color(seen.r / hi, seen.g / hi, seen.b / hi);
                        star.Seen = seen;
                        stars[i] = star;
                    }
                }

                var f = new Texture2D[6];
                for (int i = 0; i < 6; i++)
                {
                    var file = Path.Combine(Folder, "munglow_sky_" + FaceNames[i] + ".bin");
                    byte[] bytes;
                    // A gzipped face is used in preference to a raw one. If any face is missing,
                    // the whole set is dropped (f = null), and textures already made stay
                    // unassigned.
                    if (File.Exists(file + ".gz")) bytes = Gunzip(file + ".gz");
                    else if (File.Exists(file)) bytes = File.ReadAllBytes(file);
                    else
                    {
                        loadError = "sky textures missing";
                        f = null;
                        break;
                    }
                    // The face size is inferred from the byte count alone, and mipmaps are on, so
                    // the data must be a full DXT1 mip chain for a square of side 1024 to 8192.
                    var size = FaceSizeFor(bytes.Length);
                    if (size == 0) throw new InvalidDataException(file + ": unexpected size " + bytes.Length);
                    var t = new Texture2D(size, size, TextureFormat.DXT1, true, false);
                    t.name = "MunGlow sky " + FaceNames[i];
                    t.wrapMode = TextureWrapMode.Clamp;
                    t.filterMode = FilterMode.Trilinear;
                    t.anisoLevel = 4;
                    t.hideFlags = HideFlags.HideAndDontSave;
                    t.LoadRawTextureData(bytes);
                    // The second argument makes the texture non-readable, which frees its CPU copy
                    // after upload.
                    t.Apply(false, true);
                    f[i] = t;
                }
                faces = f;
                Debug.Log("[MunGlow.Sky] Loaded " + (stars == null ? 0 : stars.Length).ToString()
                          + " bright stars, sky textures " + (faces != null ? "ok" : "missing"));
            }
            catch (Exception ex)
            {
                loadError = ex.Message;
                Debug.LogWarning("[MunGlow.Sky] Load failed: " + ex);
            }
        }

        /// <summary>
        /// Decompresses the whole file into memory through a 1 MiB buffer.
        /// </summary>
        static byte[] Gunzip(string path)
        {
            using (var source = File.OpenRead(path))
            using (var gz = new System.IO.Compression.GZipStream(source, System.IO.Compression.CompressionMode.Decompress))
            using (var dest = new MemoryStream())
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = gz.Read(buf, 0, buf.Length)) > 0) dest.Write(buf, 0, n);
                return dest.ToArray();
            }
        }

        /// <summary>
        /// Looks for the side, among 8192, 4096, 2048 and 1024, whose full DXT1 mip chain has
        /// exactly this many bytes. Each 4×4 block takes 8 bytes, and levels below 4 texels still
        /// take one block. For 1024 the levels have 256², 128², …, 1² blocks plus two more
        /// one-block levels, which is 87,383 blocks or 699,064 bytes. Any other length returns 0.
        /// </summary>
        static int FaceSizeFor(long bytes)
        {
            for (int s = 8192; s >= 1024; s /= 2)
            {
                long total = 0;
                for (int m = s; ; m /= 2)
                {
                    long side = Math.Max(1, m / 4);
                    total += side * side * 8;
                    if (m == 1) break;
                }
                if (total == bytes) return s;
            }
            return 0;
        }

        // The celestial frame of the home planet: its rotation axis as n, and
        // the planetarium's x direction projected onto its equator as x.
        static bool Frame(out Vector3 x, out Vector3 y, out Vector3 n)
        {
            // These defaults are left in the out values when the home body or the planetarium is
            // unavailable and false is returned.
            x = Vector3.right;
            y = Vector3.forward;
            n = Vector3.up;
            var body = FlightGlobals.GetHomeBody();
            if (body == null || Planetarium.fetch == null) return false;
            var rotation = (Quaternion)Planetarium.Rotation;
            n = body.transform.up.normalized;
            x = Vector3.ProjectOnPlane(rotation * Vector3.right, n);
            // If the planetarium's x axis lies nearly along the rotation axis, its projection is
            // too short to normalise, so the z axis is projected instead.
            if (x.sqrMagnitude < 1e-6f)
                x = Vector3.ProjectOnPlane(rotation * Vector3.forward, n);
            x.Normalize();
            // y = x × n completes the frame. The columns x, y and n of the _ToCelestial rows, and
            // of every star's world direction, come from this frame.
            y = Vector3.Cross(x, n).normalized;
            return true;
        }

        static Vector3 ToWorld(Vector3 c, Vector3 x, Vector3 y, Vector3 n)
        {
            return x * c.x + y * c.y + n * c.z;
        }

        // Puts this sky's material on the cube: the mesh and transform are
        // untouched, and the originals go back in ShowKspSky.
        bool WearSky(GalaxyCubeControl cube, Camera galaxy, Vector3 x, Vector3 y, Vector3 n)
        {
            // The shader lookup is attempted once. Later calls go straight to the null check.
            if (!skyShaderTried)
            {
                skyShaderTried = true;
                skyShader = MeteorShower.BundleShader("Assets/Shaders/Meteors/MunGlowSky.shader");
            }

            if (skyShader == null)
            {
                loadError = "rebuild the shader bundle in Unity (MunGlow / Build Meteor Shader)";
                return false;
            }

            if (skyMaterial == null)
            {
                skyMaterial = new Material(skyShader);
                skyMaterial.name = "MunGlow sky";
                skyMaterial.hideFlags = HideFlags.HideAndDontSave;
                // Queue 1000 is the background range, so the sky draws before geometry.
                skyMaterial.renderQueue = 1000;
                // Without the _Brightness property this is not the expected shader. The material
                // and shader are discarded, so later calls fail at the null check above without
                // trying again.
                if (!skyMaterial.HasProperty("_Brightness"))
                {
                    Object.Destroy(skyMaterial);
                    skyMaterial = null;
                    skyShader = null;
                    loadError = "rebuild the shader bundle in Unity "
                              + "(MunGlow / Build Meteor Shader)";
                    return false;
                }
                var names = new[] {"_PX", "_NX", "_PY", "_NY", "_PZ", "_NZ"};
                for (int i = 0; i < 6; i++)
                    skyMaterial.SetTexture(names[i], faces[i]);
                skyMaterial.SetFloat("_FaceSize", faces[0].width);
            }

            // Renderers already wearing the sky material are skipped, so originals never records
            // the sky material as an original. Without that check, ShowKspSky would have nothing
            // real to restore.
            foreach (var r in CubeRenderers(cube))
            {
                if (r == null || r.sharedMaterial == skyMaterial) continue;
                originals[r] = r.sharedMaterial;
                r.sharedMaterial = skyMaterial;
            }

            // The shader parameters are refreshed every fourth frame, plus the first time, to
            // limit per-frame material updates.
            if (Time.frameCount % 4 == 0 || !skyParamsSet)
            {
                var to = Matrix4x4.identity;
                // The rows x, y and n make this matrix turn a world direction into celestial
                // coordinates by dot products, as Celestial does.
                to.SetRow(0, new Vector4(x.x, x.y, x.z, 0));
                to.SetRow(1, new Vector4(y.x, y.y, y.z, 0));
                to.SetRow(2, new Vector4(n.x, n.y, n.z, 0));
                skyMaterial.SetMatrix("_ToCelestial", to);
                skyMaterial.SetFloat("_Saturation", SkyColour);
                // The angle one screen pixel spans vertically, in radians.
                skyMaterial.SetFloat("_PixelAngle",
                    Mathf.Deg2Rad * galaxy.fieldOfView / Mathf.Max(1, galaxy.pixelHeight));
                // This call is made only to raise the static reference to the current galaxy
                // colour before the brightness below is computed. Its return value is ignored.
                SkyLight(cube);
                // reference 0.8 gives 1.25 × SkyBrightness. A reference of 0.5 or less hits the
                // cap of 2, and so does a reference of 0, through the 0.02 floor.
                skyMaterial.SetFloat("_Brightness",
                    SkyBrightness * Mathf.Min(2f, 1f / Mathf.Max(0.02f, reference)));
                skyParamsSet = true;
            }
            return true;
        }

        void ShowKspSky()
        {
            // Only renderers still wearing the sky material are switched back, so a material set
            // by something else in the meantime is kept.
            foreach (var pair in originals)
                if (pair.Key != null && pair.Key.sharedMaterial == skyMaterial)
                    pair.Key.sharedMaterial = pair.Value;
            originals.Clear();
        }

        /// <summary>
        /// Private fields of the game's cube, read by reflection. If a field is not found, the
        /// FieldInfo is null and the code falls back to a default.
        /// </summary>
        static readonly FieldInfo FadeField = typeof(GalaxyCubeControl).GetField(
            "totalFade", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo RenderersField = typeof(GalaxyCubeControl).GetField(
            "cubeRenderers", BindingFlags.NonPublic | BindingFlags.Instance);

        static Renderer[] CubeRenderers(GalaxyCubeControl cube)
        {
            Renderer[] rs = RenderersField != null
                ? RenderersField.GetValue(cube) as Renderer[] : null;
            // The fallback searches children, inactive ones included.
            return rs ?? cube.GetComponentsInChildren<Renderer>(true);
        }

        // The brightest galaxy colour seen so far; the sky's light is
        // measured against it.
        static float reference;

        /// <summary>
        /// Returns how bright the galaxy currently is compared with the brightest galaxy colour
        /// seen so far, from 0 to 1. totalFade blends from maxGalaxyColor at 0 to minGalaxyColor at
        /// 1; without the field the fade stays at 0. Tick treats the result as star visibility.
        /// Because reference only rises, a fade of 0 with the current max equal to reference gives
        /// 1.
        /// </summary>
        static float SkyLight(GalaxyCubeControl cube)
        {
            var fade = 0.0f;
            if (FadeField != null)
            {
                var o = FadeField.GetValue(cube);
                if (o is float) fade = (float)o;
            }
            var max = cube.maxGalaxyColor.grayscale;
            if (max > reference) reference = max;
            var total = Color.Lerp(cube.maxGalaxyColor, cube.minGalaxyColor, fade);
            return Mathf.Clamp01(total.grayscale / Mathf.Max(1e-4f, reference));
        }

        /// <summary>
        /// Forces WearSky to set its shader parameters on the first call, whatever the frame count.
        /// </summary>
        bool skyParamsSet;

        /// <summary>
        /// skyMap is the solved 3×3 rotation; its columns are x, y and n in the cube's local frame.
        /// solveDone is static, so the solve runs once per process. solveFace counts the renderers
        /// scanned so far.
        /// </summary>
        static double[,] skyMap;
        static bool solveDone;
        int solveFace;

        /// <summary>
        /// Each call scans one cube renderer and returns, so a cube with six renderers takes six
        /// frames of sampling. The seventh call runs the solve. If a scan throws, that face is
        /// logged and skipped, and the others still count.
        /// </summary>
        void SolveStep(GalaxyCubeControl cube, Vector3 kx, Vector3 ky, Vector3 kn)
        {
            var renderers = CubeRenderers(cube);
            Status = "reading the orientation of your skybox...";
            if (solveFace < renderers.Length)
            {
                try { ScanFace(cube, renderers[solveFace]); }
                catch (Exception ex)
                { Debug.LogWarning("[MunGlow.Sky] Skybox scan: " + ex.Message); }
                solveFace++;
                return;
            }
            // solveDone is set before the reference is checked, so a missing reference file ends
            // solving for good, and the home-planet frame stays in use.
            solveDone = true;
            float[] reference; int w, h;
            if (!LoadReference(out reference, out w, out h))
            {
                orientation = "Milky Way reference missing; pole over the home planet";
                return;
            }
            // A turn of the sky keeps handedness; a mirror image of it does not.
            // The turn carrying ours back to KSP's is the unmirrored one.
            var invRot = Quaternion.Inverse(cube.transform.rotation);
            // The home frame is taken into the cube's local frame, which is the frame the scanned
            // samples use.
            var ix = invRot * kx; var iy = invRot * ky; var inn = invRot * kn;
            // The determinant of the matrix with columns ix, iy and inn. Its sign gives the
            // handedness of the home frame as seen in cube space.
            var kD = ix.x * (iy.y * inn.z - iy.z * inn.y)
                   - iy.x * (ix.y * inn.z - ix.z * inn.y)
                   + inn.x * (ix.y * iy.z - ix.z * iy.y);
            var best = SkyAlign.Align(found, foundValue, reference, w, h, 3000, 0);
            // If the best match's determinant has the other sign from the home frame's, Align is
            // called again with that sign as its last argument. The result kept is then the
            // unmirrored one.
            var unmirrored = Math.Sign(best.Determinant) == Math.Sign(kD)
                ? best : SkyAlign.Align(found, foundValue, reference, w, h, 3000, Math.Sign(kD));
            if (unmirrored.Found)
            {
                skyMap = unmirrored.M;
                orientation = unmirrored == best
                    ? "turned like your skybox (Milky Way match " + unmirrored.Correlation.ToString("0.00") + ")"
                    : "your skybox is mirrored; closest unmirrored turn (match "
                      + unmirrored.Correlation.ToString("0.00") + ")";
            }
            else orientation = "no real Milky Way found in your skybox (match "
                               + best.Correlation.ToString("0.00") + "); pole over the home planet";
            Debug.Log("[MunGlow.Sky] Skybox orientation: " + orientation
                      + "; samples " + found.Count.ToString() + ", best "
                      + best.Correlation.ToString("0.000") + " det " + best.Determinant.ToString("0.0")
                      + ", unmirrored " + unmirrored.Correlation.ToString("0.000")
                      + ", home det " + kD.ToString("0.0"));
            // The samples are released once the solve has used them.
            found.Clear();
            foundValue.Clear();
        }

        /// <summary>
        /// Reads a float map of w × h values after a 12-byte header holding a tag and the two
        /// sizes. It returns false when the tag, the sizes or the length don't fit, and the caller
        /// treats that as no reference.
        /// </summary>
        static bool LoadReference(out float[] map, out int w, out int h)
        {
            map = null; w = h = 0;
            var path = Path.Combine(Folder, "munglow_mw_ref.bin");
            if (!File.Exists(path)) return false;
            var b = File.ReadAllBytes(path);
            if (b.Length < 12 || b[0] != 'M' || b[1] != 'G' || b[2] != 'M' || b[3] != 'W')
                return false;
            w = BitConverter.ToInt32(b, 4); h = BitConverter.ToInt32(b, 8);
            if (w <= 0 || h <= 0 || b.Length < 12 + w * h * 4) return false;
            map = new float[w * h];
            for (int i = 0; i < map.Length; i++)
                map[i] = BitConverter.ToSingle(b, 12 + i * 4);
            return true;
        }

        /// <summary>
        /// Direction and log-luminance samples, added to by ScanFace across frames until SolveStep
        /// consumes them.
        /// </summary>
        readonly List<double[]> found = new List<double[]>();
        readonly List<double> foundValue = new List<double>();

        void ScanFace(GalaxyCubeControl cube, Renderer r)
        {
            Material src;
            // If the sky material is already on this renderer, the recorded original is sampled,
            // so the game's texture is read and not the replacement.
            if (!originals.TryGetValue(r, out src)) src = r.sharedMaterial;
            Texture tex = src != null && src.HasProperty("_MainTex") ? src.mainTexture : null;
            var mf = r.GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            if (tex == null || mesh == null) return;
            // The face is shrunk to 64×64 through a temporary render target and read back to the
            // CPU. This gives up to 4096 samples per face.
            var tmp = RenderTexture.GetTemporary(64, 64, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            var read = new Texture2D(64, 64, TextureFormat.RGBA32, false, true);
            try
            {
                Graphics.Blit(tex, tmp);
                RenderTexture.active = tmp;
                read.ReadPixels(new Rect(0, 0, 64, 64), 0, 0, false);
                var px = read.GetPixels32();
                // The cube face's mesh maps the whole texture onto a flat
                // quad, whose corners are read straight off the UVs.
                var vs = mesh.vertices; var uvs = mesh.uv;
                Vector3 c00 = Vector3.zero, c10 = Vector3.zero, c01 = Vector3.zero, c11 = Vector3.zero;
                // 9 is above any squared distance within the unit UV square (at most 2), so the
                // first vertex always replaces it.
                float d00 = 9, d10 = 9, d01 = 9, d11 = 9;
                for (int i = 0; i < vs.Length && i < uvs.Length; i++)
                {
                    float d;
                    if ((d = (uvs[i] - new Vector2(0, 0)).sqrMagnitude) < d00) { d00 = d; c00 = vs[i]; }
                    if ((d = (uvs[i] - new Vector2(1, 0)).sqrMagnitude) < d10) { d10 = d; c10 = vs[i]; }
                    if ((d = (uvs[i] - new Vector2(0, 1)).sqrMagnitude) < d01) { d01 = d; c01 = vs[i]; }
                    if ((d = (uvs[i] - new Vector2(1, 1)).sqrMagnitude) < d11) { d11 = d; c11 = vs[i]; }
                }
                var eye = cube.transform.position;
                var invRot = Quaternion.Inverse(cube.transform.rotation);
                var scale = src.mainTextureScale; var off = src.mainTextureOffset;
                for (int yy = 0; yy < 64; yy++)
                    for (int xx = 0; xx < 64; xx++)
                    {
                        // Texel centres in texture space. The material's scale and offset are then
                        // undone to get mesh UVs. Texels that fall outside 0..1 do not lie on this
                        // mesh and are skipped.
                        var tx = (xx + 0.5f) / 64f;
                        var ty = (yy + 0.5f) / 64f;
                        var u = (tx - off.x) / (Mathf.Abs(scale.x) > 1e-6f ? scale.x : 1);
                        var v = (ty - off.y) / (Mathf.Abs(scale.y) > 1e-6f ? scale.y : 1);
                        if (u < 0 || u > 1 || v < 0 || v > 1) continue;
                        // Bilinear blend of the four corners. This holds only for a flat quad
                        // mapped over its full UV range.
                        var local = Vector3.Lerp(Vector3.Lerp(c00, c10, u), Vector3.Lerp(c01, c11, u), v);
                        // The world point is turned into a direction from the cube's centre and
                        // then into the cube's local frame. The samples therefore don't depend on
                        // the cube's current rotation.
                        var dir = (invRot * (r.transform.TransformPoint(local) - eye)).normalized;
                        var pc = px[xx + yy * 64];
                        // Linear luminance of the pixel, kept as a logarithm.
                        var lum = Mathf.Pow(pc.r / 255f, 2.2f) * 0.2126f
                                + Mathf.Pow(pc.g / 255f, 2.2f) * 0.7152f
                                + Mathf.Pow(pc.b / 255f, 2.2f) * 0.0722f;
                        found.Add(new[] {(double)dir.x, dir.y, dir.z});
                        // The 0.002 offset keeps the log finite for black pixels, with a floor of
                        // about −6.2.
                        foundValue.Add(Math.Log(lum + 0.002));
                    }
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tmp);
                Object.Destroy(read);
            }
        }

        static float Lum(Color32 c)
        {
            return (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
        }

        // The solved skybox rotation carried through the cube's own turn
        // into world space.
        static void MatchedFrame(GalaxyCubeControl cube,
            out Vector3 x, out Vector3 y, out Vector3 n)
        {
            var q = cube.transform.rotation;
            x = (q * new Vector3((float)skyMap[0, 0], (float)skyMap[1, 0], (float)skyMap[2, 0])).normalized;
            y = (q * new Vector3((float)skyMap[0, 1], (float)skyMap[1, 1], (float)skyMap[2, 1])).normalized;
            n = (q * new Vector3((float)skyMap[0, 2], (float)skyMap[1, 2], (float)skyMap[2, 2])).normalized;
        }

        /// <summary>
        /// Projects a world vector onto the frame axes. For an orthonormal frame this reverses the
        /// x·cx + y·cy + n·cz sum used in DrawStars.
        /// </summary>
        static Vector3 Celestial(Vector3 world, Vector3 x, Vector3 y, Vector3 n)
        {
            return new Vector3(
                Vector3.Dot(world, x),
                Vector3.Dot(world, y),
                Vector3.Dot(world, n));
        }

        // The star meshes of the last vacuum frame, reused while nothing that
        // shapes them changes.
        bool vacuumMeshCacheValid;
        /// <summary>
        /// The inputs the cached vacuum meshes were built from. cacheShown keeps the star count for
        /// Status when the meshes are reused.
        /// </summary>
        Vector3 cacheEye, cacheForward, cacheRight, cacheUp;
        Vector3 cacheX, cacheY, cacheN;
        float cachePixel, cacheRadius, cacheVisibility, cacheGlow, cacheCosLimit;
        int cacheLayer, cacheShown;

        /// <summary>
        /// Must be called every frame: Graphics.DrawMesh only draws for the frame it is called in.
        /// Every early return leaves the stars out of that frame.
        /// </summary>
        public void Tick(Camera main)
        {
            var cube = GalaxyCubeControl.Instance;
            if (main == null || cube == null) { Status = ""; return; }

            // Off means the game's own sky: the cube's materials go back.
            if (!ReplaceSky)
            {
                ShowKspSky();
                Status = "MunGlow sky off: your skybox is shown";
                return;
            }
            Load();
            if (faces == null || stars == null)
            {
                ShowKspSky();
                Status = loadError;
                return;
            }

            Vector3 x, y, n;
            // Without a home body or planetarium, nothing is done, and the cube keeps whatever
            // material it has.
            if (!Frame(out x, out y, out n)) return;

            if (MatchSkybox && !solveDone)
            {
                SolveStep(cube, x, y, n);
                return; // one cube face is read per frame
            }

            // Once a rotation is solved, it replaces the home-planet frame for both the sky and
            // the stars.
            if (MatchSkybox && skyMap != null)
                MatchedFrame(cube, out x, out y, out n);

            var galaxy = GalaxyCamera();
            if (galaxy == null) return;

            var renderers = CubeRenderers(cube);
            // Stars use the cube's layer, so the galaxy camera, which renders the cube, also
            // renders them.
            var layer = renderers.Length > 0 && renderers[0] != null
                ? renderers[0].gameObject.layer : galaxy.gameObject.layer;

            // Halfway to the galaxy camera's far plane, kept inside its clip range.
            var radius = Mathf.Clamp(galaxy.farClipPlane * 0.5f,
                galaxy.nearClipPlane * 20f, galaxy.farClipPlane * 0.9f);

            // The sky is worn even when the bright stars are off.
            if (!WearSky(cube, galaxy, x, y, n))
            {
                ShowKspSky();
                Status = loadError;
                return;
            }
            if (!Enabled)
            {
                if (Time.frameCount % 30 == 0)
                    Status = "bright stars off" + (orientation.Length > 0 && MatchSkybox
                        ? "; " + orientation : "");
                return;
            }

            if (!EnsureMaterials()) return;

            var visibility = SkyLight(cube);
            // A threshold of 0.002 lets a galaxy that is nearly faded out skip all star work.
            if (visibility <= 0.002f) { Status = "stars hidden by daylight or glare"; return; }

            DrawStars(main, galaxy, cube, x, y, n, visibility, layer, radius * 0.4f);
        }

        void DrawStars(Camera main, Camera galaxy, GalaxyCubeControl cube,
            Vector3 x, Vector3 y, Vector3 n, float visibility, int layer, float radius)
        {
            var body = FlightGlobals.currentMainBody;
            var eye = main.transform.position;
            // Up at the camera is taken from the body's centre. Without a body, world up is used.
            var zenith = body != null ? (eye - (Vector3)body.position).normalized : Vector3.up;

            // optical is static pressure relative to the home planet's sea level, so 1 at home sea
            // level and 0 above the air, in map view or on an airless body. depth caps it at 3.
            double optical = 0;
            if (body != null && body.atmosphere && !MapView.MapIsEnabled)
            {
                var altitude = FlightGlobals.getAltitudeAtPos(
                    (Vector3d)eye, body);
                var home = FlightGlobals.GetHomeBody() ?? body;
                // The pressure against the home planet's sea level stands for
                // the air depth overhead.
                optical = (altitude < body.atmosphereDepth
                    ? FlightGlobals.getStaticPressure(altitude, body)
                    : 0) / Math.Max(1e-6, home.atmospherePressureSeaLevel);
            }
            var depth = (float)Math.Min(3, optical);
            var twinkle = (float)MeteorMath.TwinkleStrength(optical) * Strength;
            var seeing = 1f;
            if (body != null)
            {
                var t = Planetarium.GetUniversalTime();
                var day = Math.Max(60, body.solarDayLength);
                // The seed changes once per local solar day and is offset by the body's index. The
                // second argument is the hour within that day.
                seeing = (float)MeteorMath.Seeing(
                    (long)Math.Floor(t / day) + body.flightGlobalsIndex * 100003L,
                    (t % day) / 3600.0);
            }

            var p = galaxy.transform.position;
            var forward = galaxy.transform.forward;
            var gx = galaxy.transform.right;
            var gy = galaxy.transform.up;
            var pixel = Mathf.Deg2Rad * galaxy.fieldOfView / Mathf.Max(1, galaxy.pixelHeight);
            var tan = Mathf.Tan(Mathf.Deg2Rad * galaxy.fieldOfView * 0.5f);
            // The cosine of the angle from the view axis to a frame corner, from the corner
            // direction (tan·aspect, tan, 1), less 0.05 as a margin. A 60° field of view at 16:9
            // gives 1/√(1 + 0.333 × 4.16) ≈ 0.647, so the limit is about 0.597.
            var cosLimit = 1f / Mathf.Sqrt(
                1f + tan * tan * (1f + galaxy.aspect * galaxy.aspect)) - 0.05f; // outside every corner

            var time = Time.unscaledTime;

            // In vacuum nothing twinkles, so the last meshes are reused while
            // the view is unchanged.
            var done = depth <= 1e-5f
                && vacuumMeshCacheValid
                && (p - cacheEye).sqrMagnitude < 1e-4f
                && Vector3.Dot(forward, cacheForward) > 0.999999f
                && Vector3.Dot(gx, cacheRight) > 0.999999f
                && Vector3.Dot(gy, cacheUp) > 0.999999f
                && Vector3.Dot(x, cacheX) > 0.999999f
                && Vector3.Dot(y, cacheY) > 0.999999f
                && Vector3.Dot(n, cacheN) > 0.999999f
                && Mathf.Abs(pixel - cachePixel) < 1e-7f
                && Mathf.Abs(radius - cacheRadius) < 1e-2f
                && Mathf.Abs(visibility - cacheVisibility) < 1e-5f
                && Mathf.Abs(Glow - cacheGlow) < 1e-5f
                && Mathf.Abs(cosLimit - cacheCosLimit) < 1e-6f
                && layer == cacheLayer;
            int shown = done ? cacheShown : 0;

            if (!done)
            {
            dim.Clear();
            bright.Clear();
            glow.Clear();

            // The camera's direction in celestial space
            var camDir = Celestial(forward, x, y, n);

            // In air the faintest stars sink into the sky's glow.
            var floor = depth > 0 ? 0.22f * Mathf.Min(1, Mathf.Sqrt(depth)) : 0;

            for (int i = 0; i < stars.Length; i++)
            {
                var s = stars[i];
                // Stars outside the cone around the camera's direction are dropped before any
                // other work.
                if (Vector3.Dot(s.Celestial, camDir) < cosLimit) continue;
                var w = x * s.Celestial.x + y * s.Celestial.y + n * s.Celestial.z;
                var z = Vector3.Dot(w, zenith); // sine of the elevation
                // In air, stars more than a little below the horizon are dropped. In vacuum they
                // all stay.
                if (depth > 0 && z < -0.03f) continue; // below the horizon
                var intensity = s.Intensity;
                var seen = s.Seen;
                if (depth > 0)
                {
                    // Air mass: about sec z, bounded at the horizon
                    var elevation = Mathf.Max(0f, z);
                    // Air mass is roughly 1/sin(elevation), but the exponential term keeps it
                    // finite near zero. Elevation 1 gives about 1, 0.5 gives about 2, and 0 gives
                    // 1/0.025 = 40, which is also the cap.
                    var airMass = Mathf.Min(40f, 1f / (elevation + 0.025f * Mathf.Exp(-11 * elevation)));
                    var twinkled = Mathf.Min(0.85f, twinkle * seeing * 0.16f * Mathf.Pow(airMass, 0.85f));
                    var phase = Mathf.PerlinNoise(s.Seed, time * 7.3f) * 0.65f
                        + Mathf.PerlinNoise(s.Seed + 31.7f, time * 13.1f) * 0.35f;
                    // Two Perlin tracks at different rates make a phase around 0.5. The factor
                    // swings intensity by up to ±1.6·twinkled and is clamped at zero. With
                    // twinkled 0.85 and phase 0, the star blinks out.
                    intensity *= Mathf.Max(0, 1 + twinkled * (phase - 0.5f) * 3.2f);
                    var slantDepth = depth * Extinction * airMass;
                    // Low in the sky red and blue flicker apart.
                    var winkRed = Mathf.Exp(-0.11f * slantDepth);
                    var winkGreen = Mathf.Exp(-0.17f * slantDepth);
                    var winkBlue = Mathf.Exp(-0.31f * slantDepth);
                    // This extra colour flicker starts at air mass 2.5, reaches full strength at
                    // 10.5, and scales with twinkled.
                    var lineWink = Mathf.Clamp01((airMass - 2.5f) / 8f) * twinkled;
                    if (lineWink > 0)
                    {
                        winkRed *= 1 + lineWink * (Mathf.PerlinNoise(s.Seed + 71.3f, time * 9.7f) - 0.5f) * 2.4f;
                        winkBlue *= 1 + lineWink * (Mathf.PerlinNoise(s.Seed + 113.9f, time * 10.9f) - 0.5f) * 2.4f;
                    }
                    seen = new Color(seen.r * winkRed, seen.g * winkGreen, seen.b * winkBlue);
                    // The brightest channel left after extinction carries the dimming into
                    // intensity. seen keeps the tint, not the normalisation.
                    intensity *= Mathf.Max(seen.r, Mathf.Max(seen.g, seen.b));
                }
                // Intensity 1 gives 0.55 and intensity 100 gives 0.55 × 100^0.45 ≈ 4.37. Stars too
                // faint after the floor, visibility and Glow are skipped.
                var remaining = 0.55f * Mathf.Pow(intensity, 0.45f);
                remaining = Mathf.Max(0, remaining - floor);
                if (remaining * visibility * Glow < 0.01f) continue;
                // magnitude here is log10 of intensity, clamped at 0, and larger for brighter
                // stars. It scales the quad and the glow.
                var magnitude = Mathf.Max(0, Mathf.Log10(Mathf.Max(1e-3f, intensity)));
                var centre = p + w * radius;
                // pixel × radius is the world size of one screen pixel at the star sphere. A
                // magnitude of 0 gives a half-size of about 1.32 pixels.
                var size = (0.5f + 0.22f * magnitude) / 0.378f * pixel * radius;
                (remaining > 1.2f ? bright : dim).Quad(centre, gx, gy, size, seen,
                    remaining / (remaining > 1.2f ? 14f : 1.5f));
                // A glow quad is added only above magnitude 0.6, that is intensity above about 4.
                // Its alpha reaches 1 at magnitude 3.6.
                if (magnitude > 0.6f)
                    glow.Quad(centre, gx, gy, 1f * (1 + magnitude) / 0.378f * pixel * radius,
                        seen, Mathf.Min(1, (magnitude - 0.6f) / 3f));
                shown++;
            }
            }
            var light = visibility * Glow;

            // A faint airglow dome over the horizon while inside the air,
            // rebuilt only when the camera or the up direction moves.
            var airglow = 0f;
            if (depth > 0 && body != null)
            {
                var alt = FlightGlobals.getAltitudeAtPos((Vector3d)eye, body);
                // above is 1 from the ground up to 0.6375 of the atmosphere's depth. It then falls
                // to 0 at 0.85 of the depth.
                var above = Mathf.Clamp01((float)(1d - alt / (body.atmosphereDepth * 0.85)) * 4);
                airglow = Airglow * visibility * above;
                // The dome is rebuilt only when the zenith turns by more than about 0.57°, the
                // camera moves more than radius/1000, or the radius changes by more than 1%.
                if (airglow > 1e-3f && (domeMesh == null
                    || Vector3.Dot(zenith, domeUp) < 0.99995f
                    || (p - domeEye).sqrMagnitude > radius * radius * 1e-6f
                    || Mathf.Abs(radius - domeRadius) > radius * 0.01f))
                {
                    dome.Clear();
                    Dome(dome, p, zenith, radius);
                    dome.Commit(ref domeMesh, p, radius);
                    domeUp = zenith;
                    domeEye = p;
                    domeRadius = radius;
                }
            }

            if (!done)
            {
                dim.Commit(ref dimMesh, p, radius);
                bright.Commit(ref brightMesh, p, radius);
                this.glow.Commit(ref haloMesh, p, radius);
                // The cache is recorded only for frames with no air. Any frame in air invalidates
                // it, so the next vacuum frame rebuilds.
                if (depth <= 1e-5f)
                {
                    vacuumMeshCacheValid = true;
                    cacheEye = p;
                    cacheForward = forward;
                    cacheRight = gx;
                    cacheUp = gy;
                    cacheX = x;
                    cacheY = y;
                    cacheN = n;
                    cachePixel = pixel;
                    cacheRadius = radius;
                    cacheVisibility = visibility;
                    cacheGlow = Glow;
                    cacheCosLimit = cosLimit;
                    cacheLayer = layer;
                    cacheShown = shown;
                }
                else vacuumMeshCacheValid = false;
            }

            if (!logged)
            {
                logged = true;
                Debug.Log("[MunGlow.Sky] Bright stars: " + shown.ToString() + " in view, layer " + layer.ToString()
                          + " (" + LayerMask.LayerToName(layer) + "), camera mask "
                          + galaxy.cullingMask.ToString() + ", radius " + radius.ToString()
                          + ", camera far " + galaxy.farClipPlane.ToString()
                          + ", visibility " + visibility.ToString("0.00"));
            }

            // Vertices are already in world space, so every draw uses the identity matrix. The
            // strengths 1.5 and 14 restore the alpha scaling chosen in the star loop.
            Draw(dimMesh, core, 1.5f * light, layer, galaxy);
            Draw(brightMesh, core, 14f * light, layer, galaxy);
            Draw(haloMesh, halo, 0.3f * light, layer, galaxy);
            if (airglow > 1e-3f)
                Draw(domeMesh, halo, 0.024f * airglow, layer, galaxy);

            // Status is rewritten at most twice a second.
            if (Time.unscaledTime >= nextStatus)
            {
                nextStatus = Time.unscaledTime + 0.5f;
                Status = shown.ToString() + " bright stars in view; "
                         + (depth > 0 ? "twinkling, seeing " + seeing.ToString("0.00") : "steady (no air)")
                         + (orientation.Length > 0 && MatchSkybox ? "; " + orientation : "");
            }
        }

        float nextStatus;

        /// <summary>
        /// Empty or missing meshes are skipped. The tint's rgb is 0.5·strength, and
        /// Graphics.DrawMesh limits the draw to this camera with no shadows or light probes.
        /// </summary>
        void Draw(Mesh mesh, Material material, float strength, int layer, Camera camera)
        {
            if (mesh == null || mesh.vertexCount == 0) return;
            block.Clear();
            block.SetColor("_TintColor", new Color(0.5f * strength, 0.5f * strength, 0.5f * strength, 0.5f));
            Graphics.DrawMesh(mesh, Matrix4x4.identity, material, layer, camera, 0, block,
                false, false, false);
        }

        bool EnsureMaterials()
        {
            // Both materials are made together, so a non-null core means halo exists too.
            if (core != null) return true;
            var shader = MeteorShower.BundleShader("Assets/Shaders/Meteors/MunGlowMeteor.shader");
            if (shader == null) { Status = "needs the meteor shader bundle"; return false; }
            core = new Material(shader);
            core.name = "MunGlow star core";
            core.hideFlags = HideFlags.HideAndDontSave;
            // Both materials come from the same shader in mode 2. Only _Hot differs: 0.75 for star
            // cores, 0 for glow and the dome.
            core.SetFloat("_Mode", 2);
            core.SetFloat("_Hot", 0.75f);
            halo = new Material(shader);
            halo.name = "MunGlow star glow";
            halo.hideFlags = HideFlags.HideAndDontSave;
            halo.SetFloat("_Mode", 2);
            halo.SetFloat("_Hot", 0);
            return true;
        }

        static Camera GalaxyCamera()
        {
            // The camera on the game's galaxy camera controller is preferred. Failing that, a
            // camera is found by name, and null makes Tick skip the frame.
            if (GalaxyCameraControl.Instance != null)
            {
                var c = GalaxyCameraControl.Instance.GetComponent<Camera>();
                if (c != null) return c;
            }
            foreach (var c in Camera.allCameras)
                if (c.name == "GalaxyCamera") return c;
            return null;
        }

        /// <summary>
        /// Puts the game's materials back and destroys this instance's meshes and materials. The
        /// static sky textures, catalogue, shader and solved rotation stay loaded, so a new
        /// instance reuses them.
        /// </summary>
        public void Dispose()
        {
            vacuumMeshCacheValid = false;
            ShowKspSky();
            foreach (Object o in new Object[] { core, halo, dimMesh, brightMesh, haloMesh, domeMesh, skyMaterial })
                if (o != null) Object.Destroy(o);
            core = halo = null;
            dimMesh = brightMesh = haloMesh = domeMesh = null;
            skyMaterial = null;
        }
    }
