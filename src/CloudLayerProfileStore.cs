/*
 * Keeps one config file per body and cloud layer: Save writes a profile to a path built from its
 * body and name values, Find reloads that file and returns the matching node, Delete removes the
 * file, and LoadAll passes the folder and node name to BodyProfileStore.LoadFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;

// Saved per-layer cloud profiles: GameData/MunGlow/CloudProfiles/<body>_<layer>.cfg, keyed by body and name.
public static class CloudLayerProfileStore {
	private const string NodeName = "MUN_GLOW_CLOUD_LAYER_PROFILE";

	private static string Folder { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/MunGlow/CloudProfiles"); } }

	private static string PathFor(string body, string layer) {
		return Path.Combine(Folder, BodyProfileStore.SafeFileName(body + "_" + layer) + ".cfg");
	}

	public static ConfigNode Find(string body, string layer) {
		if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(layer)) return null;
		ConfigNode root = ConfigNode.Load(PathFor(body, layer));
		if (root == null) return null;
		// The values are compared because different pairs can share a file: body "A_B" with layer
		// "C" and body "A" with layer "B_C" both give "A_B_C".
		foreach (ConfigNode n in root.GetNodes(NodeName))
			if (n.GetValue("body") == body && n.GetValue("name") == layer) return n;
		return null;
	}

	public static string Save(ConfigNode profile) {
		string body = profile == null ? null : profile.GetValue("body");
		string layer = profile == null ? null : profile.GetValue("name");
		if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(layer)) throw new ArgumentException("Cloud layer profile without body or name");
		Directory.CreateDirectory(Folder);
		string path = PathFor(body, layer);
		// The new root holds only this profile, so saving a pair again replaces its earlier file.
		ConfigNode root = new ConfigNode();
		root.AddNode(profile);
		if (!root.Save(path)) throw new IOException("Cannot write " + path);
		return path;
	}

	public static bool Delete(string body, string layer) {
		if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(layer)) return false;
		string path = PathFor(body, layer);
		if (!File.Exists(path)) return false;
		File.Delete(path);
		return true;
	}

	public static IEnumerable<ConfigNode> LoadAll() {
		return BodyProfileStore.LoadFolder(Folder, NodeName);
	}
}
