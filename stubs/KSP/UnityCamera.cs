// Stand-in for Unity's cameras and command buffers (UnityEngine.Camera, UnityEngine.Rendering.CommandBuffer), written for MunGlow's host; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
	[Flags] public enum DepthTextureMode { None = 0, Depth = 1 }

	/// <summary>One thing a camera drew: a renderer, a queued mesh, a command-buffer blit or draw, or a draw another
	/// stand-in reported; with a copy of the material's values (and the property block) as they were at that moment.</summary>
	public sealed class DrawRecord
	{
		public readonly string Kind, Name;
		public readonly Material Material;
		public readonly MaterialPropertyBlock Block;
		public readonly int Pass;
		public string Via, Vertices;
		internal DrawRecord(string kind, string name, Material material, MaterialPropertyBlock block, int pass)
		{
			Kind = kind; Name = string.IsNullOrEmpty(name) ? "unnamed" : name; Pass = pass;
			Material = material == null ? null : new Material(material);
			Block = block == null ? null : block.Copy();
		}
		public override string ToString()
		{
			return "draw " + Name + " (" + Kind + (Via == null ? "" : " via " + Via) + (Vertices == null ? "" : ", " + Vertices) + ") " + (Material == null ? "material=none" : Material.Describe())
				+ (Block == null ? "" : " block{" + Block + "}") + (Pass >= 0 ? " pass=" + Pass : "");
		}
	}

	public sealed class LightRecord
	{
		public string Name; public LightType Type; public Color Color; public float Intensity; public Vector3 Direction; public LightShadows Shadows; public int CullingMask;
		public override string ToString()
		{
			return "light " + Name + " " + Type + " color=" + PropertySheet.Format(Color) + " intensity=" + PropertySheet.N(Intensity)
				+ " dir=(" + PropertySheet.N(Direction.x) + ", " + PropertySheet.N(Direction.y) + ", " + PropertySheet.N(Direction.z) + ")" + " shadows=" + Shadows + " mask=" + (CullingMask == -1 ? "all" : "0x" + CullingMask.ToString("X"));
		}
	}

	public sealed class CameraFrame
	{
		public readonly string Camera;
		public readonly int Frame;
		public readonly List<DrawRecord> Draws = new List<DrawRecord>();
		public readonly List<LightRecord> Lights = new List<LightRecord>();
		internal CameraFrame(string camera, int frame) { Camera = camera; Frame = frame; }
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("camera " + Camera + " frame " + Frame + ": " + Draws.Count + " draws, " + Lights.Count + " lights");
			foreach (DrawRecord d in Draws) sb.Append('\n').Append(d);
			foreach (LightRecord l in Lights) sb.Append('\n').Append(l);
			return sb.ToString();
		}
	}

	public sealed class Camera : Behaviour
	{
		public delegate void CameraCallback(Camera cam);
		public static CameraCallback onPreCull, onPreRender, onPostRender;
		/// <summary>
		/// Every event's buffers run here in this fixed order on each render, whatever the
		/// rendering path. Unity runs only the events of the path in use, so forward rendering
		/// never reaches the GBuffer or lighting events.
		/// </summary>
		private static readonly CameraEvent[] pipeline = {
			CameraEvent.BeforeDepthTexture, CameraEvent.AfterDepthTexture, CameraEvent.BeforeDepthNormalsTexture, CameraEvent.AfterDepthNormalsTexture,
			CameraEvent.BeforeGBuffer, CameraEvent.AfterGBuffer, CameraEvent.BeforeReflections, CameraEvent.AfterReflections,
			CameraEvent.BeforeLighting, CameraEvent.AfterLighting, CameraEvent.BeforeFinalPass, CameraEvent.AfterFinalPass,
			CameraEvent.BeforeForwardOpaque, CameraEvent.AfterForwardOpaque, CameraEvent.BeforeImageEffectsOpaque, CameraEvent.AfterImageEffectsOpaque,
			CameraEvent.BeforeSkybox, CameraEvent.AfterSkybox, CameraEvent.BeforeForwardAlpha, CameraEvent.AfterForwardAlpha,
			CameraEvent.BeforeHaloAndLensFlares, CameraEvent.AfterHaloAndLensFlares, CameraEvent.BeforeImageEffects, CameraEvent.AfterImageEffects, CameraEvent.AfterEverything };
		private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
		private CameraFrame building;

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public int cullingMask { get; set; } = -1;
		public float depth { get; set; }
		/// <summary>
		/// It has no setter and is always true here; Unity lets a script turn HDR off.
		/// </summary>
		public bool allowHDR { get; } = true;
		public DepthTextureMode depthTextureMode { get; set; }
		/// <summary>
		/// It has no setter and is always false here, so every camera uses a perspective
		/// projection; a Unity camera can be set orthographic.
		/// </summary>
		public bool orthographic { get; }
		/// <summary>
		/// Always false here; in Unity it is true while the camera renders in stereo.
		/// </summary>
		public bool stereoEnabled { get { return false; } }
		/// <summary>
		/// It has no setter, so it is always null: pixel sizes come from the screen, and a command
		/// buffer that reads or writes the camera target gets no texture. In Unity it can be set to
		/// a render texture.
		/// </summary>
		public RenderTexture targetTexture { get; }
		public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
		public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
		public float aspect { get { return pixelWidth / (float)Math.Max(1, pixelHeight); } }

		/// <summary>The camera's last rendered frame: what it drew and the lights that were on.</summary>
		public CameraFrame LastFrame { get; private set; }
		public string DescribeLastFrame() { return LastFrame == null ? "camera " + name + ": no frame rendered yet" : LastFrame.ToString(); }

		public Matrix4x4 projectionMatrix { get { return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); } }
		/// <summary>World to camera space, where the camera looks down -z (OpenGL convention, as Unity).</summary>
		public Matrix4x4 worldToCameraMatrix { get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse; } }
		public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 view = worldToCameraMatrix.MultiplyPoint(position);
			Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
			return new Vector3((clip.x / clip.w + 1f) * 0.5f, (clip.y / clip.w + 1f) * 0.5f, -view.z);
		}

		/// <summary>The camera being rendered, between onPreCull and onPostRender.</summary>
		public static Camera current { get; private set; }
		/// <summary>The enabled cameras on active objects, in order of depth.</summary>
		public static Camera[] allCameras { get { return FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ThenBy(c => c.GetInstanceID()).ToArray(); } }

		public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
		{
			List<CommandBuffer> list;
			if (!buffers.TryGetValue(evt, out list)) buffers[evt] = list = new List<CommandBuffer>();
			list.Add(buffer);
		}
		public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { List<CommandBuffer> list; if (buffers.TryGetValue(evt, out list)) list.RemoveAll(b => b == buffer); }

		/// <summary>For other stand-ins: records a draw they make with that material in this camera's frame (the next one if it is not rendering).</summary>
		public void RecordDraw(string what, Material material) { Record(new DrawRecord("recorded", what, material, null, -1)); }
		internal void Record(DrawRecord draw)
		{
			if (building == null) building = new CameraFrame(name, Time.frameCount);
			building.Draws.Add(draw);
		}

		/// <summary>Called once per frame by the player loop: renders each enabled camera on an active object, by depth.</summary>
		public static void RenderAll()
		{
			foreach (Camera cam in allCameras) if (cam.isActiveAndEnabled) cam.Render();
			Graphics.queue.Clear();
		}

		private static void Invoke(CameraCallback callback, Camera cam)
		{
			try { if (callback != null) callback(cam); } catch (Exception e) { Debug.LogException(e); }
		}
		private void Send(string message)
		{
			foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>()) if (mb.isActiveAndEnabled) mb.SendMessageInternal(message);
		}
		private bool Sees(int layer) { return ((cullingMask >> layer) & 1) != 0; }

		private void Render()
		{
			if (building == null || building.Frame != Time.frameCount) building = new CameraFrame(name, Time.frameCount);
			current = this;
			try {
				Invoke(onPreCull, this);
				Send("OnPreRender");
				Invoke(onPreRender, this);
				// Renderers are chosen only by active state and layer mask, with no frustum or
				// bounds test, so objects behind or beside the camera are recorded too; Unity
				// culls them.
				foreach (GameObject go in GameObject.Live.ToArray()) {
					if (!go.activeInHierarchy || !Sees(go.layer)) continue;
					foreach (Renderer r in go.GetComponents<Renderer>()) {
						if (!r.enabled) continue;
						Material[] mats = r.sharedMaterials;
						if (mats.Length == 0) Record(new DrawRecord("renderer", r.name, null, null, -1));
						foreach (Material m in mats) Record(new DrawRecord("renderer", r.name, m, null, -1));
					}
				}
				foreach (Graphics.QueuedMesh q in Graphics.queue)
					if (((object)q.camera == null || ReferenceEquals(q.camera, this)) && Sees(q.layer) && q.mesh != null)
						Record(new DrawRecord("mesh layer " + q.layer, q.mesh.name, q.material, q.block, -1) { Vertices = q.mesh.DescribeVertices() });
				foreach (CameraEvent evt in pipeline) {
					List<CommandBuffer> list;
					if (buffers.TryGetValue(evt, out list)) foreach (CommandBuffer cb in list.ToArray()) cb.Execute(this, evt);
				}
				foreach (Light l in FindObjectsOfType<Light>())
					if (l.isActiveAndEnabled && l.intensity > 0f)
						building.Lights.Add(new LightRecord { Name = l.name, Type = l.type, Color = l.color, Intensity = l.intensity, Direction = l.transform.forward, Shadows = l.shadows, CullingMask = l.cullingMask });
				Send("OnPostRender");
				Invoke(onPostRender, this);
			} finally {
				current = null;
				LastFrame = building;
				building = null;
			}
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum CameraEvent
	{
		BeforeDepthTexture = 0, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
		BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
		BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
		BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares
	}
	public enum BuiltinRenderTextureType { PropertyName = -4, RenderTexture = -2, None = 0, CameraTarget = 2 }

	public struct RenderTargetIdentifier
	{
		internal readonly BuiltinRenderTextureType type;
		internal readonly int nameID;
		internal readonly Texture texture;
		public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; nameID = -1; texture = null; }
		public RenderTargetIdentifier(int nameID) { type = BuiltinRenderTextureType.PropertyName; this.nameID = nameID; texture = null; }
		public RenderTargetIdentifier(Texture tex) { type = tex == null ? BuiltinRenderTextureType.None : BuiltinRenderTextureType.RenderTexture; nameID = -1; texture = tex; }
		public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
		public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(nameID); }
		public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex); }
		public override string ToString()
		{
			return type == BuiltinRenderTextureType.PropertyName ? Shader.IdToName(nameID) : type == BuiltinRenderTextureType.RenderTexture ? Graphics.Describe(texture) : type.ToString();
		}
	}

	/// <summary>Records commands; a camera executes them in order at the event it holds the buffer for.</summary>
	public class CommandBuffer
	{
		internal sealed class Context
		{
			internal Camera camera;
			internal string via;
			internal RenderTargetIdentifier target = BuiltinRenderTextureType.CameraTarget;
			internal readonly Dictionary<int, RenderTexture> temporaries = new Dictionary<int, RenderTexture>();
			internal Texture Resolve(RenderTargetIdentifier id)
			{
				RenderTexture temp;
				switch (id.type) {
					case BuiltinRenderTextureType.CameraTarget: return camera.targetTexture;
					case BuiltinRenderTextureType.PropertyName: return temporaries.TryGetValue(id.nameID, out temp) ? temp : Shader.GetGlobalTexture(id.nameID);
					default: return id.texture;
				}
			}
			internal void Record(string kind, string name, Material material, MaterialPropertyBlock block, int pass)
			{
				camera.Record(new DrawRecord(kind, name, material, block, pass) { Via = via });
			}
		}
		private readonly List<Action<Context>> commands = new List<Action<Context>>();
		public string name { get; set; } = "";

		public void Clear() { commands.Clear(); }
		public void Release() { commands.Clear(); }

		/// <summary>A negative size is the camera's pixel size divided by its magnitude, as in Unity.</summary>
		public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
		{
			commands.Add(c => {
				int w = width < 0 ? c.camera.pixelWidth / -width : width, h = height < 0 ? c.camera.pixelHeight / -height : height;
				RenderTexture old;
				if (c.temporaries.TryGetValue(nameID, out old)) Object.Destroy(old);
				c.temporaries[nameID] = new RenderTexture(w, h, depthBuffer, format) { name = Shader.IdToName(nameID), filterMode = filter };
			});
		}
		public void ReleaseTemporaryRT(int nameID)
		{
			commands.Add(c => { RenderTexture rt; if (c.temporaries.TryGetValue(nameID, out rt)) { c.temporaries.Remove(nameID); Object.Destroy(rt); } });
		}
		public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass) { Blit(new RenderTargetIdentifier(source), dest, mat, pass); }
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Blit(source, dest, null, -1); }
		/// <summary>Resamples the source into the destination (when both hold pixels) and records the blit with the material's values.</summary>
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass)
		{
			commands.Add(c => {
				Texture from = c.Resolve(source), to = c.Resolve(dest);
				// The material and pass do not touch the pixels here; the source is only resampled
				// into the destination. Unity renders the source through the material's shader
				// pass.
				if (from != null && to != null && !ReferenceEquals(from, to)) to.ResampleFrom(from);
				c.target = dest;
				c.Record("blit", source + " -> " + dest, mat, null, pass);
			});
		}
		public void SetGlobalTexture(string name, RenderTargetIdentifier value) { commands.Add(c => Shader.SetGlobalTexture(name, c.Resolve(value))); }
		/// <summary>
		/// The depth argument is ignored here; Unity binds it as the depth target.
		/// </summary>
		public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { commands.Add(c => c.target = color); }
		public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
		{
			// Only colour is cleared here, and clearDepth is ignored; Unity clears the depth
			// buffer as well when it is asked to.
			commands.Add(c => { Texture t = c.Resolve(c.target); if (clearColor && t != null) t.Clear(backgroundColor); });
		}
		public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
		{
			// The submesh index is ignored, and the renderer's material and pixels are not drawn;
			// only a record is made. Unity draws that submesh with the material.
			commands.Add(c => { if (renderer != null) c.Record("renderer", renderer.name, material, null, shaderPass); });
		}
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1)
		{
			// The matrix and submesh index are ignored, so nothing is placed or drawn; only a
			// record with the mesh's vertices is made, whereas Unity draws the mesh at that
			// transform.
			commands.Add(c => { if (mesh != null) c.camera.Record(new DrawRecord("mesh", mesh.name, material, null, shaderPass) { Via = c.via, Vertices = mesh.DescribeVertices() }); });
		}

		internal void Execute(Camera camera, CameraEvent evt)
		{
			Context c = new Context { camera = camera, via = "'" + name + "'@" + evt };
			foreach (Action<Context> command in commands.ToArray()) command(c);
			foreach (RenderTexture rt in c.temporaries.Values) Object.Destroy(rt);
		}
	}
}
