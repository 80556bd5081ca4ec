/*
 * Builds one reflected-light profile per EVE cloud layer, keyed by body and layer name, and then
 * lets override nodes change the profiles that already exist. Load resets all state, reads the
 * layers, sorts them, and then applies pack and user overrides; ApplyOverrides can apply more
 * afterwards. An override that names no loaded layer never creates a profile and is recorded in
 * Unmatched instead. Eligibility combines a base verdict, fixed when the layer is read, with the
 * Enabled flag that overrides set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// One profile per EVE cloud layer (EVE_CLOUDS/OBJECT), then the overrides in order, later wins:
// pack MUN_GLOW_CLOUD_LAYER, CLOUD_LAYER nested in pack MUN_GLOW_BODY, the user's CLOUD_LAYER
// settings, then saved profiles (ApplyOverrides(..., true) by the caller).
public sealed class CloudProfiles {
	public sealed class Profile {
		/// <summary>
		/// BaseReason is fixed from the layer itself. Reason starts equal to it and is changed by
		/// Apply only while the base verdict is eligible.
		/// </summary>
		public string Body, Name, Reason = "eligible", BaseReason = "eligible";
		public double Height;
		public bool Enabled = true, Eligible = true, BaseEligible = true, Shadows = true;
		public double Intensity = 1.0, TintR = 1.0, TintG = 1.0, TintB = 1.0;
		public double Diffuse = -1.0, EdgeStrength = -1.0;
		public int LightMarchSteps;
		// The reflected light keeps its computed colour: no tint.
		public bool ColourPreserved { get { return TintR == 1.0 && TintG == 1.0 && TintB == 1.0; } }
	}

	private static readonly string[] SelfLitMarks = { "aurora", "lightning", "emissive", "emission" };

	private readonly List<Profile> profiles = new List<Profile>();
	/// <summary>
	/// Ordinal comparison makes the lookup case-sensitive, so an override must spell the body and
	/// layer exactly, apart from the trimming Apply does.
	/// </summary>
	private readonly Dictionary<string, Profile> byKey = new Dictionary<string, Profile>(StringComparer.Ordinal);
	private readonly List<string> unmatched = new List<string>();

	public IEnumerable<Profile> All { get { return profiles; } }
	public IEnumerable<string> Unmatched { get { return unmatched; } }

	/// <summary>
	/// The newline separator keeps pairs apart: body "A B" with layer "C" and body "A" with layer
	/// "B C" would share a key if the separator were a space.
	/// </summary>
	private static string Key(string body, string layer) { return body + "\n" + layer; }

	public Profile Find(string body, string layer) {
		if (body == null || layer == null) return null;
		Profile profile;
		return byKey.TryGetValue(Key(body, layer), out profile) ? profile : null;
	}

	public void Load(ConfigNode settings) {
		// All three collections are cleared, so a second Load replaces the previous state instead
		// of merging into it.
		profiles.Clear(); byKey.Clear(); unmatched.Clear();
		if (GameDatabase.Instance != null) {
			foreach (ConfigNode root in GameDatabase.Instance.GetConfigNodes("EVE_CLOUDS"))
				foreach (ConfigNode layer in root.GetNodes("OBJECT"))
					AddLayer(layer);
			// Sorting happens once all layers are read, so All lists profiles by body and then by
			// name whatever the file order. Overrides never add profiles, so the order holds.
			profiles.Sort((a, b) => {
				int byBody = StringComparer.Ordinal.Compare(a.Body, b.Body);
				return byBody != 0 ? byBody : StringComparer.Ordinal.Compare(a.Name, b.Name);
			});
			// Pack nodes are applied in the order ProfileConfig.Ordered gives, with user false, so
			// disabling a layer here reads "pack excluded".
			foreach (ConfigNode n in ProfileConfig.Ordered(GameDatabase.Instance.GetConfigNodes(PackSchema.CloudLayerNode)))
				Apply(n, null, false);
			foreach (ConfigNode body in BodyProfileStore.LoadGameDatabaseProfiles(settings))
				foreach (ConfigNode n in body.GetNodes(PackSchema.NestedCloudLayer))
					Apply(n, body.GetValue("name"), false);
		}
		if (settings != null)
			foreach (ConfigNode n in settings.GetNodes(PackSchema.NestedCloudLayer))
				Apply(n, null, true);
	}

	public void ApplyOverrides(IEnumerable<ConfigNode> nodes, bool saved) {
		if (nodes == null) return;
		foreach (ConfigNode n in nodes) Apply(n, null, saved);
	}

	private void AddLayer(ConfigNode layer) {
		string name = layer.GetValue("name"), body = layer.GetValue("body");
		// A layer without a name or body is dropped silently and is not recorded as unmatched.
		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(body)) return;
		Profile profile = new Profile { Body = body.Trim(), Name = name.Trim() };
		profile.Height = BodyCatalog.Number(layer, "altitude", 0.0, 0.0, 1.0e8);
		// Only raymarched volumes take MunGlow's reflected light. A layer named (or holding a layer node
		// named) aurora/lightning/emissive makes its own light; any other layer without a
		// layerRaymarchedVolume (2D, particle volume, rain/snow fields) is an effect MunGlow leaves alone.
		string selfLit = SelfLitMark(profile.Name);
		// The first mark found wins: the layer's own name is checked first, then its child nodes
		// in order.
		foreach (ConfigNode child in layer.nodes) if (selfLit == null) selfLit = SelfLitMark(child.name);
		if (selfLit != null) profile.BaseReason = "self-lit: " + selfLit + " layer";
		else if (layer.GetNode("layerRaymarchedVolume") == null) profile.BaseReason = "special effect: no layerRaymarchedVolume";
		profile.BaseEligible = profile.Eligible = profile.BaseReason == "eligible";
		profile.Reason = profile.BaseReason;
		Profile old;
		// A second layer with the same body and name replaces the first one in both the list and
		// the dictionary, so each key appears once.
		if (byKey.TryGetValue(Key(profile.Body, profile.Name), out old)) profiles.Remove(old);
		byKey[Key(profile.Body, profile.Name)] = profile;
		profiles.Add(profile);
	}

	private static string SelfLitMark(string name) {
		if (string.IsNullOrEmpty(name)) return null;
		foreach (string mark in SelfLitMarks)
			if (name.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0) return mark;
		return null;
	}

	private void Apply(ConfigNode n, string parentBody, bool user) {
		if (n == null) return;
		string body = n.GetValue("body");
		// A body value on the node itself wins over the body it is nested in.
		if (string.IsNullOrEmpty(body)) body = parentBody;
		string name = n.GetValue("name");
		if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(name)) return;
		Profile p = Find(body.Trim(), name.Trim());
		if (p == null) {
			string missing = body.Trim() + "/" + name.Trim();
			// Each missing body/name pair is listed once, even if several overrides name it.
			if (!unmatched.Contains(missing)) unmatched.Add(missing);
			return;
		}
		if (n.HasValue("enabled")) {
			p.Enabled = BodyCatalog.Bool(n, "enabled", p.Enabled);
			// A layer that failed the base checks keeps its base reason. For example, a self-lit
			// layer given enabled = true still reads "self-lit: aurora layer" and stays
			// ineligible.
			if (p.BaseEligible) p.Reason = p.Enabled ? "eligible" : user ? "user excluded" : "pack excluded";
		}
		// This is recomputed on every override, even one with no enabled value.
		p.Eligible = p.BaseEligible && p.Enabled;
		// Each read passes the profile's current value as the fallback, so later overrides start
		// from what earlier ones set.
		p.Height = BodyCatalog.Number(n, "referenceAltitude", p.Height, 0.0, 1.0e8);
		p.Intensity = BodyCatalog.Number(n, "reflectedIntensity", p.Intensity, 0.0, 3.0);
		if (n.HasValue("reflectedTint")) {
			// The current tint, with alpha 1, is the fallback colour; only the red, green and blue
			// parts are copied back.
			Color tint = BodyCatalog.ParseColour(n.GetValue("reflectedTint"), new Color((float)p.TintR, (float)p.TintG, (float)p.TintB, 1f));
			p.TintR = tint.r; p.TintG = tint.g; p.TintB = tint.b;
		}
		p.Diffuse = BodyCatalog.Number(n, "reflectedDiffuse", p.Diffuse, -1.0, 1.0);
		p.EdgeStrength = BodyCatalog.Number(n, "reflectedEdgeStrength", p.EdgeStrength, -1.0, 1.0);
		p.Shadows = BodyCatalog.Bool(n, "reflectedShadows", p.Shadows);
		// LightMarchSteps keeps its int default of 0 unless an override sets it; the value is
		// rounded to a whole step count.
		p.LightMarchSteps = (int)Math.Round(BodyCatalog.Number(n, "reflectedLightMarchSteps", p.LightMarchSteps, 0.0, 32.0));
	}
}
