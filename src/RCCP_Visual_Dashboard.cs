using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The interior dashboard of a vehicle: turns the steering wheel model with the front wheels' steer (times the
    /// steering ratio) and the needles with the engine speed and the road speed.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Visual_Dashboard : RCCP_Component
    {
        /// <summary>
        /// A local axis of the steering wheel model.
        /// </summary>
        public enum RotateAround { XAxis, YAxis, ZAxis }

        /// <summary>
        /// A needle that turns between two angles as its value goes from 0 to its maximum.
        /// </summary>
        [Serializable]
        public class Needle
        {
            [Tooltip("The needle model. It turns about its local z axis.")]
            public Transform needle;

            [Tooltip("Sets the needle's angle, in degrees, at a value of 0.")]
            public float minimumAngle = 0f;

            [Tooltip("Sets the needle's angle, in degrees, at the maximum value.")]
            public float maximumAngle = 270f;

            [Tooltip("Sets the value at the needle's end stop.")]
            [Min(0.001f)]
            public float maximumValue = 1f;

            [NonSerialized] internal Quaternion rest;
            [NonSerialized] internal bool hasRest;

            internal void Show(float value)
            {
                if (!needle)
                    return;

                if (!hasRest)
                {
                    rest = needle.localRotation;
                    hasRest = true;
                }

                float angle = Mathf.Lerp(minimumAngle, maximumAngle, Mathf.Clamp01(value / maximumValue));
                needle.localRotation = rest * Quaternion.Euler(0f, 0f, -angle);
            }
        }

        [Tooltip("The steering wheel model.")]
        public Transform steeringWheel;

        [Tooltip("The local axis the steering wheel turns about (the steering column).")]
        public RotateAround steeringWheelRotateAround = RotateAround.ZAxis;

        [Tooltip("Sets the degrees the steering wheel turns per degree of steer of the front wheels (the steering ratio).")]
        public float steeringAngleMultiplier = 12f;

        [Tooltip("The steering wheel turns past a full turn (a multi-turn wheel); hands regrip it as it goes round.")]
        [SerializeField] private bool continuousSteeringWheel = true;

        [Tooltip("The engine speed needle; its maximum value is in revolutions per minute.")]
        public Needle rpmNeedle = new Needle { maximumValue = 8000f };

        [Tooltip("The road speed needle; its maximum value is in kilometres per hour.")]
        public Needle speedNeedle = new Needle { maximumValue = 240f };

        /// <summary>
        /// The steering wheel turns past a full turn.
        /// </summary>
        public bool ContinuousSteeringWheel => continuousSteeringWheel;

        /// <summary>
        /// The steering wheel's turn from its rest pose, in degrees, about SteeringWheelWorldAxis.
        /// </summary>
        public float SteeringWheelAngle { get; private set; }

        /// <summary>
        /// How fast the steering wheel turns, in degrees per second.
        /// </summary>
        public float SteeringWheelAngularVelocity { get; private set; }

        /// <summary>
        /// The steering column's axis in world space.
        /// </summary>
        public Vector3 SteeringWheelWorldAxis => steeringWheel ? steeringWheel.TransformDirection(LocalAxis) : Vector3.forward;

        private Quaternion restRotation = Quaternion.identity;

        private Vector3 LocalAxis => steeringWheelRotateAround == RotateAround.XAxis ? Vector3.right : steeringWheelRotateAround == RotateAround.YAxis ? Vector3.up : Vector3.forward;

        private void Awake()
        {
            if (steeringWheel)
                restRotation = steeringWheel.localRotation;
        }

        /// <summary>
        /// The steering wheel's turn folded into -180 to 180 degrees.
        /// </summary>
        public float GetSteeringWheelWrappedAngle()
        {
            return Mathf.DeltaAngle(0f, SteeringWheelAngle);
        }

        private void LateUpdate()
        {
            RCCP_CarController car = CarController;
            if (!car)
                return;

            // The steer of the steering wheels; a right turn turns the wheel clockwise as seen from the seat.
            float steer = 0f;
            int count = 0;
            foreach (RCCP_WheelCollider wheel in car.AllWheelColliders)
            {
                if (wheel.connectedAxle && wheel.connectedAxle.isSteer)
                {
                    steer += wheel.SteerAngleDeg;
                    count++;
                }
            }

            float angle = count > 0 ? -steer / count * steeringAngleMultiplier : 0f;
            if (!continuousSteeringWheel)
                angle = Mathf.Clamp(angle, -180f, 180f);

            SteeringWheelAngularVelocity = Time.deltaTime > 0f ? (angle - SteeringWheelAngle) / Time.deltaTime : 0f;
            SteeringWheelAngle = angle;

            if (steeringWheel)
                steeringWheel.localRotation = restRotation * Quaternion.AngleAxis(angle, LocalAxis);

            rpmNeedle.Show(car.Engine ? car.Engine.engineRPM : 0f);
            speedNeedle.Show(car.absoluteSpeed);
        }
    }
}
