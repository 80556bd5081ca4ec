/*
 * Orders planet-pack profile nodes by priority after dropping other profileVersion values, and
 * merges an overlay node onto a copy of a baseline; RaySphereMath adds a ray–sphere hit helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public static class ProfileConfig
{
    public const int Version = 1;

    public static Action<string> Warning;
    /// <summary>
    /// Messages already sent, so a dropped node seen again is not reported twice; nothing is
    /// recorded while Warning is null.
    /// </summary>
    private static readonly HashSet<string> warned = new HashSet<string>(StringComparer.Ordinal);

    private static double Priority(ConfigNode n)
    {
        double value;
        // Missing, unparsable or non-finite priorities count as 0, and invariant culture reads
        // "1.5" alike on every locale.
        return double.TryParse(n.GetValue("profilePriority"), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && GlowPhysics.Finite(value)
            ? value
            : 0.0;
    }

    // Stable sort by priority; later profiles are greater and therefore win
    // any field they both define when the caller builds a dictionary.
    public static List<ConfigNode> Ordered(IEnumerable<ConfigNode> nodes)
    {
        List<ConfigNode> profiles = new List<ConfigNode>();
        foreach (ConfigNode profile in nodes)
        {
            string version = profile.GetValue("profileVersion");
            int parsedVersion;
            // A node with no profileVersion is kept as current.
            if (version != null && (!int.TryParse(version, out parsedVersion) || parsedVersion != Version))
            {
                string warning = "Unsupported profileVersion=" + version
                               + "; node=" + profile.name + "; name=" + profile.GetValue("name");
                if (Warning != null && warned.Add(warning))
                    Warning(warning);
                continue;
            }
            int insertAt = profiles.Count;
            // Steps back only past strictly greater priorities, so ties keep input order:
            // priorities 5, 0, 5 come out as 0, first 5, second 5.
            while (insertAt > 0 && Priority(profiles[insertAt - 1]) > Priority(profile))
                insertAt--;
            profiles.Insert(insertAt, profile);
        }
        return profiles;
    }

    // Child overrides replace by exact immediate child name, retaining the
    // authored order otherwise.
    public static ConfigNode Merge(ConfigNode baseline, ConfigNode overlay)
    {
        if (baseline == null)
            return overlay.CreateCopy();
        ConfigNode result = baseline.CreateCopy();
        foreach (ConfigNode.Value value in overlay.values)
            result.SetValue(value.name, value.value, true);
        HashSet<string> replaced = new HashSet<string>(StringComparer.Ordinal);
        foreach (ConfigNode child in overlay.nodes)
        {
            // Only the first overlay child of a name clears the baseline's children of that name,
            // so every overlay child survives, appended after the baseline's remaining children.
            if (replaced.Add(child.name))
                result.RemoveNodes(child.name);
            result.AddNode(child.CreateCopy());
        }
        return result;
    }
}

public static class RaySphereMath
{
    // Nearest positive root of |origin + direction * t| = radius with origin
    // at the sphere's centre, supplied as projection = -direction . origin and
    // distanceSquared = |origin|^2 (Unity's normalized direction).
    public static double FirstHit(double projection, double distanceSquared, double radius)
    {
        if (!GlowPhysics.Finite(projection) || !GlowPhysics.Finite(distanceSquared)
            || !GlowPhysics.Finite(radius) || radius <= 0.0)
            return double.PositiveInfinity;
        double discriminant = radius * radius - distanceSquared + projection * projection;
        if (discriminant < 0.0)
            return double.PositiveInfinity;
        double root = Math.Sqrt(discriminant);
        double near = projection - root;
        double far = projection + root;
        // The 1e-3 margin stops a ray starting on the surface from hitting itself. distanceSquared
        // 100, projection 10, radius 6 gives near 4; from the centre (0, 0) near is -6, so far 6
        // is returned.
        if (near > 1e-3)
            return near;
        return far > 1e-3 ? far : double.PositiveInfinity;
    }
}
