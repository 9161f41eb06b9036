using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Puts a wheel set of RCCP_ChangableWheels on the vehicle: a copy of the set's wheel on each wheel model (the
    /// stock model's renderers hidden), and each wheel's radius taken from the size of the new wheel. The loadout saves
    /// the index of the set; -1 is the stock wheels.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_WheelManager : RCCP_Component, IRCCP_LoadoutComponent
    {
        private const string customName = "Custom Wheel";
        private readonly Dictionary<RCCP_WheelCollider, float> stockRadius = new Dictionary<RCCP_WheelCollider, float>();
        private readonly List<Renderer> stockRenderers = new List<Renderer>();

        /// <summary>
        /// Puts the wheel set at the index on the vehicle and saves the choice. An index outside the registry, or a set
        /// whose wheel is missing or inactive, leaves the wheels as they are.
        /// </summary>
        public void UpdateWheel(int index)
        {
            if (!Change(index))
                return;

            RCCP_Customizer customizer = CarController.Customizer;

            if (!customizer)
                return;

            customizer.loadout.wheel = index;
            customizer.Save();
        }

        public void UpdateLoadout(MonoBehaviour component)
        {
            // A saved set that no longer exists gives the stock wheels.
            if (component is RCCP_Customizer customizer && !Change(customizer.loadout.wheel))
                Change(-1);
        }

        private bool Change(int index)
        {
            GameObject wheel = null;

            if (index >= 0)
            {
                RCCP_ChangableWheels registry = RCCP_ChangableWheels.Instance;

                if (!registry || registry.wheels == null || index >= registry.wheels.Length || registry.wheels[index] == null)
                    return false;

                wheel = registry.wheels[index].wheel;

                if (!wheel || !wheel.activeSelf)
                    return false;
            }

            Renderer wheelRenderer = wheel ? wheel.GetComponentInChildren<Renderer>(true) : null;

            foreach (RCCP_WheelCollider wheelCollider in CarController.AllWheelColliders)
            {
                Transform model = wheelCollider.wheelModel;

                if (!model)
                    continue;

                // The stock look and size are taken once, before the first change.
                if (!stockRadius.ContainsKey(wheelCollider))
                {
                    stockRadius[wheelCollider] = wheelCollider.wheelSettings.radius;
                    stockRenderers.AddRange(model.GetComponentsInChildren<Renderer>(true));
                }

                Transform old = model.Find(customName);

                if (old)
                {
                    old.gameObject.SetActive(false);
                    Destroy(old.gameObject);
                }

                RCCP_WheelSettings settings = wheelCollider.wheelSettings;
                settings.radius = wheelRenderer ? wheelRenderer.bounds.extents.y : stockRadius[wheelCollider];
                wheelCollider.wheelSettings = settings;
                wheelCollider.solverResetRequested = true;

                if (wheel)
                {
                    GameObject copy = Instantiate(wheel, model, false);
                    copy.name = customName;
                }
            }

            foreach (Renderer stock in stockRenderers)
            {
                if (stock)
                    stock.enabled = !wheel;
            }

            return true;
        }
    }
}
