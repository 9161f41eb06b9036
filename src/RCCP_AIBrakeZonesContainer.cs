/*
 * Gathers the child brake zones into a list and moves their objects to the Ignore Raycast layer
 * when the scene starts. GetAllBrakeZones rebuilds the list and is public so it can be refreshed
 * from outside Awake. OnDrawGizmos draws each active zone's box as a translucent red cube in the
 * Scene view, so the zones are visible while editing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{

    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/AI/RCCP AI Brake Zones Container")]
    [MovedFrom(true, sourceNamespace: "QualeVo.AI")]
    public class RCCP_AIBrakeZonesContainer : RCCP_GenericComponent
    {

        [Tooltip("The brake zones of this container. The list updates from the child brake zones while the container is selected in the editor. At start, the code moves each listed brake zone to the Ignore Raycast layer.")]
        public List<RCCP_AIBrakeZone> brakeZones = new List<RCCP_AIBrakeZone>();

        private void Awake()
        {

            // The list is rebuilt before the layer change so that every child zone present at
            // startup is included, not just those saved in the list.
            GetAllBrakeZones();

            foreach (RCCP_AIBrakeZone brakeZone in brakeZones)
                brakeZone.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");

        }

        public void GetAllBrakeZones()
        {

            if (brakeZones == null)
                brakeZones = new List<RCCP_AIBrakeZone>();

            brakeZones.Clear();

            // Replaces the list with a new one that includes inactive children and any zone on the
            // container's own object.
            brakeZones = GetComponentsInChildren<RCCP_AIBrakeZone>(true).ToList();

        }

        private void OnDrawGizmos()
        {

            for (int i = 0; i < brakeZones.Count; i++)
            {

                // activeSelf reads only the zone's own flag, so a zone under an inactive parent is
                // still drawn.
                if (brakeZones[i] != null && brakeZones[i].gameObject.activeSelf)
                {

                    // The zone's transform matrix gives the cube the zone's position, rotation and
                    // scale; a size of (10,2,4) with scale 2 draws as 20×4×8.
                    Gizmos.matrix = brakeZones[i].transform.localToWorldMatrix;
                    Gizmos.color = new Color(1f, 0f, 0f, 0.25f);

                    brakeZones[i].TryGetComponent(out BoxCollider boxCollider);

                    // Falls back to a unit cube when the zone has no BoxCollider.
                    Vector3 boxSize = boxCollider != null ? boxCollider.size : Vector3.one;
                    Gizmos.DrawCube(Vector3.zero, boxSize);

                }

            }

        }

    }

}
