/*
 * Runs replay checks against the player car and the replay director, and reports each as one named
 * pass/fail through Check, CheckNotProvoked or AddMetric. The camera gate drives a banked turn,
 * replays it paused, and compares how far the camera's heading and the car's heading move between
 * two seeks. RecordClipDrive fills the director's buffer with a drive that has a spawned drop box
 * beside it, and leaves that box in dropBox for the play gate. The clip gates then check that a
 * captured clip matches the buffer rows, survives Save/Load and rejects malformed files, that the
 * file helpers name, list and delete correctly, and that a saved clip plays back through the
 * public facade and hands the live world back afterwards. Input is driven through controlHandle
 * and driveInputs, and every file a gate writes is added to probeClipFiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace QualeVo
{
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Drives a right-hand turn, replays it, and moves the paused playback between two times
        /// near the end of the recording. The gate passes only if the camera's heading changes by
        /// at least half as much as the car's. Example: if the car's yaw goes from 10 to 70 degrees
        /// (a sweep of 60), the camera must move at least 30 degrees. A car sweep under 20 degrees
        /// is reported as not provoked rather than failed.
        /// </summary>
        IEnumerator RunCameraPausedScrubGate()
        {
            RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            RCCP_Camera cam = sceneManager != null ? sceneManager.activePlayerCamera : null;
            // A missing director or camera, or a replay left running, is reported as a failed
            // check rather than silently skipped.
            if (director == null || RCCP_ReplayDirector.IsActive || cam == null)
            {
                Check("replay-camera-paused-scrub-chase", false,
                    "no director / active RCCP_Camera, or a replay is still active",
                    "In the DEFAULT Chase shot (TPS2), a paused scrub through a turn does not move the " +
                    "camera heading with the car — its rotation smoothing multiplies by Time.deltaTime " +
                    "(0 at timeScale 0) instead of CameraSmoothDelta, so the camera holds the heading it " +
                    "had before the seek and the car swings out of shot. Also fails if the forced frozen " +
                    "update is not requested on Seek.");
                yield break;
            }
            // The previous TPS mode is kept so that both later exits, the failed-start path and
            // the normal end, can put it back.
            RCCP_Camera.TPSMode savedTpsMode = cam.tPSMode;
            cam.tPSMode = RCCP_Camera.TPSMode.TPS2;

            // Put the car back on its home drop before the drive.
            if (carHomeValid)
            {
                car.Rigid.position = carHomePosition;
                car.Rigid.rotation = carHomeRotation;
                car.Rigid.linearVelocity = Vector3.zero;
                car.Rigid.angularVelocity = Vector3.zero;
                Physics.SyncTransforms();
                // One fixed step lets the physics run once with the teleported pose before driving
                // starts.
                yield return waitFixed;
            }

            // Drive 4 s (at most 21 s of real time) at part throttle with full right steer, held through the
            // control handle.
            controlHandle = car.Inputs.AcquireControl(this, true);
            // The drive stops at 4 s of game time or 21 s of real time, whichever comes first, so
            // a low timeScale cannot stall the gate. The inputs are set again on every fixed step.
            float driveStart = Time.time, driveReal = Time.realtimeSinceStartup;
            while (Time.time - driveStart < 4.0f && Time.realtimeSinceStartup - driveReal < 21.0f)
            {
                driveInputs.throttleInput = 0.7f;
                driveInputs.steerInput = 1.0f;
                driveInputs.brakeInput = 0.0f;
                driveInputs.handbrakeInput = 0.0f;
                driveInputs.clutchInput = 0.0f;
                driveInputs.nosInput = 0.0f;
                if (controlHandle != null)
                    controlHandle.Set(driveInputs);
                yield return waitFixed;
            }
            // Control is released and one frame passes before StartReplay, so the replay does not
            // start while the probe still holds the car's inputs.
            ReleaseControl();
            yield return null;

            // Start the replay, then select the default Chase shot.
            RCCP_ReplayStartResult startResult = director.StartReplay();
            // A refused start is reported as not provoked, with the director's own message,
            // because the cause is usually a recording too short for a replay.
            if (startResult != RCCP_ReplayStartResult.Started)
            {
                CheckNotProvoked("replay-camera-paused-scrub-chase",
                    "StartReplay=" + startResult + " '" + director.LastStartMessage +
                    "' — the banked drive did not yield a >=1 s window",
                    "In the DEFAULT Chase shot (TPS2), a paused scrub through a turn does not move the " +
                    "camera heading with the car — its rotation smoothing multiplies by Time.deltaTime " +
                    "(0 at timeScale 0) instead of CameraSmoothDelta, so the camera holds the heading it " +
                    "had before the seek and the car swings out of shot. Also fails if the forced frozen " +
                    "update is not requested on Seek.");
                cam.tPSMode = savedTpsMode;
                yield break;
            }
            director.SelectShot(RCCP_ReplayDirector.ReplayShot.Chase);
            yield return null;
            // Read one frame after SelectShot. It needs both the director's shot and the camera's
            // mode to agree on Chase/TPS, otherwise the final check fails.
            bool inChase = director.ActiveShot == RCCP_ReplayDirector.ReplayShot.Chase
                        && cam.cameraMode == RCCP_Camera.CameraMode.TPS;

            // Pause, then seek two points near the end of the window and read the car's and the camera's heading
            // at each.
            director.SetPaused(true);
            float length = director.TimelineLength;
            // Example: a 10 s window gives seekTo 9.85 and seekFrom 10 − min(2, 3.5) = 8.0. A 3 s
            // window gives seekFrom 3 − 1.05 = 1.95 and seekTo 2.85. Max(0, …) keeps both seek
            // times non-negative when the window is very short.
            float seekToTime = Mathf.Max(0.0f, length - 0.15f);
            float seekFromTime = Mathf.Max(0.0f, length - Mathf.Min(2.0f, length * 0.35f));
            director.Seek(seekFromTime);
            // The wait uses real time, so it still ends while the playback is paused and game time
            // is not advancing.
            yield return WaitUnscaled(0.2f);
            // The car and camera yaws are read as a pair after each seek. The second pair is read
            // after a seek that happens with no playback time passing in between.
            float carYaw1 = car.transform.eulerAngles.y, camYaw1 = cam.transform.eulerAngles.y;
            director.Seek(seekToTime);
            yield return WaitUnscaled(0.2f);
            float carYaw2 = car.transform.eulerAngles.y, camYaw2 = cam.transform.eulerAngles.y;
            // The replay is stopped before the car is teleported home, so the teleport acts on the
            // live car and not on a replayed pose.
            director.StopReplay();
            yield return null;

            // Put the car back on its home drop and the camera back in its own TPS mode.
            if (carHomeValid)
            {
                car.Rigid.position = carHomePosition;
                car.Rigid.rotation = carHomeRotation;
                car.Rigid.linearVelocity = Vector3.zero;
                car.Rigid.angularVelocity = Vector3.zero;
                Physics.SyncTransforms();
            }
            cam.tPSMode = savedTpsMode;

            // DeltaAngle unwraps the headings across the 0/360 seam.
            float carSweep = Mathf.Abs(Mathf.DeltaAngle(carYaw1, carYaw2));
            float camSweep = Mathf.Abs(Mathf.DeltaAngle(camYaw1, camYaw2));
            string sweepLog = "inChase=" + inChase + " window=" + length.ToString("F2") + "s seek "
                            + seekFromTime.ToString("F1") + "->" + seekToTime.ToString("F1") + "s carYaw "
                            + carYaw1.ToString("F1") + " -> " + carYaw2.ToString("F1") + " (delta "
                            + carSweep.ToString("F1") + ") camYaw " + camYaw1.ToString("F1") + " -> "
                            + camYaw2.ToString("F1") + " (delta " + camSweep.ToString("F1") + ")";
            // The tuned sweep threshold is in degrees. The home pose and camera mode are already
            // restored above, so this early exit leaves nothing behind.
            if (carSweep < 20.0f)
            {
                CheckNotProvoked("replay-camera-paused-scrub-chase",
                    "NOT PROVOKED (heading change " + carSweep.ToString("F1") + " deg < 20): " + sweepLog,
                    "In the DEFAULT Chase shot (TPS2), a paused scrub through a turn does not move the " +
                    "camera heading with the car — its rotation smoothing multiplies by Time.deltaTime " +
                    "(0 at timeScale 0) instead of CameraSmoothDelta, so the camera holds the heading it " +
                    "had before the seek and the car swings out of shot. Also fails if the forced frozen " +
                    "update is not requested on Seek.");
                yield break;
            }
            // Fails when the shot was not Chase/TPS, or when the camera moved less than half of
            // the car's heading change.
            Check("replay-camera-paused-scrub-chase",
                inChase && camSweep >= 0.5f * carSweep,
                sweepLog,
                "In the DEFAULT Chase shot (TPS2), a paused scrub through a turn does not move the " +
                "camera heading with the car — its rotation smoothing multiplies by Time.deltaTime " +
                "(0 at timeScale 0) instead of CameraSmoothDelta, so the camera holds the heading it " +
                "had before the seek and the car swings out of shot. Also fails if the forced frozen " +
                "update is not requested on Seek.");
        }

        /// <summary>
        /// Records a 3 s drive with a drop box placed beside the car, and counts collisions on the
        /// player car while the drive runs. The result goes to clipDriveImpacts and a clip.drive
        /// metric. The count is reset first, so an early exit leaves 0.
        /// </summary>
        IEnumerator RecordClipDrive()
        {
            clipDriveImpacts = 0;
            if (director == null || RCCP_ReplayDirector.IsActive)
                yield break;

            // Control is acquired, the impact counter is armed and the collision handler is
            // subscribed before the try, and the finally undoes all three.
            controlHandle = car.Inputs.AcquireControl(this, true);
            liveImpacts = 0;
            countImpacts = true;
            RCCP_Events.OnRCCPCollisionEnter += OnProbeCollisionEnter;
            try
            {
                // The box is spawned, then 1.5 s of game time pass before it is moved next to the
                // car.
                dropBox = SpawnDropBox();
                yield return WaitGameSeconds(1.5f, true, null);
                if (dropBox != null && dropBox.TryGetComponent(out Rigidbody boxBody))
                {
                    // The box point is 4 m to the car's left, 2 m behind it and 0.6 m up, with the
                    // box turned to the car's heading. Both the Rigidbody and the Transform are
                    // set so they agree before the next physics step.
                    Vector3 boxPoint = car.transform.position - car.transform.right * 4.0f
                                     - car.transform.forward * 2.0f + Vector3.up * 0.6f;
                    boxBody.linearVelocity = Vector3.zero;
                    boxBody.angularVelocity = Vector3.zero;
                    boxBody.position = boxPoint;
                    boxBody.rotation = car.transform.rotation;
                    dropBox.transform.SetPositionAndRotation(boxPoint, car.transform.rotation);
                }

                float start = Time.time, realStart = Time.realtimeSinceStartup;
                // For the first 2 s the car runs at full throttle going straight, then at 0.6
                // throttle with half right steer until 3 s. Real time is capped at 20 s.
                while (Time.time - start < 3.0f && Time.realtimeSinceStartup - realStart < 20.0f)
                {
                    float t = Time.time - start;
                    // t is game time since the drive began, so the split happens at 2 s of
                    // simulated time whatever the frame rate.
                    driveInputs.throttleInput = t < 2.0f ? 1.0f : 0.6f;
                    driveInputs.brakeInput = 0.0f;
                    driveInputs.steerInput = t < 2.0f ? 0.0f : 0.5f;
                    driveInputs.handbrakeInput = 0.0f;
                    driveInputs.clutchInput = 0.0f;
                    driveInputs.nosInput = 0.0f;
                    if (controlHandle != null)
                        controlHandle.Set(driveInputs);
                    yield return waitFixed;
                }

                // Impacts are counted for 0.5 s more, still under the probe's control, before the
                // finally turns counting off.
                yield return WaitGameSeconds(0.5f, true, null);
            }
            finally
            {
                countImpacts = false;
                RCCP_Events.OnRCCPCollisionEnter -= OnProbeCollisionEnter;
                ReleaseControl();
            }
            // The count is copied only after the finally has unsubscribed the handler, so no later
            // collision changes it.
            clipDriveImpacts = liveImpacts;
            AddMetric("clip.drive", "impactsOnPlayerDuringDrive=" + clipDriveImpacts
                     + " recordedSeconds=" + director.RecordedSeconds.ToString("F1"));
        }

        /// <summary>
        /// Checks a captured clip in four ways, and folds every result into one check. The clip's
        /// rows and events for the player car are compared with the director's buffer. The clip
        /// goes through Save/Load and is compared field by field. A synthetic clip goes through the
        /// same round trip. Finally, versions of the saved file with a newer version, a cut end and
        /// a huge string-length prefix must each be refused.
        /// </summary>
        void RunClipRoundTripGate()
        {
            if (director == null || RCCP_ReplayDirector.IsActive)
            {
                Check("replay-clip-roundtrip", false, "no director, or a replay is still active",
                      "RCCP_ReplayClipIO drops, reorders or re-encodes a field (a struct field missing from Write or Read, " +
                      "the flags truncated, strings not UTF-8), FromBuffer copies the wrong rows (window start, slot, a " +
                      "previous occupant's frames, stale wheel rows) or does not make event frames relative to the clip " +
                      "start or drops the damaging flag, Load accepts a file from a newer format version instead of " +
                      "refusing it with 'newer format', or Load trusts a string's length prefix (a corrupt prefix would " +
                      "size a ~2 GB buffer before failing).");
                return;
            }

            string captureError;
            // vehicleIndex is the car's column in the clip, found by name. slot is the car's row
            // in the live buffer. The buffer comparison runs only when both exist.
            RCCP_ReplayClip clip = director.CaptureClip("RCCP_ReplayProbe roundtrip", out captureError);
            RCCP_ReplayBuffer buffer = director.Buffer;
            int slot = director.Capture.SlotOf(car);
            int vehicleIndex = clip != null ? Array.IndexOf(clip.vehicleNames, car.name) : -1;
            int compared = 0, vehicleMismatches = 0, absentMarkedPresent = 0;
            int bufferEvents = 0, eventMismatches = 0, damagingFlagged = 0;
            string firstMismatch = "";

            if (clip != null && vehicleIndex >= 0 && slot >= 0)
            {
                // The clip's last frame lines up with the buffer's newest frame. Example:
                // NewestFrame 1000 and frameCount 300 give windowStart 701, so clip frame i is
                // buffer frame 701 + i and i = 299 is frame 1000.
                long windowStart = buffer.NewestFrame - clip.frameCount + 1L;
                long slotStart = director.Capture.SlotFirstFrame(slot);
                int width = clip.VehicleCount;
                for (int i = 0; i < clip.frameCount; i++)
                {
                    RCCP_ReplayVehicleFrame expected = buffer.Vehicle(windowStart + i, slot);
                    // vehicleFrames is laid out frame by frame, with VehicleCount entries per
                    // frame. Example: with 3 vehicles, frame 2 of vehicle 1 is at index 2·3 + 1 =
                    // 7.
                    RCCP_ReplayVehicleFrame actual = clip.vehicleFrames[i * width + vehicleIndex];
                    // A buffer frame counts as present only on or after the slot's first frame and
                    // with the Present flag set, so frames from the slot's earlier occupant are
                    // excluded. For those absent frames, the clip must not mark the car Present.
                    bool expectedPresent = windowStart + i >= slotStart
                                        && (expected.flags & RCCP_ReplayVehicleFlags.Present) != 0;
                    if (!expectedPresent)
                    {
                        if ((actual.flags & RCCP_ReplayVehicleFlags.Present) != 0)
                            absentMarkedPresent++;
                        continue;
                    }
                    compared++;
                    string diff = VehicleFrameDiff(expected, actual);
                    if (diff.Length > 0)
                    {
                        vehicleMismatches++;
                        if (firstMismatch.Length == 0)
                            firstMismatch = "frame " + i + " " + diff;
                    }
                }

                int searchFrom = 0;
                // Only the car's buffer events inside the clip window, and not before the slot's
                // first frame, are expected in the clip.
                for (int e = 0; e < buffer.EventCount; e++)
                {
                    RCCP_ReplayEvent source = buffer.EventAt(e);
                    // Events before windowStart or slotStart are skipped, so they are not counted
                    // in bufferEvents either.
                    if (source.slot != slot || source.frame < windowStart || source.frame < slotStart)
                        continue;
                    bufferEvents++;
                    // The clip's events are walked forward once, in the order the buffer hands them out.
                    while (searchFrom < clip.events.Length && clip.events[searchFrom].slot != vehicleIndex)
                        searchFrom++;
                    // If no clip event for this vehicle is left to pair with, the buffer event
                    // counts as a mismatch.
                    if (searchFrom >= clip.events.Length)
                    {
                        eventMismatches++;
                        continue;
                    }
                    RCCP_ReplayEvent expected = source;
                    // Example: a buffer event at frame 750 with windowStart 701 is expected at
                    // clip frame 49, under the car's clip index rather than its buffer slot, with
                    // snapshotId −1.
                    expected.frame = source.frame - windowStart;
                    expected.slot = vehicleIndex;
                    expected.snapshotId = -1;
                    // A buffer event that carries a snapshot is expected in the clip with the
                    // DamagingImpact filter bit added. damagingFlagged counts these for the log.
                    if (source.snapshotId >= 0)
                    {
                        expected.filterFlags |= (int)RCCP_ReplayEventFilter.DamagingImpact;
                        damagingFlagged++;
                    }
                    // searchFrom is advanced past the paired event, so each clip event is used at
                    // most once.
                    string diff = EventDiff(expected, clip.events[searchFrom++]);
                    if (diff.Length > 0)
                    {
                        eventMismatches++;
                        if (firstMismatch.Length == 0)
                            firstMismatch = "event " + e + " " + diff;
                    }
                }

                // The forward walk alone would miss extra clip events after the last pairing, so
                // the total clip event count for the vehicle must also equal bufferEvents.
                int sizeProbe = 0;
                for (int e = 0; e < clip.events.Length; e++)
                    if (clip.events[e].slot == vehicleIndex) sizeProbe++;
                if (sizeProbe != bufferEvents) eventMismatches++;
            }

            string savedPath = null, saveMessage = "", loadMessage = "";
            // Save runs only for a captured clip. Load runs only if Save succeeded. An empty
            // ClipDiff string means the loaded clip matched field by field.
            bool saved = clip != null && RCCP_ReplayClipIO.Save(clip, out savedPath, out saveMessage);
            if (saved) probeClipFiles.Add(savedPath);
            RCCP_ReplayClip loaded = null;
            bool loadedOk = saved && RCCP_ReplayClipIO.Load(savedPath, out loaded, out loadMessage);
            string diffFromLoad = loadedOk ? ClipDiff(clip, loaded) : "not loaded";

            // A synthetic clip goes through Save -> Load as well, so the byte writer and reader are exercised
            // beyond what the live capture holds.
            RCCP_ReplayClip synthetic = SyntheticClip();
            // syntheticError receives the Save message and is then overwritten by the Load
            // message. The log shows it only when the load did not happen.
            bool syntheticSaved = RCCP_ReplayClipIO.Save(synthetic, out string syntheticPath, out string syntheticError);
            if (syntheticSaved) probeClipFiles.Add(syntheticPath);
            RCCP_ReplayClip syntheticLoaded = null;
            bool syntheticOk = syntheticSaved && RCCP_ReplayClipIO.Load(syntheticPath, out syntheticLoaded, out syntheticError);
            string syntheticDiff = syntheticOk ? ClipDiff(synthetic, syntheticLoaded) : "not loaded (" + syntheticError + ")";

            // The failure modes are written with System.IO directly into files of their own rather than through
            // Save, so the file Save wrote stays untouched.
            bool bytesOk = false, versionRefused = false;
            string versionError = "";
            bool truncatedRejected = false;
            string truncatedError = "";
            bool hugeStringRejected = false;
            string hugeStringError = "";
            long hugePrefixAllocated = 0L;
            bool threwUnexpectedly = false;
            string threwDetail = "";
            // All four file mutations start from the bytes of the live clip's saved file, so they
            // run only when that save succeeded.
            if (saved)
            {
                try
                {
                    byte[] written = File.ReadAllBytes(savedPath);
                    // The file must be longer than 10 bytes and hold 1, 0 at offsets 8 and 9, the
                    // version bytes named in the report.
                    bytesOk = written.Length > 10 && written[8] == 1 && written[9] == 0;

                    byte[] newerFormat = (byte[])written.Clone();
                    // With the version bytes set to 99, 0, Load must return false, give no clip,
                    // and name "newer format" in its error.
                    newerFormat[8] = 99;
                    newerFormat[9] = 0;
                    string newerPath = ProbeClipPath("RCCP_ReplayProbe newer-format");
                    File.WriteAllBytes(newerPath, newerFormat);
                    probeClipFiles.Add(newerPath);
                    versionRefused = !RCCP_ReplayClipIO.Load(newerPath, out RCCP_ReplayClip newerClip, out versionError)
                                  && newerClip == null && versionError.Contains("newer format");

                    // The truncated file keeps the first half of the bytes (integer division, so
                    // 1001 bytes become 500). Load must refuse it and give no clip.
                    byte[] cut = new byte[written.Length / 2];
                    Array.Copy(written, cut, cut.Length);
                    string cutPath = ProbeClipPath("RCCP_ReplayProbe truncated");
                    File.WriteAllBytes(cutPath, cut);
                    probeClipFiles.Add(cutPath);
                    truncatedRejected = !RCCP_ReplayClipIO.Load(cutPath, out RCCP_ReplayClip cutClip, out truncatedError)
                                     && cutClip == null;

                    // The one-byte name length prefix right after the 10-byte header is replaced by the five bytes
                    // FF FF FF FF 07 - an untrusted length the reader must refuse without allocating a buffer for it.
                    byte[] corrupt = new byte[written.Length + 4];
                    // Bytes 0–9 are copied unchanged, the five prefix bytes go to 10–14, and the
                    // original bytes from 11 onward follow at 15. The file grows by 4 because one
                    // byte was replaced by five.
                    Array.Copy(written, 0, corrupt, 0, 10);
                    corrupt[10] = 0xFF; corrupt[11] = 0xFF; corrupt[12] = 0xFF; corrupt[13] = 0xFF; corrupt[14] = 0x07;
                    Array.Copy(written, 11, corrupt, 15, written.Length - 11);
                    string corruptPath = ProbeClipPath("RCCP_ReplayProbe huge-string-prefix");
                    File.WriteAllBytes(corruptPath, corrupt);
                    probeClipFiles.Add(corruptPath);
                    // The managed heap is measured around the Load. GetTotalMemory(false) does not
                    // force a collection, so a large allocation made during Load shows in the
                    // delta. The load passes only if it is refused with a "string length" error
                    // and the delta stays under 1 MB (1048576 B).
                    long heapBefore = GC.GetTotalMemory(false);
                    bool corruptLoaded = RCCP_ReplayClipIO.Load(corruptPath, out RCCP_ReplayClip corruptClip, out hugeStringError);
                    hugePrefixAllocated = GC.GetTotalMemory(false) - heapBefore;
                    hugeStringRejected = !corruptLoaded && corruptClip == null && hugeStringError.Contains("string length")
                                      && hugePrefixAllocated < 1048576L;
                }
                catch (Exception e)
                {
                    threwUnexpectedly = true;
                    threwDetail = e.GetType().Name + ": " + e.Message;
                }
            }

            // Every part must pass. compared > 0 makes sure at least one present frame was
            // actually checked. The detail string repeats each sub-result and error text.
            Check("replay-clip-roundtrip",
                  clip != null && vehicleIndex >= 0 && slot >= 0 && compared > 0
                  && vehicleMismatches == 0 && absentMarkedPresent == 0 && eventMismatches == 0
                  && saved && loadedOk && diffFromLoad.Length == 0
                  && syntheticSaved && syntheticOk && syntheticDiff.Length == 0
                  && bytesOk && versionRefused && truncatedRejected && hugeStringRejected && !threwUnexpectedly,
                  "clip=" + (clip != null ? clip.frameCount + " frames x " + clip.VehicleCount + " vehicles x " +
                      clip.PropCount + " props, " + clip.events.Length + " events, step " + clip.fixedDeltaTime : "null (" + captureError + ")")
                  + " vehicle[" + vehicleIndex + "]='" + car.name + "' slot=" + slot
                  + " | fromBuffer: framesCompared=" + compared + " mismatches=" + vehicleMismatches
                  + " absentMarkedPresent=" + absentMarkedPresent + " bufferEvents=" + bufferEvents
                  + " (damaging, flagged " + (int)RCCP_ReplayEventFilter.DamagingImpact + ": " + damagingFlagged + ")"
                  + " eventMismatches=" + eventMismatches
                  + (firstMismatch.Length > 0 ? " first=" + firstMismatch : "")
                  + " | save/load: saved=" + saved + (saved ? "" : " (" + saveMessage + ")")
                  + " loaded=" + loadedOk + (loadedOk ? "" : " (" + loadMessage + ")")
                  + " diff='" + diffFromLoad + "' namesEqual=" + (loadedOk
                      && loaded.name == clip.name
                      && string.Join("|", loaded.vehicleNames) == string.Join("|", clip.vehicleNames))
                  + " | synthetic every-field clip: diff='" + syntheticDiff + "'"
                  + " | version bytes at offset 8 = 1,0: " + bytesOk
                  + "; version 99 rejected=" + versionRefused + " error='" + versionError + "'"
                  + " | truncated rejected=" + truncatedRejected + " error='" + truncatedError + "'"
                  + " | name length prefix FF FF FF FF 07 rejected=" + hugeStringRejected
                  + " error='" + hugeStringError + "' managedHeapDelta=" + hugePrefixAllocated + " B (limit 1 MB)"
                  + " threw=" + threwUnexpectedly + (threwUnexpectedly ? " " + threwDetail : ""),
                  "RCCP_ReplayClipIO drops, reorders or re-encodes a field (a struct field missing from Write or Read, " +
                  "the flags truncated, strings not UTF-8), FromBuffer copies the wrong rows (window start, slot, a " +
                  "previous occupant's frames, stale wheel rows) or does not make event frames relative to the clip " +
                  "start or drops the damaging flag, Load accepts a file from a newer format version instead of " +
                  "refusing it with 'newer format', or Load trusts a string's length prefix (a corrupt prefix would " +
                  "size a ~2 GB buffer before failing).");
        }

        /// <summary>
        /// Checks the clip file helpers on a synthetic clip. It covers name sanitising, reserved
        /// device names, unique names on a repeated save, the first file staying unchanged,
        /// newest-first listing, Delete refusing non-clip files and double deletes, and Save(null)
        /// or a missing Load failing without throwing. Any exception turns the gate into a failure
        /// that carries the exception type.
        /// </summary>
        void RunClipIOGate()
        {
            bool ok;
            string detail;
            try
            {
                RCCP_ReplayClip fixture = SyntheticClip();
                // ':', '?' and '*' are in the name, so the saved file name must come from
                // SanitizeFileName rather than from the raw name.
                fixture.name = "RCCP_ReplayProbe io:test?*";
                bool firstSaved = RCCP_ReplayClipIO.Save(fixture, out string firstPath, out string firstMessage);
                if (firstSaved) probeClipFiles.Add(firstPath);
                byte[] firstBytes = firstSaved ? File.ReadAllBytes(firstPath) : null;

                // Saving again under the same name must not overwrite the first clip - it gets ' (2)'.
                fixture.createdUtcTicks += 1L;
                // A second save of the same name must land beside the first file, under its own
                // path.
                bool secondSaved = RCCP_ReplayClipIO.Save(fixture, out string secondPath, out string secondMessage);
                if (secondSaved) probeClipFiles.Add(secondPath);

                string dirty = "RCCP_ReplayProbe io:test?*";
                string safe = RCCP_ReplayClipIO.SanitizeFileName(dirty);
                // Checked against the invalid characters Path.GetInvalidFileNameChars returns on
                // the running platform.
                bool safeClean = safe.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
                string reserved = RCCP_ReplayClipIO.SanitizeFileName("con") + "|" + RCCP_ReplayClipIO.SanitizeFileName("LPT1")
                                + "|" + RCCP_ReplayClipIO.SanitizeFileName("Com9.final") + "|" + RCCP_ReplayClipIO.SanitizeFileName("nul ")
                                + "|" + RCCP_ReplayClipIO.SanitizeFileName("CONSOLE") + "|" + RCCP_ReplayClipIO.SanitizeFileName("COM10")
                                + "|" + RCCP_ReplayClipIO.SanitizeFileName("my con");
                // The expected table reads as follows. Bare con, LPT1, Com9 with an extension, and
                // nul with a trailing space get a '_' prefix, keep their case, and lose the
                // trailing space. CONSOLE, COM10 and "my con" pass through unchanged.
                bool reservedOk = reserved == "_con|_LPT1|_Com9.final|_nul|CONSOLE|COM10|my con";

                // The first file's stem must equal the sanitized name exactly, and the second must
                // be that stem plus " (2)".
                bool uniqueNames = firstSaved && secondSaved && firstPath != secondPath
                                && Path.GetFileNameWithoutExtension(firstPath) == safe
                                && Path.GetFileNameWithoutExtension(secondPath) == safe + " (2)";
                // The first file is read again after the second save and compared byte for byte
                // with what was read right after it was written.
                bool untouched = firstSaved && secondSaved && BytesEqual(firstBytes, File.ReadAllBytes(firstPath));

                // Back-date the first clip, so newest-first must list the second ahead of it.
                bool listedNewestFirst = false;
                if (firstSaved && secondSaved)
                {
                    // Back-dating the first file by 30 s gives List a clear ordering between two
                    // files that were written moments apart.
                    File.SetLastWriteTimeUtc(firstPath, DateTime.UtcNow.AddSeconds(-30));
                    string[] listed = RCCP_ReplayClipIO.List();
                    int firstIndex = IndexOfPath(listed, firstPath), secondIndex = IndexOfPath(listed, secondPath);
                    listedNewestFirst = firstIndex >= 0 && secondIndex >= 0 && secondIndex < firstIndex;
                }

                // Delete must report success only when the file is actually gone. A second Delete
                // of the same path must return false.
                bool deleted = secondSaved && RCCP_ReplayClipIO.Delete(secondPath) && !File.Exists(secondPath);
                bool deleteAgain = !RCCP_ReplayClipIO.Delete(secondPath);
                string foreign = Path.Combine(RCCP_ReplayClipIO.Folder, "RCCP_ReplayProbe foreign.txt");
                File.WriteAllText(foreign, "not a clip");
                // A .txt file in the clip folder must be refused by Delete and left in place. The
                // gate then removes it with File.Delete itself.
                bool foreignKept = !RCCP_ReplayClipIO.Delete(foreign) && File.Exists(foreign);
                File.Delete(foreign);

                // Save(null) must return false with a non-empty error and a null path. Loading a
                // non-existent path must return false with a null clip and an error.
                bool nullSave = RCCP_ReplayClipIO.Save(null, out string nullPath, out string nullError);
                bool missingLoad = RCCP_ReplayClipIO.Load(Path.Combine(RCCP_ReplayClipIO.Folder,
                    "RCCP_ReplayProbe does-not-exist.rccpreplay"), out RCCP_ReplayClip notHere, out string missingError);

                ok = firstSaved && secondSaved && safeClean && reservedOk && uniqueNames && untouched
                     && listedNewestFirst && deleted && deleteAgain && foreignKept
                     && !nullSave && nullError.Length > 0 && nullPath == null
                     && !missingLoad && notHere == null && missingError.Length > 0;
                detail = "saved=" + firstSaved + "/" + secondSaved + " files='" + Path.GetFileName(firstPath) + "','" + Path.GetFileName(secondPath)
                    + "' sanitized='" + safe + "' clean=" + safeClean + " reserved '" + reserved + "' ok=" + reservedOk
                    + " uniqueNames=" + uniqueNames + " firstUntouched=" + untouched + " listNewestFirst=" + listedNewestFirst
                    + " deleted=" + deleted + " deleteAgainRefused=" + deleteAgain + " nonClipFileKept=" + foreignKept
                    + " saveNull=" + nullSave + " ('" + nullError + "') loadMissing=" + missingLoad + " ('" + missingError + "')";
            }
            catch (Exception e)
            {
                ok = false;
                detail = "threw " + e.GetType().Name + ": " + e.Message;
            }
            Check("replay-clip-io", ok, detail,
                "Save overwrites an existing clip instead of adding ' (2)', keeps characters the file system refuses, or throws on a bad clip;" +
                " List is not newest-first or misses a clip; Delete removes a file that is not a .rccpreplay clip, or reports" +
                " success without deleting; Load throws on a missing file.");
        }

        /// <summary>
        /// Saves a clip through the RCCP facade, finds it with ListReplayClips, loads it, and plays
        /// it with PlayReplayClip. It checks that the director switched to the clip's own buffer
        /// and capture, mapped the clip's column onto the live car, and pinned the car to the clip
        /// for a second. After StopReplay it checks that the car, the drop box, time scale and
        /// inputs are back as before, that the director's own buffer and capture are back, and that
        /// recording has resumed.
        /// </summary>
        IEnumerator RunClipPlayGate()
        {
            clipUnderTest = null;
            if (director == null || RCCP_ReplayDirector.IsActive)
            {
                Check("replay-clip-play", false, "no director, or a replay is still active",
                      "PlayClip does not run the normal replay start against a buffer built from the clip (wrong window, " +
                      "vehicle not matched by name, frames not pinned), StopReplay does not restore the live world or " +
                      "leaves the director on the clip's buffer / capture (recording would then write into the clip), " +
                      "or the facade SaveReplayClip / ListReplayClips / PlayReplayClip is not wired.");
                yield break;
            }

            // Through the facade - the gate also proves the public wiring resolves onto the director.
            bool facadeSaved = RCCP.SaveReplayClip("RCCP_ReplayProbe play");
            string[] listed = RCCP.ListReplayClips();
            string path = null;
            for (int i = 0; i < listed.Length; i++)
            {
                // The match is on a stem prefix, because a repeated save adds " (2)". The first
                // match in the listed order is used.
                if (Path.GetFileNameWithoutExtension(listed[i]).StartsWith("RCCP_ReplayProbe play", StringComparison.Ordinal))
                {
                    path = listed[i];
                    break;
                }
            }
            // The path is added to probeClipFiles only if it is not already listed there.
            if (path != null && IndexOfPath(probeClipFiles.ToArray(), path) < 0)
                probeClipFiles.Add(path);

            RCCP_ReplayClip clip = null;
            string loadMessage = "";
            bool loaded = path != null && RCCP_ReplayClipIO.Load(path, out clip, out loadMessage);
            // The clip column is found by the car's name, as in the round-trip gate. A car missing
            // from the clip fails the gate before play.
            int vehicleIndex = clip != null ? Array.IndexOf(clip.vehicleNames, car.name) : -1;
            if (!facadeSaved || !loaded || vehicleIndex < 0)
            {
                Check("replay-clip-play", false,
                      "saved=" + facadeSaved + " listed=" + listed.Length + " path='" + path + "' loaded=" + loaded
                      + " ('" + loadMessage + "') vehicleIndex=" + vehicleIndex,
                      "PlayClip does not run the normal replay start against a buffer built from the clip (wrong window, " +
                      "vehicle not matched by name, frames not pinned), StopReplay does not restore the live world or " +
                      "leaves the director on the clip's buffer / capture (recording would then write into the clip), " +
                      "or the facade SaveReplayClip / ListReplayClips / PlayReplayClip is not wired.");
                yield break;
            }
            // clipUnderTest is set only once the clip has loaded and holds the car. Every earlier
            // exit leaves it null.
            clipUnderTest = clip;

            // The director's own buffer and capture are kept by reference. During play they must
            // differ from the director's current ones, and after stop they must be the same
            // objects again.
            RCCP_ReplayBuffer ownBuffer = director.Buffer;
            RCCP_ReplayCapture ownCapture = director.Capture;

            // What the restore must bring back is taken before the play starts.
            Rigidbody body = car.Rigid;
            // The car's pose, velocities, gear, zones, kinematic flag, damage filter, the time
            // scale, the input override and the drop box position are all taken before play. The
            // restore check compares against these values.
            Vector3 prePosition = body.position;
            Quaternion preRotation = body.rotation;
            Vector3 preVelocity = body.linearVelocity, preAngularVelocity = body.angularVelocity;
            int preGear = car.Gearbox != null ? car.Gearbox.currentGear : 0;
            float[] preZones = CopyZones(car);
            bool preKinematic = body.isKinematic;
            int preDamageFilter = car.Damage != null ? car.Damage.damageFilter.value : 0;
            float preTimeScale = Time.timeScale;
            bool preOverride = car.Inputs.overridePlayerInputs;
            Rigidbody boxBody = dropBox != null ? dropBox.GetComponent<Rigidbody>() : null;
            Vector3 preBoxPosition = boxBody != null ? boxBody.position : Vector3.zero;

            RCCP_ReplayStartResult result = RCCP.PlayReplayClip(clip);
            bool started = result == RCCP_ReplayStartResult.Started;
            RCCP_ReplayPlayback playback = director.Playback;
            bool playingClip = director.IsPlayingClip;
            // Both the buffer and the capture must have been replaced. If only one was replaced,
            // swapped is false.
            bool swapped = !ReferenceEquals(director.Buffer, ownBuffer) && !ReferenceEquals(director.Capture, ownCapture);
            bool slotIsCar = started && playback != null && ReferenceEquals(playback.SlotVehicle(vehicleIndex), car);
            float frameScale = started && playback != null ? playback.FrameScale : 0.0f;

            // If the clip holds the drop box, the live box must be among the capture's resolved props.
            bool clipHasBox = Array.IndexOf(clip.propPaths, "RCCP_ReplayProbe_DropBox") >= 0;
            bool boxResolved = false;
            if (started && boxBody != null)
            {
                for (int i = 0; i < director.Capture.Props.Length; i++)
                    if (ReferenceEquals(director.Capture.Props[i], boxBody)) boxResolved = true;
            }

            // Let the playback run one second, sampling the pinned state against the clip.
            long frameAtStart = started ? playback.Frame : 0L;
            BeginClipSampling(clip, vehicleIndex);
            if (started)
                yield return WaitGameSeconds(1.0f, false, "replay-clip-play");
            clipSampling = false;
            // One second of game time is expected to advance the playback by 44 to 56 frames, a
            // band of ±6 around 50.
            long advanced = started ? playback.Frame - frameAtStart : 0L;
            int pinnedSteps = clipSamplePositions.Count;

            // The pre-play pose is stored in the reference fields before StopReplay runs.
            restoreReferencePosition = prePosition;
            restoreReferenceRotation = preRotation;
            RCCP.StopReplay();
            // newestAtStop is read right after the stop. Recording that resumes must write past
            // it, with a cut at the frame right after it.
            long newestAtStop = ownBuffer.NewestFrame;
            // ownBack requires the original buffer and capture objects, no clip playing and no
            // active replay.
            bool ownBack = ReferenceEquals(director.Buffer, ownBuffer) && ReferenceEquals(director.Capture, ownCapture)
                        && !director.IsPlayingClip && !RCCP_ReplayDirector.IsActive;
            float boxError = boxBody != null ? (boxBody.position - preBoxPosition).magnitude : 0.0f;

            // Request the restore snapshot and wait up to 5 s of real time for it to be taken.
            restoreSampled = false;
            // The loop ends when restoreSampled turns true or after 5 s of real time. On a
            // timeout, restored is false because restoreSampled is part of it.
            restoreSampleRequested = true;
            float realStart = Time.realtimeSinceStartup;
            while (!restoreSampled && Time.realtimeSinceStartup - realStart < 5.0f)
                yield return null;
            float[] postZones = CopyZones(car);

            float positionError = (restoredPosition - prePosition).magnitude;
            // This is the largest difference between matching quaternion components, not an angle.
            // Example: components (0, 0.7071, 0, 0.7071) against (0, 0.7072, 0, 0.7071) give
            // 0.0001.
            float rotationError = Mathf.Max(Mathf.Max(Mathf.Abs(restoredRotation.x - preRotation.x),
                Mathf.Abs(restoredRotation.y - preRotation.y)),
                Mathf.Max(Mathf.Abs(restoredRotation.z - preRotation.z), Mathf.Abs(restoredRotation.w - preRotation.w)));
            float velocityError = (restoredVelocity - preVelocity).magnitude;
            float angularError = (restoredAngularVelocity - preAngularVelocity).magnitude;
            // Tolerances are 1e-5 m for position, 1e-6 per rotation component, 1e-4 for both
            // velocities and 1e-4 m for the drop box. Gear, zones, kinematic flag, damage filter,
            // time scale and input override must match exactly.
            bool restored = restoreSampled
                && positionError <= 1.0e-5f && rotationError <= 1.0e-6f
                && velocityError <= 1.0e-4f && angularError <= 1.0e-4f
                && restoredGear == preGear && ZonesEqual(preZones, postZones)
                && body.isKinematic == preKinematic
                && (car.Damage == null || car.Damage.damageFilter.value == preDamageFilter)
                && Time.timeScale == preTimeScale && car.Inputs.overridePlayerInputs == preOverride
                && boxError <= 1.0e-4f;

            // After 0.3 s recording must have resumed past the cut Stop made at the newest frame.
            yield return WaitGameSeconds(0.3f, false, null);
            // IsCut at the frame after newestAtStop shows that the first frame written after the
            // stop starts a new segment.
            bool recordingResumed = ownBuffer.NewestFrame > newestAtStop && ownBuffer.IsCut(newestAtStop + 1L);

            // The pinned playback must show at least 40 sampled steps with position error at most
            // 0.0001 m, rotation error at most 0.00001 and no gear mismatch. Every start, swap,
            // restore and recording condition above must also hold.
            Check("replay-clip-play",
                  started && playingClip && swapped && slotIsCar && frameScale == 1.0f && (!clipHasBox || boxResolved)
                  && pinnedSteps >= 40 && advanced >= 44 && advanced <= 56
                  && clipSampleMaxPosition <= 0.0001f && clipSampleMaxRotation <= 0.00001f && clipSampleGearMismatches == 0
                  && restored && ownBack && recordingResumed,
                  "file='" + Path.GetFileName(path) + "' clip=" + clip.frameCount + " frames, " + clip.VehicleCount
                  + " vehicles, " + clip.PropCount + " props, " + clip.events.Length + " events"
                  + " | result=" + result + " message='" + director.LastStartMessage + "' playingClip=" + playingClip
                  + " bufferAndCaptureSwapped=" + swapped + " slot[" + vehicleIndex + "]IsPlayer=" + slotIsCar
                  + " frameScale=" + frameScale + " clipHasDropBox=" + clipHasBox
                  + " dropBoxResolvedByPath=" + boxResolved
                  + " | 1 s: framesAdvanced=" + advanced + " (44..56) pinnedSteps=" + pinnedSteps
                  + " maxPinError=" + clipSampleMaxPosition.ToString("G3") + "m rot=" + clipSampleMaxRotation.ToString("G3")
                  + " gearMismatches=" + clipSampleGearMismatches
                  + " | restore: positionError=" + positionError.ToString("G4") + "m rotationError=" + rotationError.ToString("G4")
                  + " velocityError=" + velocityError.ToString("G4") + " angularError=" + angularError.ToString("G4")
                  + " gear " + preGear + "->" + restoredGear + " zones " + Zones(preZones) + "->" + Zones(postZones)
                  + " timeScale " + preTimeScale + "->" + Time.timeScale + " dropBoxError=" + boxError.ToString("G4")
                  + "m restoredWithinR16=" + restored + " | ownBufferAndCaptureBack=" + ownBack
                  + " recordingResumedAfterCut=" + recordingResumed,
                  "PlayClip does not run the normal replay start against a buffer built from the clip (wrong window, " +
                  "vehicle not matched by name, frames not pinned), StopReplay does not restore the live world or " +
                  "leaves the director on the clip's buffer / capture (recording would then write into the clip), " +
                  "or the facade SaveReplayClip / ListReplayClips / PlayReplayClip is not wired.");
        }
    }
}
