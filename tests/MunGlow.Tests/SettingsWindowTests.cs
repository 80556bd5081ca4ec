/*
 * Plays the settings window through the host as a player would: opening, closing, input locks,
 * tabs, language, saving, migration of older files, presets and per-body and per-layer profiles.
 * Each test scripts commands into HostRun.Play and reads the window's, locks' or frames' answers
 * by their order in the script. So inserting a "window" command shifts every later index. Saved
 * files are checked on disk through run.Game and GameFile. Playing again on the same HostRun
 * starts over on the same game folder, which is how reading files back is tested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KSP.UI.Screens;
using Xunit;

namespace MunGlow.Tests
{
	/// <summary>The settings window as a player uses it, typed through the host, with what it writes into the game folder.</summary>
	public class SettingsWindowTests
	{
		/// <summary>
		/// Without these mods the Clouds tab only shows its label about EVE layers not being found;
		/// with them Kerbin has the Kerbin-clouds layer that the cloud tests edit.
		/// </summary>
		private const string WithEve = "--mods EVE,Scatterer";

		/// <summary>
		/// The node is left open, so a test must append its own entries and the closing brace.
		/// </summary>
		private const string Settings43 = "MUN_GLOW\n{\n\tschemaVersion = 0.6\n\tsolarEclipseLightingRevision = 43\n" +
			"\tsolarEclipseCloudLightingSafetyRevision = 2\n\tsolarEclipseCloudVisualRevision = 1\n";

		[Fact]
		public void WindowOpensByButtonAndAltNHoldsTheLockOverItAndAsksBeforeClosingAChange()
		{
			HostRun run = new HostRun("MUN_GLOW\n{\n\tpanelStartsOpen = True\n}\n");
			// The pointer at 100 900 lies over the window and 1500 500 away from it; the order of
			// "window" and "locks" commands sets the answer indexes read below.
			string log = run.Play("frames 2\nwindow\ntoolbar\nframes 1\nwindow\ntoolbar\nmouse 100 900\nlocks\nmouse 1500 500\nlocks\n" +
				"mouse 100 900\nset Disc brightness = 2.5\nclick x\nframes 1\nwindow\nclick Back\nframes 1\nwindow\n" +
				"click x\nclick Close\nframes 1\nwindow\nlocks\nkey Alt+N\nframes 1\nwindow\nkey Alt+N\nframes 1\nwindow");
			Assert.Contains("[Window] MunGlow", HostRun.Answers(log, "window")[0]);               // panelStartsOpen
			Assert.DoesNotContain("[Window]", HostRun.Answers(log, "window")[1]);                // the button closes it
			Assert.Contains("MunGlow.Settings", HostRun.Answers(log, "locks")[0]);               // pointer over the window
			Assert.DoesNotContain("MunGlow.Settings", HostRun.Answers(log, "locks")[1]);         // pointer elsewhere
			string asked = HostRun.Answers(log, "window")[2];
			Assert.Contains("[Label] Unsaved changes", asked);
			Assert.Contains("[Button] Save and close", asked);
			Assert.Contains("[Button] Close", asked);
			Assert.Contains("[Button] Back", asked);
			// Dismissing the prompt with Back keeps the window open and the slider at its changed
			// value.
			Assert.Contains("[Slider] Disc brightness = 2.5", HostRun.Answers(log, "window")[3]); // Back keeps it open
			Assert.DoesNotContain("[Window]", HostRun.Answers(log, "window")[4]);                // Close closes
			Assert.DoesNotContain("MunGlow.Settings", HostRun.Answers(log, "locks")[2]);
			Assert.Contains("[Window] MunGlow", HostRun.Answers(log, "window")[5]);               // Alt+N opens
			// The second Alt+N tries to close the window again and gets the same prompt, so Close
			// shut the window without discarding the change.
			Assert.Contains("[Button] Save and close", HostRun.Answers(log, "window")[6]);       // the change is still unsaved
			// Guards the index-based checks above: a click or set that found no control would
			// leave later answers showing the wrong window.
			Assert.DoesNotContain("no control matched", log);
		}

		[Fact]
		public void LeavingTheFlightSceneRemovesTheButtonAndEveryLock()
		{
			// A fresh game folder per run, named with 8 hex digits of a new GUID, so runs never
			// share files.
			string folder = Path.Combine(Path.GetTempPath(), "munglow-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			StringWriter log = new StringWriter();
			FlightHost.Game game = new FlightHost.Game(log);
			// FlightGlobals.Bodies is static and shared by every test in the process.
			FlightGlobals.Bodies = new List<CelestialBody>();   // the host adds its system to what earlier tests in this process left
			game.Start(folder, "night", new string[0]);
			// The toolbar opens the window and the pointer over it takes the settings lock, so
			// both the button and the lock exist before quitting.
			foreach (string line in new[] { "frames 2", "toolbar", "mouse 100 900" }) game.Execute(line);
			Assert.Single(ApplicationLauncher.Instance.Buttons);
			Assert.Contains("MunGlow.Settings", InputLockManager.lockStack.Keys);
			// Quitting leaves the flight scene; the button list and the whole lock stack must then
			// be empty, and teardown must log no exception.
			game.Execute("quit");
			Assert.Empty(ApplicationLauncher.Instance.Buttons);
			Assert.Empty(InputLockManager.lockStack);
			Assert.DoesNotContain("Exception", log.ToString());
		}

		[Fact]
		public void TabsSwitchToRussian()
		{
			HostRun run = new HostRun();
			// Tabs are clicked by their Russian names, so each click also checks that the label
			// was translated; no mods are passed, so the Clouds tab shows the no-EVE label.
			string log = run.Play("key Alt+N\nclick RU\nframes 1\nwindow\nclick Ореол\nframes 1\nwindow\nclick Затмение\nframes 1\nwindow\n" +
				"click Тела\nframes 1\nwindow\nclick Облака\nframes 1\nwindow\nclick Сохранить\nframes 1");
			Assert.Contains("[Toolbar] Общее|Ореол|Затмение|Тела|Облака", HostRun.Answers(log, "window")[0]);
			Assert.Contains("[Toggle] MunGlow включён", HostRun.Answers(log, "window")[0]);
			Assert.Contains("[Button] Мягкий тёплый", HostRun.Answers(log, "window")[1]);
			Assert.Contains("[Button] Сохранить пресет", HostRun.Answers(log, "window")[2]);
			Assert.Contains("[Button] Сбросить профиль тела", HostRun.Answers(log, "window")[3]);
			Assert.Contains("[Label] Слои EVE не найдены", HostRun.Answers(log, "window")[4]);
			Assert.Contains("[Button] Сохранить", HostRun.Answers(log, "window")[4]);
			// The language choice must be written by Save into Settings.cfg, not just held for
			// this run.
			Assert.Contains("uiLanguage = RU", run.GameFile("GameData/MunGlow/Settings.cfg"));
		}

		[Fact]
		public void SaveWritesEverySettingKeepsUnknownOnesAndANewStartReadsThemBack()
		{
			// An unknown key and an unknown node are added to check that Save keeps what it does
			// not know.
			HostRun run = new HostRun(Settings43 + "\tmyOwnKnob = 7\n\tMY_OWN_NODE\n\t{\n\t\tkept = yes\n\t}\n}\n");
			// One slider is changed on each tab before a single Save; the mods are needed so the
			// Clouds tab has a layer to edit.
			run.Play("key Alt+N\nset Disc brightness = 2.5\nclick Glow\nset Width = 3\nclick Eclipse\nset Corona brightness = 6\n" +
				"click Bodies\nset Reflected light = 2\nclick Clouds\nset Brightness = 1.5\nclick Save\nframes 1", WithEve);
			ConfigNode written = ConfigNode.Load(Path.Combine(run.Game, "GameData/MunGlow/Settings.cfg")).GetNode("MUN_GLOW");
			Assert.Equal("0.6", written.GetValue("schemaVersion"));
			Assert.Equal("2.5", written.GetValue("surfaceBrightness"));
			Assert.Equal("3", written.GetValue("aureoleWidth"));
			Assert.Equal("6", written.GetValue("solarEclipseCoronaStrength"));
			// These keys were never touched in the script, yet Save must still write each one, not
			// only the changed ones.
			foreach (string key in new[] { "uiLanguage", "secondaryVisualExposure", "receiverExposure", "meteorBrightness", "munglowSky",
				"nightCloudRimBrightness", "aureolePeakBrightness", "solarEclipseSkyRed", "solarEclipseCloudSourceGlow", "oceanGlints",
				"panelStartsOpen", "toolbarMode", "solarEclipseLightingRevision" })
				Assert.True(written.HasValue(key), "Settings.cfg lacks " + key);
			Assert.Equal("7", written.GetValue("myOwnKnob"));
			Assert.Equal("yes", written.GetNode("MY_OWN_NODE").GetValue("kept"));
			// Body and layer values go to their own files, named after the body and after
			// body_layer, not into Settings.cfg.
			Assert.Contains("reflectedLightMultiplier = 2", run.GameFile("GameData/MunGlow/BodyProfiles/Mun.cfg"));
			Assert.Contains("reflectedIntensity = 1.5", run.GameFile("GameData/MunGlow/CloudProfiles/Kerbin_Kerbin-clouds.cfg"));

			// A second Play on the same run starts a new game on the same folder, so every slider
			// below must come from the saved files.
			string log = run.Play("key Alt+N\nwindow\nclick Glow\nframes 1\nwindow\nclick Eclipse\nframes 1\nwindow\nclick Bodies\nframes 1\nwindow\n" +
				"click Clouds\nframes 1\nwindow", WithEve);
			Assert.Contains("[Slider] Disc brightness = 2.5", HostRun.Answers(log, "window")[0]);
			Assert.Contains("[Slider] Width = 3", HostRun.Answers(log, "window")[1]);
			Assert.Contains("[Slider] Corona brightness = 6", HostRun.Answers(log, "window")[2]);
			Assert.Contains("[Slider] Reflected light = 2", HostRun.Answers(log, "window")[3]);
			Assert.Contains("[Slider] Brightness = 1.5", HostRun.Answers(log, "window")[4]);
		}

		[Fact]
		public void OlderSettingsAreMigratedOnLoadOnlyWhenTheirPresetIsUntouched()
		{
			// Revision 37's untouched corona defaults (1.8, HDR 0.72) become 4.8 / 1.5; a tuned corona stays.
			string older = "MUN_GLOW\n{\n\tsolarEclipseLightingRevision = 37\n\tsolarEclipsePeakBrightness = 0.72\n\tfullMoonIntensity = 0.006\n";
			HostRun untouched = new HostRun(older + "\tsolarEclipseCoronaStrength = 1.8\n}\n");
			string log = untouched.Play("key Alt+N\nwindow\nclick Eclipse\nframes 1\nwindow");
			Assert.Contains("Upgraded untouched corona defaults", log);
			Assert.Contains("[Label] 180.0", HostRun.Answers(log, "window")[0]);   // fullMoonIntensity 0.006 → cloud brightness 180
			Assert.Contains("[Slider] Corona brightness = 4.8", HostRun.Answers(log, "window")[1]);
			Assert.Contains("[Slider] HDR cap = 1.5", HostRun.Answers(log, "window")[1]);

			// A corona of 1.9 is not the untouched 1.8, so nothing is upgraded and the HDR cap
			// keeps its old 0.72 as well.
			HostRun tuned = new HostRun(older + "\tsolarEclipseCoronaStrength = 1.9\n}\n");
			log = tuned.Play("key Alt+N\nclick Eclipse\nframes 1\nwindow");
			Assert.DoesNotContain("Upgraded untouched corona defaults", log);
			Assert.Contains("[Slider] Corona brightness = 1.9", HostRun.Answers(log, "window")[0]);
			Assert.Contains("[Slider] HDR cap = 0.72", HostRun.Answers(log, "window")[0]);
		}

		[Fact]
		public void LooksAndGlowButtonsSetTheGlow()
		{
			HostRun run = new HostRun();
			// Each look is applied from the Glow tab and its window read once; Default must bring
			// Brightness back to 1 and Warmth to 0.
			string log = run.Play("key Alt+N\nclick Glow\nclick Cinematic\nframes 1\nwindow\nclick Realistic\nframes 1\nwindow\n" +
				"click Soft warm\nframes 1\nwindow\nclick Default\nframes 1\nwindow");
			string cinematic = HostRun.Answers(log, "window")[0], realistic = HostRun.Answers(log, "window")[1];
			// The trailing newline pins the exact value, so "Brightness = 2" cannot also match 2.5
			// or 20.
			Assert.Contains("[Slider] Brightness = 2\n", cinematic);
			Assert.Contains("[Slider] Width = 1.6\n", cinematic);
			Assert.Contains("[Slider] Rim brightness = 10\n", cinematic);
			Assert.Contains("Look applied: Cinematic", cinematic);
			Assert.Contains("[Slider] Brightness = 0.8\n", realistic);
			Assert.Contains("[Slider] Rim brightness = 5\n", realistic);
			Assert.Contains("[Slider] Brightness = 3\n", HostRun.Answers(log, "window")[2]);
			Assert.Contains("[Slider] Warmth = 0.5\n", HostRun.Answers(log, "window")[2]);
			Assert.Contains("[Slider] Brightness = 1\n", HostRun.Answers(log, "window")[3]);
			Assert.Contains("[Slider] Warmth = 0\n", HostRun.Answers(log, "window")[3]);
		}

		[Fact]
		public void EclipsePresetsSaveUnderSafeNamesListLoadAndDeleteOnlyTheUsersOwn()
		{
			HostRun run = new HostRun();
			// "Gold/Ring" tests name sanitising; the later empty name tests the fallback name.
			string log = run.Play("key Alt+N\nclick Eclipse\nframes 1\nwindow\nset Corona brightness = 7\nset Name = Gold/Ring\nclick Save preset\n" +
				"set Corona brightness = 2\nframes 1\nwindow\nclick Load selected\nframes 1\nwindow\nclick Delete\nframes 1\nwindow\n" +
				"set Name = \nclick Save preset\nframes 1");
			string first = HostRun.Answers(log, "window")[0];
			Assert.Contains("[Button] Preset: Built-in: Default", first);
			// The built-in preset cannot be deleted, so Delete is shown disabled.
			Assert.Contains("[Button] Delete  (disabled)", first);
			string saved = HostRun.Answers(log, "window")[1];
			// The slash became an underscore, and changing the slider after saving leaves the
			// preset selected without changing it.
			Assert.Contains("[Button] Preset: My preset: Gold_Ring", saved);
			Assert.Contains("[Slider] Corona brightness = 2\n", saved);
			Assert.Contains("[Slider] Corona brightness = 7\n", HostRun.Answers(log, "window")[2]);
			Assert.DoesNotContain("My preset: Gold_Ring", HostRun.Answers(log, "window")[3]);
			Assert.Contains("[Button] Preset: Built-in: Default", HostRun.Answers(log, "window")[3]);
			string user = Path.Combine(run.Game, "GameData/MunGlow/EclipsePresets/User");
			// Only the empty-name save is left in the user folder, named "My Eclipse", so Delete
			// removed the Gold_Ring file; the factory file stays.
			Assert.Equal(new[] { "My Eclipse.cfg" }, Array.ConvertAll(Directory.GetFiles(user), Path.GetFileName));
			Assert.True(File.Exists(Path.Combine(run.Game, "GameData/MunGlow/EclipsePresets/Factory/Default.cfg")));
		}

		[Fact]
		public void BodyProfileSavesToItsFileAndResetRestoresThePackAndAutomaticValues()
		{
			HostRun run = new HostRun();
			// A planet pack's body node supplies albedo 0.2 and halo mode Off, the values a reset
			// must fall back to.
			run.Write("GameData/MyPack/Mun.cfg", "MUN_GLOW_BODY\n{\n\tname = Mun\n\talbedo = 0.2\n\thaloMode = Off\n}\n");
			// Switching to Minmus and back without edits must not create a Minmus profile file.
			string log = run.Play("key Alt+N\nclick Bodies\nclick Body: Mun\nclick Minmus\nclick Body: Minmus\nclick Mun\n" +
				"set Advanced = True\nset Albedo = 0.3\nclick Lambert\nclick Original\nset Glow width = 2\nset Reflected light = 1.5\n" +
				"set Disc brightness = 1.2\nset R = 0.8\nclick Save\nframes 1\nwindow");
			ConfigNode profile = ConfigNode.Load(Path.Combine(run.Game, "GameData/MunGlow/BodyProfiles/Mun.cfg")).GetNode("MUN_GLOW_BODY_PROFILE");
			Assert.Equal(0.3, double.Parse(profile.GetValue("albedo"), System.Globalization.CultureInfo.InvariantCulture), 6);
			// The colour is written as four-decimal R, G, B and an alpha of 1; R 0.8 gives
			// "0.8000,1.0000,1.0000,1".
			foreach ((string key, string value) in new[] { ("name", "Mun"), ("surfaceModel", "Lambert"), ("haloMode", "Original"), ("haloSize", "2"),
				("reflectedLightMultiplier", "1.5"), ("surfaceBrightnessMultiplier", "1.2"), ("colour", "0.8000,1.0000,1.0000,1") })
				Assert.Equal(value, profile.GetValue(key));
			Assert.Contains("[Slider] Albedo = 0.3\n", HostRun.Answers(log, "window")[0]);   // the catalogue reloaded from the file
			Assert.Null(run.GameFile("GameData/MunGlow/BodyProfiles/Minmus.cfg"));

			// Before the reset the slider still shows the saved 0.3; Reset asks for confirmation,
			// which Restore gives, and the profile file is then deleted.
			log = run.Play("key Alt+N\nclick Bodies\nset Advanced = True\nframes 1\nwindow\nclick Reset body profile\nclick Restore\nframes 1\nwindow");
			Assert.Contains("[Slider] Albedo = 0.3\n", HostRun.Answers(log, "window")[0]);
			Assert.Null(run.GameFile("GameData/MunGlow/BodyProfiles/Mun.cfg"));
			string restored = HostRun.Answers(log, "window")[1];
			Assert.Contains("[Slider] Albedo = 0.2\n", restored);          // the pack's
			// "= 0" is the selected index: Off for the halo, from the pack, and Lunar for the
			// surface model, which the pack does not set.
			Assert.Contains("[Grid] Off|Original|Soft = 0", restored);   // the pack's
			Assert.Contains("[Grid] Lunar|Lambert = 0", restored);       // automatic
			Assert.Contains("[Label] Profile restored", restored);
		}

		[Fact]
		public void CloudLayerProfileSavesToItsFileAndResetRestoresTheLayer()
		{
			HostRun run = new HostRun();
			// Lighting off, brightness 2 and G 0.5 must land in the layer's file as enabled False,
			// reflectedIntensity 2 and tint "1.0000,0.5000,1.0000,1".
			run.Play("key Alt+N\nclick Clouds\nset Layer lighting = False\nset Brightness = 2\nset G = 0.5\nclick Save\nframes 1", WithEve);
			ConfigNode profile = ConfigNode.Load(Path.Combine(run.Game, "GameData/MunGlow/CloudProfiles/Kerbin_Kerbin-clouds.cfg"))
				.GetNode("MUN_GLOW_CLOUD_LAYER_PROFILE");
			foreach ((string key, string value) in new[] { ("body", "Kerbin"), ("name", "Kerbin-clouds"), ("enabled", "False"),
				("reflectedIntensity", "2"), ("reflectedTint", "1.0000,0.5000,1.0000,1") })
				Assert.Equal(value, profile.GetValue(key));

			// The first window shows the saved profile; after Reset and Restore the file is gone
			// and lighting, brightness and G are back to True, 1 and 1.
			string log = run.Play("key Alt+N\nclick Clouds\nframes 1\nwindow\nclick Reset layer profile\nclick Restore\nframes 1\nwindow", WithEve);
			Assert.Contains("[Toggle] Layer lighting = False", HostRun.Answers(log, "window")[0]);
			Assert.Null(run.GameFile("GameData/MunGlow/CloudProfiles/Kerbin_Kerbin-clouds.cfg"));
			string restored = HostRun.Answers(log, "window")[1];
			Assert.Contains("[Toggle] Layer lighting = True", restored);
			Assert.Contains("[Slider] Brightness = 1\n", restored);
			Assert.Contains("[Slider] G = 1\n", restored);
			Assert.Contains("[Label] Profile restored", restored);
		}

		[Fact]
		public void TemplateExportListsEveryBodyAndCloudLayer()
		{
			HostRun run = new HostRun();
			run.Play("key Alt+N\nclick Bodies\nclick Export template for all bodies and cloud layers\nframes 1", WithEve);
			string template = run.GameFile("GameData/MunGlow/PackTemplate/MunGlow_PackTemplate.txt");
			// Each body gets its own MUN_GLOW_BODY block with four-space indentation; the Sun gets
			// none, and the cloud layer is written as a nested CLOUD_LAYER block.
			foreach (string body in new[] { "Kerbin", "Mun", "Minmus" }) Assert.Contains("MUN_GLOW_BODY\n{\n    name = " + body + "\n", template);
			Assert.DoesNotContain("name = Sun", template);
			Assert.Contains("    CLOUD_LAYER\n    {\n        name = Kerbin-clouds\n", template);
		}
	}
}
