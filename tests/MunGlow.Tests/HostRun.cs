/*
 * Runs FlightHost.dll under dotnet as a child process against a fresh temporary game folder, feeds
 * it a typed script on standard input and returns everything it printed. Tests write config files
 * into that folder before Play and may read them back afterwards with GameFile. Answers splits the
 * printed log by echoed commands. The assembly attribute stops test classes from running in
 * parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MunGlow.Tests
{
	/// <summary>Plays the game as a player does: the FlightHost in its own process, a typed script on its input.</summary>
	public sealed class HostRun
	{
		public string Game { get; }
		public string Output { get; private set; }

		public HostRun(string settings = null)
		{
			// Eight hex digits of a new GUID give each run its own folder, which is not deleted
			// here.
			Game = Path.Combine(Path.GetTempPath(), "munglow-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			if (settings != null) Write("GameData/MunGlow/Settings.cfg", settings);
		}

		public void Write(string relative, string text)
		{
			string path = Path.Combine(Game, relative);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		/// <summary>
		/// A missing file yields null rather than an exception.
		/// </summary>
		public string GameFile(string relative) { string path = Path.Combine(Game, relative); return File.Exists(path) ? File.ReadAllText(path) : null; }

		/// <summary>What the host printed for each typing of a command, in order, each up to the next command.</summary>
		public static string[] Answers(string log, string command)
		{
			List<string> answers = new List<string>();
			for (int at = log.IndexOf("> " + command + "\n", StringComparison.Ordinal); at >= 0; at = log.IndexOf("> " + command + "\n", at + 1, StringComparison.Ordinal)) {
				// An answer starts after the echoed "> command\n", which is the command length
				// plus three characters. It runs to the next line starting with "> ", or to the
				// end of the log for the last command.
				int start = at + command.Length + 3, end = log.IndexOf("\n> ", start - 1, StringComparison.Ordinal);
				answers.Add(end < 0 ? log.Substring(start) : log.Substring(start, end - start));
			}
			return answers.ToArray();
		}

		public string Play(string script, string options = "")
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "FlightHost.dll") + "\" --game \"" + Game + "\" " + options) {
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
			};
			using (Process host = Process.Start(start)) {
				// Standard error is read asynchronously while standard output is read, so neither
				// pipe can fill and stall the host.
				System.Threading.Tasks.Task<string> errors = host.StandardError.ReadToEndAsync();
				// Carriage returns are stripped and quit is appended so the host ends after the
				// script.
				host.StandardInput.Write(script.Replace("\r", "") + "\nquit\n");
				host.StandardInput.Close();
				Output = host.StandardOutput.ReadToEnd();
				// The host gets at most 120000 ms, two minutes, to exit.
				Assert.True(host.WaitForExit(120000), "the host did not end");
				Output += errors.Result;
			}
			// Because error output is appended first, "Exception" in either stream fails the run.
			Assert.DoesNotContain("Exception", Output);
			return Output;
		}
	}
}
