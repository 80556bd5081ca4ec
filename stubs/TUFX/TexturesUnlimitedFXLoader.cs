// Stand-in for TUFX (TexturesUnlimitedFX), written for MunGlow's host; not TUFX's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace TUFX
{
	/// <summary>In flight: builds the profile the player selected (TUFX_SETTINGS FlightProfile, from the TUFX_PROFILE
	/// nodes) and puts it on the flight camera with a PostProcessLayer and a PostProcessVolume.</summary>
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public class TexturesUnlimitedFXLoader : MonoBehaviour
	{
		public static TexturesUnlimitedFXLoader INSTANCE;
		private PostProcessLayer layer;
		private PostProcessVolume volume;

		public PostProcessProfile CurrentProfile { get; private set; }
		public string CurrentProfileName { get { return CurrentProfile == null ? null : CurrentProfile.name; } }

		private void Awake() { INSTANCE = this; }

		private void Start()
		{
			string selected = null;
			foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("TUFX_SETTINGS"))
				if (node.HasValue("FlightProfile")) selected = node.GetValue("FlightProfile");
			Camera camera = FlightCamera.fetch == null ? null : FlightCamera.fetch.mainCamera;
			if (string.IsNullOrEmpty(selected) || camera == null) { Debug.Log("[TUFX] No profile selected for flight."); return; }
			foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("TUFX_PROFILE"))
				if (node.GetValue("name") == selected) CurrentProfile = Build(node);
			if (CurrentProfile == null) { Debug.LogWarning("[TUFX] Profile not found: " + selected); return; }
			layer = camera.gameObject.AddComponent<PostProcessLayer>();
			volume = camera.gameObject.AddComponent<PostProcessVolume>();
			volume.sharedProfile = CurrentProfile;
			List<string> effects = new List<string>();
			foreach (PostProcessEffectSettings s in CurrentProfile.settings) effects.Add(s.name);
			Debug.Log("[TUFX] Flight profile " + selected + " on " + camera.name + ": " + string.Join(", ", effects));
		}

		private static PostProcessProfile Build(ConfigNode node)
		{
			PostProcessProfile profile = new PostProcessProfile { name = node.GetValue("name") };
			foreach (ConfigNode effect in node.GetNodes("EFFECT")) {
				Type type = typeof(PostProcessProfile).Assembly.GetType("UnityEngine.Rendering.PostProcessing." + effect.GetValue("name"), false);
				if (type == null || !typeof(PostProcessEffectSettings).IsAssignableFrom(type)) {
					Debug.LogWarning("[TUFX] Unknown effect in " + profile.name + ": " + effect.GetValue("name"));
					continue;
				}
				PostProcessEffectSettings settings = profile.AddSettings(type);
				settings.Set("enabled", "true");
				foreach (ConfigNode.Value value in effect.values)
					if (value.name != "name" && !settings.Set(value.name, value.value))
						Debug.LogWarning("[TUFX] Unknown parameter " + value.name + " of " + type.Name + " in " + profile.name);
			}
			return profile;
		}

		private void OnDestroy()
		{
			if (ReferenceEquals(INSTANCE, this)) INSTANCE = null;
			if (layer != null) Destroy(layer);
			if (volume != null) Destroy(volume);
			if (CurrentProfile != null) {
				foreach (PostProcessEffectSettings s in CurrentProfile.settings) Destroy(s);
				Destroy(CurrentProfile);
			}
		}
	}
}
