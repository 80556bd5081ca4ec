// Stand-in for Scatterer (atmospheric scattering: sky nodes, EVE cloud lighting, ocean), written for MunGlow's host; not Scatterer's code.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Scatterer
{
	/// <summary>The sky of one body: it writes the Sun's light, as it comes through this atmosphere, into materials.</summary>
	public sealed class SkyNode
	{
		public CelestialBody parentCelestialBody;
		public Material skyMaterial;
		public bool useEclipses;
		public Color sunColor = Color.white;

		/// <summary>Sun colour (dimmed to nothing as the Sun sinks below the flight camera's horizon) and world direction.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UpdatePostProcessMaterialUniforms(Material mat)
		{
			Vector3d toSun = (Planetarium.fetch.Sun.position - parentCelestialBody.position).normalized;
			Vector3d up = ((Vector3d)FlightCamera.fetch.mainCamera.transform.position - parentCelestialBody.position).normalized;
			Color colour = sunColor * Mathf.Clamp01(((float)Vector3d.Dot(up, toSun) + 0.1f) / 0.3f);
			colour.a = 1f;
			mat.SetColor("_sunColor", colour);
			mat.SetVector("_Sun_WorldSunDir", (Vector3)toSun);
		}
	}

	public sealed class ProlandManager { public SkyNode skyNode; }
	public sealed class ScattererCelestialBody { public string celestialBodyName; public ProlandManager prolandManager; }
	public sealed class PlanetsListReader { public List<ScattererCelestialBody> scattererCelestialBodies = new List<ScattererCelestialBody>(); }

	/// <summary>Sets the ocean material's camera-dependent values before each camera draws it.</summary>
	public sealed class OceanCameraUpdateHook : MonoBehaviour
	{
		public CelestialBody body;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void updateCameraSpecificUniforms(Material oceanMaterial, Camera inCamera)
		{
			oceanMaterial.SetVector("_Ocean_CameraPos", (Vector3)((Vector3d)inCamera.transform.position - body.position));
		}
	}

	/// <summary>The deferred ocean's shading pass on its camera, attached for the frame being rendered.</summary>
	public sealed class OceanCommandBuffer : MonoBehaviour
	{
		public enum OceanShaderPasses { GbufferWrite = 0, GbufferForwardAdd = 3 }
		public static readonly CameraEvent OceanShadingCameraEvent = CameraEvent.AfterForwardOpaque;
		public Camera targetCamera;
		public Material targetMaterial;
		public Renderer targetRenderer;
		public OceanCameraUpdateHook cameraHook;
		public CelestialBody body;
		public bool renderingEnabled;
		private bool attached;
		private readonly CommandBuffer commands = new CommandBuffer { name = "Scatterer ocean" };

		private void OnPreRender()
		{
			renderingEnabled = FlightGlobals.currentMainBody == body;
			EnableForThisFrame();
			if (attached) cameraHook.updateCameraSpecificUniforms(targetMaterial, targetCamera);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void EnableForThisFrame()
		{
			if (!renderingEnabled || attached) return;
			commands.Clear();
			commands.DrawRenderer(targetRenderer, targetMaterial, 0, (int)OceanShaderPasses.GbufferWrite);
			targetCamera.AddCommandBuffer(OceanShadingCameraEvent, commands);
			attached = true;
		}

		private void OnPostRender()
		{
			if (attached && targetCamera != null) targetCamera.RemoveCommandBuffer(OceanShadingCameraEvent, commands);
			attached = false;
		}

		private void OnDestroy() { OnPostRender(); }
	}

	/// <summary>Scatterer in flight: a sky node for each body with air, an ocean for each body with one, and the Sun's
	/// light written into EVE's cloud materials as each camera renders them.</summary>
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public sealed class Scatterer : MonoBehaviour
	{
		public static Scatterer Instance { get; private set; }
		public PlanetsListReader planetsConfigsReader = new PlanetsListReader();
		private readonly List<OceanCommandBuffer> oceans = new List<OceanCommandBuffer>();

		private void Awake() { Instance = this; }

		private void Start()
		{
			Camera camera = FlightCamera.fetch == null ? null : FlightCamera.fetch.mainCamera;
			Shader sky = Shader.Register("Scatterer/SkySphere", "_sunColor", "_Sun_WorldSunDir");
			Shader ocean = Shader.Register("Scatterer/OceanWhiteCapsDeferred", "_Ocean_CameraPos", "_Ocean_Sigma", "_Ocean_Color");
			foreach (CelestialBody body in FlightGlobals.Bodies) {
				if (!body.atmosphere) continue;
				SkyNode node = new SkyNode { parentCelestialBody = body, skyMaterial = new Material(sky) { name = "Scatterer sky " + body.name } };
				planetsConfigsReader.scattererCelestialBodies.Add(new ScattererCelestialBody { celestialBodyName = body.name, prolandManager = new ProlandManager { skyNode = node } });
				if (!body.ocean || camera == null) continue;
				GameObject go = new GameObject("Scatterer ocean " + body.name);
				go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Scatterer ocean " + body.name };
				MeshRenderer renderer = go.AddComponent<MeshRenderer>();
				renderer.enabled = false;
				renderer.sharedMaterial = new Material(ocean) { name = "Scatterer ocean " + body.name };
				renderer.sharedMaterial.SetFloat("_Ocean_Sigma", 0.04f);
				renderer.sharedMaterial.SetColor("_Ocean_Color", new Color(0.004f, 0.016f, 0.047f, 1f));
				OceanCameraUpdateHook hook = go.AddComponent<OceanCameraUpdateHook>();
				hook.body = body;
				OceanCommandBuffer buffer = camera.gameObject.AddComponent<OceanCommandBuffer>();
				buffer.targetCamera = camera; buffer.targetMaterial = renderer.sharedMaterial; buffer.targetRenderer = renderer; buffer.cameraHook = hook; buffer.body = body;
				oceans.Add(buffer);
			}
			Camera.onPreRender += CloudUniforms;
		}

		/// <summary>EVE's cloud renderer on the camera, found by name: each of its volumes takes the current body's Sun uniforms.</summary>
		private void CloudUniforms(Camera camera)
		{
			ScattererCelestialBody current = planetsConfigsReader.scattererCelestialBodies.Find(b => FlightGlobals.currentMainBody != null && b.celestialBodyName == FlightGlobals.currentMainBody.name);
			if (current == null) return;
			foreach (MonoBehaviour eve in camera.GetComponents<MonoBehaviour>()) {
				if (eve.GetType().FullName != "Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer" || !(eve.GetType().GetField("volumesAdded").GetValue(eve) is IEnumerable volumes)) continue;
				foreach (object volume in volumes)
					if (volume.GetType().GetProperty("RaymarchedCloudMaterial").GetValue(volume) is Material material) current.prolandManager.skyNode.UpdatePostProcessMaterialUniforms(material);
			}
		}

		private void OnDestroy()
		{
			Camera.onPreRender -= CloudUniforms;
			foreach (OceanCommandBuffer buffer in oceans) if (buffer != null) Destroy(buffer);
			if (Instance == this) Instance = null;
		}
	}
}
