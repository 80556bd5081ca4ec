/*
 * Checks solar eclipses, the cloud-mask test, body aureoles and night cloud rims in two ways. Most
 * tests play the flight host through HostRun and read the answers it printed for window and frame
 * commands. The last test builds a Sun-Kerbin-Mun scene in this process with Sky and asks
 * CinematicLightEffects directly which body eclipses the Sun. Number pulls a pattern's first
 * capture as an invariant-culture double and fails the test when nothing matches. The shader and
 * angular-radius strings are searched for in frame output.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace MunGlow.Tests
{
	/// <summary>Solar eclipses (real and simulated), the cloud-mask test, body aureoles and night cloud rims.</summary>
	public class EclipseAndAureoleTests
	{
		const string Composite = "shader=MunGlow/SolarEclipseComposite";
		const string Aureole = "shader=MunGlow/BodyAureole";
		/// <summary>
		/// These are prefixes, so the Mun's 0.0174 rad matches MunRadius while Minmus's 0.00128 rad
		/// matches only MinmusRadius.
		/// </summary>
		const string MunRadius = "_MGAngularRadius=0.017", MinmusRadius = "_MGAngularRadius=0.0012";

		static double Number(string text, string pattern)
		{
			Match match = Regex.Match(text, pattern);
			Assert.True(match.Success, "no match for " + pattern);
			// Only group 1 is read, so every pattern must capture its number in its first group.
			return double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
		}

		// ---- the jobs, through the flight scene ----------------------------------------------------------

		[Fact]
		public void AtTheEclipseMomentTheTabNamesTheMunAndTheFlightCameraDrawsTheComposite()
		{
			HostRun run = new HostRun();
			// The Kerbin sky colour 0,0.5,1 is what the composite later receives, scaled.
			run.Write("GameData/Pack/Realism.cfg", "MUNGLOW_REALISM\n{\n\tBODY\n\t{\n\t\tname = Kerbin\n\t\tskyColour = 0,0.5,1\n\t}\n}\n");
			run.Play("seconds 5\ntoolbar\nclick Eclipse\nwindow\nframe", "--moment eclipse");
			string window = HostRun.Answers(run.Output, "window").Last(), frame = HostRun.Answers(run.Output, "frame").Last();
			Assert.Contains("Occulter: Mun", window);
			// The window prints a percentage, and dividing by 100 gives the fraction that the
			// frame's obscuration must equal.
			double overlap = Number(window, @"Actual overlap: ([0-9.]+)%") / 100.0;
			Assert.InRange(overlap, 0.5, 1.0);
			// Sun 261600 km at 13.6e6 km, the Mun 200 km at about 11450 km: real sizes, an annular phase.
			double sun = Number(window, @"Real Sun diameter: ([0-9.]+)°"), mun = Number(window, @"Real body diameter: ([0-9.]+)°");
			Assert.InRange(sun, 2.20, 2.21);
			Assert.InRange(mun, 1.98, 2.01);
			Assert.Contains("phase=annular", window);
			Assert.Contains(Composite, frame);
			Assert.Equal(overlap, Number(frame, @"_MGEclipseObscuration=([0-9.E-]+)"), 3);
			// A diameter in degrees becomes a radius in radians as d·π/360, for example 2.2045°
			// gives about 0.01924 rad.
			Assert.Equal(sun * Math.PI / 360.0, Number(frame, @"_MGEclipseSunRadius=([0-9.E-]+)"), 4);
			Assert.Equal(mun * Math.PI / 360.0, Number(frame, @"_MGEclipseMoonRadius=([0-9.E-]+)"), 4);
			Assert.Equal(1.0, Number(frame, @"_MGEclipseAnnular=([0-9.]+)"));
			// The player's sky colour from MUNGLOW_REALISM, scaled by the zenith colour's peak (0.3).
			Assert.Contains("_MGEclipseSkyColour=RGBA(0, 0.15, 0.3, 0.3)", frame);
		}

		[Fact]
		public void SimulatedEclipseShowsTheRequestedOverlapUntilExitAndIsNeverSaved()
		{
			// The simulation moves the body in front of the Sun, so the Sun has to be up: by day, the Mun up too.
			HostRun run = new HostRun();
			// The script shows 50 % with the Mun, asks for 100 %, switches the preview to Minmus,
			// then exits the simulation and saves.
			run.Play("seconds 5\ntoolbar\nclick Eclipse\nset Simulate eclipse (temporarily) = True\nset Requested overlap = 0.5\nseconds 1\n" +
				"window\nframe\nset Requested overlap = 1\nclick Preview body: Mun\nclick Minmus\nframes 1\nwindow\n" +
				"click Exit simulation\nseconds 1\nframe\nclick Save\nframes 2", "--moment day");
			string[] windows = HostRun.Answers(run.Output, "window");
			string during = HostRun.Answers(run.Output, "frame")[0];
			Assert.Contains("Shown overlap: 50.00%", windows[0]);
			Assert.Contains("Occulter: Mun", windows[0]);
			// The simulation changes only the shown overlap; the real geometry still has no
			// eclipse.
			Assert.Contains("Actual overlap: 0.00%", windows[0]);
			Assert.Contains(Composite, during);
			Assert.Equal(0.5, Number(during, @"_MGEclipseObscuration=([0-9.E-]+)"), 3);
			// Asked for all of it, Minmus covers no more than its real size lets it: (0.1469° / 2.2045°)².
			Assert.Contains("Occulter: Minmus", windows[1]);
			Assert.Contains("Shown overlap: 0.44%", windows[1]);
			Assert.DoesNotContain(Composite, HostRun.Answers(run.Output, "frame").Last());
			string settings = run.GameFile("GameData/MunGlow/Settings.cfg");
			Assert.NotNull(settings);
			// The check ignores case, so no preview or simulation word of any casing may reach the
			// saved settings.
			Assert.DoesNotMatch("(?i)preview|simulat", settings);
		}

		[Fact]
		public void CloudMaskTestLiftsTheCloudMaskForTwelveSecondsAndEndsByItself()
		{
			HostRun run = new HostRun();
			// Frames come before the click, 6 s after it, and 13 s after it. The last is past the
			// 12 s test, so the mask must be back.
			run.Play("seconds 5\ntoolbar\nclick Eclipse\nframe\nclick Test: 12 seconds without solar cloud mask\nseconds 6\nwindow\nframe\nseconds 7\nwindow\nframe",
				"--moment eclipse --mods EVE,Scatterer");
			Assert.Contains("[MunGlow.CoronaProbe] START", run.Output);
			string[] frames = HostRun.Answers(run.Output, "frame"), windows = HostRun.Answers(run.Output, "window");
			const string Mask = @"_MGEclipseCloudAttenuation=([0-9.]+)";
			Assert.Equal(1.0, Number(frames[0], Mask));
			Assert.Equal(0.0, Number(frames[1], Mask));
			Assert.Contains("[Button] Stop cloud-mask test", windows[0]);
			// About 6 s have passed, so roughly 6 s remain; the 5 to 7 range absorbs timing
			// jitter.
			Assert.InRange(Number(windows[0], @"automatic restore in ([0-9.]+) s"), 5.0, 7.0);
			Assert.Equal(1.0, Number(frames[2], Mask));
			Assert.Contains("[Button] Test: 12 seconds without solar cloud mask", windows[1]);
			Assert.DoesNotContain("automatic restore in", windows[1]);
		}

		[Fact]
		public void DuringTheEclipseEveCloudSunlightIsDimmedAndTinted()
		{
			HostRun run = new HostRun();
			string frame = HostRun.Answers(run.Play("seconds 6\nframe", "--moment eclipse --mods EVE,Scatterer"), "frame").Last();
			// Red, green and blue are captured from the EVE volume draw that has its own eclipse
			// handling off.
			Match clouds = Regex.Match(frame, @"draw EVE volume [^\n]*_sunColor=RGBA\(([0-9.E-]+), ([0-9.E-]+), ([0-9.E-]+),[^\n]*useEclipses=0");
			Assert.True(clouds.Success, "no eclipse-lit EVE volume in the frame");
			// Scatterer's sunlight is white with the Sun high; about 82 % of the disc is covered.
			double r = double.Parse(clouds.Groups[1].Value, CultureInfo.InvariantCulture), g = double.Parse(clouds.Groups[2].Value, CultureInfo.InvariantCulture),
				b = double.Parse(clouds.Groups[3].Value, CultureInfo.InvariantCulture);
			foreach (double channel in new[] { r, g, b }) Assert.InRange(channel, 0.1, 0.45);
			// A spread of more than 0.005 between channels shows a coloured light rather than
			// plain grey dimming.
			Assert.True(Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 0.005, "the eclipse light is not tinted");
		}

		[Fact]
		public void NightCloudRimsFollowTheBrightestSourceOrAllOfThemOnceEveIsReady()
		{
			// A rim is an aureole draw in array-column mode 3, and its angular radius is captured.
			const string Rim = @"shader=MunGlow/BodyAureole queue=\d+ _MGAngularRadius=([0-9.]+) [^\n]*_MGUseArrayColumns=3 ";
			HostRun run = new HostRun();
			run.Play("seconds 5\nframe\ntoolbar\nclick Glow\nset All visible reflected sources = True\nseconds 1\nframe\nwindow", "--mods EVE,Scatterer");
			string[] frames = HostRun.Answers(run.Output, "frame");
			Match brightest = Regex.Match(frames[0], Rim);
			Assert.True(brightest.Success, "no night cloud rim");
			Assert.Single(Regex.Matches(frames[0], Rim));
			// The range 0.0170 to 0.0178 holds the Mun's about 0.0174 rad but not Minmus's about
			// 0.0013 rad.
			Assert.InRange(double.Parse(brightest.Groups[1].Value, CultureInfo.InvariantCulture), 0.0170, 0.0178); // the Mun, not Minmus
			// After all visible sources are enabled, each of the two bodies gets its own rim.
			Assert.Equal(2, Regex.Matches(frames[1], Rim).Count);
			Assert.Contains("night cloud rims: Mun, Minmus", HostRun.Answers(run.Output, "window").Last());
		}

		[Fact]
		public void AtNightInTheAirEachReflectedSourceHasAnAureoleUntilItsModeIsOff()
		{
			HostRun run = new HostRun();
			run.Play("seconds 5\nframe\ntoolbar\nclick Bodies\nclick Off\nseconds 1\nframe");
			string[] frames = HostRun.Answers(run.Output, "frame");
			string before = frames[0], after = frames[1];
			// The Mun (angular radius about 0.0174 rad) and Minmus (0.00128 rad) are up.
			Assert.Equal(2, Regex.Matches(before, Regex.Escape(Aureole)).Count);
			Assert.DoesNotContain("_MGUseArrayColumns=3", before); // no cloud rims without EVE's clouds
			Assert.Contains(MunRadius, before);
			Assert.Single(Regex.Matches(after, Regex.Escape(Aureole)));
			// After the mode is set to Off, the Mun's aureole is gone and only Minmus's remains.
			Assert.DoesNotContain(MunRadius, after);
			Assert.Contains(MinmusRadius, after);
		}

		[Fact]
		public void AboveTheAirAureolesAreOffOnlyWhileAtmosphereOnlyIsOn()
		{
			// The three frames are taken at 100000 m with atmosphere-only on, then with it off,
			// then with it on again at 80 m.
			string log = new HostRun().Play("seconds 5\ntoolbar\nset Show status = True\naltitude 100000\nseconds 1\nwindow\nframe\n"
				+ "click Glow\nset Atmosphere only = False\nseconds 1\nframe\nset Atmosphere only = True\naltitude 80\nseconds 1\nframe");
			string[] frames = HostRun.Answers(log, "frame");
			Assert.Contains("[Label] vacuum: atmospheric aureole OFF", HostRun.Answers(log, "window")[0]);
			Assert.DoesNotContain(Aureole, frames[0]);
			Assert.Equal(2, Regex.Matches(frames[1], Regex.Escape(Aureole)).Count);
			Assert.Equal(2, Regex.Matches(frames[2], Regex.Escape(Aureole)).Count);
		}

		// ---- the rules they rest on -------------------------------------------------------------------------

		[Fact]
		public void AureoleWidthFollowsEachBodysModeAndSize()
		{
			// A global width of 2 applies to both bodies. The Mun uses Original at size 3 (3 / 2 ·
			// 2 = 3), and Minmus uses Soft at 0.5 (0.5 · 2 = 1).
			HostRun run = new HostRun("MUN_GLOW\n{\n\taureoleWidth = 2\n" +
				"\tCLOUD_HALO\n\t{\n\t\tname = Mun\n\t\tmode = Original\n\t\tsize = 3\n\t}\n" +
				"\tCLOUD_HALO\n\t{\n\t\tname = Minmus\n\t\tmode = Soft\n\t\tsize = 0.5\n\t}\n}\n");
			string frame = HostRun.Answers(run.Play("seconds 5\nframe"), "frame").Last();
			// Original halves the size; Soft keeps it; both times the global width.
			Assert.Matches(MunRadius + @"\d* [^\n]*_MGHaloWidth=3 ", frame);
			Assert.Matches(MinmusRadius + @"\d* [^\n]*_MGHaloWidth=1 ", frame);
		}

		/// <summary>A small Sun-Kerbin-Mun sky in this process, the observer 80 m up at the origin.</summary>
		sealed class Sky
		{
			/// <summary>
			/// Distances are in metres and match the expected coverage computed in the eclipse
			/// test.
			/// </summary>
			const double SunDistance = 13599840256, MunDistance = 11456000;
			public readonly CelestialBody Sun, Kerbin, Mun, Minmus;
			readonly Camera view;
			readonly AutoLighting lighting = new AutoLighting();

			public Sky()
			{
				string root = CatalogueTests.NewGame();
				string bundle = "GameData/MunGlow/Assets/munglow-cinematic-windows.bundle";
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, bundle)));
				// The asset bundle is copied from the test output into the new game folder's
				// GameData.
				File.Copy(Path.Combine(AppContext.BaseDirectory, bundle), Path.Combine(root, bundle));
				Sun = CatalogueTests.Body("Sun", 261600000, pqs: false);
				Sun.isStar = true;
				Kerbin = CatalogueTests.Body("Kerbin", 600000, atmosphere: true);
				Kerbin.atmosphereDepth = 70000;
				// Kerbin's centre sits 600080 m below the origin, so with a 600000 m radius the
				// observer is 80 m above its surface.
				Kerbin.transform.position = new Vector3(0f, -600080f, 0f);
				Mun = CatalogueTests.Body("Mun", 200000);
				Minmus = CatalogueTests.Body("Minmus", 60000);
				Mun.referenceBody = Minmus.referenceBody = Kerbin;
				view = new GameObject("Camera 00").AddComponent<Camera>();
				// Lighting is configured without input, and Kerbin is set as its host.
				lighting.Configure(null);
				lighting.Host = Kerbin;
			}

			/// <summary>Places the Sun at an elevation (degrees) and a body along a direction at a distance, then prepares one frame.</summary>
			public CinematicLightEffects Look(double sunElevation, CelestialBody body, Vector3d bodyDirection, double bodyDistance)
			{
				Sun.transform.position = Elevation(sunElevation) * SunDistance;
				// The direction is normalised, so only bodyDistance sets the range.
				body.transform.position = bodyDirection.normalized * bodyDistance;
				CinematicLightEffects effects = new CinematicLightEffects();
				// Each call builds fresh effects, but body positions and radii persist on the
				// shared Sky until they are moved again.
				effects.Prepare(null, view, lighting, true);
				return effects;
			}

			public static Vector3d Elevation(double degrees)
			{
				// Elevation lies in the x-y plane with y up, so 30° gives (0.866, 0.5, 0).
				double e = degrees * Math.PI / 180.0;
				return new Vector3d(Math.Cos(e), Math.Sin(e), 0.0);
			}

			/// <summary>
			/// The Mun sits 11456 km out on the same line as the Sun, between the observer and the
			/// Sun.
			/// </summary>
			public CinematicLightEffects InFront(double sunElevation) { return Look(sunElevation, Mun, Elevation(sunElevation), MunDistance); }
		}

		[Fact]
		public void OnlyABodyBetweenTheObserverAndAStarAboveTheHorizonEclipsesIt()
		{
			Sky sky = new Sky();
			CinematicLightEffects inFront = sky.InFront(30);
			Assert.Equal("Mun", inFront.EclipseBodyName);
			// The coverage equals the squared ratio of angular radii: asin(200000 / 11456000) ≈
			// 0.01746 and asin(261600000 / 13599840256) ≈ 0.01924, giving (0.9076)² ≈ 0.824.
			Assert.Equal(Math.Pow(Math.Asin(200000 / 11456000.0) / Math.Asin(261600000 / 13599840256.0), 2), inFront.EclipseActualCoverage, 3);

			// Behind the observer, on the line away from the Sun.
			Assert.Equal("none", sky.Look(30, sky.Mun, -Sky.Elevation(30), 11456000).EclipseBodyName);
			// Farther than the star: a body larger than the Sun's disc on the same line, just beyond it.
			sky.Mun.Radius = 400000000;
			CinematicLightEffects beyond = sky.Look(30, sky.Mun, Sky.Elevation(30), 13599840256 + 1000000000);
			Assert.Equal("none", beyond.EclipseBodyName);
			Assert.Equal(0f, beyond.EclipseActualCoverage);
			sky.Mun.Radius = 200000;

			// A star below the horizon is not eclipsed; just above it, it is.
			Assert.Equal("none", sky.InFront(-3).EclipseBodyName);
			// A star below the horizon gives no occulter and a coverage of exactly 0.
			Assert.Equal(0f, sky.InFront(-3).EclipseActualCoverage);
			Assert.Equal("Mun", sky.InFront(3).EclipseBodyName);
		}
	}
}
