using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {

    /// <summary>
    /// Turns the body damage data into running damage.
    ///
    /// Reads the data RCCP_Damage already produces. No new detection is added. Four things, each separately toggled:
    ///   - Engine loss: the zone end that holds the engine loses power as it is crushed. A broken radiator lets that end overheat over time. Reads zone health through RCCP_Damage, so it needs trackZoneHealth on.
    ///   - Steering misalignment: a wheel pushed out of position bends its steering. It reads wheel damage directly, so it works with or without trackZoneHealth.
    ///   - Staged deflation: a badly damaged wheel starts to leak, then goes flat over RCCP_WheelCollider.Deflate. Reads wheel damage directly, so it works with or without trackZoneHealth.
    ///   - Fire: a smashed engine end catches fire after it stays at its lowest band for a while, and a fire that keeps burning stops the engine.
    ///
    /// This addon only ever reads damage data; it never drives visual damage.
    /// </summary>
    [DefaultExecutionOrder(-8)]
    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/Addons/RCCP Damage Mechanics")]
    [MovedFrom(true, "", null, null)]
    public class RCCP_DamageMechanics : RCCP_Component {

        [Tooltip("If on, the engine loses power as the end that holds the engine takes damage. When the radiator is broken, the engine overheats and loses more power. This setting needs Track damage by area on the Damage component.")]
        public bool engineDamage = true;

        [Tooltip("Sets how much engine power stays at each level of damage. The horizontal axis is the condition of the engine end (left wrecked, right undamaged). The vertical axis is the power (top is full power). By default, a wrecked engine still gives 40% of its power.")]
        public AnimationCurve healthToTorqueCurve = AnimationCurve.Linear(0f, 0.4f, 1f, 1f);

        [Tooltip("Sets which end of the vehicle holds the engine. Damage to that end weakens the engine, breaks the radiator and can start a fire. The amount of engine smoke also follows the condition of that end. The smoke position is a separate setting (Smoke position on the Particles component). Use Front for most vehicles and Rear for rear-engine vehicles.")]
        public RCCP_DamageZone engineZone = RCCP_DamageZone.Front;

        [Tooltip("Sets the condition of the engine end below which the radiator breaks and the engine starts to heat up. A higher value means a small hit is enough. A lower value means only a serious crash breaks the radiator. At 0.5, the engine end is half wrecked. Typical range: 0.3–0.6.")]
        [Range(0f, 1f)]
        public float overheatHealthThreshold = 0.5f;

        [Tooltip("Sets how long a vehicle with a broken radiator takes to overheat fully. Heat increases only while the engine runs. Heating by RPM makes the heating faster or slower. Typical range: 30–90.")]
        [Min(1f)]
        public float overheatBuildTime = 60f;

        [Tooltip("Sets how fast the engine heats up at each RPM. The horizontal axis goes from Idle RPM (left) to Max RPM (right). A higher curve gives faster heating. By default, the rate is 0.1 at idle, 1 at half range and 2 at Max RPM.")]
        public AnimationCurve rpmToHeatRateCurve = new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(0.5f, 1f), new Keyframe(1f, 2f));

        [Tooltip("Sets how long a hot engine takes to cool fully. Cooling starts when the engine stops, or when the condition of the engine end increases above Radiator breaks below. A repair of the vehicle resets the heat at once. Typical range: 30–60.")]
        [Min(1f)]
        public float overheatCoolTime = 45f;

        [Tooltip("Sets how much more power a fully overheated engine loses, in addition to the crash damage. At 0.3, the engine loses up to another 30% of its power. 0 = overheating costs no power. Typical range: 0.2–0.4.")]
        [Range(0f, 1f)]
        public float overheatTorqueFade = 0.3f;

        [Tooltip("If on, a wheel pushed out of position also bends its steering, so the vehicle pulls to one side. The player must steer against the pull. This setting uses wheel damage, so Track damage by area is not necessary. Maximum damage must be above 0.")]
        [Space]
        public bool steeringMisalignment = true;

        [Tooltip("Sets the largest toe error, in degrees, for a wrecked corner. A higher value gives a strong pull after a crash. A lower value gives a slight pull. Typical range: 2–4.")]
        [Range(0f, 10f)]
        public float maxToeError = 3f;

        [Tooltip("Sets how the pull increases as a wheel moves farther out of position. The horizontal axis goes from an undamaged wheel (left) to a wheel moved as far as Maximum damage (right). The top of the curve is the full pull (Max toe error). By default, the curve is a straight line.")]
        public AnimationCurve offsetToToeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        [Tooltip("If on, a badly damaged wheel starts to leak, and its tire goes flat during the next few seconds. If off, wheel damage does not make tires flat. This setting uses wheel damage, so Track damage by area is not necessary.")]
        [Space]
        public bool stagedDeflation = true;

        [Tooltip("Sets how far a wheel must move out of position before the tire starts to leak, as a fraction of Maximum damage. A higher value gives a flat tire only on a wrecked corner. A lower value gives a flat tire on most hits. Typical range: 0.4–0.7.")]
        [Range(0f, 1f)]
        public float leakThreshold = 0.5f;

        [Tooltip("Sets how long a leaking tire takes to go fully flat. A higher value gives the player time to drive to a safe place. 0 = the tire goes flat at once. Typical range: 5–15.")]
        [Min(0f)]
        public float slowLeakDuration = 10f;

        [Tooltip("Sets how much a flat wheel model wobbles as it turns, in degrees. A higher value gives a wobble that is easy to see. 0 = no wobble. The wobble is visual only. Typical range: 1–3.")]
        [Range(0f, 10f)]
        public float wobbleAmplitude = 1.5f;

        [Tooltip("Sets the drag torque of a flat tire, which pulls the vehicle toward that corner. A higher value makes a flat tire hard to drive on. Below about 5 km/h, the drag decreases to zero, so a flat tire never holds a parked vehicle in place. Typical range: 30–80.")]
        [Min(0f)]
        public float deflatedBrakeDrag = 50f;

        [Tooltip("If on, a wrecked engine end catches fire, and the fire stops the engine if the vehicle is not repaired in time. This setting needs Track damage by area on the Damage component.")]
        [Space]
        public bool fireDamage = true;

        [Tooltip("Sets the condition of the engine end at or below which a fire can start. A lower value means only a wrecked vehicle burns. Typical range: 0.1–0.2.")]
        [Range(0f, 1f)]
        public float fireHealthThreshold = 0.15f;

        [Tooltip("Sets how long the engine end must stay at or below Catches fire below before the fire starts. A higher value gives more warning. 0 = the fire starts at once. Typical range: 2–5.")]
        [Min(0f)]
        public float fireIgnitionDelay = 3f;

        [Tooltip("Sets how long the fire burns before it stops the engine. A repair ends the fire. If the fire stopped the engine, the repair starts the engine again. Typical range: 15–30.")]
        [Min(1f)]
        public float fireToEngineDeathTime = 20f;

        [Tooltip("Sets the condition of the engine end above which a fire stops by itself. Keep this value above Catches fire below. The gap between the two values stops the fire from starting and stopping again and again. A full repair always ends the fire. Typical range: 0.3–0.4.")]
        [Range(0f, 1f)]
        public float fireExtinguishHealthThreshold = 0.35f;

        [Tooltip("If on, RCCP recalculates the vehicle inertia each time a wheel or a part comes off, so a vehicle without its hood handles differently. If off, the inertia stays as configured.")]
        [Space]
        public bool recomputeInertiaOnDetach = false;

        /// <summary>
        /// True while the engine end is burning.
        /// </summary>
        public bool IsOnFire { get; private set; }

        /// <summary>
        /// 0..1 within the fire phase. Rises while the fire burns, so a fire visual can read it as its intensity. 0 while no fire.
        /// </summary>
        public float FireIntensity01 { get; private set; }

        /// <summary>
        /// 0..1 heat of the engine — 0 cool, 1 overheated. Rises while a broken radiator lets the engine run, falls otherwise. Kept at 0 while engine damage is off.
        /// </summary>
        public float EngineHeat01 { get; private set; }

        float fireIgnitionTimer = 0f;
        float fireTimer = 0f;
        bool fireDeathApplied = false;
        bool engineKilledByFire = false;
        bool warnedNoDamage = false;
        bool warnedNoZoneTracking = false;
        bool warnedNoMaximumDamage = false;

        // Wheels whose leak this addon has already opened, so each opens its leak exactly once. Indexed by wheel array position.
        bool[] leakTriggered;

        #region Lifecycle
        public override void OnEnable() {

            base.OnEnable();

            RCCP_Events.OnRCCPRepaired += OnVehicleRepaired;

            RCCP_Events.OnRCCPPartDetached += OnPartDetached;

            RCCP_Events.OnRCCPWheelDetached += OnWheelDetached;

        }

        public override void OnDisable() {

            base.OnDisable();

            RCCP_Events.OnRCCPRepaired -= OnVehicleRepaired;

            RCCP_Events.OnRCCPPartDetached -= OnPartDetached;

            RCCP_Events.OnRCCPWheelDetached -= OnWheelDetached;

            // Pooled cars are enabled and disabled rather than destroyed, so applied engine and wheel state must not outlive the addon.
            NeutralizeHooks();

        }

        /// <summary>
        /// Drops the state this addon has applied: engine power and heat, steering toe, wheel wobble and any engine stop raised by fire.
        /// </summary>
        void NeutralizeHooks() {

            IsOnFire = false;
            FireIntensity01 = 0f;
            EngineHeat01 = 0f;

            fireIgnitionTimer = 0f;
            fireTimer = 0f;

            // Clearing the flags lets each damaged wheel start a fresh leak after re-enabling.
            if (leakTriggered != null)
                System.Array.Clear(leakTriggered, 0, leakTriggered.Length);

            // Runs before the CarController check so the fire flags clear even when the controller
            // is gone; the restart itself is then skipped.
            RestartEngineIfKilled();

            if (CarController == null)
                return;

            if (CarController.Engine != null)
                CarController.Engine.damageTorqueMultiplier = 1f;

            if (CarController.AllWheelColliders != null) {

                for (int i = 0; i < CarController.AllWheelColliders.Length; i++) {

                    RCCP_WheelCollider wheel = CarController.AllWheelColliders[i];

                    if (wheel == null)
                        continue;

                    wheel.damageSteerBias = 0f;
                    wheel.deflationWobble = 0f;

                }

            }

        }
        #endregion

        #region Update
        void FixedUpdate() {

            if (CarController == null)
                return;

            RCCP_Damage carDamage = CarController.Damage;

            if (carDamage == null) {

                if (!warnedNoDamage) {

                    warnedNoDamage = true;
                    Debug.LogWarning("RCCP_DamageMechanics on '" + CarController.transform.name + "' needs an RCCP_Damage component (with Track Zone Health enabled) — idling.");

                    // Called only on the first missed step; later steps return early while the
                    // warning flag stays set.
                    NeutralizeHooks();

                }

                return;

            }

            // Reset so a removed and re-added Damage component warns again and neutralizes again.
            warnedNoDamage = false;

            // Engine loss and fire read zone health, so they need RCCP_Damage.trackZoneHealth. Warn once when one of them is on but tracking is off.
            if (!carDamage.trackZoneHealth && (engineDamage || fireDamage) && !warnedNoZoneTracking) {

                warnedNoZoneTracking = true;
                Debug.LogWarning("RCCP_DamageMechanics on '" + CarController.transform.name + "' has engine damage and/or fire enabled, but RCCP_Damage.trackZoneHealth is off — those two read zone health and will see a fully healthy engine zone. Steering misalignment and staged deflation are unaffected.");

            }

            // The wheel based settings normalize against maximumDamage, so they stay inert at 0.
            if (carDamage.maximumDamage <= 0f && (steeringMisalignment || stagedDeflation) && !warnedNoMaximumDamage) {

                warnedNoMaximumDamage = true;
                Debug.LogWarning("RCCP_DamageMechanics on '" + CarController.transform.name + "' has steering misalignment and/or staged deflation enabled, but RCCP_Damage.maximumDamage is 0 — both normalize wheel displacement against it, so both stay inert. Set a positive maximumDamage (default 0.75) to use them.");

            }

            // Read once and shared, so engine loss and fire see the same health value in a step.
            float engineZoneHealth = carDamage.GetZoneHealth(engineZone);

            // Engine loss runs before fire, so the power multiplier is set even on the step the
            // fire stops the engine.
            UpdateEngineDamage(engineZoneHealth);
            UpdateSteeringMisalignment(carDamage);
            UpdateStagedDeflation(carDamage);
            UpdateFire(engineZoneHealth);

        }

        /// <summary>
        /// Maps the engine-end zone health onto engine power (healthToTorqueCurve), then runs the overheat model: a broken radiator lets a running engine heat up and lose more power.
        /// </summary>
        void UpdateEngineDamage(float health) {

            RCCP_Engine engine = CarController.Engine;

            if (engine == null)
                return;

            // While off, the multiplier is forced back to 1 every step, so toggling at runtime
            // restores power at once.
            if (!engineDamage) {

                engine.damageTorqueMultiplier = 1f;
                EngineHeat01 = 0f;
                return;

            }

            float torque;

            // The comparison is strict, so health exactly at overheatHealthThreshold counts as an
            // intact radiator and cools.
            if (engine.engineRunning && health < overheatHealthThreshold) {

                // Position of the current RPM inside the idle..max RPM range.
                float rpmRange = engine.maxEngineRPM - engine.minEngineRPM;
                // A zero or negative RPM range would divide by zero or flip the scale, so it is
                // treated as idle.
                float rpm01 = rpmRange > 0f ? Mathf.Clamp01((engine.engineRPM - engine.minEngineRPM) / rpmRange) : 0f;

                // A negative curve value never cools the engine here.
                float heatRate = Mathf.Max(0f, rpmToHeatRateCurve.Evaluate(rpm01));

                // With the default 60 s build time at half range (rate 1), heat climbs about 1/60
                // per second and reaches 1 in about 60 s; at Max RPM (rate 2) it takes about 30 s,
                // at idle (rate 0.1) about 600 s.
                EngineHeat01 = Mathf.Clamp01(EngineHeat01 + Time.fixedDeltaTime * heatRate / overheatBuildTime);

            } else {

                // Cooling runs whenever the engine is off or the zone is at or above the
                // threshold, at a fixed rate with no RPM term; with the default 45 s, a fully hot
                // engine drops to 0 in 45 s.
                EngineHeat01 = Mathf.Clamp01(EngineHeat01 - Time.fixedDeltaTime / overheatCoolTime);

            }

            torque = healthToTorqueCurve.Evaluate(health);
            torque *= 1f - (EngineHeat01 * overheatTorqueFade);

            // Clamp01 also caps the product at 1, so a curve key above 1 never gives more than
            // full power; below 0 the multiplier is held at 0. Example with defaults: health 0
            // gives 0.4, and full heat gives 0.4 * (1 - 0.3) = 0.28.
            engine.damageTorqueMultiplier = Mathf.Clamp01(torque);

        }

        /// <summary>
        /// Turns the per-wheel damage offset into a steering toe error on each RCCP_WheelCollider. The player must steer against the pull to drive straight.
        /// </summary>
        void UpdateSteeringMisalignment(RCCP_Damage damage) {

            RCCP_WheelCollider[] wheels = CarController.AllWheelColliders;

            if (wheels == null)
                return;

            float maximumDamage = damage.maximumDamage;

            for (int i = 0; i < wheels.Length; i++) {

                if (wheels[i] == null)
                    continue;

                // Visual only mode moves no collider, so there is nothing to bend.
                if (!steeringMisalignment || damage.wheelDamageMode == RCCP_Damage.WheelDamageMode.VisualOnly || maximumDamage <= 0f) {

                    wheels[i].damageSteerBias = 0f;
                    continue;

                }

                float offset = damage.GetWheelDamageOffset(i);

                // Normalize against maximumDamage.
                float normalized = Mathf.Clamp01(offset / maximumDamage);
                // With defaults, an offset of half maximumDamage gives 0.5 * 3 = 1.5 degrees of
                // toe.
                float toe = offsetToToeCurve.Evaluate(normalized) * maxToeError;

                // Sideways displacement of the wheel, when the damage data covers this index.
                float deflectionX = 0f;
                // Both arrays are checked against the index because the wheel array and the damage
                // data arrays can differ in length; uncovered wheels get sign 0.
                if (damage.damagedWheelData != null && i < damage.damagedWheelData.Length &&
                    damage.originalWheelData != null && i < damage.originalWheelData.Length) {

                    deflectionX = damage.damagedWheelData[i].wheelPosition.x - damage.originalWheelData[i].wheelPosition.x;

                }

                // Direction of the pull; near zero offset there is no direction, so the toe becomes zero.
                float sign = offset > Mathf.Epsilon ? Mathf.Clamp(deflectionX / offset, -1f, 1f) : 0f;

                wheels[i].damageSteerBias = toe * sign;

            }

        }

        /// <summary>
        /// Turns badly damaged wheels into flat tires. Past the leak threshold, a slow leak deflates the tire over slowLeakDuration through RCCP_WheelCollider.Deflate. Once flat, drag is applied. Lightly damaged wheels stay inert.
        /// </summary>
        void UpdateStagedDeflation(RCCP_Damage damage) {

            RCCP_WheelCollider[] wheels = CarController.AllWheelColliders;

            if (wheels == null)
                return;

            float maximumDamage = damage.maximumDamage;

            // Reallocated when the wheel count changes, which drops any open leak flags; a new
            // leak can then be started again for a wheel that is already flat.
            if (leakTriggered == null || leakTriggered.Length != wheels.Length)
                leakTriggered = new bool[wheels.Length];

            // The drag ramps out below five km/h, so a flat tire stops the vehicle instead of holding it in place on a slope.
            float speedFactor = Mathf.Clamp01(CarController.absoluteSpeed / 5f);

            for (int i = 0; i < wheels.Length; i++) {

                if (wheels[i] == null)
                    continue;

                // Wobble follows the toggle, not the flat state, so turning the setting off takes the wobble away too.
                wheels[i].deflationWobble = stagedDeflation ? wobbleAmplitude : 0f;

                // Visual only touches no collider, so the wheel has no flattened state.
                if (!stagedDeflation || damage.wheelDamageMode == RCCP_Damage.WheelDamageMode.VisualOnly) {

                    leakTriggered[i] = false;
                    continue;

                }

                float damageRatio = maximumDamage > 0f ? Mathf.Clamp01(damage.GetWheelDamageOffset(i) / maximumDamage) : 0f;

                // A tire starts its slow leak the moment the wheel's damage proportion reaches the threshold. The flag clears once the proportion drops below it again, so the next qualifying hit can leak again.
                if (damageRatio > 0f && damageRatio >= leakThreshold) {

                    // Deflate is called once per crossing; calling it every step while the ratio
                    // stays high would restart the leak each frame.
                    if (!leakTriggered[i]) {

                        leakTriggered[i] = true;
                        wheels[i].Deflate(slowLeakDuration);

                    }

                } else
                    leakTriggered[i] = false;

                // Drag bites only while the wheel is actually flat.
                if (wheels[i].deflated && deflatedBrakeDrag > 0f && speedFactor > 0f)
                    wheels[i].AddBrakeTorque(deflatedBrakeDrag * wheels[i].deflationT * speedFactor);

            }

        }

        /// <summary>
        /// Lights the engine-end fire after that end stays at its lowest band for a while, then stops the engine if it is still burning after fireToEngineDeathTime. A recovery above the extinguish band ends the fire.
        /// </summary>
        void UpdateFire(float engineZoneHealth) {

            if (!fireDamage) {

                IsOnFire = false;
                FireIntensity01 = 0f;
                fireIgnitionTimer = 0f;
                fireTimer = 0f;
                RestartEngineIfKilled();
                return;

            }

            if (!IsOnFire) {

                // Health of exactly 1 never ignites, so a threshold of 1 cannot set an undamaged
                // vehicle on fire.
                if (engineZoneHealth < 1f && engineZoneHealth <= fireHealthThreshold) {

                    fireIgnitionTimer += Time.fixedDeltaTime;

                    if (fireIgnitionTimer >= fireIgnitionDelay) {

                        IsOnFire = true;
                        fireTimer = 0f;
                        RCCP_Events.Event_OnRCCPCaughtFire(CarController);

                    }

                } else
                    fireIgnitionTimer = 0f;

                // Returning here means the fire timer starts counting on the step after ignition.
                return;

            }

            // The extinguish band lets a partial recovery put the fire out without a full repair.
            if (engineZoneHealth > Mathf.Max(fireHealthThreshold, fireExtinguishHealthThreshold)) {

                IsOnFire = false;
                FireIntensity01 = 0f;
                fireIgnitionTimer = 0f;
                fireTimer = 0f;
                RestartEngineIfKilled();
                return;

            }

            fireTimer += Time.fixedDeltaTime;
            FireIntensity01 = Mathf.Clamp01(fireTimer / fireToEngineDeathTime);

            // fireDeathApplied stays false if the engine was already off, so a fire that keeps
            // burning tries again each step and stops the engine if the player starts it.
            if (!fireDeathApplied && fireTimer >= fireToEngineDeathTime)
                fireDeathApplied = KillEngine();

        }

        /// <summary>
        /// Stops the engine through RCCP_CarController.KillEngine. Returns whether the engine was running and is now stopped by the fire; an engine that was already off is left alone, so a later restart never starts a car the fire did not stop.
        /// </summary>
        bool KillEngine() {

            if (CarController == null)
                return false;

            // With no Engine component the kill still goes through, since only a known stopped
            // engine is skipped.
            if (CarController.Engine != null && !CarController.Engine.engineRunning)
                return false;

            engineKilledByFire = true;
            CarController.KillEngine();

            return true;

        }

        /// <summary>
        /// Clears the fire-kill flags and starts the engine again, but only when the fire is what stopped it — the player's own key-off is never overridden.
        /// </summary>
        void RestartEngineIfKilled() {

            // Cleared even when the fire did not stop the engine, so a new fire can stop it again
            // later.
            fireDeathApplied = false;

            // Only a stop this addon caused is undone; an engine the player turned off stays off.
            if (!engineKilledByFire)
                return;

            engineKilledByFire = false;

            if (CarController != null)
                CarController.StartEngine();

        }
        #endregion

        #region Repair
        void OnVehicleRepaired(RCCP_CarController repairedVehicle) {

            // The event is global, so repairs of other vehicles are ignored.
            if (repairedVehicle != CarController)
                return;

            // Heat drops to 0 at once rather than cooling over overheatCoolTime.
            EngineHeat01 = 0f;

            IsOnFire = false;
            FireIntensity01 = 0f;

            fireIgnitionTimer = 0f;
            fireTimer = 0f;

            // Full power straight away, instead of waiting for overheatCoolTime.
            if (CarController.Engine != null)
                CarController.Engine.damageTorqueMultiplier = 1f;

            RestartEngineIfKilled();

        }
        #endregion

        #region Detach
        void OnPartDetached(RCCP_CarController vehicle, RCCP_DetachablePart part) {

            // Part and wheel events are global; only this vehicle's detachments are handled.
            if (vehicle != CarController)
                return;

            if (!recomputeInertiaOnDetach)
                return;

            if (CarController.AeroDynamics != null)
                CarController.AeroDynamics.RecomputeInertia();

        }

        void OnWheelDetached(RCCP_CarController vehicle, RCCP_WheelCollider wheel) {

            if (vehicle != CarController)
                return;

            if (!recomputeInertiaOnDetach)
                return;

            if (CarController.AeroDynamics != null)
                CarController.AeroDynamics.RecomputeInertia();

        }
        #endregion

    }

}
