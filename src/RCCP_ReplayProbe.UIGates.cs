/*
 * Drives the in-scene replay overlay through its own buttons, slider and layout switch, and
 * records each observed behaviour as a named gate through Check or CheckNotProvoked. RunUIGates
 * first overrides the runtime settings, the director's auto-hide time and the gearbox. It then
 * records a fresh drive and runs the gates in a fixed order. Each gate inherits the director state
 * the previous one left: the replay is started by the settings button, kept running through the
 * marker, scrub, transport, mobile and auto-hide gates, and ended by the Exit button. The hotkey
 * gate then starts and stops it again. A log handler counts warnings and errors into fields for
 * the whole section.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using UnityCanvas = UnityEngine.Canvas;

namespace QualeVo
{
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that must run inside the probe's other sequence, because it relies on the car,
        /// director and cameraWall fields already being set. It ends with RestoreUISection only
        /// when it reaches its last line. The early exit below leaves before any saved-value field
        /// is written.
        /// </summary>
        private IEnumerator RunUIGates()
        {
            uiPanel = FindAnyObjectByType<RCCP_UI_ReplayPanel>();
            // Without the panel, the one sentinel check passes and no other UI gate is recorded.
            if (uiPanel == null)
            {
                Check("replay-ui-section-skipped", true, "No RCCP_UI_ReplayPanel in the scene (no RCCP_Canvas): UI gates not applicable.", "Sentinel — never fails.");
                yield break;
            }

            // Yields one frame before the director and dashboard reads below.
            yield return null;

            // A current director, when there is one, replaces the field. Otherwise the field keeps
            // whatever the earlier probe stored.
            if (RCCP_ReplayDirector.Current != null)
                director = RCCP_ReplayDirector.Current;

            // The dashboard is optional. Without it the three indicator and settings references
            // are null, and the checks below treat a null reference as off or closed.
            var dashboard = uiPanel.GetComponent<RCCP_UI_ModernDashboard>();
            GameObject replayIndicator = dashboard != null ? dashboard.replayingIndicator : null;
            GameObject recIndicator = dashboard != null ? dashboard.recordingIndicator : null;
            GameObject settingsPanel = dashboard != null ? dashboard.settings : null;
            RCCP_UI_ReplayPanel.Controls desk = uiPanel.desktop;
            RCCP_UI_ReplayPanel.Controls mob = uiPanel.mobile;

            // Counters and the first-log text are reset after the handler is attached, so the
            // final error gate counts only what this section logs. uiLogHooked records that the
            // subscription exists.
            Application.logMessageReceived += OnUILog;
            uiLogHooked = true;
            uiLoggedErrors = 0;
            uiLoggedWarnings = 0;
            uiFirstLog = "";

            // The runtime settings instance decides the layout (mobileControllerEnabled); the
            // gate forces mobile=off first, and the saved value is put back when this section ends.
            uiSettingsClone = RCCP_RuntimeSettings.RCCPSettingsInstance;
            // The original flag value and the override marker are kept in fields rather than
            // locals, so they outlive this coroutine's frames.
            uiSavedMobile = uiSettingsClone.mobileControllerEnabled;
            uiMobileOverridden = true;
            uiSettingsClone.mobileControllerEnabled = false;

            // The early gates run with autoHideSeconds at 0. The auto-hide gate later sets 0.5 to
            // provoke the fade and writes 0 back afterwards.
            uiSavedAutoHide = director.autoHideSeconds;
            director.autoHideSeconds = 0f;

            // The wall from the first probe would block the short camera drives.
            if (cameraWall != null)
            {
                Destroy(cameraWall);
                cameraWall = null;
            }
            // This recording supplies the impacts, cuts and timeline length that the marker, scrub
            // and mobile gates read. An ImpactCount of zero routes the impact-dependent gates to
            // CheckNotProvoked instead of Check.
            yield return RecordCameraDrive();

            // Manual gearbox so GearUp / GearDown are actual, active children in any build.
            uiGearbox = car.Gearbox;
            // A car without a gearbox skips the override. GearUpButton then stays off before the
            // replay, so gearArmed is false and the HUD gate fails as unarmed.
            if (uiGearbox != null)
            {
                uiSavedTransmission = uiGearbox.transmissionType;
                uiTransmissionOverridden = true;
                uiGearbox.transmissionType = RCCP_Gearbox.TransmissionType.Manual;
            }
            // Unscaled wait, so it lasts 0.2 real seconds whatever Time.timeScale is. The Manual
            // setting gets that time to reach the HUD before the snapshot below.
            yield return WaitUnscaled(0.2f);

            // ---------------------------------------------------- 1a visibility on button
            int hudCount = uiPanel.hideWhileReplaying != null ? uiPanel.hideWhileReplaying.Length : 0;
            // Snapshot of each hideWhileReplaying entry before the replay. It is used twice: to
            // arm the GearUp check, and to compare entry by entry after Exit. A null entry is
            // recorded as inactive.
            var hudBefore = new bool[hudCount];
            var hudText = new StringBuilder();
            for (int h = 0; h < hudCount; h++)
            {
                GameObject hudObj = uiPanel.hideWhileReplaying[h];
                hudBefore[h] = hudObj != null && hudObj.activeSelf;
                hudText.Append((hudObj != null ? hudObj.name : "null") + "=" + hudBefore[h] + " ");
            }
            // Both flags are false when their object reference is null, which fails the visibility
            // gate rather than skipping it.
            bool panelHiddenBefore = uiPanel.panelRoot != null && !uiPanel.panelRoot.activeSelf;
            bool buttonBefore = uiPanel.settingsReplayButton != null && uiPanel.settingsReplayButton.activeSelf;

            // Open the settings panel so the Replay button's close call can be observed.
            if (settingsPanel != null)
                settingsPanel.SetActive(true);
            yield return null;

            // onClick.Invoke runs the button's listeners directly, with no pointer event. If the
            // object has no Button, nothing starts the replay and startedByButton is false.
            var settingsReplayButton = uiPanel.settingsReplayButton != null ? uiPanel.settingsReplayButton.GetComponent<Button>() : null;
            if (settingsReplayButton != null)
                settingsReplayButton.onClick.Invoke();
            // Read in the same frame as the click, so the replay must start synchronously inside
            // the button's calls.
            bool startedByButton = RCCP_ReplayDirector.IsActive;
            string startMessage = director.LastStartMessage;

            // Ten frames plus 0.3 unscaled seconds pass before the overlay reads. This lets
            // per-frame UI updates run after the replay starts.
            for (int e = 0; e < 10; e++)
                yield return null;

            // Let the panel settle before the reads below.
            yield return WaitUnscaled(0.3f);

            bool panelShown = uiPanel.IsShown && uiPanel.panelRoot != null && uiPanel.panelRoot.activeInHierarchy;
            // With mobileControllerEnabled forced false, the only accepted layout is desktop root
            // active, mobile root inactive and IsMobileLayout false. Any null root fails it.
            bool desktopOnly = uiPanel.desktopRoot != null && uiPanel.desktopRoot.activeSelf
                            && uiPanel.mobileRoot != null && !uiPanel.mobileRoot.activeSelf
                            && !uiPanel.IsMobileLayout;
            bool settingsClosed = settingsPanel == null || !settingsPanel.activeSelf;
            // Passes only when all six observations hold. The message lists each one so a failure
            // shows which part broke.
            Check("replay-ui-panel-visibility", panelHiddenBefore && startedByButton && panelShown && desktopOnly && settingsClosed && buttonBefore,
                  "before: panelHidden=" + panelHiddenBefore + " settingsReplayButton=" + buttonBefore
                  + " | settings Replay button → replayActive=" + startedByButton + " '" + startMessage + "'"
                  + " panelShown=" + panelShown + " desktopRootOnly=" + desktopOnly + " settingsClosed=" + settingsClosed,
                  "The overlay is not shown while a replay plays (RCCP_UI_ReplayPanel not on an always-active object, OnStateChanged / Update not showing panelRoot), the wrong layout root is active for mobileControllerEnabled=false, the settings Replay button is hidden although a director exists, or its persistent calls are missing (CloseSettings, then StartReplayFromSettings).");

            // Starts true and is cleared by any entry still active. An empty list would pass this
            // loop, but the gate separately requires hudCount > 0.
            bool hudHidden = true;
            var hudStillVisible = new StringBuilder();
            for (int h = 0; h < hudCount; h++)
            {
                GameObject go = uiPanel.hideWhileReplaying[h];
                if (go != null && go.activeSelf) { hudHidden = false; hudStillVisible.Append(go.name + " "); }
            }
            // GearUpButton is active only because the probe forced Manual: the gate then has a
            // positive control (active before the replay).
            bool gearArmed = false;
            // Looks up GearUpButton by object name. If several entries share that name the last
            // one decides, and with none gearArmed stays false.
            for (int h = 0; h < hudCount; h++)
                if (uiPanel.hideWhileReplaying[h] != null && uiPanel.hideWhileReplaying[h].name == "GearUpButton")
                    gearArmed = hudBefore[h];
            bool replayIndicatorShown = replayIndicator != null && replayIndicator.activeSelf;
            // A missing rec indicator counts as off. The replay indicator is only reported here
            // and is judged by the overlap gate at the end.
            bool recOff = recIndicator == null || !recIndicator.activeSelf;
            Check("replay-ui-hud-hidden", hudCount > 0 && hudHidden && recOff && gearArmed,
                  "hideWhileReplaying=" + hudCount + " before: " + hudText + "| still active during replay: [" + hudStillVisible + "] RecIndicator off=" + recOff + " (ReplayIndicator=" + replayIndicatorShown + ", judged by replay-ui-no-indicator-overlap) (arming: GearUpButton on before the replay=" + gearArmed + ")",
                  "A HUD root stays visible over the replay: RCCP_UI_ReplayPanel does not hide hideWhileReplaying on start, a root is missing from the prefab's list, or RCCP_UI_ModernDashboard's per-frame gear-selector / recorder-indicator writes still run during a replay and put GearUp back on. ARMING: GearUpButton must be on before the replay (manual gearbox) or the gate is blind.");

            // ---------------------------------------------------- 2 impact markers + scrub + cut ticks
            int impacts = director.ImpactCount;
            // Expected marker x is impact time over timeline length. An impact at 3 s in a 12 s
            // timeline gives anchorMin.x 0.25, accepted within 0.001. With no impacts or zero
            // length the expectation is -1.
            float length = director.TimelineLength;
            int markerCount = uiPanel.ActiveImpactMarkerCount;
            var marker0 = uiPanel.ActiveImpactMarker(0);
            float markerExpected = impacts > 0 && length > 0f ? director.ImpactTime(0) / length : -1f;
            bool markersPlaced = marker0 != null && Mathf.Abs(marker0.anchorMin.x - markerExpected) < 0.001f;
            // The marker's click must seek 1.5 s before the crash (a dead marker leaves the
            // position untouched).
            float markerSeekExpect = impacts > 0 ? Mathf.Max(0f, director.ImpactTime(0) - 1.5f) : -1f;
            float markerAfter = -1f;
            if (marker0 != null)
            {
                // The director is paused before the marker click and resumed just before the scrub
                // gate.
                director.SetPaused(true);
                marker0.GetComponent<Button>().onClick.Invoke();
                markerAfter = director.TimelinePosition;
            }
            // Tolerance of one step.
            bool markerSeeked = marker0 != null && Mathf.Abs(markerAfter - markerSeekExpect) <= director.Buffer.StepSeconds * 1.01f;

            int cuts = director.CutCount;
            int cutMarkers = uiPanel.ActiveCutMarkerCount;
            // This gate compares only cut ticks with CutCount, so it runs whether or not the drive
            // produced impacts. The marker gate below needs impacts.
            Check("replay-ui-impact-markers-cut-ticks", cutMarkers == cuts,
                  "ImpactCount=" + impacts + " desktop markers=" + markerCount + " marker0.x=" + (marker0 != null ? marker0.anchorMin.x.ToString("F4") : "none") + " expected " + markerExpected.ToString("F4") + " | click → position " + markerAfter.ToString("F3") + " s (expected " + markerSeekExpect.ToString("F3") + " = impact − 1.5 s) | CutCount=" + cuts + " cut ticks=" + cutMarkers,
                  "Markers are not rebuilt at replay start (count differs from ImpactCount), not placed at ImpactTime / TimelineLength, the marker's click does not seek 1.5 s before its impact, or cut ticks do not follow RCCP_ReplayDirector.CutCount.");
            if (impacts == 0)
                CheckNotProvoked("replay-ui-impact-markers", "NOT PROVOKED (the camera drive never hit its wall): " + "ImpactCount=" + impacts + " desktop markers=" + markerCount + " marker0.x=" + (marker0 != null ? marker0.anchorMin.x.ToString("F4") : "none") + " expected " + markerExpected.ToString("F4") + " | click → position " + markerAfter.ToString("F3") + " s (expected " + markerSeekExpect.ToString("F3") + " = impact − 1.5 s) | CutCount=" + cuts + " cut ticks=" + cutMarkers, "Markers are not rebuilt at replay start (count differs from ImpactCount), not placed at ImpactTime / TimelineLength, the marker's click does not seek 1.5 s before its impact, or cut ticks do not follow RCCP_ReplayDirector.CutCount.");
            else
                Check("replay-ui-impact-markers", markerCount == impacts && markersPlaced && markerSeeked,
                      "ImpactCount=" + impacts + " desktop markers=" + markerCount + " marker0.x=" + (marker0 != null ? marker0.anchorMin.x.ToString("F4") : "none") + " expected " + markerExpected.ToString("F4") + " | click → position " + markerAfter.ToString("F3") + " s (expected " + markerSeekExpect.ToString("F3") + " = impact − 1.5 s) | CutCount=" + cuts + " cut ticks=" + cutMarkers,
                      "Markers are not rebuilt at replay start (count differs from ImpactCount), not placed at ImpactTime / TimelineLength, the marker's click does not seek 1.5 s before its impact, or cut ticks do not follow RCCP_ReplayDirector.CutCount.");

            var timeline = desk.timeline;
            director.SetPaused(false);
            yield return null;

            // Scrub: pause on press, seek on drag, resume on release; a release while paused
            // keeps the pause.
            timeline.value = 0.25f;
            // The slider value set before Press is the point the press must seek to. In a 12 s
            // timeline, 0.25 expects 3 s and 0.6 expects 7.2 s, each within one step.
            Press(timeline);
            bool scrubbingAfterPress = director.IsPaused;
            float seekedTo = director.TimelinePosition;
            timeline.value = 0.6f;
            float seekedAfterDrag = director.TimelinePosition;
            bool stillScrubbingAfterDrag = director.IsPaused;
            Release(timeline);
            bool resumedAfterRelease = !director.IsPaused;

            // Second pass begins paused, so the release must leave the director paused, not simply
            // resume.
            director.SetPaused(true);
            Press(timeline);
            timeline.value = 0.4f;
            Release(timeline);
            bool stillPaused = director.IsPaused;

            // Tolerance of one step.
            float tol = director.Buffer.StepSeconds * 1.01f;
            bool scrubSeekedPress = Mathf.Abs(seekedTo - 0.25f * length) <= tol;
            bool scrubSeekedDrag = Mathf.Abs(seekedAfterDrag - 0.6f * length) <= tol;
            Check("replay-ui-scrub", scrubbingAfterPress && scrubSeekedPress && scrubSeekedDrag && stillScrubbingAfterDrag && resumedAfterRelease && stillPaused,
                  "playing → press: paused=" + scrubbingAfterPress + " position " + seekedTo.ToString("F3") + " (expect " + (0.25f * length).ToString("F3") + ") drag: " + seekedAfterDrag.ToString("F3") + " (expect " + (0.6f * length).ToString("F3") + ") paused=" + stillScrubbingAfterDrag + " → release: playing=" + resumedAfterRelease + " | paused → press/drag/release: paused=" + stillPaused,
                  "The scrubber does not pause on press (no RCCP_UI_ReplayScrubHandler on the slider, or BeginScrub not wired), a drag does not seek (OnTimelineValueChanged not the slider's persistent OnValueChanged, or it only seeks when not scrubbing), the pressed point is not seeked, or release does not give the pause state back (always resumes / always stays paused).");

            // Return to a clean playing state before the transport checks.
            director.SetPaused(false);
            yield return null;

            // ---------------------------------------------------- 3 transport + shot buttons
            desk.playPauseButton.onClick.Invoke();
            bool pauseToggled = director.IsPaused;
            desk.playPauseButton.onClick.Invoke();
            bool playToggled = !director.IsPaused;
            yield return null;
            bool pauseIcon = desk.pauseIcon != null && desk.pauseIcon.activeSelf
                          && desk.playIcon != null && !desk.playIcon.activeSelf;

            // The check expects speed 1 at start, 2 with label '2x' after one press, and 1 again
            // after three more presses, which is a four-press cycle back to normal speed.
            float speed0 = director.PlaybackSpeed;
            desk.speedButton.onClick.Invoke();
            yield return null;
            float speed1 = director.PlaybackSpeed;
            string speedLabel = desk.speedLabel != null ? desk.speedLabel.text : "";
            for (int c = 0; c < 3; c++) desk.speedButton.onClick.Invoke();
            float speedBack = director.PlaybackSpeed;

            // Hold relay: the bool reaches the director's SetRewinding and is released.
            Press(desk.rewindButton);
            bool rewindOn = director.IsRewinding;
            Release(desk.rewindButton);
            bool rewindOff = !director.IsRewinding;

            // Orbit button → shot 4 selected, painted selected color, the other ones not.
            desk.shotButtons[3].onClick.Invoke();
            yield return null;
            bool shotOrbit = director.SelectedShot == RCCP_ReplayDirector.ReplayShot.Orbit;
            bool shotPainted = desk.shotButtons[3].targetGraphic != null
                            && desk.shotButtons[3].targetGraphic.color == uiPanel.selectedShotColor
                            && desk.shotButtons[0].targetGraphic != null
                            && desk.shotButtons[0].targetGraphic.color != uiPanel.selectedShotColor;
            desk.shotButtons[0].onClick.Invoke();
            bool shotAuto = director.SelectedShot == RCCP_ReplayDirector.ReplayShot.Auto;
            // Passes when the Hood button's visibility matches availability either way, so a
            // hidden button for an unavailable shot is correct too.
            bool camButtonMatchesValidity = desk.shotButtons[5].gameObject.activeSelf == director.IsShotAvailable(RCCP_ReplayDirector.ReplayShot.Hood);
            // Read after the switch back to Auto, so the tag must begin with 'REPLAY | '.
            string tag = desk.tagLabel != null ? desk.tagLabel.text : "";

            Check("replay-ui-buttons",
                  pauseToggled && playToggled && pauseIcon && Mathf.Approximately(speed0, 1f) && Mathf.Approximately(speed1, 2f) && speedLabel == "2x" && Mathf.Approximately(speedBack, 1f)
                  && rewindOn && rewindOff && shotOrbit && shotPainted && shotAuto && camButtonMatchesValidity && tag.StartsWith("REPLAY | "),
                  "play/pause " + pauseToggled + "/" + playToggled + " pauseIconWhilePlaying=" + pauseIcon
                  + " | speed " + speed0 + " → " + speed1 + " label '" + speedLabel + "' → ×3 → " + speedBack
                  + " | rewind hold on/off " + rewindOn + "/" + rewindOff
                  + " | Orbit selected=" + shotOrbit + " painted=" + shotPainted + " → Auto " + shotAuto
                  + " | Hood button shown=" + desk.shotButtons[5].gameObject.activeSelf + " available=" + director.IsShotAvailable(RCCP_ReplayDirector.ReplayShot.Hood) + " | tag '" + tag + "'",
                  "A transport or shot button is not wired (missing persistent call to TogglePause / CycleSpeed / SelectShotIndex), the play/pause icons or speed label are not refreshed, the rewind relay does not hold SetRewinding, the selected shot is not highlighted, the Hood button ignores IsShotAvailable, or the tag is not 'REPLAY | <shot>'.");

            // ---------------------------------------------------- 4b mobile layout path
            uiSettingsClone.mobileControllerEnabled = true;
            yield return WaitUnscaled(0.7f);
            bool mobileShown = uiPanel.IsMobileLayout && uiPanel.mobileRoot.activeSelf && !uiPanel.desktopRoot.activeSelf;

            // Expected marker groups, recomputed: impacts closer than markerMergeDistance on the
            // track merge into one marker with a count badge.
            int expectedGroups = 0;
            // The marker track is the template's parent, and its width is in that rect's units.
            // With no template the width is 0, so every gap scales to 0 and, for a positive merge
            // distance, all impacts fall into one group.
            var markerTrack = mob.impactMarkerTemplate != null ? mob.impactMarkerTemplate.parent as RectTransform : null;
            float trackWidth = markerTrack != null ? markerTrack.rect.width : 0f;
            for (int i = 0; i < impacts; i++)
            {
                // A new group starts when the gap to the previous impact, scaled onto the track,
                // reaches markerMergeDistance. Example: a 20 s timeline on a 600-unit track with
                // impacts at 2.0, 2.2 and 9 s gives gaps of 6 and 204 units. With distance 20 that
                // makes 2 groups.
                if (i == 0 || (director.ImpactTime(i) - director.ImpactTime(i - 1)) / length * trackWidth >= mob.markerMergeDistance) expectedGroups++;
            }
            int mobileMarkers = uiPanel.ActiveImpactMarkerCount;
            var mmarker0 = uiPanel.ActiveImpactMarker(0);
            // Passing true includes inactive children, so a hidden badge is still found and its
            // hidden state can be tested.
            TextMeshProUGUI badge = mmarker0 != null ? mmarker0.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            int firstGroupSize = 0;
            // Counts impacts until the first gap at or above the merge distance. In the example
            // above the loop stops at the third impact, so the first group has 2 and its badge
            // must read "2".
            for (int i = 0; i < impacts && (i == 0 || (director.ImpactTime(i) - director.ImpactTime(i - 1)) / length * trackWidth < mob.markerMergeDistance); i++)
                firstGroupSize++;
            bool badgeOk = badge != null && (firstGroupSize > 1
                                                 ? badge.gameObject.activeSelf && badge.text == firstGroupSize.ToString()
                                                 : !badge.gameObject.activeSelf);

            // The AUTO popup: opens, picks Chase (select + close + label).
            mob.shotPopupButton.onClick.Invoke();
            bool popupOpened = mob.shotPopupRoot.activeSelf;
            mob.shotButtons[2].onClick.Invoke();
            bool chaseFromPopup = director.SelectedShot == RCCP_ReplayDirector.ReplayShot.Chase && !mob.shotPopupRoot.activeSelf;
            yield return null;
            string popupLabel = mob.shotPopupLabel != null ? mob.shotPopupLabel.text : "";
            // Puts the shot back to Auto before the auto-hide gate, whose swallow test compares
            // the shot before and after.
            mob.shotButtons[0].onClick.Invoke();

            // Layout and popup are judged here whether or not impacts exist. The marker grouping
            // and badge are judged separately below, only when the drive produced impacts.
            Check("replay-ui-mobile-layout-popup",
                  mobileShown && popupOpened && chaseFromPopup && popupLabel == "CHASE",
                  "runtime clone mobileControllerEnabled=true → mobile root=" + mobileShown
                  + " | impacts " + impacts + " → mobile markers " + mobileMarkers + " (expected " + expectedGroups + " groups at "
                  + mob.markerMergeDistance + " units over a " + trackWidth.ToString("F0") + "-unit track), first group " + firstGroupSize + " badge '"
                  + (badge != null ? badge.text : "none") + "' shown=" + (badge != null && badge.gameObject.activeSelf)
                  + " | popup opened=" + popupOpened + " Chase picked & closed=" + chaseFromPopup + " popup label '" + popupLabel + "'",
                  "The layout is not re-evaluated from the runtime settings clone within 0.5 s, mobile markers are not merged below markerMergeDistance or lack the count badge, or the AUTO popup does not open / select / close / relabel.");
            if (impacts == 0)
                CheckNotProvoked("replay-ui-mobile-layout", "NOT PROVOKED (the camera drive never hit its wall): " + "runtime clone mobileControllerEnabled=true → mobile root=" + mobileShown
                  + " | impacts " + impacts + " → mobile markers " + mobileMarkers + " (expected " + expectedGroups + " groups at "
                  + mob.markerMergeDistance + " units over a " + trackWidth.ToString("F0") + "-unit track), first group " + firstGroupSize + " badge '"
                  + (badge != null ? badge.text : "none") + "' shown=" + (badge != null && badge.gameObject.activeSelf)
                  + " | popup opened=" + popupOpened + " Chase picked & closed=" + chaseFromPopup + " popup label '" + popupLabel + "'", "The layout is not re-evaluated from the runtime settings clone within 0.5 s, mobile markers are not merged below markerMergeDistance or lack the count badge, or the AUTO popup does not open / select / close / relabel.");
            else
                Check("replay-ui-mobile-layout",
                      mobileMarkers == expectedGroups && badgeOk,
                      "runtime clone mobileControllerEnabled=true → mobile root=" + mobileShown
                      + " | impacts " + impacts + " → mobile markers " + mobileMarkers + " (expected " + expectedGroups + " groups at "
                      + mob.markerMergeDistance + " units over a " + trackWidth.ToString("F0") + "-unit track), first group " + firstGroupSize + " badge '"
                      + (badge != null ? badge.text : "none") + "' shown=" + (badge != null && badge.gameObject.activeSelf)
                      + " | popup opened=" + popupOpened + " Chase picked & closed=" + chaseFromPopup + " popup label '" + popupLabel + "'",
                      "The layout is not re-evaluated from the runtime settings clone within 0.5 s, mobile markers are not merged below markerMergeDistance or lack the count badge, or the AUTO popup does not open / select / close / relabel.");

            // ---------------------------------------------------- 5 auto-hide + reveal tap (REAL play frames)
            director.autoHideSeconds = 0.5f;
            // Polls every frame for up to 6 real seconds until Visibility drops below 0.05. The
            // elapsed time is reported as hid whether or not the fade happened.
            float hideStart = Time.realtimeSinceStartup;
            while (uiPanel.Visibility >= 0.05f && Time.realtimeSinceStartup - hideStart < 6f)
                yield return null;
            float hid = Time.realtimeSinceStartup - hideStart;
            float vis = uiPanel.Visibility;
            float alpha = uiPanel.canvasGroup.alpha;
            bool hidden = vis < 0.05f && alpha < 0.05f;
            bool blockerArmed = uiPanel.revealBlocker != null && uiPanel.revealBlocker.gameObject.activeSelf;

            // The blocker tap must leave pause state, selected shot and the running replay
            // unchanged. Visibility must reach 0.99 already in the frame of the press.
            bool pausedBefore = director.IsPaused;
            RCCP_ReplayDirector.ReplayShot shotBefore = director.SelectedShot;
            if (uiPanel.revealBlocker != null)
                Press(uiPanel.revealBlocker);
            bool revealed = uiPanel.Visibility >= 0.99f && uiPanel.revealBlocker != null && !uiPanel.revealBlocker.gameObject.activeSelf;
            bool consumed = director.IsPaused == pausedBefore && director.SelectedShot == shotBefore && RCCP_ReplayDirector.IsActive;
            if (uiPanel.revealBlocker != null)
                Release(uiPanel.revealBlocker);

            // Back to the zero used by the other gates, before the check is recorded.
            director.autoHideSeconds = 0f;
            Check("replay-ui-autohide-reveal", hidden && blockerArmed && revealed && consumed,
                  "autoHideSeconds 0.5 → hidden after " + hid.ToString("F2") + " s (visibility " + vis.ToString("F2") + ", alpha " + alpha.ToString("F2")
                  + ") revealBlocker armed=" + blockerArmed + " | tap on the blocker → revealed=" + revealed + " swallowed (pause/shot/replay unchanged)=" + consumed,
                  "The overlay does not fade after the director's autoHideSeconds without input, the mobile reveal blocker is not armed while hidden, or its tap does not bring the overlay back / reaches a control. (A mouse moved over the Game view resets the idle timer — do not touch the editor while this runs.)");

            // Returns to the desktop layout, since the Exit gate clicks the desktop exitButton.
            uiSettingsClone.mobileControllerEnabled = false;
            yield return WaitUnscaled(0.7f);

            // ---------------------------------------------------- 4 exit + HUD restore
            desk.exitButton.onClick.Invoke();
            // Read in the frame of the click. The HUD comparison waits another 0.5 unscaled
            // seconds.
            bool stoppedByExit = !RCCP_ReplayDirector.IsActive;
            yield return WaitUnscaled(0.5f);
            bool hudRestored = true;
            var hudMismatch = new StringBuilder();
            for (int h = 0; h < hudCount; h++)
            {
                GameObject go = uiPanel.hideWhileReplaying[h];
                // Each entry must be back to exactly its own pre-replay state. Null entries are
                // skipped, and every mismatch is listed as name, before and after.
                if (go != null && go.activeSelf != hudBefore[h]) { hudRestored = false; hudMismatch.Append(go.name + " " + hudBefore[h] + "→" + go.activeSelf + " "); }
            }
            bool panelHiddenAfter = !uiPanel.IsShown && !uiPanel.panelRoot.activeSelf;
            bool replayIndicatorOff = replayIndicator == null || !replayIndicator.activeSelf;
            Check("replay-ui-hud-restored", stoppedByExit && hudRestored && panelHiddenAfter && replayIndicatorOff,
                  "Exit button → replayActive=" + !stoppedByExit + " | HUD mismatches vs before: [" + hudMismatch + "] panelHidden=" + panelHiddenAfter + " ReplayIndicator off=" + replayIndicatorOff,
                  "Exit is not wired to StopReplay, the overlay stays up after the replay, a HUD root does not get back exactly its pre-replay state (restored to a fixed value instead of the saved one), or the ReplayIndicator stays on after the director replay ended.");

            // Waits 1.5 s of game time between the exit and the hotkey gate.
            yield return WaitGameSeconds(1.5f, false, null);

            // ---------------------------------------------------- 6 replay hotkey (input-system path)
            // The Replay input action toggles the replay: started, then stopped again, without
            // warnings or errors while the player car has no legacy recorder.
            int warningsBefore = uiLoggedWarnings;
            int errorsBefore = uiLoggedErrors;
            // Arming condition: the gate passes only when the car has no legacy recorder.
            bool hasRecorder = car.OtherAddonsManager != null && car.OtherAddonsManager.Recorder != null;
            RCCP_InputManager inputManager = RCCP_Singleton<RCCP_InputManager>.Instance;
            // The same action must start the replay and, pressed 0.2 s later, stop it. Each state
            // is read straight after its call.
            inputManager.Replay();
            bool keyStarted = RCCP_ReplayDirector.IsActive;
            yield return WaitUnscaled(0.2f);
            inputManager.Replay();
            bool keyStopped = !RCCP_ReplayDirector.IsActive;
            yield return WaitUnscaled(0.2f);
            int warningsAfter = uiLoggedWarnings - warningsBefore;
            int errorsAfter = uiLoggedErrors - errorsBefore;
            Check("replay-ui-replay-key",
                  !hasRecorder && keyStarted && keyStopped && warningsAfter == 0 && errorsAfter == 0,
                  "player has RCCP_Recorder=" + hasRecorder + " | Replay action → started=" + keyStarted + " → again stopped=" + keyStopped
                  + " | warnings " + warningsAfter + " errors " + errorsAfter + (uiFirstLog.Length > 0 ? " (first logged: " + uiFirstLog + ")" : ""),
                  "RCCP_ReplayDirector does not subscribe to RCCP_InputManager.OnReplay (or unsubscribes it), toggles when the car has a legacy recorder, or a press logs a warning (RCCP_Input's legacy handler / the facade complaining about a missing recorder). ARMING: the player car must have no RCCP_Recorder.");

            // ---------------------------------------------------- 7 settings ⚙ button
            // The settings Replay button is hidden while no director is current and shown again
            // once the director is re-enabled.
            director.enabled = false;
            yield return null;
            yield return null;
            bool hiddenWithoutDirector = RCCP_ReplayDirector.Current == null && uiPanel.settingsReplayButton != null && !uiPanel.settingsReplayButton.activeSelf;
            director.enabled = true;
            yield return null;
            yield return null;
            // After re-enabling and two more frames, Current must be this director again and the
            // button shown.
            bool buttonShownWithDirector = RCCP_ReplayDirector.Current == director && uiPanel.settingsReplayButton.activeSelf;
            Check("replay-ui-settings-button",
                  hiddenWithoutDirector && buttonShownWithDirector,
                  "director disabled (Current null) → button hidden=" + hiddenWithoutDirector + " | re-enabled → shown=" + buttonShownWithDirector,
                  "RCCP_UI_ReplayPanel does not drive settingsReplayButton from RCCP_ReplayDirector.Current every frame (a scene without a director would show a dead Replay button).");

            // ---------------------------------------------------- 8 replay indicator vs the HUD buttons
            yield return RunIndicatorOverlapGate(replayIndicator);
            // Counts every error the handler saw since it was attached, including those logged
            // during the overlap gate. Warnings are only reported.
            Check("replay-ui-no-console-errors", uiLoggedErrors == 0,
                  "errors/exceptions logged during the UI section: " + uiLoggedErrors + " (warnings " + uiLoggedWarnings + ")" + (uiFirstLog.Length > 0 ? " first: " + uiFirstLog : ""),
                  "The replay UI throws or logs an error (a missing prefab reference, a null director, a marker template without a Button).");

            // Only reached after every gate has run. The early return at the top never gets here.
            RestoreUISection();
        }
    }
}
