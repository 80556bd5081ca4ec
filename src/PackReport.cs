/*
 * Checks planet-pack config nodes against PackSchema at most once per process and logs a one-line
 * summary. Run walks each MUN_GLOW_BODY node not marked StockPreset, with its nested CLOUD_LAYER
 * and ATMOSPHERE children, then each top-level MUN_GLOW_CLOUD_LAYER node, then the cloud-layer
 * names the given CloudProfiles left unmatched. Every problem passes through Warn, and the totals
 * land in Summary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Warnings are capped, the rest are counted: a monolithic pack that breaks an
/// early key must not flood the log into uselessness.
/// </summary>
public static class PackReport
{
    /// <summary>
    /// Never cleared, so later Run calls return at once and Summary keeps the first result.
    /// </summary>
    private static bool reported;

    public static int Warnings { get; private set; }

    public static void Run(BodyCatalog catalog, CloudProfiles clouds)
    {
        if (reported) return;
        reported = true;
        Warnings = 0;

        // Exact-case body names; if Bodies is null the set stays empty and every named pack body
        // is reported as unknown.
        HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
        if (FlightGlobals.Bodies != null)
            foreach (CelestialBody body in FlightGlobals.Bodies)
                if (body != null) known.Add(body.name);

        int bodies = 0, layers = 0;
        List<string> parents = new List<string>();
        foreach (UrlDir.UrlConfig url in GameDatabase.Instance.GetConfigs(PackSchema.BodyNode))
        {
            ConfigNode n = url.config;
            // StockPreset profiles are neither counted nor checked; top-level cloud layers below
            // have no such skip.
            if (n.GetValue("profileKind") == "StockPreset") continue;
            bodies++;
            string where = url.url;
            AddFileParent(parents, url);
            string name = n.GetValue("name");
            // A name differing from a loaded body only in case gets the correctly cased name
            // appended by Hint.
            if (string.IsNullOrEmpty(name)) Warn(where + ": " + PackSchema.BodyNode + " without 'name'");
            else if (!known.Contains(name)) Warn(where + ": no celestial body named '" + name + "'" + Hint(name, known));
            CheckKeys(where, PackSchema.BodyNode, n);
            foreach (ConfigNode child in n.nodes)
            {
                if (!PackSchema.IsKnownChild(PackSchema.BodyNode, child.name))
                    Warn(where + ": unknown node '" + child.name + "' inside " + PackSchema.BodyNode);
                else if (child.name == PackSchema.NestedCloudLayer)
                {
                    layers++; // nested override is a layer too
                    CheckKeys(where + "/" + name, PackSchema.NestedCloudLayer, child);
                }
                else if (child.name == PackSchema.NestedAtmosphere)
                    CheckKeys(where + "/" + name, PackSchema.NestedAtmosphere, child);
            }
        }
        foreach (UrlDir.UrlConfig url in GameDatabase.Instance.GetConfigs(PackSchema.CloudLayerNode))
        {
            layers++;
            AddFileParent(parents, url);
            CheckKeys(url.url, PackSchema.CloudLayerNode, url.config);
        }

        if (clouds != null)
            foreach (string name in clouds.Unmatched)
            {
                // Text before the first slash is the body, so "Mun/haze" lists layers on "Mun"; a
                // name without a slash is taken whole as the body.
                int split = name.IndexOf('/');
                string body = split < 0 ? name : name.Substring(0, split);
                List<string> available = new List<string>();
                foreach (CloudProfiles.Profile profile in clouds.All)
                    if (profile.Body == body) available.Add(profile.Name);
                Warn("cloud layer '" + name + "': no EVE layer with this body/name"
                     + (available.Count > 0 ? "; EVE layers of " + body + ": " + string.Join(", ", available.ToArray())
                                            : "; no EVE layers on " + body));
            }

        // Reads like "3 planet-pack bodies, 5 cloud-layer overrides from A, B; warnings=2", with
        // sources in first-seen order.
        Summary = bodies + " planet-pack bodies, " + layers + " cloud-layer overrides"
                  + (parents.Count > 0 ? " from " + string.Join(", ", parents.ToArray()) : "")
                  + "; warnings=" + Warnings;
        Debug.Log("[MunGlow.Pack] " + Summary);
    }

    public static string Summary = "planet-pack profiles not checked yet";

    private static void AddFileParent(List<string> parents, UrlDir.UrlConfig url)
    {
        // Falls back to the config's own url when it has no parent; List.Contains keeps each
        // source once.
        string folder = url.parent != null ? url.parent.url : url.url;
        if (!parents.Contains(folder)) parents.Add(folder);
    }

    private static void CheckKeys(string where, string kind, ConfigNode n)
    {
        foreach (ConfigNode.Value value in n.values)
            if (!PackSchema.IsKnownKey(kind, value.name))
            {
                string suggestion = PackSchema.Suggest(kind, value.name);
                Warn(where + ": unknown key '" + value.name + "' in " + kind
                     + (suggestion != null ? " (did you mean '" + suggestion + "'?)" : ""));
            }
    }

    /// <summary>
    /// Only reached when the exact name is missing, so any case-insensitive match differs in case;
    /// the first one in set order is reported, otherwise the result is empty text.
    /// </summary>
    private static string Hint(string name, HashSet<string> bodies)
    {
        foreach (string body in bodies)
            if (string.Equals(body, name, StringComparison.OrdinalIgnoreCase))
                return " (names are case-sensitive: '" + body + "')";
        return "";
    }

    private static void Warn(string message)
    {
        Warnings++;
        // Counting continues past 200 so Summary still shows the true total.
        if (Warnings <= 200) Debug.LogWarning("[MunGlow.Pack] " + message);
    }
}
