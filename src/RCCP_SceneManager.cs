using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Keeps the scene's vehicles and which one the player drives.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_SceneManager : RCCP_Singleton<RCCP_SceneManager>
    {
        [Tooltip("The vehicle the player drives now. Set it with RegisterPlayer; keep this field empty in the scene.")]
        public RCCP_CarController activePlayerVehicle;

        [Tooltip("The player camera. The camera sets it when enabled; keep this field empty in the scene.")]
        public RCCP_Camera activePlayerCamera;

        [Tooltip("The camera that renders the player's view: the player camera's own camera. Effects fade and cull by their distance to it.")]
        public Camera activeMainCamera;

        [Tooltip("The player's driving canvas. The canvas sets it when enabled; keep this field empty in the scene.")]
        public RCCP_UIManager activePlayerCanvas;

        [Tooltip("Hides the driving HUD while there is no player vehicle to drive.")]
        public bool disableUIWhenNoPlayerVehicle = false;

        [Tooltip("Every enabled vehicle in the scene. Vehicles add themselves when enabled and leave when disabled.")]
        public List<RCCP_CarController> allVehicles = new List<RCCP_CarController>();

        /// <summary>
        /// Whether scripts may build data on background threads. Only where a synchronization context brings awaited
        /// work back to the main thread, since the results are applied to engine objects there.
        /// </summary>
        public static bool CanUseMultithreading => SynchronizationContext.Current != null;

        private void Awake()
        {
            // The reflection probe that follows the player vehicle lives beside this manager.
            if (!GetComponent<RCCP_RealtimeReflections>())
                gameObject.AddComponent<RCCP_RealtimeReflections>();


            // Vehicles enabled before this manager existed are taken in here; later ones come through the events.
            foreach (RCCP_CarController vehicle in FindObjectsByType<RCCP_CarController>(FindObjectsSortMode.None))
                RegisterVehicle(vehicle);
        }

        private void OnEnable()
        {
            RCCP_Events.OnRCCPSpawned += RegisterVehicle;
            RCCP_Events.OnRCCPDestroyed += DeRegisterVehicle;
        }

        private void OnDisable()
        {
            RCCP_Events.OnRCCPSpawned -= RegisterVehicle;
            RCCP_Events.OnRCCPDestroyed -= DeRegisterVehicle;
        }

        private void RegisterVehicle(RCCP_CarController vehicle)
        {
            if (vehicle && !allVehicles.Contains(vehicle))
                allVehicles.Add(vehicle);
        }

        private void DeRegisterVehicle(RCCP_CarController vehicle)
        {
            allVehicles.Remove(vehicle);

            // A player vehicle that goes away leaves the scene without a player vehicle.
            if (activePlayerVehicle == vehicle)
                activePlayerVehicle = null;
        }

        /// <summary>
        /// Makes the vehicle the one the player drives, and tells the listeners.
        /// </summary>
        public void RegisterPlayer(RCCP_CarController playerVehicle)
        {
            RegisterVehicle(playerVehicle);
            activePlayerVehicle = playerVehicle;
            RCCP_Events.Event_OnVehicleChangedToVehicle(playerVehicle);
        }

        /// <summary>
        /// Leaves the scene without a player vehicle.
        /// </summary>
        public void DeRegisterPlayer()
        {
            activePlayerVehicle = null;
        }
    }
}
