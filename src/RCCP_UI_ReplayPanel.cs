/*
 * Drives a replay overlay by polling the static RCCP_ReplayDirector.Current every frame and by
 * listening to the director's static OnStateChanged event. While a replay is active, it shows the
 * overlay root and hides the listed HUD roots, then restores them when the replay ends. Each shown
 * frame, Update handles photo mode and re-picks the desktop or mobile Controls every 0.5 s. It
 * then reads keyboard shortcuts, runs the idle fade, and refreshes labels, writing text only when
 * a cached value changed. Bind attaches pointer relays once, and scene button events call the
 * public methods, which forward to the director and clear the UI selection.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace QualeVo
{

    /// <summary>
    /// Replay overlay UI. One prefab carries two finished layouts: a desktop layout (a broadcast
    /// bar with a camera shot row) and a mobile layout (a play and pause button and a shot popup).
    /// The code picks the layout from the current input mode and checks it again while the replay plays.
    /// The panel shows only while RCCP_ReplayDirector.IsActive is true, and the overlay fades out after
    /// an idle delay.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/RCCP UI Replay Panel")]
    [MovedFrom(true)]
    public class RCCP_UI_ReplayPanel : RCCP_UIComponent
    {

        [Header("Panel")]

        [Tooltip("The overlay root. Keep this object inactive in the canvas. The code shows the overlay while a replay plays. An RCCP_UI_PageFader on this object fades the overlay in and out.")]
        public GameObject panelRoot;

        /// <summary>
        /// Only ApplyAlpha writes this group's alpha. blocksRaycasts is switched off while photo
        /// mode owns the screen, and switched back on in Show and after photo mode closes.
        /// </summary>
        [Tooltip("The CanvasGroup on the overlay root. The code fades the overlay out when there is no input for Auto Hide (s) of the Replay Director. Input fades the overlay back in.")]
        public CanvasGroup canvasGroup;

        /// <summary>
        /// SelectLayout keeps this root's active state opposite to mobileActive.
        /// </summary>
        [Tooltip("The root of the desktop layout (the broadcast bar). The code shows this root while the mobile layout is not in use.")]
        public GameObject desktopRoot;

        /// <summary>
        /// SelectLayout requires this reference to be non-null before it picks mobile, so leaving
        /// it empty forces the desktop Controls.
        /// </summary>
        [Tooltip("The root of the mobile layout. The code uses this layout while Use mobile controller is on in the runtime RCCP Settings. If empty, the code always uses the desktop layout. In the shipped canvas, this root has an RCCP_UI_MobileSafeArea.")]
        public GameObject mobileRoot;

        [Tooltip("The controls of the desktop layout. The code uses these controls while the desktop layout is active.")]
        public Controls desktop = new Controls();

        [Tooltip("The controls of the mobile layout (larger buttons, two rows, merged impact markers, shots in a popup). The code uses these controls while the mobile layout is active.")]
        public Controls mobile = new Controls();

        /// <summary>
        /// Bind makes sure this object carries an RCCP_UI_ReplayDragSurface and gives that
        /// component a reference to this panel.
        /// </summary>
        [Tooltip("A full-screen transparent Graphic behind the bars. In the Orbit shot, a drag turns the camera, and the mouse wheel or a two-finger pinch zooms. In the Free shot, a drag turns the view. In other shots, the code sends the drag to RCCP_Camera.")]
        public Graphic dragSurface;

        /// <summary>
        /// UpdateAutoHide turns this on only in the mobile layout and only once visibility drops
        /// under HIDDEN_ALPHA. Its relay calls Reveal on pointer down.
        /// </summary>
        [Tooltip("A full-screen transparent Graphic on top of the overlay. The code activates this Graphic only while the mobile overlay is hidden. The first tap hits this Graphic and only shows the overlay again.")]
        public Graphic revealBlocker;

        [Header("Settings")]

        [Tooltip("The Replay button of the settings panel. The code shows this button only while the scene has an RCCP_ReplayDirector. Connect its On Click event to CloseSettings() of the dashboard, then to RCCP_UI_ReplayPanel.StartReplayFromSettings(). If the replay cannot start, the UI informer shows the reason.")]
        public GameObject settingsReplayButton;

        [Tooltip("Optional. The settings dropdown for the crash slow motion of the Replay Director (Off, 0.25x, 0.5x, 0.75x). The code shows this dropdown only while the scene has an RCCP_ReplayDirector. Connect its On Value Changed event to RCCP_UI_ReplayPanel.SetCrashSlowMoFromSettings().")]
        public TMP_Dropdown settingsSlowMoDropdown;

        [Tooltip("Optional full row for Crash Slow-Mo. If assigned, the whole row hides when no Replay Director is active.")]
        public GameObject settingsSlowMoRow;

        [Header("HUD")]

        [Tooltip("Driving HUD roots that the code hides while a replay plays (for example, cluster, telemetry, mobile controls, gear selectors, damage widget, recorder indicator). When the replay stops, each root gets back the active state it had at the start.")]
        public GameObject[] hideWhileReplaying;

        // Index of the Hood button in the shotButtons array; the hood camera is optional per vehicle.
        private const int HOOD_INDEX = 5;

        // Tag captions for the shots and states; merged-impact captions are plain numbers.
        private const string CRASH_TAG = "REPLAY | CRASH";

        // Timing. The layout re-check every 0.5s lets a mobile mode switch apply while the overlay is open.
        private const float REEVALUATE_INTERVAL = 0.5f;
        /// <summary>
        /// Visibility moves by unscaledDeltaTime / 0.3 per frame, so a full fade between 0 and 1
        /// takes 0.3 s of real time whatever the time scale.
        /// </summary>
        private const float FADE_SECONDS = 0.3f;
        /// <summary>
        /// Below this visibility the mobile reveal blocker turns on. During a fade out from 1 that
        /// happens after about 0.285 s (0.95 × 0.3).
        /// </summary>
        private const float HIDDEN_ALPHA = 0.05f;
        /// <summary>
        /// A marker click seeks to the impact time minus 1.5 s, floored at zero. An impact at 10 s
        /// seeks to 8.5 s, and one at 1 s seeks to 0.
        /// </summary>
        private const float IMPACT_LEAD_SECONDS = 1.5f;
        /// <summary>
        /// Right Arrow seeks forward this far, capped at TimelineLength. At position 58 of 60 it
        /// seeks to 60.
        /// </summary>
        private const float KEY_SEEK_SECONDS = 5f;
        /// <summary>
        /// ShowToast sets toastUntil to now plus this value, and RefreshControls shows the toast in
        /// the tag label until then.
        /// </summary>
        private const float TOAST_SECONDS = 2f;
        /// <summary>
        /// Longer toast text is cut to 57 characters plus "...", so the shown text is at most 60
        /// characters.
        /// </summary>
        private const int TOAST_MAX_CHARS = 60;
        /// <summary>
        /// A pinch delta is negated and multiplied by this value into orbit zoom input. A delta of
        /// 100 becomes -0.15.
        /// </summary>
        private const float PINCH_ZOOM_SCALE = 0.0015f;
        /// <summary>
        /// In the Free shot a drag delta of (10, 0) becomes a look input of (0.2, 0).
        /// </summary>
        private const float FREE_DRAG_LOOK_SCALE = 0.02f;

        /// <summary>
        /// Re-read from RCCP_ReplayDirector.Current at the top of Update and in the state callback.
        /// Every other method uses this cached value, which can be null.
        /// </summary>
        private RCCP_ReplayDirector director;
        /// <summary>
        /// True from Show until Hide. Sync compares it with IsActive so each transition calls Show
        /// or Hide exactly once.
        /// </summary>
        private bool shown;
        /// <summary>
        /// active points at either the mobile or the desktop Controls, matching mobileActive. It
        /// stays null until the first SelectLayout.
        /// </summary>
        private bool mobileActive;
        private Controls active;
        /// <summary>
        /// Measured in unscaled time. OnEnable resets it to zero so the first shown Update
        /// re-checks the layout at once.
        /// </summary>
        private float nextReevaluateTime;
        /// <summary>
        /// The current fade level that ApplyAlpha pushes to the canvas group. Photo mode writes
        /// alpha 0 without changing it.
        /// </summary>
        private float visibility = 1f;
        /// <summary>
        /// Real seconds without input. UpdateAutoHide fades the overlay once this reaches
        /// AutoHideSeconds.
        /// </summary>
        private float idleSeconds;
        /// <summary>
        /// Pause state seen at the last state-changed event. It lets the callback react only to the
        /// step from running to paused.
        /// </summary>
        private bool wasPaused;
        /// <summary>
        /// Set while this component last wrote an alpha under one. When the fade in ends,
        /// UpdateAutoHide writes a final 1 and clears it.
        /// </summary>
        private bool writingAlpha;
        /// <summary>
        /// Makes the photo-mode hiding steps run once on entry and the restore steps run once on
        /// exit.
        /// </summary>
        private bool photoModeHidden;
        /// <summary>
        /// Parallel to hideWhileReplaying, holding each root's activeSelf at Show. Null entries are
        /// stored as false, so Hide leaves them alone.
        /// </summary>
        private bool[] hudStates;
        /// <summary>
        /// scrubWasPaused keeps the director's pause state from the start of a timeline drag, so
        /// EndScrub can put it back.
        /// </summary>
        private bool scrubbing;
        private bool scrubWasPaused;
        /// <summary>
        /// The button and the Left Arrow key are tracked apart, so releasing one does not stop a
        /// rewind the other still holds.
        /// </summary>
        private bool rewindHeldByButton;
        private bool rewindHeldByKey;
        /// <summary>
        /// toastUntil is in unscaled time. While the current time is under it, the tag label shows
        /// toastText.
        /// </summary>
        private string toastText = "";
        private float toastUntil;
        /// <summary>
        /// Awake and Show both call Bind. This flag makes the relay and color setup run once.
        /// </summary>
        private bool bound;

        // Cached label values, so the per-frame refresh writes text only when the value changed.
        private int shownSeconds = -1;
        /// <summary>
        /// int.MinValue instead of -1 because RefreshControls gives negative ResumesRemaining
        /// values a meaning of their own: the label shows plain "RESUME".
        /// </summary>
        private int shownResumes = int.MinValue;
        private int shownLength = -1;
        private int shownSpeed = -1;
        private int shownPaused = -1;
        /// <summary>
        /// -1 is only the reset value. Live values are -2 for a toast, -3 for crash slow motion, or
        /// the active shot as an int. ShowToast sets int.MinValue to force a rewrite.
        /// </summary>
        private int shownTag = -1;
        private int shownFocusSlot = int.MinValue;
        private int shownSelectedShot = -1;
        /// <summary>
        /// Last result of IsShotAvailable for the Hood shot. It reads true until
        /// RefreshShotAvailability first runs.
        /// </summary>
        private bool hoodAvailable = true;
        /// <summary>
        /// One pool per layout and marker kind. Clones are reused by index across builds, and
        /// leftover clones are deactivated rather than destroyed.
        /// </summary>
        private readonly System.Collections.Generic.List<RectTransform> desktopImpactMarkers = new System.Collections.Generic.List<RectTransform>();
        private readonly System.Collections.Generic.List<RectTransform> desktopCutMarkers = new System.Collections.Generic.List<RectTransform>();
        private readonly System.Collections.Generic.List<RectTransform> mobileImpactMarkers = new System.Collections.Generic.List<RectTransform>();
        private readonly System.Collections.Generic.List<RectTransform> mobileCutMarkers = new System.Collections.Generic.List<RectTransform>();
        /// <summary>
        /// Original background color of each shot button, captured in Bind. PaintShotButtons
        /// restores it when the button is not selected. A button present in both layouts is
        /// captured once.
        /// </summary>
        [System.NonSerialized] private readonly System.Collections.Generic.Dictionary<Button, Color> shotButtonColors = new System.Collections.Generic.Dictionary<Button, Color>();
        /// <summary>
        /// Original label color of each shot button, kept the same way as shotButtonColors.
        /// </summary>
        [System.NonSerialized] private readonly System.Collections.Generic.Dictionary<Button, Color> shotLabelColors = new System.Collections.Generic.Dictionary<Button, Color>();

        [Header("Style")]

        [Tooltip("The background color of the shot button for the selected shot. The other shot buttons keep their original colors.")]
        public Color selectedShotColor = new Color(1f, 0.706f, 0.227f, 1f);

        [Tooltip("The label color of the shot button for the selected shot. The other shot buttons keep their original label colors.")]
        public Color selectedShotLabelColor = new Color(0.07f, 0.07f, 0.08f, 1f);

        // Settings dropdown choices: 0 = off, 1+ = scale.
        private static readonly float[] slowMoOptions = new float[] { 1f, 0.25f, 0.5f, 0.75f };
        /// <summary>
        /// Same length and order as slowMoOptions. RefreshSettingsButton rebuilds or rewrites the
        /// dropdown to match this list.
        /// </summary>
        private static readonly string[] slowMoCaptions = new string[] { "Off", "0.25x", "0.5x", "0.75x" };

        // The order of the shot buttons and the popup items.
        private static readonly RCCP_ReplayDirector.ReplayShot[] SHOT_ORDER = new RCCP_ReplayDirector.ReplayShot[]
        {
            RCCP_ReplayDirector.ReplayShot.Auto,
            RCCP_ReplayDirector.ReplayShot.TV,
            RCCP_ReplayDirector.ReplayShot.Chase,
            RCCP_ReplayDirector.ReplayShot.Orbit,
            RCCP_ReplayDirector.ReplayShot.Free,
            RCCP_ReplayDirector.ReplayShot.Hood
        };

        /// <summary>
        /// Indexed by (int)director.SelectedShot, so entries follow the numeric values of
        /// ReplayShot. An index outside the array shows "AUTO".
        /// </summary>
        private static readonly string[] SHOT_NAMES = new string[]
        {
            "AUTO", "TV", "CHASE", "ORBIT", "FREE", "HOOD", "IMPACT", "TOP", "CINEMATIC"
        };

        /// <summary>
        /// Indexed by (int)director.ActiveShot in the same numeric order. An index outside the
        /// array shows plain "REPLAY".
        /// </summary>
        private static readonly string[] SHOT_TAGS = new string[]
        {
            "REPLAY | AUTO", "REPLAY | TV", "REPLAY | CHASE", "REPLAY | ORBIT",
            "REPLAY | FREE", "REPLAY | HOOD", "REPLAY | IMPACT", "REPLAY | TOP", "REPLAY | CINEMATIC"
        };

        // Playback speeds, slowest first.
        private static readonly float[] SPEEDS = new float[] { 0.25f, 0.5f, 1f, 2f };
        /// <summary>
        /// Parallel to SPEEDS. SpeedIndex returns an index into both arrays.
        /// </summary>
        private static readonly string[] SPEED_LABELS = new string[] { "0.25x", "0.5x", "1x", "2x" };

        /// <summary>
        /// The visible share of the overlay, from 0 (hidden) to 1 (fully shown).
        /// </summary>
        public float Visibility => visibility;

        /// <summary>
        /// Seconds before the overlay fades out. Zero disables the fade out.
        /// </summary>
        public float AutoHideSeconds => director != null ? director.autoHideSeconds : 3f;

        /// <summary>
        /// If true, the overlay root is active.
        /// </summary>
        public bool IsShown => shown;

        /// <summary>
        /// If true, the mobile layout is active.
        /// </summary>
        public bool IsMobileLayout => mobileActive;

        /// <summary>
        /// Binding here means relays and saved button colors exist before the overlay first shows.
        /// </summary>
        private void Awake()
        {
            Bind();
        }

        /// <summary>
        /// The event is static, so the matching unsubscribe in OnDisable stops it from holding this
        /// panel after the component is disabled.
        /// </summary>
        private void OnEnable()
        {
            RCCP_ReplayDirector.OnStateChanged += Director_OnStateChanged;
            // Forces a layout re-check on the next shown Update.
            nextReevaluateTime = 0f;
            // Before the first Update the cached director is still null, so this call shows
            // nothing until Update has read Current.
            Sync();
        }

        private void OnDisable()
        {
            RCCP_ReplayDirector.OnStateChanged -= Director_OnStateChanged;

            // Immediate hide skips the page fader, because this component is going inactive.
            if (shown)
                Hide(true);
        }

        private void Update()
        {
            // Read every frame so a director that appears or goes away takes effect within one
            // frame.
            director = RCCP_ReplayDirector.Current;
            // Runs before the shown check, so the settings controls follow the scene even when no
            // replay plays.
            RefreshSettingsButton();
            Sync();

            if (!shown || director == null)
                return;

            // The photo mode owns the full screen until it closes; hide the overlay so no control
            // interrupts the framing.
            if (RCCP_PhotoMode.IsActive)
            {
                if (!photoModeHidden)
                {
                    photoModeHidden = true;
                    // Ends any scrub or rewind hold, so playback is not left paused or rewinding
                    // while the overlay cannot be touched.
                    ReleaseHolds();
                    SetShotPopup(false);
                    // Only the alpha drops to zero. visibility keeps its value, and the idle fade
                    // does not run while photo mode lasts, because Update returns early.
                    ApplyAlpha(0f);

                    if (canvasGroup != null)
                        canvasGroup.blocksRaycasts = false;
                }

                return;
            }

            // On leaving photo mode the overlay comes back fully visible with a fresh idle timer.
            if (photoModeHidden)
            {
                photoModeHidden = false;
                idleSeconds = 0f;
                visibility = 1f;
                ApplyAlpha(1f);

                if (canvasGroup != null)
                    canvasGroup.blocksRaycasts = true;
            }

            // Uses unscaled time, so slow motion or a zero time scale does not stall the layout
            // check.
            if (Time.unscaledTime >= nextReevaluateTime)
            {
                nextReevaluateTime = Time.unscaledTime + REEVALUATE_INTERVAL;
                // A non-forced select returns early unless the mobile setting changed since the
                // last check.
                SelectLayout(false);
                RefreshShotAvailability();
            }

            // Keyboard actions run before the fade and label refresh, so a key's effect shows in
            // the same frame.
            ReadKeyboard();
            UpdateAutoHide();
            RefreshControls();
        }

        /// <summary>
        /// Reveals the overlay when the replay becomes paused (for example, at a crash pause). Other
        /// state changes only refresh the controls.
        /// </summary>
        private void Director_OnStateChanged(RCCP_ReplayDirector changed)
        {
            // Ignores the changed argument and re-reads Current, so the panel always follows the
            // current director.
            director = RCCP_ReplayDirector.Current;
            Sync();

            bool pausedNow = director != null && director.IsPaused;
            // Reveals only on the step into pause, and only when the overlay has faded at least
            // partly. A pause during full visibility changes nothing.
            if (shown && pausedNow && !wasPaused && visibility < 1f)
                Reveal();

            wasPaused = pausedNow;

            if (shown)
                RefreshControls();
        }

        private void Sync()
        {
            // Needs the cached director as well as IsActive, so a replay reported active before
            // Update has cached Current does not show yet.
            bool shouldShow = RCCP_ReplayDirector.IsActive && director != null;

            if (shouldShow && !shown)
                Show();
            else if (!shouldShow && shown)
                Hide(false);
        }

        private void Show()
        {
            shown = true;
            Bind();

            // Hide the driving HUD while the replay plays.
            if (hideWhileReplaying != null)
            {
                // The state array is reallocated only when the HUD list length changed since the
                // last show.
                if (hudStates == null || hudStates.Length != hideWhileReplaying.Length)
                    hudStates = new bool[hideWhileReplaying.Length];

                for (int i = 0; i < hideWhileReplaying.Length; i++)
                {
                    GameObject go = hideWhileReplaying[i];
                    // The saved state is captured before hiding, so Hide can put each root back as
                    // it was. A root that was already inactive stays inactive.
                    hudStates[i] = go != null && go.activeSelf;

                    if (go != null && go.activeSelf)
                        go.SetActive(false);
                }
            }

            if (panelRoot != null)
            {
                // Toggle the root so the page fader fades the panel in again when the root was
                // left active.
                if (panelRoot.activeSelf)
                    panelRoot.SetActive(false);

                panelRoot.SetActive(true);
            }

            if (canvasGroup != null)
                canvasGroup.blocksRaycasts = true;

            // Clears every per-session flag, so a replay started after an earlier one begins
            // unfaded, with no hold, scrub or toast.
            idleSeconds = 0f;
            visibility = 1f;
            writingAlpha = false;
            photoModeHidden = false;
            scrubbing = false;
            rewindHeldByButton = false;
            rewindHeldByKey = false;
            toastUntil = 0f;
            ResetShownValues();

            // A forced select applies the layout roots even when the mode has not changed, and it
            // also resets the cached label values.
            SelectLayout(true);
            SetShotPopup(false);
            SetRevealBlocker(false);
            // Both layouts get markers now, so a later layout switch shows correct markers.
            // Markers are built only here, from the timeline as it stands at show time.
            BuildMarkers(desktop, desktopImpactMarkers, desktopCutMarkers);
            BuildMarkers(mobile, mobileImpactMarkers, mobileCutMarkers);
            RefreshShotAvailability();
            RefreshControls();
        }

        private void Hide(bool immediate)
        {
            shown = false;
            // shown is already false. EndScrub inside this call restores the pause state only
            // while the director still reports a replay.
            ReleaseHolds();
            SetShotPopup(false);
            SetRevealBlocker(false);

            if (hideWhileReplaying != null && hudStates != null)
            {
                // Bounded by both lengths in case the HUD list changed size while the replay
                // played. Only roots whose state differs are touched.
                for (int i = 0; i < hideWhileReplaying.Length && i < hudStates.Length; i++)
                {
                    GameObject go = hideWhileReplaying[i];

                    if (go != null && go.activeSelf != hudStates[i])
                        go.SetActive(hudStates[i]);
                }
            }

            if (panelRoot == null || !panelRoot.activeSelf)
                return;

            // The fader path needs the root to be active in the hierarchy and the call to be
            // non-immediate. Otherwise the root is switched off directly.
            if (!immediate && panelRoot.activeInHierarchy &&
                panelRoot.TryGetComponent(out RCCP_UI_PageFader fader))
            {
                // The fader disables the panel object when the fade out ends.
                fader.FadeOutAndDisable();
                return;
            }

            panelRoot.SetActive(false);
        }

        private void ReleaseHolds()
        {
            // Scrub and rewind are released before the overlay goes away, so neither stays stuck
            // after the controls are gone.
            if (scrubbing)
                EndScrub();

            if (rewindHeldByButton || rewindHeldByKey)
            {
                rewindHeldByButton = false;
                rewindHeldByKey = false;

                if (director != null)
                    director.SetRewinding(false);
            }
        }

        /// <summary>
        /// Called after a show or a layout switch, because the newly active layout's labels may
        /// hold stale text.
        /// </summary>
        private void ResetShownValues()
        {
            shownSeconds = -1;
            shownResumes = int.MinValue;
            shownLength = -1;
            shownSpeed = -1;
            shownPaused = -1;
            shownTag = -1;
            shownFocusSlot = int.MinValue;
            shownSelectedShot = -1;
        }

        private void SelectLayout(bool force)
        {
            // Mobile needs runtime settings with the mobile controller on and a mobile root. A
            // missing settings object picks desktop.
            bool mobileNow = RCCPSettings != null && RCCPSettings.mobileControllerEnabled && mobileRoot != null;

            if (!force && mobileNow == mobileActive && active != null)
                return;

            // Leave no popup open in the other layout.
            if (active != null)
                SetShotPopup(false);

            mobileActive = mobileNow;
            active = mobileActive ? mobile : desktop;

            // The desktop root is in the wrong state when its activeSelf equals mobileActive.
            if (desktopRoot != null && desktopRoot.activeSelf == mobileActive)
                desktopRoot.SetActive(!mobileActive);

            if (mobileRoot != null && mobileRoot.activeSelf != mobileActive)
                mobileRoot.SetActive(mobileActive);

            ResetShownValues();

            // The reveal blocker is only used by the mobile layout, so switching to desktop turns
            // it off.
            if (!mobileActive)
                SetRevealBlocker(false);
        }

        private void SetShotPopup(bool open)
        {
            // Acts only on the active layout's popup. SelectLayout closes it before leaving a
            // layout.
            if (active != null && active.shotPopupRoot != null && active.shotPopupRoot.activeSelf != open)
                active.shotPopupRoot.SetActive(open);
        }

        private void SetRevealBlocker(bool on)
        {
            if (revealBlocker != null && revealBlocker.gameObject.activeSelf != on)
                revealBlocker.gameObject.SetActive(on);
        }

        private void Bind()
        {
            // Relays and saved colors are set up once per component lifetime, even though Show
            // calls this on every show.
            if (bound)
                return;

            bound = true;

            BindControls(desktop);
            BindControls(mobile);

            if (dragSurface != null)
            {
                // Reuses an existing drag surface component and adds one only when absent.
                if (!dragSurface.gameObject.TryGetComponent(out RCCP_UI_ReplayDragSurface surface))
                    surface = dragSurface.gameObject.AddComponent<RCCP_UI_ReplayDragSurface>();

                surface.panel = this;
            }

            if (revealBlocker != null)
            {
                // A tap on the blocker only reveals the overlay.
                RCCP_UI_ReplayScrubHandler relay = AddRelay(revealBlocker.gameObject);
                // onUp is cleared so releasing the tap does nothing beyond the reveal.
                relay.onDown = Reveal;
                relay.onUp = null;
            }
        }

        private void BindControls(Controls controls)
        {
            if (controls == null)
                return;

            // The timeline scrubs while it is held: pause, seek, and return to the earlier pause
            // state on release.
            if (controls.timeline != null)
            {
                // The timeline uses press and release through a relay. BeginScrub runs on down and
                // EndScrub on up.
                RCCP_UI_ReplayScrubHandler relay = AddRelay(controls.timeline.gameObject);
                relay.onDown = BeginScrub;
                relay.onUp = EndScrub;
            }

            if (controls.rewindButton != null)
            {
                // The rewind button works from press and release rather than a click, so holding
                // it rewinds and letting go stops.
                RCCP_UI_ReplayScrubHandler relay = AddRelay(controls.rewindButton.gameObject);
                relay.onDown = BeginRewindHold;
                relay.onUp = EndRewindHold;
            }

            BindShotButtons(controls);
        }

        private void BindShotButtons(Controls controls)
        {
            if (controls.shotButtons == null)
                return;

            for (int i = 0; i < controls.shotButtons.Length; i++)
            {
                Button button = controls.shotButtons[i];

                // Skips null buttons and buttons already captured, which also covers a button
                // listed in both layouts.
                if (button == null || shotButtonColors.ContainsKey(button))
                    continue;

                // A button without a target graphic stores white, but PaintShotButtons only paints
                // buttons that have one.
                shotButtonColors.Add(button, button.targetGraphic != null ? button.targetGraphic.color : Color.white);

                // includeInactive is true, so a label on an inactive child is still found.
                TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                shotLabelColors.Add(button, label != null ? label.color : Color.white);
            }
        }

        private static RCCP_UI_ReplayScrubHandler AddRelay(GameObject go)
        {
            // Reuses a relay already on the object, so a second bind never stacks handlers.
            if (!go.TryGetComponent(out RCCP_UI_ReplayScrubHandler relay))
                relay = go.AddComponent<RCCP_UI_ReplayScrubHandler>();

            return relay;
        }

        // Places one marker per impact (close impacts merge into one numbered marker) and one
        // marker per recording cut on the timeline of the given layout.
        private void BuildMarkers(Controls controls, System.Collections.Generic.List<RectTransform> impactPool, System.Collections.Generic.List<RectTransform> cutPool)
        {
            if (controls == null)
                return;

            // A zero or missing length leaves both counts at zero. This also keeps the divisions
            // by length below from running with a zero divisor.
            float length = director != null ? director.TimelineLength : 0f;
            int used = 0;

            if (controls.impactMarkerTemplate != null)
            {
                RectTransform track = controls.impactMarkerTemplate.parent as RectTransform;
                // Merge distances are in the track's own width units. A track whose rect width
                // reads zero makes every gap smaller than any positive merge distance.
                float trackWidth = track != null ? track.rect.width : 0f;
                int impactCount = length > 0f ? director.ImpactCount : 0;
                int index = 0;

                while (index < impactCount)
                {
                    float time = director.ImpactTime(index);
                    int merged = 1;

                    // Compares each neighbouring gap, not the span of the group, so a chain of
                    // close impacts can merge past the merge distance. Length 60 and width 600
                    // give 10 units per second. With distance 8, impacts at 10, 10.5, 11 and 20
                    // become one marker "3" at 10 and one unlabeled marker at 20.
                    while (controls.markerMergeDistance > 0f && index + merged < impactCount &&
                           (director.ImpactTime(index + merged) - director.ImpactTime(index + merged - 1)) / length * trackWidth < controls.markerMergeDistance)
                        merged++;

                    RectTransform marker = TakeMarker(controls.impactMarkerTemplate, impactPool, used++);
                    // A merged marker sits at the first impact of its group.
                    PlaceMarker(marker, time / length);

                    TextMeshProUGUI countLabel = marker.GetComponentInChildren<TextMeshProUGUI>(true);

                    if (countLabel != null)
                    {
                        // Single impacts hide the count label. Merged ones show how many impacts
                        // they stand for.
                        countLabel.gameObject.SetActive(merged > 1);

                        if (merged > 1)
                            countLabel.text = merged.ToString();
                    }

                    if (marker.TryGetComponent(out Button button))
                    {
                        // Captured per marker, so each click listener seeks to its own impact.
                        float seekTo = Mathf.Max(0f, time - IMPACT_LEAD_SECONDS);
                        // Pooled clones keep listeners from earlier builds, so old seeks are
                        // removed before the new one is added.
                        button.onClick.RemoveAllListeners();
                        button.onClick.AddListener(() => SeekFromMarker(seekTo));

                        // Only Button markers get a drag component, pointed at this layout's
                        // timeline.
                        if (!marker.TryGetComponent(out RCCP_UI_ReplayMarkerDrag drag))
                            drag = marker.gameObject.AddComponent<RCCP_UI_ReplayMarkerDrag>();

                        drag.timeline = controls.timeline;
                    }

                    // Skips the impacts merged into this marker, so each impact is counted once.
                    index += merged;
                }
            }

            // Clones beyond this build's count are deactivated, so markers from a longer earlier
            // timeline do not linger.
            for (int i = used; i < impactPool.Count; i++)
            {
                if (impactPool[i] != null && impactPool[i].gameObject.activeSelf)
                    impactPool[i].gameObject.SetActive(false);
            }

            // The cut pool is filled from index zero on its own, after the impact pool.
            used = 0;

            if (controls.cutMarkerTemplate != null)
            {
                // Cuts never merge; each cut gets its own marker.
                int cutCount = length > 0f ? director.CutCount : 0;

                for (int i = 0; i < cutCount; i++)
                    PlaceMarker(TakeMarker(controls.cutMarkerTemplate, cutPool, used++), director.CutTime(i) / length);
            }

            for (int i = used; i < cutPool.Count; i++)
            {
                if (cutPool[i] != null && cutPool[i].gameObject.activeSelf)
                    cutPool[i].gameObject.SetActive(false);
            }
        }

        private static RectTransform TakeMarker(RectTransform template, System.Collections.Generic.List<RectTransform> pool, int index)
        {
            // Grows the pool by cloning the template into the same parent until the index exists.
            // Each clone's name drops "Template" and gets the pool count appended.
            while (pool.Count <= index)
            {
                RectTransform clone = Instantiate(template, template.parent, false);
                clone.name = template.name.Replace("Template", "") + " " + pool.Count;
                pool.Add(clone);
            }

            RectTransform marker = pool[index];

            // A clone of an inactive template starts inactive, so the marker is switched on here.
            if (!marker.gameObject.activeSelf)
                marker.gameObject.SetActive(true);

            return marker;
        }

        private static void PlaceMarker(RectTransform marker, float fraction)
        {
            // Times outside the timeline are clamped to its ends.
            fraction = Mathf.Clamp01(fraction);
            // Setting both x anchors to the fraction and zeroing the x offset pins the marker at
            // that share of the track width. The y placement is kept.
            marker.anchorMin = new Vector2(fraction, marker.anchorMin.y);
            marker.anchorMax = new Vector2(fraction, marker.anchorMax.y);
            marker.anchoredPosition = new Vector2(0f, marker.anchoredPosition.y);
        }

        // Markers from the last build of the active layout.
        public int ActiveImpactMarkerCount => CountActive(mobileActive ? mobileImpactMarkers : desktopImpactMarkers);
        public int ActiveCutMarkerCount => CountActive(mobileActive ? mobileCutMarkers : desktopCutMarkers);
        /// <summary>
        /// Returns null for an index outside the pool or for a marker not shown in the last build.
        /// </summary>
        public RectTransform ActiveImpactMarker(int index) { var pool = mobileActive ? mobileImpactMarkers : desktopImpactMarkers; return index >= 0 && index < pool.Count && pool[index] != null && pool[index].gameObject.activeSelf ? pool[index] : null; }

        private static int CountActive(System.Collections.Generic.List<RectTransform> pool)
        {
            int count = 0;

            for (int i = 0; i < pool.Count; i++)
            {
                // Counts only live, active markers, so pooled clones hidden after a shorter build
                // are left out.
                if (pool[i] != null && pool[i].gameObject.activeSelf)
                    count++;
            }

            return count;
        }

        private void RefreshControls()
        {
            if (director == null || active == null)
                return;

            // Read once so every label in this refresh uses the same length and position.
            float length = director.TimelineLength;
            float current = director.TimelinePosition;

            // The timeline writes without notify, so showing it never seeks the replay.
            if (active.timeline != null && !scrubbing)
                active.timeline.SetValueWithoutNotify(length > 0f ? Mathf.Clamp01(current / length) : 0f);

            if (active.resumeButton != null)
            {
                // The resume button is visible exactly while the director reports CanResume.
                if (active.resumeButton.gameObject.activeSelf != director.CanResume)
                    active.resumeButton.gameObject.SetActive(director.CanResume);

                if (active.resumeLabel == null)
                    active.resumeLabel = active.resumeButton.GetComponentInChildren<TextMeshProUGUI>(true);

                if (active.resumeLabel != null)
                {
                    int remaining = director.ResumesRemaining;

                    if (remaining != shownResumes)
                    {
                        shownResumes = remaining;
                        // A negative remaining count shows "RESUME". A count of 2 shows "RESUME
                        // (2)".
                        active.resumeLabel.text = remaining < 0 ? "RESUME" : "RESUME (" + remaining + ")";
                    }
                }
            }

            // Floors the position: 65.9 s shows "1:05".
            int seconds = Mathf.FloorToInt(current);

            if (seconds != shownSeconds)
            {
                shownSeconds = seconds;

                if (active.timeLabel != null)
                    active.timeLabel.text = FormatTime(seconds);
            }

            // Rounds the length rather than flooring it: 59.6 s shows "1:00".
            int roundedLength = Mathf.RoundToInt(length);

            if (roundedLength != shownLength)
            {
                shownLength = roundedLength;

                if (active.lengthLabel != null)
                    active.lengthLabel.text = FormatTime(roundedLength);
            }

            // Maps any speed to the nearest preset, so a value that is not a preset still picks a
            // label.
            int speed = SpeedIndex(director.PlaybackSpeed);

            if (speed != shownSpeed)
            {
                shownSpeed = speed;

                if (active.speedLabel != null)
                    active.speedLabel.text = SPEED_LABELS[speed];
            }

            // Both layouts keep the play and pause icon pair. The play icon shows while the replay
            // does not move, so a press resumes it; the pause icon shows while it moves.
            int paused = !director.IsStepping ? 1 : 0;

            if (paused != shownPaused)
            {
                shownPaused = paused;

                if (active.playIcon != null)
                    active.playIcon.SetActive(paused == 1);

                if (active.pauseIcon != null)
                    active.pauseIcon.SetActive(paused == 0);
            }

            // A toast wins over crash slow motion, which wins over the shot name. For 2 s after a
            // save the tag shows the save result even during a crash.
            int tag = Time.unscaledTime < toastUntil ? -2 : (director.IsCrashSlowMoActive ? -3 : (int)director.ActiveShot);

            if (tag != shownTag)
            {
                shownTag = tag;

                if (active.tagLabel != null)
                    active.tagLabel.text = tag == -2 ? toastText : (tag == -3 ? CRASH_TAG : (tag >= 0 && tag < SHOT_TAGS.Length ? SHOT_TAGS[tag] : "REPLAY"));
            }

            int selected = (int)director.SelectedShot;

            if (selected != shownSelectedShot)
            {
                shownSelectedShot = selected;
                // Both layouts are repainted, so the hidden one is already correct when the layout
                // switches.
                PaintShotButtons(desktop, selected);
                PaintShotButtons(mobile, selected);

                if (active.shotPopupLabel != null)
                    active.shotPopupLabel.text = selected >= 0 && selected < SHOT_NAMES.Length ? SHOT_NAMES[selected] : "AUTO";
            }

            int slot = director.FocusSlot;

            // A focus change rewrites the vehicle name and re-checks hood availability, since the
            // hood camera depends on the focused vehicle.
            if (slot != shownFocusSlot)
            {
                shownFocusSlot = slot;

                if (active.focusLabel != null)
                {
                    RCCP_CarController vehicle = director.FocusVehicle;
                    // A missing focus vehicle shows "-".
                    SetFittedText(active.focusLabel, vehicle != null ? RCCP_DemoVehicles.GetDisplayName(vehicle.name) : "-");
                }

                RefreshShotAvailability();
            }
        }

        private void PaintShotButtons(Controls controls, int selected)
        {
            if (controls == null || controls.shotButtons == null)
                return;

            // Button i stands for SHOT_ORDER[i], so buttons must follow that order. Extra buttons
            // past six are ignored.
            for (int i = 0; i < controls.shotButtons.Length && i < SHOT_ORDER.Length; i++)
            {
                Button button = controls.shotButtons[i];

                if (button == null)
                    continue;

                // Compares the shot's int value with the selected shot's int value from the
                // director.
                bool isSelected = (int)SHOT_ORDER[i] == selected;

                if (button.targetGraphic != null && shotButtonColors.TryGetValue(button, out Color baseColor))
                    button.targetGraphic.color = isSelected ? selectedShotColor : baseColor;

                TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);

                if (label != null && shotLabelColors.TryGetValue(button, out Color baseLabel))
                    label.color = isSelected ? selectedShotLabelColor : baseLabel;

                // Let the transition handler pick up the new label colors.
                if (button.TryGetComponent(out RCCP_UI_ButtonTransitionHandler handler))
                    handler.ResampleLabelColors();
            }
        }

        /// <summary>
        /// Both layouts are updated, so switching layouts keeps the Hood button correct.
        /// </summary>
        private void RefreshShotAvailability()
        {
            if (director == null)
                return;

            bool hood = director.IsShotAvailable(RCCP_ReplayDirector.ReplayShot.Hood);
            hoodAvailable = hood;
            SetHoodButton(desktop, hood);
            SetHoodButton(mobile, hood);
        }

        private static void SetHoodButton(Controls controls, bool available)
        {
            // Only the sixth button is touched. Arrays shorter than six are left alone.
            if (controls == null || controls.shotButtons == null || HOOD_INDEX >= controls.shotButtons.Length)
                return;

            Button button = controls.shotButtons[HOOD_INDEX];

            if (button == null)
                return;

            GameObject go = button.gameObject;

            if (go.activeSelf != available)
                go.SetActive(available);
        }

        /// <summary>
        /// If true, the overlay Hood button is shown (the focused vehicle has a hood camera).
        /// </summary>
        public bool HoodButtonShown => hoodAvailable;

        private static int SpeedIndex(float speed)
        {
            int best = 0;

            for (int i = 1; i < SPEEDS.Length; i++)
            {
                // Strict less-than sends ties to the lower speed. For example, 0.75 is as near 0.5
                // as 1, so it picks 0.5x, and 3 picks 2x.
                if (Mathf.Abs(SPEEDS[i] - speed) < Mathf.Abs(SPEEDS[best] - speed))
                    best = i;
            }

            return best;
        }

        // The focus label keeps its width within the broadcast bar. The code shortens the name
        // until it fits, and never shortens a name below one character plus an ellipsis.
        private static void SetFittedText(TextMeshProUGUI label, string text)
        {
            // A rect width of one or less falls back to a positive LayoutElement preferred width.
            // With neither, the full text is written.
            float width = label.rectTransform.rect.width;

            if (width <= 1f && label.TryGetComponent(out LayoutElement layoutElement) && layoutElement.preferredWidth > 0f)
                width = layoutElement.preferredWidth;

            string candidate = text;

            if (width > 1f)
            {
                // The first pass tests the whole name, and then each shorter prefix plus "...".
                // For "Supercar", the tries run from "Supercar" and "Superca..." down to "Su...".
                // If none fits, the loop ends on "S...", which is written even if too wide. Names
                // of one character are never shortened.
                for (int length = text.Length; length > 1; length--, candidate = text.Substring(0, length) + "...")
                {
                    if (label.GetPreferredValues(candidate).x <= width)
                        break;
                }
            }

            label.text = candidate;
        }

        private static string FormatTime(int seconds)
        {
            // Negative seconds show "0:00".
            if (seconds < 0)
                seconds = 0;

            // Minutes have no upper bound: 125 gives "2:05" and 3600 gives "60:00".
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        // Settings dropdown options and the replay button follow the scene.
        private void RefreshSettingsButton()
        {
            RCCP_ReplayDirector current = RCCP_ReplayDirector.Current;
            bool any = current != null;

            if (settingsReplayButton != null && settingsReplayButton.activeSelf != any)
                settingsReplayButton.SetActive(any);

            if (settingsSlowMoDropdown == null)
                return;

            // Hides the whole row when one is assigned, otherwise only the dropdown.
            GameObject row = settingsSlowMoRow ? settingsSlowMoRow : settingsSlowMoDropdown.gameObject;

            if (row.activeSelf != any)
                row.SetActive(any);

            if (!any)
                return;

            // A changed option count rebuilds the options; changed captions are rewritten in place.
            System.Collections.Generic.List<TMP_Dropdown.OptionData> options = settingsSlowMoDropdown.options;
            bool captionsChanged = false;

            // A different option count clears and rebuilds the list. An equal count only fixes
            // captions in place.
            if (options.Count != slowMoCaptions.Length)
            {
                settingsSlowMoDropdown.ClearOptions();
                settingsSlowMoDropdown.AddOptions(new System.Collections.Generic.List<string>(slowMoCaptions));
            }
            else
            {
                for (int i = 0; i < slowMoCaptions.Length; i++)
                {
                    if (options[i].text != slowMoCaptions[i])
                    {
                        options[i].text = slowMoCaptions[i];
                        captionsChanged = true;
                    }
                }
            }

            int index = CrashSlowMoIndex(current);

            // Writing without notify keeps this sync from firing SetCrashSlowMoFromSettings. When
            // only captions changed, the shown caption is refreshed instead.
            if (settingsSlowMoDropdown.value != index)
                settingsSlowMoDropdown.SetValueWithoutNotify(index);
            else if (captionsChanged)
                settingsSlowMoDropdown.RefreshShownValue();
        }

        private static int CrashSlowMoIndex(RCCP_ReplayDirector current)
        {
            // Crash slow motion off maps to "Off" whatever the stored scale.
            if (!current.slowMoOnCrashes)
                return 0;

            int best = 1;

            // Searches only indexes 1 to 3, ties going to the lower one. A scale of 0.3 picks
            // 0.25x, and a scale of 1 picks 0.75x.
            for (int i = 2; i < slowMoOptions.Length; i++)
            {
                if (Mathf.Abs(slowMoOptions[i] - current.crashSlowMoScale) < Mathf.Abs(slowMoOptions[best] - current.crashSlowMoScale))
                    best = i;
            }

            return best;
        }

        // ---- Scene events ----

        /// <summary>
        /// UI settings event. Applies the dropdown choice to the Replay Director option.
        /// </summary>
        public void SetCrashSlowMoFromSettings(int index)
        {
            RCCP_ReplayDirector current = RCCP_ReplayDirector.Current;

            if (current == null)
                return;

            // The index is clamped, so an out-of-range dropdown value picks the nearest end.
            index = Mathf.Clamp(index, 0, slowMoOptions.Length - 1);
            current.slowMoOnCrashes = index > 0;

            // Choosing "Off" leaves the stored scale untouched, so re-enabling keeps the
            // dropdown's next choice only.
            if (index > 0)
                current.crashSlowMoScale = slowMoOptions[index];
        }

        // ---- Fade out and reveal ----

        /// <summary>
        /// Fades the overlay out after Auto Hide (s) without input, and back in on input.
        /// </summary>
        private void UpdateAutoHide()
        {
            float autoHide = AutoHideSeconds;
            // A scrub, a rewind hold, a paused replay or an open shot popup all keep the overlay
            // fully visible and restart the idle timer.
            bool keepVisible = scrubbing || rewindHeldByButton || rewindHeldByKey ||
                               (director != null && director.IsPaused) ||
                               (active != null && active.shotPopupRoot != null && active.shotPopupRoot.activeSelf);

            // With Auto Hide 3 s and no input, idleSeconds passes 3 after 3 s. The target becomes
            // 0, and the overlay fades over 0.3 s. Any input resets the timer and fades it back
            // in.
            if (!keepVisible && autoHide > 0f && AnyInput())
                idleSeconds = 0f;
            else if (!keepVisible && autoHide > 0f)
                idleSeconds += Time.unscaledDeltaTime;
            else
                idleSeconds = 0f;

            // An Auto Hide of zero or less always targets full visibility.
            float target = keepVisible || idleSeconds < autoHide || autoHide <= 0f ? 1f : 0f;

            if (!Mathf.Approximately(visibility, target))
            {
                visibility = Mathf.MoveTowards(visibility, target, Time.unscaledDeltaTime / FADE_SECONDS);
                ApplyAlpha(visibility);
            }
            else if (writingAlpha && target >= 1f)
            {
                // Hand the alpha back once it reaches one.
                ApplyAlpha(1f);
                writingAlpha = false;
            }

            // Once the mobile overlay is nearly hidden, the blocker catches the next tap, so that
            // tap cannot press a hidden control.
            SetRevealBlocker(mobileActive && visibility < HIDDEN_ALPHA);
        }

        private void ApplyAlpha(float alpha)
        {
            if (canvasGroup == null)
                return;

            // Any alpha under one marks the alpha as written by this component. Writing 1 clears
            // the mark.
            writingAlpha = alpha < 1f;
            canvasGroup.alpha = alpha;
        }

        private bool AnyInput()
        {
            Keyboard keyboard = Keyboard.current;

            // Keyboard keys count even while the reveal blocker is up.
            if (keyboard != null && keyboard.anyKey.isPressed)
                return true;

            // While the reveal blocker is active, only its tap reveals the overlay.
            if (revealBlocker != null && revealBlocker.gameObject.activeSelf)
                return false;

            Mouse mouse = Mouse.current;

            // The mouse counts only when moving more than 0.1 units in a frame, pressing left or
            // right, or scrolling.
            if (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 0.01f || mouse.leftButton.isPressed ||
                                  mouse.rightButton.isPressed || mouse.scroll.ReadValue().sqrMagnitude > 0f))
                return true;

            Touchscreen touchscreen = Touchscreen.current;

            // Only the primary touch is checked for a press.
            if (touchscreen != null && touchscreen.primaryTouch.press.isPressed)
                return true;

            return false;
        }

        private void Reveal()
        {
            // Jumps straight to full visibility with no fade in, and removes the blocker.
            idleSeconds = 0f;
            visibility = 1f;
            ApplyAlpha(1f);
            writingAlpha = false;
            SetRevealBlocker(false);
        }

        // ---- Keyboard keys ----

        private void ReadKeyboard()
        {
            // Keys are ignored while a text field has focus, so typing does not control the
            // replay.
            Keyboard keyboard = RCCP_InputManager.IsTypingInInputField ? null : Keyboard.current;

            if (keyboard == null || director == null)
            {
                // Losing the keyboard or the director ends a key rewind, so it is not left
                // running.
                if (rewindHeldByKey)
                    EndKeyRewind();

                return;
            }

            if (keyboard.spaceKey.wasPressedThisFrame)
                TogglePause();

            // Holding Left Arrow rewinds. SetRewinding(true) is called once, on the first held
            // frame.
            if (keyboard.leftArrowKey.isPressed)
            {
                if (!rewindHeldByKey)
                {
                    rewindHeldByKey = true;
                    director.SetRewinding(true);
                }
            }
            else if (rewindHeldByKey)
            {
                EndKeyRewind();
            }

            // Ignored while the timeline is being dragged, so the drag keeps control of the
            // position.
            if (keyboard.rightArrowKey.wasPressedThisFrame && !scrubbing)
                director.Seek(Mathf.Min(director.TimelineLength, director.TimelinePosition + KEY_SEEK_SECONDS));

            // Steps one preset slower from the nearest preset, stopping at 0.25x. At 1x, '[' gives
            // 0.5x and ']' gives 2x.
            if (keyboard.leftBracketKey.wasPressedThisFrame)
                director.SetPlaybackSpeed(SPEEDS[Mathf.Max(0, SpeedIndex(director.PlaybackSpeed) - 1)]);

            if (keyboard.rightBracketKey.wasPressedThisFrame)
                director.SetPlaybackSpeed(SPEEDS[Mathf.Min(SPEEDS.Length - 1, SpeedIndex(director.PlaybackSpeed) + 1)]);

            if (keyboard.escapeKey.wasPressedThisFrame)
                ExitReplay();

            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                ResumeReplay();
        }

        private void EndKeyRewind()
        {
            // A rewind still held on the button keeps running after the key is released.
            rewindHeldByKey = false;

            if (director != null && !rewindHeldByButton)
                director.SetRewinding(false);
        }

        // ---- Scrubbing ----

        private void BeginScrub()
        {
            // Ignored without a director, while hidden, or when a scrub is already running, so the
            // saved pause state is not overwritten.
            if (director == null || !shown || scrubbing)
                return;

            scrubbing = true;
            scrubWasPaused = director.IsPaused;
            director.SetPaused(true);

            if (active != null && active.timeline != null)
            {
                // Jumps to the slider's value at press time when it is more than 0.01 s from the
                // playback position.
                float seconds = Mathf.Clamp01(active.timeline.value) * director.TimelineLength;

                if (Mathf.Abs(seconds - director.TimelinePosition) > 0.01f)
                    director.Seek(seconds);
            }
        }

        private void EndScrub()
        {
            if (!scrubbing)
                return;

            scrubbing = false;

            // The earlier pause state is restored only while a replay is still active.
            if (director != null && RCCP_ReplayDirector.IsActive)
                director.SetPaused(scrubWasPaused);

            Deselect();
        }

        /// <summary>
        /// On Value Changed of the timeline Slider.
        /// </summary>
        public void OnTimelineValueChanged(float value)
        {
            // Value changes outside a drag are ignored. RefreshControls writes without notify, so
            // only a player's drag seeks.
            if (!scrubbing || director == null)
                return;

            director.Seek(Mathf.Clamp01(value) * director.TimelineLength);
        }

        // ---- Rewind (backward driving) ----

        private void BeginRewindHold()
        {
            // The button hold is ignored while the overlay is hidden or no director exists.
            if (director == null || !shown)
                return;

            rewindHeldByButton = true;
            director.SetRewinding(true);
        }

        private void EndRewindHold()
        {
            if (!rewindHeldByButton)
                return;

            rewindHeldByButton = false;

            // A key hold still in progress keeps the rewind running.
            if (director != null && !rewindHeldByKey)
                director.SetRewinding(false);

            Deselect();
        }

        // ---- Drag surface callbacks ----

        internal void OnSurfaceDrag(PointerEventData data)
        {
            if (director == null || !shown)
                return;

            // Orbit gets the drag as turn input with zero zoom. Free gets a scaled look input with
            // no movement.
            if (director.ActiveShot == RCCP_ReplayDirector.ReplayShot.Orbit)
            {
                director.OrbitInput(data.delta, 0f);
            }
            else if (director.ActiveShot == RCCP_ReplayDirector.ReplayShot.Free)
            {
                director.FreeInput(Vector3.zero, data.delta * FREE_DRAG_LOOK_SCALE);
            }
            else
            {
                // Other shots hand the drag to the active player camera and mark it as held, which
                // OnSurfaceEndDrag clears.
                RCCP_Camera camera = RCCPSceneManager != null ? RCCPSceneManager.activePlayerCamera : null;

                if (camera != null)
                {
                    camera.OnDrag(data);
                    camera.orbitHolding = true;
                }
            }
        }

        internal void OnSurfaceEndDrag()
        {
            // Zeroes Free look input and clears the camera hold whatever shot is active, so no
            // drag input carries on after release.
            if (director != null)
                director.FreeInput(Vector3.zero, Vector2.zero);

            RCCP_Camera camera = RCCPSceneManager != null ? RCCPSceneManager.activePlayerCamera : null;

            if (camera != null)
                camera.orbitHolding = false;
        }

        internal void OnSurfaceScroll(float scroll)
        {
            // Only the Orbit shot uses the wheel. A scroll of 120 gives a zoom input of -1.2.
            if (director != null && shown && director.ActiveShot == RCCP_ReplayDirector.ReplayShot.Orbit)
                director.OrbitInput(Vector2.zero, -scroll * 0.01f);
        }

        internal void OnSurfacePinch(float delta)
        {
            // A pinch with no change, or any pinch outside Orbit, does nothing.
            if (director == null || !shown || Mathf.Approximately(delta, 0f))
                return;

            if (director.ActiveShot == RCCP_ReplayDirector.ReplayShot.Orbit)
                director.OrbitInput(Vector2.zero, -delta * PINCH_ZOOM_SCALE);
        }

        // ---- Public button event methods ----

        private void SeekFromMarker(float seconds)
        {
            if (director == null || !shown)
                return;

            // The marker's lead is already applied by BuildMarkers, so this seeks to the captured
            // time unchanged.
            director.Seek(seconds);
            Deselect();
        }

        // Clears the selection so the next Space or Enter keypress never reaches the focused
        // Button again; a key press then only reaches the panel's direct keyboard reads.
        private static void Deselect()
        {
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null)
                EventSystem.current.SetSelectedGameObject(null);
        }

        /// On Click of the play and pause button.
        public void TogglePause()
        {
            // Space calls this too. It does nothing once the director no longer reports a replay,
            // but still clears the selection.
            if (director != null && RCCP_ReplayDirector.IsActive)
                director.SetPaused(!director.IsPaused);

            Deselect();
        }

        /// On Click of the speed button. Cycles 0.25x, 0.5x, 1x, 2x, and back to 0.25x.
        public void CycleSpeed()
        {
            // The director does the cycling. The speed label follows on the next refresh through
            // SpeedIndex.
            if (director != null && RCCP_ReplayDirector.IsActive)
                director.CyclePlaybackSpeed();

            Deselect();
        }

        private void ShowToast(string text)
        {
            // A 70-character error shows as its first 57 characters plus "...".
            if (text.Length > TOAST_MAX_CHARS)
                text = text.Substring(0, TOAST_MAX_CHARS - 3) + "...";

            toastText = text;
            toastUntil = Time.unscaledTime + TOAST_SECONDS;
            // Restarts the idle timer, and the sentinel forces the tag to be rewritten even when a
            // toast is already showing with other text.
            idleSeconds = 0f;
            shownTag = int.MinValue;
        }

        /// <summary>
        /// On Click of the save button. Saves the replay as a clip with a timestamp name.
        /// </summary>
        public void SaveReplay()
        {
            Deselect();

            if (director == null || !RCCP_ReplayDirector.IsActive)
                return;

            // The clip name uses the local time with hyphens between the time parts.
            bool ok = director.SaveClip("Replay " + System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"), out _, out string error);
            // A failed save with no error text shows "Not saved". Failures are also logged.
            ShowToast(ok ? "Saved" : (string.IsNullOrEmpty(error) ? "Not saved" : error));

            if (!ok)
                Debug.LogWarning("RCCP_UI_ReplayPanel: the replay clip was not saved. " + error);
        }

        /// <summary>
        /// On Click of the exit button.
        /// </summary>
        public void ExitReplay()
        {
            Deselect();

            // Calls StopReplay whenever a director exists, without checking IsActive. Escape also
            // calls this.
            if (director != null)
                director.StopReplay();
        }

        /// <summary>
        /// On Click of the Resume button. Continues driving from the current moment of the replay.
        /// </summary>
        public void ResumeReplay()
        {
            Deselect();

            // Enter and numpad Enter call this too. Nothing happens unless the director allows a
            // resume.
            if (director != null && director.CanResume)
                director.ResumeFromReplay();
        }

        /// <summary>
        /// On Click of a shot button in the desktop or mobile layout. Pass the shot index in the
        /// SHOT_ORDER list (Auto, TV, Chase, Orbit, Free, Hood).
        /// </summary>
        public void SelectShotIndex(int index)
        {
            Deselect();

            // The index is a position in SHOT_ORDER, not a ReplayShot value. Out-of-range indexes
            // are ignored.
            if (director == null || index < 0 || index >= SHOT_ORDER.Length)
                return;

            // Closes the mobile popup before selecting, so the overlay can fade again.
            SetShotPopup(false);
            director.SelectShot(SHOT_ORDER[index]);
        }

        /// <summary>
        /// On Click of the mobile shot popup button.
        /// </summary>
        public void ToggleShotPopup()
        {
            Deselect();

            // Toggles only the active layout's popup.
            if (active != null && active.shotPopupRoot != null)
                SetShotPopup(!active.shotPopupRoot.activeSelf);
        }

        /// <summary>
        /// On Click of the previous vehicle button.
        /// </summary>
        public void FocusPrevious()
        {
            Deselect();

            // Vehicle order is the director's. The focus label and Hood button follow when
            // FocusSlot changes.
            if (director != null)
                director.FocusPrevious();
        }

        /// <summary>
        /// On Click of the next vehicle button.
        /// </summary>
        public void FocusNext()
        {
            Deselect();

            if (director != null)
                director.FocusNext();
        }

        // ---- RCCP Settings panel ----

        /// <summary>
        /// On Click of the settings panel Replay button (wire CloseSettings() first). Starts a
        /// replay. If the replay cannot start, the UI informer shows the reason.
        /// </summary>
        public void StartReplayFromSettings()
        {
            Deselect();

            // A Started result needs no message. Any other result reports a reason.
            RCCP_ReplayStartResult result = RCCP.StartReplay();

            if (result == RCCP_ReplayStartResult.Started)
                return;

            RCCP_ReplayDirector current = RCCP_ReplayDirector.Current;
            // Prefers the director's LastStartMessage. Without a director or message, it names the
            // result value in the fallback text.
            RCCP_Events.Event_OnRCCPUIInformer(current != null && !string.IsNullOrEmpty(current.LastStartMessage) ? current.LastStartMessage : "The replay could not start (" + result + ").");
        }

        /// <summary>
        /// The controls of one layout.
        /// </summary>
        [System.Serializable]
        public class Controls
        {

            [Tooltip("The Button that pauses or resumes the replay. Connect its On Click event to RCCP_UI_ReplayPanel.TogglePause().")]
            public Button playPauseButton;

            /// <summary>
            /// RefreshControls shows this icon exactly while the director reports that it is not
            /// stepping.
            /// </summary>
            [Tooltip("The icon that the code shows while the replay is paused and does not rewind. A press on the play and pause button then resumes the replay.")]
            public GameObject playIcon;

            [Tooltip("The icon that the code shows while the replay moves (plays forward, or rewinds from a paused state). A press on the play and pause button then pauses the replay.")]
            public GameObject pauseIcon;

            /// <summary>
            /// Not wired through On Click. A relay added in Bind reads the press and the release.
            /// </summary>
            [Tooltip("The Button that rewinds the replay while the player holds the button. The code reads the press and the release at runtime. Keep the transition of this Button at None, because RCCP_UI_ButtonTransition shrinks a held button.")]
            public Button rewindButton;

            [Tooltip("The Button that changes the replay speed in the order 0.25x, 0.5x, 1x, 2x, then back to 0.25x. Connect its On Click event to RCCP_UI_ReplayPanel.CycleSpeed().")]
            public Button speedButton;

            [Tooltip("The TextMeshPro label of the speed button that shows the current replay speed (for example, 1x).")]
            public TextMeshProUGUI speedLabel;

            [Tooltip("The TextMeshPro label that shows the elapsed replay time in m:ss format.")]
            public TextMeshProUGUI timeLabel;

            [Tooltip("The TextMeshPro label that shows the length of the replay in m:ss format.")]
            public TextMeshProUGUI lengthLabel;

            [Tooltip("The timeline Slider. Keep its range at 0–1. If the player drags the slider, the replay pauses and goes to the selected time. On release, the replay gets back its previous pause state. Connect its On Value Changed event to RCCP_UI_ReplayPanel.OnTimelineValueChanged().")]
            public Slider timeline;

            /// <summary>
            /// The template's parent rect width turns impact time gaps into distances for merging.
            /// </summary>
            [Tooltip("An inactive Button that the code clones once for each impact in the replay. The parent of this template must cover the handle track of the timeline. A click on a marker moves the replay to 1.5 s before the impact.")]
            public RectTransform impactMarkerTemplate;

            [Tooltip("An inactive template that the code clones once for each recording cut in the replay. Use the same parent as Impact Marker Template.")]
            public RectTransform cutMarkerTemplate;

            /// <summary>
            /// Compared with the gap between neighbouring impacts in track width units, not with
            /// the span of a whole group.
            /// </summary>
            [Tooltip("Sets the distance, in canvas units, below which impact markers merge into one marker. A merged marker shows the number of impacts in its child label. At 0, the markers do not merge.")]
            [Min(0f)]
            public float markerMergeDistance;

            [Tooltip("The Button that saves the replay as a clip. Connect its On Click event to RCCP_UI_ReplayPanel.SaveReplay(). The tag label shows the result for 2 s.")]
            public Button saveButton;

            [Tooltip("The Button that stops the replay. Connect its On Click event to RCCP_UI_ReplayPanel.ExitReplay().")]
            public Button exitButton;

            [Tooltip("Optional. The Button that lets the player continue to drive from the current moment of the replay (flashback). The code shows this button only while the Replay Director allows a resume. Connect its On Click event to RCCP_UI_ReplayPanel.ResumeReplay().")]
            public Button resumeButton;

            /// <summary>
            /// When empty, RefreshControls fills this field at runtime with the label it finds.
            /// </summary>
            [Tooltip("Optional. The label of the Resume button. If empty, the code uses the first TextMeshPro label under the Resume button. If Max Resumes is above 0, the label shows the remaining count (for example, RESUME (2)).")]
            public TextMeshProUGUI resumeLabel;

            /// <summary>
            /// Index 5 is the Hood button, which SetHoodButton shows or hides. Indexes past 5 are
            /// ignored by painting.
            /// </summary>
            [Tooltip("The camera shot buttons, in this order: Auto, TV, Chase, Orbit, Free, Hood. Connect the On Click event of each button to RCCP_UI_ReplayPanel.SelectShotIndex() with its index. The code hides the Hood button if the focused vehicle has no hood camera.")]
            public Button[] shotButtons;

            [Tooltip("Mobile layout only. The Button that opens and closes the shot popup. Connect its On Click event to RCCP_UI_ReplayPanel.ToggleShotPopup().")]
            public Button shotPopupButton;

            [Tooltip("Mobile layout only. The TextMeshPro label of the popup button that shows the selected shot.")]
            public TextMeshProUGUI shotPopupLabel;

            /// <summary>
            /// An open popup counts as keep visible in UpdateAutoHide.
            /// </summary>
            [Tooltip("Mobile layout only. The root of the shot popup that holds the shot buttons. The code closes the popup when the replay starts and after the player selects a shot. While the popup is open, the overlay does not hide.")]
            public GameObject shotPopupRoot;

            [Tooltip("The Button that moves the camera focus to the previous recorded vehicle. Connect its On Click event to RCCP_UI_ReplayPanel.FocusPrevious().")]
            public Button focusPrevButton;

            [Tooltip("The Button that moves the camera focus to the next recorded vehicle. Connect its On Click event to RCCP_UI_ReplayPanel.FocusNext().")]
            public Button focusNextButton;

            /// <summary>
            /// Rewritten only when the director's FocusSlot changes, not on every frame.
            /// </summary>
            [Tooltip("The TextMeshPro label that shows the name of the focused vehicle. The code shortens a name that is too long for the label.")]
            public TextMeshProUGUI focusLabel;

            /// <summary>
            /// Written only when the computed tag value changes, so other writes to this label stay
            /// until then.
            /// </summary>
            [Tooltip("The TextMeshPro tag that shows the word REPLAY and the active shot. During a crash slow motion, the tag shows CRASH. After a save, the tag shows the result for 2 s.")]
            public TextMeshProUGUI tagLabel;

        }

    }

}
