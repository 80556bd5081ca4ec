/*
 * Runs a flight through the host and reads what the galaxy camera draws once the MunGlow sky is
 * on. The first test switches the sky on from the settings file and checks that the star catalogue
 * loads and that star cores are drawn. The second switches it on and off with the window's
 * buttons. While it is on, it checks the six cube faces, the slider values passed to their
 * material and the sky's rotation against the host's skybox turn. Once it is off, it checks that
 * the stock Galaxy materials are back.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FlightHost;
using UnityEngine;
using Xunit;

namespace MunGlow.Tests
{
	public class NightSkyTests
	{
		/// <summary>
		/// Parses a captured group with the invariant culture, so a value such as "0.5" reads the
		/// same whatever the test machine's locale.
		/// </summary>
		static float Float(Match match, int group) { return float.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture); }

		[Fact]
		public void BrightStarsFromTheCatalogueAreDrawnAroundTheGalaxyCameraAndTwinkleInAir()
		{
			// munglowSky = true turns the sky on from the start, without the window button.
			string log = new HostRun("MUN_GLOW\n{\n\tmunglowSky = true\n}\n").Play("seconds 3\nframe GalaxyCamera\ntoolbar\nwindow");
			Assert.Contains("[MunGlow.Sky] Loaded 20 bright stars, sky textures ok", log);
			Assert.Contains("material='MunGlow star core'", HostRun.Answers(log, "frame GalaxyCamera").Last());
			// [1-9]\d* demands a nonzero number of stars in view, so a sky that loads but shows no
			// star fails.
			Assert.Matches(@"\[Label\] .*[1-9]\d* bright stars in view; twinkling, seeing \d", log);
		}

		[Fact]
		public void MunGlowSkyIsWornByTheGalaxyCubeTurnedLikeTheSkyboxWithItsSlidersAndTakenOffAgain()
		{
			string log = new HostRun().Play("seconds 1\ntoolbar\nclick Turn on MunGlow sky: the real night sky as the eye sees it\nseconds 2\n"
				+ "set Milky Way brightness = 2\nset Milky Way colour (0 = as the eye sees it) = 0.2\nseconds 1\nframe GalaxyCamera\nwindow\n"
				+ "click Turn MunGlow sky off (back to your skybox)\nseconds 1\nframe GalaxyCamera");
			string worn = HostRun.Answers(log, "frame GalaxyCamera")[0];
			// Six matches means one per cube face; a Milky Way brightness slider of 2 must reach
			// the material as _Brightness=4, and the colour slider as _Saturation=0.2.
			Assert.Equal(6, Regex.Matches(worn, @"GalaxyCube\w+ \(renderer\) material='MunGlow sky' .*_Brightness=4 .*_Saturation=0\.2 ").Count);
			// The host's skybox shows the Milky Way reference turned by SkyTurn: the sky's rows are the turned axes.
			Assert.Matches(@"\[Label\] [^\n]*turned like your skybox \(Milky Way match", HostRun.Answers(log, "window")[0]);
			// Captures three matrix rows whose fourth component is 0, so groups 1 to 9 run row by
			// row (x, y, z of each).
			Match turn = Regex.Match(worn, @"_ToCelestial=\[" + string.Concat(Enumerable.Repeat(@"\(([-\d.E]+), ([-\d.E]+), ([-\d.E]+), 0\), ", 3)));
			Assert.True(turn.Success, "no _ToCelestial on the sky");
			// The expected rows are SkyTurn applied to right, forward and up, in that order,
			// matching rows 0, 1 and 2 of _ToCelestial.
			Vector3[] axes = { Game.SkyTurn * Vector3.right, Game.SkyTurn * Vector3.forward, Game.SkyTurn * Vector3.up };
			for (int row = 0; row < 3; row++) {
				Vector3 found = new Vector3(Float(turn, 3 * row + 1), Float(turn, 3 * row + 2), Float(turn, 3 * row + 3));
				// Only direction is compared: the found row is normalized and must lie within 3
				// degrees of its axis, whatever its length.
				Assert.True(Vector3.Dot(found.normalized, axes[row]) > Mathf.Cos(3f * Mathf.Deg2Rad), "row " + row + ": " + found + " for " + axes[row]);
			}
			// The last galaxy frame comes after the off button, so nothing MunGlow may remain and
			// each face must have its own "Galaxy XP"-style material back.
			string off = HostRun.Answers(log, "frame GalaxyCamera").Last();
			Assert.DoesNotContain("MunGlow", off);
			foreach (string face in new[] { "XP", "XN", "YP", "YN", "ZP", "ZN" }) Assert.Contains("GalaxyCube" + face + " (renderer) material='Galaxy " + face + "'", off);
		}
	}
}
