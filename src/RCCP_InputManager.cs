using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace QualeVo
{
    /// <summary>
    /// The scene's player input. It loads the saved key bindings, enables the "Vehicle" actions of the input actions
    /// asset, reads the driving controls for the player's vehicle and raises a static event for each button action.
    /// While a text field has the keyboard, it reads nothing and raises nothing.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_InputManager : RCCP_Singleton<RCCP_InputManager>
    {
        public static event Action OnReplay;
        public static event Action OnOptions;
        public static event Action OnStartStopEngine;
        public static event Action OnGearShiftedUp;
        public static event Action OnGearShiftedDown;
        public static event Action OnLowBeamHeadlights;
        public static event Action OnHighBeamHeadlights;
        public static event Action OnIndicatorLeft;
        public static event Action OnIndicatorRight;
        public static event Action OnIndicatorHazard;
        public static event Action OnChangedCamera;

        /// <summary>
        /// True when the look back control is pressed, false when it is let go.
        /// </summary>
        public static event Action<bool> OnLookBack;

        /// <summary>
        /// True while a text field has the keyboard focus, so the keys type instead of driving.
        /// </summary>
        public static bool IsTypingInInputField
        {
            get
            {
                GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;

                if (!selected)
                    return false;

                InputField field = selected.GetComponent<InputField>();
                TMP_InputField tmpField = selected.GetComponent<TMP_InputField>();
                return (field && field.isFocused) || (tmpField && tmpField.isFocused);
            }
        }

        private readonly RCCP_Inputs inputs = new RCCP_Inputs();
        private InputActionMap vehicleActions;
        private InputAction throttle, brake, steer, handbrake, clutch, nos;
        private RCCP_UI_Joystick joystick;

        private void Awake()
        {
            RCCP_InputActions asset = RCCP_InputActions.Instance;

            if (!asset || asset.inputActions == null)
            {
                Debug.LogWarning("RCCP_InputManager: no RCCP_InputActions asset with input actions in a Resources folder; the player cannot drive.", this);
                return;
            }

            // Saved rebinds apply before the actions are enabled and read.
            RCCP_RebindSaveLoad.Load();

            vehicleActions = asset.inputActions.FindActionMap("Vehicle", false);

            if (vehicleActions == null)
            {
                Debug.LogWarning("RCCP_InputManager: the input actions asset has no \"Vehicle\" map.", this);
                return;
            }

            throttle = vehicleActions.FindAction("Throttle");
            brake = vehicleActions.FindAction("Brake");
            steer = vehicleActions.FindAction("Steering");
            handbrake = vehicleActions.FindAction("Handbrake");
            clutch = vehicleActions.FindAction("Clutch");
            nos = vehicleActions.FindAction("NOS");
        }

        private void OnEnable()
        {
            if (vehicleActions == null)
                return;

            vehicleActions.actionTriggered += ActionTriggered;
            vehicleActions.Enable();
        }

        private void OnDisable()
        {
            if (vehicleActions == null)
                return;

            vehicleActions.actionTriggered -= ActionTriggered;
            vehicleActions.Disable();
        }

        /// <summary>
        /// The driving controls as the player holds them now; all released while typing.
        /// </summary>
        public RCCP_Inputs GetInputs()
        {
            inputs.Reset();

            if (vehicleActions == null || IsTypingInInputField)
                return inputs;

            inputs.throttleInput = Read(throttle);
            inputs.brakeInput = Read(brake);
            inputs.steerInput = Read(steer);
            inputs.handbrakeInput = Read(handbrake);
            inputs.clutchInput = Read(clutch);
            inputs.nosInput = Read(nos);

            // With the on-screen controls on, the joystick steers and its up and down give throttle and brake.
            RCCP_Settings settings = RCCP_Settings.Instance;

            if (settings && settings.mobileControllerEnabled)
            {
                if (!joystick || !joystick.isActiveAndEnabled)
                    joystick = FindAnyObjectByType<RCCP_UI_Joystick>();

                if (joystick && joystick.isActiveAndEnabled)
                {
                    inputs.steerInput = Mathf.Clamp(inputs.steerInput + joystick.inputHorizontal, -1f, 1f);
                    inputs.throttleInput = Mathf.Max(inputs.throttleInput, joystick.inputVertical);
                    inputs.brakeInput = Mathf.Max(inputs.brakeInput, -joystick.inputVertical);
                }
            }

            return inputs;
        }

        /// <summary>
        /// Asks for the replay, as its key does.
        /// </summary>
        public void Replay()
        {
            OnReplay?.Invoke();
        }

        private static float Read(InputAction action) => action != null ? action.ReadValue<float>() : 0f;

        private void ActionTriggered(InputAction.CallbackContext context)
        {
            if (IsTypingInInputField)
                return;

            if (context.action.name == "Look Back")
            {
                if (context.phase == InputActionPhase.Performed || context.phase == InputActionPhase.Canceled)
                    OnLookBack?.Invoke(context.phase == InputActionPhase.Performed);

                return;
            }

            if (context.phase != InputActionPhase.Performed)
                return;

            switch (context.action.name)
            {
                case "Replay": Replay(); break;
                // The replay's own bar takes the same key to leave the replay.
                case "Options": if (!RCCP.IsReplayActive) OnOptions?.Invoke(); break;
                case "Start Stop Engine": OnStartStopEngine?.Invoke(); break;
                case "Gear Shift Up": OnGearShiftedUp?.Invoke(); break;
                case "Gear Shift Down": OnGearShiftedDown?.Invoke(); break;
                case "Low Beam Headlights": OnLowBeamHeadlights?.Invoke(); break;
                case "High Beam Headlights": OnHighBeamHeadlights?.Invoke(); break;
                case "Indicator Left": OnIndicatorLeft?.Invoke(); break;
                case "Indicator Right": OnIndicatorRight?.Invoke(); break;
                case "Indicator Hazard": OnIndicatorHazard?.Invoke(); break;
                case "Change Camera": OnChangedCamera?.Invoke(); break;
            }
        }
    }
}
