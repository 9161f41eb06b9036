using System;
using System.Collections;
using System.Text;
using Unity.Profiling;
using UnityEngine;

namespace QualeVo
{
	public partial class RCCP_ReplayProbe : MonoBehaviour
	{
		// Pins the replay director's crash slow motion. Under the Auto Director, a timeline impact cuts to the
		// Impact camera, focuses the crashed car and slows the replay to crashSlowMoScale. When the moment has
		// passed, the previous focus and shot come back. A shot picked by hand never slows the replay. Also
		// checks how slow motion combines with pause, photo mode, playback speed and rewind.
		private IEnumerator RunCameraSlowMoGates(RCCP_Camera cam, int secondSlot)
		{
			RCCP_ReplayPlayback playback = director.Playback;
			if (!RCCP_ReplayDirector.IsActive || playback == null)
			{
				string naDetail = "no replay active for the slow-mo sub-section (unexpected — the parent section should already be replaying): impacts=" + director.ImpactCount;
				// Without an active replay both checks fail rather than report not-provoked,
				// because the calling section should already be replaying at this point.
				Check("replay-camera-crash-slowmo", false, naDetail, "Auto does not cut to Impact / focus the impact's car / slow the replay 1.5 s before a timeline impact, the Impact camera sits inside geometry or cannot be seen from the car (SelectImpactShot's camera → anchor test passes a candidate inside a wall), the slowed timeScale is not crashSlowMoScale × the user speed, the slow motion does not end 1 s after the impact with the user speed, previous focus and previous shot restored, a shot chosen by hand still slows the replay (slow motion belongs to the Auto Director only), or a crash that has slowed once is never slowed again after a seek back made while a hand-picked shot was on screen.");
				Check("replay-camera-slowmo-composition", false, naDetail, "Crash slow motion does not compose with the director's time control (ruling R24): pausing does not give 0 or loses the slow motion, the director writes Time.timeScale while photo mode owns it, or does not re-apply its own value when photo mode exits (photo mode writes back the timeScale it captured on entry — 0 when it was entered paused); a speed below 1 is multiplied by crashSlowMoScale instead of ending the slow motion; rewinding keeps the slow motion; or one impact slows the replay twice.");
				yield break;
			}
			// Zero impacts means the drive never provoked a crash, so both checks report
			// not-provoked instead of failing.
			if (director.ImpactCount == 0)
			{
				string naDetail = "NOT PROVOKED — no timeline impact in the window (the drop box / wall provocation did not land one): impacts=0";
				CheckNotProvoked("replay-camera-crash-slowmo", naDetail, "Auto does not cut to Impact / focus the impact's car / slow the replay 1.5 s before a timeline impact, the Impact camera sits inside geometry or cannot be seen from the car (SelectImpactShot's camera → anchor test passes a candidate inside a wall), the slowed timeScale is not crashSlowMoScale × the user speed, the slow motion does not end 1 s after the impact with the user speed, previous focus and previous shot restored, a shot chosen by hand still slows the replay (slow motion belongs to the Auto Director only), or a crash that has slowed once is never slowed again after a seek back made while a hand-picked shot was on screen.");
				CheckNotProvoked("replay-camera-slowmo-composition", naDetail, "Crash slow motion does not compose with the director's time control (ruling R24): pausing does not give 0 or loses the slow motion, the director writes Time.timeScale while photo mode owns it, or does not re-apply its own value when photo mode exits (photo mode writes back the timeScale it captured on entry — 0 when it was entered paused); a speed below 1 is multiplied by crashSlowMoScale instead of ending the slow motion; rewinding keeps the slow motion; or one impact slows the replay twice.");
				yield break;
			}
			float t0 = director.ImpactTime(0);
			int impactEvent = playback.ImpactEventIndex(0);
			// A negative event index gives -1. The focus check then needs FocusSlot to equal -1.
			int eventSlot = impactEvent >= 0 ? director.Buffer.EventAt(impactEvent).slot : -1;
			float slowScale = director.crashSlowMoScale;

			// SECTION A: play through the impact under a hand-picked Chase shot. Slow motion belongs to the
			// Auto Director only, so nothing may slow here. The replay speed is reset first.
			director.SetPlaybackSpeed(1f);
			director.SelectShot(RCCP_ReplayDirector.ReplayShot.Chase);
			// This seek lands 0.1 s before the 1.5 s slow-motion window opens and is clamped at 0.
			// With t0 = 3.0 it lands at 1.4 and the window opens at 1.5. When t0 < 1.6 it lands at
			// 0, which may already be inside the window.
			director.Seek(Mathf.Max(0f, t0 - 1.6f));
			director.SetPaused(false);
			bool manualSlowed = false;
			{
				float realStart = Time.realtimeSinceStartup;
				// Play until 0.30 s past the impact. A pause or 8 s of real time also ends the
				// loop, so a stalled timeline cannot hang the probe.
				while (director.TimelinePosition < t0 + 0.30f && !director.IsPaused && Time.realtimeSinceStartup - realStart < 8f)
				{
					// The speed was set to 1, so any other timeScale on any frame counts as a
					// hand-picked shot slowing the replay.
					if (director.IsCrashSlowMoActive || Time.timeScale != 1f)
					{
						manualSlowed = true;
					}
					yield return null;
				}
			}

			// SECTION B: the same landing with Auto selected. The impact cuts the shot to Impact, focuses the
			// crash and slows the replay.
			director.SelectShot(RCCP_ReplayDirector.ReplayShot.Auto);
			director.Seek(Mathf.Max(0f, t0 - 1.6f));
			director.SetPaused(false);
			// Let the seek apply for one frame before the focus is moved.
			yield return null;
			// Focus the second vehicle when it exists, so the focus-by-identity assertion is meaningful.
			if (secondSlot >= 0)
			{
				// Capped at 16 steps, so a slot that FocusNext never reaches cannot loop forever.
				for (int step = 0; step < 16 && director.FocusSlot != secondSlot; step++)
				{
					director.FocusNext();
				}
			}
			int focusBefore = director.FocusSlot;
			RCCP_ReplayDirector.ReplayShot shotBefore = director.ActiveShot;
			{
				// Wait for the trigger itself rather than a position derived from it, bounded by pause and
				// wall-clock time.
				float realStart = Time.realtimeSinceStartup;
				while (!director.IsCrashSlowMoActive && !director.IsPaused && Time.realtimeSinceStartup - realStart < 6f)
				{
					// These are refreshed every frame until the trigger. Because the trigger
					// itself changes shot and focus, they end up holding the values from the last
					// frame before the cut.
					shotBefore = director.ActiveShot;
					focusBefore = director.FocusSlot;
					yield return null;
				}
			}
			// triggerPosition is read on the frame the trigger is first seen. Shot, timeScale and
			// focus are read one frame later, once the cut has been applied.
			bool triggered = director.IsCrashSlowMoActive;
			float triggerPosition = director.TimelinePosition;
			yield return null;
			float scaleDuring = Time.timeScale;
			RCCP_ReplayDirector.ReplayShot shotDuring = director.ActiveShot;
			int focusDuring = director.FocusSlot;
			bool underRig = cam.cameraMode == RCCP_Camera.CameraMode.REPLAY && cam.transform.parent == director.CameraRig;
			float fovDuring = cam.actualCamera != null ? cam.actualCamera.fieldOfView : -1f;
			// The Impact camera must not sit inside geometry and must be able to see the focused car.
			Vector3 impactCameraPosition = cam.actualCamera != null ? cam.actualCamera.transform.position : Vector3.zero;
			// A 0.25 m sphere on every layer, with triggers ignored. Any solid overlap counts as
			// the camera being inside geometry.
			bool impactCameraInside = Physics.CheckSphere(impactCameraPosition, 0.25f, ~0, QueryTriggerInteraction.Ignore);
			RCCP_CarController crashCar = director.FocusVehicle;
			// The sightline starts 0.8 m above the car's origin and excludes the car's own
			// transform, so the car does not block itself.
			bool impactCameraHidden = crashCar != null
				&& RCCP_ShotScoring.IsSightlineBlocked(crashCar.transform.position + Vector3.up * 0.8f, impactCameraPosition, ~0, crashCar.transform, probeHits, out _);
			// Pause during slow motion: timeScale must read 0 while paused and the slow motion must be kept.
			director.SetPaused(true);
			// timeScale is read right after SetPaused and again two frames later. Both reads must
			// be 0, so nothing may overwrite the pause on later frames.
			float pausedScale = Time.timeScale;
			bool slowKeptWhilePaused = director.IsCrashSlowMoActive;
			yield return null;
			yield return null;
			float pausedScaleLater = Time.timeScale;
			director.SetPaused(false);
			// On resume the value must come back to crashSlowMoScale, not 1. The slow motion has
			// to survive the pause.
			float resumedScale = Time.timeScale;
			// Photo mode owns the timeScale while it is active; a temporary host is created when the scene has none.
			RCCP_PhotoMode photo = UnityEngine.Object.FindAnyObjectByType<RCCP_PhotoMode>(FindObjectsInactive.Include);
			if (photo == null)
			{
				// Kept in a field so the temporary host can be destroyed once the photo-mode steps
				// are done.
				probePhotoModeHost = new GameObject("RCCP_ReplayProbe_PhotoModeCamera");
				photo = probePhotoModeHost.AddComponent<RCCP_PhotoMode>();
			}
			photo.EnterPhotoMode();
			bool photoEntered = RCCP_PhotoMode.IsActive;
			yield return null;
			yield return null;
			yield return null;
			// While photo mode is active the expected timeScale is 0. The director must not write
			// over it.
			float photoScaleHeld = Time.timeScale;
			// Pause and resume while photo mode is active must not write the timeScale.
			director.SetPaused(true);
			director.SetPaused(false);
			// SetPaused(true) followed by SetPaused(false) while photo mode is active must leave
			// that 0 untouched.
			float photoScaleAfterPauseCalls = Time.timeScale;
			photo.ExitPhotoMode();
			yield return null;
			yield return null;
			// After exit the slow motion must still be active, with timeScale back at
			// crashSlowMoScale.
			float afterPhotoScale = Time.timeScale;
			bool slowAfterPhoto = director.IsCrashSlowMoActive;
			// Photo mode entered while paused, unpaused inside, then exited: the director must re-apply its own value.
			director.SetPaused(true);
			photo.EnterPhotoMode();
			yield return null;
			director.SetPaused(false);
			photo.ExitPhotoMode();
			yield return null;
			yield return null;
			float afterPausedPhotoScale = Time.timeScale;
			// Only the host this probe created is destroyed. A photo mode already in the scene
			// stays.
			if (probePhotoModeHost != null)
			{
				UnityEngine.Object.Destroy(probePhotoModeHost);
				probePhotoModeHost = null;
			}
			// A speed below 1 ends the slow-motion window; going back to 1 must not slow the same impact again.
			director.SetPlaybackSpeed(0.5f);
			// Read right after the call. It must be exactly 0.5 (not 0.5 × crashSlowMoScale),
			// because a speed below 1 ends the slow motion.
			float halfSpeedScale = Time.timeScale;
			yield return null;
			yield return null;
			// Both the director's flag and the camera director's flag must be clear.
			bool slowAfterHalf = director.IsCrashSlowMoActive || director.CameraDirector.IsCrashSlowMo;
			director.SetPlaybackSpeed(1f);
			yield return null;
			yield return null;
			yield return null;
			float backToOneScale = Time.timeScale;
			// Going back to speed 1 must leave timeScale at 1. The impact that already slowed must
			// not slow again.
			bool sameImpactRetriggered = director.IsCrashSlowMoActive;

			// Rewinding ends the slow motion: land before the impact, wait for the trigger, then hold rewind.
			director.Seek(Mathf.Max(0f, t0 - 1.6f));
			director.SetPaused(false);
			{
				float realStart = Time.realtimeSinceStartup;
				while (!director.IsCrashSlowMoActive && !director.IsPaused && Time.realtimeSinceStartup - realStart < 6f)
				{
					yield return null;
				}
			}
			// The rewind check only means something if the slow motion was actually active when
			// rewind started.
			bool rewindArmed = director.IsCrashSlowMoActive;
			director.SetRewinding(true);
			// Read on the same frame as SetRewinding. It must already be 1.
			float rewindScale = Time.timeScale;
			bool slowWhileRewinding = director.IsCrashSlowMoActive;
			for (int held = 0; held < 5; held++)
			{
				yield return null;
				// One slowed frame out of the five held frames is enough to fail.
				if (director.IsCrashSlowMoActive || Time.timeScale != 1f)
				{
					slowWhileRewinding = true;
				}
			}
			director.SetRewinding(false);
			director.SetPaused(false);

			// SECTION C: the natural case under Auto. The impact is crossed during ordinary playback, then the
			// timeScale relaxes back to 1 with focus and shot restored to their pre-impact values.
			director.Seek(Mathf.Max(0f, t0 - 1.6f));
			{
				// One frame for the seek to apply before the focus is cycled, the same as in
				// section B.
				yield return null;
				if (secondSlot >= 0)
				{
					for (int step = 0; step < 16 && director.FocusSlot != secondSlot; step++)
					{
						director.FocusNext();
					}
				}
			}
			int naturalFocusBefore = director.FocusSlot;
			RCCP_ReplayDirector.ReplayShot naturalShotBefore = director.ActiveShot;
			{
				float realStart = Time.realtimeSinceStartup;
				while (!director.IsCrashSlowMoActive && !director.IsPaused && Time.realtimeSinceStartup - realStart < 6f)
				{
					naturalShotBefore = director.ActiveShot;
					naturalFocusBefore = director.FocusSlot;
					yield return null;
				}
			}
			bool naturalTriggered = director.IsCrashSlowMoActive;
			{
				float realStart = Time.realtimeSinceStartup;
				// Up to 15 s of real time for the slow motion to end on its own.
				while (director.IsCrashSlowMoActive && Time.realtimeSinceStartup - realStart < 15f)
				{
					yield return null;
				}
			}
			// Read on the first frame without slow motion. It must be at least t0 + 0.95. For
			// example, with t0 = 3.0 the slow motion must last until 3.95.
			float endPosition = director.TimelinePosition;
			yield return null;
			float endScale = Time.timeScale;
			int endFocus = director.FocusSlot;
			RCCP_ReplayDirector.ReplayShot endShot = director.ActiveShot;
			// If the shot before the impact was already Impact, the expected restored shot is
			// Chase.
			RCCP_ReplayDirector.ReplayShot expectedBack = naturalShotBefore == RCCP_ReplayDirector.ReplayShot.Impact
				? RCCP_ReplayDirector.ReplayShot.Chase
				: naturalShotBefore;

			// SECTION E: a seek back made under a hand-picked shot, then Auto: the crash must slow again.
			director.SetPaused(true);
			director.SelectShot(RCCP_ReplayDirector.ReplayShot.Chase);
			director.Seek(Mathf.Max(0f, t0 - 1.6f));
			yield return null;
			yield return null;
			director.SelectShot(RCCP_ReplayDirector.ReplayShot.Auto);
			// This second seek lands at t0 - 1.4, 0.1 s inside the 1.5 s window, so the trigger is
			// expected almost at once.
			director.Seek(Mathf.Max(0f, t0 - 1.4f));
			director.SetPaused(false);
			{
				float realStart = Time.realtimeSinceStartup;
				// The loop is also bounded at 0.2 s past the impact, so a missed trigger ends the
				// wait early.
				while (!director.IsCrashSlowMoActive && !director.IsPaused && director.TimelinePosition < t0 + 0.2f && Time.realtimeSinceStartup - realStart < 6f)
				{
					yield return null;
				}
			}
			bool slowedAgainAfterSeek = director.IsCrashSlowMoActive;
			director.SetPaused(true);
			// The trigger must fall within the 1.5 s before the impact (less 0.1 s), no
			// later than t0. The slowed scale must equal crashSlowMoScale exactly, because the
			// user speed is 1 here.
			bool crashSlowMoOk = triggered && !manualSlowed
				&& triggerPosition >= t0 - 1.5f - 0.1f && triggerPosition <= t0
				&& shotDuring == RCCP_ReplayDirector.ReplayShot.Impact
				&& underRig
				&& Mathf.Abs(fovDuring - 30f) < 0.01f
				&& !impactCameraInside
				&& !impactCameraHidden
				&& Mathf.Abs(scaleDuring - slowScale) < 0.0001f
				&& focusDuring == eventSlot
				&& naturalTriggered
				&& endPosition >= t0 + 1f - 0.05f
				&& Mathf.Abs(endScale - 1f) < 0.0001f
				&& endFocus == naturalFocusBefore
				&& endShot == expectedBack
				&& slowedAgainAfterSeek;
			Check("replay-camera-crash-slowmo",
				crashSlowMoOk,
				"t0=" + t0.ToString("F2") + " s eventSlot=" + eventSlot + " secondSlot=" + secondSlot + " crashSlowMoScale=" + slowScale
					+ " | manual Chase through the impact slowed=" + manualSlowed
					+ " | Auto: triggered=" + triggered + " at " + triggerPosition.ToString("F2") + " s (window " + (t0 - 1.5f).ToString("F2") + ".." + t0.ToString("F2") + ") shot " + shotBefore + " -> " + shotDuring + " focus " + focusBefore + " -> " + focusDuring
					+ " timeScale=" + scaleDuring + " cameraUnderRig=" + underRig + " fov=" + fovDuring.ToString("F1") + " impactCamera " + impactCameraPosition.ToString("F2") + " insideGeometry=" + impactCameraInside + " hiddenFromCar=" + impactCameraHidden
					+ " | natural end: triggered=" + naturalTriggered + " ended at " + endPosition.ToString("F2") + " s (>= " + (t0 + 1f).ToString("F2") + ") timeScale=" + endScale
						+ " focus " + naturalFocusBefore + " -> " + endFocus + " shot " + naturalShotBefore + " -> " + endShot + " (expected " + expectedBack + ")"
					+ " | seek back under Chase, then Auto: slowed again=" + slowedAgainAfterSeek,
				"Auto does not cut to Impact / focus the impact's car / slow the replay 1.5 s before a timeline impact, the Impact camera sits inside geometry or cannot be seen from the car (SelectImpactShot's camera → anchor test passes a candidate inside a wall), the slowed timeScale is not crashSlowMoScale × the user speed, the slow motion does not end 1 s after the impact with the user speed, previous focus and previous shot restored, a shot chosen by hand still slows the replay (slow motion belongs to the Auto Director only), or a crash that has slowed once is never slowed again after a seek back made while a hand-picked shot was on screen.");

			Check("replay-camera-slowmo-composition",
				pausedScale == 0f && pausedScaleLater == 0f && slowKeptWhilePaused && Mathf.Abs(resumedScale - slowScale) < 0.0001f
					&& photoEntered && photoScaleHeld == 0f && photoScaleAfterPauseCalls == 0f
					&& Mathf.Abs(afterPhotoScale - slowScale) < 0.0001f && slowAfterPhoto && Mathf.Abs(afterPausedPhotoScale - slowScale) < 0.0001f
					&& Mathf.Abs(halfSpeedScale - 0.5f) < 0.0001f && !slowAfterHalf && Mathf.Abs(backToOneScale - 1f) < 0.0001f && !sameImpactRetriggered
					&& rewindArmed && Mathf.Abs(rewindScale - 1f) < 0.0001f && !slowWhileRewinding,
				"pause: timeScale " + pausedScale + "/" + pausedScaleLater + " slowKept=" + slowKeptWhilePaused + " resumed=" + resumedScale
					+ " | photo (playing): entered=" + photoEntered + " held=" + photoScaleHeld + " afterSetPausedCalls=" + photoScaleAfterPauseCalls + " afterExit=" + afterPhotoScale + " slowKept=" + slowAfterPhoto
					+ " | photo entered paused, unpaused inside, exited: " + afterPausedPhotoScale + " (expect " + slowScale + ")"
					+ " | speed 0.5: timeScale=" + halfSpeedScale + " slowAfter=" + slowAfterHalf + " back to 1: timeScale=" + backToOneScale + " sameImpactRetriggered=" + sameImpactRetriggered
					+ " | rewind: armed=" + rewindArmed + " timeScale=" + rewindScale + " slowWhileRewinding=" + slowWhileRewinding,
				"Crash slow motion does not compose with the director's time control (ruling R24): pausing does not give 0 or loses the slow motion, the director writes Time.timeScale while photo mode owns it, or does not re-apply its own value when photo mode exits (photo mode writes back the timeScale it captured on entry — 0 when it was entered paused); a speed below 1 is multiplied by crashSlowMoScale instead of ending the slow motion; rewinding keeps the slow motion; or one impact slows the replay twice.");
		}


		// The replay camera director's per-frame allocation contract. ProfilerRecorder 'GC Allocated In Frame'
		// is sampled in three ways. First, over quiet frames, to get a baseline. Second, over a positive
		// control, to prove that the instrument works. Third, over frames that each run CAMERA_ALLOC_TICKS
		// director ticks, for every available shot. For each shot, the minimum amplified frame must stay
		// within ALLOC_TOLERANCE_BYTES of the quiet floor.
		private IEnumerator RunCameraAllocGate()
		{
			RCCP_ReplayCameraDirector cameraDirector = director.CameraDirector;
			// Without a replay or camera director this is a failure, not a not-provoked result.
			if (!RCCP_ReplayDirector.IsActive || cameraDirector == null)
			{
				Check("replay-camera-alloc-free", false, "no replay running", "The camera director allocates per frame: a string built in Tick, a non-NonAlloc physics query, a GetComponent* or FindObjectsByType per frame, boxing, a lambda or closure, or an array created in the per-frame path. Also fails when the positive control is not detected (instrument dead).");
			}
			else
			{
			// Pausing at the end of the timeline keeps playback still. Quiet frames and amplified
			// frames then differ only by the forced Tick calls.
			director.SetPaused(true);
			director.Seek(director.TimelineLength);
			yield return null;

			RCCP_ReplayDirector.ReplayShot[] allocShots = { RCCP_ReplayDirector.ReplayShot.TV, RCCP_ReplayDirector.ReplayShot.Orbit, RCCP_ReplayDirector.ReplayShot.Free, RCCP_ReplayDirector.ReplayShot.Impact, RCCP_ReplayDirector.ReplayShot.Auto };
			long[] allocBestByShot = new long[allocShots.Length];
			bool[] allocMeasured = new bool[allocShots.Length];
			// One sample is kept. LastValue holds the GC bytes of the last completed frame.
			ProfilerRecorder allocRecorder = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default);
			long baselineMin = long.MaxValue;
			long controlBest = long.MaxValue;
			try
			{
				// The yield break still runs the finally block, so the recorder is disposed.
				if (!allocRecorder.Valid)
				{
					Check("replay-camera-alloc-free", false, "ProfilerRecorder 'GC Allocated In Frame' is not available in this runtime", "The camera director allocates per frame: a string built in Tick, a non-NonAlloc physics query, a GetComponent* or FindObjectsByType per frame, boxing, a lambda or closure, or an array created in the per-frame path. Also fails when the positive control is not detected (instrument dead).");
					yield break;
				}
				// Two frames so the recorder has a complete frame before any sample is taken.
				yield return null;
				yield return null;
				// Quiet floor.
				for (int warmup = 0; warmup < 12; warmup++)
				{
					yield return null;
					// The minimum over 12 frames is the floor. Taking the minimum drops frames
					// with unrelated allocation spikes.
					baselineMin = Math.Min(baselineMin, allocRecorder.LastValue);
				}
				// Positive control: it must show up in the recorder, otherwise the instrument is dead.
				for (int attempt = 0; attempt < 5; attempt++)
				{
					RunPositiveControl();
					yield return null;
					controlBest = Math.Min(controlBest, allocRecorder.LastValue);
				}
				// Amplified frames, per shot: the minimum over five frames of CAMERA_ALLOC_TICKS ticks each.
				for (int h = 0; h < allocShots.Length; h++)
				{
					// MaxValue is only a placeholder. Shots that were not measured are skipped
					// below by allocMeasured.
					allocBestByShot[h] = long.MaxValue;
					if (director.IsShotAvailable(allocShots[h]))
					{
						director.SelectShot(allocShots[h]);
						// Two frames after switching shots keep the switch's own allocations out
						// of the samples.
						yield return null;
						yield return null;
						allocMeasured[h] = true;
						for (int window = 0; window < 5; window++)
						{
							for (int tick = 0; tick < CAMERA_ALLOC_TICKS; tick++)
							{
								cameraDirector.Tick(0.016f);
							}
							yield return null;
							// The minimum of five windows is kept. One clean frame passes a stray
							// allocation from elsewhere, while a per-tick allocation appears in
							// every window, multiplied by CAMERA_ALLOC_TICKS.
							allocBestByShot[h] = Math.Min(allocBestByShot[h], allocRecorder.LastValue);
						}
					}
				}
			}
			finally
			{
				allocRecorder.Dispose();
				System.Array.Clear(controlSink, 0, controlSink.Length);   // the control's sink must not keep its objects alive
			}
			// The control's excess over the floor is divided by 2000 and must reach 8. The control
			// frame must therefore sit at least 16000 bytes above the floor. For example, 40000
			// bytes over the floor gives 20, which passes.
			float controlPerWindow = (controlBest - baselineMin) / 2000f;
			bool instrumentAlive = controlPerWindow >= 8.0f;
			long ceiling = baselineMin + ALLOC_TOLERANCE_BYTES;
			bool allMeasured = true;
			bool impactUnavailableOk = true;
			StringBuilder detail = new StringBuilder();
			for (int k = 0; k < allocShots.Length; k++)
			{
				if (!allocMeasured[k])
				{
					// Only Impact may be unavailable, and only when the replay has no impacts. Any
					// other missing shot fails the check.
					if (allocShots[k] != RCCP_ReplayDirector.ReplayShot.Impact || director.ImpactCount > 0)
					{
						impactUnavailableOk = false;
					}
					detail.Append(" " + allocShots[k] + ":not available");
					continue;
				}
				bool shotQuiet = allocBestByShot[k] <= ceiling;
				allMeasured &= shotQuiet;
				detail.Append(" " + allocShots[k] + "=" + allocBestByShot[k] + " B (" + (allocBestByShot[k] - baselineMin) + " over floor, " + ((allocBestByShot[k] - baselineMin) / 1000f).ToString("F3") + " B/tick, zero=" + shotQuiet + ")");
			}
			// Auto is restored after the shots were cycled.
			director.SelectShot(RCCP_ReplayDirector.ReplayShot.Auto);
			bool allocFree = instrumentAlive && impactUnavailableOk && allMeasured;
			Check("replay-camera-alloc-free", allocFree,
				"baselineFrameMin=" + baselineMin + " B; control=" + controlBest + " B -> " + controlPerWindow.ToString("F1") + " B/object (instrumentAlive=" + instrumentAlive + "); " + CAMERA_ALLOC_TICKS + " Ticks per amplified frame:" + detail + "; rule: min(amplified) <= min(quiet) + " + ALLOC_TOLERANCE_BYTES + " B",
				"The camera director allocates per frame: a string built in Tick, a non-NonAlloc physics query, a GetComponent* or FindObjectsByType per frame, boxing, a lambda or closure, or an array created in the per-frame path. Also fails when the positive control is not detected (instrument dead).");
			}
		}

		// The replay camera director against a clip capture. TV segments must be planned from the clip's own
		// frames. A focus swap must follow the clip's slots. A clip's timeline impact, which carries no
		// snapshot id, must still trigger the crash slow motion and the cut to Impact.
		private IEnumerator RunCameraClipModeGate()
		{
			// PlayClip is only tried when no replay is running and a clip was captured.
			if (director == null || RCCP_ReplayDirector.IsActive || cameraClip == null)
			{
				Check("replay-camera-clip-mode", false, "no director, a replay still active, or no clip captured from the camera drive", "The camera director assumes the director's own recording buffer / capture instead of the active ones a saved clip swaps in (TV segments planned on the wrong frames, poses read from the wrong buffer, slots of the recording rather than the clip), or clip timeline impacts (flagged damaging, no snapshot ids) never reach the crash slow motion.");
				yield break;
			}
			// The buffer is taken before PlayClip so the check below can prove the clip swapped in
			// a different instance.
			RCCP_ReplayBuffer internalBuffer = director.Buffer;
			RCCP_ReplayStartResult result = director.PlayClip(cameraClip);
			bool started = result == RCCP_ReplayStartResult.Started;
			if (!started)
			{
				Check("replay-camera-clip-mode", false, "PlayClip=" + result + " '" + director.LastStartMessage + "'", "The camera director assumes the director's own recording buffer / capture instead of the active ones a saved clip swaps in (TV segments planned on the wrong frames, poses read from the wrong buffer, slots of the recording rather than the clip), or clip timeline impacts (flagged damaging, no snapshot ids) never reach the crash slow motion.");
				yield break;
			}
			bool clipBuffer = director.IsPlayingClip && director.Buffer != internalBuffer;
			bool planOk = EvaluateTvPlan(director.CameraDirector, out string planDetail);
			// Land mid-clip and move the focus to the next vehicle.
			director.SetPaused(true);
			// The playhead is parked at 80 % of the clip, paused, before the focus is moved.
			director.Seek(director.TimelineLength * 0.8f);
			yield return null;
			// The slot comes from the director's active capture, which is the clip's once the clip
			// is playing.
			int secondSlot = cameraSecondCar != null ? director.Capture.SlotOf(cameraSecondCar) : -1;
			RCCP_CarController focusBefore = director.FocusVehicle;
			director.FocusNext();
			yield return null;
			RCCP_CarController focusNext = director.FocusVehicle;
			// With no second car the focus check passes. Otherwise both the director's focus and
			// the active player camera's target must be the second car.
			bool focusOk = secondSlot < 0
				|| (focusNext == cameraSecondCar && RCCP_SceneManager.Instance.activePlayerCamera.cameraTarget.playerVehicle == cameraSecondCar);
			// Moves the focus back to where it was before the next-vehicle step.
			director.FocusPrevious();
			yield return null;
			// A clip's own timeline impact carries no snapshot id, only the timeline time, and must still slow the replay.
			int impacts = director.ImpactCount;
			bool slowed = false;
			// Set before the impact branch so the detail string has a value when the clip has no
			// impacts.
			RCCP_ReplayDirector.ReplayShot shotDuring = director.ActiveShot;
			if (impacts > 0)
			{
				float t0 = director.ImpactTime(0);
				director.SelectShot(RCCP_ReplayDirector.ReplayShot.Auto);
				director.SetPlaybackSpeed(1f);
				director.Seek(Mathf.Max(0f, t0 - 1.6f));
				director.SetPaused(false);
				{
					float realStart = Time.realtimeSinceStartup;
					while (!director.IsCrashSlowMoActive && !director.IsPaused && Time.realtimeSinceStartup - realStart < 6f)
					{
						yield return null;
					}
				}
				slowed = director.IsCrashSlowMoActive;
				// One frame after the trigger before reading the shot, the same as in the
				// slow-motion gate.
				yield return null;
				shotDuring = director.ActiveShot;
			}
			// The replay is stopped before reporting, so later sections start with no replay
			// active.
			director.StopReplay();
			yield return null;
			string detail2 = "result=" + result + " playingClipOnItsOwnBuffer=" + clipBuffer + " | plan: " + planDetail + " | focus " + (focusBefore != null ? focusBefore.name : "null") + " -> " + (focusNext != null ? focusNext.name : "null") + " (clip second-car slot " + secondSlot + ") ok=" + focusOk + " | clip timeline impacts=" + impacts + " slowMoTriggered=" + slowed + " shot=" + shotDuring;
			// Buffer, plan and focus are judged whether or not the clip has impacts. The
			// slow-motion verdict follows separately.
			Check("replay-camera-clip-mode-buffer-plan-focus", started && clipBuffer && planOk && focusOk, detail2, "The camera director assumes the director's own recording buffer / capture instead of the active ones a saved clip swaps in (TV segments planned on the wrong frames, poses read from the wrong buffer, slots of the recording rather than the clip), or clip timeline impacts (flagged damaging, no snapshot ids) never reach the crash slow motion.");
			if (impacts == 0)
			{
				CheckNotProvoked("replay-camera-clip-mode", "NOT PROVOKED (the clip's recording drive never landed an impact): " + detail2, "The camera director assumes the director's own recording buffer / capture instead of the active ones a saved clip swaps in (TV segments planned on the wrong frames, poses read from the wrong buffer, slots of the recording rather than the clip), or clip timeline impacts (flagged damaging, no snapshot ids) never reach the crash slow motion.");
			}
			else
			{
				Check("replay-camera-clip-mode", slowed && shotDuring == RCCP_ReplayDirector.ReplayShot.Impact, detail2, "The camera director assumes the director's own recording buffer / capture instead of the active ones a saved clip swaps in (TV segments planned on the wrong frames, poses read from the wrong buffer, slots of the recording rather than the clip), or clip timeline impacts (flagged damaging, no snapshot ids) never reach the crash slow motion.");
			}
		}
	}
}
