// Stand-in for EVE (EnvironmentalVisualEnhancements) raymarched clouds, written for MunGlow's host; not EVE's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Utils
{
	/// <summary>The shader property ids EVE's cloud shaders read.</summary>
	public static class ShaderProperties
	{
		public static int SUNDIR_PROPERTY { get; } = Shader.PropertyToID("_SunDir");
		public static int lightVolumeDimensions_PROPERTY { get; } = Shader.PropertyToID("lightVolumeDimensions");
		public static int combinedLightVolumeDimensions_PROPERTY { get; } = Shader.PropertyToID("combinedLightVolumeDimensions");
		public static int invCombinedLightVolumeDimensions_PROPERTY { get; } = Shader.PropertyToID("invCombinedLightVolumeDimensions");
		public static int lightVolumeZClamp_PROPERTY { get; } = Shader.PropertyToID("lightVolumeZClamp");
		public static int ambientVolumeZClamp_PROPERTY { get; } = Shader.PropertyToID("ambientVolumeZClamp");
		public static int paraboloidPosition_PROPERTY { get; } = Shader.PropertyToID("paraboloidPosition");
		public static int paraboloidToWorld_PROPERTY { get; } = Shader.PropertyToID("paraboloidToWorld");
		public static int worldToParaboloid_PROPERTY { get; } = Shader.PropertyToID("worldToParaboloid");
		public static int innerLightVolumeRadius_PROPERTY { get; } = Shader.PropertyToID("innerLightVolumeRadius");
		public static int outerLightVolumeRadius_PROPERTY { get; } = Shader.PropertyToID("outerLightVolumeRadius");
		public static int lightVolume_PROPERTY { get; } = Shader.PropertyToID("lightVolume");
		public static int directLightVolume_PROPERTY { get; } = Shader.PropertyToID("directLightVolume");
	}
}

namespace Atmosphere
{
	using Utils;

	public sealed class CloudType { public float Density; }
	public sealed class VolumeLightSettings { public bool UseLightVolume; public float MaxLightVolumeRadius = 150000f; }
	public sealed class LightVolumeQuality { public int HorizontalResolution = 64, VerticalResolution = 32; }
	public static class RaymarchedCloudsQualityManager { public static LightVolumeQuality LightVolumeSettings = new LightVolumeQuality(); }

	/// <summary>One raymarched cloud layer: a shell around its body, its material and its coverage.</summary>
	public sealed class CloudsRaymarchedVolume
	{
		public string Name;
		public bool enabled = true;
		public float InnerSphereRadius, OuterSphereRadius, MainPeriodMagnitude = 30000f;
		public Matrix4x4 PlanetOppositeFrameDeltaRotationMatrix = Matrix4x4.identity;
		public Texture2D curvesTexture;
		public List<CloudType> CloudTypes = new List<CloudType>();
		public VolumeLightSettings LightVolumeSettings = new VolumeLightSettings();
		public Material raymarchedCloudMaterial, reflectionProbeRaymarchedCloudMaterial;
		internal CelestialBody Body;
		internal float Coverage;
		internal Mesh Shell;
		public Material RaymarchedCloudMaterial { get { return raymarchedCloudMaterial; } }

		/// <summary>Cloud coverage at a world position (0 below the shell unless checkBelow); type is the position in CloudTypes, 0..1.</summary>
		public float SampleCoverage(Vector3 position, ref float type, bool checkBelow)
		{
			Vector3 local = Body.transform.InverseTransformPoint(position);
			if (!checkBelow && local.magnitude < InnerSphereRadius) return 0f;
			Vector3 d = local.normalized;
			float scale = Mathf.Max(1f, InnerSphereRadius / MainPeriodMagnitude);
			// In this stub, coverage comes from a fixed sine pattern around Coverage and the cloud
			// type from the height direction. EVE samples these from its configured noise and
			// coverage textures.
			type = Mathf.Clamp01(0.5f + 0.5f * d.y);
			return Mathf.Clamp01(Coverage + 0.35f * Mathf.Sin(scale * d.x) * Mathf.Cos(scale * d.z));
		}
	}

	/// <summary>Reconstruction history of the raymarched clouds: [flip, reconstruction buffer, mip].</summary>
	public sealed class CloudHistory
	{
		private readonly RenderTexture[] textures = new RenderTexture[4];
		public CloudHistory(int width, int height)
		{
			for (int i = 0; i < textures.Length; i++) { textures[i] = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf) { name = "EVE cloud history " + i }; textures[i].Create(); }
		}
		public RenderTexture this[bool flip, bool reconstruction, int mip] { get { return mip == 0 ? textures[(flip ? 1 : 0) + (reconstruction ? 2 : 0)] : null; } }
		public void Release() { foreach (RenderTexture t in textures) UnityEngine.Object.Destroy(t); }
	}

	public sealed class DeferredRaymarchedRendererToScreen { public Material compositeColorMaterial; }

	/// <summary>Draws the raymarched volumes for its camera: OnPreRender queues the march into the history and its
	/// composite on the camera, OnPostRender takes them off again.</summary>
	public sealed class DeferredRaymarchedVolumetricCloudsRenderer : MonoBehaviour
	{
		public static DeferredRaymarchedRendererToScreen deferredRaymarchedRendererToScreen;
		public Camera targetCamera;
		public bool renderingEnabled, useFlipUpscalingBuffer;
		public List<CloudsRaymarchedVolume> volumesAdded = new List<CloudsRaymarchedVolume>();
		public CloudHistory historyRT;
		private readonly CommandBuffer commands = new CommandBuffer { name = "EVE raymarched clouds" };
		private LightVolume lightVolume;
		private const CameraEvent Event = CameraEvent.BeforeImageEffectsOpaque;

		private void OnPreRender()
		{
			renderingEnabled = volumesAdded.Exists(v => v.enabled);
			if (!renderingEnabled || targetCamera == null) return;
			if (historyRT == null) historyRT = new CloudHistory(targetCamera.pixelWidth, targetCamera.pixelHeight);
			if (deferredRaymarchedRendererToScreen == null) {
				Material composite = new Material(Shader.Register("EVE/CompositeRaymarchedClouds", "cloudFade")) { name = "EVE composite" };
				composite.SetFloat("cloudFade", 1f);
				deferredRaymarchedRendererToScreen = new DeferredRaymarchedRendererToScreen { compositeColorMaterial = composite };
			}
			useFlipUpscalingBuffer = !useFlipUpscalingBuffer;
			RenderTexture history = historyRT[useFlipUpscalingBuffer, false, 0];
			List<CloudsRaymarchedVolume> lit = volumesAdded.FindAll(v => v.enabled && v.LightVolumeSettings.UseLightVolume);
			commands.Clear();
			commands.SetRenderTarget(history, BuiltinRenderTextureType.CameraTarget);
			commands.ClearRenderTarget(false, true, Color.clear);
			foreach (CloudsRaymarchedVolume v in volumesAdded) {
				if (!v.enabled) continue;
				Vector3 sun = (Vector3)(Planetarium.fetch.Sun.position - v.Body.position).normalized;
				v.RaymarchedCloudMaterial.SetVector(ShaderProperties.SUNDIR_PROPERTY, sun);
				commands.DrawMesh(v.Shell, Matrix4x4.TRS(v.Body.transform.position, v.Body.transform.rotation, Vector3.one * v.OuterSphereRadius), v.RaymarchedCloudMaterial);
			}
			commands.Blit(history, BuiltinRenderTextureType.CameraTarget, deferredRaymarchedRendererToScreen.compositeColorMaterial, 0);
			targetCamera.AddCommandBuffer(Event, commands);
			if (lit.Count == 0) return;
			if (lightVolume == null) { lightVolume = new LightVolume(); lightVolume.Init(); }
			CelestialBody body = lit[0].Body;
			lightVolume.Update(lit, targetCamera.transform.position, body.transform, (float)body.Radius, lit.Min(v => v.InnerSphereRadius),
				lit.Max(v => v.OuterSphereRadius), lit[0].PlanetOppositeFrameDeltaRotationMatrix.inverse, lit.Min(v => v.LightVolumeSettings.MaxLightVolumeRadius));
		}

		private void OnPostRender()
		{
			if (targetCamera != null) targetCamera.RemoveCommandBuffer(Event, commands);
			if (lightVolume != null) lightVolume.NotifyRenderingEnded();
		}

		private void OnDestroy()
		{
			OnPostRender();
			if (lightVolume != null) lightVolume.Release();
			if (historyRT != null) historyRT.Release();
		}
	}

	/// <summary>The light reaching the clouds from one direction, precomputed over a paraboloid volume round the camera
	/// and published as global shader values; a few slices are refreshed each frame.</summary>
	public sealed class LightVolume
	{
		public Light sunlight;
		public int volumeResolution, volumeSlices, directLightSlicesToUpdateEveryFrame, ambientLightSlicesToUpdateEveryFrame;
		public Material reprojectLightVolumeMaterial, lightVolumeShadowMaterial;
		internal RenderTexture lightVolume, directLightVolume;
		private int slicesUpdated;

		internal LightVolume() { }

		public void Init()
		{
			volumeResolution = RaymarchedCloudsQualityManager.LightVolumeSettings.HorizontalResolution;
			volumeSlices = RaymarchedCloudsQualityManager.LightVolumeSettings.VerticalResolution;
			lightVolume = new RenderTexture(volumeResolution, volumeResolution * volumeSlices, 0, RenderTextureFormat.ARGBHalf) { name = "EVE ambient light volume" };
			directLightVolume = new RenderTexture(volumeResolution, volumeResolution * volumeSlices, 0, RenderTextureFormat.RHalf) { name = "EVE direct light volume" };
			lightVolume.Create(); directLightVolume.Create();
			reprojectLightVolumeMaterial = new Material(Shader.Register("EVE/ReprojectLightVolume")) { name = "EVE reproject light volume" };
			lightVolumeShadowMaterial = new Material(Shader.Register("EVE/LightVolumeShadows", "lightVolume")) { name = "EVE light volume shadows" };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UpdateSettings()
		{
			directLightSlicesToUpdateEveryFrame = Math.Max(1, volumeSlices / 8);
			ambientLightSlicesToUpdateEveryFrame = Math.Max(1, volumeSlices / 16);
		}

		public void Update(List<CloudsRaymarchedVolume> layers, Vector3 cameraPosition, Transform planet, float planetRadius, float innerSphereRadius,
			float outerSphereRadius, Matrix4x4 planetOppositeFrameDeltaRotationMatrix, float maxDistance)
		{
			UpdateSettings();
			Vector3 toLight = sunlight != null ? -sunlight.transform.forward : ((Vector3)layers[0].RaymarchedCloudMaterial.GetVector(ShaderProperties.SUNDIR_PROPERTY)).normalized;
			// Only the slice count moves forward in this stub. Nothing is drawn into lightVolume
			// or directLightVolume, unlike EVE, which renders their slices each frame.
			slicesUpdated = Math.Min(volumeSlices, slicesUpdated + directLightSlicesToUpdateEveryFrame);
			string direction = string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", toLight.x, toLight.y, toLight.z);
			directLightVolume.name = "EVE direct light volume toward " + direction;
			lightVolume.name = "EVE ambient light volume toward " + direction;
			Matrix4x4 toWorld = planetOppositeFrameDeltaRotationMatrix * Matrix4x4.TRS(cameraPosition, Quaternion.LookRotation(toLight), Vector3.one * maxDistance);
			Shader.SetGlobalVector(ShaderProperties.lightVolumeDimensions_PROPERTY, new Vector4(volumeResolution, volumeResolution, volumeSlices, slicesUpdated));
			Shader.SetGlobalVector(ShaderProperties.combinedLightVolumeDimensions_PROPERTY, new Vector4(volumeResolution, volumeResolution * volumeSlices, 1f, 0f));
			Shader.SetGlobalVector(ShaderProperties.invCombinedLightVolumeDimensions_PROPERTY, new Vector4(1f / volumeResolution, 1f / (volumeResolution * volumeSlices), 1f, 0f));
			Shader.SetGlobalVector(ShaderProperties.lightVolumeZClamp_PROPERTY, new Vector4(0.5f / volumeSlices, 1f - 0.5f / volumeSlices, 0f, 0f));
			Shader.SetGlobalVector(ShaderProperties.ambientVolumeZClamp_PROPERTY, new Vector4(0.5f / volumeSlices, 1f - 0.5f / volumeSlices, 0f, 0f));
			Shader.SetGlobalVector(ShaderProperties.paraboloidPosition_PROPERTY, cameraPosition);
			Shader.SetGlobalMatrix(ShaderProperties.paraboloidToWorld_PROPERTY, toWorld);
			Shader.SetGlobalMatrix(ShaderProperties.worldToParaboloid_PROPERTY, toWorld.inverse);
			Shader.SetGlobalFloat(ShaderProperties.innerLightVolumeRadius_PROPERTY, innerSphereRadius);
			Shader.SetGlobalFloat(ShaderProperties.outerLightVolumeRadius_PROPERTY, outerSphereRadius);
			Shader.SetGlobalTexture(ShaderProperties.lightVolume_PROPERTY, lightVolume);
			Shader.SetGlobalTexture(ShaderProperties.directLightVolume_PROPERTY, directLightVolume);
			ScreenSpaceShadowsManager.UpdateLightVolumeShadowMaterial(this);
		}

		public void NotifyRenderingEnded() { if (slicesUpdated >= volumeSlices) slicesUpdated = 0; }

		public void Release()
		{
			foreach (UnityEngine.Object o in new UnityEngine.Object[] { lightVolume, directLightVolume, reprojectLightVolumeMaterial, lightVolumeShadowMaterial }) UnityEngine.Object.Destroy(o);
		}
	}

	/// <summary>Casts the light volume's cloud shadows on the scene.</summary>
	public static class ScreenSpaceShadowsManager
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void UpdateLightVolumeShadowMaterial(LightVolume volume)
		{
			if (volume.lightVolumeShadowMaterial != null) volume.lightVolumeShadowMaterial.SetTexture("lightVolume", volume.directLightVolume);
		}
	}

	/// <summary>Builds the raymarched volumes of EVE_CLOUDS for the flight and gives them to the flight camera's renderer.</summary>
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public sealed class CloudsManager : MonoBehaviour
	{
		private DeferredRaymarchedVolumetricCloudsRenderer cloudRenderer;

		private static float Number(ConfigNode n, string key, float fallback)
		{
			float value;
			return float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
		}

		private void Start()
		{
			Shader shader = Shader.Register("Scatterer-EVE/RaymarchCloud", "_sunColor", "_Sun_WorldSunDir", "_SunDir", "skylightMultiplier", "lightMarchSteps",
				"stepSizeLight", "lightMarchDistance", "directPhaseFunctionProperties", "multiplePhaseFunctionProperties", "useEclipses", "godraysSoftwareSwitch");
			List<CloudsRaymarchedVolume> volumes = new List<CloudsRaymarchedVolume>();
			foreach (ConfigNode root in GameDatabase.Instance.GetConfigNodes("EVE_CLOUDS"))
				foreach (ConfigNode layer in root.GetNodes("OBJECT")) {
					ConfigNode node = layer.GetNode("layerRaymarchedVolume");
					CelestialBody body = FlightGlobals.GetBodyByName(layer.GetValue("body"));
					if (node == null || body == null) continue;
					CloudsRaymarchedVolume v = new CloudsRaymarchedVolume { Name = layer.GetValue("name"), Body = body, Coverage = Number(node, "coverage", 0.5f) };
					v.InnerSphereRadius = (float)body.Radius + Number(layer, "altitude", 2000f);
					v.OuterSphereRadius = v.InnerSphereRadius + Number(node, "thickness", 5000f);
					v.LightVolumeSettings.UseLightVolume = string.Equals(node.GetValue("useLightVolume"), "true", StringComparison.OrdinalIgnoreCase);
					foreach (ConfigNode type in node.GetNodes("CloudType")) v.CloudTypes.Add(new CloudType { Density = Number(type, "density", 0.001f) });
					v.curvesTexture = new Texture2D(Math.Max(1, v.CloudTypes.Count), 16) { name = v.Name + " curves", wrapMode = TextureWrapMode.Clamp };
					Color[] profile = new Color[v.curvesTexture.width * 16];
					// The integer division picks the row, so each column gets the same fixed sine
					// height profile. EVE builds this texture from each cloud type's configured
					// curves instead.
					for (int i = 0; i < profile.Length; i++) profile[i] = new Color(0f, Mathf.Sin(Mathf.PI * (i / v.curvesTexture.width + 0.5f) / 16f), 0f, 1f);
					v.curvesTexture.SetPixels(profile); v.curvesTexture.Apply();
					int steps = (int)Number(node, "lightMarchSteps", 4f);
					float distance = Number(node, "lightMarchDistance", 1500f);
					Material m = v.raymarchedCloudMaterial = new Material(shader) { name = v.Name + " raymarched" };
					m.SetInt("lightMarchSteps", steps); m.SetFloat("lightMarchDistance", distance); m.SetFloat("stepSizeLight", distance / steps);
					m.SetFloat("skylightMultiplier", Number(node, "skylightMultiplier", 1f));
					m.SetVector("directPhaseFunctionProperties", new Vector4(0.8f, 0.6f, -0.3f, 0.4f));
					m.SetVector("multiplePhaseFunctionProperties", new Vector4(0.5f, 0.5f, -0.2f, 0.5f));
					m.SetFloat("useEclipses", 1f); m.SetFloat("godraysSoftwareSwitch", 0f);
					m.SetColor("_sunColor", Color.white); m.SetVector("_Sun_WorldSunDir", Vector3.up); m.SetVector(Utils.ShaderProperties.SUNDIR_PROPERTY, Vector3.up);
					m.EnableKeyword(v.LightVolumeSettings.UseLightVolume ? "LIGHT_VOLUME_ON" : "LIGHT_VOLUME_OFF");
					m.EnableKeyword("DISCRETE_LIGHT_SAMPLES_OFF");
					v.reflectionProbeRaymarchedCloudMaterial = new Material(m) { name = v.Name + " reflection probe" };
					v.Shell = new Mesh { name = "EVE volume " + body.name + "/" + v.Name };
					volumes.Add(v);
					Debug.Log("[EVE] raymarched volume " + body.name + "/" + v.Name + ": " + v.InnerSphereRadius + ".." + v.OuterSphereRadius + " m");
				}
			if (volumes.Count == 0 || FlightCamera.fetch == null || FlightCamera.fetch.mainCamera == null) return;
			cloudRenderer = FlightCamera.fetch.mainCamera.gameObject.AddComponent<DeferredRaymarchedVolumetricCloudsRenderer>();
			cloudRenderer.targetCamera = FlightCamera.fetch.mainCamera;
			cloudRenderer.volumesAdded.AddRange(volumes);
		}

		private void OnDestroy()
		{
			if (cloudRenderer != null) Destroy(cloudRenderer);
		}
	}
}
