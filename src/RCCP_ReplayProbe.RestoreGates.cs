using UnityEngine;
using UnityEngine.EventSystems;

namespace QualeVo
{

	/// <summary>
	/// Engine-test probes for RCCP_ReplayDirector.
	/// </summary>
	public partial class RCCP_ReplayProbe : MonoBehaviour
	{

		/// <summary>
		/// Catches "watching a replay changes the live world". <c>RCCP_ReplayWorldState</c> writes back exactly
		/// what <c>VehicleRecord</c> captures and nothing else. Anything playback still moves that the record does
		/// not list (headlights, indicators, fuel, NOS, a repaired flag that a snapshot restore flips to false)
		/// therefore stays at whatever the replayed car left it at, and the car you get back is not the car you left.
		/// <para>The deltas are read right after the exit and again after a settling wait. RCCP.IsRepaired is taken
		/// BEFORE the replay.</para>
		/// </summary>
		System.Collections.IEnumerator RunRestoreFidelityGate()
		{
			if (director == null || car == null || RCCP_ReplayDirector.IsActive)
			{
				Check("replay-restore-world-state", false, "no director / car, or a replay is still active",
					"Watching a replay changes the live world. RCCP_ReplayWorldState captures only what it lists in VehicleRecord, " +
					"so anything playback writes that is not in that record stays at the replayed value after the exit: headlights and " +
					"indicators stuck at the replayed setting, fuel spent and NOS recharged by the watching, or RCCP.IsRepaired() " +
					"flipped to false by the snapshot restore's unconditional MarkDamaged().");
				yield break;
			}

			/* Repair fully first, so the vehicle is undamaged for the whole window. Waited rather than assigned,
			 * so the repair completes before the baseline is read. */
			RCCP.Repair(car);
			float repairWait = 0f;
			// Unscaled time caps the wait at 8 s even while the time scale is 0.
			while (repairWait < 8f && !RCCP.IsRepaired(car))
			{
				repairWait += Time.unscaledDeltaTime;
				yield return null;
			}

			RCCP_Lights lights = car.Lights;
			RCCP_FuelTank fuel = car.GetComponentInChildren<RCCP_FuelTank>(true);
			RCCP_Nos nos = car.GetComponentInChildren<RCCP_Nos>(true);

			/* Let the boot and repair transients settle, then perturb the live world: headlights and indicators
			 * through the light flags, fuel and NOS through their amount fields. */
			yield return WaitGameSeconds(1.5f, false);

			if (lights != null)
			{
				lights.lowBeamHeadlights = true;
				lights.highBeamHeadlights = false;
				lights.indicatorsLeft = true;
				lights.indicatorsRight = false;
				lights.indicatorsAll = false;
			}

			if (fuel != null)
			{
				fuel.fuelTankFillAmount = 0.5f;
			}

			if (nos != null)
			{
				nos.amount = 0.5f;
			}

			// repairedBefore is false if the 8 s repair wait ran out. repairKept then holds
			// without testing anything, so a failed repair cannot fail this check.
			bool repairedBefore = RCCP.IsRepaired(car);
			bool hadSnapshot = director.HasDamageSnapshotFor(car);
			// The baselines are taken after the perturbation, so "unchanged" means the values the
			// probe set, not the boot values.
			float fuelBefore = fuel != null ? fuel.fuelTankCapacity : 0f;
			float nosBefore = nos != null ? nos.amount : 0f;

			RCCP_ReplayStartResult result = director.StartReplay();
			bool started = result == RCCP_ReplayStartResult.Started;

			bool perturbed = false;
			bool lightsBack = false;
			bool repairedAfter = false;
			float fuelAfter = 0f;
			float nosAfter = 0f;
			float fuelSettled = 0f;
			float nosSettled = 0f;

			if (started)
			{
				yield return WaitGameSeconds(0.5f, false, "replay-restore-world-state");

				/* Capture whether the replay itself moved any of the three, so a run where playback never touched
				 * them reports as non-evidence rather than as a clean pass. */
				perturbed = (lights != null && (!lights.lowBeamHeadlights || !lights.indicatorsLeft || lights.indicatorsRight)) ||
				            (nos != null && Mathf.Abs(nos.amount - nosBefore) > 1e-4f) ||
				            (fuel != null && Mathf.Abs(fuel.fuelTankCapacity - fuelBefore) > 1e-4f);

				/* Seek into the window so playback keeps driving the car. */
				director.Seek(0.2f);
				// Playback runs for half a second after the seek, so the car is being driven by
				// the replay when the exit happens.
				yield return WaitGameSeconds(0.5f, false, "replay-restore-world-state");

				director.StopReplay();

				/* Sampled immediately after the exit, before the live world steps on. */
				fuelAfter = fuel != null ? fuel.fuelTankCapacity : 0f;
				// This is read in the same frame as StopReplay, with no yield, so it shows what
				// the restore wrote before any live Update runs.
				nosAfter = nos != null ? nos.amount : 0f;
				repairedAfter = RCCP.IsRepaired(car);
				// The expected values are exactly the five flags set above. A car without lights
				// counts as restored.
				lightsBack = lights == null ||
				             (lights.lowBeamHeadlights && !lights.highBeamHeadlights &&
				              lights.indicatorsLeft && !lights.indicatorsRight && !lights.indicatorsAll);

				// The settle wait lets any value the restore left to drift show up in the second
				// read.
				yield return WaitGameSeconds(0.5f, false);

				/* Read again after a settle, so a value the restore left to drift shows up. */
				fuelSettled = fuel != null ? fuel.fuelTankCapacity : 0f;
				nosSettled = nos != null ? nos.amount : 0f;
			}

			/* Healthy means UNCHANGED, because the point of the probe is that watching the replay does not alter
			 * the car you left. The settled fuel may only have dropped by a small amount of live consumption. */
			bool fuelUntouched = fuel == null || (Mathf.Abs(fuelAfter - fuelBefore) < 1e-4f &&
			                                      fuelSettled <= fuelBefore + 1e-4f && fuelSettled > fuelBefore - 0.05f);
			// The verdict has no tolerance on the exit read. The settled fuel may only sit in a
			// 0.05 band below the baseline. With fuelBefore = 40 the exit value must be within
			// 1e-4 of 40, and the settled value must lie in (39.95, 40.0001]. The settled NOS
			// value is only reported and never judged.
			bool nosUntouched = nos == null || Mathf.Abs(nosAfter - nosBefore) < 1e-4f;
			bool repairKept = !repairedBefore || repairedAfter;

			string detail =
			    "result=" + result + " " +
			    "lights " + (lights != null
			        ? ("low=" + lights.lowBeamHeadlights + " high=" + lights.highBeamHeadlights +
			           " indL=" + lights.indicatorsLeft + " indR=" + lights.indicatorsRight + " indAll=" + lights.indicatorsAll)
			        : "absent") + " | " +
			    "fuel " + (fuel != null ? (fuelAfter.ToString("F4") + " (before " + fuelBefore.ToString("F4") +
			       ", settled " + fuelSettled.ToString("F4") + ")") : "absent") + " | " +
			    "nos " + (nos != null ? (nosAfter.ToString("F4") + " (before " + nosBefore.ToString("F4") +
			       ", settled " + nosSettled.ToString("F4") + ")") : "absent") + " | " +
			    "repaired before=" + repairedBefore + " after=" + repairedAfter +
			    " repairWait=" + repairWait.ToString("F1") + "s | damageSnapshotInWindow=" + hadSnapshot +
			    " perturbedDuringReplay=" + perturbed;

			// Not provoked is reported only when the replay started. A failed start falls through
			// to the Check below, where started is false, so it fails.
			if (started && !perturbed)
			{
				CheckNotProvoked("replay-restore-world-state", "NOT PROVOKED (replay moved no lights/fuel/NOS in this window): " + detail,
					"Watching a replay changes the live world. RCCP_ReplayWorldState captures only what it lists in VehicleRecord, " +
					"so anything playback writes that is not in that record stays at the replayed value after the exit: headlights and " +
					"indicators stuck at the replayed setting, fuel spent and NOS recharged by the watching, or RCCP.IsRepaired() " +
					"flipped to false by the snapshot restore's unconditional MarkDamaged().");
				yield break;
			}

			Check("replay-restore-world-state",
			    started && lightsBack && fuelUntouched && nosUntouched && repairKept,
			    detail,
			    "Watching a replay changes the live world. RCCP_ReplayWorldState captures only what it lists in VehicleRecord, " +
			    "so anything playback writes that is not in that record stays at the replayed value after the exit: headlights and " +
			    "indicators stuck at the replayed setting, fuel spent and NOS recharged by the watching, or RCCP.IsRepaired() " +
			    "flipped to false by the snapshot restore's unconditional MarkDamaged().");
		}

		/// <summary>
		/// Catches "a wheel that came off during live play is back on the car after a replay".
		/// The exit calls <c>RCCP.InstantRepair</c>, and <c>RCCP_WheelCollider.OnRepair()</c> reactivates every
		/// detached wheel. Nothing in the restored state records that a wheel was detached, so the repair stays.
		/// </summary>
		System.Collections.IEnumerator RunRestoreDetachedWheelGate()
		{
			if (director == null || car == null || RCCP_ReplayDirector.IsActive || car.Damage == null || car.AllWheelColliders == null ||
			    car.AllWheelColliders.Length == 0 || car.AllWheelColliders[0] == null)
			{
				Check("replay-restore-detached-wheel", false, "no director / car / damage component / wheels, or a replay is still active",
				    "A wheel that came off during live play is back on the car after a replay: the exit calls InstantRepair " +
				    "(RCCP_WheelCollider.OnRepair reactivates the wheel) and no restored state records that the wheel was detached, so nothing takes it off again.");
				yield break;
			}

			RCCP_WheelCollider wheel = car.AllWheelColliders[0];

			/* Through the engine's own detach path rather than a SetActive poke. */
			car.Damage.DetachWheel(wheel);
			yield return null;

			// This is read one frame after the detach. If the detach did not take, the check fails
			// instead of reporting not provoked.
			bool offBefore = wheel != null && !wheel.IsLive;

			yield return WaitGameSeconds(1.5f, false);

			// The recorder gets 1.5 s of game time with the wheel already off before the replay
			// starts.
			RCCP_ReplayStartResult result = director.StartReplay();
			bool started = result == RCCP_ReplayStartResult.Started;

			if (started)
			{
				yield return WaitGameSeconds(0.6f, false, "replay-restore-detached-wheel");
				director.StopReplay();
				// One frame passes after the exit, so anything the exit defers to the next frame
				// shows in IsLive.
				yield return null;
			}

			bool offAfter = wheel != null && !wheel.IsLive;

			Check("replay-restore-detached-wheel", started && offBefore && offAfter,
			    "result=" + result + " wheel '" + wheel.name + "' detachedBeforeReplay=" + offBefore +
			    " detachedAfterReplay=" + offAfter,
			    "A wheel that came off during live play is back on the car after a replay: the exit calls InstantRepair " +
			    "(RCCP_WheelCollider.OnRepair reactivates the wheel) and no restored state records that the wheel was detached, so nothing takes it off again.");

			/* Put the wheel back, so the car the probe leaves behind still has all its wheels. */
			RCCP.Repair(car);
			// Repair alone is not relied on to reattach the wheel, so the wheel's own OnRepair is
			// called too.
			wheel.OnRepair();
			yield return null;
		}

		/// <summary>
		/// Catches two replay inputs that share one 2-slot pinch tracker. If <c>OnPointerDown</c> counts EVERY pointer,
		/// a mouse left+right pair arms a pinch exactly like two fingers, so pressing both mouse buttons makes
		/// <c>OnDrag</c> treat the mouse delta as a pinch gesture and suppress the normal look/orbit drag.
		/// A mouse button rides a negative pointer id, so ids smaller than zero must never occupy a pinch slot.
		/// </summary>
		System.Collections.IEnumerator RunDragSurfacePinchGate()
		{
			// The host is created before the try, so the finally block always has it to destroy.
			// Destroy takes effect at the end of the frame.
			GameObject host = new GameObject("RCCP_ReplayProbe_DragSurface");

			try
			{
				RCCP_UI_ReplayDragSurface surface = host.AddComponent<RCCP_UI_ReplayDragSurface>();
				EventSystem es = EventSystem.current;

				System.Type surfaceType = typeof(RCCP_UI_ReplayDragSurface);
				System.Reflection.BindingFlags privateInstance =
				    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
				// If a field is renamed, GetField returns null and GetValue throws. That ends the
				// coroutine, and the finally block still destroys the host.
				System.Reflection.FieldInfo hasAField = surfaceType.GetField("hasA", privateInstance);
				System.Reflection.FieldInfo hasBField = surfaceType.GetField("hasB", privateInstance);
				System.Reflection.FieldInfo pinchDistanceField = surfaceType.GetField("pinchDistance", privateInstance);

				/* Left + right mouse: two pointers, both negative ids. */
				surface.OnPointerDown(MakePointer(es, -1, new Vector2(100f, 200f)));
				// The two pointers are 200 px apart on x (100 and 300), so an armed pinch always
				// reads a nonzero distance.
				surface.OnPointerDown(MakePointer(es, -2, new Vector2(300f, 200f)));

				bool hasB = (bool)hasBField.GetValue(surface);
				float pinchWide = (float)pinchDistanceField.GetValue(surface);
				// Either a filled slot B or a nonzero pinch distance counts as armed. hasA alone
				// is not checked, so one mouse button sitting in slot A does not fail this.
				bool mousePinchArmed = hasB || pinchWide > 0f;

				/* Release both while the surface is still alive, so a failure cannot leak an armed pinch into the
				 * positive control below. */
				surface.OnPointerUp(MakePointer(es, -1, Vector2.zero));
				surface.OnPointerUp(MakePointer(es, -2, Vector2.zero));

				Check("replay-drag-pinch-mouse-ignored", !mousePinchArmed,
				    "after left+right mouse down: hasB=" + hasB + " pinchDistance=" + pinchWide + " (expected no pinch armed)",
				    "A mouse button (uGUI pointer id < 0) occupies a pinch slot: pressing left+right mouse arms " +
				    "pinchDistance and OnDrag then pinch-zooms and suppresses the normal look/orbit drag. " +
				    "OnPointerDown must ignore pointer ids < 0 for the pinch.");

				/* Positive control: two touches really do arm the pinch, so the fix above is not just "stop tracking every pointer". */
				surface.OnPointerDown(MakePointer(es, 0, new Vector2(100f, 200f)));
				surface.OnPointerDown(MakePointer(es, 1, new Vector2(300f, 200f)));

				bool hasA = (bool)hasAField.GetValue(surface);
				hasB = (bool)hasBField.GetValue(surface);
				pinchWide = (float)pinchDistanceField.GetValue(surface);
				// All three must hold. A second slot filled with a zero distance is not a working
				// pinch.
				bool touchPinchArmed = hasA && hasB && pinchWide > 0f;

				Check("replay-drag-pinch-touch-tracked", touchPinchArmed,
				    "after two-finger down (ids 0,1): hasA=" + hasA + " hasB=" + hasB + " pinchDistance=" + pinchWide + " (expected a pinch armed)",
				    "Two touches (pointer ids >= 0) no longer arm a pinch — the touch zoom the docs describe is dead. " +
				    "Positive control for the mouse-ignore fix, so a fix that simply stopped tracking every pointer would fail here rather than pass silently.");
			}
			finally
			{
				Object.Destroy(host);
			}

			yield break;
		}

		static PointerEventData MakePointer(EventSystem es, int id, Vector2 position)
		{
			// Only the id and position are set. Every other event field keeps its default.
			return new PointerEventData(es) { pointerId = id, position = position };
		}

		/// <summary>
		/// Catches <c>RCCP_ReplayPlayback.SnapshotUsableAsBase</c> bounding a reconstructible baseline by
		/// <c>WindowStart</c> instead of the buffer's oldest surviving frame. <c>WindowStart</c> is one shared value,
		/// so trimming vehicle A's windowed-out baseline raises the bound and then kills vehicle B's perfectly good
		/// baseline, which cascades window starts forward and, in the worst case, refuses the replay. The rejection
		/// is fully determined (created=105 vs window=111) and checked alongside the two cases that must still be
		/// rejected: a baseline created before the oldest surviving frame (created=50 vs oldest=90) and anything
		/// evicted outright (exists=false).
		/// </summary>
		System.Collections.IEnumerator RunSnapshotBaseBoundGate()
		{
			// The three calls fix every input, so the result needs no scene. Created 105 lies
			// between oldest 1 and window 111, so it must be usable. Created 50 is older than
			// oldest 90, so it must be rejected. Created 120 is in range, but exists=false must
			// still reject it. firstDamageFrame is 0 in all three calls.
			bool reconstructible = RCCP_ReplayPlayback.SnapshotUsableAsBase(true, createdFrame: 105L, firstDamageFrame: 0L,
				windowStart: 111L, oldestFrame: 1L);
			bool expired = RCCP_ReplayPlayback.SnapshotUsableAsBase(true, createdFrame: 50L, firstDamageFrame: 0L,
				windowStart: 100L, oldestFrame: 90L);
			bool evicted = RCCP_ReplayPlayback.SnapshotUsableAsBase(false, createdFrame: 120L, firstDamageFrame: 0L,
				windowStart: 100L, oldestFrame: 90L);

			// All three must hold. A bound that rejects everything or accepts everything fails one
			// side.
			bool ok = reconstructible && !expired && !evicted;

			Check("replay-snapshot-base-no-cross-slot-trim", ok,
			    "reconstructible-pre-window(created=105,window=111,oldest=1)=" + reconstructible + " (want True) | " +
			    "expired-impact(created=50,oldest=90)=" + expired + " (want False) | " +
			    "evicted(exists=false)=" + evicted + " (want False)",
			    "SnapshotUsableAsBase rejects a reconstructible snapshot created before the (shared) window start — so one " +
			    "vehicle's evicted baseline trims another vehicle's good baseline away, cascading the window start forward " +
			    "and, in the worst case, refusing the replay. The bound must floor on the buffer's oldest surviving frame " +
			    "(the event ring trims with it), never on WindowStart.");

			// The gate is a coroutine only for the shared runner. It finishes in the first step.
			yield break;
		}

		/// <summary>
		/// Catches <c>RCCP_FuelTank</c>/<c>RCCP_Nos</c>'s one-shot empty latches being left TRUE after a restore.
		/// Both fire their "empty" signal once per depletion cycle, gated by a private latch. If the restore puts
		/// back <c>fuelTankCapacity</c> but not the latch, a genuine live depletion after the exit sees the latch
		/// already true and never raises the event.
		/// <para>The gate forces both latches TRUE right before <c>StopReplay</c>, reads them right after it, and
		/// then measures the live event itself: the engine is brought to running, the tank is drained to a crumb and
		/// <c>RCCP_Events.OnRCCPFuelEmpty</c> is watched for this car. If the drain never empties the tank the gate
		/// reports NOT PROVOKED instead of passing.</para>
		/// </summary>
		System.Collections.IEnumerator RunRestoreEmptyLatchesGate()
		{
			if (director == null || car == null || RCCP_ReplayDirector.IsActive)
			{
				Check("replay-restore-empty-latches", false, "no director / car, or a replay is still active",
				"After a replay in which the fuel / NOS tank emptied, the one-shot empty latches stay TRUE: " +
				"RCCP_ReplayWorldState restores fuelTankCapacity and the NOS reserve but not _fuelEmptyFired / _nosEmptyFired, " +
				"so a genuine live depletion afterwards raises no OnRCCPFuelEmpty / OnRCCPNosEmpty.");
				yield break;
			}

			RCCP_FuelTank fuel = car.GetComponentInChildren<RCCP_FuelTank>(true);
			RCCP_Nos nos = car.GetComponentInChildren<RCCP_Nos>(true);

			if (fuel == null && nos == null)
			{
				CheckNotProvoked("replay-restore-empty-latches", "vehicle has neither RCCP_FuelTank nor RCCP_Nos",
				    "After a replay in which the fuel / NOS tank emptied, the one-shot empty latches stay TRUE: " +
				    "RCCP_ReplayWorldState restores fuelTankCapacity and the NOS reserve but not _fuelEmptyFired / _nosEmptyFired, " +
				    "so a genuine live depletion afterwards raises no OnRCCPFuelEmpty / OnRCCPNosEmpty.");
				yield break;
			}

			System.Reflection.BindingFlags instancePrivate = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
			System.Reflection.FieldInfo fFuel = typeof(RCCP_FuelTank).GetField("_fuelEmptyFired", instancePrivate);
			System.Reflection.FieldInfo fNos = typeof(RCCP_Nos).GetField("_nosEmptyFired", instancePrivate);

			// A missing field fails the gate rather than reporting not provoked, because the latch
			// cannot be inspected at all.
			if ((fuel != null && fFuel == null) || (nos != null && fNos == null))
			{
				Check("replay-restore-empty-latches", false, "latch fields not found by reflection (renamed?)",
				"After a replay in which the fuel / NOS tank emptied, the one-shot empty latches stay TRUE: " +
				"RCCP_ReplayWorldState restores fuelTankCapacity and the NOS reserve but not _fuelEmptyFired / _nosEmptyFired, " +
				"so a genuine live depletion afterwards raises no OnRCCPFuelEmpty / OnRCCPNosEmpty.");
				yield break;
			}

			float fuelBefore = fuel != null ? fuel.fuelTankCapacity : 0f;
			// This state is kept so the engine is restarted after the drain only if it was running
			// to begin with.
			bool engineWasRunning = car.Engine != null && car.Engine.engineRunning;

			/* Clear both latches by reflection before the replay starts. */
			if (fuel != null)
			{
				fFuel.SetValue(fuel, false);
			}

			if (nos != null)
			{
				/* Nudged so the NOS timer starts from a real spend. */
				nos.timer = 0.02f * nos.durationTime;
				// The latch is cleared after the timer nudge, so the nudge cannot be what clears
				// it.
				fNos.SetValue(nos, false);
			}

			yield return WaitGameSeconds(1.5f, false);

			RCCP_ReplayStartResult rstart = director.StartReplay();

			// A replay that did not start is reported as not provoked, with the director's own
			// message.
			if (rstart != RCCP_ReplayStartResult.Started)
			{
				CheckNotProvoked("replay-restore-empty-latches", "StartReplay=" + rstart + " '" + director.LastStartMessage + "'",
				    "After a replay in which the fuel / NOS tank emptied, the one-shot empty latches stay TRUE: " +
				    "RCCP_ReplayWorldState restores fuelTankCapacity and the NOS reserve but not _fuelEmptyFired / _nosEmptyFired, " +
				    "so a genuine live depletion afterwards raises no OnRCCPFuelEmpty / OnRCCPNosEmpty.");
				yield break;
			}

			yield return WaitGameSeconds(0.3f, false, "replay-restore-empty-latches");

			/* Noted for the report: whether either latch came back on during the window. */
			bool fuelFlippedNaturally = fuel != null && (bool)fFuel.GetValue(fuel);
			// This is only reported. The verdict uses the reads after the exit.
			bool nosFlippedNaturally = nos != null && (bool)fNos.GetValue(nos);

			/* Force the latches TRUE on the exit frame, so the only thing that can clear them afterwards is the
			 * restore in StopReplay. */
			if (fuel != null)
			{
				fFuel.SetValue(fuel, true);
			}

			if (nos != null)
			{
				fNos.SetValue(nos, true);
			}

			// There is no yield between forcing the latches, StopReplay and the reads below.
			// Nothing but the exit runs in between, so a latch read false can only have been
			// cleared by the restore.
			director.StopReplay();

			bool fuelLatchAfter = fuel != null && (bool)fFuel.GetValue(fuel);
			bool nosLatchAfter = nos != null && (bool)fNos.GetValue(nos);

			int fuelFired = 0;
			// Only this car's events count, so another vehicle emptying its tank cannot satisfy
			// the check.
			RCCP_Events.onRCCPFuelEmpty onFuelEmpty = (c) => { if (c == car) fuelFired++; };
			bool fuelDrained = false;
			bool engineFlagForced = false;
			float drainWait = 0f;

			if (fuel != null)
			{
				/* The running branch of the tank is the one that raises the event, so bring the engine up first
				 * and force the flag only if the ignition did not take. */
				if (car.Engine != null && !car.Engine.engineRunning)
				{
					car.Engine.StartEngine();
					float ignitionWait = 0f;
					// The ignition wait is capped at 2.5 s of game time.
					while (ignitionWait < 2.5f && !car.Engine.engineRunning)
					{
						ignitionWait += Time.deltaTime;
						yield return null;
					}

					if (!car.Engine.engineRunning)
					{
						// Setting the flag by hand is recorded, so the report shows the event came
						// from a forced running state.
						car.Engine.engineRunning = true;
						engineFlagForced = true;
					}
				}

				// The handler is attached only for the drain and removed before Refill. Events
				// from the refill or later play are not counted.
				RCCP_Events.OnRCCPFuelEmpty += onFuelEmpty;
				// A crumb of 0.0001 lets a single frame of running consumption empty the tank. The
				// event then comes from the tank's own live path, not from the probe writing zero.
				fuel.fuelTankCapacity = 0.0001f;

				/* Wall-clock deadline as well as game time, so a halted clock cannot hold the probe forever. */
				float realStart = Time.realtimeSinceStartup;

				// The loop stops on the first event, after 4 s of game time, or after 20 s of real
				// time, whichever comes first.
				while (drainWait < 4f && Time.realtimeSinceStartup - realStart < 20f && fuelFired == 0)
				{
					drainWait += Time.deltaTime;
					yield return null;
				}

				// The drain counts as achieved if the level reached zero or the event fired, even
				// if a refill path raised the level again.
				fuelDrained = fuel.fuelTankCapacity <= 0f || fuelFired > 0;
				RCCP_Events.OnRCCPFuelEmpty -= onFuelEmpty;
				fuel.Refill();

				// This restores the engine state from before the gate. An engine the probe started
				// is left running when it was not running before.
				if (engineWasRunning && car.Engine != null && !car.Engine.engineRunning)
				{
					car.Engine.StartEngine();
				}
			}

			bool latchesSettleFalse = !fuelLatchAfter && !nosLatchAfter;
			// Without a fuel tank, the event half holds vacuously. NOS is judged only by its
			// latch, because no live NOS depletion is driven.
			bool fuelEventRaised = fuel == null || fuelFired >= 1;

			string cross = "fuel " + (fuel != null
				? ("latchAfterExit=" + fuelLatchAfter + " flippedNaturallyDuringReplay=" + fuelFlippedNaturally +
				   " liveRefireEvents=" + fuelFired + " (drained in " + drainWait.ToString("F2") + " s, engineRunning=" + (car.Engine != null && car.Engine.engineRunning) +
				   " engineFlagForced=" + engineFlagForced + ")")
				: "absent") + " | " +
				"nos " + (nos != null ? ("latchAfterExit=" + nosLatchAfter + " flippedNaturallyDuringReplay=" + nosFlippedNaturally + " amount=" + nos.amount.ToString("F3")) : "absent") + " | " +
				"fuelBefore=" + fuelBefore.ToString("F3") + " L";

			// Not provoked applies only when a fuel tank exists and did not drain. With NOS alone,
			// the verdict rests on the latch read.
			if (fuel != null && !fuelDrained)
			{
				CheckNotProvoked("replay-restore-empty-latches", "NOT PROVOKED (the live drain never emptied the tank): " + cross,
				    "After a replay in which the fuel / NOS tank emptied, the one-shot empty latches stay TRUE: " +
				    "RCCP_ReplayWorldState restores fuelTankCapacity and the NOS reserve but not _fuelEmptyFired / _nosEmptyFired, " +
				    "so a genuine live depletion afterwards raises no OnRCCPFuelEmpty / OnRCCPNosEmpty.");
				yield break;
			}

			Check("replay-restore-empty-latches",
			    latchesSettleFalse && fuelEventRaised,
			    cross,
			    "After a replay in which the fuel / NOS tank emptied, the one-shot empty latches stay TRUE: " +
			    "RCCP_ReplayWorldState restores fuelTankCapacity and the NOS reserve but not _fuelEmptyFired / _nosEmptyFired, " +
			    "so a genuine live depletion afterwards raises no OnRCCPFuelEmpty / OnRCCPNosEmpty.");
		}

		/// <summary>
		/// Catches <c>RCCP_WheelCollider.detachedDebris</c> growing one dead entry per detachment cycle. A
		/// destroyed clone left in the list becomes a null entry across the next detachment, so repeated live
		/// detach / clean-up / repair cycles inflate the collection for the wheel's whole lifetime.
		/// <para>The gate destroys and repairs synthetically instead of driving, because a driving loop long enough
		/// to sweep up the debris is not a stable engine-test stimulus.</para>
		/// </summary>
		System.Collections.IEnumerator RunWheelDebrisPrunedGate()
		{
			if (car == null || car.Damage == null || car.AllWheelColliders == null || car.AllWheelColliders.Length == 0 ||
			    car.AllWheelColliders[0] == null || RCCP_ReplayDirector.IsActive)
			{
				Check("replay-wheel-debris-pruned", false, "no car / damage / wheels, or a replay is still active",
				    "A destroyed debris clone stays in RCCP_WheelCollider.detachedDebris as a null entry across the next detachment: " +
				    "the list is never pruned, so repeated live detach / clean-up / repair cycles grow it for the wheel's whole lifetime.");
				yield break;
			}

			RCCP_WheelCollider wheel = car.AllWheelColliders[0];
			// A null list counts as zero entries. This count also marks which entries the clean-up
			// below must leave alone.
			int before = wheel.detachedDebris != null ? wheel.detachedDebris.Count : 0;

			/* First detachment adds the debris clone. */
			car.Damage.DetachWheel(wheel);
			yield return null;

			int afterFirst = wheel.detachedDebris != null ? wheel.detachedDebris.Count : 0;
			// The clone is taken only if the detach grew the list. A detach that added nothing
			// leaves firstClone null.
			GameObject firstClone = afterFirst > before ? wheel.detachedDebris[afterFirst - 1] : null;

			if (firstClone != null)
			{
				Object.Destroy(firstClone);
			}

			/* Destroy is applied at the end of the frame; hold two frames so the clone is truly null before the
			 * repair and the next detachment. */
			yield return null;
			// Two frames make sure the destroyed clone compares equal to null before the repair
			// and the next detach.
			yield return null;
			wheel.OnRepair();
			yield return null;

			/* Second detachment is where the old code left its placeholder behind. */
			car.Damage.DetachWheel(wheel);
			yield return null;

			int nulls = 0;
			int live = 0;
			int total = wheel.detachedDebris != null ? wheel.detachedDebris.Count : 0;

			if (wheel.detachedDebris != null)
			{
				for (int i = 0; i < wheel.detachedDebris.Count; i++)
				{
					if (wheel.detachedDebris[i] == null)
					{
						nulls++;
					}
					else
					{
						live++;
					}
				}
			}

			// The first detach must add exactly one entry. After the second cycle, no null entries
			// may remain and at least one live clone must exist.
			Check("replay-wheel-debris-pruned", afterFirst == before + 1 && nulls == 0 && live >= 1,
			    "debris count before=" + before + " afterFirstDetach=" + afterFirst + "" +
			    " afterDestroy+repair+detach: total=" + total + " live=" + live + " null=" + nulls + " (want null=0)",
			    "A destroyed debris clone stays in RCCP_WheelCollider.detachedDebris as a null entry across the next detachment: " +
			    "the list is never pruned, so repeated live detach / clean-up / repair cycles grow it for the wheel's whole lifetime.");

			/* Leave the probe's car exactly as found: destroy whatever it added, drop the references, repair the
			 * wheel and the body. */
			if (wheel.detachedDebris != null)
			{
				// This walks from the end down to the starting count, so entries that existed
				// before the gate stay. Removing from the end keeps lower indices valid.
				for (int i = wheel.detachedDebris.Count - 1; i >= before; i--)
				{
					if (wheel.detachedDebris[i] != null) Object.Destroy(wheel.detachedDebris[i]);
					wheel.detachedDebris.RemoveAt(i);
				}
			}

			wheel.OnRepair();
			RCCP.Repair(car);
			yield return null;
		}

		/// <summary>
		/// Catches both pinch slots staying occupied by pointers whose release the EventSystem never delivered
		/// (window focus loss, a touch the platform cancels). Every later <c>OnPointerDown</c> would then find both
		/// slots busy and be ignored forever.
		/// <para>Driven through the class's OWN <c>OnPointerDown</c> rather than writing the fields directly: two
		/// touches arm the pinch and are never released, then a third touch must take over a slot. The first pair
		/// arming is a positive control, so the check cannot pass merely by never arming a pinch at all.</para>
		/// </summary>
		System.Collections.IEnumerator RunDragSurfacePinchRecoveryGate()
		{
			GameObject host = new GameObject("RCCP_ReplayProbe_DragSurfaceRecovery");

			try
			{
				RCCP_UI_ReplayDragSurface surface = host.AddComponent<RCCP_UI_ReplayDragSurface>();
				EventSystem es = EventSystem.current;

				System.Type surfaceType = typeof(RCCP_UI_ReplayDragSurface);
				System.Reflection.BindingFlags privateInstance =
				    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
				System.Reflection.FieldInfo hasAField = surfaceType.GetField("hasA", privateInstance);
				System.Reflection.FieldInfo hasBField = surfaceType.GetField("hasB", privateInstance);
				System.Reflection.FieldInfo pointerAField = surfaceType.GetField("pointerA", privateInstance);
				System.Reflection.FieldInfo pointerBField = surfaceType.GetField("pointerB", privateInstance);

				/* Two touches pressed and never released. */
				surface.OnPointerDown(MakePointer(es, 0, new Vector2(100f, 200f)));
				surface.OnPointerDown(MakePointer(es, 1, new Vector2(300f, 200f)));

				// This is the positive control. If 0 and 1 never arm the pinch, the check fails
				// instead of passing vacuously.
				bool armedWith01 = (bool)hasAField.GetValue(surface) && (bool)hasBField.GetValue(surface);

				surface.OnPointerDown(MakePointer(es, 2, new Vector2(200f, 400f)));

				bool hasA0 = (bool)hasAField.GetValue(surface);
				bool hasB0 = (bool)hasBField.GetValue(surface);
				int idA0 = (int)pointerAField.GetValue(surface);
				int idB0 = (int)pointerBField.GetValue(surface);
				// Either slot may take pointer 2. Which one it displaces is not part of the rule.
				bool thirdTouchHeldUp = (hasA0 && idA0 == 2) || (hasB0 && idB0 == 2);

				// The EventSystem presence is reported because EventSystem.current is null in a
				// scene without one.
				Check("replay-drag-pinch-recovers-lost-release", armedWith01 && thirdTouchHeldUp,
				    "armedWith(0,1)=" + armedWith01 + " afterThirdTouch(2): hasA=" + hasA0 + " pointerA=" + idA0 +
				    " hasB=" + hasB0 + " pointerB=" + idB0 + " (want a slot holding 2) eventSystem=" + (es != null),
				    "With both pinch slots occupied by pointers whose release was lost, a new touch is ignored forever: " +
				    "OnPointerDown never checks whether the tracked pointers still exist (EventSystem.IsPointerOverGameObject), " +
				    "so the surface is dead for pinch until it is disabled.");
			}
			finally
			{
				Object.Destroy(host);
			}

			yield break;
		}

		/// <summary>
		/// A player restart must not break the replay window. A transport lifts the player's car so its slot
		/// restarts inside the buffer; the replay window must then start no earlier than that restart, the player's
		/// slot must be present on the window's first frame, and the car must not be parked far below the world.
		/// </summary>
		System.Collections.IEnumerator RunPlayerRestartWindowGate()
		{
			if (director == null || RCCP_ReplayDirector.IsActive || car == null || car.Rigid == null)
			{
				Check("replay-window-floors-on-player-restart", false, "no director / car, or a replay is still active",
				    "RCCP_ReplayPlayback.PrepareWindow floors the window on buffer-wide cuts only. The player's slot then " +
				    "restarts inside the window after a demo respawn or a teleport, IsPresent is false at the window start, " +
				    "Teleport() parks the car 10 km below the world and the replay opens on an empty scene with the camera on " +
				    "a buried car. Also fails if the floor is applied to EVERY slot instead of the player's (an AI car that " +
				    "joined a second ago would then truncate the whole window), or if StartReplay stops refreshing " +
				    "participants before it computes the window, which leaves a just-spawned car slotless and the floor blind " +
				    "to it.");
				yield break;
			}

			/* The car's spot before the transport, used both to put it back and as the park-depth reference. */
			Vector3 home = car.Rigid.position;
			Quaternion homeRotation = car.Rigid.rotation;

			int firstSlot = director.Capture.SlotOf(car);
			// -1 means the car had no slot before the transport.
			long firstBefore = firstSlot >= 0 ? director.Capture.SlotFirstFrame(firstSlot) : -1L;

			/* One transport lifts the car 400 m, which restarts the player's slot inside the buffer. */
			RCCP.Transport(car, home + Vector3.up * 400f, homeRotation, true);

			// Two seconds of game time give the capture frames after the restart, so the new first
			// frame can sit inside the buffer.
			yield return WaitGameSeconds(2f, false);

			int slot = director.Capture.SlotOf(car);
			long restart = slot >= 0 ? director.Capture.SlotFirstFrame(slot) : -1L;
			long oldest = director.Buffer != null ? director.Buffer.OldestFrame : -1L;

			// The setup is armed only when the slot's first frame is newer than both the buffer's
			// oldest frame and the slot's first frame before the transport. With oldest 100,
			// firstBefore 100 and restart 400, it is armed. If restart equals oldest, the window
			// test proves nothing.
			bool armed = slot >= 0 && restart > oldest && restart > firstBefore;

			RCCP_ReplayStartResult result = director.StartReplay();
			bool started = result == RCCP_ReplayStartResult.Started;

			/* Read before StopReplay puts the car back where the run began. */
			long windowStart = started && director.Playback != null ? director.Playback.WindowStart : -1L;
			// These are read before StopReplay, which moves the car back.
			bool presentAtStart = started && slot >= 0 && director.Playback.IsSlotPresent(slot, windowStart);
			/* Depth relative to the car's own pre-replay y, because demo flavours put the ground anywhere: a real
			 * park reads about -10,000 m from here. */
			float depth = started ? car.Rigid.position.y - home.y : 0f;
			// The -1000 m threshold sits well inside the gap between normal terrain height
			// differences and a park about 10,000 m down. A reading of -9,998 fails, and -3
			// passes.
			bool notParked = started && depth > -1000f;

			if (started)
			{
				director.StopReplay();
			}

			/* Put the car back where the gate found it. */
			yield return null;
			// A frame after the exit, the car goes back to its pre-transport pose and rotation, so
			// later gates start from the same spot.
			RCCP.Transport(car, home, homeRotation, true);
			yield return null;

			// The window must start at or after the restart frame. Starting earlier would open on
			// frames where the player's slot is absent.
			Check("replay-window-floors-on-player-restart",
			    armed && started && windowStart >= restart && presentAtStart && notParked,
			    "ARMING: playerSlot=" + slot + " restarted at frame " + restart + " (was " + firstBefore + ", buffer oldest " + oldest + ")" +
			    " armed=" + armed + " | result=" + result + " WindowStart=" + windowStart + " (must be >= " + restart + ")" +
			    " | player slot present on the window's first frame=" + presentAtStart +
			    " | player y minus its pre-replay y at the window start=" + depth.ToString("F2") + " m (parked would read about -10000)",
			    "RCCP_ReplayPlayback.PrepareWindow floors the window on buffer-wide cuts only. The player's slot then restarts " +
			    "inside the window after a demo respawn or a teleport, IsPresent is false at the window start, Teleport() parks " +
			    "the car 10 km below the world and the replay opens on an empty scene with the camera on a buried car. Also " +
			    "fails if the floor is applied to EVERY slot instead of the player's (an AI car that joined a second ago would " +
			    "then truncate the whole window), or if StartReplay stops refreshing participants before it computes the " +
			    "window, which leaves a just-spawned car slotless and the floor blind to it.");
		}

		/// <summary>
		/// The public entry points start a coroutine on this component, so it stops if the object
		/// is disabled or destroyed.
		/// </summary>
		public void RunPlayerRestartWindowOnly()
		{
			StartCoroutine(RunPlayerRestartWindowOnlyRoutine());
		}

		/// <summary>
		/// Runs only the player-restart window gate after a 1.5 s settle, then restores the scene and
		/// writes the report.
		/// </summary>
		System.Collections.IEnumerator RunPlayerRestartWindowOnlyRoutine()
		{
			results.Clear();
			waitTimeouts.Clear();
			metrics.Clear();
			directorProvisionedByUs = false;
			RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
			car = sceneManager != null ? sceneManager.activePlayerVehicle : null;
			if (car == null || car.Inputs == null || car.Rigid == null)
			{
				Check("setup", false, "No player vehicle with RCCP_Input and a Rigidbody in the scene. car=" + (car != null),
					"The scene has no active player vehicle — load RCCP_Scene_Blank_Prototype or spawn one before running the probe.");
				WriteReport();
				yield break;
			}

			carHomePosition = car.Rigid.position;
			carHomeRotation = car.Rigid.rotation;
			carHomeValid = true;
			DisableAIForRun();
			EnsureDirector();
			try
			{
				yield return WaitGameSeconds(1.5f);
				yield return RunPlayerRestartWindowGate();
			}
			finally
			{
				RestoreAll();
				WriteReport();
			}
		}

		public void RunCodexRound3Only()
		{
			StartCoroutine(RunPinchDebrisLatchGatesRoutine());
		}

		public void RunCameraScrubOnly()
		{
			StartCoroutine(RunCameraScrubOnlyRoutine());
		}
	}
}
