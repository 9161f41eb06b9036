/*
 * Hides and shows the vehicle's mesh renderers with a key, but only while this car is the scene's
 * active player vehicle. Update checks for the key press and the player vehicle and then toggles.
 * Hiding builds a set of kept roots: wheel models, every rig's visual root and the Keep Visible
 * entries. It turns off each enabled MeshRenderer or SkinnedMeshRenderer that sits outside those
 * roots and records it. Showing turns back on only the recorded renderers, and disabling the
 * component always shows the shell again.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;

namespace QualeVo
{
    /// <summary>
    /// Hides and shows the vehicle body with a key so the mechanical parts are visible.
    /// Wheels, the mechanical rig's visual root and the parts named in "Keep Visible"
    /// stay visible while the body is hidden.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/RCCP Demo/Body Shell Toggle")]
    [DisallowMultipleComponent]
    public sealed class RCCP_BodyShellToggle : MonoBehaviour
    {
        [Tooltip("Mechanical parts that stay visible while the body is hidden, such as engine, exhaust, brakes and suspension. Wheels and the mechanical rig's Visual Root always stay visible.")]
        public Transform[] keepVisible = new Transform[0];

        [Tooltip("Key that hides and shows the body while this vehicle is the player vehicle. None turns the key off.")]
        public Key toggleKey = Key.X;

        private RCCP_CarController carController;
        /// <summary>
        /// Holds only the renderers this component turned off itself, so showing never turns on a
        /// renderer that was already disabled before hiding.
        /// </summary>
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();

        public bool ShellHidden { get; private set; }

        private void Awake()
        {
            // Searches up the hierarchy, including inactive objects, so the toggle can sit on a
            // child of the car.
            carController = GetComponentInParent<RCCP_CarController>(true);
        }

        private void Update()
        {
            if (KeyPressed() && IsPlayerVehicle())
                ToggleShell();
        }

        // Renderers we disabled must come back if the showcase is removed or scene ends.
        private void OnDisable()
        {
            SetShellHidden(false);
        }

        public void ToggleShell()
        {
            SetShellHidden(!ShellHidden);
        }

        public void SetShellHidden(bool hide)
        {
            // Repeated calls with the same value do nothing, so OnDisable on a shown shell is
            // harmless and hiding twice cannot record anything twice.
            if (hide == ShellHidden)
                return;

            ShellHidden = hide;

            if (!hide)
            {
                for (int i = 0; i < hiddenRenderers.Count; i++)
                {
                    // Skips renderers destroyed while hidden; Unity's bool conversion is false for
                    // destroyed objects.
                    if (hiddenRenderers[i])
                        hiddenRenderers[i].enabled = true;
                }

                hiddenRenderers.Clear();
                return;
            }

            List<Transform> keep = KeptRoots();

            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already off are left alone and are not recorded, so they stay off
                // after showing.
                if (!renderer.enabled)
                    continue;

                // Other renderer types, such as particle, line or trail renderers, are never
                // hidden.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                    continue;

                // IsChildOf is also true for the root itself, so a kept root's own renderer and
                // all of its descendants stay visible.
                if (IsKept(renderer.transform, keep))
                    continue;

                renderer.enabled = false;
                hiddenRenderers.Add(renderer);
            }
        }

        private List<Transform> KeptRoots()
        {
            List<Transform> roots = new List<Transform>();

            // Wheels: the wheel model of every wheel collider.
            foreach (RCCP_WheelCollider wheel in GetComponentsInChildren<RCCP_WheelCollider>(true))
            {
                if (wheel.wheelModel)
                    roots.Add(wheel.wheelModel);
            }

            // The whole added visual rig (uprights, links, leaves).
            foreach (RCCP_MechanicalVisualRig rig in GetComponentsInChildren<RCCP_MechanicalVisualRig>(true))
            {
                if (rig.visualRoot)
                    roots.Add(rig.visualRoot);
            }

            for (int i = 0; i < keepVisible.Length; i++)
            {
                if (keepVisible[i])
                    roots.Add(keepVisible[i]);
            }

            return roots;
        }

        private static bool IsKept(Transform part, List<Transform> keep)
        {
            for (int i = 0; i < keep.Count; i++)
            {
                // A part is kept if any kept root is the part itself or one of its ancestors.
                if (part.IsChildOf(keep[i]))
                    return true;
            }

            return false;
        }

        // Never steal keys from an InputField.
        private bool KeyPressed()
        {
            // Ignores the key while the user is typing in an input field.
            if (RCCP_InputManager.IsTypingInInputField)
                return false;

            var keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard is present. Key.None switches the toggle
            // off.
            return toggleKey != Key.None && keyboard != null && keyboard[toggleKey].wasPressedThisFrame;
        }

        private bool IsPlayerVehicle()
        {
            var scene = RCCP_SceneManager.Instance;
            // Needs both the car and the scene manager to still exist, and the car must be the
            // active player vehicle.
            return carController && scene && scene.activePlayerVehicle == carController;
        }
    }
}
