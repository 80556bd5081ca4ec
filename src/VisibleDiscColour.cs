/*
 * Estimates the colour of a body's sunlit, visible disc from its surface texture. Capture takes
 * 256 area-spaced samples per catalogue entry, each pairing a surface direction with a texture
 * colour. Evaluate weights them by viewer and star direction, then blends toward the entry's own
 * colour as coverage falls. Capture must run before Evaluate has anything to use, and Clear drops
 * every snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class VisibleDiscColour
{
    private sealed class Sample { public Vector3 Normal; public Color Colour; }
    private sealed class Snapshot { public Transform Transform; public Sample[] Samples; }
    /// <summary>
    /// Recapturing an entry replaces its snapshot.
    /// </summary>
    private readonly Dictionary<BodyCatalog.Entry, Snapshot> snapshots = new Dictionary<BodyCatalog.Entry, Snapshot>();
    public bool Enabled = true;
    public string Status = "surface map sampling waiting";
    public void Clear() { snapshots.Clear(); }

    public void Capture(BodyCatalog.Entry entry, Renderer renderer, Texture2D readable)
    {
        // Entries with an explicit colour are never sampled, and Evaluate returns their colour
        // directly.
        if (!Enabled || entry.ExplicitColour) return;
        try
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return;
            Mesh mesh = filter.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            Vector2[] uvs = mesh.uv;
            int[] triangles = mesh.triangles;
            // One UV is needed per vertex, because UVs are indexed by the same triangle indices.
            if (uvs.Length != vertices.Length || triangles.Length < 3) return;
            int triangleCount = triangles.Length / 3;
            double[] starts = new double[triangleCount];
            double area = 0.0;
            for (int i = 0; i < triangleCount; i++)
            {
                int a = triangles[i * 3], b = triangles[i * 3 + 1], c = triangles[i * 3 + 2];
                area += Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).magnitude * 0.5;
                // starts[i] holds the total area up to and including triangle i, which makes it
                // increasing for the cursor search.
                starts[i] = area;
            }
            if (area <= 0.0) return;

            const int sampleCount = 256;
            Sample[] samples = new Sample[sampleCount];
            int triangleCursor = 0;
            for (int i = 0; i < sampleCount; i++)
            {
                // Targets sit at the midpoints of 256 equal area strata. Example: area 10 gives a
                // first target of about 0.0195. Since targets only grow, the cursor only moves
                // forward.
                double target = area * (i + 0.5) / sampleCount;
                while (triangleCursor < triangleCount - 1 && starts[triangleCursor] < target) triangleCursor++;
                int a = triangles[triangleCursor * 3], b = triangles[triangleCursor * 3 + 1], c = triangles[triangleCursor * 3 + 2];
                // Colour is the mean of bilinear lookups at the three corner UVs, not at the
                // target point.
                Color colour = (readable.GetPixelBilinear(uvs[a].x, uvs[a].y) +
                                readable.GetPixelBilinear(uvs[b].x, uvs[b].y) +
                                readable.GetPixelBilinear(uvs[c].x, uvs[c].y)) / 3f;
                // The normal is the direction from the mesh bounds centre to the triangle
                // centroid, in mesh-local space.
                samples[i] = new Sample { Normal = ((vertices[a] + vertices[b] + vertices[c]) / 3f - mesh.bounds.center).normalized, Colour = colour };
            }
            snapshots[entry] = new Snapshot { Transform = renderer.transform, Samples = samples };
            Status = "visible illuminated mesh UV quadrature (" + sampleCount + " samples); base map only";
        }
        catch (Exception ex)
        {
            // A failed capture drops any older snapshot, so Evaluate falls back to the entry
            // colour.
            snapshots.Remove(entry);
            Status = "mean colour fallback: " + ex.GetType().Name;
        }
    }

    public Color Evaluate(BodyCatalog.Entry entry, Vector3 observerDirection, Vector3 starDirection)
    {
        Snapshot snapshot;
        if (!Enabled || entry.ExplicitColour || !snapshots.TryGetValue(entry, out snapshot) || snapshot.Transform == null)
            return entry.Colour;
        // Directions are moved into mesh-local space to match the sample normals.
        Vector3 viewer = snapshot.Transform.InverseTransformDirection(observerDirection).normalized;
        Vector3 star = snapshot.Transform.InverseTransformDirection(starDirection).normalized;
        Color weighted = Color.black;
        double weightSum = 0.0;
        foreach (Sample sample in snapshot.Samples)
        {
            float weight = (float)RealismMath.ReflectedSampleWeight(Vector3.Dot(sample.Normal, viewer), Vector3.Dot(sample.Normal, star));
            weighted += sample.Colour * weight;
            weightSum += weight;
        }
        if (weightSum < 0.05) return entry.Colour;
        Color map = BodyCatalog.Chroma(weighted);
        // Full confidence needs a weight sum of samples/64, which is 4 for 256 samples. Example: a
        // sum of 2 gives 0.5, and SmoothStep keeps it at 0.5.
        float confidence = Mathf.SmoothStep(0f, 1f, (float)Math.Min(1.0, weightSum / (snapshot.Samples.Length / 64.0)));
        return Color.Lerp(entry.Colour, map, confidence);
    }
}
