/*
 * Runs probe suites as coroutines. Each run resets the result collections and requires an active
 * player vehicle with inputs and a Rigidbody. It then disables AI, ensures a director, waits 1.5
 * game seconds and runs its gates, with restore and report in a finally block. RunReplaySteps
 * wraps a game-time wait with a timeout gate. Two trigger components follow: one scales a car's
 * linear damping with its speed while the car is inside, and the other deflates wheels positioned
 * inside its box.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace QualeVo {


	#region RCCP_ReplayProbe
	public partial class RCCP_ReplayProbe : MonoBehaviour {

		/// <summary>
		/// Overlays an int on the same four bytes as a float, so writing value exposes its IEEE 754
		/// bit pattern in bits without numeric conversion.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		struct FloatBits {
			[FieldOffset(0)] public float value;
			[FieldOffset(0)] public int bits;
		}

		/// <summary>
		/// Plain value record of time scale, audio pause, kinematic, lock and gate flags, a
		/// collision filter, a pair-ignore flag and three positions.
		/// </summary>
		struct WorldSnapshot {
			public bool active;
			public float timeScale;
			public bool audioPause;
			public bool carKinematic;
			public bool otherKinematic;
			public bool propKinematic;
			public bool carLocked;
			public bool otherLocked;
			public bool carGate;
			public bool otherGate;
			public int carFilter;
			public bool pairIgnored;
			public Vector3 carPosition;
			public Vector3 otherPosition;
			public Vector3 propPosition;
		}

		IEnumerator RunUIRoutine() {
			results.Clear();
			waitTimeouts.Clear();
			metrics.Clear();
			// Reset happens before the vehicle check, so a failed setup reports only its own
			// check.
			directorProvisionedByUs = false;

			car = RCCP_SceneManager.Instance ? RCCP_SceneManager.Instance.activePlayerVehicle : null;
			if (!car || !car.Inputs || !car.Rigid) {
				Check("setup", false, "No player vehicle with RCCP_Input and a Rigidbody in the scene. car=" + (car != null),
					"The scene has no active player vehicle — load RCCP_Scene_Blank_Prototype or spawn one before running the probe.");
				// The run ends before AI or director are touched, so there is nothing to restore.
				WriteReport();
				yield break;
			}

			DisableAIForRun();
			EnsureDirector();

			// The finally block restores state and writes the report whenever the try block exits,
			// including by an exception raised in this iterator.
			try {
				yield return WaitGameSeconds(1.5f);

				yield return RunUIGates();
			} finally {
				RestoreAll();
				WriteReport();
			}
		}
		IEnumerator RunEdgeCaseRoutine() {
			results.Clear();
			waitTimeouts.Clear();
			metrics.Clear();
			directorProvisionedByUs = false;

			car = RCCP_SceneManager.Instance ? RCCP_SceneManager.Instance.activePlayerVehicle : null;
			if (!car || !car.Inputs || !car.Rigid) {
				Check("setup", false, "No player vehicle with RCCP_Input and a Rigidbody in the scene. car=" + (car != null),
					"The scene has no active player vehicle — load RCCP_Scene_Blank_Prototype or spawn one before running the probe.");
				WriteReport();
				yield break;
			}

			// Stores the car's starting pose; of the two routines, only this one sets
			// carHomeValid.
			carHomePosition = car.Rigid.position;
			carHomeRotation = car.Rigid.rotation;
			carHomeValid = true;
			DisableAIForRun();
			EnsureDirector();

			try {
				yield return WaitGameSeconds(1.5f);

				yield return RunEdgeCaseGates();
			} finally {
				RestoreAll();
				WriteReport();
			}
		}
		IEnumerator RunReplaySteps(float seconds, bool hold, string gate) {
			float start = Time.time;
			if (gate == null) { yield return WaitGameSeconds(seconds, hold); yield break; }
			// With a gate name, the wait is delegated with a timeout of seconds * 4 + 5, so 2
			// seconds gives 13.
			yield return RunReplaySteps(WaitGameSeconds(seconds, hold), gate, "replay game time to advance", seconds * 4f + 5f);
			// Time.time is scaled game time, so if less than the requested seconds passed, the
			// wait is treated as not completed and a timeout is recorded.
			if (gate != null && Time.time - start < seconds) RecordWaitTimeout(gate, "replay game time to advance", seconds * 4f + 5f);
		}
	}
	#endregion

	#region RCCP_SpeedLimiter — Raises drag on cars inside the trigger in proportion to their speed
	[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/Misc/RCCP Speed Limiter")]
	public class RCCP_SpeedLimiter : RCCP_GenericComponent {

		/// <summary>
		/// Holds each car's damping from before it entered, so restoring uses the original value.
		/// </summary>
		[System.NonSerialized] readonly Dictionary<RCCP_CarController, float> defaultDrags = new Dictionary<RCCP_CarController, float>();

		void OnTriggerStay(Collider other) {

			RCCP_CarController CarController = other.GetComponentInParent<RCCP_CarController>();
			if (!CarController) return;
			// Only the first stay stores the damping; later calls would capture the already raised
			// value.
			if (!defaultDrags.ContainsKey(CarController)) defaultDrags.Add(CarController, CarController.Rigid.linearDamping);
			// Recomputed every physics step: at absoluteSpeed 100 damping becomes 2, and at 0 it
			// becomes 0.
			CarController.Rigid.linearDamping = .02f * CarController.absoluteSpeed;

		}

		void OnTriggerExit(Collider other) {

			RCCP_CarController CarController = other.GetComponentInParent<RCCP_CarController>();
			if (!CarController) return;
			if (defaultDrags.TryGetValue(CarController, out float Default)) {

				CarController.Rigid.linearDamping = Default;
				defaultDrags.Remove(CarController);

			}

		}

		// Restore saved drag on component disable — without this, a car inside the trigger keeps .02 * absoluteSpeed.
		void OnDisable() {

			foreach (var kv in defaultDrags) {
				if (kv.Key != null && kv.Key.Rigid != null) kv.Key.Rigid.linearDamping = kv.Value;
			}
			defaultDrags.Clear();

		}

	}
	#endregion

	#region RCCP_SpikeStrip — Flattens intersected tires
	[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/Misc/RCCP Spikestrip")]
	public class RCCP_SpikeStrip : RCCP_GenericComponent {

		private BoxCollider col;

		void Awake() {

			// Needs a BoxCollider on the same object; col stays null without one.
			TryGetComponent(out col);
			col.isTrigger = true;

		}

		void OnTriggerStay(Collider other) {

			// Unity still sends trigger messages to disabled behaviours, so the enabled flag is
			// checked here.
			if (!enabled)
				return;

			var CarController = other.GetComponentInParent<RCCP_CarController>();

			if (!CarController)
				return;

			for (int i = 0; i < CarController.AllWheelColliders.Length; i++) {
				// Tests the wheel's transform position against the collider's axis-aligned world
				// bounds, not the tire's volume.
				if (col.bounds.Contains(CarController.AllWheelColliders[i].transform.position)) {
					CarController.AllWheelColliders[i].Deflate();

					// These damage flags are set again on every step a wheel stays inside.
					if (CarController.Damage) {
						CarController.Damage.deformingNow = true;
						CarController.Damage.deformed = false;
						CarController.Damage.repairNow = false;
						CarController.Damage.MarkDamaged();
					}
				}
			}

		}

	}

	#endregion

}
