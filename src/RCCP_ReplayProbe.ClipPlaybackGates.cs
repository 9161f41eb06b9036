/*
 * Runs the saved-clip replay gates of this probe and the helpers they share. Each gate coroutine
 * first checks its preconditions, and if one is missing it reports a failed Check and stops.
 * Otherwise it builds or edits a clip, drives the director through PlayClip, Seek and StopReplay,
 * measures the cars, and ends with a single Check carrying the pass flag, a detail string and a
 * failure description. Warning counters are filled by OnClipLog only while it is subscribed around
 * one director call. BeginClipSampling resets the fields that SampleClipStep later accumulates.
 * Saved clip paths collect in probeClipFiles until DeleteProbeClipFiles removes them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace QualeVo {
	public partial class RCCP_ReplayProbe : MonoBehaviour {
		/// <summary>
		/// Plays a three-slot edited clip. Slot 0 carries the player's name and must match the live
		/// player car. Slot 1 carries the prototype prefab's name and must be spawned from a
		/// one-entry clipVehiclePrefabs list. Slot 2 carries CLIP_SKIPPED_NAME and must be skipped
		/// with exactly one warning. The clip's scene name is also changed, so exactly one
		/// scene-mismatch warning is required as well.
		/// </summary>
		private IEnumerator RunClipSpawnSkipGate() {
			RCCP_CarController other = PrototypeTemplate();
			// The prototype must be a different car from the player, or slots 0 and 1 would
			// compete for the same vehicle.
			if (director == null || RCCP_ReplayDirector.IsActive || clipUnderTest == null || other == null || other == car) {
				Check("replay-clip-spawn-skip", false, "no director / clip under test / prototype prefab (RCCP_PrototypeContent), or a replay is still active", "Clip vehicle matching per D7 (b) is wrong: a live car is not matched by name ignoring '(Clone)', a car already used is matched twice, an unmatched vehicle is not spawned from clipVehiclePrefabs (by prefab name) at its first frame, a vehicle with no match is not skipped with exactly one warning naming it, or a clip-spawned car survives StopReplay.");
				yield break;
			}
			// Player's position in the source clip's roster; -1 if the name is not there.
			int slot = Array.IndexOf(clipUnderTest.vehicleNames, car.name);
			string otherPrefabName = other.name;
			// Counts live cars, other than the player, that share the prefab's base name. The pass
			// requires zero, so slot 1 can only be filled by spawning.
			int otherSameName = 0;
			RCCP_SceneManager manager = RCCP_SceneManager.Instance;
			// Registered vehicles before the clip starts, used to prove that the slot-1 car is
			// new.
			List<RCCP_CarController> opponentsBefore = new List<RCCP_CarController>();
			if (manager != null && manager.allVehicles != null) {
				for (int i = 0; i < manager.allVehicles.Count; i++) {
					RCCP_CarController c = manager.allVehicles[i];
					if (c == null)
						continue;
					opponentsBefore.Add(c);
					if (c != car && RCCP_ReplayClipIO.BaseName(c.name) == RCCP_ReplayClipIO.BaseName(otherPrefabName))
						otherSameName++;
				}
			}
			// Spawn the clip-time opponent 6 m to the player's side so their separation can be checked.
			Vector3 spawnOffset = car.transform.right * 6f;
			RCCP_ReplayClip doctored = DoctorClip(clipUnderTest, slot,
				new string[] { car.name, otherPrefabName, CLIP_SKIPPED_NAME },
				new Vector3[] { Vector3.zero, spawnOffset, Vector3.zero });
			doctored.sceneName = CLIP_OTHER_SCENE;
			clipSceneWarnings = 0;
			// The director's prefab list is kept and the flag raised while the list is replaced;
			// both are restored only after StopReplay below.
			savedClipPrefabs = new List<RCCP_CarController>(director.clipVehiclePrefabs);
			clipPrefabsOverridden = true;
			director.clipVehiclePrefabs = new List<RCCP_CarController> { other };
			clipSkipWarnings = 0;
			// The log handler is attached only around PlayClip, so both warning counters must be
			// raised by the start call itself.
			Application.logMessageReceived += OnClipLog;
			RCCP_ReplayStartResult start = director.PlayClip(doctored);
			Application.logMessageReceived -= OnClipLog;
			bool started = start == RCCP_ReplayStartResult.Started;
			var playback = director.Playback;
			// Slot vehicles are read only after a successful start; otherwise all three stay null
			// and the pass fails.
			RCCP_CarController matchedVehicle = started ? playback.SlotVehicle(0) : null;
			RCCP_CarController spawnedVehicle = started ? playback.SlotVehicle(1) : null;
			RCCP_CarController skippedVehicle = started ? playback.SlotVehicle(2) : null;
			bool spawnedIsNew = spawnedVehicle != null && spawnedVehicle != car &&
				!opponentsBefore.Contains(spawnedVehicle) &&
				RCCP_ReplayClipIO.BaseName(spawnedVehicle.name) == RCCP_ReplayClipIO.BaseName(otherPrefabName);
			// The spawned car must not have been made the active player vehicle.
			bool spawnedNotPlayer = spawnedVehicle != null && (manager == null ||
				manager.activePlayerVehicle != spawnedVehicle);
			// One game second of playback lets both cars move, so the 6 m offset is checked while
			// they are moving and not only at spawn.
			if (started)
				yield return WaitGameSeconds(1f, false, "replay-clip-spawn-skip");
			// Distance between the spawned car and the player plus the offset. For example, a car
			// 6.3 m out along the player's right gives 0.3 and fails the 0.25 limit. The value -1
			// marks a missing car and fails the >= 0 test.
			float separationError = spawnedVehicle != null
				? (spawnedVehicle.transform.position - car.transform.position - spawnOffset).magnitude
				: -1f;
			string spawnedName = spawnedVehicle != null ? spawnedVehicle.name : "none";
			director.StopReplay();
			// The spawned car must already be inactive and unregistered in the StopReplay frame;
			// its destruction is checked two frames later.
			bool spawnedReleasedAtStop = spawnedVehicle != null && !spawnedVehicle.gameObject.activeSelf &&
				(manager == null || !manager.allVehicles.Contains(spawnedVehicle));
			// Destroy takes effect at the end of a frame, so two frames are waited before Unity's
			// null comparison reports the spawned car as destroyed.
			yield return null;
			yield return null;
			// The started term keeps a car that was never spawned from counting as destroyed.
			bool spawnedDestroyed = started && spawnedVehicle == null;
			director.clipVehiclePrefabs = savedClipPrefabs;
			savedClipPrefabs = null;
			clipPrefabsOverridden = false;
			// All conditions must hold together, including that no replay is still active or
			// playing a clip after StopReplay.
			bool pass = started && otherSameName == 0 && matchedVehicle == car &&
				spawnedIsNew && spawnedNotPlayer && skippedVehicle == null &&
				clipSkipWarnings == 1 && separationError >= 0f && separationError <= 0.25f &&
				clipSceneWarnings == 1 && spawnedReleasedAtStop && spawnedDestroyed &&
				!RCCP_ReplayDirector.IsActive && !director.IsPlayingClip;
			Check("replay-clip-spawn-skip", pass,
				"result=" + start + " message='" + director.LastStartMessage + "' precondition otherLiveCarsNamed'" +
				RCCP_ReplayClipIO.BaseName(otherPrefabName) + "'=" + otherSameName + " | slot0 matched player=" + (matchedVehicle == car) +
				" slot1 spawned='" + spawnedName + "' new=" + spawnedIsNew + " notPlayer=" + spawnedNotPlayer +
				" slot2 skipped=" + (skippedVehicle == null) + " warningsNaming'" + CLIP_SKIPPED_NAME + "'=" + clipSkipWarnings +
				" sceneMismatchWarnings=" + clipSceneWarnings + " (clip scene '" + CLIP_OTHER_SCENE + "') | separation error after 1 s=" +
				separationError.ToString("F3") + "m (limit 0.25) | spawnedInactiveAndUnregisteredInStopReplayFrame=" + spawnedReleasedAtStop +
				" spawnedDestroyedAfterStop=" + spawnedDestroyed,
				"Clip vehicle matching per D7 (b) is wrong: a live car is not matched by name ignoring '(Clone)', a car already used is matched twice, an unmatched vehicle is not spawned from clipVehiclePrefabs (by prefab name) at its first frame, a vehicle with no match is not skipped with exactly one warning naming it, or a clip-spawned car survives StopReplay.");
		}
		/// <summary>
		/// Scrubs a saved clip while paused and compares the player's damage zones. Seeking past
		/// the impacts must dent the car. Seeking back must restore the clip-start zones, and
		/// seeking forward again must give the same dents as the first pass. Then a snapshot from
		/// another car is injected as this slot's clip-start base, and a seek back must leave both
		/// zones and mesh unchanged and drop that snapshot.
		/// </summary>
		private IEnumerator RunClipSeekDamageGate() {
			if (director == null || RCCP_ReplayDirector.IsActive ||
				clipUnderTest == null || car.Damage == null) {
				Check("replay-clip-seek-damage", false,
					"no director / clip under test / RCCP_Damage, or a replay is still active",
					"Seeking inside a saved clip does not resynchronise damage: seeking back past " +
					"an impact keeps its dent (no clip-start restore), re-applies the impacts on " +
					"top of the dents already there, or seeking forward again does not re-apply " +
					"them; or a clip-start snapshot that no longer fits the rig wipes the car's " +
					"dents (InstantRepair before a restore that is then refused, impacts " +
					"re-applied on the wrong base) instead of leaving the car as it is.");
				yield break;
			}
			RCCP_ReplayClip clip = clipUnderTest;
			int slot = Array.IndexOf(clip.vehicleNames, car.name);
			int firstDamagingFrame = -1;
			int lastDamagingFrame = -1;
			// Finds the first and last events for the player's slot that carry filter bit 4, the
			// same value WithSingleWeakImpact sets on a damaging impact.
			for (int i = 0; i < clip.events.Length; i++) {
				RCCP_ReplayEvent ev = clip.events[i];
				if (ev.slot != slot || (ev.filterFlags & 4) == 0)
					continue;
				if (firstDamagingFrame < 0)
					firstDamagingFrame = (int)ev.frame;
				lastDamagingFrame = (int)ev.frame;
			}
			// Both seeks need five frames of margin inside the clip. For example, with first = 6
			// the back seek lands on frame 1. With 100 frames, last may be at most 94 so that last
			// + 5 = 99 stays below frameCount.
			if (firstDamagingFrame < 6 || lastDamagingFrame + 5 >= clip.frameCount) {
				Check("replay-clip-seek-damage", false,
					"provocation missing: no damaging impact with room around it in the clip " +
					"(first=" + firstDamagingFrame + " last=" + lastDamagingFrame +
					" frames=" + clip.frameCount + ")",
					"Seeking inside a saved clip does not resynchronise damage: seeking back past " +
					"an impact keeps its dent (no clip-start restore), re-applies the impacts on " +
					"top of the dents already there, or seeking forward again does not re-apply " +
					"them; or a clip-start snapshot that no longer fits the rig wipes the car's " +
					"dents (InstantRepair before a restore that is then refused, impacts " +
					"re-applied on the wrong base) instead of leaving the car as it is.");
				yield break;
			}
			// Taken from a freshly spawned prototype car before PlayClip, so it describes a
			// different rig from the player's.
			RCCP_DamageData.RCCP_DamageSnapshot before = PreStartSnapshot();
			// Seek takes seconds, so each frame target is multiplied by the clip's fixed step.
			float step = clip.fixedDeltaTime;
			RCCP_ReplayStartResult start = director.PlayClip(clip);
			bool started = start == RCCP_ReplayStartResult.Started;
			float[] scrubbedStart = CopyZones(car);
			float[] scrubbedPast = null;
			float[] scrubbedBack = null;
			float[] scrubbedPastAgain = null;
			float[] scrubbedBeforeWrongBase = null;
			float[] scrubbedBackWrongBase = null;
			bool misfitInjected = false;
			bool misfitAbandoned = false;
			// The two sentinels differ so that untouched values can never look like a preserved
			// dent sum.
			double dentSumScrubbed = -1d;
			double dentSumScrubbedWrongBase = -2d;
			if (started) {
				// Paused, so playback cannot advance between a seek and the zone read that follows
				// it.
				director.SetPaused(true);
				director.Seek((lastDamagingFrame + 5) * step);
				scrubbedPast = CopyZones(car);
				director.Seek((firstDamagingFrame - 5) * step);
				scrubbedBack = CopyZones(car);
				// Forward again must deposit the SAME dents a plain walk does -- not a second
				// copy from applying the impacts a second time.
				director.Seek((lastDamagingFrame + 5) * step);
				scrubbedPastAgain = CopyZones(car);
				// A clip-start snapshot that does not fit the current rig must be abandoned
				// without wiping the car's dents: injected through the playback's private
				// snapshot array, the seek back must leave zones and mesh as they are.
				var slotSnapshotsField = typeof(RCCP_ReplayPlayback).GetField(
					"clipBaseSnapshots", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				var slotSnapshots = slotSnapshotsField != null
					? slotSnapshotsField.GetValue(director.Playback) as RCCP_DamageData.RCCP_DamageSnapshot[] : null;
				// Writing into the array element changes the playback's own array, because
				// GetValue returns the array reference.
				if (slotSnapshots != null && slot < slotSnapshots.Length && before != null) {
					slotSnapshots[slot] = before;
					misfitInjected = true;
					scrubbedBeforeWrongBase = CopyZones(car);
					dentSumScrubbed = DentSum(car);
					// The pass requires that the back seek below raises no rig-mismatch warning.
					clipRigWarnings = 0;
					Application.logMessageReceived += OnClipLog;
					director.Seek((firstDamagingFrame - 5) * step);
					Application.logMessageReceived -= OnClipLog;
					dentSumScrubbedWrongBase = DentSum(car);
					scrubbedBackWrongBase = CopyZones(car);
					// Abandoned means the playback cleared this slot's snapshot during the seek.
					misfitAbandoned = slotSnapshots[slot] == null;
				}
				director.StopReplay();
			}
			// Read after StopReplay, and compared with the clip-start zones.
			float[] afterStop = CopyZones(car);
			// The forward seek must dent the car by at least 0.1, or the
			// backward-seek checks would pass trivially.
			float provocation = MaxZoneDifference(scrubbedPast, scrubbedStart);
			float residual = MaxZoneDifference(scrubbedBack, scrubbedStart);
			float residualAgain = MaxZoneDifference(scrubbedPastAgain, scrubbedPast);
			float residualWrongBase = MaxZoneDifference(scrubbedBackWrongBase, scrubbedBeforeWrongBase);
			float stoppedResidual = MaxZoneDifference(afterStop, scrubbedStart);
			// Relative tolerance of 1e-6 × max(1, sum). For example, a sum of 250 allows 2.5e-4,
			// and a sum of 0.3 allows 1e-6.
			bool dentSumPreserved = dentSumScrubbed >= 0d &&
				System.Math.Abs(dentSumScrubbedWrongBase - dentSumScrubbed) <=
				1e-6 * System.Math.Max(1d, dentSumScrubbed);
			bool pass = started && provocation >= 0.1f && residual <= 1e-3f &&
				residualAgain <= 1e-3f && misfitInjected && residualWrongBase <= 1e-3f &&
				misfitAbandoned && clipRigWarnings == 0 && dentSumPreserved && stoppedResidual <= 1e-3f;
			Check("replay-clip-seek-damage", pass,
				"result=" + start + " damaging impacts at frames " + firstDamagingFrame + ".." +
				lastDamagingFrame + " (clip " + clip.frameCount + " frames) | zones clipStart " +
				Zones(scrubbedStart) + " -> seek past " + Zones(scrubbedPast) + " (provocation " +
				provocation.ToString("F3") + ", need >= 0.1) -> seek back " +
				Zones(scrubbedBack) + " (error " + residual.ToString("G3") + ", limit 1e-3) -> seek past again " +
				Zones(scrubbedPastAgain) + " (error " + residualAgain.ToString("G3") + ") | misfit " +
				"clip-start snapshot (" + (before != null ? before.ApproximateBytes + " B" : "none") + ") injected=" +
				misfitInjected + ": seek back left zones " + Zones(scrubbedBeforeWrongBase) +
				" -> " + Zones(scrubbedBackWrongBase) + " (error " + residualWrongBase.ToString("G3") +
				") meshDentSum " + dentSumScrubbed.ToString("F4") + " -> " + dentSumScrubbedWrongBase.ToString("F4") +
				" m (kept=" + dentSumPreserved + ") rigMismatchWarnings=" + clipRigWarnings +
				" abandoned=" + misfitAbandoned + " | after StopReplay " +
				Zones(afterStop) + " (vs clip start, error " + stoppedResidual.ToString("G3") + ")",
				"Seeking inside a saved clip does not resynchronise damage: seeking back past " +
				"an impact keeps its dent (no clip-start restore), re-applies the impacts on " +
				"top of the dents already there, or seeking forward again does not re-apply " +
				"them; or a clip-start snapshot that no longer fits the rig wipes the car's " +
				"dents (InstantRepair before a restore that is then refused, impacts " +
				"re-applied on the wrong base) instead of leaving the car as it is.");
		}
		/// <summary>
		/// Spawns the prototype 500 m above the player, captures its damage snapshot, then
		/// deactivates and destroys it. Returns null when there is no separate prototype.
		/// Deactivation takes the car out of play at once, while Destroy waits for the end of the
		/// frame.
		/// </summary>
		private RCCP_DamageData.RCCP_DamageSnapshot PreStartSnapshot() {
			RCCP_CarController other = PrototypeTemplate();
			if (other == null || other == car)
				return null;
			RCCP_CarController dummy = RCCP.SpawnRCC(other, car.transform.position + Vector3.up * 500f, Quaternion.identity, false, false, false);
			var snapshot = dummy != null ? RCCP_DamageData.CaptureSnapshot(dummy) : null;
			if (dummy != null) {
				dummy.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(dummy.gameObject);
			}
			return snapshot;
		}
		/// <summary>
		/// Largest absolute element difference. For example, {0.2, 0.5} against {0.1, 0.9} gives
		/// 0.4. A null array or a length mismatch returns +Infinity, so every threshold check
		/// fails.
		/// </summary>
		private static float MaxZoneDifference(float[] a, float[] b) {
			if (a == null || b == null || a.Length != b.Length)
				return float.PositiveInfinity;
			float max = 0f;
			for (int i = 0; i < a.Length; i++)
				max = Mathf.Max(max, Mathf.Abs(a[i] - b[i]));
			return max;
		}
		/// <summary>
		/// Plays two copies of the clip, each holding one 100 N·s impact at the middle frame, with
		/// and without the damaging flag. Only the flagged copy may put an impact on the timeline,
		/// at frame × step. For example, 301 frames gives frame 150, which at 0.02 s is expected at
		/// 3.0 s.
		/// </summary>
		private IEnumerator RunClipTimelineDamagingGate() {
			if (director == null || RCCP_ReplayDirector.IsActive || clipUnderTest == null) {
				Check("replay-clip-timeline-damaging", false,
					"no director / clip under test, or a replay is still active",
					"A saved clip's damaging impact is missing from the replay timeline when it " +
					"is weaker than the 500 N·s strong-impact threshold: clips store no " +
					"damage-snapshot ids, so BuildTimeline must read " +
					"RCCP_ReplayClip.ImpactFlagDamaging in clip mode (or FromBuffer does not set it).");
				yield break;
			}
			int slot = Array.IndexOf(clipUnderTest.vehicleNames, car.name);
			int frame = clipUnderTest.frameCount / 2;
			RCCP_ReplayClip flagged = WithSingleWeakImpact(clipUnderTest, slot, frame, true);
			RCCP_ReplayClip plain = WithSingleWeakImpact(clipUnderTest, slot, frame, false);
			RCCP_ReplayStartResult flaggedResult = director.PlayClip(flagged);
			// -1 marks a start that failed, so the count checks cannot pass by accident.
			int flaggedCount = flaggedResult == RCCP_ReplayStartResult.Started ? director.ImpactCount : -1;
			float flaggedTime = flaggedCount > 0 ? director.ImpactTime(0) : -1f;
			// Each replay is stopped before the next PlayClip, because a start is only made with
			// no replay active.
			if (RCCP_ReplayDirector.IsActive)
				director.StopReplay();
			RCCP_ReplayStartResult plainResult = director.PlayClip(plain);
			int plainCount = plainResult == RCCP_ReplayStartResult.Started ? director.ImpactCount : -1;
			if (RCCP_ReplayDirector.IsActive)
				director.StopReplay();
			float expectedTime = frame * clipUnderTest.fixedDeltaTime;
			yield return null; // let Destroy()s settle
			bool pass = flaggedResult == RCCP_ReplayStartResult.Started && flaggedCount == 1 &&
				Mathf.Abs(flaggedTime - expectedTime) < 1e-4f &&
				plainResult == RCCP_ReplayStartResult.Started && plainCount == 0;
			Check("replay-clip-timeline-damaging", pass,
				"one 100 N·s impact at frame " + frame + ": flagged damaging -> result=" +
				flaggedResult + " timelineImpacts=" + flaggedCount + " at " +
				flaggedTime.ToString("F4") + " s (expected 1 at " + expectedTime.ToString("F4") +
				" s) | unflagged control -> result=" + plainResult + " timelineImpacts=" + plainCount +
				" (expected 0)",
				"A saved clip's damaging impact is missing from the replay timeline when it is " +
				"weaker than the 500 N·s strong-impact threshold: clips store no damage-snapshot " +
				"ids, so BuildTimeline must read RCCP_ReplayClip.ImpactFlagDamaging in clip mode " +
				"(or FromBuffer does not set it).");
		}
		/// <summary>
		/// Copies the clip at its own step and replaces all events with one impact. The two
		/// variants differ only in filterFlags, 4 or 0.
		/// </summary>
		private static RCCP_ReplayClip WithSingleWeakImpact(RCCP_ReplayClip source, int v, int frame, bool damaging) {
			RCCP_ReplayClip clip = CopyClipWithStep(source, source.fixedDeltaTime);
			RCCP_ReplayEvent ev = new RCCP_ReplayEvent();
			ev.frame = frame;
			ev.slot = v;
			ev.localPoint = new Vector3(0f, 0.5f, 2f);
			ev.localNormal = Vector3.back;
			ev.localImpulse = Vector3.back * 100f; // 100 N·s, below the 500 N·s strongImpactThreshold
			ev.relativeVelocity = 1f;
			ev.filterFlags = damaging ? 4 : 0;
			// -1 so the impact carries no damage-snapshot id.
			ev.snapshotId = -1;
			clip.events = new RCCP_ReplayEvent[] { ev };
			return clip;
		}
		/// <summary>
		/// Checks that Validate, Save and PlayClip refuse malformed clips, and that clips under 1 s
		/// can be neither captured nor saved.
		/// </summary>
		private IEnumerator RunClipValidateGate() {
			if (director == null || RCCP_ReplayDirector.IsActive) {
				Check("replay-clip-validate", false, "no director, or a replay is still active",
					"Validate lets an insane clip through (a fixed step outside 0.001–0.1 s, NaN / Infinity " +
					"written into a Rigidbody, a spawned car's first pose missing or unorientable, a string longer " +
					"than the loader's limit), Save writes such a clip, or PlayClip starts / spawns for it; or " +
					"CaptureClip / SaveClip save a window shorter than 1 s that PlayClip would always refuse.");
				yield break;
			}
			StringBuilder detail = new StringBuilder();
			bool pass = true;
			string vMessage;
			// The unmodified synthetic clip must validate, so each refusal below can only come
			// from its one injected defect.
			bool control = RCCP_ReplayClipIO.Validate(SyntheticClip(), out vMessage);
			detail.Append("control valid=").Append(control);
			pass &= control;
			// Ten cases, each making a fresh synthetic clip with a single defect. Case 9 is the
			// default branch, a 4097-character name.
			for (int i = 0; i < 10; i++) {
				RCCP_ReplayClip bad = SyntheticClip();
				string label;
				switch (i) {
					case 0: bad.fixedDeltaTime = 0.5f; label = "step 0.5 s"; break;
					case 1: bad.fixedDeltaTime = 0.0005f; label = "step 0.0005 s"; break;
					case 2: bad.fixedDeltaTime = float.NaN; label = "step NaN"; break;
					case 3: bad.vehicleFrames[2].position.x = float.NaN; label = "NaN position"; break;
					case 4: bad.vehicleFrames[2].rotation.w = float.PositiveInfinity; label = "Infinity rotation"; break;
					case 5: bad.vehicleFrames[4].velocity.y = float.NegativeInfinity; label = "-Infinity velocity"; break;
					case 6: bad.vehicleFrames[4].angularVelocity.z = float.NaN; label = "NaN angular velocity"; break;
					case 7: bad.vehicleFrames[3].flags = RCCP_ReplayVehicleFlags.None; label = "first frame not present"; break;
					case 8: bad.vehicleFrames[3].rotation = new Quaternion(0f, 0f, 0f, 0f); label = "first frame zero rotation"; break;
					default: bad.name = new string('x', 4097); label = "name over 4096 bytes"; break;
				}
				string message; string savedPath; string savedMessage;
				bool valid = RCCP_ReplayClipIO.Validate(bad, out message);
				bool saved = RCCP_ReplayClipIO.Save(bad, out savedPath, out savedMessage);
				// A wrongly saved file is still recorded, so cleanup removes it.
				if (saved) probeClipFiles.Add(savedPath);
				// Refusal needs all of these: invalid with a message, not saved, a null path and a
				// save message.
				bool refused = !valid && message.Length > 0 && !saved && savedPath == null && savedMessage.Length > 0;
				pass &= refused;
				detail.Append(" | ").Append(label).Append(": refused=").Append(refused).Append(" '").Append(message).Append("'");
			}
			// NaN in a frame the vehicle is absent from is allowed.
			RCCP_ReplayClip absentNaN = SyntheticClip();
			absentNaN.vehicleFrames[1].flags = RCCP_ReplayVehicleFlags.None;
			absentNaN.vehicleFrames[1].position = new Vector3(float.NaN, float.NaN, float.NaN);
			string absentMessage;
			bool absentAccepted = RCCP_ReplayClipIO.Validate(absentNaN, out absentMessage);
			pass &= absentAccepted;
			detail.Append(" | NaN in an absent frame accepted=").Append(absentAccepted);
			// A clip with a duplicated roster entry and a NaN position must be refused by
			// PlayClip without starting a replay or spawning any vehicle.
			RCCP_ReplayClip dupRoster = SyntheticClip();
			dupRoster.vehicleNames = new string[] { car.name, car.name };
			dupRoster.vehicleFrames[2].position.x = float.NaN;
			// Vehicle counts before and after show that the refused PlayClip spawned nothing; -1
			// when there is no scene manager.
			int vehiclesBefore = RCCP_SceneManager.Instance != null ? RCCP_SceneManager.Instance.allVehicles.Count : -1;
			RCCP_ReplayStartResult dupResult = director.PlayClip(dupRoster);
			int vehiclesAfter = RCCP_SceneManager.Instance != null ? RCCP_SceneManager.Instance.allVehicles.Count : -1;
			bool dupRefused = dupResult == RCCP_ReplayStartResult.Failed && !RCCP_ReplayDirector.IsActive &&
				vehiclesAfter == vehiclesBefore && director.LastStartMessage.Length > 0;
			// Stops any replay that wrongly started, so later gates begin with none active.
			if (RCCP_ReplayDirector.IsActive) director.StopReplay();
			pass &= dupRefused;
			detail.Append(" | PlayClip(NaN clip)=").Append(dupResult).Append(" '")
				.Append(director.LastStartMessage).Append("' vehicles ").Append(vehiclesBefore).Append("->").Append(vehiclesAfter);
			// 0.3 s in, the recording is shorter than 1 s, so CaptureClip, SaveClip and
			// RCCP.SaveReplayClip must all refuse.
			yield return WaitGameSeconds(0.3f, false, null);
			string captureReason;
			RCCP_ReplayClip short1 = director.CaptureClip("RCCP_ReplayProbe short", out captureReason);
			string savePath; string saveReason;
			bool saved0 = director.SaveClip("RCCP_ReplayProbe short", out savePath, out saveReason);
			if (saved0) probeClipFiles.Add(savePath);
			bool saved0Club = RCCP.SaveReplayClip("RCCP_ReplayProbe short");
			// SaveReplayClip returns only a bool, so any file it wrote is found by listing clips
			// whose names start with the requested name, then queued for cleanup.
			if (saved0Club) {
				string[] filesNow = RCCP_ReplayClipIO.List();
				for (int i = 0; i < filesNow.Length; i++)
					if (Path.GetFileNameWithoutExtension(filesNow[i]).StartsWith("RCCP_ReplayProbe short", StringComparison.Ordinal))
						probeClipFiles.Add(filesNow[i]);
			}
			// Both reasons must contain the phrase "Less than 1 second", and none of the three
			// calls may produce a clip or a file.
			bool shortRefused = short1 == null && captureReason.Contains("Less than 1 second") &&
				!saved0 && savePath == null && saveReason.Contains("Less than 1 second") && !saved0Club;
			pass &= shortRefused;
			detail.Append(" | 0.3 s after a cut: CaptureClip=").Append(short1 != null ? "clip" : "null")
				.Append(" '").Append(captureReason).Append("' SaveClip=").Append(saved0)
				.Append(" RCCP.SaveReplayClip=").Append(saved0Club).Append(" refused=").Append(shortRefused);
			Check("replay-clip-validate", pass, detail.ToString(),
				"Validate lets an insane clip through (a fixed step outside 0.001–0.1 s, NaN / Infinity " +
				"written into a Rigidbody, a spawned car's first pose missing or unorientable, a string longer " +
				"than the loader's limit), Save writes such a clip, or PlayClip starts / spawns for it; or " +
				"CaptureClip / SaveClip save a window shorter than 1 s that PlayClip would always refuse.");
		}
		/// <summary>
		/// Resets every sampling accumulator. Sampling turns on only for a non-null clip and a
		/// non-negative vehicle index.
		/// </summary>
		private void BeginClipSampling(RCCP_ReplayClip clip, int vehicle) {
			clipSampleClip = clip;
			clipSampleVehicle = vehicle;
			clipSamplePositions.Clear();
			clipSampleInterpolated = 0;
			clipSampleGearMismatches = 0;
			clipSampleMaxPosition = 0f;
			clipSampleMaxRotation = 0f;
			clipSampleMaxVelocity = 0f;
			clipSampleMaxInterpolationOffset = 0f;
			clipSampling = clip != null && vehicle >= 0;
		}
		/// <summary>
		/// Compares the player's Rigidbody with the clip pose at the playback's fractional frame
		/// position. It returns early while paused, inactive, out of range, or when the vehicle is
		/// absent in that frame.
		/// </summary>
		private void SampleClipStep() {
			RCCP_ReplayPlayback playback = director != null ? director.Playback : null;
			RCCP_ReplayClip clip = clipSampleClip;
			if (!RCCP_ReplayDirector.IsActive || director.IsPaused || playback == null || clip == null ||
				car == null || car.Rigid == null)
				return;
			double pos = playback.FramePosition;
			// Splits the position into a whole frame and a blend. For example, 12.25 gives frame
			// 12 with blend 0.25.
			long index = (long)Math.Floor(pos);
			float blend = (float)(pos - index);
			int vehicleCount = clip.VehicleCount;
			int vehicle = clipSampleVehicle;
			if (index < 0 || index >= clip.frameCount)
				return;
			// Frames are stored frame-major. For example, 3 vehicles, frame 12 and vehicle 1 give
			// element 37.
			RCCP_ReplayVehicleFrame frame = clip.vehicleFrames[index * vehicleCount + vehicle];
			if ((frame.flags & RCCP_ReplayVehicleFlags.Present) == 0)
				return;
			Vector3 wantedPos = frame.position;
			Quaternion wantedRot = frame.rotation;
			Vector3 wantedVel = frame.velocity;
			// Blends toward the next frame only when that frame has the vehicle present; otherwise
			// the whole-frame pose is used as it stands.
			if (blend > 0f && index + 1 < clip.frameCount) {
				RCCP_ReplayVehicleFrame next = clip.vehicleFrames[(index + 1) * vehicleCount + vehicle];
				if ((next.flags & RCCP_ReplayVehicleFlags.Present) != 0) {
					wantedPos = Vector3.Lerp(frame.position, next.position, blend);
					wantedRot = Quaternion.Slerp(frame.rotation, next.rotation, blend);
					wantedVel = Vector3.Lerp(frame.velocity, next.velocity, blend);
					clipSampleInterpolated++;
					clipSampleMaxInterpolationOffset = Mathf.Max(clipSampleMaxInterpolationOffset,
						(wantedPos - frame.position).magnitude);
				}
			}
			Rigidbody rb = car.Rigid;
			Quaternion have = rb.rotation;
			clipSamplePositions.Add(pos);
			clipSampleMaxPosition = Mathf.Max(clipSampleMaxPosition, (rb.position - wantedPos).magnitude);
			// Rotation error is the largest absolute difference between matching quaternion
			// components.
			clipSampleMaxRotation = Mathf.Max(clipSampleMaxRotation, Mathf.Max(Mathf.Max(Mathf.Abs(have.x - wantedRot.x), Mathf.Abs(have.y - wantedRot.y)),
				Mathf.Max(Mathf.Abs(have.z - wantedRot.z), Mathf.Abs(have.w - wantedRot.w))));
			clipSampleMaxVelocity = Mathf.Max(clipSampleMaxVelocity, (rb.linearVelocity - wantedVel).magnitude);
			// Gear is compared with the whole frame's gear, not a blended one.
			if (car.Gearbox != null && car.Gearbox.currentGear != frame.gear)
				clipSampleGearMismatches++;
		}
		/// <summary>
		/// Counts only warnings. One message can raise more than one counter.
		/// </summary>
		private void OnClipLog(string condition, string stackTrace, LogType type) {
			if (type != LogType.Warning || condition == null)
				return;
			if (condition.Contains(CLIP_SKIPPED_NAME))
				clipSkipWarnings++;
			if (condition.Contains("was recorded in scene '" + CLIP_OTHER_SCENE + "'"))
				clipSceneWarnings++;
			if (condition.Contains("doesn't match the current rig"))
				clipRigWarnings++;
		}
		/// <summary>
		/// Total vertex displacement of the damaged meshes from the originals. Returns -1 when the
		/// damage component or either mesh data array is missing. Only pairs present in both arrays
		/// with equal vertex counts are summed.
		/// </summary>
		private static double DentSum(RCCP_CarController vehicle) {
			RCCP_Damage damage = vehicle != null ? vehicle.Damage : null;
			if (damage == null || damage.originalMeshData == null || damage.damagedMeshData == null)
				return -1d;
			double sum = 0d;
			int count = Mathf.Min(damage.originalMeshData.Length, damage.damagedMeshData.Length);
			for (int i = 0; i < count; i++) {
				var before = damage.originalMeshData[i].meshVerts;
				var after = damage.damagedMeshData[i].meshVerts;
				if (before == null || after == null || before.Length != after.Length)
					continue;
				// Sum of each vertex's displacement from its original position.
				for (int v = 0; v < before.Length; v++)
					sum += (after[v] - before[v]).magnitude;
			}
			return sum;
		}
		/// <summary>
		/// Creates the clip folder if needed, then finds a free file name. For example, if
		/// "x.rccpreplay" exists, it tries "x (2).rccpreplay", then "x (3)", and so on.
		/// </summary>
		private static string ProbeClipPath(string baseName) {
			string folder = RCCP_ReplayClipIO.Folder;
			Directory.CreateDirectory(folder);
			string path = Path.Combine(folder, baseName + ".rccpreplay");
			int n = 2;
			while (File.Exists(path))
				path = Path.Combine(folder, baseName + " (" + (n++) + ").rccpreplay");
			return path;
		}
		/// <summary>
		/// Deletes every recorded probe file and tallies each one as deleted, already missing or
		/// failed. The list is cleared whatever the outcome.
		/// </summary>
		private void DeleteProbeClipFiles() {
			int deleted = 0, missing = 0, failed = 0;
			int found = probeClipFiles.Count;
			for (int i = 0; i < probeClipFiles.Count; i++) {
				if (!File.Exists(probeClipFiles[i])) { missing++; continue; }
				if (RCCP_ReplayClipIO.Delete(probeClipFiles[i])) deleted++; else failed++;
			}
			probeClipFiles.Clear();
			string folder = RCCP_ReplayClipIO.Folder;
			bool removedFolder = false;
			try {
				// Only a folder this probe created gets removed, and only when it is empty --
				// the player's own replay clips are never touched.
				if (clipFolderCreatedByProbe && Directory.Exists(folder) &&
					Directory.GetFileSystemEntries(folder).Length == 0) {
					Directory.Delete(folder);
					removedFolder = true;
				}
			} catch (Exception e) {
				Debug.LogWarning("RCCP_ReplayProbe: could not remove the empty clip folder: " + e.Message);
			}
			// The folder flag is cleared even when removal failed or was skipped.
			clipFolderCreatedByProbe = false;
			if (found > 0)
				AddMetric("clip.cleanup", found + " probe clip files: deleted " + deleted + ", already deleted by a gate " +
					missing + ", left behind " + failed + "; emptyFolderRemoved=" + removedFolder);
		}
		/// <summary>
		/// Matches paths by full path, ignoring case. Returns -1 for null input or when there is no
		/// match.
		/// </summary>
		private static int IndexOfPath(string[] paths, string path) {
			if (paths == null || path == null)
				return -1;
			string fullPath = Path.GetFullPath(path);
			for (int i = 0; i < paths.Length; i++) {
				if (paths[i] != null && string.Equals(Path.GetFullPath(paths[i]), fullPath, StringComparison.OrdinalIgnoreCase))
					return i;
			}
			return -1;
		}
		/// <summary>
		/// Returns false when either array is null, even if both are, or when their lengths differ.
		/// </summary>
		private static bool BytesEqual(byte[] a, byte[] b) {
			if (a == null || b == null || a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}
	}
}
