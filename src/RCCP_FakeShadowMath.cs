/*
 * Builds flat, upward-facing shadow meshes as raw arrays of positions, normals, per-vertex alpha
 * colours and triangle indices. It also evaluates a sampled height profile. BuildBodyShadow lays
 * out a rectangular grid and asks RoundedRectAlpha for each vertex's alpha, so the fade is baked
 * into vertex colours. BuildSpot makes a three-ring disc with smoothstep alpha. ProfileHeight
 * stands alone, and nothing keeps state between calls.
 */
using UnityEngine;

namespace QualeVo
{
    /// <summary>
    /// Pure-math helpers for the fake-shadow meshes: the body footprint with a soft penumbra,
    /// and the contact spot. No Unity component / runtime code.
    /// </summary>
    public static class RCCP_FakeShadowMath
    {
        /// <summary>Rounded-rectangle alpha: 1 inside, soft falloff over <paramref name="softness"/> m past the edge, 0 beyond.</summary>
        public static float RoundedRectAlpha(float x, float z, float width, float length, float softness, float cornerRadius)
        {
            float halfX = Mathf.Max(0f, width) * 0.5f;
            float halfZ = Mathf.Max(0f, length) * 0.5f;
            if (halfX <= 0f || halfZ <= 0f) return 0f;
            // The fade band lies inside the rectangle: alpha stays 1 until soft metres from the
            // edge and reaches 0 at the edge itself. The cap keeps the band from passing the
            // centre, and the floor keeps the division below defined.
            float soft = Mathf.Clamp(softness, 0.0001f, Mathf.Min(halfX, halfZ));
            // The radius must fit inside what is left after the fade band, which keeps innerX and
            // innerZ non-negative.
            float radius = Mathf.Clamp(cornerRadius, 0f, Mathf.Max(0f, Mathf.Min(halfX, halfZ) - soft));
            float innerX = halfX - soft - radius;
            float innerZ = halfZ - soft - radius;
            float dx = Mathf.Abs(x) - innerX;
            float dz = Mathf.Abs(z) - innerZ;
            float ox = Mathf.Max(dx, 0f);
            float oz = Mathf.Max(dz, 0f);
            // This is the signed distance to a rounded box with inner corners at (innerX, innerZ).
            // Example: width 2, length 4, softness 0.5 and corner 0.2 give soft 0.5, radius 0.2
            // and innerX 0.3; at x 0.9, z 0 the distance is 0.6 - 0.2 = 0.4.
            float distance = Mathf.Sqrt(ox * ox + oz * oz) + Mathf.Min(Mathf.Max(dx, dz), 0f) - radius;
            if (distance <= 0f) return 1f;
            float t = Mathf.Clamp01(distance / soft);
            // This is an inverted smoothstep. Continuing the example, t = 0.8 gives 1 - 0.896 =
            // 0.104, and at x = 1 (the edge) t = 1 gives 0.
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>
        /// A flat mesh patch (X = width, Z = length, centred, normals up) carrying per-vertex alpha = the
        /// rounded-rect falloff (core = 1, edges/corners fade to 0).
        /// </summary>
        public static void BuildBodyShadow(float width, float length, float softness, float cornerRadius, int gridSegments,
            out Vector3[] vertices, out Vector3[] normals, out Color[] colors, out int[] triangles)
        {
            width = Mathf.Max(0f, width);
            length = Mathf.Max(0f, length);
            // Example: 4 segments give a 5 x 5 grid, 25 vertices and 32 triangles (96 indices).
            gridSegments = Mathf.Clamp(gridSegments, 2, 64);
            int side = gridSegments + 1;

            vertices = new Vector3[side * side];
            normals = new Vector3[vertices.Length];
            colors = new Color[vertices.Length];
            triangles = new int[gridSegments * gridSegments * 6];

            for (int j = 0; j < side; j++)
            {
                float zN = (float)j / gridSegments;
                for (int i = 0; i < side; i++)
                {
                    float xN = (float)i / gridSegments;
                    int index = j * side + i;
                    // Vertices span exactly the width and length, centred on the origin, so the
                    // border vertices fade to alpha 0; rows run along X, one row per Z step.
                    float x = (xN - 0.5f) * width;
                    float z = (zN - 0.5f) * length;
                    vertices[index] = new Vector3(x, 0f, z);
                    normals[index] = Vector3.up;
                    colors[index] = new Color(1f, 1f, 1f, RoundedRectAlpha(x, z, width, length, softness, cornerRadius));
                }
            }

            int t = 0;
            for (int j = 0; j < gridSegments; j++)
            {
                for (int i = 0; i < gridSegments; i++)
                {
                    int v00 = j * side + i;
                    int v10 = v00 + 1;
                    int v01 = v00 + side;
                    int v11 = v01 + 1;
                    // Each cell becomes two triangles wound clockwise seen from above, which Unity
                    // treats as front-facing, matching the up normals.
                    triangles[t++] = v00; triangles[t++] = v01; triangles[t++] = v10;
                    triangles[t++] = v10; triangles[t++] = v01; triangles[t++] = v11;
                }
            }
        }

        /// <summary>
        /// Evaluates a sample profile (value + slope at each sample) at z: between two samples it follows the
        /// sample tangents up to where they cross, otherwise interpolates linearly. Linear extrapolation from the ends.
        /// </summary>
        public static float ProfileHeight(float z, float[] sampleZ, float[] sampleHeight, float[] sampleSlope, int count)
        {
            if (count <= 0) return 0f;
            // Outside the samples, the line through the end sample's value and slope continues.
            if (z <= sampleZ[0]) return sampleHeight[0] + sampleSlope[0] * (z - sampleZ[0]);
            int last = count - 1;
            if (z >= sampleZ[last]) return sampleHeight[last] + sampleSlope[last] * (z - sampleZ[last]);
            int i = 0;
            while (z > sampleZ[i + 1]) i++;
            float z0 = sampleZ[i], h0 = sampleHeight[i], m0 = sampleSlope[i];
            float z1 = sampleZ[i + 1], h1 = sampleHeight[i + 1], m1 = sampleSlope[i + 1];
            float denom = (m0 - m1);
            if (Mathf.Abs(denom) > 1e-4f)
            {
                // This solves h0 + m0(z - z0) = h1 + m1(z - z1). Example: (z 0, h 0, slope 1) and
                // (z 2, h 0, slope -1) cross at z 1, so z 0.5 and z 1.5 both give 0.5 and the peak
                // is 1.
                float zx = (h1 - h0 + m0 * z0 - m1 * z1) / denom; // where the tangents cross
                if (zx >= z0 && zx <= z1)
                    return z < zx ? h0 + m0 * (z - z0) : h1 + m1 * (z - z1);
            }
            // Near-parallel slopes, or a crossing outside the segment, fall back to a straight
            // line; a zero-length segment returns h0.
            float span = z1 - z0;
            return span > 1e-6f ? Mathf.Lerp(h0, h1, (z - z0) / span) : h0;
        }

        /// <summary>
        /// A flat disc (XZ, normals up) with three rings: centre α = 1, alpha falls off smoothly to 0 at the rim.
        /// </summary>
        public static void BuildSpot(int radialSegments, out Vector3[] vertices, out Vector3[] normals, out Color[] colors, out int[] triangles)
        {
            radialSegments = Mathf.Clamp(radialSegments, 6, 48);
            vertices = new Vector3[1 + 3 * radialSegments];
            normals = new Vector3[vertices.Length];
            colors = new Color[vertices.Length];
            // This covers a centre fan plus two bands between rings. Example: 6 segments give 19
            // vertices and 18 + 72 = 90 indices.
            triangles = new int[radialSegments * 3 + 2 * radialSegments * 6];

            vertices[0] = Vector3.zero; normals[0] = Vector3.up; colors[0] = Color.white;

            const int rings = 3;
            for (int ring = 1; ring <= rings; ring++)
            {
                float t = ring / (float)rings; // 1/3, 2/3, 1
                // Radii are 1/6, 1/3 and 0.5, so the disc is 1 unit across.
                float radius = 0.5f * t;
                // Ring alphas come out at about 0.74, 0.26 and 0, while the centre keeps 1.
                float alpha = 1f - t * t * (3f - 2f * t); // smoothstep falloff, 0 at the rim
                for (int i = 0; i < radialSegments; i++)
                {
                    float a = 2f * Mathf.PI * i / radialSegments;
                    // Ring r (1-based) starts at 1 + (r - 1) * radialSegments, and angles run from
                    // +X toward +Z.
                    int index = 1 + (ring - 1) * radialSegments + i;
                    vertices[index] = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                    normals[index] = Vector3.up;
                    colors[index] = new Color(1f, 1f, 1f, alpha);
                }
            }

            int k = 0;
            for (int i = 0; i < radialSegments; i++)
            {
                int next = (i + 1) % radialSegments;
                // The order centre, next, current gives the same clockwise-from-above winding as
                // the body grid; the modulo closes the last wedge.
                triangles[k++] = 0;
                triangles[k++] = 1 + next;
                triangles[k++] = 1 + i;
            }
            for (int ring = 0; ring < rings - 1; ring++)
            {
                for (int i = 0; i < radialSegments; i++)
                {
                    int next = (i + 1) % radialSegments;
                    int innerCur = 1 + ring * radialSegments + i;
                    int innerNext = 1 + ring * radialSegments + next;
                    int outerCur = innerCur + radialSegments;
                    int outerNext = innerNext + radialSegments;
                    // Each quad between adjacent rings becomes two triangles, and the outer
                    // indices sit one ring block further on.
                    triangles[k++] = innerCur; triangles[k++] = innerNext; triangles[k++] = outerCur;
                    triangles[k++] = innerNext; triangles[k++] = outerNext; triangles[k++] = outerCur;
                }
            }
        }
    }
}
