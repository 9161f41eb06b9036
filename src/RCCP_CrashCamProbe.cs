using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Probe for RCC P's crash-cam. Runs a series of scripted sections against the active player vehicle,
    /// camera and RCCP_CrashCamera, and logs every check.
    ///
    /// Every context mutation is saved first and restored when the run ends, in OnDisable, and after a caught
    /// exception: Time.timeScale, Time.fixedDeltaTime, autoTrigger, maximumDuration, minimumDuration,
    /// cancelOnInput, photo mode, the camera mode and a held input override.
    ///
    /// Writes a JSON report to Application.persistentDataPath/RCCP_CrashCamProbe/.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_CrashCamProbe : MonoBehaviour
    {
        RCCP_CarController car;
        RCCP_Camera cam;
        RCCP_CrashCamera crashCam;

        readonly List<CheckResult> results = new List<CheckResult>();

        bool hasSnapshot;
        float savedTimeScale;
        float savedFixedDeltaTime;
        bool savedAutoTrigger;
        float savedMaximumDuration;
        float savedMinimumDuration;
        bool savedCancelOnInput;
        bool savedPhotoActive;
        RCCP_Camera.CameraMode savedCameraMode;
        bool inputOverrideHeld;

        [Serializable]
        public class CheckResult
        {
            public string name;
            public bool pass;
            public string detail;
        }

        [Serializable]
        public class ProbeReport
        {
            public CheckResult[] checks;
            public bool allPass = true;
        }

        /// <summary>
        /// Starts a probe run. A call while a run still holds its snapshot is a no-op.
        /// </summary>
        public void RunAll()
        {
            // hasSnapshot stays true from CaptureState until RestoreAll. Any second call during
            // that window is ignored, so two runs never overwrite each other's saved values.
            if (hasSnapshot) return;
            StartCoroutine(RunGuarded());
        }

        /// <summary>
        /// Drives the nested section coroutines by hand instead of letting Unity run them, so an
        /// exception thrown at any depth is caught here. The run then stops and the snapshot is
        /// still restored.
        /// </summary>
        IEnumerator RunGuarded()
        {
            var pending = new Stack<IEnumerator>();
            pending.Push(RunAllRoutine());
            try
            {
                while (pending.Count > 0)
                {
                    var current = pending.Peek();
                    bool stepMoved;
                    // Each try covers only MoveNext. C# forbids yield return inside a try block
                    // that has a catch clause, so the yield further down sits outside it.
                    try { stepMoved = current.MoveNext(); }
                    catch (Exception e) { Debug.LogException(e, this); break; }

                    // When an iterator is exhausted it is popped and disposed. That runs its own
                    // finally blocks, such as the RestoreAll in RunAllRoutine, and control then
                    // resumes the enclosing iterator.
                    if (!stepMoved)
                    {
                        (pending.Pop() as IDisposable)?.Dispose();
                        continue;
                    }

                    // A yielded IEnumerator is a nested section. It is run inline on this stack
                    // rather than handed to Unity, which would start it as a separate coroutine
                    // and escape this exception handling.
                    if (current.Current is IEnumerator nested)
                    {
                        pending.Push(nested);
                        continue;
                    }

                    // Anything else, such as null, goes to Unity as a frame wait.
                    yield return current.Current;
                }
            }
            finally
            {
                // Reached on normal completion, after a caught exception or when the coroutine is
                // stopped. Disposing every pending iterator from the top down runs their finally
                // blocks innermost first.
                while (pending.Count > 0)
                {
                    var remaining = pending.Pop();
                    try { if (remaining is IDisposable d) d.Dispose(); } catch (Exception e) { Debug.LogException(e, this); }
                }
                // RestoreAll is a no-op once hasSnapshot is false, so calling it here after
                // RunAllRoutine's own finally is harmless.
                RestoreAll();
            }
        }

        void Check(string name, bool pass, string detail)
        {
            results.Add(new CheckResult { name = name, pass = pass, detail = detail });
            Debug.Log($"RCCP_CrashCamProbe: {(pass ? "PASS " : "FAIL ")}{name} — {detail}");
        }

        /// <summary>
        /// Waits the given number of real (unscaled) seconds.
        /// </summary>
        IEnumerator WaitReal(float seconds)
        {
            // Uses unscaled time because the sequence slows Time.timeScale and photo mode sets it
            // to 0. Scaled waits would stretch out or never end.
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < seconds) yield return null;
        }

        /// <summary>
        /// A point straight ahead of the vehicle, one metre past the furthest forward corner of its
        /// non-trigger colliders (and at least 3 m ahead of its pivot).
        /// </summary>
        Vector3 SyntheticAnchorAhead()
        {
            var pos = car.transform.position;
            var forward = car.transform.forward;
            float extent = 0f;
            var cols = car.GetComponentsInChildren<Collider>();
            for (int k = 0; k < cols.Length; k++)
            {
                if (cols[k].isTrigger) continue;
                var bb = cols[k].bounds;
                var mn = bb.min; var mx = bb.max;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c choose min or max on x, y and z, so the eight values of
                    // c cover all eight corners of the AABB.
                    var corner = new Vector3((c & 1) == 0 ? mn.x : mx.x, (c & 2) == 0 ? mn.y : mx.y, (c & 4) == 0 ? mn.z : mx.z);
                    // The corner's distance along forward from the pivot. Corners behind the pivot
                    // give negative values and never raise extent above its starting 0.
                    float d = Vector3.Dot(corner - pos, forward);
                    if (d > extent) extent = d;
                }
            }

            // For example, a hull reaching 2.4 m ahead of the pivot gives an anchor 3.4 m ahead.
            // With no colliders, extent stays 0 and the anchor lands at 2 + 1 = 3 m.
            return pos + forward * (Mathf.Max(extent, 2f) + 1f);
        }

        /// <summary>
        /// Waits until the crash camera is neither in a sequence nor recovering time, capped at 10 s real,
        /// then one more frame. Returning at the cap is left to the caller's own checks to surface.
        /// </summary>
        IEnumerator WaitForTimeIdle()
        {
            float t0 = Time.unscaledTime;
            // The 10 s cap keeps a sequence that never ends from hanging the probe forever.
            while ((crashCam.InSequence || crashCam.IsRecoveringTime) && Time.unscaledTime - t0 < 10f)
                yield return null;
            // The extra frame lets restores made at the end of recovery take effect before the
            // caller reads them.
            yield return null;
        }

        IEnumerator RunAllRoutine()
        {
            results.Clear();
            car = RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerVehicle;
            cam = RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera;
            // The report is still written, so a run in an empty scene leaves a failing setup entry
            // on disk.
            if (car == null || cam == null) { Check("setup", false, "No active player vehicle or camera in scene."); WriteReport(); yield break; }

            crashCam = RCCP_Singleton<RCCP_CrashCamera>.Instance;
            // Refuses to start in these states because the snapshot would otherwise capture slowed
            // or frozen time as the baseline to restore.
            if (RCCP_PhotoMode.IsActive || crashCam.InSequence || crashCam.IsRecoveringTime)
            {
                Check("setup", false, "Close photo mode and wait for the crash camera to become idle before running the probe.");
                WriteReport();
                yield break;
            }

            // Capture happens only after the guards. An early exit above therefore leaves
            // hasSnapshot false and RestoreAll does nothing.
            CaptureState();
            try
            {
                // Held off for the sections that start sequences manually. The trigger section enables it itself.
                crashCam.autoTrigger = false;

                // Each section is followed by an idle wait, so no section starts while an earlier
                // sequence or its time ramp is still in flight.
                yield return SectionCameraMode();     yield return WaitForTimeIdle();
                yield return SectionTimeRestore();    yield return WaitForTimeIdle();
                yield return SectionTrigger();        yield return WaitForTimeIdle();
                yield return SectionFacade();         yield return WaitForTimeIdle();
                yield return SectionShotSelection();  yield return WaitForTimeIdle();
                yield return SectionCameraMotion();   yield return WaitForTimeIdle();
                yield return SectionExit();           yield return WaitForTimeIdle();
                yield return SectionAudio();          yield return WaitForTimeIdle();
                yield return SectionPhotoModeInterplay(); yield return WaitForTimeIdle();
                // Leave no sequence running past the end of the probe.
                crashCam.autoTrigger = false;
                if (crashCam.InSequence) crashCam.EndSequence();
                yield return WaitForTimeIdle();
                // The report is written only on normal completion. A run aborted by an exception
                // or by OnDisable leaves no file, only the log lines.
                WriteReport();
            }
            finally
            {
                RestoreAll();
            }
        }

        void CaptureState()
        {
            // Makes sure a second capture never replaces the true baseline with mid-run values.
            if (hasSnapshot) return;
            savedTimeScale = Time.timeScale;
            savedFixedDeltaTime = Time.fixedDeltaTime;
            savedAutoTrigger = crashCam.autoTrigger;
            savedMaximumDuration = crashCam.maximumDuration;
            savedMinimumDuration = crashCam.minimumDuration;
            savedCancelOnInput = crashCam.cancelOnInput;
            savedPhotoActive = RCCP_PhotoMode.IsActive;
            // If cam is missing, savedCameraMode keeps its default. RestoreAll then also skips the
            // camera because it checks cam again.
            if (cam) savedCameraMode = cam.cameraMode;
            hasSnapshot = true;
        }

        void RestoreAll()
        {
            if (!hasSnapshot) return;
            // Cleared before the restore work so that a re-entrant or repeated call does nothing
            // and a throw partway through is not retried.
            hasSnapshot = false;
            try
            {
                // The inner finally puts back the crash-cam settings even if EndSequenceImmediate
                // throws. EndSequenceImmediate is used rather than EndSequence because the saved
                // time values are written right afterwards and must not be overridden by a
                // still-running recovery ramp.
                if (crashCam) { try { if (crashCam.InSequence || crashCam.IsRecoveringTime) crashCam.EndSequenceImmediate(); } finally { crashCam.autoTrigger = savedAutoTrigger; crashCam.maximumDuration = savedMaximumDuration; crashCam.minimumDuration = savedMinimumDuration; crashCam.cancelOnInput = savedCancelOnInput; } }
                if (!savedPhotoActive && RCCP_PhotoMode.IsActive) RCCP.ExitPhotoMode();
            }
            finally
            {
                // Time, camera and any held input override are restored last, in the outer finally,
                // so they are applied even if ending the sequence or leaving photo mode throws.
                Time.timeScale = savedTimeScale;
                Time.fixedDeltaTime = savedFixedDeltaTime;
                if (cam) cam.ChangeCamera(savedCameraMode);
                if (inputOverrideHeld) { inputOverrideHeld = false; if (car) car.Inputs.DisableOverrideInputs(); }
            }
        }

        void OnDisable()
        {
            // Coroutines are stopped first so no section keeps changing state after the restore.
            StopAllCoroutines();
            RestoreAll();
        }

        /// <summary>
        /// The sequence switches the camera to CRASH mode and restores the previous mode afterwards.
        /// </summary>
        IEnumerator SectionCameraMode()
        {
            // Forces a known non-CRASH starting mode, so the restore check compares against a mode
            // that really differs from CRASH.
            cam.ChangeCamera(RCCP_Camera.CameraMode.TPS);
            yield return WaitReal(0.2f);
            RCCP_Camera.CameraMode before = cam.cameraMode;

            Vector3 anchor = SyntheticAnchorAhead();
            bool began = crashCam.BeginSequence(car, anchor, -car.transform.forward);
            yield return WaitReal(0.2f);
            // The mode is read after 0.2 s real, so the switch may be deferred by a few frames
            // without failing the check.
            Check("crashcam-enters-crash-mode", began && cam.cameraMode == RCCP_Camera.CameraMode.CRASH, $"began={began} mode={cam.cameraMode}");

            crashCam.EndSequence();
            yield return WaitReal(0.2f);
            Check("crashcam-restores-camera-mode", cam.cameraMode == before, $"before={before} after={cam.cameraMode}");
            yield return WaitForTimeIdle();
        }

        /// <summary>
        /// Time slows and fixedDeltaTime scales during a sequence, and both are restored afterwards,
        /// also when a sequence is re-entered during recovery.
        /// </summary>
        IEnumerator SectionTimeRestore()
        {
            float originalFixed = Time.fixedDeltaTime;
            // Park at a known, non-stock fixedDeltaTime for the before/after comparison.
            Time.fixedDeltaTime = 0.0125f;
            yield return WaitForTimeIdle();
            float beforeTimeScale = Time.timeScale;
            float beforeFixed = Time.fixedDeltaTime;

            Vector3 anchor = SyntheticAnchorAhead();
            crashCam.BeginSequence(car, anchor, -car.transform.forward);
            yield return WaitReal(0.3f);
            // Passes only when time is below half of the pre-sequence scale, e.g. below 0.5 when
            // the baseline is 1.
            Check("crashcam-slows-time", Time.timeScale < beforeTimeScale * 0.5f, $"timeScale during sequence = {Time.timeScale} (was {beforeTimeScale})");
            // The expected value is the captured fixedDeltaTime times slowMotionScale, e.g. 0.0125
            // × 0.2 = 0.0025. The tolerance only absorbs float rounding.
            Check("crashcam-scales-fixeddeltatime", Mathf.Abs(Time.fixedDeltaTime - beforeFixed * crashCam.slowMotionScale) < 0.000001f, $"fixedDeltaTime during sequence = {Time.fixedDeltaTime} expected {beforeFixed * crashCam.slowMotionScale}");

            crashCam.EndSequence();
            yield return WaitForTimeIdle();
            // Uses exact equality on purpose: the restored value must be the captured one, not an
            // approximation reached by the ramp.
            Check("crashcam-restores-timescale", Time.timeScale == beforeTimeScale, $"after = {Time.timeScale:R} before = {beforeTimeScale:R}");
            Check("crashcam-restores-fixeddeltatime", Time.fixedDeltaTime == beforeFixed, $"after = {Time.fixedDeltaTime:R} before = {beforeFixed:R}");

            // Re-entry during recovery must preserve the original baseline rather than capturing the
            // in-flight (slow) value.
            float originalMaximumDuration = crashCam.maximumDuration;
            // The long maximum keeps the timeout from ending either sequence before the manual
            // EndSequence calls.
            crashCam.maximumDuration = 30f;
            float baselineScale = Time.timeScale;
            crashCam.BeginSequence(car, anchor, -car.transform.forward);
            yield return WaitReal(0.2f);
            crashCam.EndSequence();
            // Re-enter shortly after the exit, before the ramp has had time to restore.
            yield return WaitReal(Mathf.Min(0.1f, crashCam.recoverDuration * 0.25f));
            crashCam.BeginSequence(car, anchor, -car.transform.forward);
            yield return WaitReal(0.2f);
            crashCam.EndSequence();
            yield return WaitForTimeIdle();
            Check("crashcam-retrigger-during-recovery-keeps-baseline", Time.timeScale == baselineScale, $"after re-entry during recovery, timeScale = {Time.timeScale:R} expected {baselineScale:R}");

            // This restores only this section's own changes. The global snapshot covers these
            // values too if the section is aborted.
            crashCam.maximumDuration = originalMaximumDuration;
            Time.fixedDeltaTime = originalFixed;
        }

        /// <summary>
        /// Threshold / cooldown / null / non-player / photo-mode rejection, driven through EvaluateImpact directly
        /// with a synthetic impulse so this works in any scene without needing a real collision to have happened.
        /// </summary>
        IEnumerator SectionTrigger()
        {
            // autoTrigger is switched on here because the run turns it off at the start.
            crashCam.autoTrigger = true; // EvaluateImpact is designed to run while autoTrigger is armed
            crashCam.ResetCooldownForTesting();

            float mass = car.Rigid.mass;
            Vector3 point = SyntheticAnchorAhead();
            Vector3 normal = -car.transform.forward;

            // The impulse is sized as deltaV × mass, so impulse / mass gives back the deltaV. Half
            // of minimumDeltaV stays below the threshold and twice of it is above it, whatever the
            // vehicle's mass.
            float weakImpulse = crashCam.minimumDeltaV * 0.5f * mass;
            bool weakStarted = crashCam.EvaluateImpact(car, weakImpulse, point, normal);
            Check("crashcam-ignores-scrape", !weakStarted && !crashCam.InSequence, $"weak impulse {weakImpulse} (deltaV {weakImpulse / mass:F2}) started={weakStarted}");

            float strongImpulse = crashCam.minimumDeltaV * 2f * mass;
            bool strongStarted = crashCam.EvaluateImpact(car, strongImpulse, point, normal);
            Check("crashcam-triggers-above-threshold", strongStarted && crashCam.InSequence, $"strong impulse {strongImpulse} (deltaV {strongImpulse / mass:F2}) started={strongStarted}");

            // Exit the triggered sequence and wait out the recovery before checking that the cooldown
            // rejects the next trigger.
            crashCam.EndSequence();
            // The wait covers recovery plus 0.3 s. The cooldown must still be running after that
            // wait for the retrigger check to pass.
            yield return WaitReal(crashCam.recoverDuration + 0.3f);
            bool cooldownRetrigger = crashCam.EvaluateImpact(car, strongImpulse, point, normal);
            Check("crashcam-cooldown-blocks-retrigger", !cooldownRetrigger && !crashCam.InSequence, $"retrigger inside cooldown started={cooldownRetrigger}");
            // The cooldown is reset between each rejection case, so every case is decided by its
            // own rule and not by a leftover cooldown.
            crashCam.ResetCooldownForTesting();

            bool nullRejected = crashCam.EvaluateImpact(null, strongImpulse, point, normal);
            Check("crashcam-null-vehicle-rejected", !nullRejected, $"null vehicle impact rejected at the top-of-method guard");
            crashCam.ResetCooldownForTesting();

            // A second vehicle instance, if the scene has one.
            RCCP_CarController other = null;
            // Any controller other than the active player counts as the decoy. The first one found
            // is used.
            var allCars = UnityEngine.Object.FindObjectsByType<RCCP_CarController>(FindObjectsSortMode.None);
            for (int i = 0; i < allCars.Length; i++) { if (allCars[i] != car) { other = allCars[i]; break; } }
            // A missing decoy counts as a pass, so allPass does not fail in a single-vehicle
            // scene. The detail text marks the check as skipped.
            if (other == null)
                Check("crashcam-ignores-non-player-vehicle", true, "SKIPPED - no second RCCP_CarController in this scene to act as the non-player decoy.");
            else
            {
                bool nonPlayerStarted = crashCam.EvaluateImpact(other, strongImpulse, point, normal);
                Check("crashcam-ignores-non-player-vehicle", !nonPlayerStarted && !crashCam.InSequence, $"non-player impact ({other.name}) started={nonPlayerStarted}");
            }
            crashCam.ResetCooldownForTesting();

            // The 0.2 s waits around photo mode let its entry and exit settle before
            // EvaluateImpact runs and before the next section.
            RCCP.EnterPhotoMode();
            yield return WaitReal(0.2f);
            bool photoBlocked = crashCam.EvaluateImpact(car, strongImpulse, point, normal);
            Check("crashcam-photomode-wins", !photoBlocked && !crashCam.InSequence, $"impact during photo mode started={photoBlocked}");
            RCCP.ExitPhotoMode();
            yield return WaitReal(0.2f);
            crashCam.ResetCooldownForTesting();

            crashCam.autoTrigger = false;
        }

        /// <summary>
        /// The public facade RCCP.TriggerCrashCam() starts a sequence.
        /// </summary>
        IEnumerator SectionFacade()
        {
            crashCam.autoTrigger = false;
            crashCam.ResetCooldownForTesting();
            bool facadeStarted = RCCP.TriggerCrashCam();
            yield return WaitReal(0.2f);
            bool inside = crashCam.InSequence;
            // RCCP.TriggerCrashCam picks its own anchor, so this checks only that a sequence
            // starts and not which shot is chosen.
            Check("crashcam-facade-trigger-works", facadeStarted && inside, $"RCCP.TriggerCrashCam()={facadeStarted} InSequence={inside} (real facade anchor = player position + forward * 2, i.e. inside the hull)");
            crashCam.EndSequence();
            yield return WaitForTimeIdle();
        }

        /// <summary>
        /// SelectShot finds a shot in open space, rejects an anchor boxed in on all six axis-aligned sides,
        /// and BeginSequence declines without touching time scale or camera mode when every shot is occluded.
        /// </summary>
        IEnumerator SectionShotSelection()
        {
            crashCam.ResetCooldownForTesting();
            Vector3 anchor = SyntheticAnchorAhead();
            Vector3 normal = -car.transform.forward;

            bool openOk = crashCam.SelectShot(anchor, normal, out Vector3 openShot);
            Check("crashcam-finds-open-shot", openOk, $"open-space shot found={openOk} at {openShot}");

            // Anchor 30 m off to one side of the vehicle, inside a box of six walls offset by
            // shotDistance * 0.2 and stretched to four times that offset.
            Vector3 remoteAnchor = car.transform.position + car.transform.right * 30f + Vector3.up * 1f;
            var box = new GameObject("CrashCamProbeBox");
            box.transform.position = remoteAnchor;
            float wallOffset = crashCam.shotDistance * 0.2f;
            var offsets = new[] { new Vector3(wallOffset, 0f, 0f), new Vector3(-wallOffset, 0f, 0f), new Vector3(0f, wallOffset, 0f), new Vector3(0f, -wallOffset, 0f), new Vector3(0f, 0f, wallOffset), new Vector3(0f, 0f, -wallOffset) };
            var scales = new[] { new Vector3(0.2f, wallOffset * 4f, wallOffset * 4f), new Vector3(0.2f, wallOffset * 4f, wallOffset * 4f), new Vector3(wallOffset * 4f, 0.2f, wallOffset * 4f), new Vector3(wallOffset * 4f, 0.2f, wallOffset * 4f), new Vector3(wallOffset * 4f, wallOffset * 4f, 0.2f), new Vector3(wallOffset * 4f, wallOffset * 4f, 0.2f) };
            for (int i = 0; i < offsets.Length; i++)
            {
                var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.transform.SetParent(box.transform);
                wall.transform.localPosition = offsets[i];
                wall.transform.localScale = scales[i];
                // Only the renderer is removed. The BoxCollider that CreatePrimitive adds stays,
                // so the walls block raycasts without being drawn.
                Destroy(wall.GetComponent<MeshRenderer>());
            }
            // The wait gives the physics scene time to register the new colliders before
            // SelectShot queries them.
            yield return WaitReal(0.3f);

            bool boxedFound = crashCam.SelectShot(remoteAnchor, normal, out _);
            Check("crashcam-rejects-occluded-shots", !boxedFound, $"fully-boxed shot found={boxedFound}");

            // BeginSequence must decline if every shot is occluded.
            float timeScaleBeforeDecline = Time.timeScale;
            var cameraModeBeforeDecline = cam.cameraMode;
            bool declinedStart = crashCam.BeginSequence(car, remoteAnchor, normal);
            // All four conditions must hold: no start, no sequence, and time scale and camera mode
            // exactly as they were.
            Check("crashcam-aborts-when-fully-occluded", !declinedStart && !crashCam.InSequence && Time.timeScale == timeScaleBeforeDecline && cam.cameraMode == cameraModeBeforeDecline, $"started={declinedStart} timeScale={Time.timeScale} mode={cam.cameraMode}");

            // Destroying the parent also removes the child walls.
            Destroy(box);
            yield return WaitReal(0.3f);
        }

        /// <summary>
        /// The camera moves, pushes in towards the anchor and stays unoccluded while moving.
        /// </summary>
        IEnumerator SectionCameraMotion()
        {
            crashCam.ResetCooldownForTesting();
            Vector3 anchor = SyntheticAnchorAhead();
            Vector3 normal = -car.transform.forward;
            bool started = crashCam.BeginSequence(car, anchor, normal);
            if (!started)
            {
                Check("crashcam-shot-moves", false, "BeginSequence declined - no viable shot in this scene.");
                Check("crashcam-shot-stays-unoccluded", false, "BeginSequence declined - no viable shot in this scene.");
                yield break;
            }

            Vector3 startPosition = crashCam.transform.position;
            // Distances are measured to AnchorPoint as the camera reports it, not to the local
            // anchor, in case the camera adjusts the point.
            float startDistance = Vector3.Distance(startPosition, crashCam.AnchorPoint);
            bool everOccluded = false;
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 1.0f)
            {
                // The line is tested every frame for 1 s real. A single blocked frame marks the
                // whole move as occluded. Triggers are ignored, matching the probe's anchor
                // extent, which also skips trigger colliders.
                if (Physics.Linecast(crashCam.transform.position, crashCam.AnchorPoint, crashCam.occlusionMask, QueryTriggerInteraction.Ignore))
                    everOccluded = true;
                yield return null;
            }

            Vector3 endPosition = crashCam.transform.position;
            float endDistance = Vector3.Distance(endPosition, crashCam.AnchorPoint);
            Check("crashcam-shot-moves", Vector3.Distance(startPosition, endPosition) > 0.5f, $"travelled {Vector3.Distance(startPosition, endPosition):F2} m in 1 s real");
            Check("crashcam-shot-pushes-in", endDistance < startDistance, $"distance {startDistance:F2} -> {endDistance:F2}");
            Check("crashcam-shot-stays-unoccluded", !everOccluded, $"occluded at some point during the move = {everOccluded}");

            crashCam.EndSequence();
            yield return WaitReal(crashCam.recoverDuration + 0.3f);
        }

        /// <summary>
        /// Every exit path - maximum-duration timeout, player cancellation (a throttle already held at entry
        /// must not cancel, a fresh press must), and the deformation solver settling, which is reported as
        /// SKIPPED when the vehicle has no built solver.
        /// </summary>
        IEnumerator SectionExit()
        {
            crashCam.ResetCooldownForTesting();
            Vector3 anchor = SyntheticAnchorAhead();
            Vector3 normal = -car.transform.forward;

            float originalMax = crashCam.maximumDuration;
            float originalMin = crashCam.minimumDuration;

            // --- (a) maximum-duration timeout ---
            crashCam.maximumDuration = 1.2f;
            crashCam.minimumDuration = 0.3f;
            // Input cancelling is turned off so only the duration timeout can end this phase.
            crashCam.cancelOnInput = false;
            if (!crashCam.BeginSequence(car, anchor, normal))
                Check("crashcam-exits-on-duration", false, "BeginSequence declined - no viable shot in this scene.");
            else
            {
                float t0 = Time.unscaledTime;
                while (crashCam.InSequence && Time.unscaledTime - t0 < 5f) yield return null;
                float exitSeconds = Time.unscaledTime - t0;
                Check("crashcam-exits-on-duration", !crashCam.InSequence && exitSeconds < 3f, $"auto-exited after {exitSeconds:F2} s real, reason={crashCam.LastExitReason}");
            }
            yield return WaitReal(crashCam.recoverDuration + 0.3f);
            crashCam.ResetCooldownForTesting();

            // --- (b) input cancellation + hysteresis ---
            crashCam.maximumDuration = 10f;
            crashCam.cancelOnInput = true;
            crashCam.minimumDuration = 5f; // long, so a maximum/solver exit can't fire before the press phase
            // Throttle is held from before BeginSequence. The sequence therefore sees the input as
            // already pressed at entry, which is the held-input case.
            var throttlePressed = new RCCP_Inputs();
            throttlePressed.throttleInput = 1f;
            car.Inputs.OverrideInputs(throttlePressed);
            inputOverrideHeld = true;
            yield return WaitReal(0.3f);
            if (!crashCam.BeginSequence(car, anchor, normal))
            {
                Check("crashcam-held-input-does-not-cancel", false, "BeginSequence declined - no viable shot in this scene.");
                Check("crashcam-cancel-on-input", false, "BeginSequence declined - no viable shot in this scene.");
                // The override is released on every path, or the player vehicle would stay under
                // scripted input after the probe.
                car.Inputs.DisableOverrideInputs();
                inputOverrideHeld = false;
            }
            else
            {
                // Throttle is already held when the sequence begins and stays held; that must not cancel.
                yield return WaitReal(1.5f);
                Check("crashcam-held-input-does-not-cancel", crashCam.InSequence, $"still running with throttle held for 1.5 s real, reason={crashCam.LastExitReason}");
                var throttleReleased = new RCCP_Inputs();
                throttleReleased.throttleInput = 0f;
                // The release comes before the new press, because a cancel is expected only on a
                // release-to-press edge.
                car.Inputs.OverrideInputs(throttleReleased);
                yield return WaitReal(0.3f);
                var throttleFresh = new RCCP_Inputs();
                throttleFresh.throttleInput = 1f;
                car.Inputs.OverrideInputs(throttleFresh);
                // A fresh release->press edge while the sequence is running must cancel promptly.
                float t0FreshPress = Time.unscaledTime;
                while (crashCam.InSequence && Time.unscaledTime - t0FreshPress < 3f) yield return null;
                Check("crashcam-cancel-on-input", !crashCam.InSequence, $"cancelled after {Time.unscaledTime - t0FreshPress:F2} s of a fresh press, reason={crashCam.LastExitReason}");
                car.Inputs.DisableOverrideInputs();
                inputOverrideHeld = false;
            }
            yield return WaitReal(crashCam.recoverDuration + 0.3f);
            crashCam.ResetCooldownForTesting();

            // --- (c) solver settled, when a solver is available - otherwise report SKIPPED ---
            crashCam.maximumDuration = 10f;
            crashCam.minimumDuration = 0.3f;
            crashCam.cancelOnInput = false;
            var solver = car.DeformationSolver;
            // A missing solver is a pass with a SKIPPED note, so scenes without deformation do not
            // fail the report.
            if (solver == null || !solver.IslandsBuilt)
                Check("crashcam-exits-on-solver-settled", true, "SKIPPED - no built RCCP_DeformationSolver on this vehicle (demo damage scene required).");
            else if (!crashCam.BeginSequence(car, anchor, normal))
                Check("crashcam-exits-on-solver-settled", false, "BeginSequence declined - no viable shot in this scene.");
            else
            {
                float t0 = Time.unscaledTime;
                while (crashCam.InSequence && Time.unscaledTime - t0 < 12f) yield return null;
                float exitSeconds = Time.unscaledTime - t0;
                Check("crashcam-exits-on-solver-settled", !crashCam.InSequence && exitSeconds < 8f, $"exited after {exitSeconds:F2} s, reason={crashCam.LastExitReason}");
            }

            crashCam.maximumDuration = originalMax;
            crashCam.minimumDuration = originalMin;
            // This sets true rather than the captured value. The run's final RestoreAll puts back
            // the saved setting.
            crashCam.cancelOnInput = true;
            yield return WaitReal(crashCam.recoverDuration + 0.3f);
        }

        /// <summary>
        /// Mixer pitch restore. Reported as SKIPPED when RCCP_Settings has no mixer assigned or the mixer
        /// does not expose RCCP_Pitch.
        /// </summary>
        IEnumerator SectionAudio()
        {
            crashCam.ResetCooldownForTesting();
            RCCP_Settings settings = RCCP_Settings.Instance;
            var mixer = (settings != null && settings.audioMixer != null) ? settings.audioMixer.audioMixer : null;
            if (mixer == null)
            {
                Check("crashcam-clears-mixer-pitch", true, "SKIPPED - no mixer assigned on RCCP_Settings.");
                yield break;
            }

            // The RCCP_Pitch value as authored is the reference. The check then needs the pitch
            // after recovery to match it, within Mathf.Approximately.
            if (!mixer.GetFloat("RCCP_Pitch", out float authored))
            {
                Check("crashcam-clears-mixer-pitch", true, "SKIPPED - RCCP_Pitch not exposed on this mixer (fail-soft path).");
                yield break;
            }

            Vector3 anchor = SyntheticAnchorAhead();
            if (!crashCam.BeginSequence(car, anchor, -car.transform.forward))
            {
                Check("crashcam-clears-mixer-pitch", false, "BeginSequence declined - no viable shot in this scene.");
                yield break;
            }
            yield return WaitReal(0.3f);
            // The value during the sequence is only logged, not checked.
            mixer.GetFloat("RCCP_Pitch", out float during);
            crashCam.EndSequence();
            yield return WaitReal(crashCam.recoverDuration + 0.3f);
            mixer.GetFloat("RCCP_Pitch", out float after);
            Check("crashcam-clears-mixer-pitch", Mathf.Approximately(after, authored), $"authored={authored} during={during} after={after}");
        }

        /// <summary>
        /// Entering photo mode while a sequence is running, and again while its recovery ramp is in flight:
        /// photo mode must hold Time.timeScale at exactly 0, and after leaving photo mode the time scale must
        /// return to the baseline captured before the sequence.
        /// </summary>
        IEnumerator SectionPhotoModeInterplay()
        {
            crashCam.autoTrigger = false;
            crashCam.ResetCooldownForTesting();
            float originalMax = crashCam.maximumDuration;
            float originalMin = crashCam.minimumDuration;
            bool originalCancelOnInput = crashCam.cancelOnInput;
            // The 30 s minimum and maximum keep the sequence running through the photo-mode entry
            // and exit.
            crashCam.maximumDuration = 30f; // long enough to stay "InSequence" while photo mode lands mid-hold
            crashCam.minimumDuration = 30f;
            crashCam.cancelOnInput = false;

            yield return WaitForTimeIdle();
            float baseline = Time.timeScale;
            Vector3 anchor = SyntheticAnchorAhead();
            Vector3 normal = -car.transform.forward;
            bool began = crashCam.BeginSequence(car, anchor, normal);
            yield return WaitReal(0.3f);
            float duringSequence = Time.timeScale;
            RCCP.EnterPhotoMode();
            yield return WaitReal(0.3f);
            float duringPhoto = Time.timeScale;
            RCCP.ExitPhotoMode();
            yield return WaitForTimeIdle();
            yield return WaitReal(0.2f);
            float afterPhoto = Time.timeScale;
            // The freeze must be exactly 0 and the final time scale must equal the baseline
            // exactly. A partial restore or a ramp that ended at the slow-motion value fails the
            // check.
            Check("crashcam-photomode-during-sequence-restores-timescale", began && duringPhoto == 0f && afterPhoto == baseline, $"began={began} baseline={baseline:R} duringSequence={duringSequence:R} duringPhoto={duringPhoto:R} (must be exactly 0 — the freeze has to hold) afterPhoto={afterPhoto:R}");

            // Mid-recovery arm: photo mode is entered shortly after EndSequence(), while the ramp is running.
            crashCam.ResetCooldownForTesting();
            bool began2 = crashCam.BeginSequence(car, anchor, normal);
            yield return WaitReal(0.3f);
            crashCam.EndSequence();
            // The same short delay as the time-restore re-entry. midRamp records whether the
            // recovery was really caught, and the check fails if it was not.
            yield return WaitReal(Mathf.Min(0.1f, crashCam.recoverDuration * 0.25f));
            bool midRamp = crashCam.IsRecoveringTime;
            float rampScale = Time.timeScale;
            RCCP.EnterPhotoMode();
            yield return WaitReal(0.3f);
            float duringPhoto2 = Time.timeScale;
            RCCP.ExitPhotoMode();
            yield return WaitForTimeIdle();
            yield return WaitReal(0.2f);
            float afterPhoto2 = Time.timeScale;
            Check("crashcam-photomode-during-recovery-restores-timescale", began2 && midRamp && duringPhoto2 == 0f && afterPhoto2 == baseline, $"began={began2} caughtMidRamp={midRamp} baseline={baseline:R} rampScaleAtEntry={rampScale:R} duringPhoto={duringPhoto2:R} (must be exactly 0 — the freeze has to hold) afterPhoto={afterPhoto2:R}");

            crashCam.maximumDuration = originalMax;
            crashCam.minimumDuration = originalMin;
            crashCam.cancelOnInput = originalCancelOnInput;
        }

        void WriteReport()
        {
            var report = new ProbeReport { checks = results.ToArray() };
            // A single failed check makes allPass false. An empty results list keeps it true.
            foreach (var result in results) if (!result.pass) report.allPass = false;

            string folder = System.IO.Path.Combine(Application.persistentDataPath, "RCCP_CrashCamProbe");
            System.IO.Directory.CreateDirectory(folder);
            // The timestamp is to the second, so a second run within the same second overwrites
            // the earlier file.
            string filePath = System.IO.Path.Combine(folder, $"report_{DateTime.Now:yyyyMMdd_HHmmss}.json");
            System.IO.File.WriteAllText(filePath, JsonUtility.ToJson(report, true));
            Debug.Log($"RCCP_CrashCamProbe: DONE allPass={report.allPass} -> {filePath}");
        }
    }
}
