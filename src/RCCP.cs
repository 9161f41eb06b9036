using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Entry points for scripts that handle vehicles without knowing their parts: the player vehicle, control, the
    /// engine, moving a vehicle and repairing it.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public static class RCCP
    {
        /// <summary>
        /// True while a replay plays. Scripts leave the vehicles alone meanwhile.
        /// </summary>
        public static bool IsReplayActive => RCCP_ReplayDirector.IsActive;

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
        /// Moves the vehicle to the pose at once. With resetVelocity it arrives at rest: every body of it (the parts on
        /// their joints too) stopped and a running engine back at idle. The wheels start afresh either way.
        /// </summary>
        public static void Transport(RCCP_CarController car, Vector3 position, Quaternion rotation, bool resetVelocity)
        {
            if (!car)
                return;

            Rigidbody rigid = car.Rigid;

            if (resetVelocity)
            {
                foreach (Rigidbody body in car.GetComponentsInChildren<Rigidbody>())
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }

                if (car.Engine)
                    car.Engine.engineRPM = car.Engine.engineRunning ? car.Engine.minEngineRPM : 0f;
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
            if (RCCP_CrashCamera.IsActive || RCCP_CrashCamera.OwnsTimeNow)
                RCCP_CrashCamera.Instance.EndSequenceImmediate();
        }

        /// <summary>
        /// Starts the crash camera's shot of the player vehicle at once, whatever the last impact was: anchored 2 m ahead
        /// of the vehicle's origin, facing back. Returns whether the shot started (not during a replay, nor without a
        /// player vehicle, a player camera in crash mode or a clear viewpoint).
        /// </summary>
        public static bool TriggerCrashCam()
        {
            RCCP_CarController car = RCCP_SceneManager.Instance.activePlayerVehicle;
            if (!car)
                return false;

            Transform body = car.transform;
            return RCCP_CrashCamera.Instance.BeginSequence(car, body.position + body.forward * 2f, -body.forward);
        }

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

        /// <summary>
        /// True when the vehicle carries no damage: every side whole, no dent in its body, no wheel knocked off and no
        /// part broken or loose. A vehicle without damage is always repaired.
        /// </summary>
        public static bool IsRepaired(RCCP_CarController car)
        {
            RCCP_Damage damage = car ? car.Damage : null;
            if (!damage || damage.zoneHealth == null)
                return true;

            foreach (float health in damage.zoneHealth)
                if (health < 1f)
                    return false;

            foreach (bool detached in damage.WheelDetached)
                if (detached)
                    return false;

            foreach (RCCP_DetachablePart part in damage.Parts)
                if (part && (part.Broken || part.Loose))
                    return false;

            for (int m = 0; m < damage.damagedMeshData.Length; m++)
            {
                Vector3[] dented = damage.damagedMeshData[m].meshVerts, original = damage.originalMeshData[m].meshVerts;
                for (int v = 0; v < dented.Length; v++)
                    if (dented[v] != original[v])
                        return false;
            }

            return true;
        }

        /// <summary>
        /// Makes a vehicle from the prefab at the pose. As the player's, it becomes the player vehicle; otherwise it takes
        /// input and runs its engine as asked.
        /// </summary>
        public static RCCP_CarController SpawnRCC(RCCP_CarController vehiclePrefab, Vector3 position, Quaternion rotation, bool registerAsPlayerVehicle, bool isControllable, bool isEngineRunning)
        {
            if (!vehiclePrefab)
                return null;

            RCCP_CarController car = Object.Instantiate(vehiclePrefab, position, rotation);
            car.gameObject.SetActive(true);

            if (registerAsPlayerVehicle)
                RegisterPlayerVehicle(car, isControllable, isEngineRunning);
            else
            {
                SetControl(car, isControllable);
                SetEngine(car, isEngineRunning);
            }

            return car;
        }

        /// <summary>
        /// Starts a replay of the recent driving through the scene's replay director. NoDirector, with a warning, when the
        /// scene has none.
        /// </summary>
        public static RCCP_ReplayStartResult StartReplay()
        {
            RCCP_ReplayDirector director = RCCP_ReplayDirector.Current;
            if (director == null)
            {
                Debug.LogWarning("RCCP: StartReplay needs an enabled RCCP_ReplayDirector in the scene.");
                return RCCP_ReplayStartResult.NoDirector;
            }

            return director.StartReplay();
        }

        /// <summary>
        /// Ends a running replay and returns to the moment it started. Nothing happens without one.
        /// </summary>
        public static void StopReplay()
        {
            if (RCCP_ReplayDirector.Current != null)
                RCCP_ReplayDirector.Current.StopReplay();
        }

        /// <summary>
        /// Ends a running replay and drives on from its current moment. False when that is not possible.
        /// </summary>
        public static bool ResumeFromReplay()
        {
            return RCCP_ReplayDirector.Current != null && RCCP_ReplayDirector.Current.ResumeFromReplay();
        }

        /// <summary>
        /// Saves the replay window (or the recent driving) as a clip file. False when there is nothing to save.
        /// </summary>
        public static bool SaveReplayClip(string clipName)
        {
            return RCCP_ReplayDirector.Current != null && RCCP_ReplayDirector.Current.SaveClip(clipName);
        }

        /// <summary>
        /// The saved clip files, newest first.
        /// </summary>
        public static string[] ListReplayClips()
        {
            return RCCP_ReplayClipIO.List();
        }

        /// <summary>
        /// Plays a saved clip through the scene's replay director.
        /// </summary>
        public static RCCP_ReplayStartResult PlayReplayClip(RCCP_ReplayClip clip)
        {
            return RCCP_ReplayDirector.Current != null ? RCCP_ReplayDirector.Current.PlayClip(clip) : RCCP_ReplayStartResult.NoDirector;
        }
    }
}
