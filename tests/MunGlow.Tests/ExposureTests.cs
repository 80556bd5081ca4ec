/*
 * Checks how native exposure adaptation and cinematic effects act on the TUFX flight profile. Host
 * runs print each frame's draw lines; Draw picks the first line for a named effect, or null when
 * none exists, and Value reads a number from it. Most tests compare a frame with MunGlow active
 * against one taken after Alt+M turns it off, when the profile's own values must return. The last
 * test calls TufxExposureAdapter directly on an AutoExposure built by Settings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace MunGlow.Tests
{
	/// <summary>MunGlow's native exposure adaptation and cinematic post-processing through TUFX's Post Processing Stack.</summary>
	public class ExposureTests
	{
		// The profile the TUFX stand-in selects for flight: AutoExposure speedUp 3, speedDown 1, Fixed, min -6, max 1, key 0.5.
		const string OwnExposure = "_KeyValue=0.5 _MaxLuminance=1 _MinLuminance=-6 _SpeedDown=1 _SpeedUp=3 keywords=EYE_ADAPTATION_FIXED";

		static string Draw(string frame, string effect)
		{
			// The trailing space keeps an effect name from matching a longer name that starts with
			// it.
			return frame.Split('\n').FirstOrDefault(l => l.StartsWith("draw " + effect + " ", StringComparison.Ordinal));
		}
		static float Value(string draw, string name)
		{
			// \S+ stops at the next space. A missing name leaves an empty group, float.Parse
			// throws, and the test fails.
			return float.Parse(Regex.Match(draw, name + @"=(\S+)").Groups[1].Value, CultureInfo.InvariantCulture);
		}

		[Fact]
		public void AutoExposureRendersAtMunGlowsSpeedsAndTheProfileGetsItsOwnValuesBack()
		{
			string log = new HostRun().Play("seconds 3\nframe\nkey Alt+M\nframe", "--mods TUFX");
			Assert.Contains("PPv2=True; nativeExposure=True", log);
			string[] frames = HostRun.Answers(log, "frame");
			// The active frame uses progressive adaptation at 2.4 up and 0.65 down, not the
			// profile's 3 and 1 with Fixed.
			Assert.Contains("_SpeedDown=0.65 _SpeedUp=2.4 keywords=EYE_ADAPTATION_PROGRESSIVE", Draw(frames[0], "AutoExposure"));
			Assert.EndsWith(OwnExposure, Draw(frames[1], "AutoExposure"));   // MunGlow off (Alt+M): the profile as TUFX has it
		}

		[Fact]
		public void AnotherTufxProfileIsLeftAlone()
		{
			string log = new HostRun("MUN_GLOW\n{\n\texposureProfile = Preset_TUFX\n\tdiagnosticLogging = true\n}\n").Play("seconds 6\nframe", "--mods TUFX");
			Assert.Contains("exposure=profile preserved: Blackrack_TUFX", log);
			Assert.EndsWith(OwnExposure, Draw(HostRun.Answers(log, "frame")[0], "AutoExposure"));
		}

		[Fact]
		public void EclipseRaisesTheMinimumLuminanceWithinTheRealismGainAndMunGlowOffUndoesIt()
		{
			HostRun run = new HostRun();
			// A gain of 2 with key 0.5 caps the raised minimum at log2(0.5 / 2) = -2.
			run.Write("GameData/MunGlow/Realism.cfg", "MUNGLOW_REALISM\n{\n\tmaximumEclipseGain = 2\n}\n");
			// A dim profile: the raised minimum passes its maximum, which is raised with it.
			run.Write("GameData/TUFX/Profiles/Blackrack_TUFX.cfg", "TUFX_PROFILE\n{\n\tname = Blackrack_TUFX\n\tEFFECT\n\t{\n\t\tname = AutoExposure\n" +
				"\t\tminLuminance = -8\n\t\tmaxLuminance = -7\n\t\tkeyValue = 0.5\n\t}\n}\n");
			string[] frames = HostRun.Answers(run.Play("seconds 5\nframe\nkey Alt+M\nframe", "--mods TUFX --moment eclipse"), "frame");
			string draw = Draw(frames[0], "AutoExposure");
			float min = Value(draw, "_MinLuminance");
			Assert.InRange(min, -6.99f, (float)Math.Log(0.5 / 2, 2));   // raised past -7, at most to log2(key / gain)
			// The raised minimum passes the profile's maximum of -7, so the maximum must follow it
			// to the same value.
			Assert.Equal(min, Value(draw, "_MaxLuminance"));
			Assert.Contains("_MaxLuminance=-7 _MinLuminance=-8 ", Draw(frames[1], "AutoExposure"));   // MunGlow off: the profile's own again
		}

		[Fact]
		public void CinematicBloomAndTonemappingAtNightOnlyDuringTheRender()
		{
			string log = new HostRun("MUN_GLOW\n{\n\tcinematicPostProcessing = true\n\tcinematicTonemapping = true\n\tpreserveTufxProfile = false\n}\n")
				.Play("seconds 3\nframe\nkey Alt+M\nframe", "--mods TUFX");
			string[] frames = HostRun.Answers(log, "frame");
			// EndsWith shows that intensity and threshold are the final fields of the Bloom line.
			Assert.EndsWith("_Intensity=0.08 _Threshold=1.1", Draw(frames[0], "Bloom"));
			Assert.EndsWith("keywords=TONEMAPPING_ACES", Draw(frames[0], "ColorGrading"));
			Assert.Null(Draw(frames[1], "Bloom"));          // MunGlow off: the effects it added are out of the profile again
			Assert.Null(Draw(frames[1], "ColorGrading"));
		}

		[Fact]
		public void CinematicPostProcessingLeavesASelectedTufxProfileAloneByDefault()
		{
			string log = new HostRun("MUN_GLOW\n{\n\tcinematicPostProcessing = true\n\tdiagnosticLogging = true\n}\n").Play("seconds 6\nframe", "--mods TUFX");
			Assert.Contains("post=TUFX profile preserved", log);
			Assert.Null(Draw(HostRun.Answers(log, "frame")[0], "Bloom"));
		}

		[Fact]
		public void WithoutTufxBothReportUnavailableAndNothingChanges()
		{
			string log = new HostRun("MUN_GLOW\n{\n\tcinematicPostProcessing = true\n\tdiagnosticLogging = true\n}\n").Play("seconds 6\nframe");
			Assert.Contains("PPv2=False; nativeExposure=False", log);
			Assert.Contains("post=unavailable: Post Processing Stack v2 not found", log);
			// In the active frame no draw may name a post-processing shader.
			Assert.DoesNotContain("PostProcessing/", HostRun.Answers(log, "frame")[0]);
		}

		/// <summary>
		/// Builds an AutoExposure holding the same values as the flight profile, with the enabled
		/// flag and luminance range passed in.
		/// </summary>
		static AutoExposure Settings(bool enabled, float min, float max)
		{
			AutoExposure s = new AutoExposure();
			s.enabled.value = enabled;
			s.minLuminance.value = min; s.maxLuminance.value = max; s.keyValue.value = 0.5f;
			s.speedUp.value = 3f; s.speedDown.value = 1f; s.eyeAdaptation.value = EyeAdaptation.Fixed;
			return s;
		}

		[Fact]
		public void DisabledNativeAutoExposureIsPreserved()
		{
			// The dusk callback always returns 1.0 for this adapter.
			TufxExposureAdapter adapter = new TufxExposureAdapter { EclipseDusk = () => 1.0 };
			AutoExposure s = Settings(false, -6f, 1f);
			// A disabled effect makes Begin return null. Its minimum, speeds and adaptation mode
			// must stay as built.
			Assert.Null(adapter.Begin(s, "Blackrack_TUFX", true, 0.1f, 0.1f));
			Assert.Equal("native auto exposure disabled; preserved", adapter.Status);
			Assert.Equal(new[] { -6f, 3f, 1f }, new[] { s.minLuminance.value, s.speedUp.value, s.speedDown.value });
			Assert.Equal(EyeAdaptation.Fixed, s.eyeAdaptation.value);
		}
	}
}
