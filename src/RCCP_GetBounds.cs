using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Calculates combined Bounds of the Transforms recursively.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_GetBounds
    {

        /// <summary>
        /// Returns the Transform center.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Vector3 GetBoundsCenter(Transform obj)
        {
            return GetBounds(obj).center;
        }

        /// <summary>
        /// Gets the bounds of the renderers under the specified transform. Trail and particle renderers are skipped.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Bounds GetBounds(Transform obj)
        {
            // Includes renderers on inactive children.
            Renderer[] renderers = obj.GetComponentsInChildren<Renderer>();
            // With no eligible renderer, the default Bounds is returned: zero size at the origin.
            Bounds bounds = new();
            bool initialized = false;

            foreach (Renderer item in renderers)
            {
                if (item is TrailRenderer || item is ParticleSystemRenderer)
                    continue;
                // The first renderer seeds the bounds, so the world origin is not pulled in.
                if (!initialized)
                {
                    initialized = true;
                    bounds = item.bounds;
                    continue;
                }
                bounds.Encapsulate(item.bounds);
            }

            return bounds;
        }

        /// <summary>
        /// Gets the bounds of a vehicle in its own rotation-free local space, centered on the vehicle position, using each mesh's local bounds instead of axis-aligned world bounds. Wheel renderers are skipped and each wheel is added as a box sized from its radius and width. Disabled, trail and particle renderers are skipped.
        /// </summary>
        public static Bounds GetVehicleBounds(Transform vehicle)
        {
            // Returns zero-size bounds at the vehicle position if no mesh and no wheel is found.
            Bounds bounds = new();
            bool hasBounds = false;
            // Points are rotated into the vehicle's frame, so the bounds fit the body instead of
            // growing when the vehicle is rotated.
            Quaternion inverseRotation = Quaternion.Inverse(vehicle.rotation);
            Vector3 origin = vehicle.position;

            RCCP_WheelCollider[] wheels = vehicle.GetComponentsInChildren<RCCP_WheelCollider>();
            RCCP_WheelBlur[] wheelBlurs = vehicle.GetComponentsInChildren<RCCP_WheelBlur>();

            foreach (Renderer renderer in vehicle.GetComponentsInChildren<Renderer>())
            {
                // Wheel renderers are skipped here and added later as boxes built from the wheel
                // dimensions.
                if (!renderer.enabled || renderer is TrailRenderer || renderer is ParticleSystemRenderer || IsWheelPart(renderer.transform, wheels, wheelBlurs, vehicle))
                    continue;

                Mesh mesh = null;

                if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }
                else if (renderer is SkinnedMeshRenderer)
                {
                    mesh = ((SkinnedMeshRenderer)renderer).sharedMesh;
                }

                // Renderers without a shared mesh, such as sprites, add nothing.
                if (mesh == null)
                    continue;

                Bounds meshBounds = mesh.bounds;
                Matrix4x4 localToWorld = renderer.transform.localToWorldMatrix;

                // Bounds has no matrix overload, so encapsulate the eight corners of the local box after carrying each one into the vehicle's local space.
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick the sign on each axis: i = 5 (binary 101) gives (+x, -y,
                    // +z).
                    Vector3 corner = meshBounds.center + Vector3.Scale(meshBounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    // MultiplyPoint3x4 keeps the part's scale and rotation, which a renderer's
                    // world AABB would lose.
                    Vector3 local = inverseRotation * (localToWorld.MultiplyPoint3x4(corner) - origin);

                    if (!hasBounds)
                    {
                        // Seeded with a zero-size box at the first corner, so the vehicle origin
                        // is not forced into the bounds.
                        bounds = new Bounds(local, Vector3.zero);
                        hasBounds = true;
                        continue;
                    }

                    bounds.Encapsulate(local);
                }
            }

            // Add each wheel as a box centered on its wheel model, sized from the wheel's radius and width.
            for (int i = 0; i < wheels.Length; i++)
            {

                // Falls back to the collider transform when no wheel model is set.
                Transform model = wheels[i].wheelModel != null ? wheels[i].wheelModel : wheels[i].transform;
                // Only Y scale is used; non-uniform wheel scale is not considered.
                float scale = wheels[i].transform.lossyScale.y;
                float diameter = wheels[i].Radius * scale * 2f;
                Vector3 local = inverseRotation * (model.position - origin);
                // Width lies on the local X axis; height and length both equal the diameter, e.g.
                // radius 0.35 at scale 1 gives 0.7.
                Bounds wheelBounds = new Bounds(local, new Vector3(wheels[i].width * scale, diameter, diameter));

                if (!hasBounds)
                {
                    bounds = wheelBounds;
                    hasBounds = true;
                    continue;
                }

                bounds.Encapsulate(wheelBounds);

            }

            return bounds;
        }

        /// <summary>
        /// Returns true if the Transform belongs to a wheel, a wheel model or a wheel blur.
        /// </summary>
        private static bool IsWheelPart(Transform t, RCCP_WheelCollider[] wheels, RCCP_WheelBlur[] blurs, Transform vehicle)
        {

            for (int i = 0; i < wheels.Length; i++)
            {
                if (t.IsChildOf(wheels[i].transform))
                    return true;
                if (wheels[i].wheelModel != null && t.IsChildOf(wheels[i].wheelModel))
                    return true;
            }

            for (int i = 0; i < blurs.Length; i++)
            {
                // A blur component sitting on the vehicle root is skipped, since every renderer is
                // a child of the root.
                if (blurs[i].transform != vehicle && t.IsChildOf(blurs[i].transform))
                    return true;
            }

            return false;

        }

        /// <summary>
        /// Gets the max extent of the bounds of the transform.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static float MaxBoundsExtent(Transform obj)
        {

            // Measure with the rotation reset
            Quaternion org = obj.rotation;
            // Resets the rotation so GetBounds' world-aligned boxes measure the unrotated object;
            // the rotation is then restored.
            obj.rotation = Quaternion.identity;
            Bounds bounds = GetBounds(obj);
            obj.rotation = org;

            // Get the max extent of the object
            return Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z);

        }

        /// <summary>
        /// Gets the renderer that has bigger mesh than others.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static MeshFilter GetBiggestMesh(Transform obj)
        {

            MeshFilter[] filters = obj.GetComponentsInChildren<MeshFilter>();
            MeshFilter biggestMesh = null;

            for (int i = 0; i < filters.Length; i++)
            {
                // Size is compared by the diagonal length of the local mesh bounds, ignoring
                // transform scale; returns null if no filter has a mesh.
                if (filters[i].sharedMesh != null && (biggestMesh == null || filters[i].sharedMesh.bounds.size.magnitude > biggestMesh.sharedMesh.bounds.size.magnitude))
                    biggestMesh = filters[i];
            }

            return biggestMesh;

        }

    }

}
