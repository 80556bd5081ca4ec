/*
 * Runs the flight host with the EVE and Scatterer mods loaded and checks, from its printed log,
 * how the raymarched Kerbin cloud material is lit at night. Settings wraps values in a MUN_GLOW
 * node that a HostRun writes as the settings file. Clouds collects every draw line of that
 * material in print order, so index 0 belongs to the first frame printed. Value reads a key's
 * number or list from such a line, and TowardMun gives the direction toward the brightest
 * reflected light. Tests compare directions with Dot, where a value near 1 means two unit vectors
 * agree.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MunGlow.Tests
{
	/// <summary>EVE's raymarched clouds lit by the Mun through the EVE and Scatterer stand-ins, as a player sees them.</summary>
	public class CloudLightingTests
	{
		const string Mods = "--mods EVE,Scatterer";
		/// <summary>
		/// Both lines sit two tabs deep so they fit inside the CLOUD_LAYER and profile nodes that
		/// share them, and every node addresses the same Kerbin-clouds layer.
		/// </summary>
		const string Layer = "\t\tbody = Kerbin\n\t\tname = Kerbin-clouds\n";

		static string Settings(string values) { return "MUN_GLOW\n{\n" + values + "}\n"; }
		static string[] Clouds(string log) { return Regex.Matches(log, "material='Kerbin-clouds raymarched'[^\n]*").Select(m => m.Value).ToArray(); }
		static float[] Value(string draw, string key)
		{
			// The leading space keeps a key from matching inside a longer name. A parenthesised
			// value such as "RGBA(0, 0, 0, 1)" fills group 1 and a bare one such as "12" fills
			// group 2.
			Match m = Regex.Match(draw, " " + key + @"=(?:RGBA)?(?:\(([^)]*)\)|([^ ]+))");
			Assert.True(m.Success, key + " missing in " + draw);
			string text = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
			// Invariant culture makes '.' the decimal point on any machine, and the spaces after
			// commas are allowed as leading white space, so "0, 0, 0, 1" parses to four floats.
			return text.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
		}
		/// <summary>
		/// Only the first three components count, so an RGBA value or a 4-vector compares as its
		/// xyz part.
		/// </summary>
		static float Dot(float[] a, float[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
		/// <summary>Toward the brightest reflector the mod lights the ship with in the last frame printed (the Mun).</summary>
		static float[] TowardMun(string log)
		{
			// Sorting by the first intensity component and taking the last gives the brightest
			// line. Because the sort is stable, equal intensities resolve to the one printed
			// latest.
			string light = Regex.Matches(log, "light MunGlow reflected receiver light [^\n]*").Select(m => m.Value)
				.OrderBy(l => Value(l, "intensity")[0]).Last();
			// Each component is negated so the light's direction points back toward the reflector.
			return Value(light, "dir").Select(c => -c).ToArray();
		}

		[Fact]
		public void StartFindsEveAndScattererOrGoesOnWithoutThem()
		{
			string log = new HostRun().Play("frames 2", Mods);
			Assert.Contains("cloud hook: EVE=3.2.2.0; Scatterer=0.908.0.0", log);
			Assert.Contains("phaseAdapter=True; nativeLunarVolume=True", log);
			// Without the mods, the host must still start, report the hook as unavailable and fall
			// back to the aureole shader.
			string plain = new HostRun().Play("seconds 5\nframe");
			Assert.Contains("EVE/Scatterer cloud hook unavailable", plain);
			Assert.Contains("phaseAdapter=False", plain);
			Assert.Contains("shader=MunGlow/BodyAureole", plain);
		}

		[Fact]
		public void CloudProfilesTakePackThenSettingsThenSavedOverrides()
		{
			// Settings disable the layer and tint it red, a pack file sets referenceAltitude 4000,
			// and the saved profile re-enables it. Eligibility therefore comes from the profile,
			// the altitude from the pack, and the tint from settings.
			HostRun run = new HostRun(Settings("\tCLOUD_LAYER\n\t{\n" + Layer + "\t\treflectedTint = 1,0.5,0.5,1\n\t\tenabled = false\n\t}\n"));
			run.Write("GameData/SomePack/Clouds.cfg", "MUN_GLOW_CLOUD_LAYER\n{\n" + Layer + "\treferenceAltitude = 4000\n}\n");
			run.Write("GameData/MunGlow/CloudProfiles/Kerbin_Kerbin-clouds.cfg", "MUN_GLOW_CLOUD_LAYER_PROFILE\n{\n" + Layer + "\tenabled = true\n}\n");
			string log = run.Play("seconds 6\nframe", Mods);
			Assert.Contains("[MunGlow.Layer] Kerbin/Kerbin-clouds; eligible; referenceAltitude=4000; colour preserved=False", log);
			float[] colour = Value(Clouds(log).Last(), "_sunColor");
			// A tint of 1,0.5,0.5 makes red twice green. The 1.5 factor leaves margin, and green
			// above zero shows the light is on.
			Assert.True(colour[0] > 1.5f * colour[1] && colour[1] > 0f, "the tinted Mun light: " + string.Join(",", colour));
		}

		[Fact]
		public void AtNightTheCloudIsDrawnWithTheMunsLight()
		{
			HostRun run = new HostRun(Settings("\tCLOUD_LAYER\n\t{\n" + Layer + "\t\treflectedLightMarchSteps = 12\n\t}\n"));
			string log = run.Play("seconds 2\nframe\nseconds 4\nframe\nkey Alt+N\nset Show status = true\nwindow", Mods);
			string[] clouds = Clouds(log);
			// The frame at 2 s is still unlit, so it serves as the guard; the frame at 6 s carries
			// the Mun's light.
			string guard = clouds[0], lit = clouds[1];
			// Cutting the log at the last "> key" limits the search to lights printed by the
			// frames, not the window.
			float[] sun = Value(guard, "_SunDir"), mun = TowardMun(log.Substring(0, log.LastIndexOf("> key", StringComparison.Ordinal)));
			// In the guard frame both sun directions agree and point well below the horizon (y <
			// -0.5), while the colour stays black.
			Assert.True(Dot(Value(guard, "_Sun_WorldSunDir"), sun) > 0.999f && sun[1] < -0.5f, guard);
			Assert.Contains("_sunColor=RGBA(0, 0, 0, 1)", guard);
			Assert.True(Dot(Value(lit, "_Sun_WorldSunDir"), mun) > 0.99f, lit);
			Assert.True(Dot(Value(lit, "_SunDir"), mun) > 0.99f, lit);
			Assert.True(Value(lit, "_sunColor").Take(3).All(c => c > 1e-3f), lit);
			Assert.NotEqual(Value(guard, "directPhaseFunctionProperties"), Value(lit, "directPhaseFunctionProperties"));
			Assert.Equal(12f, Value(lit, "lightMarchSteps")[0]);
			// With 12 steps the product must be 1600, so stepSizeLight has to be about 133.3.
			Assert.Equal(1600f, Value(lit, "lightMarchSteps")[0] * Value(lit, "stepSizeLight")[0], 1);
			Assert.Contains("keywords=DISCRETE_LIGHT_SAMPLES_ON,LIGHT_VOLUME_OFF", lit);
			Assert.Contains("[Label] EVE raymarched materials lit: 1;", log);
		}

		[Fact]
		public void AfterEachRenderTheCloudHoldsScatterersValuesAgain()
		{
			string log = new HostRun().Play("seconds 2\nframe\nseconds 4\nframe\nkey Alt+N\nset Cloud lighting = false\nframes 1\nframe", Mods);
			string[] clouds = Clouds(log);
			Assert.NotEqual(clouds[0], clouds[1]);
			// Once cloud lighting is turned off, the next frame's draw line must match the first
			// frame's exactly, which shows every changed value was restored.
			Assert.Equal(clouds[0], clouds[2]);
			string day = Clouds(new HostRun().Play("seconds 6\nframe", Mods + " --moment day")).Last();
			Assert.Contains("_sunColor=RGBA(1, 1, 1, 1)", day);
			Assert.Contains("useEclipses=1 keywords=DISCRETE_LIGHT_SAMPLES_OFF,LIGHT_VOLUME_ON", day);
		}

		[Fact]
		public void LunarInterLayerShadowsBuildAndBindTheLunarLightVolume()
		{
			string log = new HostRun(Settings("\tlunarInterLayerShadows = true\n\tdiagnosticLogging = true\n")).Play("seconds 6\nframe", Mods);
			Assert.Contains("lunarVolume=source=Mun; layers=1;", log);
			Assert.Contains("keywords=DISCRETE_LIGHT_SAMPLES_ON,LIGHT_VOLUME_ON", Clouds(log).Last());
		}

		[Fact]
		public void CloudColumnsAndEveScreenAlphaFeedTheAureolesAndRims()
		{
			string log = new HostRun().Play("seconds 6\nframe", Mods);
			Assert.Contains("[MunGlow.EveScreen] EVE screen clouds: native alpha", log);
			Assert.Matches("shader=MunGlow/BodyAureole[^\n]*_MGCloudCount=1 ", log);
			Assert.Matches("shader=MunGlow/BodyAureole[^\n]*_MGColumn0='EVE cloud history", log);
		}

		[Fact]
		public void OceanGlintsRideScatterersOceanPassForTheFrame()
		{
			string log = new HostRun().Play("seconds 6\nframe\nkey Alt+N\nset Water highlights = false\nframes 1\nframe", Mods);
			int off = log.LastIndexOf("> frame", StringComparison.Ordinal);
			// off is where the last frame command starts. Glints appear only in frames before it
			// and are drawn with pass 3.
			Assert.Matches("renderer via 'MunGlow native reflected ocean glints'@AfterForwardOpaque[^\n]*_WorldSpaceLightPos0=[^\n]*pass=3", log.Substring(0, off));
			Assert.DoesNotContain("ocean glints'", log.Substring(off));
			Assert.Contains("(renderer via 'Scatterer ocean'@AfterForwardOpaque)", log.Substring(off));
		}

		[Fact]
		public void EclipseTabShowsTheScattererProbe()
		{
			string log = new HostRun().Play("seconds 1\nkey Alt+N\nclick Eclipse\nwindow", Mods);
			Assert.Contains("Scatterer: skyNodes=1, skyMaterials=1, nativeEclipses=0, first=Kerbin", log);
		}

		[Fact]
		public void ALayerAProfileDisablesKeepsScatterersLight()
		{
			string log = new HostRun(Settings("\tCLOUD_LAYER\n\t{\n" + Layer + "\t\tenabled = false\n\t}\n"))
				.Play("seconds 6\nframe\nkey Alt+N\nset Show status = true\nwindow", Mods);
			// Excluding the layer in settings alone leaves Scatterer's black sun and matching
			// directions, and the count line reports no patched material.
			Assert.Contains("Kerbin/Kerbin-clouds; user excluded;", log);
			string cloud = Clouds(log).Last();
			Assert.Contains("_sunColor=RGBA(0, 0, 0, 1)", cloud);
			Assert.True(Dot(Value(cloud, "_Sun_WorldSunDir"), Value(cloud, "_SunDir")) > 0.999f, cloud);
			Assert.Contains("EVE patched 0; raymarch candidates=1, shader matched=1", log);
		}
	}
}
