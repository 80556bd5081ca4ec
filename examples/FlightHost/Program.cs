// Starts the host: dotnet run --project examples/FlightHost -- [--game DIR] [--moment night|day|eclipse] [--mods EVE,Scatterer,TUFX,ToolbarController]
using System;
using System.Collections.Generic;

namespace FlightHost
{
	public static class Program
	{
		/// <summary>
		/// Each option takes the next argument as its value, which is empty when none is left, and
		/// skips past it; any other argument prints the usage and exits with code 2.
		/// </summary>
		public static int Main(string[] args)
		{
			string game = null, moment = "night";
			List<string> mods = new List<string>();
			for (int i = 0; i < args.Length; i++) {
				string value = i + 1 < args.Length ? args[i + 1] : "";
				switch (args[i]) {
					case "--game": game = value; i++; break;
					case "--moment": moment = value; i++; break;
					case "--mods":
						foreach (string mod in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
							mods.Add(Array.Find(Game.OptionalMods, m => m.Equals(mod.Trim(), StringComparison.OrdinalIgnoreCase)) ?? mod.Trim());
						i++;
						break;
					default:
						Console.Error.WriteLine("usage: FlightHost [--game DIR] [--moment night|day|eclipse] [--mods " + string.Join(",", Game.OptionalMods) + "]");
						return 2;
				}
			}
			Game host = new Game(Console.Out);
			host.Start(game, moment, mods);
			string line;
			while ((line = Console.In.ReadLine()) != null)
				if (!host.Execute(line)) return 0;
			// End of input acts like "quit", so the main menu is still loaded once.
			host.Execute("quit");
			return 0;
		}
	}
}
