/*
 * Acts as a trigger volume that tells a vehicle's AI to slow down while the vehicle is inside it,
 * using targetSpeed as the limit. Each physics step, OnTriggerStay resolves the touching collider
 * to its vehicle and reports entry only once the vehicle's pivot lies inside the box.
 * OnTriggerExit clears the zone on the AI.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{

    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/AI/RCCP AI Brake Zone")]
    [MovedFrom(true, sourceNamespace: "QualeVo.AI")]
    public class RCCP_AIBrakeZone : RCCP_GenericComponent
    {

        [Tooltip("Sets the target speed in km/h for the AI while the AI vehicle is inside this brake zone. If the vehicle is faster than this speed, the AI releases the throttle and brakes.")]
        [Range(5, 360)]
        public float targetSpeed = 50f;

        private BoxCollider trigger;

        private void Awake()
        {

            // Caches the BoxCollider whose world bounds OnTriggerStay tests the vehicle position
            // against.
            TryGetComponent(out trigger);

        }

        private void OnTriggerStay(Collider other)
        {

            // Unity still sends trigger messages to disabled components, so this check is what
            // makes disabling the zone take effect.
            if (!enabled)
                return;

            // Searching parents lets a collider on any child part of the vehicle resolve to the
            // vehicle itself.
            RCCP_CarController vehicle = other.GetComponentInParent<RCCP_CarController>();

            if (!vehicle)
                return;

            if (!vehicle.OtherAddonsManager)
                return;

            if (!vehicle.OtherAddonsManager.AI)
                return;

            // The world-space axis-aligned bounds are tested against the vehicle's pivot, so
            // merely touching the zone with a bumper does not trigger braking.
            if (trigger.bounds.Contains(vehicle.transform.position))
                vehicle.OtherAddonsManager.AI.EnteredBrakeZone(this);

        }

        private void OnTriggerExit(Collider other)
        {

            if (!enabled)
                return;

            RCCP_CarController vehicle = other.GetComponentInParent<RCCP_CarController>();

            if (!vehicle)
                return;

            if (!vehicle.OtherAddonsManager)
                return;

            if (!vehicle.OtherAddonsManager.AI)
                return;

            // Fires for each of the vehicle's colliders that leaves, so the AI may receive this
            // more than once.
            vehicle.OtherAddonsManager.AI.ExitedBrakeZone();

        }

    }

}
