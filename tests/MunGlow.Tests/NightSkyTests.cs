using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MunGlow.Tests
{
	public class NightSkyTests
	{
		[Fact]
		public void BrightStarsFromTheCatalogueAreDrawnAroundTheGalaxyCameraAndTwinkleInAir()
		{
			string log = new HostRun("MUN_GLOW\n{\n\tmunglowSky = true\n}\n").Play("seconds 3\nframe GalaxyCamera\ntoolbar\nwindow");
			Assert.Contains("[MunGlow.Sky] Loaded 20 bright stars, sky textures ok", log);
			Assert.Contains("material='MunGlow star core'", HostRun.Answers(log, "frame GalaxyCamera").Last());
			Assert.Matches(@"\[Label\] .*[1-9]\d* bright stars in view; twinkling, seeing \d", log);
		}

		[Fact]
		public void MunGlowSkyIsWornByTheGalaxyCubeWithItsSlidersAndTakenOffAgain()
		{
			string log = new HostRun().Play("seconds 1\ntoolbar\nclick Turn on MunGlow sky: the real night sky as the eye sees it\nseconds 2\n"
				+ "set Milky Way brightness = 2\nset Milky Way colour (0 = as the eye sees it) = 0.2\nseconds 1\nframe GalaxyCamera\nwindow\n"
				+ "click Turn MunGlow sky off (back to your skybox)\nseconds 1\nframe GalaxyCamera");
			string on = log.Substring(0, log.LastIndexOf("camera GalaxyCamera frame", StringComparison.Ordinal));
			Assert.Equal(6, Regex.Matches(HostRun.Answers(log, "frame GalaxyCamera")[0], @"GalaxyCube\w+ \(renderer\) material='MunGlow sky' .*_Brightness=4 .*_Saturation=0\.2 ").Count);
			// The host's skybox is blank: the turn is searched for against the Milky Way reference and the home pole kept.
			Assert.Contains("no real Milky Way found in your skybox (match 0.00); pole over the home planet", on);
			string off = HostRun.Answers(log, "frame GalaxyCamera").Last();
			Assert.DoesNotContain("MunGlow", off);
			foreach (string face in new[] { "XP", "XN", "YP", "YN", "ZP", "ZN" }) Assert.Contains("GalaxyCube" + face + " (renderer) material='Galaxy " + face + "'", off);
		}

		[Fact]
		public void SkyAlignFindsTheTurnOfASkyboxFromTheMilkyWayReference()
		{
			byte[] b = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "GameData/MunGlow/Sky/munglow_mw_ref.bin"));
			int w = BitConverter.ToInt32(b, 4), h = BitConverter.ToInt32(b, 8);
			float[] map = new float[w * h];
			for (int i = 0; i < map.Length; i++) map[i] = BitConverter.ToSingle(b, 12 + i * 4);
			// A skybox turned by R: what it shows toward d is the reference toward R^T d.
			double[,] r = SkySolver.Polar(new double[,] { { 0.3, -0.8, 0.5 }, { 0.9, 0.4, 0.1 }, { -0.2, 0.45, 0.85 } });
			List<double[]> dirs = new List<double[]>();
			List<double> values = new List<double>();
			Random random = new Random(7);
			for (int i = 0; i < 6000; i++) {
				double z = 2 * random.NextDouble() - 1, a = 2 * Math.PI * random.NextDouble(), s = Math.Sqrt(1 - z * z);
				double[] d = { s * Math.Cos(a), s * Math.Sin(a), z };
				dirs.Add(d);
				values.Add(SkyAlign.Lookup(map, w, h, SkySolver.MulT(r, d)));
			}
			SkyAlign.Result found = SkyAlign.Align(dirs, values, map, w, h, 3000, 0);
			Assert.True(found.Found && found.Correlation > 0.9, "match " + found.Correlation);
			for (int i = 0; i < 3; i++) {
				double dot = 0;
				for (int k = 0; k < 3; k++) dot += found.M[k, i] * r[k, i];
				Assert.True(dot > Math.Cos(3 * Math.PI / 180), "axis " + i + " off by " + Math.Acos(Math.Min(1, dot)) * 180 / Math.PI + " degrees");
			}
		}
	}
}
