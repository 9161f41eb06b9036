using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The fuel tank. The running engine burns fuel with its speed and throttle; an empty tank stops the engine, keeps
    /// it from starting and raises RCCP_Events.OnRCCPFuelEmpty once, until fuel is back. A disabled tank never runs dry.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_FuelTank : RCCP_Component
    {
        [Tooltip("Litres the full tank holds.")]
        [Min(1f)]
        public float fuelTankSize = 60f;

        [Tooltip("Litres in the tank now.")]
        [Min(0f)]
        public float fuelTankCapacity = 60f;

        [Tooltip("Litres per second the engine burns at full throttle at its maximum RPM. Idling burns a small share of it.")]
        [Min(0f)]
        public float fuelConsumptionRate = 0.1f;

        private bool _fuelEmptyFired;

        /// <summary>
        /// How full the tank is, from 0 to 1.
        /// </summary>
        public float fuelTankFillAmount
        {
            get => Mathf.Clamp01(fuelTankCapacity / fuelTankSize);
            set => fuelTankCapacity = Mathf.Clamp01(value) * fuelTankSize;
        }

        /// <summary>
        /// False when the engine has nothing to burn.
        /// </summary>
        public bool HasFuel => !isActiveAndEnabled || fuelTankCapacity > 0f;

        /// <summary>
        /// Fills the tank.
        /// </summary>
        public void Refill()
        {
            fuelTankCapacity = fuelTankSize;
            _fuelEmptyFired = false;
        }

        /// <summary>
        /// Lets the next time the tank runs dry raise its empty event again (after the fuel was put back from outside).
        /// </summary>
        internal void ClearEmptyLatch()
        {
            _fuelEmptyFired = false;
        }

        /// <summary>
        /// Burns this step's fuel for the engine.
        /// </summary>
        internal void Step(RCCP_Engine engine, float dt)
        {
            if (!isActiveAndEnabled || !engine)
                return;

            if (engine.engineRunning)
                fuelTankCapacity = Mathf.Max(0f, fuelTankCapacity - fuelConsumptionRate * (0.05f + 0.95f * engine.fuelInput) * (engine.engineRPM / engine.maxEngineRPM) * dt);

            if (fuelTankCapacity > 0f)
            {
                _fuelEmptyFired = false;
            }
            else if (!_fuelEmptyFired)
            {
                _fuelEmptyFired = true;
                RCCP_Events.Event_OnRCCPFuelEmpty(CarController);
            }
        }
    }
}
