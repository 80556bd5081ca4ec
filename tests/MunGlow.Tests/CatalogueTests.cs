/*
 * Tests the body catalogue, stellar flux, eclipse geometry and the ordering and merging of
 * profiles by calling the mod's classes in this process. NewGame and Body are shared with
 * AutomaticLightingTests. NewGame must run first: it points the game at a new temporary folder,
 * loads that folder's GameData and empties FlightGlobals.Bodies. Each Body call then adds one body
 * to that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MunGlow.Tests
{
	/// <summary>The body catalogue and the profile rules it rests on, in the mod's own classes.</summary>
	public class CatalogueTests
	{
		internal static string NewGame(params (string file, string text)[] files)
		{
			// Eight hex digits of a new Guid give each call its own folder under the temp path.
			string root = Path.Combine(Path.GetTempPath(), "munglow-rules-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			foreach ((string file, string text) in files) {
				string path = Path.Combine(root, "GameData", file);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, text);
			}
			// This makes sure GameData exists for the load below even when no file is given.
			Directory.CreateDirectory(Path.Combine(root, "GameData"));
			// The root path is stored with a trailing separator.
			KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
			GameDatabase.Load(root);
			FlightGlobals.Bodies = new List<CelestialBody>();
			return root;
		}

		internal static CelestialBody Body(string name, double radius, bool atmosphere = false, bool pqs = true)
		{
			GameObject go = new GameObject(name);
			CelestialBody body = go.AddComponent<CelestialBody>();
			body.bodyName = name;
			body.Radius = radius;
			body.atmosphere = atmosphere;
			// With pqs false, as for the stars and gas giants here, the body gets no PQS. The
			// GameObject's name is the one the catalogue's entries report through Body.name.
			if (pqs) body.pqsController = go.AddComponent<PQS>();
			FlightGlobals.Bodies.Add(body);
			return body;
		}

		[Fact]
		public void CatalogueSortsStarsReflectorsAndBarycentresWithOverridesInPrecedence()
		{
			// Jool's albedo is given three times, as 0.5 by Kopernicus, 0.4 by a MUN_GLOW_BODY
			// pack node and 0.45 by the settings, and 0.45 must win. The Mun's pack albedo of 0.2
			// must lose to the saved profile's 0.35. No body here has both a saved profile and a
			// settings value.
			NewGame(("Pack/System.cfg",
				"Kopernicus\n{\n" +
				"\tBody\n\t{\n\t\tname = Kerbol\n\t\tScaledVersion\n\t\t{\n\t\t\ttype = Star\n\t\t\tLight\n\t\t\t{\n\t\t\t\tsunlightColor = 1,0.9,0.8,1\n" +
				"\t\t\t\tIntensityCurve\n\t\t\t\t{\n\t\t\t\t\tkey = 0 10 0 0\n\t\t\t\t\tkey = 1000 2 0 0\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n" +
				"\tBody\n\t{\n\t\tname = Binary Barycenter\n\t\tbarycenter = true\n\t}\n" +
				"\tBody\n\t{\n\t\tname = Jool\n\t\tProperties\n\t\t{\n\t\t\talbedo = 0.5\n\t\t}\n\t}\n}\n" +
				"MUN_GLOW_BODY\n{\n\tname = Mun\n\talbedo = 0.2\n\tcolour = 0.5,0.5,0.5,1\n}\n" +
				"MUN_GLOW_BODY\n{\n\tname = Jool\n\talbedo = 0.4\n}\n"));
			Body("Kerbol", 2.616e8, pqs: false);
			// The barycentre must be neither a star nor a reflector; the summary only counts it.
			Body("Binary Barycenter", 1);
			CelestialBody jool = Body("Jool", 6e6, atmosphere: true, pqs: false);
			CelestialBody mun = Body("Mun", 2e5);
			ConfigNode saved = new ConfigNode("MUN_GLOW_BODY_PROFILE");
			saved.AddValue("name", "Mun");
			saved.AddValue("albedo", "0.35");
			BodyProfileStore.Save(saved);
			ConfigNode settings = new ConfigNode("MUN_GLOW");
			settings.AddNode("BODY").AddValue("name", "Jool");
			settings.GetNode("BODY").AddValue("albedo", "0.45");

			BodyCatalog catalog = new BodyCatalog();
			catalog.Load(settings);

			Assert.Equal(new[] { "Kerbol" }, catalog.Stars.Select(e => e.Body.name));
			Assert.Equal(new[] { "Jool", "Mun" }, catalog.Bodies.Select(e => e.Body.name).OrderBy(n => n));
			Assert.Equal("Kopernicus IntensityCurve", catalog.Stars[0].Origin);
			// Jool is built with an atmosphere and no PQS, and it must be classed as a gas giant.
			Assert.Equal("gas giant", catalog.Get(jool).Kind);
			Assert.Equal(0.45, catalog.Get(jool).Albedo, 6);
			Assert.Equal(0.35, catalog.Get(mun).Albedo, 6);
			// The colour in the Mun's pack node marks its colour as explicit, though the saved
			// profile gives only an albedo.
			Assert.True(catalog.Get(mun).ExplicitColour);
			Assert.StartsWith("1 stars, 2 reflectors; barycenters=1", catalog.Summary);
		}

		[Fact]
		public void IntensityCurveGivesTheStarsFluxUnlessPhysicalIsAsked()
		{
			// The farther key is added first; the results show the keys ordered by distance.
			DistanceCurve curve = new DistanceCurve();
			curve.Add(2000, 1, 0, 0);
			curve.Add(1000, 4, 0, 0);
			// A distance of 500 lies before the nearest key and gives its 4. A distance of 1500,
			// midway between the keys, gives 2.5. A distance of 9000, past the last key, gives 1.
			Assert.Equal(4, StellarFluxModel.Evaluate(curve, 1360, 1000, 500, "Curve"), 6);
			Assert.Equal(2.5, StellarFluxModel.Evaluate(curve, 1360, 1000, 1500, "Curve"), 6);
			Assert.Equal(1, StellarFluxModel.Evaluate(curve, 1360, 1000, 9000, "Curve"), 6);
			// Physical flux at 2000 against the reference distance of 1000 is (1000/2000)² = 0.25
			// of the reference value, with no factor of 1360. An empty curve falls back to the
			// same value.
			Assert.Equal(0.25, StellarFluxModel.Evaluate(curve, 1360, 1000, 2000, "Physical"), 6);
			Assert.Equal(0.25, StellarFluxModel.Evaluate(new DistanceCurve(), 1360, 1000, 2000, "Curve"), 6);
		}

		[Fact]
		public void EclipseIsTotalAnnularOrPartialByTheDiscs()
		{
			// The expected values fit the arguments read as star distance, star radius, occluder
			// distance, occluder radius and centre separation. The star then spans 1e6/1e9 = 1e-3
			// and the occluder 2e3/1e6 = 2e-3, so the occluder covers the star.
			SolarEclipseMath.DiscEclipse total = SolarEclipseMath.Evaluate(1e9, 1e6, 1e6, 2e3, 0);
			Assert.True(total.totality);
			Assert.Equal(1f, total.obscuration, 3);
			SolarEclipseMath.DiscEclipse annular = SolarEclipseMath.Evaluate(1e9, 1e6, 1e6, 5e2, 0);
			Assert.True(annular.annular && !annular.totality);
			// An occluder of 5e2/1e6 = 5e-4 inside the star's 1e-3 hides (5e-4/1e-3)² = 0.25 of
			// it.
			Assert.Equal(0.25f, annular.obscuration, 2);
			// Two equal discs of 1e-3 whose centres are 1.5e-3 apart overlap in a lens of about
			// 0.14 of the star's area.
			SolarEclipseMath.DiscEclipse partial = SolarEclipseMath.Evaluate(1e9, 1e6, 1e6, 1e3, 1.5e-3);
			Assert.False(partial.annular || partial.totality);
			Assert.InRange(partial.obscuration, 0.01f, 0.5f);
			// An occluder at 2e9, beyond the star at 1e9, hides nothing.
			Assert.Equal(0f, SolarEclipseMath.Evaluate(1e9, 1e6, 2e9, 1e3, 0).obscuration);
		}

		[Fact]
		public void ProfilesAreOrderedByPriorityAndMergedByChildName()
		{
			ConfigNode low = new ConfigNode("MUN_GLOW_BODY"), high = new ConfigNode("MUN_GLOW_BODY"), future = new ConfigNode("MUN_GLOW_BODY");
			low.AddValue("name", "low");
			high.AddValue("name", "high");
			high.AddValue("profilePriority", "5");
			future.AddValue("profileVersion", "2");
			// future, with profileVersion 2, is dropped, and the rest run from low (no priority)
			// to high (priority 5).
			Assert.Equal(new[] { "low", "high" }, ProfileConfig.Ordered(new[] { high, future, low }).Select(n => n.GetValue("name")));

			ConfigNode baseline = new ConfigNode("B"), overlay = new ConfigNode("O");
			baseline.AddValue("albedo", "0.1");
			baseline.AddValue("colour", "1,1,1,1");
			baseline.AddNode("IntensityCurve").AddValue("key", "0 1");
			overlay.AddValue("albedo", "0.2");
			overlay.AddNode("IntensityCurve").AddValue("key", "0 2");
			// Values in the overlay replace the baseline's and values it lacks are kept. A child
			// node with the same name is replaced whole, so only key 0 2 remains, and the baseline
			// itself stays unchanged.
			ConfigNode merged = ProfileConfig.Merge(baseline, overlay);
			Assert.Equal("0.2", merged.GetValue("albedo"));
			Assert.Equal("1,1,1,1", merged.GetValue("colour"));
			Assert.Equal(new[] { "0 2" }, merged.GetNodes("IntensityCurve").Select(n => n.GetValue("key")));
			Assert.Equal("0.1", baseline.GetValue("albedo"));
		}
	}
}
