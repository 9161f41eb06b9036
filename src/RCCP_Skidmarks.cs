using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Creates real time skidmarks.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/Misc/RCCP Skidmarks")]
    public class RCCP_Skidmarks : RCCP_GenericComponent
    {

        /// <summary>
        /// One point of a skidmark strip. Sections are linked backwards by lastIndex, and each
        /// linked pair forms one quad.
        /// </summary>
        public class MarkSection
        {

            [Tooltip("Sets the opacity of this section. 0 = invisible, 1 = fully opaque. The code writes this value to the alpha of the vertex color.")]
            public float intensity = 0f;

            [Tooltip("The index of the previous section in the same strip. A value of -1 means that this section starts a new strip.")]
            public int lastIndex = 0;

            [Tooltip("The world position of the center of this section. The code adds Ground Offset along the surface normal.")]
            public Vector3 pos = Vector3.zero;

            [Tooltip("The surface normal at this section.")]
            public Vector3 normal = Vector3.zero;

            [Tooltip("The tangent of this section. The code writes this value to the mesh tangents. The tangent points across the mark, toward the left edge.")]
            public Vector4 tangent = Vector4.zero;

            [Tooltip("The world position of the left edge of this section.")]
            public Vector3 posl = Vector3.zero;

            [Tooltip("The world position of the right edge of this section.")]
            public Vector3 posr = Vector3.zero;

        }

        // Mesh buffers for the current frame.
        //The code allocates these buffers only when the mesh section count changes.
        [NonSerialized] Vector3[] meshVertices;
        [NonSerialized] Vector3[] meshNormals;
        [NonSerialized] Vector4[] meshTangents;
        [NonSerialized] Color[] meshColors;
        [NonSerialized] Vector2[] meshUVs;
        [NonSerialized] int[] meshTriangles;
        [NonSerialized] bool buffersBusy;

        // A copy of the ring buffer for one background mesh rebuild.
        MarkSection[] drawSnapshot;

        // Increases after each reset or deactivation.
        //This value stops an older background task from writing obsolete mesh data.
        [NonSerialized] int drawVersion;
        /// <summary>
        /// Once set, this flag is never cleared, so every later rebuild of this instance runs on
        /// the main thread.
        /// </summary>
        [NonSerialized] bool threadingFailed;
        [NonSerialized] bool destroyed;

        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        [Tooltip("Sets the maximum number of skidmark sections in this instance. If all sections are in use, the code replaces the oldest section. The code creates the buffer at Awake.")]
        [Min(128)]
        public int maxMarks = 1024;  // The number of skidmarks allowed.

        [Tooltip("Sets the height of the skidmarks above the ground surface, in meters. This offset prevents z-fighting with the ground.")]
        [Min(0f)]
        public float groundOffset = .02f;  // The offset for skidmarks relative to the surface height.

        [Tooltip("Sets the minimum spacing between two skidmark sections, as a squared distance in m². A value of 0.04 gives a section every 0.2 m. A lower value gives smoother marks, but old marks disappear sooner because the code reuses the sections faster.")]
        [Min(0f)]
        public float minDistance = .04f;  // How far a vehicle must travel before another section is added. The distance is a squared value.

        MeshFilter meshFilter;
        Mesh mesh;

        int numMarks = 0;  // Current count of skidmark sections, which is also the current write index.

        [NonSerialized]
        [Tooltip("The ring buffer of all skidmark sections in this instance. The code creates Max Marks sections at Awake. The code does not save this buffer in the scene.")]
        public MarkSection[] skidmarks;  // Collection of all skidmark sections in this instance.

        bool updated = false;  // True when new sections have been added and the mesh has to be rebuilt. The flag is cleared after draw has started.

        #region Awake, Enable & Disable

        /// <summary>
        /// Assigns default settings, allocates the ring buffer, and gets the components.
        /// </summary>
        void Awake() {

            // Section positions are stored in world space and written as vertices directly, so
            // this transform must stay at the origin.
            transform.position = Vector3.zero;  // The skidmark mesh uses world-space coordinates, so the object stays at the world origin.

            // At least two slots, so one section can link to a previous one.
            skidmarks = new MarkSection[Mathf.Max(2, maxMarks)];  // Allocate max skidmarks.

            for (int i = 0; i < skidmarks.Length; i++) {

                skidmarks[i] = new MarkSection();  // Create a new skidmark section.

            }

            TryGetComponent(out meshFilter);  // Get mesh filter component.
            mesh = meshFilter.mesh;  // Get mesh.

            updated = false;  // Added for safety.

        }

        void OnEnable() {

            updated = true;

        }

        #endregion

        #region Adding

        /// <summary>
        /// Adds a skidmark section.
        /// </summary>
        /// <param name="pos">The world position of the current contact point.</param>
        /// <param name="normal">The surface normal at the current contact point.</param>
        /// <param name="intensity">The skidmark opacity, from 0 to 1.</param>
        /// <param name="width">The full width of the skidmark section in meters.</param>
        /// <param name="lastIndex">The index of the previous section in the same strip, or -1 when the code starts a new strip.</param>
        public int AddSkidMark(Vector3 pos, Vector3 normal, float intensity, float width, int lastIndex) {

            if (intensity > 1f)
                intensity = 1f;

            // A negative intensity adds nothing and returns -1, so the caller starts a new strip
            // next time.
            if (intensity < 0)
                return -1;

            // A zero position or normal is refused, because FillMeshBuffers reads a zero position
            // or normal as an empty slot.
            if (pos == Vector3.zero)
                return -1;

            if (normal == Vector3.zero)
                return -1;

            int _allocatedMarks = skidmarks.Length;

            // Safety check: an index that is out of range or already overwritten in the ring buffer starts a new strip.
            if (lastIndex < -1 || lastIndex >= numMarks || lastIndex <= (numMarks - _allocatedMarks))
                lastIndex = -1;

            if (lastIndex >= 0) {

                // The caller keeps the same previous index, so the strip goes on from the last
                // section it actually placed. Without this, sections would be packed closer than
                // the spacing limit.
                if ((pos - skidmarks[lastIndex % _allocatedMarks].pos).sqrMagnitude < minDistance)
                    return lastIndex;  // The vehicle moved less than Min Distance since the previous section, so the code keeps the previous section.

            }

            // The write slot wraps, so once the ring is full this reuses the oldest section, and
            // its old links are judged by index in FillMeshBuffers.
            MarkSection _section = skidmarks[numMarks % _allocatedMarks];  // Get next skidmark section.

            _section.pos = pos + normal * groundOffset;
            _section.normal = normal;
            _section.intensity = intensity;
            _section.lastIndex = lastIndex;

            if (lastIndex != -1) {

                MarkSection _lastSection = skidmarks[lastIndex % _allocatedMarks];  // Get the previous skidmark section.

                // Get the normalized direction across the mark.
                Vector3 _across = Vector3.Cross(_section.pos - _lastSection.pos, normal).normalized;

                // Calculate left and right edge positions.
                _section.posl = _section.pos + _across * width * .5f;
                _section.posr = _section.pos - _across * width * .5f;
                _section.tangent = new Vector4(_across.x, _across.y, _across.z, 1);

                // If the previous section starts a strip, the code gives it the tangent of the next section.
                if (_lastSection.lastIndex == -1) {
                    // A section that starts a strip has no direction of its own. It takes the
                    // tangent and edge positions from its first follower, so the first segment has
                    // width.
                    _lastSection.tangent = _section.tangent;
                    _lastSection.posl = _lastSection.pos + _across * width * .5f;
                    _lastSection.posr = _lastSection.pos - _across * width * .5f;
                }

            }

            numMarks++;  // Count the number of skidmarks.

            updated = true;

            // The return value is the running count, not the ring slot. Callers pass it back as
            // lastIndex, and every lookup reduces it with % skidmarks.Length.
            return numMarks - 1;  // The index of the new section.

        }

        #endregion

        #region Drawing & Cleaning

        /// <summary>
        /// Rebuilds the mesh when the buffer has changed.
        /// </summary>
        void LateUpdate() {

            // No change since the last mesh rebuild.
            if (!updated)
                return;

            // Skip this frame when the previous mesh rebuild still runs in the background.
            // The code keeps the dirty flag so it rebuilds later.
            if (buffersBusy)
                return;

            // Cleared before the rebuild starts, so sections added while a background rebuild runs
            // set the flag again and get drawn next frame.
            updated = false;

            if (RCCP_SceneManager.CanUseMultithreading && !threadingFailed) {

                Draw();

            } else {

                DrawRaw();

            }

        }

        /// <summary>
        /// Uses a background task to fill the mesh buffer.
        /// The main thread applies the mesh data afterwards.
        /// </summary>
        public async void Draw() {

            if (destroyed)
                return;

            if (!RCCP_SceneManager.CanUseMultithreading || threadingFailed) {

                DrawRaw();
                return;

            }

            // Another rebuild still fills the current mesh buffer.
            if (buffersBusy) {

                updated = true;
                return;

            }

            // Set on the main thread before the await, so DrawRaw and a later Draw cannot write
            // the shared mesh arrays while the task fills them.
            buffersBusy = true;

            CancellationToken token = cancellationTokenSource.Token;

            // The code increments this value after a reset or deactivation.
            // An older rebuild keeps the previous value and skips its mesh update.
            int version = drawVersion;

            bool fallback = false;

            try {

                EnsureMeshBuffers();

                int _marks = numMarks;
                int _limit = skidmarks.Length;
                // The snapshot and the counts are taken on the main thread before Task.Run.
                // AddSkidMark can then change the live sections during the task without tearing
                // the data the task reads.
                MarkSection[] _snapshot = SnapshotMarks();

                // The task only fills managed arrays. The Mesh API is called after the await,
                // which in Unity resumes on the main thread.
                int _segments = await Task.Run(() => FillMeshBuffers(_marks, _limit, _snapshot), token);

                // Version mismatch after a reset, deactivation, or cancellation.
                // The code skips the mesh update for this rebuild.
                if (destroyed || token.IsCancellationRequested || version != drawVersion || !isActiveAndEnabled)
                    return;

                // The task has finished, so the main thread applies the mesh data.
                ApplyMeshBuffers(_segments);

            } catch (OperationCanceledException) {

                // The object is disabled or destroyed. This rebuild produces no result.

            } catch (Exception e) {

                // Threading is not usable in this environment, as with WebGL without WebAssembly threading.
                // The main thread therefore starts the fallback after the task try block.
                threadingFailed = true;
                fallback = true;
                Debug.LogWarning("RCCP skidmark background rebuild failed; using the main thread. " + e.Message);

            } finally {

                // Cleared on every exit path, including cancellation and a failed task. Otherwise
                // rebuilds would stay blocked for good.
                buffersBusy = false;

                // The object was destroyed while the background task was running, so the CancellationTokenSource can now be disposed safely.
                if (destroyed)
                    cancellationTokenSource.Dispose();

            }

            // Threading failed, so the main thread rebuilds the mesh.
            if (fallback && !destroyed && isActiveAndEnabled) {

                // Buffer contents may be partly written by the failed task, so they are allocated
                // again before the main-thread fill.
                meshVertices = null;  // Forces EnsureMeshBuffers to reallocate next time.
                DrawRaw();

            }

        }

        /// <summary>
        /// Rebuilds the mesh on the main thread.
        /// </summary>
        public void DrawRaw() {

            if (destroyed)
                return;

            if (buffersBusy) {

                updated = true;
                return;

            }

            EnsureMeshBuffers();

            ApplyMeshBuffers(FillMeshBuffers(numMarks, skidmarks.Length, skidmarks));

        }

        /// <summary>
        /// Creates a local copy of the ring buffer for the background task.
        /// The copy stays unchanged while the main thread adds new sections.
        /// </summary>
        MarkSection[] SnapshotMarks() {

            if (drawSnapshot == null || drawSnapshot.Length != skidmarks.Length) {

                drawSnapshot = new MarkSection[skidmarks.Length];

                for (int i = 0; i < skidmarks.Length; i++) {

                    drawSnapshot[i] = new MarkSection();

                }

            }

            for (int i = 0; i < skidmarks.Length; i++) {

                // Copy the field values into the reused snapshot entries without allocation.
                // Assigning the references alone would not keep the snapshot entries independent.
                MarkSection _skidmark = skidmarks[i];
                MarkSection _target = drawSnapshot[i];
                _target.pos = _skidmark.pos;
                _target.normal = _skidmark.normal;
                _target.tangent = _skidmark.tangent;
                _target.posl = _skidmark.posl;
                _target.posr = _skidmark.posr;
                _target.intensity = _skidmark.intensity;
                _target.lastIndex = _skidmark.lastIndex;

            }

            return drawSnapshot;

        }

        /// <summary>
        /// Allocates the mesh buffers at the current skidmark count.
        /// </summary>
        void EnsureMeshBuffers() {

            // Each section can contribute one quad: 4 vertices and 6 triangle indices. With 1024
            // slots that is 4096 vertices and 6144 indices, allocated once for the ring size.
            int _vertexCount = skidmarks.Length * 4;

            if (meshVertices != null && meshVertices.Length == _vertexCount)
                return;

            meshVertices = new Vector3[_vertexCount];
            meshNormals = new Vector3[_vertexCount];
            meshTangents = new Vector4[_vertexCount];
            meshColors = new Color[_vertexCount];
            meshUVs = new Vector2[_vertexCount];
            meshTriangles = new int[skidmarks.Length * 6];

            // MarkDynamic is set on each reallocation, since the mesh is rewritten on most frames
            // that add marks.
            mesh.MarkDynamic();  // Enables optimized updates for the frequently changing mesh.

        }

        /// <summary>
        /// Fills the mesh buffers from the validated skidmarks.
        /// </summary>
        /// <param name="marks">The skidmark count to process.</param>
        /// <param name="limit">The mesh capacity for the processed skidmark count.</param>
        /// <param name="sections">The skidmark sections to process.</param>
        /// <returns>The number of visible triangle sections written to the mesh buffers.</returns>
        int FillMeshBuffers(int marks, int limit, MarkSection[] sections) {

            int _sectionIndex = 0;

            // Slot i is read directly. Before the ring fills, i < marks limits the loop to written
            // slots, and after that all slots are read.
            for (int i = 0; i < marks && i < limit; i++) {

                MarkSection _section = sections[i];

                // Narrow phase of culling. Keeps only sections that are still inside the retained buffer
                // and draws the segment connecting this point with previous point.
                if (_section.lastIndex != -1 && _section.lastIndex >= (marks - limit)) {

                    MarkSection _previousSection = sections[_section.lastIndex % limit];

                    int _v = _sectionIndex * 4;  // Segment's first vertex index in the buffer.
                    int _tri = _sectionIndex * 6;  // Segment's first triangle index in the buffer.

                    // A zero position or normal marks a slot that was never filled. A jump of 10 m
                    // or more between linked sections, such as after a teleport, would draw a long
                    // stretched quad, so that segment is collapsed instead.
                    if (_previousSection.pos != Vector3.zero && _previousSection.normal != Vector3.zero && Vector3.Distance(_section.pos, _previousSection.pos) < 10f) {

                        meshVertices[_v] = _previousSection.posl;
                        meshVertices[_v + 1] = _previousSection.posr;

                        meshVertices[_v + 2] = _section.posl;
                        meshVertices[_v + 3] = _section.posr;

                        meshNormals[_v] = _previousSection.normal;
                        meshNormals[_v + 1] = _previousSection.normal;

                        meshNormals[_v + 2] = _section.normal;
                        meshNormals[_v + 3] = _section.normal;

                        meshTangents[_v] = _previousSection.tangent;
                        meshTangents[_v + 1] = _previousSection.tangent;

                        meshTangents[_v + 2] = _section.tangent;
                        meshTangents[_v + 3] = _section.tangent;

                        meshColors[_v] = new Color(0, 0, 0, _previousSection.intensity);
                        meshColors[_v + 1] = new Color(0, 0, 0, _previousSection.intensity);

                        meshColors[_v + 2] = new Color(0, 0, 0, _section.intensity);
                        meshColors[_v + 3] = new Color(0, 0, 0, _section.intensity);

                        // UV x goes across the strip, and y goes along it.
                        meshUVs[_v] = new Vector2(0, 0);  // Previous section, left.
                        meshUVs[_v + 1] = new Vector2(1, 0);  // Previous section, right.

                        meshUVs[_v + 2] = new Vector2(0, 1);  // Current section, left.
                        meshUVs[_v + 3] = new Vector2(1, 1);  // Current section, right.

                        // Two triangles per segment.
                        meshTriangles[_tri] = _v;
                        meshTriangles[_tri + 2] = _v + 1;
                        meshTriangles[_tri + 1] = _v + 2;

                        meshTriangles[_tri + 3] = _v + 2;
                        meshTriangles[_tri + 5] = _v + 1;
                        meshTriangles[_tri + 4] = _v + 3;

                    } else {

                        // Collapse this segment to zero area, so a vanished previous section leaves no missing section in the strip.
                        for (int j = 0; j < 4; j++) {

                            meshVertices[_v + j] = Vector3.zero;
                            meshNormals[_v + j] = Vector3.zero;
                            meshTangents[_v + j] = Vector4.zero;
                            meshColors[_v + j] = new Color();
                            meshUVs[_v + j] = Vector2.zero;

                        }

                        for (int j = 0; j < 6; j++) {

                            meshTriangles[_tri + j] = 0;

                        }

                    }

                    // Segments are packed densely from index 0, and collapsed ones still count.
                    // The returned count therefore matches exactly the range that ApplyMeshBuffers
                    // uploads.
                    _sectionIndex += 1;

                }

            }

            return _sectionIndex;

        }

        /// <summary>
        /// Writes the filled buffers to the mesh.
        /// </summary>
        /// <param name="segmentCount">The number of triangle sections in the buffers to apply.</param>
        void ApplyMeshBuffers(int segmentCount) {

            // Only the first segmentCount quads are uploaded. Stale data past that range in the
            // arrays is ignored.
            int _verts = segmentCount * 4;

            mesh.Clear();  // Clears the mesh.
            mesh.SetVertices(meshVertices, 0, _verts);  // Sets vertices.
            mesh.SetNormals(meshNormals, 0, _verts);  // Sets vertices normals.
            mesh.SetTangents(meshTangents, 0, _verts);  // Sets vertices tangents.
            mesh.SetTriangles(meshTriangles, 0, segmentCount * 6, 0);  // Sets triangles.
            mesh.SetColors(meshColors, 0, _verts);  // Sets vertices colors.
            mesh.SetUVs(0, meshUVs, 0, _verts);  // Sets vertices uvs.

        }

        /// <summary>
        /// Clears the skidmark mesh.
        /// </summary>
        public void Clean() {

            // Invalidates a running background rebuild, so it cannot restore marks after the
            // clear.
            drawVersion++;  // Invalidate any pending background result.
            // Resetting the count also puts every old index outside the valid range, so callers
            // holding one start a new strip.
            numMarks = 0;
            updated = true;

            if (mesh)
                mesh.Clear();
        }

        public void OnDestroy() {

            if (destroyed)
                return;

            destroyed = true;
            drawVersion++;

            cancellationTokenSource.Cancel();

            // When a rebuild is in flight, the finally block of Draw disposes the source instead.
            if (!buffersBusy)
                cancellationTokenSource.Dispose();

        }

        void OnDisable() {

            drawVersion++;  // Discard any background result for a deactivated object.
            // Any result in flight is dropped, so the mesh is rebuilt after the object is enabled
            // again.
            updated = true;

        }

        #endregion

    }

}
