using UnityEngine;

namespace QualeVo
{

    /// <summary>
    /// Reparents a brake caliper gameobject under a pivot attached to the corresponding wheelcollider. Then, follows the wheel's suspension, steering, camber and caster. 
    /// </summary>
#pragma warning disable
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/Misc/RCCP Visual Brake Caliper")]
    public class RCCP_Caliper : RCCP_GenericComponent
    {

        /// <summary>
        /// The RCCP_WheelCollider that this caliper follows. The caliper follows the suspension travel,
        /// steer angle, camber and caster of the wheel, but not the wheel spin. If this field is empty,
        /// the code logs an error and disables this component.
        /// </summary>
        [Tooltip("The RCCP_WheelCollider that this caliper follows. The caliper follows the suspension travel, steer angle, camber and caster of the wheel, but not the wheel spin. If this field is empty, the code logs an error and disables this component.")]
        public RCCP_WheelCollider wheelCollider;

        /// <summary>
        /// Internal pivot object we created. The wheelCollider's transform matches the wheel's
        /// rotation (including steering), so we attach our new parent to that transform but near (at)
        /// the wheel's position instead of the wheelCollider position. This results in the correct
        /// positioning during suspension and steering movement.
        /// </summary>
        private GameObject newPivot;

        /// <summary>
        /// Validates the wheelCollider, then creates the pivot at the wheel model's center and
        /// reparents the caliper to it.
        /// </summary>
        void Awake() {
            // Returning before the pivot is created is safe only because disabling stops
            // LateUpdate from touching the null pivot.
            if (wheelCollider == null) {
                Debug.LogError("WheelCollider is not selected for this caliper named " + transform.name);
                enabled = false;
                return;
            }

            // Get wheelCollider transform into a variable and reparent the caliper to it.
            Transform wheelColliderTransform = wheelCollider.transform;
            transform.SetParent(wheelColliderTransform, true);

            // Get the wheel model center position and store it into a variable.
            Vector3 wheelModelPos = wheelCollider.wheelModel ? RCCP_GetBounds.GetBoundsCenter(wheelCollider.wheelModel) : wheelColliderTransform.position;

            // Create a pivot object but set its position and rotation to the wheel model, 
            // then reattach the caliper to that newly created pivot.
            newPivot = new GameObject("Pivot_" + transform.name);
            // The pivot sits at the wheel model's bounds centre but takes the collider's rotation,
            // so steering turns the caliper about the wheel centre.
            newPivot.transform.SetPositionAndRotation(wheelModelPos, wheelColliderTransform.rotation);
            newPivot.transform.SetParent(wheelColliderTransform, true);
            // With world position kept, the caliper's offset from the wheel centre becomes its
            // local offset under the pivot, and it moves with the pivot from then on.
            transform.SetParent(newPivot.transform, true);

        }

        /// <summary>
        /// Repositions and rotates our virtual caliper to match the wheel's suspension and steer angle.
        /// </summary>
        void LateUpdate() {

            // Without a wheel model, the pivot stays where Awake placed it.
            if (wheelCollider == null || !wheelCollider.wheelModel)
                return;

            Transform wheelColliderTransform = wheelCollider.transform;

            if (wheelCollider.physicalAlignment) {

                newPivot.transform.SetPositionAndRotation(wheelCollider.wheelModel.position, wheelCollider.GetAlignmentRotation());

            } else {

                // Detect wheel mounting side by setting a default value.
                int side = 1;

                // Get the right or left by checking wheelCollider's localPosition.
                if (wheelColliderTransform.localPosition.x < 0)
                    side = -1;

                // Get an updated steering angle.
                float steerAngle = wheelCollider.SteerAngleDeg;

                // Handle NaN
                if (float.IsNaN(steerAngle) || float.IsInfinity(steerAngle))
                    steerAngle = 0f;

                // Rotation is built from the collider's rotation plus the steer angle only, never
                // from the wheel model's rotation, so wheel spin is not inherited.
                newPivot.transform.SetPositionAndRotation(
                    wheelCollider.wheelModel.position,
                    wheelColliderTransform.rotation * Quaternion.Euler(0f, steerAngle, 0f)
                );

                // side mirrors camber and caster for wheels at negative local x; e.g. camber 2 on
                // a left wheel rotates -2 degrees. Both rotations pivot on the pivot's own
                // position, so only orientation changes.
                newPivot.transform.RotateAround(newPivot.transform.position, wheelColliderTransform.forward, wheelCollider.camber * side);
                newPivot.transform.RotateAround(newPivot.transform.position, wheelColliderTransform.right, wheelCollider.caster * side);

            }

        }

    }

}
