// Stand-in for Unity's Post Processing Stack v2 as TUFX ships it (UnityEngine.Rendering.PostProcessing), written for MunGlow's host; not Unity's or TUFX's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.PostProcessing
{
	/// <summary>A settings value: it counts only while overrideState is set, else the value it was created with.</summary>
	public abstract class ParameterOverride
	{
		public bool overrideState;
		internal abstract void KeepDefault();
		internal abstract void Parse(string text);
	}

	public class ParameterOverride<T> : ParameterOverride
	{
		public T value;
		private T defaultValue;
		/// <summary>The value the effect renders with.</summary>
		internal T Effective { get { return overrideState ? value : defaultValue; } }
		internal override void KeepDefault() { defaultValue = value; }
		internal override void Parse(string text)
		{
			Type type = typeof(T);
			value = (T)(type.IsEnum ? Enum.Parse(type, text.Trim(), true) : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture));
			overrideState = true;
		}
	}

	public sealed class FloatParameter : ParameterOverride<float> { }
	public sealed class BoolParameter : ParameterOverride<bool> { }
	public enum EyeAdaptation { Progressive, Fixed }
	public sealed class EyeAdaptationParameter : ParameterOverride<EyeAdaptation> { }
	public enum Tonemapper { None, Neutral, ACES, Custom }
	public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }

	/// <summary>One effect's settings in a profile; rendered while active and enabled.</summary>
	public abstract class PostProcessEffectSettings : Object
	{
		public bool active = true;
		public BoolParameter enabled = new BoolParameter { value = false };

		// The derived fields are initialised before this runs: their values are the defaults.
		protected PostProcessEffectSettings()
		{
			name = GetType().Name;
			foreach (ParameterOverride p in Parameters()) p.KeepDefault();
		}

		internal IEnumerable<ParameterOverride> Parameters()
		{
			foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				if (typeof(ParameterOverride).IsAssignableFrom(field.FieldType) && field.GetValue(this) is ParameterOverride p) yield return p;
		}

		/// <summary>Sets the named parameter from config text (and marks it overridden); false if there is none.</summary>
		internal bool Set(string parameter, string text)
		{
			FieldInfo field = GetType().GetField(parameter, BindingFlags.Public | BindingFlags.Instance);
			if (field == null || !(field.GetValue(this) is ParameterOverride p)) return false;
			p.Parse(text);
			return true;
		}
	}

	public sealed class AutoExposure : PostProcessEffectSettings
	{
		public FloatParameter minLuminance = new FloatParameter { value = 0f };
		public FloatParameter maxLuminance = new FloatParameter { value = 0f };
		public FloatParameter keyValue = new FloatParameter { value = 1f };
		public EyeAdaptationParameter eyeAdaptation = new EyeAdaptationParameter { value = EyeAdaptation.Progressive };
		public FloatParameter speedUp = new FloatParameter { value = 2f };
		public FloatParameter speedDown = new FloatParameter { value = 1f };
	}

	public sealed class Bloom : PostProcessEffectSettings
	{
		public FloatParameter intensity = new FloatParameter { value = 0f };
		public FloatParameter threshold = new FloatParameter { value = 1f };
	}

	public sealed class ColorGrading : PostProcessEffectSettings
	{
		public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
	}

	/// <summary>The effects' settings that a volume gives the layer.</summary>
	public sealed class PostProcessProfile : Object
	{
		public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

		public PostProcessEffectSettings AddSettings(Type type)
		{
			foreach (PostProcessEffectSettings s in settings)
				if (s.GetType() == type) throw new InvalidOperationException("effect already exists in the profile: " + type.Name);
			PostProcessEffectSettings added = (PostProcessEffectSettings)Activator.CreateInstance(type);
			settings.Add(added);
			return added;
		}
	}

	/// <summary>Gives the layer on the same camera its profile.</summary>
	public sealed class PostProcessVolume : MonoBehaviour
	{
		public PostProcessProfile sharedProfile;
	}

	public sealed class PostProcessRenderContext
	{
		public Camera camera;
	}

	public abstract class PostProcessEffectRenderer<T> where T : PostProcessEffectSettings
	{
		public T settings { get; internal set; }
		public abstract void Render(PostProcessRenderContext context);
	}

	/// <summary>Adapts the exposure to the scene's luminance histogram, with the settings as they are while it renders.</summary>
	public sealed class AutoExposureRenderer : PostProcessEffectRenderer<AutoExposure>
	{
		private Material material;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Render(PostProcessRenderContext context)
		{
			if (material == null) material = PostProcessLayer.EffectMaterial("AutoExposure");
			material.SetFloat("_MinLuminance", settings.minLuminance.Effective);
			material.SetFloat("_MaxLuminance", settings.maxLuminance.Effective);
			material.SetFloat("_KeyValue", settings.keyValue.Effective);
			material.SetFloat("_SpeedUp", settings.speedUp.Effective);
			material.SetFloat("_SpeedDown", settings.speedDown.Effective);
			bool progressive = settings.eyeAdaptation.Effective == EyeAdaptation.Progressive;
			material.DisableKeyword(progressive ? "EYE_ADAPTATION_FIXED" : "EYE_ADAPTATION_PROGRESSIVE");
			material.EnableKeyword(progressive ? "EYE_ADAPTATION_PROGRESSIVE" : "EYE_ADAPTATION_FIXED");
			context.camera.RecordDraw("AutoExposure", material);
		}
	}

	/// <summary>On a camera: while it renders, runs the effects of the profile its volume gives (auto exposure, bloom,
	/// tonemapping) and records each in the camera's frame with the values at that moment.</summary>
	public sealed class PostProcessLayer : MonoBehaviour
	{
		private readonly AutoExposureRenderer autoExposure = new AutoExposureRenderer();
		private Material bloom, grading;

		internal static Material EffectMaterial(string effect)
		{
			string shader = "Hidden/PostProcessing/" + effect;
			return new Material(Shader.Find(shader) ?? Shader.Register(shader)) { name = effect };
		}

		private void OnPostRender()
		{
			Camera camera = GetComponent<Camera>();
			PostProcessVolume volume = GetComponent<PostProcessVolume>();
			if (camera == null || volume == null || !volume.enabled || volume.sharedProfile == null) return;
			PostProcessRenderContext context = new PostProcessRenderContext { camera = camera };
			foreach (PostProcessEffectSettings effect in volume.sharedProfile.settings.ToArray()) {
				if (effect == null || !effect.active || !effect.enabled.Effective) continue;
				if (effect is AutoExposure exposure) {
					autoExposure.settings = exposure;
					autoExposure.Render(context);
				} else if (effect is Bloom b && b.intensity.Effective > 0f) {
					if (bloom == null) bloom = EffectMaterial("Bloom");
					bloom.SetFloat("_Intensity", b.intensity.Effective);
					bloom.SetFloat("_Threshold", b.threshold.Effective);
					camera.RecordDraw("Bloom", bloom);
				} else if (effect is ColorGrading g) {
					if (grading == null) grading = EffectMaterial("ColorGrading");
					foreach (string mode in Enum.GetNames(typeof(Tonemapper))) grading.DisableKeyword("TONEMAPPING_" + mode.ToUpperInvariant());
					grading.EnableKeyword("TONEMAPPING_" + g.tonemapper.Effective.ToString().ToUpperInvariant());
					camera.RecordDraw("ColorGrading", grading);
				}
			}
		}
	}
}
