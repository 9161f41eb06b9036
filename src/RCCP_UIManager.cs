using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Base of the player's driving canvas: the speed and gear texts, the settings and customization menus, the
    /// on-screen controls, and the options input that opens the settings. The scene manager knows it as the active
    /// player canvas while it is enabled.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_UIManager : RCCP_UIComponent
    {
        [Tooltip("The vehicle the readouts show. The canvas takes the active player vehicle every frame; keep this field empty in the scene.")]
        public RCCP_CarController carController;

        [Tooltip("Shows the speed as a whole number in the unit of the settings.")]
        public TextMeshProUGUI speedText;

        [Tooltip("Shows the speed unit (KM/H or MPH).")]
        public TextMeshProUGUI speedUnitText;

        [Tooltip("Shows the gear: R, N or D1, D2 ...")]
        public TextMeshProUGUI gearText;

        [Tooltip("The settings menu. The options input opens and closes it.")]
        public GameObject settings;

        [Tooltip("The customization menu.")]
        public GameObject customization;

        [Tooltip("Shows the messages for the player (RCCP_Events.OnRCCPUIInformer) for a few seconds.")]
        public TextMeshProUGUI informerText;

        [Tooltip("The on-screen driving controls, shown only while the settings enable the mobile controller.")]
        public GameObject mobileControllers;

        private float informerHideTime;

        /// <summary>
        /// The settings rows on this canvas, or null. Found when the canvas is enabled.
        /// </summary>
        [System.NonSerialized] public RCCP_UI_FeatureSettings featureSettings;

        /// <summary>
        /// True while the settings, the customization or the feature lab opened from the settings is shown.
        /// </summary>
        public bool IsMenuOpen => (settings && settings.activeInHierarchy) || (customization && customization.activeInHierarchy) || (featureSettings && featureSettings.IsFeatureLabOpen);

        protected virtual void OnEnable()
        {
            featureSettings = GetComponent<RCCP_UI_FeatureSettings>();
            RCCP_InputManager.OnOptions += RCCP_InputManager_OnOptions;
            RCCP_Events.OnRCCPUIInformer += ShowInformer;
            RCCPSceneManager.activePlayerCanvas = this;
        }

        protected virtual void OnDisable()
        {
            RCCP_InputManager.OnOptions -= RCCP_InputManager_OnOptions;
            RCCP_Events.OnRCCPUIInformer -= ShowInformer;

            // A scene manager already torn down (the scene unloads) is not made again for this.
            RCCP_SceneManager manager = FindAnyObjectByType<RCCP_SceneManager>();

            if (manager && manager.activePlayerCanvas == this)
                manager.activePlayerCanvas = null;
        }

        protected virtual void LateUpdate()
        {
            carController = RCCPSceneManager.activePlayerVehicle;
            RefreshMobileDependentButtons();
        }

        private void Update()
        {
            // Unscaled, so a message shown in a pause still goes away.
            if (informerText && informerText.gameObject.activeSelf && Time.unscaledTime >= informerHideTime)
                informerText.gameObject.SetActive(false);
        }

        private void ShowInformer(string message)
        {
            if (!informerText)
                return;

            informerText.text = message;
            informerText.gameObject.SetActive(true);
            informerHideTime = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// The options input (its key or button) toggles the settings menu.
        /// </summary>
        protected virtual void RCCP_InputManager_OnOptions()
        {
            if (settings)
                settings.SetActive(!settings.activeSelf);
        }

        /// <summary>
        /// Shows the on-screen controls only while the settings enable the mobile controller.
        /// </summary>
        public void RefreshMobileDependentButtons()
        {
            bool mobile = RCCPSettings && RCCPSettings.mobileControllerEnabled;

            if (mobileControllers && mobileControllers.activeSelf != mobile)
                mobileControllers.SetActive(mobile);
        }
    }
}
