using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Events about vehicles that any script may listen to without a reference to the vehicle. The owners raise them
    /// through the Event_ methods.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public static class RCCP_Events
    {
        public delegate void onRCCPCollisionEnter(RCCP_CarController car, Collision collision);
        public delegate void onRCCPRepaired(RCCP_CarController car);
        public delegate void onRCCPFuelEmpty(RCCP_CarController car);

        /// <summary>A vehicle was enabled in the scene.</summary>
        public static event Action<RCCP_CarController> OnRCCPSpawned;

        /// <summary>A vehicle was disabled or destroyed.</summary>
        public static event Action<RCCP_CarController> OnRCCPDestroyed;

        /// <summary>An AI vehicle was disabled or destroyed.</summary>
        public static event Action<RCCP_CarController> OnRCCPAIDestroyed;

        public static void Event_OnRCCPAIDestroyed(RCCP_CarController car)
        {
            OnRCCPAIDestroyed?.Invoke(car);
        }

        /// <summary>The player vehicle changed to the given one.</summary>
        public static event Action<RCCP_CarController> OnVehicleChangedToVehicle;

        /// <summary>A vehicle's body hit something; raised from its OnCollisionEnter.</summary>
        public static event onRCCPCollisionEnter OnRCCPCollisionEnter;

        /// <summary>The same hits as OnRCCPCollisionEnter, for listeners that take a plain Action.</summary>
        public static event Action<RCCP_CarController, Collision> OnRCCPCollision;

        /// <summary>The impulse (N s) of a vehicle's hit, in the same step as the collision events.</summary>
        public static event Action<RCCP_CarController, float> OnRCCPImpact;

        /// <summary>A vehicle was repaired: its body, parts and wheels are back as built.</summary>
        public static event onRCCPRepaired OnRCCPRepaired;

        /// <summary>A detachable part broke off a vehicle.</summary>
        public static event Action<RCCP_CarController, RCCP_DetachablePart> OnRCCPPartDetached;

        /// <summary>A wheel was knocked off a vehicle.</summary>
        public static event Action<RCCP_CarController, RCCP_WheelCollider> OnRCCPWheelDetached;

        /// <summary>A vehicle's engine end caught fire.</summary>
        public static event Action<RCCP_CarController> OnRCCPCaughtFire;

        /// <summary>A vehicle's fuel tank ran empty.</summary>
        public static event onRCCPFuelEmpty OnRCCPFuelEmpty;

        /// <summary>A vehicle's nitrous bottle ran empty.</summary>
        public static event Action<RCCP_CarController> OnRCCPNosEmpty;

        public static void Event_OnRCCPSpawned(RCCP_CarController car)
        {
            OnRCCPSpawned?.Invoke(car);
        }

        public static void Event_OnRCCPDestroyed(RCCP_CarController car)
        {
            OnRCCPDestroyed?.Invoke(car);
        }

        public static void Event_OnVehicleChangedToVehicle(RCCP_CarController car)
        {
            OnVehicleChangedToVehicle?.Invoke(car);
        }

        public static void Event_OnRCCPPartDetached(RCCP_CarController car, RCCP_DetachablePart part)
        {
            OnRCCPPartDetached?.Invoke(car, part);
        }

        public static void Event_OnRCCPWheelDetached(RCCP_CarController car, RCCP_WheelCollider wheel)
        {
            OnRCCPWheelDetached?.Invoke(car, wheel);
        }

        public static void Event_OnRCCPCaughtFire(RCCP_CarController car)
        {
            OnRCCPCaughtFire?.Invoke(car);
        }

        /// <summary>
        /// Raises the collision events for one hit, then the impact with the hit's impulse.
        /// </summary>
        public static void Event_OnRCCPCollision(RCCP_CarController car, Collision collision)
        {
            OnRCCPCollisionEnter?.Invoke(car, collision);
            OnRCCPCollision?.Invoke(car, collision);
            OnRCCPImpact?.Invoke(car, collision.impulse.magnitude);
        }

        public static void Event_OnRCCPRepaired(RCCP_CarController car)
        {
            OnRCCPRepaired?.Invoke(car);
        }

        public static void Event_OnRCCPFuelEmpty(RCCP_CarController car)
        {
            OnRCCPFuelEmpty?.Invoke(car);
        }

        public static void Event_OnRCCPNosEmpty(RCCP_CarController car)
        {
            OnRCCPNosEmpty?.Invoke(car);
        }

        /// <summary>A replay started playing.</summary>
        public static event Action OnRCCPReplayStarted;

        /// <summary>A replay ended, with the world given back (raised after OnRCCPReplayResumed on a resume too).</summary>
        public static event Action OnRCCPReplayEnded;

        /// <summary>A replay ended with the player driving on from the replay's moment.</summary>
        public static event Action OnRCCPReplayResumed;

        /// <summary>A short message for the player (the UI informer shows it).</summary>
        public static event Action<string> OnRCCPUIInformer;

        public static void Event_OnRCCPReplayStarted()
        {
            OnRCCPReplayStarted?.Invoke();
        }

        public static void Event_OnRCCPReplayEnded()
        {
            OnRCCPReplayEnded?.Invoke();
        }

        public static void Event_OnRCCPReplayResumed()
        {
            OnRCCPReplayResumed?.Invoke();
        }

        public static void Event_OnRCCPUIInformer(string message)
        {
            OnRCCPUIInformer?.Invoke(message);
        }

        /// <summary>The crash camera started a slow-motion shot of the vehicle's impact at the point.</summary>
        public static event Action<RCCP_CarController, Vector3> OnRCCPCrashCamStarted;

        /// <summary>The crash camera's shot of the vehicle ended.</summary>
        public static event Action<RCCP_CarController> OnRCCPCrashCamEnded;

        /// <summary>Asks a scene-wide time-scale override to hand the time scale and fixed step back.</summary>
        public static event Action OnReleaseSceneTimeOverride;

        public static void Event_OnRCCPCrashCamStarted(RCCP_CarController car, Vector3 impactPoint)
        {
            OnRCCPCrashCamStarted?.Invoke(car, impactPoint);
        }

        public static void Event_OnRCCPCrashCamEnded(RCCP_CarController car)
        {
            OnRCCPCrashCamEnded?.Invoke(car);
        }

        /// <summary>
        /// Tells any scene-wide time-scale override (a slow-motion zone, a pause) to give Time.timeScale and
        /// Time.fixedDeltaTime back, so the caller reads the game's own values as its baseline.
        /// </summary>
        public static void ReleaseSceneTimeOverride()
        {
            OnReleaseSceneTimeOverride?.Invoke();
        }
    }
}
