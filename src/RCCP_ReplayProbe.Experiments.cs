/*
 * Builds replay clips for probing and runs play-mode experiments against the player car and the
 * replay director. The static helpers make clips (a re-stepped copy, a clip that clones one
 * vehicle into several offset slots, and a synthetic clip). They also compare two clips bit for
 * bit and name the first differing field by its path. Most coroutines use the probe's shared
 * fields (car, director, results, metrics). They take the active player vehicle, disable AI,
 * ensure a director, then drive or replay, and report through Check and WriteReport or a single
 * Debug.Log line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace QualeVo
{
	public partial class RCCP_ReplayProbe : MonoBehaviour
	{
		/// <summary>
		/// Copies a clip with a different fixed step. Every other field is taken over unchanged,
		/// and the frame and event arrays are shared with the source.
		/// </summary>
		static RCCP_ReplayClip CopyClipWithStep(RCCP_ReplayClip source, float step)
		{
			// Only fixedDeltaTime differs from the source. The arrays are assigned by reference,
			// so writing an element through the copy also changes the source.
			int n = source.frameCount;
			RCCP_ReplayClip copy = new RCCP_ReplayClip();
			copy.name = source.name;
			copy.sceneName = source.sceneName;
			copy.createdUtcTicks = source.createdUtcTicks;
			copy.fixedDeltaTime = step;
			copy.frameCount = n;
			copy.vehicleNames = source.vehicleNames;
			copy.vehicleWheelCounts = source.vehicleWheelCounts;
			copy.vehicleFirstFrame = source.vehicleFirstFrame;
			copy.vehicleLastFrame = source.vehicleLastFrame;
			copy.propPaths = source.propPaths;
			copy.vehicleFrames = source.vehicleFrames;
			copy.wheelFrames = source.wheelFrames;
			copy.propFrames = source.propFrames;
			copy.events = source.events;
			return copy;
		}

		/// <summary>
		/// Builds a clip whose vehicles are all copies of ONE source vehicle, each shifted by its own
		/// offset. Only the events of that source vehicle are kept, retargeted to slot 0.
		/// </summary>
		static RCCP_ReplayClip DoctorClip(RCCP_ReplayClip source, int sourceVehicle, string[] names, Vector3[] offsets)
		{
			// V2 is the new slot count, one per name, and offsets[j] is read for each of those
			// slots. Vs is the source's stride between consecutive frames.
			int V2 = names.Length;
			int Vs = source.VehicleCount;
			// Wheel frames use a fixed stride of 8 per vehicle per frame, in both the source and
			// the new clip, whatever each vehicle's wheel count.
			int W = 8;

			// Starts from a same-step copy. The vehicle arrays and events are all replaced below,
			// while propPaths and propFrames stay shared with the source.
			RCCP_ReplayClip c = CopyClipWithStep(source, source.fixedDeltaTime); // scalars, paths, events
			c.name = source.name + " (probe spawn-skip)";
			c.vehicleNames = names;
			c.vehicleWheelCounts = new int[V2];
			c.vehicleFirstFrame = new int[V2];
			c.vehicleLastFrame = new int[V2];
			// Vehicle frames are frame-major: frame f of slot j sits at f * V2 + j. With 3 frames
			// and 2 slots, frame 2 of slot 1 lands at index 5.
			c.vehicleFrames = new RCCP_ReplayVehicleFrame[source.frameCount * V2];
			c.wheelFrames = new RCCP_ReplayWheelFrame[source.frameCount * V2 * W];
			for (int j = 0; j < V2; j++)
			{
				c.vehicleWheelCounts[j] = source.vehicleWheelCounts[sourceVehicle];
				c.vehicleFirstFrame[j] = source.vehicleFirstFrame[sourceVehicle];
				c.vehicleLastFrame[j] = source.vehicleLastFrame[sourceVehicle];
				for (int f = 0; f < source.frameCount; f++)
				{
					// Only position is shifted, so rotation, velocities and inputs are the same in
					// every copy.
					RCCP_ReplayVehicleFrame v = source.vehicleFrames[f * Vs + sourceVehicle];
					v.position += offsets[j];
					c.vehicleFrames[f * V2 + j] = v;
					// The source's 8-wide wheel block (f * Vs + sourceVehicle) is copied wheel by
					// wheel into block (f * V2 + j).
					for (int w = 0; w < W; w++)
						c.wheelFrames[(f * V2 + j) * W + w] = source.wheelFrames[(f * Vs + sourceVehicle) * W + w];
				}
			}

			// Events of other source vehicles are dropped. Every kept event is moved to slot 0, so
			// events attach to the first copy only, however many names are given.
			List<RCCP_ReplayEvent> events = new List<RCCP_ReplayEvent>();
			for (int e = 0; e < source.events.Length; e++)
				if (source.events[e].slot == sourceVehicle)
				{
					RCCP_ReplayEvent ev = source.events[e];
					ev.slot = 0;
					events.Add(ev);
				}
			c.events = events.ToArray();
			return c;
		}

		/// <summary>
		/// A synthetic clip for round-trip checks: every field gets its own distinct value, and a few
		/// fields get IEEE-754 corner values, so a reader that mixes up fields or counts cannot decode
		/// the clip that was written.
		/// </summary>
		static RCCP_ReplayClip SyntheticClip()
		{
			// These counts fix the array sizes: 6 vehicle frames, 48 wheel frames and 3 prop
			// frames. k rises through every Synth call, so no two float fields share a value.
			int V = 2, W = 8, P = 1, n = 3;
			int k = 1;
			RCCP_ReplayClip s = new RCCP_ReplayClip();
			// The names carry non-ASCII characters, so a round trip also covers non-ASCII text.
			s.name = "RCCP_ReplayProbe synthetic \u00C7\u011F\u2713"; s.sceneName = "Probe/Scène ★";
			s.createdUtcTicks = 638912345678901234L; s.fixedDeltaTime = 1f / 60f;
			s.frameCount = n; s.vehicleNames = new[] { "Probe Car Ünicöde", "Probe Car 2(Clone)" };
			// The two vehicles differ in wheel count (4 and 8) and first frame (0 and 1). Swapping
			// these between slots would therefore show up in ClipDiff.
			s.vehicleWheelCounts = new[] { 4, 8 }; s.vehicleFirstFrame = new[] { 0, 1 }; s.vehicleLastFrame = new[] { 2, 2 };
			s.propPaths = new[] { "Root/Child/Prop ★" };

			s.vehicleFrames = new RCCP_ReplayVehicleFrame[n * V];
			for (int i = 0; i < s.vehicleFrames.Length; i++)
			{
				RCCP_ReplayVehicleFrame f = new RCCP_ReplayVehicleFrame();
				// Each vehicle frame consumes 29 Synth values. The six frames use k = 1 to 174,
				// and the wheel frames start at k = 175.
				f.position = new Vector3(Synth(k++), Synth(k++), Synth(k++));
				f.rotation = new Quaternion(Synth(k++), Synth(k++), Synth(k++), Synth(k++));
				f.velocity = new Vector3(Synth(k++), Synth(k++), Synth(k++));
				f.angularVelocity = new Vector3(Synth(k++), Synth(k++), Synth(k++));
				f.throttleP = Synth(k++); f.brakeP = Synth(k++); f.steerP = Synth(k++); f.handbrakeP = Synth(k++);
				f.clutchP = Synth(k++); f.nosP = Synth(k++);
				f.throttleV = Synth(k++); f.brakeV = Synth(k++); f.steerV = Synth(k++); f.handbrakeV = Synth(k++);
				f.clutchV = Synth(k++); f.gearInputV = Synth(k++); f.fuelV = Synth(k++); f.nosV = Synth(k++);
				// gear is the sbyte minimum, -128, on frame 0 and -1 + i after that (0 to 4).
				// gearState runs from 250 to 255, reaching the byte maximum on the last frame.
				f.gear = (sbyte)(i == 0 ? -128 : -1 + i); f.gearState = (byte)(250 + i);
				f.engineRPM = Synth(k++); f.turboPsi = Synth(k++);
				// flags start at 0xFFFF and drop by 2 per frame, so each frame has a different,
				// nearly all-set bit pattern.
				f.flags = (RCCP_ReplayVehicleFlags)(ushort)(0xFFFF - 2 * i);
				s.vehicleFrames[i] = f;
			}
			// A few fields get exact IEEE-754 corner values (NaN, -0, denormal, max, -infinity)
			s.vehicleFrames[0].turboPsi = float.NaN;
			s.vehicleFrames[1].velocity.x = -0f;
			s.vehicleFrames[2].engineRPM = float.Epsilon;
			s.vehicleFrames[3].fuelV = float.MaxValue;
			s.vehicleFrames[4].nosV = float.NegativeInfinity;

			s.wheelFrames = new RCCP_ReplayWheelFrame[n * V * W];
			for (int i = 0; i < s.wheelFrames.Length; i++)
			{
				RCCP_ReplayWheelFrame f = new RCCP_ReplayWheelFrame();
				f.rpm = Synth(k++); f.forwardSlip = Synth(k++); f.sidewaysSlip = Synth(k++); f.temperature = Synth(k++);
				// Wheel flags cycle 0, 1, 2, 3 by index.
				f.flags = (byte)((i % 4));
				s.wheelFrames[i] = f;
			}
			s.propFrames = new RCCP_ReplayPropFrame[n * P];
			for (int i = 0; i < s.propFrames.Length; i++)
			{
				RCCP_ReplayPropFrame f = new RCCP_ReplayPropFrame();
				f.position = new Vector3(Synth(k++), Synth(k++), Synth(k++));
				f.rotation = new Quaternion(Synth(k++), Synth(k++), Synth(k++), Synth(k++));
				// Prop frames 0 and 2 are present and frame 1 is absent.
				f.present = i % 2 == 0;
				s.propFrames[i] = f;
			}
			s.events = new RCCP_ReplayEvent[2];
			for (int i = 0; i < s.events.Length; i++)
			{
				RCCP_ReplayEvent e = new RCCP_ReplayEvent();
				// The two events have frames 0 and 2, slots 1 and 0, and filterFlags 3 and 1. Both
				// use snapshotId -1.
				e.frame = i * 2; e.slot = 1 - i;
				e.localPoint = new Vector3(Synth(k++), Synth(k++), Synth(k++));
				e.localNormal = new Vector3(Synth(k++), Synth(k++), Synth(k++));
				e.localImpulse = new Vector3(Synth(k++), Synth(k++), Synth(k++));
				e.relativeVelocity = Synth(k++); e.filterFlags = 3 - 2 * i; e.snapshotId = -1;
				s.events[i] = e;
			}
			return s;
		}
		/// <summary>Deterministic synthetic value, distinct for each k.</summary>
		static float Synth(int k) { return k * 1.37f - 11.1f + 1.0f / (k + 3); }

		/// <summary>Bitwise float equality - the only equality the round trip claims.</summary>
		static bool Same(float a, float b)
		{
			// Each float is written into a FloatBits and the bits fields are compared. Unlike ==,
			// NaNs with equal bit patterns match, and -0 differs from +0.
			FloatBits f = new FloatBits { value = a }, g = new FloatBits { value = b };
			return f.bits == g.bits;
		}
		/// <summary>
		/// A single differing bit in any component makes the values differ.
		/// </summary>
		static bool Same(Vector3 a, Vector3 b) { return Same(a.x, b.x) && Same(a.y, b.y) && Same(a.z, b.z); }
		static bool Same(Quaternion a, Quaternion b) { return Same(a.x, b.x) && Same(a.y, b.y) && Same(a.z, b.z) && Same(a.w, b.w); }

		/// <summary>
		/// Returns the name of the first differing field, in the order checked here, or an empty
		/// string when all match. ClipDiff appends that name to the element path.
		/// </summary>
		static string VehicleFrameDiff(RCCP_ReplayVehicleFrame a, RCCP_ReplayVehicleFrame b)
		{
			if (!Same(a.position, b.position)) return "position";
			if (!Same(a.rotation, b.rotation)) return "rotation";
			if (!Same(a.velocity, b.velocity)) return "velocity";
			if (!Same(a.angularVelocity, b.angularVelocity)) return "angularVelocity";
			if (!Same(a.throttleP, b.throttleP)) return "throttleP";
			if (!Same(a.brakeP, b.brakeP)) return "brakeP";
			if (!Same(a.steerP, b.steerP)) return "steerP";
			if (!Same(a.handbrakeP, b.handbrakeP)) return "handbrakeP";
			if (!Same(a.clutchP, b.clutchP)) return "clutchP";
			if (!Same(a.nosP, b.nosP)) return "nosP";
			if (!Same(a.throttleV, b.throttleV)) return "throttleV";
			if (!Same(a.brakeV, b.brakeV)) return "brakeV";
			if (!Same(a.steerV, b.steerV)) return "steerV";
			if (!Same(a.handbrakeV, b.handbrakeV)) return "handbrakeV";
			if (!Same(a.clutchV, b.clutchV)) return "clutchV";
			if (!Same(a.gearInputV, b.gearInputV)) return "gearInputV";
			if (!Same(a.fuelV, b.fuelV)) return "fuelV";
			if (!Same(a.nosV, b.nosV)) return "nosV";
			if (a.gear != b.gear) return "gear";
			if (a.gearState != b.gearState) return "gearState";
			if (!Same(a.engineRPM, b.engineRPM)) return "engineRPM";
			if (!Same(a.turboPsi, b.turboPsi)) return "turboPsi";
			if (a.flags != b.flags) return "flags";
			return "";
		}

		/// <summary>
		/// Same convention as VehicleFrameDiff: the first differing field name, or an empty string.
		/// </summary>
		static string WheelFrameDiff(RCCP_ReplayWheelFrame a, RCCP_ReplayWheelFrame b)
		{
			if (!Same(a.rpm, b.rpm)) return "rpm";
			if (!Same(a.forwardSlip, b.forwardSlip)) return "forwardSlip";
			if (!Same(a.sidewaysSlip, b.sidewaysSlip)) return "sidewaysSlip";
			if (!Same(a.temperature, b.temperature)) return "temperature";
			if (a.flags != b.flags) return "flags";
			return "";
		}

		static string PropFrameDiff(RCCP_ReplayPropFrame a, RCCP_ReplayPropFrame b)
		{
			if (!Same(a.position, b.position)) return "position";
			if (!Same(a.rotation, b.rotation)) return "rotation";
			if (a.present != b.present) return "present";
			return "";
		}

		/// <summary>
		/// Mismatches in frame and snapshotId carry both values in the message; the other fields
		/// report only their name.
		/// </summary>
		static string EventDiff(RCCP_ReplayEvent a, RCCP_ReplayEvent b)
		{
			if (a.frame != b.frame) return "frame " + a.frame + "!=" + b.frame;
			if (a.slot != b.slot) return "slot";
			if (!Same(a.localPoint, b.localPoint)) return "localPoint";
			if (!Same(a.localNormal, b.localNormal)) return "localNormal";
			if (!Same(a.localImpulse, b.localImpulse)) return "localImpulse";
			if (!Same(a.relativeVelocity, b.relativeVelocity)) return "relativeVelocity";
			if (a.filterFlags != b.filterFlags) return "filterFlags";
			if (a.snapshotId != b.snapshotId) return "snapshotId " + a.snapshotId + "!=" + b.snapshotId;
			return "";
		}

		/// <summary>
		/// Compares in a fixed order: header scalars, the per-vehicle and prop-path arrays, the
		/// four array lengths, then each element. It returns the first difference as a path such as
		/// "vehicleFrames[3].fuelV", or an empty string. Lengths are checked before the element
		/// loops because those loops index b with a's bounds.
		/// </summary>
		static string ClipDiff(RCCP_ReplayClip a, RCCP_ReplayClip b)
		{
			if (a == null || b == null) return "null clip";
			if (a.name != b.name) return "name '" + a.name + "'!='" + b.name + "'";
			if (a.sceneName != b.sceneName) return "sceneName";
			if (a.createdUtcTicks != b.createdUtcTicks) return "createdUtcTicks";
			if (!Same(a.fixedDeltaTime, b.fixedDeltaTime)) return "fixedDeltaTime";
			if (a.frameCount != b.frameCount) return "frameCount";
			// Arrays are compared through their joined text, so contents must match in the same
			// order. Integer arrays join with ',' and string arrays with '|'.
			if (string.Join("|", a.vehicleNames) != string.Join("|", b.vehicleNames)) return "vehicleNames";
			if (string.Join(",", a.vehicleWheelCounts) != string.Join(",", b.vehicleWheelCounts)) return "vehicleWheelCounts";
			if (string.Join(",", a.vehicleFirstFrame) != string.Join(",", b.vehicleFirstFrame)) return "vehicleFirstFrame";
			if (string.Join(",", a.vehicleLastFrame) != string.Join(",", b.vehicleLastFrame)) return "vehicleLastFrame";
			if (string.Join("|", a.propPaths) != string.Join("|", b.propPaths)) return "propPaths";
			if (a.vehicleFrames.Length != b.vehicleFrames.Length) return "vehicleFrames.Length";
			if (a.wheelFrames.Length != b.wheelFrames.Length) return "wheelFrames.Length";
			if (a.propFrames.Length != b.propFrames.Length) return "propFrames.Length";
			if (a.events.Length != b.events.Length) return "events.Length";
			string d;
			for (int i = 0; i < a.vehicleFrames.Length; i++)
				if ((d = VehicleFrameDiff(a.vehicleFrames[i], b.vehicleFrames[i])).Length > 0) return "vehicleFrames[" + i + "]." + d;
			for (int i = 0; i < a.wheelFrames.Length; i++)
				if ((d = WheelFrameDiff(a.wheelFrames[i], b.wheelFrames[i])).Length > 0) return "wheelFrames[" + i + "]." + d;
			for (int i = 0; i < a.propFrames.Length; i++)
				if ((d = PropFrameDiff(a.propFrames[i], b.propFrames[i])).Length > 0) return "propFrames[" + i + "]." + d;
			for (int i = 0; i < a.events.Length; i++)
				if ((d = EventDiff(a.events[i], b.events[i])).Length > 0) return "events[" + i + "]." + d;
			return "";
		}

		public void RunCamera() { StartCoroutine(RunCameraRoutine()); }

		/// <summary>Single showcase camera drive: records a drive, then starts the replay.</summary>
		public void PrepareCameraShowcase() { StartCoroutine(PrepareCameraShowcaseRoutine()); }
		/// <summary>
		/// Clears the shared lists, waits 1.5 game seconds with AI disabled, records the camera
		/// drive and starts the replay. It leaves the replay running and restores nothing;
		/// EndCameraShowcase does that.
		/// </summary>
		IEnumerator PrepareCameraShowcaseRoutine()
		{
			results.Clear();
			waitTimeouts.Clear();
			metrics.Clear();
			RCCP_SceneManager sm = RCCP_Singleton<RCCP_SceneManager>.Instance;
			car = sm != null ? sm.activePlayerVehicle : null;
			// If any of these is missing, the routine logs and ends before AI or the director are
			// touched.
			if (car == null || car.Inputs == null || car.Rigid == null)
			{
				Debug.Log("RCCP_ReplayProbe: SHOWCASE FAILED - no player vehicle");
				yield break;
			}

			DisableAIForRun();
			EnsureDirector();
			yield return WaitGameSeconds(1.5f);
			yield return RecordCameraDrive();
			RCCP_ReplayStartResult start = director.StartReplay();
			// The first impact time is printed only when at least one impact exists, so
			// ImpactTime(0) is never called on an empty list.
			Debug.Log("RCCP_ReplayProbe: SHOWCASE "
				+ (start == RCCP_ReplayStartResult.Started ? "READY"
					: "FAILED " + start + " " + director.LastStartMessage)
				+ " impacts=" + director.ImpactCount
				+ (director.ImpactCount > 0 ? " t0=" + director.ImpactTime(0).ToString("F2") : "")
				+ " length=" + director.TimelineLength.ToString("F2"));
		}

		/// <summary>Restores everything the showcase touched.</summary>
		public void EndCameraShowcase()
		{
			RestoreAll();
		}

		#region Replay camera feedback #17 - automatic shot visibility

		/// <summary>
		/// Plays the running replay once from the start in the Auto shot and, per rendered frame,
		/// tests whether world geometry blocks the sightline from the focus car to the camera
		/// (RCCP_ShotScoring.IsSightlineBlocked, with the car's own transform ignored). Shot changes
		/// are counted as cuts.
		///
		/// Ends with ONE Debug.Log line, "METRIC camera.autoVisibility =..."
		/// with the hidden/shown frames per shot.
		/// </summary>
		public void MeasureAutoVisibility()
		{
			StartCoroutine(MeasureAutoVisibilityRoutine());
		}

		IEnumerator MeasureAutoVisibilityRoutine()
		{
			// A replay must already be running and a player camera must exist. Otherwise the
			// routine logs "not measured" and leaves playback unchanged.
			RCCP_ReplayDirector replay = RCCP_ReplayDirector.Current;
			RCCP_SceneManager sm = RCCP_Singleton<RCCP_SceneManager>.Instance;
			RCCP_Camera cam = sm != null ? sm.activePlayerCamera : null;
			if (replay == null || !RCCP_ReplayDirector.IsActive || cam == null || cam.actualCamera == null)
			{
				Debug.Log("RCCP_ReplayProbe: METRIC camera.autoVisibility = not measured (no running replay or no camera)");
				yield break;
			}

			// There is one counter pair per ReplayShot value. Indexing by (int)shot below assumes
			// the enum values run from 0 to the member count minus one.
			int shotCount = System.Enum.GetValues(typeof(RCCP_ReplayDirector.ReplayShot)).Length;
			int[] frames = new int[shotCount];
			int[] hidden = new int[shotCount];
			int cuts = 0;
			// last starts at the shot active before Auto is chosen, so a shot change caused by
			// selecting Auto counts as a cut on the first sampled frame.
			RCCP_ReplayDirector.ReplayShot last = replay.ActiveShot;
			// Restarts from 0 s at normal speed and unpaused, so one full pass of the timeline is
			// measured.
			replay.SetPlaybackSpeed(1f);
			replay.SelectShot(RCCP_ReplayDirector.ReplayShot.Auto);
			replay.Seek(0f);
			replay.SetPaused(false);
			float realStart = Time.realtimeSinceStartup;
			// The real-time cap is three times the timeline plus 10 s; a 20 s timeline allows 70
			// s. The loop also ends when the replay stops or becomes paused.
			float limit = replay.TimelineLength * 3f + 10f;
			while (RCCP_ReplayDirector.IsActive && !replay.IsPaused
				&& Time.realtimeSinceStartup - realStart < limit)
			{
				// Sampling after the frame renders means the camera position read is the one that
				// was drawn.
				yield return new WaitForEndOfFrame();
				RCCP_CarController focus = replay.FocusVehicle;
				RCCP_ReplayDirector.ReplayShot shot = replay.ActiveShot;
				// Cuts are counted even on frames without a focus vehicle, but those frames add
				// nothing to the visibility counts.
				if (shot != last) { cuts++; last = shot; }
				if (focus == null)
					continue;
				bool _bestEffort;
				// The sightline starts 0.8 m above the car's pivot, tests all layers (-1), ignores
				// the car's own transform and reuses the probeHits buffer. The best-effort flag is
				// discarded.
				bool blocked = RCCP_ShotScoring.IsSightlineBlocked(focus.transform.position + Vector3.up * 0.8f,
					cam.actualCamera.transform.position, -1, focus.transform, probeHits, out _bestEffort);
				frames[(int)shot]++;
				if (blocked)
					hidden[(int)shot]++;
			}

			System.Text.StringBuilder detail = new System.Text.StringBuilder();
			int totalFrames = 0, totalHidden = 0;
			for (int s = 0; s < shotCount; s++)
			{
				// Shots that were never shown are left out of both the per-shot text and the
				// totals.
				if (frames[s] == 0)
					continue;
				totalFrames += frames[s];
				totalHidden += hidden[s];
				detail.Append(" " + (RCCP_ReplayDirector.ReplayShot)s + "=" + hidden[s] + "/" + frames[s]);
			}
			Debug.Log("RCCP_ReplayProbe: METRIC camera.autoVisibility = timeline " + replay.TimelineLength.ToString("F1")
				+ " s, rendered frames " + totalFrames + ", cuts " + cuts
				+ ", frames with the car hidden per shot (hidden/shown):" + detail
				+ " | total hidden " + totalHidden + "/" + totalFrames);
		}

		#endregion

		#region Replay #17 batch 3 - skid tail vs shot

		public void RunSkidShotComparison() { StartCoroutine(RunSkidShotComparisonRoutine()); }

		/// <summary>
		/// Skid tail vs shot: records the control script's drive (its handbrake skid), then replays
		/// the same stretch twice, under the Chase shot and under the Auto shot, sampling the wheel
		/// slip and the skid sound each step. The skid sound must follow the replayed wheels, not the
		/// camera: both passes are audible on the same steps.
		/// </summary>
		IEnumerator RunSkidShotComparisonRoutine()
		{
			results.Clear();
			waitTimeouts.Clear();
			metrics.Clear();
			directorProvisionedByUs = false;
			RCCP_SceneManager sm = RCCP_Singleton<RCCP_SceneManager>.Instance;
			car = sm != null ? sm.activePlayerVehicle : null;
			if (car == null || car.Inputs == null || car.Rigid == null)
			{
				Check("setup", false, "no player vehicle", "The scene has no active player vehicle.");
				WriteReport();
				yield break;
			}

			DisableAIForRun();
			EnsureDirector();
			probeWheels = car.AllWheelColliders;
			// Every exit from the try, including the yield break when StartReplay is refused, runs
			// the finally block, so the scene is restored and the report written.
			try
			{
				yield return WaitGameSeconds(1.5f, false);
				CollectAudioSources();
				float step = director.Buffer.StepSeconds;
				SkidSoundSampler sampler = new SkidSoundSampler();
				sampler.probe = this;
				// Gives the steps per pass; an 8 s drive at 0.02 s steps gives 400. Pass 0 (Chase)
				// and pass 1 (Auto) each get their own arrays of that length.
				sampler.steps = Mathf.RoundToInt(DRIVE_SECONDS / step);
				sampler.slip = new float[2][];
				sampler.playing = new bool[2][];
				sampler.loud = new bool[2][];
				sampler.audible = new bool[2][];
				for (int n = 0; n < 2; n++)
				{
					sampler.slip[n] = new float[sampler.steps];
					sampler.playing[n] = new bool[sampler.steps];
					sampler.loud[n] = new bool[sampler.steps];
					sampler.audible[n] = new bool[sampler.steps];
				}

				// The live drive, keyed by recorded frame.
				controlHandle = car.Inputs.AcquireControl(this, true);
				SetDrive(0f);
				sampler.probeStart = -1L;
				float realStart = Time.realtimeSinceStartup;
				while (Time.realtimeSinceStartup - realStart < 70f)
				{
					yield return waitFixed;
					// A negative currentFrame means no frame has been recorded yet. The first
					// non-negative frame becomes probeStart, and each later step is keyed by its
					// offset from it.
					long frame = director.currentFrame;
					if (frame < 0L)
						continue;
					if (sampler.probeStart < 0L)
						sampler.probeStart = frame;
					int index = (int)(frame - sampler.probeStart);
					if (index >= sampler.steps)
						break;
					// Sets the inputs for the end of the next step, at (index + 1) * step seconds.
					// The loop stops after the planned steps or after 70 s of real time.
					SetDrive((index + 1) * step);
				}

				ReleaseControl();
				if (director.StartReplay() != RCCP_ReplayStartResult.Started)
				{
					Check("replay-skid-shot-independent", false, "StartReplay refused: " + director.LastStartMessage, "The skid comparison could not start its replay.");
					yield break;
				}

				RCCP_ReplayDirector.ReplayShot[] shots = { RCCP_ReplayDirector.ReplayShot.Chase, RCCP_ReplayDirector.ReplayShot.Auto };
				for (sampler.p = 0; sampler.p < 2; sampler.p++)
				{
					director.SetPaused(true);
					director.SetPlaybackSpeed(1f);
					director.SelectShot(shots[sampler.p]);
					// Converts the absolute frame probeStart into seconds from the playback
					// window's start. With probeStart 1200, WindowStart 1000 and a 0.02 s step,
					// the seek goes to 4 s.
					director.Seek((sampler.probeStart - director.Playback.WindowStart) * step);
					// One frame passes while paused, so the seek and shot change apply before
					// playback resumes and sampling begins.
					yield return null;
					director.SetPaused(false);
					sampler.realStart = Time.realtimeSinceStartup;
					yield return RunReplaySteps(sampler.Sample(), "replay-skid-shot-independent", "the skid comparison replay physics step", 70f);
				}

				director.StopReplay();
				int audibleChase = 0, audibleAuto = 0, differ = 0, sampled = 0;
				for (int s = 0; s < sampler.steps; s++)
				{
					if (sampler.audible[0][s]) audibleChase++;
					if (sampler.audible[1][s]) audibleAuto++;
					// sampled counts steps where either pass saw positive slip. It appears only in
					// the message and does not affect the check.
					if (sampler.slip[0][s] > 0f || sampler.slip[1][s] > 0f) sampled++;
					if (sampler.audible[0][s] != sampler.audible[1][s]) differ++;
				}

				// Passes when Chase had at least one audible step and the passes disagree on no
				// more than a tenth of Chase's audible steps, with at least one allowed. 45
				// audible steps allow 4 mismatches; 5 allow 1.
				Check("replay-skid-shot-independent", audibleChase > 0 && differ <= Mathf.Max(1, audibleChase / 10),
					"skid audible steps: Chase=" + audibleChase + " Auto=" + audibleAuto + " differing=" + differ + " of " + sampler.steps + " (steps with slip sampled " + sampled + ", skid sources " + skidSources.Length + ")",
					"The replayed skid sound depends on the camera shot (it follows the camera's distance or the shot's time scale instead of the pinned wheels), or the drive provoked no audible skid.");
			}
			finally
			{
				RestoreAll();
				WriteReport();
			}
		}

		#endregion

		/// <summary>
		/// Forces the damage-snapshot budget down to 1 MB, drives the player car into a wall twice and
		/// checks that the car's own most recent snapshot survives eviction, that replay restores the
		/// pre-impact damage from it, and that the over-budget warning latch engaged.
		/// </summary>
		public void RunEvictionFloorExperiment() { StartCoroutine(RunEvictionFloorExperimentRoutine()); }

		IEnumerator RunEvictionFloorExperimentRoutine()
		{
			results.Clear();
			waitTimeouts.Clear();
			metrics.Clear();
			directorProvisionedByUs = false;
			RCCP_SceneManager sm = RCCP_Singleton<RCCP_SceneManager>.Instance;
			car = sm != null ? sm.activePlayerVehicle : null;
			if (car == null || car.Inputs == null || car.Rigid == null || car.Damage == null)
			{
				Check("experiment-setup", false, "no player vehicle / no RCCP_Damage",
					"The scene has no active player vehicle with a damage component.");
				WriteReport();
				yield break;
			}

			Debug.Log("RCCP_ReplayProbe: eviction-floor experiment on '" + car.name + "'");
			DisableAIForRun();
			EnsureDirector();

			// The current snapshot is captured only to report its size against the forced budget,
			// and the reference is dropped right after.
			RCCP_DamageData.RCCP_DamageSnapshot ownSnapshot = RCCP_DamageData.CaptureSnapshot(car);
			long ownSnapshotBytes = ownSnapshot != null ? ownSnapshot.ApproximateBytes : -1L;
			ownSnapshot = null;

			float savedBudget = director.damageSnapshotBudgetMB;
			director.damageSnapshotBudgetMB = 1f;
			RCCP_ReplayCapture capture = director.Capture;
			// The warning latch is a private field read by reflection. If the field is not found,
			// both warned values stay false and the check fails.
			FieldInfo warnField = typeof(RCCP_ReplayCapture).GetField("budgetExceededByFloorWarned",
				BindingFlags.Instance | BindingFlags.NonPublic);
			try
			{
				// WallImpactDrive leaves its result in wallEventFound and wallEventSnapshotId.
				// They are read right after each drive, before the next drive overwrites them.
				long firstStart = director.Buffer.NextFrame;
				yield return WallImpactDrive(firstStart, true);
				bool firstDamaged = wallEventFound;
				int firstSnapshotId = wallEventSnapshotId;
				// A snapshot id below 0 means no snapshot was attached, which counts as not alive.
				bool firstSnapshotAliveRightAfter = firstSnapshotId >= 0 && director.Capture.GetSnapshot(firstSnapshotId) != null;
				bool warnedAfterFirst = warnField != null && (bool)warnField.GetValue(capture);
				// The zone damage just before the second impact is what the replayed zones are
				// compared with.
				float[] preSecond = CopyZones(car);

				// Back the car away from the wall for the second impact.
				Vector3 back = -Vector3.ProjectOnPlane(car.transform.forward, Vector3.up).normalized;
				// Moves the car 8 m back along its horizontal facing and stops it. Two physics
				// steps then pass before the second drive.
				car.Rigid.position += back * 8f;
				car.Rigid.linearVelocity = Vector3.zero;
				car.Rigid.angularVelocity = Vector3.zero;
				yield return waitFixed;
				yield return waitFixed;

				long secondStart = director.Buffer.NextFrame;
				yield return WallImpactDrive(secondStart, false);
				bool secondDamaged = wallEventFound;
				int secondSnapshotId = wallEventSnapshotId;
				bool secondSnapshotAliveAfter = secondSnapshotId >= 0 && director.Capture.GetSnapshot(secondSnapshotId) != null;
				bool warnedAfterSecond = warnField != null && (bool)warnField.GetValue(capture);

				RCCP_ReplayStartResult start = director.StartReplay();
				float[] restoredZones = null;
				// Zones are read right after seeking to 0 s, and the replay is stopped only if it
				// started. Otherwise restoredZones stays null and restoredCorrectly is false.
				if (start == RCCP_ReplayStartResult.Started)
				{
					director.Seek(0f);
					restoredZones = CopyZones(car);
					director.StopReplay();
				}
				bool restoredCorrectly = restoredZones != null && ZonesEqual(restoredZones, preSecond);

				string detail = "car=" + car.name
					+ " ownSnapshotBytes=" + (ownSnapshotBytes / (1024f * 1024f)).ToString("F2") + " MB (budget forced to 1 MB, exceeds it)"
					+ " | impact 1: damaged=" + firstDamaged + " snapshotId=" + firstSnapshotId
					+ " aliveRightAfter=" + firstSnapshotAliveRightAfter + " floorWarned=" + warnedAfterFirst
					+ " | impact 2: damaged=" + secondDamaged + " snapshotId=" + secondSnapshotId
					+ " aliveAfter=" + secondSnapshotAliveAfter + " floorWarned=" + warnedAfterSecond
					+ " | replay result=" + start
					+ " restoredZonesAtStart=" + (restoredZones != null ? Zones(restoredZones) : "n/a")
					+ " vs pre-impact-2=" + Zones(preSecond)
					+ " restoredCorrectly=" + restoredCorrectly
					+ " | snapshotCount=" + capture.SnapshotCount
					+ " snapshotBytesRetained=" + (capture.SnapshotBytes / (1024f * 1024f)).ToString("F2") + " MB";
				// Both impacts must damage the car and keep their snapshots, and the replay must
				// restore the pre-second-impact zones. The latch must also have engaged after
				// either impact.
				Check("eviction-floor-holds",
					firstDamaged && secondDamaged && firstSnapshotAliveRightAfter && secondSnapshotAliveAfter && restoredCorrectly
						&& (warnedAfterFirst || warnedAfterSecond),
					detail,
					"The floor evicted a car's own most-recent snapshot despite it being the only one for that car, replay restore used the wrong (evicted/stale) snapshot, or WarnBudgetExceededByFloor's one-shot latch never engaged despite the retained floor snapshot alone exceeding the 1 MB budget.");
			}
			finally
			{
				director.damageSnapshotBudgetMB = savedBudget;
				RestoreAll();
			}
			// Reached only after the finally block has restored the budget and the scene.
			WriteReport();
		}

		public void RunSkidPacingExperiment(bool fixedPacing) { StartCoroutine(RunSkidPacingExperimentRoutine(fixedPacing, false)); }

		public void RunSkidPacingExperimentAssistsOff(bool fixedPacing) { StartCoroutine(RunSkidPacingExperimentRoutine(fixedPacing, true)); }

		/// <summary>Drive phase of physics step i: 0 before 4 s, 1 before 6 s, 2 before 7 s, 3 before 9 s, else 4.</summary>
		static int DrivePhase(int i, float dt)
		{
			// Classifies by the time at the end of the step. With dt = 0.25, step 14 ends at 3.75
			// s (phase 0) and step 15 at 4.0 s (phase 1).
			float t = (i + 1) * dt;
			if (t < 4f) return 0;
			if (t < 6f) return 1;
			if (t < 7f) return 2;
			if (t < 9f) return 3;
			return 4;
		}

		/// <summary>
		/// Samples step i: raw and filtered slip per wheel, whether any skid source is audible, the
		/// rendered frame the step ran in, and (for the first three runs) which stability assists engaged.
		/// </summary>
		void SamplePacing(float[] raw, float[] filtered, bool[] audible, int[] frameOf, bool[] valid, int i, int wheelCount)
		{
			// valid and frameOf let StepsPerFrame skip steps that were never sampled and group the
			// rest by rendered frame.
			valid[i] = true;
			frameOf[i] = Time.frameCount;
			for (int w = 0; w < wheelCount; w++)
			{
				RCCP_WheelCollider wheel = probeWheels[w];
				// Wheel values are stored flat with a stride of TRACK_MAX_WHEELS, so wheelCount
				// must not exceed it.
				int index = i * TRACK_MAX_WHEELS + w;
				WheelHit hit;
				// Raw slip is |forward| + |sideways| from the current ground hit. It is 0 when the
				// wheel is missing or has no ground contact.
				raw[index] = wheel != null && wheel.GetGroundHit(out hit)
					? Mathf.Abs(hit.forwardSlip) + Mathf.Abs(hit.sidewaysSlip) : 0f;
				filtered[index] = wheel != null ? wheel.TotalSlip : 0f;
			}

			bool anyAudible = false;
			for (int s = 0; s < skidSources.Length; s++)
			{
				AudioSource source = skidSources[s];
				// A source counts as audible only while it is active, playing and at volume 0.05
				// or above.
				if (source != null && source.isActiveAndEnabled && source.isPlaying && source.volume >= 0.05f)
					anyAudible = true;
			}
			audible[i] = anyAudible;

			// Engagement is tallied only for runs 0 to 2, with three counters each in ESP, TCS,
			// ABS order; run 2 uses entries 6, 7 and 8.
			if (pacingStability != null && pacingRun >= 0 && pacingRun < 3)
			{
				int baseIndex = pacingRun * 3;
				if (pacingStability.ESPEngaged) pacingEngaged[baseIndex]++;
				if (pacingStability.TCSEngaged) pacingEngaged[baseIndex + 1]++;
				if (pacingStability.ABSEngaged) pacingEngaged[baseIndex + 2]++;
			}
		}

		/// <summary>Histogram of how many consecutive valid physics steps ran in the same rendered frame.</summary>
		static string StepsPerFrame(int[] frameOf, bool[] valid, int steps)
		{
			// Buckets 1 to 4 count exact run lengths, bucket 5 collects runs of 5 or more, and
			// bucket 0 stays unused.
			int[] counts = new int[6];
			int i = 0;
			while (i < steps)
			{
				if (!valid[i])
				{
					i++;
					continue;
				}
				int run = 1;
				// Extends the run while the next step is valid and ran in the same rendered frame.
				// With frames 10, 10, 11, 11, 11 all valid, this records one 2-step frame and one
				// 3-step frame.
				while (i + run < steps && valid[i + run] && frameOf[i + run] == frameOf[i])
					run++;
				counts[Mathf.Min(run, 5)]++;
				i += run;
			}
			return "rendered frames with 1 step=" + counts[1] + ", 2=" + counts[2] + ", 3=" + counts[3]
				+ ", 4=" + counts[4] + ", 5+=" + counts[5];
		}

		/// <summary>
		/// Records one camera drive, then runs the gates in sequence. Each gate starts only after
		/// the previous nested coroutine has finished.
		/// </summary>
		IEnumerator RunCameraGates()
		{
			yield return RecordCameraDrive();
			yield return RunCameraSessionGates();
			yield return RunCameraClipModeGate();
			yield return RunCameraTvHandoverGate();
			yield return RunCameraNoCrashHijackGate();
			yield return RunCameraFollowsNewPlayerGate();
			yield return RunCameraTeardownGate();
		}
	}
}
