using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The ground surfaces the wheels know, one asset named RCCP_GroundMaterials in a Resources folder. Each entry gives
    /// a surface (by its physics material) the tires' grip on it, the slip past which the tires skid, the skid sound and
    /// the skidmarks. The first entry is the default for any surface not listed.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_GroundMaterials : ScriptableObject
    {
        private static RCCP_GroundMaterials instance;

        /// <summary>
        /// The asset, loaded on first use and cached; a failed load is tried again on the next access.
        /// </summary>
        public static RCCP_GroundMaterials Instance
        {
            get
            {
                if (instance == null)
                    instance = Resources.Load<RCCP_GroundMaterials>("RCCP_GroundMaterials");

                return instance;
            }
        }

        /// <summary>
        /// One ground surface.
        /// </summary>
        [Serializable]
        public class GroundMaterialFrictions
        {
            [Tooltip("The physics material of the surface's colliders. The first entry is used for any other material.")]
            public PhysicsMaterial groundMaterial;

            [Tooltip("Scales the tires' grip along the wheel on this surface. 1 = the tire's own grip.")]
            [Min(0f)]
            public float forwardStiffness = 1f;

            [Tooltip("Scales the tires' grip across the wheel on this surface. 1 = the tire's own grip.")]
            [Min(0f)]
            public float sidewaysStiffness = 1f;

            [Tooltip("Sets the tire slip past which the wheel skids: it lays skidmarks and plays the skid sound. A slip at the tire's peak grip reads about 0.25 across and 0.4 along the wheel.")]
            [Min(0f)]
            public float slip = 0.25f;

            [Tooltip("Sets the volume of the skid sound on this surface.")]
            [Range(0f, 1f)]
            public float volume = 1f;

            [Tooltip("The skid sound on this surface.")]
            public AudioClip groundSound;

            [Tooltip("The skidmarks prefab of this surface. The code makes one instance in the scene on first use.")]
            public RCCP_Skidmarks skidmark;

            [NonSerialized] internal RCCP_Skidmarks skidmarks;
        }

        [Tooltip("The surfaces. The first entry is the default.")]
        public GroundMaterialFrictions[] frictions = new GroundMaterialFrictions[0];

        /// <summary>
        /// The entry of the collider's surface: the one with its physics material, else the first. -1 when the list is
        /// empty.
        /// </summary>
        public int FrictionIndex(Collider collider)
        {
            if (frictions.Length == 0)
                return -1;

            PhysicsMaterial material = collider ? collider.sharedMaterial : null;
            if (material)
            {
                for (int i = 0; i < frictions.Length; i++)
                {
                    if (frictions[i].groundMaterial == material)
                        return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// The scene's skidmarks of the entry, made from its prefab on first use (and again in a new scene); null when
        /// the entry has no prefab.
        /// </summary>
        public RCCP_Skidmarks Skidmarks(int index)
        {
            GroundMaterialFrictions entry = frictions[index];
            if (entry.skidmarks == null && entry.skidmark)
                entry.skidmarks = Instantiate(entry.skidmark, Vector3.zero, Quaternion.identity);

            return entry.skidmarks;
        }
    }
}
