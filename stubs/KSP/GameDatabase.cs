// Stand-in for KSP's GameDatabase, UrlDir and KSPUtil (the game's loaded .cfg files), written for MunGlow's host; not KSP's code.
using System;
using System.Collections.Generic;
using System.IO;

public class GameDatabase
{
	public static GameDatabase Instance { get; private set; } = new GameDatabase();

	readonly List<UrlDir.UrlConfig> configs = new List<UrlDir.UrlConfig>();

	// Host: loads every .cfg under <gameRoot>/GameData (recursively, in path order) into a new Instance.
	public static void Load(string gameRoot)
	{
		GameDatabase db = new GameDatabase();
		string gameData = Path.Combine(gameRoot, "GameData");
		if (Directory.Exists(gameData))
		{
			string[] files = Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories);
			Array.Sort(files, StringComparer.OrdinalIgnoreCase);
			foreach (string file in files)
			{
				ConfigNode root = ConfigNode.Load(file);
				if (root == null) continue;
				string rel = Path.GetRelativePath(gameData, file).Replace('\\', '/');
				UrlDir.UrlFile parent = new UrlDir.UrlFile(rel.Substring(0, rel.Length - 4));
				foreach (ConfigNode node in root.nodes) db.configs.Add(new UrlDir.UrlConfig(parent, node));
			}
		}
		Instance = db;
	}

	public ConfigNode[] GetConfigNodes(string nodeType)
	{
		List<ConfigNode> list = new List<ConfigNode>();
		foreach (UrlDir.UrlConfig c in configs) if (c.type == nodeType) list.Add(c.config);
		return list.ToArray();
	}

	public UrlDir.UrlConfig[] GetConfigs(string nodeType)
	{
		return configs.FindAll(c => c.type == nodeType).ToArray();
	}
}

public class UrlDir
{
	public class UrlFile
	{
		public string url;
		public UrlFile(string url) { this.url = url; }
	}

	public class UrlConfig
	{
		public UrlFile parent;
		public ConfigNode config;
		public string type, name, url;
		// As in KSP: name is the node's 'name' value (else its type), url is the file's url + "/" + name.
		public UrlConfig(UrlFile parent, ConfigNode config)
		{
			this.parent = parent; this.config = config; type = config.name;
			name = config.GetValue("name") ?? type;
			url = parent.url + "/" + name;
		}
	}
}

public static class KSPUtil
{
	// The game folder chosen by the host, ending with a directory separator as in KSP.
	public static string ApplicationRootPath { get; set; } = AppContext.BaseDirectory;
}
