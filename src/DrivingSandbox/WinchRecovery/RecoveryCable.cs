/*
 * Routes a winch cable around static box colliders and renders it as a tube mesh.
 * RecoveryCablePath first raycasts the straight line. When a box collider without a Rigidbody
 * blocks it, that box contributes twelve waypoints just outside its vertical edges, and a
 * shortest-path search over those waypoints finds a route that misses every registered box. The
 * route's segments are then raycast again so a newly hit box can be added, up to four boxes.
 * RecoveryCableTube reads a LineRenderer's positions, converts them into its own local space and
 * rebuilds ring vertices on each call, rebuilding triangles only when the ring count changes.
 */
using UnityEngine;

namespace QualeVo.DrivingSandbox.WinchRecovery {
    // Finds a short route around scene box colliders when a straight cable would cut through them.
    internal sealed class RecoveryCablePath {
        /// <summary>
        /// MaxNodes is exactly the start and end nodes plus twelve corner nodes for each of the
        /// MaxBoxes boxes: 2 + 4 × 12 = 50. Clearance is the gap in world units kept between the
        /// corner nodes and a box.
        /// </summary>
        const int MaxBoxes = 4;
        const int MaxNodes = 50;
        const float Clearance = 0.05f;

        /// <summary>
        /// This is a shared raycast buffer; hits beyond 24 in one cast are dropped.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[24];

        /// <summary>
        /// For each registered box, in registration order, these hold the collider, a matrix from
        /// world space to coordinates centred on the box, and the half size used for blocking
        /// tests. nodes holds the search graph, points holds the solved route, and the last three
        /// arrays are shortest-path bookkeeping.
        /// </summary>
        readonly BoxCollider[] boxes = new BoxCollider[MaxBoxes];
        readonly Matrix4x4[] worldToBox = new Matrix4x4[MaxBoxes];
        readonly Vector3[] halfExtents = new Vector3[MaxBoxes];
        readonly Vector3[] nodes = new Vector3[MaxNodes];
        readonly Vector3[] points = new Vector3[MaxNodes];
        readonly float[] costs = new float[MaxNodes];
        readonly bool[] visited = new bool[MaxNodes];
        readonly int[] previous = new int[MaxNodes];

        public int Count {
            get; private set;
        }

        public float Length {
            get; private set;
        }

        /// <summary>
        /// Route point i is valid for i below Count; index 0 is the start and Count − 1 is the end.
        /// </summary>
        public Vector3 this[int i] {
            get {
                return points[i];
            }
        }

        public bool Solve(Vector3 start, Vector3 end) {
            // The straight line is written first, so an unblocked cable returns it directly.
            Count = 2;
            Length = Vector3.Distance(start, end);
            points[0] = start;
            points[1] = end;

            RaycastHit closest;
            BoxCollider box = FindBox(start, end, out closest);
            if (!box)
                return true;

            nodes[0] = start;
            nodes[1] = end;
            // Each pass registers one more box and searches again. The loop ends if an already
            // registered box is hit again, if the end is unreachable, or after four boxes; all of
            // these fall through to the failure result.
            for (int boxCount = 0; boxCount < MaxBoxes; boxCount++) {
                if (System.Array.IndexOf(boxes, box, 0, boxCount) >= 0)
                    break;
                boxes[boxCount] = box;
                AddCorners(box, boxCount, start, end);
                if (!FindRoute(boxCount + 1))
                    break;

                box = null;
                // The route is checked segment by segment and stops at the first blocked one,
                // whose box is registered on the next pass.
                for (int i = 1; i < Count && !box; i++)
                    box = FindBox(points[i - 1], points[i], out closest);
                if (!box)
                    return true;
            }

            // On failure Count and Length are zeroed, so the indexer has no valid points.
            Count = 0;
            Length = 0.0f;
            return false;
        }

        /// <summary>
        /// This returns the nearest hit BoxCollider along the segment that has no attached
        /// Rigidbody, skipping triggers and other collider types. closest stays a default hit when
        /// nothing qualifies, and a segment shorter than 0.0001 counts as unobstructed.
        /// </summary>
        public BoxCollider FindBox(Vector3 start, Vector3 end, out RaycastHit closest) {
            Vector3 delta = end - start;
            float length = delta.magnitude;
            closest = new RaycastHit();
            if (length < 0.0001f)
                return null;

            int count = Physics.RaycastNonAlloc(start, delta / length, hits, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            BoxCollider result = null;
            for (int i = 0; i < count; i++) {
                RaycastHit hit = hits[i];
                BoxCollider collider = hit.collider as BoxCollider;
                if (collider && !collider.attachedRigidbody && (!result || hit.distance < closest.distance)) {
                    result = collider;
                    closest = hit;
                }
            }
            return result;
        }

        void AddCorners(BoxCollider box, int i, Vector3 start, Vector3 end) {
            Transform transform = box.transform;
            // This matrix maps world points into box-local units with the box center at the
            // origin, which is the space Blocked tests in.
            worldToBox[i] = Matrix4x4.Translate(-box.center) * transform.worldToLocalMatrix;
            Vector3 scale = transform.lossyScale;
            // Clearance is converted to local units per axis: with a lossy scale of 2 on x, halo.x
            // is 0.025, which is 0.05 in world space.
            Vector3 halo = new Vector3(Clearance / Mathf.Abs(scale.x), Clearance / Mathf.Abs(scale.y), Clearance / Mathf.Abs(scale.z));
            Vector3 half = box.size * 0.5f;
            // The segment midpoint's height in box space is clamped inside the box, so one node
            // per edge sits near the cable's level.
            float height = Mathf.Clamp(worldToBox[i].MultiplyPoint3x4((start + end) * 0.5f).y, -half.y, half.y);
            // The blocking box grows by only 0.4 of the halo while the nodes sit a full halo out.
            // A segment between two corner nodes that runs along a face therefore lies outside the
            // test box and is not counted as blocked.
            halfExtents[i] = half + halo * 0.4f;
            Vector3 outer = half + halo;
            // Box i owns nodes 2 + 12i through 13 + 12i: four vertical edges (x and z at ±1), each
            // with a node at the midpoint height, one at the top and one at the bottom.
            int target = 2 + i * 12;
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2) {
                    Vector3 local = box.center + new Vector3(x * outer.x, 0f, z * outer.z);
                    nodes[target++] = transform.TransformPoint(local + Vector3.up * height);
                    nodes[target++] = transform.TransformPoint(local + Vector3.up * outer.y);
                    nodes[target++] = transform.TransformPoint(local - Vector3.up * outer.y);
                }
        }

        /// <summary>
        /// This is Dijkstra's algorithm from node 0 (start) to node 1 (end) over all nodes of the
        /// registered boxes, using a linear scan for the cheapest unvisited node. Edges are
        /// straight lines between nodes, tested with Blocked only when they would lower a cost.
        /// </summary>
        bool FindRoute(int boxCount) {
            int count = 2 + boxCount * 12;
            for (int i = 0; i < count; i++) {
                costs[i] = float.PositiveInfinity;
                visited[i] = false;
            }
            costs[0] = 0.0f;
            for (int step = 0; step < count; step++) {
                int current = -1;
                float currentCost = float.PositiveInfinity;
                for (int i = 0; i < count; i++)
                    if (!visited[i] && costs[i] < currentCost) {
                        current = i;
                        currentCost = costs[i];
                    }
                // No reachable unvisited node is left, so the end cannot be reached.
                if (current < 0)
                    return false;
                // The end node is final once it is the cheapest unvisited node, and its cost
                // becomes the route length. The route is rebuilt by following previous from the
                // end back to the start, then reversed into start-to-end order.
                if (current == 1) {
                    Length = currentCost;
                    Count = 0;
                    for (int route = 1; route != 0; route = previous[route])
                        points[Count++] = nodes[route];
                    points[Count++] = nodes[0];
                    System.Array.Reverse(points, 0, Count);
                    return true;
                }

                visited[current] = true;
                for (int i = 0; i < count; i++)
                    if (!visited[i]) {
                        float cost = currentCost + Vector3.Distance(nodes[current], nodes[i]);
                        if (cost < costs[i] && !Blocked(nodes[current], nodes[i], boxCount)) {
                            costs[i] = cost;
                            previous[i] = current;
                        }
                    }
            }
            return false;
        }

        /// <summary>
        /// A segment is blocked if it crosses any registered box, each tested in its own box space
        /// against the inflated half size.
        /// </summary>
        bool Blocked(Vector3 start, Vector3 end, int boxCount) {
            for (int i = 0; i < boxCount; i++) {
                Vector3 local = worldToBox[i].MultiplyPoint3x4(start);
                Vector3 localEnd = worldToBox[i].MultiplyPoint3x4(end);
                if (Intersects(local, localEnd - local, halfExtents[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This is a slab test of start + t·delta for t in [0, 1] against a box centred at the
        /// origin. For example, with start (−2, 0, 0), delta (4, 0, 0) and half (1, 1, 1), the x
        /// axis gives a = 0.25 and b = 0.75, so enter is 0.25 and exit is 0.75; y and z have no
        /// movement and start inside, so the segment intersects. An axis with almost no movement
        /// rejects only when the start lies outside that slab.
        /// </summary>
        static bool Intersects(Vector3 start, Vector3 delta, Vector3 half) {
            float enter = 0.0f, exit = 1.0f;
            for (int axis = 0; axis < 3; axis++) {
                if (Mathf.Abs(delta[axis]) < 0.00001f) {
                    if (Mathf.Abs(start[axis]) > half[axis])
                        return false;
                    continue;
                }
                float a = (-half[axis] - start[axis]) / delta[axis];
                float b = (half[axis] - start[axis]) / delta[axis];
                enter = Mathf.Max(enter, Mathf.Min(a, b));
                exit = Mathf.Min(exit, Mathf.Max(a, b));
                if (enter > exit)
                    return false;
            }
            return true;
        }
    }

    // Keeps one cylindrical mesh and updates it along each LineRenderer point.
    internal sealed class RecoveryCableTube {
        /// <summary>
        /// Each ring has twelve sides plus a thirteenth vertex that repeats the first, so u can run
        /// from 0 to 1 across the seam. Radius is in the filter's local units, and v advances by
        /// one every TextureRepeat units of cable length.
        /// </summary>
        const int Sides = 12;
        const int RingVertices = Sides + 1;
        const float Radius = 0.025f;
        const float TextureRepeat = 0.157f;
        static readonly Vector2[] Circle = BuildCircle();

        /// <summary>
        /// This samples the unit circle at Sides angles and copies the first entry into the last.
        /// </summary>
        static Vector2[] BuildCircle() {
            Vector2[] result = new Vector2[RingVertices];
            for (int i = 0; i < Sides; i++) {
                float angle = Mathf.PI * 2.0f * i / Sides;
                result[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }
            result[Sides] = result[0];
            return result;
        }

        readonly MeshFilter filter;
        readonly MeshRenderer renderer;
        readonly Mesh mesh;
        int ringCount;
        /// <summary>
        /// The initial capacities fit eight rings: 8 × 13 = 104 vertices and 7 × 12 × 6 = 504
        /// indices. The point buffer starts at eight and grows to the LineRenderer's position
        /// count.
        /// </summary>
        readonly System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>(104);
        readonly System.Collections.Generic.List<Vector3> normals = new System.Collections.Generic.List<Vector3>(104);
        readonly System.Collections.Generic.List<Vector4> tangents = new System.Collections.Generic.List<Vector4>(104);
        readonly System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>(104);
        readonly System.Collections.Generic.List<int> indices = new System.Collections.Generic.List<int>(6 * Sides * 7);
        Vector3[] points = new Vector3[8];

        /// <summary>
        /// The constructor creates a dynamic, unsaved mesh owned by this object and assigns it to
        /// the filter; Release destroys it.
        /// </summary>
        public RecoveryCableTube(MeshFilter filter, MeshRenderer renderer) {
            this.filter = filter;
            this.renderer = renderer;
            mesh = new Mesh();
            mesh.name = "Recovery Winch Cable";
            mesh.hideFlags = HideFlags.DontSave;
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
        }

        /// <summary>
        /// Draw rebuilds the tube along the path's current positions; with fewer than two distinct
        /// points it hides the renderer instead.
        /// </summary>
        public void Draw(LineRenderer path) {
            if (points.Length < path.positionCount)
                points = new Vector3[path.positionCount];
            int count = path.GetPositions(points);
            // Positions end up in the filter's local space: for a path in local space, the matrix
            // first maps them to world space and then into the filter's space.
            Matrix4x4 matrix = filter.transform.worldToLocalMatrix;
            if (!path.useWorldSpace)
                matrix *= path.transform.localToWorldMatrix;
            int pointCount = 0;
            // This compacts in place: points within 0.0001 of the last kept point are dropped, and
            // the write index pointCount never passes the read index i.
            for (int i = 0; i < count; i++) {
                Vector3 point = matrix.MultiplyPoint3x4(points[i]);
                if (pointCount != 0 && (point - points[pointCount - 1]).sqrMagnitude <= 0.00000001f)
                    continue;
                points[pointCount++] = point;
            }
            if (pointCount < 2) {
                Hide();
                return;
            }

            vertices.Clear();
            normals.Clear();
            tangents.Clear();
            uv.Clear();
            // The first ring's frame starts from Vector3.right turned to the first segment's
            // direction.
            Vector3 previousDirection = (points[1] - points[0]).normalized;
            Vector3 outgoingDirection = previousDirection;
            Vector3 normal = Quaternion.FromToRotation(Vector3.forward, previousDirection) * Vector3.right;
            float distance = 0.0f;
            for (int pointIndex = 0; pointIndex < pointCount; pointIndex++) {
                // Each ring faces the bisector of its incoming and outgoing directions, so joints
                // are mitred. The last point has no outgoing segment and reuses the incoming
                // direction, and a full reversal, where the sum nearly vanishes, falls back to the
                // outgoing direction.
                Vector3 segment = pointIndex + 1 < pointCount ? points[pointIndex + 1] - points[pointIndex] : Vector3.zero;
                float segmentLength = segment.magnitude;
                Vector3 next = segmentLength > 0.0f ? segment / segmentLength : previousDirection;
                Vector3 ribbon = previousDirection + next;
                Vector3 direction = ribbon.sqrMagnitude > 0.0001f ? ribbon.normalized : next;
                // The normal is carried along by the smallest rotation between consecutive ring
                // directions and then re-orthogonalised against the new direction, which keeps the
                // rings from twisting between points.
                normal = Quaternion.FromToRotation(outgoingDirection, direction) * normal;
                Vector3 binormal = Vector3.Cross(direction, normal).normalized;
                normal = Vector3.Cross(binormal, direction);
                for (int side = 0; side < RingVertices; side++) {
                    Vector2 ring = Circle[side];
                    // push is the unit radial vector and is reused as the vertex normal; the
                    // tangent runs around the ring with w = 1. v is the cable length up to this
                    // ring divided by TextureRepeat.
                    Vector3 push = normal * ring.x + binormal * ring.y;
                    Vector3 tangent = binormal * ring.x - normal * ring.y;
                    vertices.Add(points[pointIndex] + push * Radius);
                    normals.Add(push);
                    tangents.Add(new Vector4(tangent.x, tangent.y, tangent.z, 1.0f));
                    uv.Add(new Vector2(side / (float)Sides, distance / TextureRepeat));
                }
                distance += segmentLength;
                previousDirection = next;
                outgoingDirection = direction;
            }

            // The vertex count is ring count × 13, so existing triangles stay valid while the ring
            // count is unchanged. When the count changes, the mesh is cleared first so old
            // triangles cannot reference vertices beyond the new array.
            bool topologyChanged = ringCount != pointCount;
            if (topologyChanged)
                mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTangents(tangents);
            mesh.SetUVs(0, uv);
            if (topologyChanged) {
                SetTopology(pointCount);
                ringCount = pointCount;
            }
            // Triangles are set without computing bounds and vertices move on every call, so
            // bounds are recalculated here.
            mesh.RecalculateBounds();
            renderer.enabled = true;
        }

        /// <summary>
        /// This adds two triangles per side between each pair of adjacent rings; the duplicated
        /// seam vertex means side + 1 never wraps. For 3 rings that is 2 × 12 × 6 = 72 indices.
        /// </summary>
        void SetTopology(int rings) {
            indices.Clear();
            for (int ring = 0; ring < rings - 1; ring++)
                for (int side = 0; side < Sides; side++) {
                    int current = ring * RingVertices + side;
                    int next = current + RingVertices;
                    indices.Add(current);
                    indices.Add(current + 1);
                    indices.Add(next);
                    indices.Add(current + 1);
                    indices.Add(next + 1);
                    indices.Add(next);
                }
            mesh.SetTriangles(indices, 0, false);
        }

        public void Hide() {
            if (renderer)
                renderer.enabled = false;
        }

        /// <summary>
        /// Release detaches the mesh only if the filter still holds this one, then destroys it.
        /// </summary>
        public void Release() {
            if (filter && filter.sharedMesh == mesh)
                filter.sharedMesh = null;
            Object.Destroy(mesh);
        }
    }
}
