// Stand-in for Unity's rendering objects (UnityEngine Shader, Material, Mesh, Renderer, Light, AssetBundle, Graphics, SystemInfo), written for MunGlow's host; not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// Keeps shader values, materials, meshes, lights and asset bundles as plain in-memory data
	/// that the host can print, and renders nothing. Materials fall back to the defaults their
	/// shader declares, and global shader values live in one shared sheet keyed by name.
	/// Graphics.DrawMesh only adds to a queue the host reads, while Unity draws the mesh.
	/// </summary>
	public enum LightType { Directional = 1, Point = 2 }
	public enum LightShadows { None = 0, Soft = 2 }
	public enum LightRenderMode { Auto = 0, ForcePixel = 1 }
	public enum MeshTopology { Triangles = 0 }

	/// <summary>Named shader values (floats, colours, vectors, matrices, textures, arrays) as a material, a property block
	/// or the global shader state keeps them.</summary>
	internal sealed class PropertySheet
	{
		internal readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
		internal void Set(string name, object value) { values[name] = value is Array a ? a.Clone() : value; }
		internal object Get(string name) { object v; return values.TryGetValue(name, out v) ? v : null; }
		internal void CopyFrom(PropertySheet other)
		{
			values.Clear();
			if (other != null) foreach (KeyValuePair<string, object> kv in other.values) Set(kv.Key, kv.Value);
		}
		internal static float Float(object v) { return v is float f ? f : 0f; }
		internal static Vector4 Vector(object v) { return v is Vector4 x ? x : v is Color c ? (Vector4)c : Vector4.zero; }
		internal static Color Colour(object v) { return v is Color c ? c : v is Vector4 x ? (Color)x : new Color(0f, 0f, 0f, 0f); }
		internal static Matrix4x4 Matrix(object v) { return v is Matrix4x4 m ? m : Matrix4x4.identity; }

		internal string Describe()
		{
			return string.Join(" ", values.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + Format(values[k])));
		}
		internal static string Format(object v)
		{
			switch (v) {
				case null: return "null";
				case float f: return N(f);
				case Color c: return "RGBA(" + N(c.r) + ", " + N(c.g) + ", " + N(c.b) + ", " + N(c.a) + ")";
				case Vector4 x: return "(" + N(x.x) + ", " + N(x.y) + ", " + N(x.z) + ", " + N(x.w) + ")";
				case Matrix4x4 m: return "[" + string.Join(", ", Enumerable.Range(0, 4).Select(r => Format(m.GetRow(r)))) + "]";
				case float[] a: return "float[" + a.Length + "]{" + string.Join(", ", a.Select(N)) + "}";
				case Matrix4x4[] a: return "Matrix4x4[" + a.Length + "]";
				case Texture t: return t == null ? "null" : "'" + (t.name.Length > 0 ? t.name : t.GetType().Name) + "'";
				default: return v.ToString();
			}
		}
		internal static string N(float f) { return f.ToString("G5", CultureInfo.InvariantCulture); }
	}

	/// <summary>A shader is its name and its declared properties, each with an optional default.</summary>
	public sealed class Shader : Object
	{
		private static readonly Dictionary<string, Shader> registry = new Dictionary<string, Shader>(StringComparer.Ordinal);
		private static readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
		private static readonly List<string> idNames = new List<string>();
		private const int FirstId = 1000;
		private static readonly PropertySheet globals = new PropertySheet();
		internal readonly Dictionary<string, object> declared = new Dictionary<string, object>(StringComparer.Ordinal);
		/// <summary>
		/// This is always true here, while Unity reports whether the shader can run on the current
		/// graphics hardware.
		/// </summary>
		public bool isSupported { get { return true; } }

		static Shader()
		{
			// The stock particle shaders the meteors fall back to.
			Register("KSP/Particles/Additive", "_TintColor=(0.5,0.5,0.5,0.5)", "_MainTex=white", "_InvFade=1");
			Register("Legacy Shaders/Particles/Additive", "_TintColor=(0.5,0.5,0.5,0.5)", "_MainTex=white", "_InvFade=1");
		}
		internal Shader(string name, IEnumerable<string> declaredProperties) { this.name = name; Declare(declaredProperties); }

		/// <summary>Declares properties given as "name" or "name=default"; a default is a number, "(x, y, z, w)", or white/black for a texture.</summary>
		internal void Declare(IEnumerable<string> specs)
		{
			foreach (string spec in specs) {
				int eq = spec.IndexOf('=');
				string key = (eq < 0 ? spec : spec.Substring(0, eq)).Trim();
				if (key.Length > 0) declared[key] = eq < 0 ? null : ParseDefault(spec.Substring(eq + 1).Trim());
			}
		}
		private static object ParseDefault(string text)
		{
			float f;
			if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
			if (text.StartsWith("(")) {
				string[] parts = text.Trim('(', ')').Split(',');
				Vector4 v = Vector4.zero;
				for (int i = 0; i < 4 && i < parts.Length; i++) v[i] = float.Parse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
				return v;
			}
			string lower = text.ToLowerInvariant();
			return lower == "white" ? Texture2D.whiteTexture : lower == "black" ? (object)Texture2D.blackTexture : null;
		}

		/// <summary>For the host and the other stand-ins: makes a shader Find can see (or adds declarations to the one of that name).</summary>
		public static Shader Register(string name, params string[] declaredProperties)
		{
			Shader s = Find(name);
			if (s != null) { s.Declare(declaredProperties); return s; }
			return registry[name] = new Shader(name, declaredProperties);
		}
		internal static void Publish(Shader s) { registry[s.name] = s; }
		public static Shader Find(string name)
		{
			Shader s;
			return name != null && registry.TryGetValue(name, out s) && s != null ? s : null;
		}
		protected internal override void OnObjectDestroyed() { Shader s; if (registry.TryGetValue(name, out s) && ReferenceEquals(s, this)) registry.Remove(name); }

		public static int PropertyToID(string name)
		{
			int id;
			if (!ids.TryGetValue(name, out id)) { id = FirstId + idNames.Count; ids[name] = id; idNames.Add(name); }
			return id;
		}
		internal static string IdToName(int id) { return id >= FirstId && id < FirstId + idNames.Count ? idNames[id - FirstId] : "<id " + id + ">"; }

		public static void SetGlobalFloat(int id, float value) { globals.Set(IdToName(id), value); }
		public static void SetGlobalVector(int id, Vector4 value) { globals.Set(IdToName(id), value); }
		public static void SetGlobalMatrix(int id, Matrix4x4 value) { globals.Set(IdToName(id), value); }
		public static void SetGlobalTexture(string name, Texture value) { globals.Set(name, value); }
		public static void SetGlobalTexture(int id, Texture value) { globals.Set(IdToName(id), value); }
		public static float GetGlobalFloat(string name) { return PropertySheet.Float(globals.Get(name)); }
		public static float GetGlobalFloat(int id) { return GetGlobalFloat(IdToName(id)); }
		public static Vector4 GetGlobalVector(string name) { return PropertySheet.Vector(globals.Get(name)); }
		public static Vector4 GetGlobalVector(int id) { return GetGlobalVector(IdToName(id)); }
		public static Matrix4x4 GetGlobalMatrix(string name) { return PropertySheet.Matrix(globals.Get(name)); }
		public static Matrix4x4 GetGlobalMatrix(int id) { return GetGlobalMatrix(IdToName(id)); }
		public static Texture GetGlobalTexture(string name) { return globals.Get(name) as Texture; }
		public static Texture GetGlobalTexture(int id) { return GetGlobalTexture(IdToName(id)); }
	}

	/// <summary>A material keeps every value and keyword set on it; an unset value is the shader's declared default.</summary>
	public class Material : Object
	{
		internal readonly PropertySheet sheet = new PropertySheet();
		private readonly HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);
		private int queue = -1;
		public Shader shader { get; set; }

		public Material(Shader shader) { this.shader = shader; }
		public Material(Material source) { shader = source.shader; name = source.name; queue = source.queue; CopyPropertiesFromMaterial(source); }

		/// <summary>
		/// With no queue set, this returns 2000 whatever the shader is, while Unity returns the
		/// shader's own render queue.
		/// </summary>
		public int renderQueue { get { return queue >= 0 ? queue : 2000; } set { queue = value; } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } }
		public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } }

		private object Value(string name)
		{
			object v;
			return sheet.values.TryGetValue(name, out v) ? v : shader != null && shader.declared.TryGetValue(name, out v) ? v : null;
		}
		/// <summary>
		/// This is also true for any name set on this material, while Unity's HasProperty answers
		/// only from the shader's declared properties.
		/// </summary>
		public bool HasProperty(string name) { return sheet.values.ContainsKey(name) || (shader != null && shader.declared.ContainsKey(name)); }

		public void SetFloat(string name, float value) { sheet.Set(name, value); }
		public void SetInt(string name, int value) { sheet.Set(name, (float)value); }
		public void SetColor(string name, Color value) { sheet.Set(name, value); }
		public void SetVector(string name, Vector4 value) { sheet.Set(name, value); }
		public void SetVector(int id, Vector4 value) { SetVector(Shader.IdToName(id), value); }
		public void SetMatrix(string name, Matrix4x4 value) { sheet.Set(name, value); }
		public void SetTexture(string name, Texture value) { sheet.Set(name, value); }
		public void SetFloatArray(string name, float[] values) { sheet.Set(name, values); }
		public void SetMatrixArray(string name, Matrix4x4[] values) { sheet.Set(name, values); }

		public float GetFloat(string name) { return PropertySheet.Float(Value(name)); }
		public int GetInt(string name) { return (int)GetFloat(name); }
		public Color GetColor(string name) { return PropertySheet.Colour(Value(name)); }
		public Vector4 GetVector(string name) { return PropertySheet.Vector(Value(name)); }
		public Vector4 GetVector(int id) { return GetVector(Shader.IdToName(id)); }
		public Texture GetTexture(string name) { return Value(name) as Texture; }

		private Vector4 ST(string name) { object v = sheet.Get(name + "_ST"); return v is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f); }
		public Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }
		public Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }

		public void EnableKeyword(string keyword) { keywords.Add(keyword); }
		public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
		public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
		public void CopyPropertiesFromMaterial(Material mat)
		{
			sheet.CopyFrom(mat.sheet);
			keywords.Clear(); keywords.UnionWith(mat.keywords);
		}

		/// <summary>"material=name shader=name queue=n _Prop=value ... keywords=A,B": the values set on it, sorted by name.</summary>
		public string Describe()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("material='").Append(name).Append("' shader=").Append(shader == null ? "none" : shader.name).Append(" queue=").Append(renderQueue);
			if (sheet.values.Count > 0) sb.Append(' ').Append(sheet.Describe());
			if (keywords.Count > 0) sb.Append(" keywords=").Append(string.Join(",", keywords.OrderBy(k => k, StringComparer.Ordinal)));
			return sb.ToString();
		}
	}

	public sealed class MaterialPropertyBlock
	{
		internal readonly PropertySheet sheet = new PropertySheet();
		public void Clear() { sheet.values.Clear(); }
		public void SetFloat(string name, float value) { sheet.Set(name, value); }
		public void SetColor(string name, Color value) { sheet.Set(name, value); }
		internal MaterialPropertyBlock Copy() { MaterialPropertyBlock b = new MaterialPropertyBlock(); b.sheet.CopyFrom(sheet); return b; }
		public override string ToString() { return sheet.Describe(); }
	}

	public sealed class Mesh : Object
	{
		private Vector3[] v = new Vector3[0], n = new Vector3[0];
		private Vector2[] uv0 = new Vector2[0];
		private Color[] col = new Color[0];
		private readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
		public Bounds bounds { get; set; }
		public int vertexCount { get { return v.Length; } }
		public int subMeshCount { get { return subMeshes.Count; } }

		private bool Fits(int count, string what)
		{
			if (count == v.Length) return true;
			Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
			return false;
		}
		public Vector3[] vertices
		{
			get { return (Vector3[])v.Clone(); }
			set
			{
				int highest = subMeshes.SelectMany(s => s).DefaultIfEmpty(-1).Max();
				if (highest >= value.Length) { Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array."); return; }
				v = (Vector3[])value.Clone();
			}
		}
		public Vector3[] normals { get { return (Vector3[])n.Clone(); } set { if (Fits(value.Length, "normals")) n = (Vector3[])value.Clone(); } }
		public Vector2[] uv { get { return (Vector2[])uv0.Clone(); } set { if (Fits(value.Length, "uv")) uv0 = (Vector2[])value.Clone(); } }
		public Color[] colors { get { return (Color[])col.Clone(); } set { if (Fits(value.Length, "colors")) col = (Color[])value.Clone(); } }
		public int[] triangles { get { return subMeshes.SelectMany(s => s).ToArray(); } set { SetTriangles(value, 0); } }

		public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
		public void SetColors(List<Color32> inColors) { colors = inColors.Select(c => (Color)c).ToArray(); }
		public void SetColors(List<Color> inColors) { colors = inColors.ToArray(); }
		/// <summary>
		/// Channels other than 0 are silently ignored here, while Unity stores UVs for the other
		/// channels too.
		/// </summary>
		public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
		public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds); }
		public void SetTriangles(int[] triangles, int submesh) { SetIndices(triangles, MeshTopology.Triangles, submesh, true); }
		public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
		{
			if (indices.Any(i => i < 0 || i >= v.Length)) {
				Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + v.Length);
				return;
			}
			if (submesh >= subMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
			subMeshes[submesh] = (int[])indices.Clone();
			if (calculateBounds) RecalculateBounds();
		}

		public void RecalculateBounds()
		{
			if (v.Length == 0) { bounds = new Bounds(); return; }
			Bounds b = new Bounds(v[0], Vector3.zero);
			foreach (Vector3 p in v) b.Encapsulate(p);
			bounds = b;
		}
		/// <summary>For the host's frame print: the vertex count and the mean vertex colour.</summary>
		internal string DescribeVertices()
		{
			Color sum = new Color(0f, 0f, 0f, 0f);
			foreach (Color c in col) sum += c;
			return v.Length + " vertices" + (col.Length == 0 ? "" : ", mean colour " + PropertySheet.Format(sum / col.Length));
		}
		public void MarkDynamic() { }
		public void Clear()
		{
			v = new Vector3[0]; n = new Vector3[0]; uv0 = new Vector2[0]; col = new Color[0];
			subMeshes.Clear(); subMeshes.Add(new int[0]);
			bounds = new Bounds();
		}
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
	}

	public class Renderer : Component
	{
		private Material[] mats = new Material[0];
		public bool enabled { get; set; } = true;

		public Material sharedMaterial
		{
			get { return mats.Length > 0 ? mats[0] : null; }
			set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
		}
		public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = value == null ? new Material[0] : (Material[])value.Clone(); } }

		/// <summary>World-space box around the mesh bounds (the MeshFilter's), as the transform carries them.</summary>
		public Bounds bounds
		{
			get
			{
				MeshFilter filter = GetComponent<MeshFilter>();
				if (filter == null || filter.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
				Bounds local = filter.sharedMesh.bounds;
				Matrix4x4 m = transform.localToWorldMatrix;
				Bounds world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
				for (int c = 0; c < 8; c++) {
					Vector3 e = local.extents;
					world.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((c & 1) == 0 ? -e.x : e.x, (c & 2) == 0 ? -e.y : e.y, (c & 4) == 0 ? -e.z : e.z)));
				}
				return world;
			}
		}
	}

	public class MeshRenderer : Renderer { }

	public sealed class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public LightShadows shadows { get; set; }
		public float shadowStrength { get; set; } = 1f;
		public float shadowBias { get; set; } = 0.05f;
		public float shadowNormalBias { get; set; } = 0.4f;
		public LightRenderMode renderMode { get; set; }
		public int cullingMask { get; set; } = -1;
	}

	/// <summary>
	/// A placeholder asset bundle: a text file with one asset per line,
	/// <c>assetPath | shaderName | prop1, prop2=default, ...</c>
	/// (blank lines and lines starting with # are skipped). Each line is a Shader asset carrying that name and the
	/// declared properties; a default is a number (<c>_MGEclipseRevision=44</c>), a vector <c>(x, y, z, w)</c>, or
	/// white/black for a texture. Assets are found by their path or their file name without folder and extension,
	/// ignoring case. Example:
	/// <c>assets/munglow/munreflectedsurface.shader | MunGlow/ReflectedSurface | _LightTex, _FilterColor=(1,1,1,1), _Brightness=1</c>
	/// </summary>
	public sealed class AssetBundle : Object
	{
		private static readonly Dictionary<string, AssetBundle> open = new Dictionary<string, AssetBundle>(StringComparer.Ordinal);
		private readonly List<KeyValuePair<string, Object>> assets = new List<KeyValuePair<string, Object>>();
		private string file;

		/// <summary>Null (with an error logged, never an exception) when the file is missing, unreadable, malformed or already loaded.</summary>
		public static AssetBundle LoadFromFile(string path)
		{
			AssetBundle bundle = new AssetBundle();
			try {
				bundle.file = Path.GetFullPath(path);
				if (open.ContainsKey(bundle.file)) {
					Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
					return null;
				}
				foreach (string raw in File.ReadAllLines(bundle.file)) {
					string line = raw.Trim();
					if (line.Length == 0 || line.StartsWith("#")) continue;
					string[] parts = line.Split('|');
					if (parts.Length < 2 || parts[0].Trim().Length == 0 || parts[1].Trim().Length == 0) throw new InvalidDataException("bad asset line '" + line + "'");
					bundle.assets.Add(new KeyValuePair<string, Object>(parts[0].Trim(), new Shader(parts[1].Trim(), parts.Length > 2 ? Specs(parts[2]) : new string[0])));
				}
			} catch (Exception e) {
				Debug.LogError("Unable to open archive file: " + path + " (" + e.Message + ")");
				return null;
			}
			bundle.name = Path.GetFileName(path);
			open[bundle.file] = bundle;
			return bundle;
		}

		/// <summary>Splits the property list at the commas outside parentheses.</summary>
		private static List<string> Specs(string list)
		{
			List<string> specs = new List<string>();
			int depth = 0, start = 0;
			for (int i = 0; i <= list.Length; i++) {
				if (i == list.Length || (list[i] == ',' && depth == 0)) { specs.Add(list.Substring(start, i - start)); start = i + 1; }
				else if (list[i] == '(') depth++;
				else if (list[i] == ')') depth--;
			}
			return specs;
		}
		private static bool Named(string assetPath, string name)
		{
			return string.Equals(assetPath, name, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(Path.GetFileNameWithoutExtension(assetPath), name, StringComparison.OrdinalIgnoreCase);
		}
		public T LoadAsset<T>(string name) where T : Object { return LoadAsset(name, typeof(T)) as T; }
		public Object LoadAsset(string name, Type type)
		{
			foreach (KeyValuePair<string, Object> a in assets)
				if (type.IsInstanceOfType(a.Value) && Named(a.Key, name) && a.Value != null) return Loaded(a.Value);
			return null;
		}
		private static Object Loaded(Object asset) { if (asset is Shader s) Shader.Publish(s); return asset; }

		/// <summary>Closes the bundle; with true its assets are destroyed too (their objects then compare equal to null).</summary>
		public void Unload(bool unloadAllLoadedObjects)
		{
			open.Remove(file);
			if (unloadAllLoadedObjects) foreach (KeyValuePair<string, Object> a in assets) Destroy(a.Value);
			Destroy(this);
		}
	}

	public static class Graphics
	{
		internal sealed class QueuedMesh { internal Mesh mesh; internal Material material; internal int layer; internal Camera camera; internal MaterialPropertyBlock block; }
		internal static readonly List<QueuedMesh> queue = new List<QueuedMesh>();

		/// <summary>Queues the mesh for this frame's rendering by that camera (null: by every camera); the block is copied now.</summary>
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
			MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true)
		{
			// The matrix, submesh index, shadow flags and light-probe flag are ignored here,
			// unlike Unity, which places the mesh by the matrix and honours those options.
			if (mesh == null || material == null) return;
			queue.Add(new QueuedMesh { mesh = mesh, material = material, layer = layer, camera = camera, block = properties == null ? null : properties.Copy() });
		}

		/// <summary>Resamples the source into dest (bilinear) and makes dest active; a blit with a material is also recorded
		/// in the frame of the camera being rendered.</summary>
		public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, null, -1); }
		public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
		{
			// Only the source pixels are resampled into dest. The material's shader and pass never
			// change dest here, unlike Unity, where a blit with a material renders dest through
			// that shader pass.
			if (dest != null && source != null) dest.ResampleFrom(source);
			RenderTexture.active = dest;
			if (mat != null && Camera.current != null)
				Camera.current.Record(new DrawRecord("blit", Describe(source) + " -> " + Describe(dest), mat, null, pass));
		}
		internal static string Describe(Texture t) { return t == null ? "null" : t.ToString(); }
	}

	public static class SystemInfo
	{
		/// <summary>
		/// These answers, and SupportsRenderTextureFormat for every format, are fixed at true here,
		/// while Unity reports what the current graphics device supports.
		/// </summary>
		public static bool supports2DArrayTextures { get { return true; } }
		public static bool supports3DTextures { get { return true; } }
		public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
	}
}
