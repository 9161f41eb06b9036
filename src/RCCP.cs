using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Entry points for scripts that handle vehicles without knowing their parts: the player vehicle, control, the
    /// engine, moving a vehicle and repairing it.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public static partial class RCCP
    {
        /// <summary>
        /// True while a replay plays; the replay sets it. Scripts leave the vehicles alone meanwhile.
        /// </summary>
        public static bool IsReplayActive { get; internal set; }

        /// <summary>
        /// Makes the vehicle the player's.
        /// </summary>
        public static void RegisterPlayerVehicle(RCCP_CarController car)
        {
            RCCP_SceneManager.Instance.RegisterPlayer(car);
        }

        /// <summary>
        /// Makes the vehicle the player's, with control and the engine set as given.
        /// </summary>
        public static void RegisterPlayerVehicle(RCCP_CarController car, bool isControllable, bool engineState)
        {
            RegisterPlayerVehicle(car);
            SetControl(car, isControllable);
            SetEngine(car, engineState);
        }

        /// <summary>
        /// Leaves the scene without a player vehicle.
        /// </summary>
        public static void DeRegisterPlayerVehicle()
        {
            RCCP_SceneManager.Instance.DeRegisterPlayer();
        }

        /// <summary>
        /// Lets the vehicle take input, or holds it.
        /// </summary>
        public static void SetControl(RCCP_CarController car, bool isControllable)
        {
            if (car)
                car.SetCanControl(isControllable);
        }

        /// <summary>
        /// Starts or stops the vehicle's engine.
        /// </summary>
        public static void SetEngine(RCCP_CarController car, bool engineState)
        {
            if (!car)
                return;

            if (engineState)
                car.StartEngine();
            else
                car.KillEngine();
        }

        /// <summary>
        /// Moves the vehicle to the pose at once. With resetVelocity it arrives at rest; the wheels start afresh either
        /// way.
        /// </summary>
        public static void Transport(RCCP_CarController car, Vector3 position, Quaternion rotation, bool resetVelocity)
        {
            if (!car)
                return;

            Rigidbody rigid = car.Rigid;

            if (resetVelocity)
            {
                rigid.linearVelocity = Vector3.zero;
                rigid.angularVelocity = Vector3.zero;
            }

            rigid.position = position;
            rigid.rotation = rotation;
            car.transform.SetPositionAndRotation(position, rotation);
            RCCP_WheelSolver.ResetWheels(car);
        }

        /// <summary>
        /// Repairs the vehicle: its damage (body meshes, parts, wheels, side health) is put back, then its parts that
        /// listen to RCCP_Events.OnRCCPRepaired restore themselves.
        /// </summary>
        public static void Repair(RCCP_CarController car)
        {
            if (!car)
                return;

            if (car.Damage)
                car.Damage.Repair();

            RCCP_Events.Event_OnRCCPRepaired(car);
        }

        /// <summary>
        /// Ends a crash-camera sequence and gives the time scale back at once, so it does not hold the screen through a
        /// pause.
        /// </summary>
        public static void CancelCrashCam()
        {
            EndCrashShot();
        }

        /// <summary>
        /// Ends a running crash shot at once; the crash camera's part of this class supplies it.
        /// </summary>
        static partial void EndCrashShot();

        /// <summary>
        /// Freezes the game in photo mode, through the scene's RCCP_PhotoMode (made when the scene has none).
        /// </summary>
        public static void EnterPhotoMode()
        {
            RCCP_PhotoMode photoMode = Object.FindAnyObjectByType<RCCP_PhotoMode>(FindObjectsInactive.Include);
            if (!photoMode)
                photoMode = new GameObject("RCCP_PhotoMode").AddComponent<RCCP_PhotoMode>();

            photoMode.EnterPhotoMode();
        }

        /// <summary>
        /// Leaves photo mode, bringing back the time scale from before it.
        /// </summary>
        public static void ExitPhotoMode()
        {
            foreach (RCCP_PhotoMode photoMode in Object.FindObjectsByType<RCCP_PhotoMode>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                photoMode.ExitPhotoMode();
        }
    }
}
