/*
 * Defines the planet-pack node names and their accepted keys, and answers lookups against them.
 * Keys maps a node kind to its key set; IsKnownKey, IsKnownChild and UnknownKeys test names
 * against it, and Suggest offers the nearest accepted key for a typo. Matching is ordinal and
 * case-sensitive everywhere except Suggest, which lower-cases both sides.
 */
using System;
using System.Collections.Generic;

public static class PackSchema
{
    public const string BodyNode = "MUN_GLOW_BODY";
    public const string CloudLayerNode = "MUN_GLOW_CLOUD_LAYER";
    public const string NestedCloudLayer = "CLOUD_LAYER";
    public const string NestedAtmosphere = "ATMOSPHERE";

    /// <summary>
    /// Bookkeeping keys merged into the body and cloud sets; the ATMOSPHERE set starts from an
    /// empty list instead, so these keys are flagged there.
    /// </summary>
    private static readonly string[] common = {
        "profileVersion", "profilePriority", "profileKind" };

    private static readonly HashSet<string> body = Set(common, new[] {
        "name", "albedo", "albedoKind", "colour", "surfaceModel",
        "surfaceBrightnessMultiplier", "haloMode", "haloSize", "reflectedLightMultiplier",
        "reflectedCloudLight", "cloudReferenceAltitude", "scaleHeight", "extinctionRGB",
        "atmosphereOpticalScale", "rayAerosolExtinction", "rayAnisotropy", "isStar",
        "exclude", "irradiance", "referenceDistance", "stellarFluxMode" });
    /// <summary>
    /// Child nodes allowed inside a body node; no other kind restricts its children.
    /// </summary>
    private static readonly HashSet<string> bodyNodes = new HashSet<string>(StringComparer.Ordinal) {
        "IntensityCurve", NestedCloudLayer, NestedAtmosphere };
    private static readonly HashSet<string> cloud = Set(common, new[] {
        "body", "name", "enabled", "referenceAltitude", "reflectedIntensity",
        "reflectedTint", "reflectedDiffuse", "reflectedEdgeStrength", "reflectedShadows",
        "reflectedLightMarchSteps" });
    private static readonly HashSet<string> atmosphere = Set(new string[0], new[] {
        "rayleigh", "mie", "absorption", "opticalScale", "groundReflectance",
        "skyColour", "horizonColour" });

    /// <summary>
    /// Ordinal union of both lists; duplicates collapse.
    /// </summary>
    private static HashSet<string> Set(string[] a, string[] b)
    {
        HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
        foreach (string key in a) result.Add(key);
        foreach (string key in b) result.Add(key);
        return result;
    }

    /// <summary>
    /// Top-level and nested cloud layers share one key set; any other kind yields null.
    /// </summary>
    private static HashSet<string> Keys(string kind)
    {
        switch (kind)
        {
            case BodyNode: return body;
            case CloudLayerNode:
            case NestedCloudLayer: return cloud;
            case NestedAtmosphere: return atmosphere;
            default: return null;
        }
    }

    public static bool IsKnownKey(string kind, string key)
    {
        HashSet<string> keys = Keys(kind);
        // A null set marks an unchecked kind, so every key passes; for checked kinds a null key
        // fails.
        return keys == null || (key != null && keys.Contains(key));
    }

    public static bool IsKnownChild(string kind, string child)
    {
        return kind != BodyNode
               || (child != null && bodyNodes.Contains(child));
    }

    public static List<string> UnknownKeys(string kind, IEnumerable<string> keys)
    {
        List<string> result = new List<string>();
        // Null input yields an empty list; a repeated key is listed once, in first-seen order.
        if (keys == null)
            return result;
        foreach (string key in keys)
            if (!IsKnownKey(kind, key) && !result.Contains(key))
                result.Add(key);
        return result;
    }

    // Tiny exact typo guidance: never a fuzzy profile selector. Ties sort
    // ordinally, making diagnostics deterministic across dictionary layouts.
    public static string Suggest(string kind, string key)
    {
        HashSet<string> keys = Keys(kind);
        if (keys == null || string.IsNullOrEmpty(key))
            return null;
        string best = null;
        // Starting at 4 admits only candidates within three edits, ties going to the ordinally
        // smaller key. "albdeo" is two substitutions from "albedo" and "Albedo" is zero, so both
        // suggest "albedo".
        int bestDistance = 4;
        foreach (string candidate in keys)
        {
            int distance = Distance(key.ToLowerInvariant(), candidate.ToLowerInvariant());
            if (distance < bestDistance
                || (distance == bestDistance && best != null
                    && string.CompareOrdinal(candidate, best) < 0))
            {
                bestDistance = distance;
                best = candidate;
            }
        }
        return bestDistance <= 3 ? best : null;
    }

    private static int Distance(string a, string b)
    {
        // Two-row Levenshtein where insertion, deletion and substitution each cost one; after the
        // last swap previous holds the final row, and an empty a returns b.Length.
        int[] previous = new int[b.Length + 1], current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1),
                                      previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            int[] swap = previous; previous = current; current = swap;
        }
        return previous[b.Length];
    }
}
