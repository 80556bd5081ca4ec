/*
 * Checks the mod's lighting in two ways. Most tests start a HostRun, with or without a settings
 * text or pack files, play a script of commands (seconds, frame, key, click, window) and search
 * the returned log, using HostRun.Answers to take the replies to one command. ReceiverLights and
 * OverlayBrightness pull numbers out of those frame dumps. Solve instead builds a small system in
 * this process with CatalogueTests.NewGame and Body and ticks an AutoLighting once, and the last
 * test calls GlowPhysics' functions directly.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace MunGlow.Tests
{
	/// <summary>The catalogue, the reflected-light solver, the body discs, the ship light, the keys and the diagnostics.</summary>
	public class AutomaticLightingTests
	{
		/// <summary>
		/// Each match becomes {red, green, blue, intensity}, and [^)]* skips the alpha. [-\d.E]+
		/// also accepts signs and exponents such as 1.5E-05, and the invariant culture makes the
		/// dot the decimal point in any locale; for example color=RGBA(0.2, 0.4, 1, 1)
		/// intensity=0.3 gives {0.2, 0.4, 1, 0.3}.
		/// </summary>
		private static List<float[]> ReceiverLights(string frame)
		{
			return Regex.Matches(frame, @"light MunGlow reflected receiver light \w+ color=RGBA\(([-\d.E]+), ([-\d.E]+), ([-\d.E]+), [^)]*\) intensity=([-\d.E]+)")
				.Select(m => Enumerable.Range(1, 4).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray()).ToList();
		}

		/// <summary>
		/// [^\n]* keeps the brightness on the same line as the overlay shader, and a frame without
		/// that shader reads as 0, so a missing overlay makes the night check fail rather than
		/// throw.
		/// </summary>
		private static float OverlayBrightness(string frame)
		{
			Match m = Regex.Match(frame, @"shader=MunGlow/ReflectedSurface [^\n]*_Brightness=([-\d.E]+)");
			return m.Success ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0f;
		}

		[Fact]
		public void AtNightTheMunLightsTheShipAndItsDiscButNotByDay()
		{
			string night = new HostRun().Play("seconds 3\nframe\nframe Camera ScaledSpace");
			Assert.Contains("[MunGlow.Auto] 1 stars, 3 reflectors", night);
			Assert.Contains("[MunGlow.Surface.R3.2] Ready", night);
			Assert.Contains("[MunGlow.Geometry] Mun; ", night);
			Assert.True(OverlayBrightness(HostRun.Answers(night, "frame Camera ScaledSpace").Last()) > 0f);
			List<float[]> lights = ReceiverLights(HostRun.Answers(night, "frame").Last());
			Assert.NotEmpty(lights);
			// The Mun's light must point roughly along (-0.5, -0.7, -0.3); only the first digit of
			// each component is pinned.
			Assert.Matches(@"receiver light Directional [^\n]*dir=\(-0\.5\d+, -0\.7\d+, -0\.3\d+\)", night);

			// The same script at the day moment must give no receiver light and no overlay.
			string day = new HostRun().Play("seconds 3\nframe\nframe Camera ScaledSpace", "--moment day");
			Assert.Empty(ReceiverLights(HostRun.Answers(day, "frame").Last()));
			Assert.DoesNotContain("MunGlow/ReflectedSurface", HostRun.Answers(day, "frame Camera ScaledSpace").Last());
		}

		[Fact]
		public void AColourGivenInTheSettingsTintsTheMunsLight()
		{
			string log = new HostRun("MUN_GLOW\n{\n\tBODY\n\t{\n\t\tname = Mun\n\t\tcolour = 0.2,0.4,1,1\n\t}\n}\n").Play("seconds 3\nframe");
			// The brightest light, by the intensity in element 3, is taken as the Mun's; blue at
			// more than twice red shows the tint from the BODY node in the settings.
			float[] mun = ReceiverLights(HostRun.Answers(log, "frame").Last()).OrderByDescending(l => l[3]).First();
			Assert.True(mun[2] > mun[0] * 2f, "the Mun's light should be blue: " + string.Join(",", mun));
		}

		[Fact]
		public void ABodysLightTakesTheColourOfItsSurfaceTextureUnlessAPackGivesOne()
		{
			HostRun run = new HostRun();
			run.Write("GameData/Pack/Mun.cfg", "MUN_GLOW_BODY\n{\n\tname = Mun\n\tcolour = 0.2,0.4,1,1\n}\n");
			string log = run.Play("seconds 3\ntoolbar\nclick Bodies\nclick Body: Mun\nclick Minmus\nframes 1\nwindow\nframe");
			// The host paints Minmus (0.55, 0.65, 0.6): the tab shows that colour over its brightest channel.
			string window = HostRun.Answers(log, "window").Last();
			// Dividing by the brightest channel gives 0.55/0.65 ≈ 0.846, 0.65/0.65 = 1 and
			// 0.6/0.65 ≈ 0.923; (.*\n){2} skips the two lines between one slider and the next.
			Assert.Matches(@"\[Slider\] R = 0\.84\d*\n(.*\n){2}\s*\[Slider\] G = 1\n(.*\n){2}\s*\[Slider\] B = 0\.92", window);
			// Sorted by rising intensity, the dimmer light is taken as Minmus's and the next as
			// the Mun's.
			List<float[]> lights = ReceiverLights(HostRun.Answers(log, "frame").Last()).OrderBy(l => l[3]).ToList();
			Assert.True(lights[0][1] > lights[0][0] && lights[0][1] > lights[0][2], "Minmus's light should be green: " + string.Join(",", lights[0]));
			Assert.True(lights[1][2] > lights[1][0] * 2f, "the Mun's light should be the pack's blue: " + string.Join(",", lights[1]));
		}

		[Fact]
		public void AltKeysSwitchTheDiscsTheAtmosphericColourAndMunGlow()
		{
			string log = new HostRun().Play("seconds 3\nframe\nkey Alt+K\nframe Camera ScaledSpace\nkey Alt+K\nframe Camera ScaledSpace\n" +
				"key Alt+J\nseconds 1\nframe\nkey Alt+M\nframe\nframe Camera ScaledSpace\nkey Alt+M\nseconds 1\nframe\nframe Camera ScaledSpace");
			// Alt+K comes before scaled[0] and again before scaled[1], so the discs go off and
			// come back; Alt+M comes before scaled[2] and again before scaled[3], so the overlay
			// follows MunGlow going off and on.
			string[] scaled = HostRun.Answers(log, "frame Camera ScaledSpace");
			Assert.DoesNotContain("ReflectedSurface", scaled[0]);
			Assert.Contains("ReflectedSurface", scaled[1]);
			Assert.DoesNotContain("ReflectedSurface", scaled[2]);
			Assert.Contains("ReflectedSurface", scaled[3]);
			// flight[0] comes before any key. flight[1] follows Alt+J, so its strongest light's
			// blue must differ. flight[2] follows the first Alt+M and flight[3] the second.
			string[] flight = HostRun.Answers(log, "frame");
			float[] tinted = ReceiverLights(flight[0]).OrderByDescending(l => l[3]).First();
			float[] plain = ReceiverLights(flight[1]).OrderByDescending(l => l[3]).First();
			Assert.NotEqual(tinted[2], plain[2]);
			Assert.Empty(ReceiverLights(flight[2]));
			Assert.NotEmpty(ReceiverLights(flight[3]));
		}

		[Fact]
		public void DiagnosticsAreLoggedEveryFiveSecondsAndTheSnapshotIsWritten()
		{
			HostRun run = new HostRun("MUN_GLOW\n{\n\tdiagnosticLogging = true\n\twriteDiagnosticSnapshot = true\n}\n");
			// With a log line every five seconds, 11 seconds give one at 5 and one at 10, hence
			// the count of 2.
			string log = run.Play("seconds 11");
			Assert.Equal(2, Regex.Matches(log, @"\[MunGlow.Auto\] Kerbin \| stars 1 \| enhanced discs 2 \| cloud source Mun").Count);
			ConfigNode snapshot = ConfigNode.Parse(run.GameFile("GameData/MunGlow/Diagnostics.cfg")).GetNode("MUN_GLOW_DIAGNOSTICS");
			Assert.Equal("Kerbin", snapshot.GetValue("observerBody"));
			Assert.StartsWith("sources=Mun,Minmus", snapshot.GetValue("receivers"));
		}

		[Fact]
		public void PlanetPackMistakesAreReportedWithTheNearKey()
		{
			HostRun run = new HostRun();
			// There are four mistakes: a misspelt key, a key with no near match, a body that
			// doesn't exist and a cloud layer that names no EVE layer. The label counts them as
			// warnings=4 and counts both bodies, Eelo included.
			run.Write("GameData/Pack/pack.cfg", "MUN_GLOW_BODY\n{\n\tname = Mun\n\talbedoo = 0.2\n\tsparkle = 1\n}\nMUN_GLOW_BODY\n{\n\tname = Eelo\n}\n" +
				"MUN_GLOW_CLOUD_LAYER\n{\n\tbody = Kerbin\n\tname = nothing\n}\n");
			string log = run.Play("seconds 1\ntoolbar\nclick Bodies\nwindow");
			// The location is the pack file's path without its extension, followed by the body
			// name.
			Assert.Contains("[WRN] [MunGlow.Pack] Pack/pack/Mun: unknown key 'albedoo' in MUN_GLOW_BODY (did you mean 'albedo'?)", log);
			Assert.Contains("unknown key 'sparkle' in MUN_GLOW_BODY\n", log); // nothing near it to suggest
			Assert.Contains("no celestial body named 'Eelo'", log);
			Assert.Contains("cloud layer 'Kerbin/nothing': no EVE layer", log);
			Assert.Contains("[Label] 2 planet-pack bodies, 1 cloud-layer overrides from Pack/pack; warnings=4", HostRun.Answers(log, "window").Last());
		}

		/// <summary>A small system in this process: the Sun, Kerbin with air, the Mun and a vessel at Kerbin's surface.</summary>
		private static AutoLighting Solve(Vector3d sunDirection, Vector3d munDirection)
		{
			// NewGame empties the body list and reloads the database, so bodies from an earlier
			// test don't reach this solve.
			CatalogueTests.NewGame();
			HighLogic.LoadScene(GameScenes.FLIGHT);
			// Kerbin's centre sits 600080 m below the origin, so the origin is 80 m above its
			// 600000 m surface along +y.
			Vector3d kerbin = new Vector3d(0, -600080, 0);
			CelestialBody sun = CatalogueTests.Body("Sun", 2.616e8, pqs: false);
			sun.transform.position = kerbin + sunDirection.normalized * 13599840256.0;
			CelestialBody home = CatalogueTests.Body("Kerbin", 600000, atmosphere: true);
			home.transform.position = kerbin;
			home.atmosphereDepth = 70000;
			home.atmospherePressureSeaLevel = 101.325;
			CelestialBody mun = CatalogueTests.Body("Mun", 200000);
			mun.transform.position = kerbin + munDirection.normalized * 12000000.0;
			// Kerbin and the Mun each get a scaled body with a renderer; the Sun gets none.
			foreach (CelestialBody body in new[] { home, mun }) {
				body.scaledBody = new GameObject(body.name + " scaled");
				body.scaledBody.AddComponent<MeshRenderer>();
			}
			Vessel vessel = new GameObject("vessel").AddComponent<Vessel>();
			vessel.mainBody = home;
			FlightGlobals.ActiveVessel = vessel;
			// The flight camera and surface-colour sampling are turned off here. One Configure
			// with no settings node and one Tick produce the state the tests read.
			AutoLighting lighting = new AutoLighting { UseFlightCamera = false, SampleSurfaceColour = false };
			lighting.Configure(null);
			lighting.Tick();
			return lighting;
		}

		[Fact]
		public void AMunBehindKerbinIsNoReflectedSource()
		{
			// Both directions have a negative y. The Sun therefore lights Kerbin's far side, and
			// the Mun, 12000000 m out, lies far below the origin's horizon: the line from the
			// origin to it runs down through Kerbin, so there is no visible body and no cloud
			// source.
			AutoLighting behindKerbin = Solve(new Vector3d(-0.2, -0.9, -0.4), new Vector3d(0.5, -0.8, 0.3));
			Assert.Empty(behindKerbin.VisibleBodies);
			Assert.Null(behindKerbin.Cloud);
		}

		[Fact]
		public void SourceSwitchNeedsTheMarginAndDiscHighlightsStayUnderTheCeiling()
		{
			// With a margin of 0.25, a candidate 20% brighter (1.2 against 1.0) does not replace
			// the source and one 30% brighter does; from a current value of 0, a brighter
			// candidate does.
			Assert.False(GlowPhysics.ReplaceSource(1.0, 1.2, 0.25));
			Assert.True(GlowPhysics.ReplaceSource(1.0, 1.3, 0.25));
			Assert.True(GlowPhysics.ReplaceSource(0.0, 0.1, 0.25));
			// A peak of 0.8, under 1.0, is left unscaled.
			Assert.Equal(1.0, GlowPhysics.HighlightScale(0.8, 1.0, 1.5), 6);
			double previous = 0;
			// As the peak rises, the scaled peak must never fall and never pass the ceiling of
			// 1.5.
			foreach (double peak in new[] { 1.2, 2.0, 10.0, 1000.0 }) {
				double limited = peak * GlowPhysics.HighlightScale(peak, 1.0, 1.5);
				Assert.InRange(limited, previous, 1.5);
				previous = limited;
			}
		}
	}
}
