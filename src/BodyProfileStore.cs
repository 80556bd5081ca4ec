/*
 * Keeps one config file per body under GameData/MunGlow/BodyProfiles, each holding
 * MUN_GLOW_BODY_PROFILE nodes. Save writes a profile into the file named after its sanitized name.
 * Find reads that file and returns the node whose name matches exactly, Delete removes the file,
 * and LoadAll reads every file in the folder. LoadGameDatabaseProfiles instead takes MUN_GLOW_BODY
 * nodes from the GameDatabase and drops stock presets when the settings turn them off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Saved per-body profiles: GameData/MunGlow/BodyProfiles/<body>.cfg, read from disk
// because the GameDatabase is not reloaded while playing.
public static class BodyProfileStore {
	private const string NodeName = "MUN_GLOW_BODY_PROFILE";

	private static string Folder { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/MunGlow/BodyProfiles"); } }

	private static string PathFor(string body) { return Path.Combine(Folder, SafeFileName(body) + ".cfg"); }

	/// <summary>
	/// Replaces every invalid file-name character, and '/', '\' and ':' on any platform, with '_'.
	/// Null or empty becomes "_", and "." and ".." become "_" and "__". Names can collide: "A/B"
	/// and "A:B" both give "A_B".
	/// </summary>
	internal static string SafeFileName(string name) {
		string result = string.IsNullOrEmpty(name) ? "_" : name;
		foreach (char bad in Path.GetInvalidFileNameChars()) result = result.Replace(bad, '_');
		result = result.Replace('/', '_').Replace('\\', '_').Replace(':', '_');
		return result == "." || result == ".." ? result.Replace('.', '_') : result;
	}

	public static ConfigNode Find(string body) {
		if (string.IsNullOrEmpty(body)) return null;
		ConfigNode root = ConfigNode.Load(PathFor(body));
		if (root == null) return null;
		// The name check is exact and case-sensitive, so a profile written under a colliding file
		// name for another body is not returned.
		foreach (ConfigNode n in root.GetNodes(NodeName))
			if (n.GetValue("name") == body) return n;
		return null;
	}

	public static string Save(ConfigNode profile) {
		string body = profile == null ? null : profile.GetValue("name");
		if (string.IsNullOrEmpty(body)) throw new ArgumentException("Body profile without a name");
		Directory.CreateDirectory(Folder);
		string path = PathFor(body);
		// The file is rewritten with this profile alone, replacing whatever it held, including a
		// colliding body's profile.
		ConfigNode root = new ConfigNode();
		root.AddNode(profile);
		if (!root.Save(path)) throw new IOException("Cannot write " + path);
		return path;
	}

	public static bool Delete(string body) {
		if (string.IsNullOrEmpty(body)) return false;
		string path = PathFor(body);
		if (!File.Exists(path)) return false;
		File.Delete(path);
		return true;
	}

	public static IEnumerable<ConfigNode> LoadAll() {
		return LoadFolder(Folder, NodeName);
	}

	internal static List<ConfigNode> LoadFolder(string folder, string nodeName) {
		List<ConfigNode> result = new List<ConfigNode>();
		if (!Directory.Exists(folder)) return result;
		string[] files = Directory.GetFiles(folder, "*.cfg");
		// Sorting ignores case, so the order does not depend on the file system; a file that fails
		// to load is logged and skipped.
		Array.Sort(files, StringComparer.OrdinalIgnoreCase);
		foreach (string file in files) {
			try {
				ConfigNode root = ConfigNode.Load(file);
				if (root != null) result.AddRange(root.GetNodes(nodeName));
			} catch (Exception e) {
				Debug.LogWarning("[MunGlow.Profile] Cannot read " + file + ": " + e.Message);
			}
		}
		return result;
	}

	// Planet-pack MUN_GLOW_BODY nodes in priority order; the stock colour presets only while the user keeps them on.
	public static IEnumerable<ConfigNode> LoadGameDatabaseProfiles(ConfigNode settings) {
		// stockColourPresets defaults to true; when it is false, nodes whose profileKind is
		// StockPreset are dropped.
		bool stockPresets = BodyCatalog.Bool(settings, "stockColourPresets", true);
		List<ConfigNode> result = new List<ConfigNode>();
		foreach (ConfigNode n in ProfileConfig.Ordered(GameDatabase.Instance.GetConfigNodes("MUN_GLOW_BODY")))
			if (stockPresets || n.GetValue("profileKind") != "StockPreset") result.Add(n);
		return result;
	}
}
