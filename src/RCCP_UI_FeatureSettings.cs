/*
 * Runs the settings page that holds the Feature Lab rows and the instant replay controls. Awake
 * builds the feature catalog once, binds each child row to its entry by id with one shared
 * context, and wires the replay toggle. While the dashboard's settings object is active, Update
 * refreshes everything every 0.1 s of unscaled time. BlockReason is the common gate used by rows,
 * CanApply and the replay status. It turns away every feature while replay, photo mode or the
 * crash camera is active, and checks Recorder state for ids starting with "recorder-". The page
 * can also hand off to a Feature Lab panel, hiding itself until that panel closes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo {

    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Feature Settings")]
    public class RCCP_UI_FeatureSettings : MonoBehaviour {

        [Tooltip("The inactive Feature Lab included in this Canvas. An existing scene lab takes precedence.")]
        public RCCP_FeatureLabUI featureLab;
        [Tooltip("The toggle that enables instant replay. A director is created only when the player enables it.")]
        public Toggle instantReplayToggle;
        [Tooltip("The button that starts instant replay after the director has enough recorded history.")]
        public Button replayButton;
        [Tooltip("The text that shows the instant replay state and any missing requirement.")]
        public TMP_Text replayStatus;
        [SerializeField]
        [Tooltip("The shared notice shown when no vehicle or Recorder is available.")]
        TMP_Text recorderAvailabilityStatus;

        const string NoRecorder = "This vehicle has no Recorder module.";
        const string NoRecorderVehicle = "Spawn a vehicle to use the Recorder.";
        const string OpenPausedFeature = "replay-open-at-current-moment";

        /// <summary>
        /// One context object is passed to every row, so what it holds is the same for all of them.
        /// </summary>
        readonly RCCP_FeatureLabContext context = new RCCP_FeatureLabContext();
        RCCP_UI_ModernDashboard dashboard;
        RCCP_UI_ReplayPanel replayPanel;
        RCCP_UI_FeatureControl[] controls;
        RCCP_ReplayDirector replayDirector;
        RCCP_FeatureLabUI activeLab;
        /// <summary>
        /// Remembered on open so the lab's owner can be restored when it closes.
        /// </summary>
        RCCP_UIManager previousLabOwner;
        /// <summary>
        /// True while a lab opened from this page is showing. Update uses it to detect the panel
        /// closing.
        /// </summary>
        bool returnToSettings;
        bool networked;
        /// <summary>
        /// Unscaled time of the next allowed refresh, so the 0.1 s throttle keeps running while
        /// time scale is zero.
        /// </summary>
        float nextRefresh;

        public bool IsFeatureLabOpen {
            // This reads false during photo mode or replay even when the panel is still visible.
            get { return activeLab && activeLab.isActiveAndEnabled && activeLab.IsPanelVisible && !RCCP_PhotoMode.IsActive && !RCCP_ReplayDirector.IsActive; }
        }

        void Awake() {
            dashboard = GetComponent<RCCP_UI_ModernDashboard>();
            replayPanel = GetComponent<RCCP_UI_ReplayPanel>();

            // Inactive rows are included so hidden ones are bound too and can refresh when
            // enabled.
            controls = GetComponentsInChildren<RCCP_UI_FeatureControl>(true);
            List<RCCP_FeatureLabEntry> features = RCCP_FeatureLabCatalog.Build();
            foreach (var control in controls) {
                // Find returns null when no entry has this id, and the row then reads "This
                // feature is not configured." If ids repeat, the first match wins.
                control.Bind(this, features.Find(entry => entry.id == control.featureId), context);
            }

            if (instantReplayToggle)
                instantReplayToggle.onValueChanged.AddListener(SetInstantReplayEnabled);
        }

        void Update() {
            // This runs every frame, before the throttle. Closing the lab in any way (object
            // deactivated, component disabled or panel hidden) brings the settings page back.
            if (returnToSettings && (!activeLab || !activeLab.isActiveAndEnabled || !activeLab.IsPanelVisible)) {
                CloseFeatureLab();
            }

            // Refresh work is skipped while the settings object is hidden or inactive, even though
            // Update still runs.
            if (Time.unscaledTime < nextRefresh || !dashboard || !dashboard.settings || !dashboard.settings.activeInHierarchy)
                return;

            nextRefresh = Time.unscaledTime + 0.1f;
            RefreshControls();
        }

        public void RefreshControls() {
            if (recorderAvailabilityStatus) {
                string recorderReason = BlockReason("recorder-mode");
                // Only the two no-Recorder messages go to this shared label. Other recorder
                // reasons stay on their own rows.
                bool show = HasSharedRecorderNotice(recorderReason);
                if (show && recorderAvailabilityStatus.text != recorderReason)
                    recorderAvailabilityStatus.text = recorderReason;
                recorderAvailabilityStatus.gameObject.SetActive(show);
            }

            if (controls != null) {
                foreach (var control in controls) {
                    if (control && control.gameObject.activeInHierarchy)
                        control.Refresh();
                }
            }

            var director = RCCP_ReplayDirector.Current;
            if (instantReplayToggle) {
                // The toggle mirrors whether a director currently exists, without calling
                // SetInstantReplayEnabled.
                instantReplayToggle.SetIsOnWithoutNotify(director != null);
                RCCP_UI_FeatureControl.RefreshToggleVisual(instantReplayToggle);
                instantReplayToggle.interactable = !networked && !RCCP_ReplayDirector.IsActive && !RCCP_PhotoMode.IsActive;
            }

            // The first matching reason wins, from the most general requirement to recorded
            // length. An empty reason means replay can start.
            string reason = "";
            if (networked)
                reason = "Instant replay requires a single-player scene.";
            else if (!director)
                reason = "Enable Instant Replay, then drive to record recent history.";
            else if (!context.V)
                reason = "Spawn a vehicle to record a drive.";
            else if (RecorderBusy())
                reason = "Stop the vehicle Recorder before starting instant replay.";
            else if (director.RecordedSeconds < 1f)
                reason = "Drive for at least one second to create replay history.";

            if (replayButton)
                replayButton.interactable = reason.Length == 0 && !RCCP_ReplayDirector.IsActive;
            if (replayStatus) {
                // A block on the paused-replay feature takes precedence. For example, during photo
                // mode the status reads "Return to driving to change this setting." instead of the
                // replay requirement.
                string pausedReason = BlockReason(OpenPausedFeature);
                if (pausedReason.Length == 0)
                    pausedReason = reason;
                if (pausedReason.Length > 0) {
                    replayStatus.text = pausedReason;
                } else {
                    // "{0:1}" is the TextMeshPro placeholder with one decimal, so 12.34 recorded
                    // seconds shows as "Recorded history  12.3 s".
                    replayStatus.SetText("Recorded history  {0:1} s", director.RecordedSeconds);
                }
            }
        }

        public void SetInstantReplayEnabled(bool enabled) {
            if (networked || RCCP_ReplayDirector.IsActive || RCCP_PhotoMode.IsActive) {
                // The click has already flipped the toggle, so this refresh sets it back to match
                // whether a director exists.
                RefreshControls();
                return;
            }

            if (enabled) {
                // Lookup order: the current director, then the one remembered from before, then
                // any in the scene including inactive ones. If none is found, a new one is created
                // as a child of this object.
                replayDirector = RCCP_ReplayDirector.Current ? RCCP_ReplayDirector.Current : replayDirector;
                if (!replayDirector)
                    replayDirector = FindAnyObjectByType<RCCP_ReplayDirector>(FindObjectsInactive.Include);
                if (!replayDirector) {
                    var directorObject = new GameObject("RCCP Replay Director");
                    directorObject.transform.SetParent(transform, false);
                    replayDirector = directorObject.AddComponent<RCCP_ReplayDirector>();
                } else {
                    replayDirector.gameObject.SetActive(true);
                    replayDirector.enabled = true;
                }
            } else {
                // Disabling only touches the current director. The component is disabled, not
                // destroyed.
                replayDirector = RCCP_ReplayDirector.Current;
                if (replayDirector)
                    replayDirector.enabled = false;
            }

            RefreshControls();
        }

        public void StartReplay() {
            if (networked || !replayPanel)
                return;
            replayPanel.StartReplayFromSettings();
            // Settings close only if the replay actually started.
            if (RCCP_ReplayDirector.IsActive && dashboard)
                dashboard.CloseSettings();
            RefreshControls();
        }

        public void OpenFeatureLab() {
            if (!dashboard || RCCP_PhotoMode.IsActive || RCCP_ReplayDirector.IsActive || RCCP_UI_MobileLayoutManager.IsAnyEditing)
                return;

            // A scene Feature Lab instance is used first, and the Canvas's own lab is the
            // fallback.
            activeLab = RCCP_FeatureLab.Instance ? RCCP_FeatureLab.Instance.GetComponent<RCCP_FeatureLabUI>() : featureLab;
            if (!activeLab) {
                RCCP_Events.Event_OnRCCPUIInformer("The active Feature Lab has no UI.");
                return;
            }

            previousLabOwner = activeLab.settingsOwner;
            // The lab reports to this dashboard while open. The previous owner is restored in
            // CloseFeatureLab or OnDisable.
            activeLab.settingsOwner = dashboard;
            activeLab.startOpen = true;
            activeLab.gameObject.SetActive(true);
            activeLab.SetPanelVisible(true);
            returnToSettings = true;
            if (dashboard.settings)
                dashboard.settings.SetActive(false);
        }

        public void CloseFeatureLab() {
            if (activeLab) {
                activeLab.SetPanelVisible(false);
                activeLab.settingsOwner = previousLabOwner;
            }

            activeLab = null;
            returnToSettings = false;
            if (dashboard && dashboard.settings)
                dashboard.settings.SetActive(true);
        }

        internal bool HasSharedRecorderNotice(string reason) {
            // Without a shared label assigned, this is false, so each row shows the reason itself.
            return recorderAvailabilityStatus && (reason == NoRecorder || reason == NoRecorderVehicle);
        }

        internal bool HasSharedReplayStatus(string featureId) {
            return featureId == OpenPausedFeature && replayStatus && replayStatus.isActiveAndEnabled;
        }

        /// <summary>
        /// Returns an empty string when the feature may be used. Trace for recorder-replay: while
        /// Idle with no recorded inputs it returns "Record a drive before playing the last clip.";
        /// while Record it returns the same message if the clip is empty, otherwise "Stop and save
        /// the recording before playing it."; while Play it returns "".
        /// </summary>
        internal string BlockReason(string featureId) {
            if (string.IsNullOrEmpty(featureId))
                return "This feature is not configured.";
            if (RCCP_ReplayDirector.IsActive || RCCP_PhotoMode.IsActive || RCCP_CrashCamera.IsActive)
                return "Return to driving to change this setting.";
            if (!featureId.StartsWith("recorder-", StringComparison.Ordinal))
                return "";

            var car = context.V;
            var recorder = car && car.OtherAddonsManager ? car.OtherAddonsManager.Recorder : null;
            if (!recorder) {
                return car ? NoRecorder : NoRecorderVehicle;
            }
            if (featureId == "recorder-record" && recorder.mode == RCCP_Recorder.RecorderMode.Play)
                return "Stop playback before recording a new drive.";
            if (featureId == "recorder-replay" && recorder.mode != RCCP_Recorder.RecorderMode.Play) {
                var replay = recorder.recorded;
                if (replay == null || replay.inputs == null || replay.inputs.Length == 0)
                    return "Record a drive before playing the last clip.";
            }
            if (featureId == "recorder-replay" && recorder.mode == RCCP_Recorder.RecorderMode.Record)
                return "Stop and save the recording before playing it.";
            if (featureId == "recorder-stop" && recorder.mode == RCCP_Recorder.RecorderMode.Idle)
                return "The vehicle Recorder is idle.";
            return "";
        }

        internal void ControlApplied(string featureId) {
            RefreshControls();
            // Starting record or playback closes settings once the Recorder has left Idle.
            if (dashboard && (featureId == "recorder-record" || featureId == "recorder-replay") && RecorderBusy())
                dashboard.CloseSettings();
        }

        /// <summary>
        /// Any Recorder mode other than Idle counts as busy, and so does playback.
        /// </summary>
        bool RecorderBusy() {
            var car = context.V;
            return car && car.OtherAddonsManager && car.OtherAddonsManager.Recorder && car.OtherAddonsManager.Recorder.mode != RCCP_Recorder.RecorderMode.Idle;
        }

        void OnDisable() {
            // Hides a lab opened from here and restores its owner, but unlike CloseFeatureLab does
            // not reactivate the settings object.
            if (returnToSettings && activeLab) {
                activeLab.SetPanelVisible(false);
                activeLab.settingsOwner = previousLabOwner;
            }
            activeLab = null;
            returnToSettings = false;
        }

    }

}
