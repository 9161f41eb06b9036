using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Vehicle selection of the showroom: steps through the RCCP_DemoVehicles registry, shows the name of the chosen
    /// vehicle and spawns it through RCCP_Demo. It reports the demo's warm-up of the vehicle pool, so a loading panel
    /// can cover the selection until every vehicle is ready.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_CarSelectionExample : RCCP_GenericComponent
    {
        [Tooltip("The demo that spawns the vehicles. Empty finds one in the scene.")]
        public RCCP_Demo demo;

        [Tooltip("Shows the display name of the chosen vehicle.")]
        public TMP_Text vehicleName;

        [Tooltip("Invoked once the warm-up of the vehicle pool is over.")]
        public UnityEvent onWarmUpCompleted = new UnityEvent();

        private int index;
        private bool wasWarmingUp;

        /// <summary>
        /// True while the demo still prepares its vehicles.
        /// </summary>
        public bool IsWarmingUp => demo && demo.IsWarmingUp;

        /// <summary>
        /// How much of the warm-up is done, from 0 to 1.
        /// </summary>
        public float WarmUpProgress => demo ? demo.WarmUpProgress : 1f;

        private void Awake()
        {
            if (!demo)
                demo = FindAnyObjectByType<RCCP_Demo>();
        }

        private void Start()
        {
            ShowName();
        }

        private void Update()
        {
            bool warming = IsWarmingUp;

            if (wasWarmingUp && !warming)
                onWarmUpCompleted.Invoke();

            wasWarmingUp = warming;
        }

        /// <summary>
        /// Chooses the next vehicle of the registry (after the last comes the first).
        /// </summary>
        public void Next() => Choose(index + 1);

        /// <summary>
        /// Chooses the previous vehicle of the registry (before the first comes the last).
        /// </summary>
        public void Previous() => Choose(index - 1);

        /// <summary>
        /// Spawns the chosen vehicle in place of the player's.
        /// </summary>
        public void Select()
        {
            if (demo)
                demo.Spawn();
        }

        private void Choose(int newIndex)
        {
            RCCP_DemoVehicles registry = RCCP_DemoVehicles.Instance;

            if (!registry || registry.vehicles == null || registry.vehicles.Length == 0)
                return;

            index = (newIndex % registry.vehicles.Length + registry.vehicles.Length) % registry.vehicles.Length;

            if (demo)
                demo.SelectVehicle(index);

            ShowName();
        }

        private void ShowName()
        {
            RCCP_DemoVehicles registry = RCCP_DemoVehicles.Instance;

            if (vehicleName && registry && registry.vehicles != null && index < registry.vehicles.Length && registry.vehicles[index])
                vehicleName.text = RCCP_DemoVehicles.GetDisplayName(registry.vehicles[index].name);
        }
    }
}
