using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MunGlow.Tests
{
	public class MeteorTests
	{
		// A planet pack's meteor settings: Kerbin's natural rate a hundred times the usual, so a night of a few seconds shows some.
		const string Busy = "MUNGLOW_METEORS\n{\n\tBODY\n\t{\n\t\tname = Kerbin\n\t\trate = 100\n\t}\n}\n";

		/// <summary>
		/// Advances one frame, then captures it.
		/// </summary>
		static string EveryFrame(int count) { return string.Concat(Enumerable.Repeat("frames 1\nframe\n", count)); }
		static string[] Seeds(string frame) { return Regex.Matches(frame, @"_Seed=(\S+) ").Select(m => m.Groups[1].Value).ToArray(); }

		[Fact]
		public void NaturalMeteorsFallAtNightUpToWarp4AndNeverByDay()
		{
			HostRun night = new HostRun();
			night.Write("GameData/MunGlow/Meteors.cfg", Busy);
			string log = night.Play("warp 4\n" + EveryFrame(500) + "toolbar\nwindow\nwarp 10\n" + EveryFrame(301) + "seconds 60\nframe");
			// 500 frames at warp 4, then 301 at warp 10, then one frame 60 s later.
			string[] frames = HostRun.Answers(log, "frame"), warp4 = frames.Take(500).ToArray(), warp10 = frames.Skip(500).Take(301).ToArray();
			// Each meteor draws with its own _Seed: under warp 4 new ones still start (one every few seconds at this rate).
			Assert.NotEmpty(warp4.SelectMany(Seeds).Except(Seeds(warp4[0])));
			Assert.Matches(@"\[Label\] Test buttons.*  (\d+ meteors; )?(sporadic meteors|meteor shower tonight \(ZHR \d+\)|meteor storm tonight)  \[", log);
			// Above warp 4 none starts: those up when it began finish (a bolide's halo, a soft glow, warns of fragments to come), then none is left.
			if (!warp10[0].Contains("soft glow'")) Assert.Empty(warp10.SelectMany(Seeds).Except(Seeds(warp10[0])));
			// Sixty seconds later every meteor from before warp 10 has finished.
			Assert.DoesNotContain("MunGlow meteor", frames.Last());
			HostRun day = new HostRun();
			day.Write("GameData/MunGlow/Meteors.cfg", Busy);
			log = day.Play(string.Concat(Enumerable.Repeat("seconds 2\nframe\n", 10)), "--moment day");
			Assert.Equal(10, HostRun.Answers(log, "frame").Length);
			// Only the log from the first flight-camera frame on is searched.
			Assert.DoesNotContain("MunGlow meteor", log.Substring(log.IndexOf("camera Camera 00 frame", StringComparison.Ordinal)));
		}

		[Fact]
		public void TestButtonsStartAShowerABolideAndABreakUpAtTheChosenBrightnessAndStopIt()
		{
			// By day: no natural meteors, only the test's.
			string second = "seconds 1\nframe\n";
			// 10^0.30103 = 2, the brightness the break-up check below relies on.
			string log = new HostRun().Play("seconds 1\ntoolbar\nset Meteor brightness = 0.30103\nclick Meteor shower, 60 s\n" + EveryFrame(10)
				+ "window\nclick Bolide\nframes 1\nframe\nclick Break-up\n" + string.Concat(Enumerable.Repeat(second, 15)) + "click Stop shower\nseconds 3\nwindow", "--moment day");
			string[] frames = HostRun.Answers(log, "frame");
			// Frames 0-9 belong to the shower, frame 10 to the bolide, and the rest to the
			// break-up.
			Assert.Contains(frames.Take(10), f => f.Contains("material='MunGlow meteor streak'")); // the shower's first, 0.2 s in
			Assert.Contains("[Button] Stop shower", log);
			Assert.Contains("material='MunGlow meteor soft glow'", frames[10]); // the bolide's halo
			// The break-up's smoke puff shines at 0.18 x brightness 2 (its tint is half that).
			Assert.Contains(frames.Skip(11), f => Regex.IsMatch(f, @"soft glow' .*_TintColor=RGBA\(0\.18, 0\.18, 0\.18, 0\.5\)\}"));
			string last = log.Substring(log.LastIndexOf("[Window]", StringComparison.Ordinal));
			Assert.Contains("[Button] Meteor shower, 60 s", last);
			Assert.DoesNotContain("test shower", last);
		}

		[Fact]
		public void MeteorsBehindEveCloudsLightThemOnlyWithTheCloudGlowOn()
		{
			// A bolide behind the clouds with the glow off, then one with it on. Only the glow draws a soft glow right
			// after a meteor's streak (its band on the clouds); heads, halos and puffs follow other draws.
			string band = @"meteor streak'[^\n]*\ndraw [^\n]*meteor soft glow'";
			string log = new HostRun("MUN_GLOW\n{\n\tmeteorsNatural = False\n}\n").Play("seconds 5\ntoolbar\nclick Bolide\n" + EveryFrame(8)
				+ "set Glow on clouds behind meteors (experimental, costly) = True\nclick Bolide\n" + EveryFrame(8), "--mods EVE,Scatterer");
			string[] frames = HostRun.Answers(log, "frame");
			Assert.Contains(frames.Take(8), f => f.Contains("meteor soft glow'")); // the first bolide's halo
			// The first eight frames are drawn with the cloud glow still off.
			Assert.DoesNotContain(frames.Take(8), f => Regex.IsMatch(f, band));
			Assert.Contains(frames.Skip(8), f => Regex.IsMatch(f, band));
		}

		[Fact]
		public void DarknessFollowsTheSunBelowTheHorizon()
		{
			double deg = Math.PI / 180;
			Assert.Equal(0, MeteorMath.Darkness(10 * deg));
			Assert.Equal(0, MeteorMath.Darkness(-4 * deg));
			Assert.InRange(MeteorMath.Darkness(-10 * deg), 0.4, 0.6);
			// Sunk to -16° and below, the sky is fully dark.
			Assert.Equal(1, MeteorMath.Darkness(-16 * deg), 9);
			Assert.Equal(1, MeteorMath.Darkness(-60 * deg), 9);
		}

		[Fact]
		public void TheSporadicShareOfTheHourlyRateIsTheSporadicRateTimesDarkness()
		{
			MeteorMath.Night sporadic = new MeteorMath.Night(), shower = new MeteorMath.Night { Shower = true, Zhr = 80 };
			Assert.Equal(6 * 0.7, MeteorMath.HourlyRate(sporadic, 0.5, 0.6, 0.7, 6), 9);
			Assert.Equal(6 * 0.7, MeteorMath.HourlyRate(shower, 0.5, -0.2, 0.7, 6), 9); // radiant below the horizon
			// The shower adds ZHR × sin(radiant altitude) × darkness: 80 × sin 0.6 × 0.7 ≈ 31.6,
			// on top of 6 × 0.7 = 4.2 sporadic.
			Assert.Equal(6 * 0.7 + 80 * Math.Sin(0.6) * 0.7, MeteorMath.HourlyRate(shower, 0.5, 0.6, 0.7, 6), 9);
			// With no darkness, neither share counts.
			Assert.Equal(0, MeteorMath.HourlyRate(shower, 0.5, 0.6, 0, 6));
		}

		[Fact]
		public void TheNightsKindIsChosenFromTheDateAlone()
		{
			int showers = 0, storms = 0;
			for (long n = -600; n < 1800; n++) {
				// The same night and seed, asked twice, must give the same night.
				MeteorMath.Night a = MeteorMath.ForNight(n, 1729), b = MeteorMath.ForNight(n, 1729);
				Assert.True(a.Shower == b.Shower && a.Storm == b.Storm && a.Zhr == b.Zhr && a.RadiantLatitude == b.RadiantLatitude && a.RadiantLongitude == b.RadiantLongitude);
				if (!a.Shower) { Assert.Equal(0, a.Zhr); continue; }
				showers++;
				if (a.Storm) storms++;
				Assert.True(a.Zhr >= 5, "ZHR " + a.Zhr);
				Assert.InRange(a.RadiantLatitude, -Math.PI / 2, Math.PI / 2);
				Assert.InRange(a.RadiantLongitude, 0, 2 * Math.PI);
			}
			// 2400 nights: at least 200 showers and at most 1200.
			Assert.InRange(showers, 2400 / 12, 2400 / 2); // showers come and go: neither never nor every night
			Assert.InRange(storms, 0, showers / 5);
			// A different seed changes some night's shower within the first 400.
			Assert.Contains(Enumerable.Range(0, 400), n => MeteorMath.ForNight(n, 1729).Shower != MeteorMath.ForNight(n, 9648).Shower);
		}

		[Fact]
		public void AMeteorsLightCurveIsZeroAtBothEndsAndTwinkleNeedsAir()
		{
			Assert.Equal(0, MeteorMath.LightCurve(0));
			Assert.Equal(0, MeteorMath.LightCurve(1));
			Assert.True(MeteorMath.LightCurve(0.001) < 0.01 && MeteorMath.LightCurve(0.999) < 0.01);
			int peak = Enumerable.Range(1, 99).OrderBy(i => -MeteorMath.LightCurve(i / 100.0)).First();
			// The peak falls after the middle, between 0.58 and 0.66 of the way.
			Assert.InRange(peak, 58, 66);
			Assert.Equal(1, MeteorMath.LightCurve(peak / 100.0), 2);
			Assert.Equal(0, MeteorMath.TwinkleStrength(0));
			Assert.Equal(1, MeteorMath.TwinkleStrength(1), 9);
		}
	}
}
