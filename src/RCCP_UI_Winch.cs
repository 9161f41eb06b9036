using UnityEngine;
using UnityEngine.UI;

namespace QualeVo
{

    /// <summary>
    /// Drives the cable-winch HUD: payout and reel-in buttons plus attach and detach. Holding payout or reel sets a -1..1 spool value on the winch of the player vehicle. The controls show only for a controllable vehicle with an enabled winch while no menu, photo mode, replay or layout editing is active.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RCCP_UI_Winch : RCCP_UIComponent
    {

        [SerializeField, Tooltip("Root of the winch controls, shown only for a controllable vehicle with a winch.")] GameObject controls = default;
        [SerializeField, Tooltip("Button that pays out the cable while held.")] RCCP_UIController payout = default;
        [SerializeField, Tooltip("Button that reels in the cable while held.")] RCCP_UIController reel = default;
        [SerializeField, Tooltip("Button that attaches a load in reach of the cable.")] Button attach = default;
        [SerializeField, Tooltip("Button that detaches the current load.")] Button detach = default;

        #region Fields

        RCCP_UIManager dashboard;
        RCCP_CarController vehicle;
        IRCCP_Winch winch;

        #endregion Fields

        #region Lifecycle

        void Awake()
        {

            // Optional parent. Without one, LateUpdate skips the menu check.
            dashboard = GetComponentInParent<RCCP_UIManager>();

            // All five serialized references must be assigned, because Awake, LateUpdate,
            // ApplySpool and ResetSpool use them without null checks.
            attach.onClick.AddListener(Attach);
            detach.onClick.AddListener(Detach);

            // Applies the spool value whenever a hold button is pressed or released.
            payout.PressChanged += ApplySpool;
            reel.PressChanged += ApplySpool;

        }

        void LateUpdate()
        {

            RCCP_CarController current = RCCPSceneManager.activePlayerVehicle;

            if (current != vehicle)
            {

                // Zeroes the old vehicle's winch before the switch, so a held button cannot keep
                // spooling a vehicle the player has left.
                ResetSpool();
                vehicle = current;
                winch = vehicle ? vehicle.GetComponent<IRCCP_Winch>() : null;

            }

            // Every condition must hold for the controls to show. The Behaviour pattern also
            // rejects a null winch, a destroyed one and one that is not a component.
            bool open = vehicle && vehicle.isActiveAndEnabled && vehicle.IsControllableByPlayer() && winch is Behaviour w && w && w.isActiveAndEnabled && (!dashboard || !dashboard.IsMenuOpen) && !RCCP_PhotoMode.IsActive && !RCCP_ReplayDirector.IsActive && !RCCP_UI_MobileLayoutManager.IsAnyEditing && Time.timeScale > 0f && !RCCP_InputManager.IsTypingInInputField;

            if (controls.activeSelf != open)
                controls.SetActive(open);

            if (!open)
            {

                // Hidden controls release both buttons and zero the spool, so the cable stops
                // while a menu, photo mode or replay is up.
                ResetSpool();
                return;

            }

            // Attach needs a free load; detach needs an active one.
            attach.interactable = !winch.HasWinchLoad;
            detach.interactable = winch.HasWinchLoad;

        }

        void ApplySpool()
        {

            // Both pressed gives 0, payout alone 1, reel alone -1. Presses are ignored while the
            // controls are hidden.
            if (controls.activeInHierarchy)
                winch?.SetWinchSpool((payout.isPressing ? 1f : 0f) - (reel.isPressing ? 1f : 0f));

        }

        void Attach() => winch?.TryAttachWinchLoad();
        void Detach() => winch?.DetachWinchLoad();

        void OnDisable() => ResetSpool();

        void OnApplicationFocus(bool focused)
        {

            // Losing focus or pausing can swallow a button release, so the spool is zeroed here.
            if (!focused)
                ResetSpool();

        }

        void OnApplicationPause(bool paused)
        {

            if (paused)
                ResetSpool();

        }

        void ResetSpool()
        {

            payout.isPressing = false;
            reel.isPressing = false;
            winch?.SetWinchSpool(0f);

        }

        #endregion Lifecycle

    }

}
