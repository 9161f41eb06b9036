using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
	/// <summary>
	/// Pure geometry / fade math for light cones.
	/// Kept Behaviour-free and static so it is unit-testable without a scene:
	/// mesh building (procedural cone / pool grid + radial falloff alpha),
	/// distance & front-facing fade curves, and the nearest-N budget cutoff.
	/// </summary>
	[MovedFrom(true, "", null, null)]
	public static class RCCP_LightConeMath {

		/// <summary>
		/// Minimum radial segments for a cone (triangle cross-section). Lower values are
		/// clamped.
		/// </summary>
		public const int MinRadialSegments = 3;

		/// <summary>
		/// Builds a cone (light cone) mesh lying along +Z, from z=0 (start radius) to
		/// z=length (end radius), with radial segments and normals and a per-vertex alpha
		/// that fades with distance along the cone (1 at the start, 0 at the end, shaped by
		/// <paramref name="falloffPower"/>). Vertices, normals, colors and triangles are
		/// returned as newly allocated arrays. <paramref name="radialSegments"/> is clamped to a
		/// minimum of <see cref="MinRadialSegments"/>.
		/// </summary>
		public static void BuildCone(float length, float startRadius, float endRadius,
			int radialSegments, int lengthSegments, float falloffPower,
			out Vector3[] vertices, out Vector3[] normals, out Color[] colors, out int[] triangles) {

			length = Mathf.Max(0f, length);
			startRadius = Mathf.Max(0f, startRadius);
			endRadius = Mathf.Max(0f, endRadius);
			radialSegments = Mathf.Max(MinRadialSegments, radialSegments);
			// At least one segment, so ring / lengthSegments never divides by zero.
			lengthSegments = Mathf.Max(1, lengthSegments);
			// The floor keeps the end ring at alpha 0. Pow(0, 0) is 1, and a negative power would
			// push it to infinity.
			falloffPower = Mathf.Max(0.01f, falloffPower);

			int ringCount = lengthSegments + 1;
			vertices = new Vector3[ringCount * radialSegments];
			normals = new Vector3[vertices.Length];
			colors = new Color[vertices.Length];
			// Two triangles (six indices) per quad between neighbouring rings.
			triangles = new int[lengthSegments * radialSegments * 6];

			// (endRadius - startRadius) is the radial growth over the cone's length; the
			// cone's slanted side-surface normal leans back along -Z in proportion to it, on
			// top of the radial +-X/+-Y components that are just the outward-facing part.
			float coneSlope = -(endRadius - startRadius);
			// With zero length the radial weight falls back to 1, so equal radii do not yield a
			// zero vector, which normalizes to zero.
			float normalLen = Mathf.Approximately(length, 0f) ? 1f : length;

			for (int ring = 0; ring < ringCount; ring++) {
				float z01 = (float)ring / lengthSegments;
				float z = z01 * length;
				float radius = Mathf.Lerp(startRadius, endRadius, z01);
				float alpha = Mathf.Pow(1f - z01, falloffPower);

				for (int seg = 0; seg < radialSegments; seg++) {
					// Angles stop one step short of a full turn (3 segments: 0, 120 and 240
					// degrees), so no seam vertex is duplicated. The nextSeg wrap-around closes
					// the ring.
					float angle = (float)seg / radialSegments * Mathf.PI * 2f;
					float cx = Mathf.Cos(angle);
					float cy = Mathf.Sin(angle);

					int v = ring * radialSegments + seg;
					vertices[v] = new Vector3(cx * radius, cy * radius, z);
					// Example: start 0.1, end 1.1 and length 4 give a normal along (4cx, 4cy, -1)
					// before normalizing.
					normals[v] = new Vector3(cx * normalLen, cy * normalLen, coneSlope).normalized;
					colors[v] = new Color(1f, 1f, 1f, alpha);
				}
			}

			int tri = 0;
			for (int ring = 0; ring < lengthSegments; ring++) {
				for (int seg = 0; seg < radialSegments; seg++) {
					int nextSeg = (seg + 1) % radialSegments;
					int a = ring * radialSegments + seg;
					int b = ring * radialSegments + nextSeg;
					int c = (ring + 1) * radialSegments + seg;
					int d = (ring + 1) * radialSegments + nextSeg;

					triangles[tri++] = a;
					triangles[tri++] = b;
					triangles[tri++] = c;

					triangles[tri++] = b;
					triangles[tri++] = d;
					triangles[tri++] = c;
				}
			}
		}

		/// <summary>
		/// Builds a flat pool patch (on the local XZ plane, normal +Y) spanning
		/// <paramref name="width"/> x <paramref name="length"/> with <paramref name="gridSegments"/>
		/// subdivisions per side, with a per-vertex alpha that falls off radially from the center
		/// (1 at the center, 0 at the edge), shaped by <paramref name="falloffPower"/>. The patch
		/// is centered on the local origin.
		/// </summary>
		public static void BuildPool(float width, float length, int gridSegments, float falloffPower,
			out Vector3[] vertices, out Vector3[] normals, out Color[] colors, out int[] triangles) {

			width = Mathf.Max(0f, width);
			length = Mathf.Max(0f, length);
			// Even counts put a vertex exactly at the center with alpha 1. Odd counts (3 and up)
			// have no center vertex.
			gridSegments = Mathf.Max(2, gridSegments);
			falloffPower = Mathf.Max(0.01f, falloffPower);

			int ringCount = gridSegments + 1;
			vertices = new Vector3[ringCount * ringCount];
			normals = new Vector3[vertices.Length];
			colors = new Color[vertices.Length];
			triangles = new int[gridSegments * gridSegments * 6];

			for (int iz = 0; iz < ringCount; iz++) {
				float z01 = (float)iz / gridSegments;
				for (int ix = 0; ix < ringCount; ix++) {
					float x01 = (float)ix / gridSegments;
					int v = iz * ringCount + ix;

					float lx = (x01 - 0.5f) * width;
					float lz = (z01 - 0.5f) * length;

					float nx = (x01 - 0.5f) * 2f;
					float nz = (z01 - 0.5f) * 2f;
					// This is 1 at each edge midpoint and about 1.41 at the corners. The clamp
					// zeroes everything outside the inscribed circle, so alpha fades over a disc,
					// not the rectangle. Example: 4 segments, ix 1, iz 2 give distance 0.5 and
					// alpha 0.5^falloffPower.
					float distNormalized = Mathf.Sqrt(nx * nx + nz * nz);
					float alpha = Mathf.Pow(Mathf.Clamp01(1f - distNormalized), falloffPower);

					vertices[v] = new Vector3(lx, 0f, lz);
					normals[v] = Vector3.up;
					colors[v] = new Color(1f, 1f, 1f, alpha);
				}
			}

			int tri = 0;
			for (int iz = 0; iz < gridSegments; iz++) {
				for (int ix = 0; ix < gridSegments; ix++) {
					int a = iz * ringCount + ix;
					int b = a + 1;
					int c = a + ringCount;
					int d = c + 1;

					triangles[tri++] = a;
					triangles[tri++] = c;
					triangles[tri++] = b;

					triangles[tri++] = b;
					triangles[tri++] = c;
					triangles[tri++] = d;
				}
			}
		}

		/// <summary>
		/// Linear fade factor in [0,1]: 1 up to fadeStart, falling linearly to 0 at
		/// cullDistance, and exactly 0 at/beyond cullDistance regardless of start (a
		/// degenerate fadeStart &gt;= cullDistance still hard-culls).
		/// </summary>
		public static float DistanceFade01(float distance, float fadeStart, float cullDistance) {
			// Tested first so a degenerate fadeStart >= cullDistance still culls. The next check
			// keeps the division below from using a zero or negative span.
			if (distance >= cullDistance)
				return 0f;
			if (cullDistance <= fadeStart)
				return 1f;
			if (distance <= fadeStart)
				return 1f;
			// Example: fadeStart 20, cullDistance 40 and distance 30 give 0.5.
			return Mathf.Clamp01(1f - (distance - fadeStart) / (cullDistance - fadeStart));
		}

		/// <summary>
		/// Fade factor in [0,1] for how visible a light cone is from the camera based on how
		/// well the camera's direction aligns with the cone's forward axis.
		/// forwardDotToCamera is Vector3.Dot(coneForward, toCamera) with both unit vectors.
		/// At 0 or below (camera at or beyond 90 degrees to the side) the result is 1; it
		/// blends linearly towards frontFade as the value approaches +1 (camera square on
		/// the cone's forward axis), where the result is frontFade.
		/// </summary>
		public static float FrontFade01(float forwardDotToCamera, float frontFade) {
			// Example: a dot of 0.5 with frontFade 0.2 gives 0.6.
			return Mathf.Lerp(1f, Mathf.Clamp01(frontFade), Mathf.Clamp01(forwardDotToCamera));
		}

		/// <summary>
		/// Nearest-N cull cutoff for a frame: the distance of the <paramref name="cap"/>th
		/// nearest known distance out of <c>distances[0..count)</c>. Distance ties are broken
		/// arbitrarily. <c>cap &lt;= 0</c> culls everything; <c>count &lt;= cap</c> imposes no
		/// limit (+infinity cutoff). The first <paramref name="cap"/> entries of
		/// <paramref name="distances"/> are reordered in place.
		/// </summary>
		public static float CutoffDistance(float[] distances, int count, int cap) {
			// Checked before cap, so no candidates means no limit even when cap is 0.
			if (distances == null || count <= 0)
				return float.PositiveInfinity;
			// Negative infinity lies below every finite distance, so nothing falls within the
			// cutoff.
			if (cap <= 0)
				return float.NegativeInfinity;

			// A count beyond the array length is clamped, so the scan never reads past the array.
			count = Mathf.Min(count, distances.Length);
			if (count <= cap)
				return float.PositiveInfinity;

			// Partial selection sort: settle the first `cap` sorted positions, then those
			// positions hold the `cap` nearest distances. `cap` is small (8 by default), so
			// this is O(N * k) -- with no allocation (caller owns the scratch array).
			for (int i = 0; i < cap; i++) {
				int min = i;
				for (int j = i + 1; j < count; j++) {
					if (distances[j] < distances[min])
						min = j;
				}
				if (min != i) {
					float swap = distances[i];
					distances[i] = distances[min];
					distances[min] = swap;
				}
			}
			// Example: {5, 2, 9, 1} with cap 2 leaves 1 and 2 in front and returns 2.
			return distances[cap - 1];
		}
	}
}
