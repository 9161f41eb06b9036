/*
 * Builds the lab's feature list from delegates that take the context and read the player vehicle
 * at each call, so every entry follows the vehicle of the moment. Each entry pairs an availability
 * test, mostly a check that the vehicle and one of its modules exist, with getters, setters,
 * actions or status texts. Those getters, setters and texts dereference the vehicle and its module
 * without checks, so they rely on the entry's availability test having been true first. The
 * private helpers share those tests and the status texts among entries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The features of the lab, one entry per id the settings rows name. Each reads and sets the player vehicle's
    /// own values, and is available only while the vehicle has the module it needs.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public static class RCCP_FeatureLabCatalog
    {
        /// <summary>
        /// A new list of every entry, in the lab's order.
        /// </summary>
        public static List<RCCP_FeatureLabEntry> Build()
        {
            // A new list on every call, so a caller can reorder or change it without touching
            // another caller's copy.
            var entries = new List<RCCP_FeatureLabEntry>();
            const RCCP_FeatureLabCategory assists = RCCP_FeatureLabCategory.Assists;

            // All five assist entries share HasStability, so they all become unavailable together
            // when the vehicle has no stability module.
            entries.Add(new RCCP_FeatureLabToggle("abs", "ABS", assists, HasStability, c => c.V.Stability.ABS, (c, on) => c.V.Stability.ABS = on));
            entries.Add(new RCCP_FeatureLabToggle("esp", "ESP", assists, HasStability, c => c.V.Stability.ESP, (c, on) => c.V.Stability.ESP = on));
            entries.Add(new RCCP_FeatureLabToggle("tcs", "TCS", assists, HasStability, c => c.V.Stability.TCS, (c, on) => c.V.Stability.TCS = on));
            entries.Add(new RCCP_FeatureLabToggle("traction-helper", "Traction helper", assists, HasStability, c => c.V.Stability.tractionHelper, (c, on) => c.V.Stability.tractionHelper = on));
            entries.Add(new RCCP_FeatureLabSlider("traction-helper-strength", "Traction helper strength", assists, HasStability, 0f, 1f, "0.00", "", c => c.V.Stability.tractionHelperStrength, (c, v) => c.V.Stability.tractionHelperStrength = v));

            // The getter reads the engine's field directly, while the setter goes through
            // RCCP.SetEngine instead of writing it.
            entries.Add(new RCCP_FeatureLabToggle("engine-running", "Engine running", RCCP_FeatureLabCategory.Engine, HasEngine, c => c.V.Engine.engineRunning, (c, on) => RCCP.SetEngine(c.V, on)));
            entries.Add(new RCCP_FeatureLabSlider("engine-torque", "Maximum torque", RCCP_FeatureLabCategory.Engine, HasEngine, 100f, 1000f, "0", "Nm", c => c.V.Engine.maximumTorqueAsNM, (c, v) => c.V.Engine.maximumTorqueAsNM = v));
            // Reads the vehicle's own engineRPM rather than the engine module's, rounded to the
            // nearest whole number: 812.6 gives "813 rpm".
            entries.Add(new RCCP_FeatureLabReadout("engine-rpm", "Engine speed", RCCP_FeatureLabCategory.Engine, HasEngine, c => Mathf.RoundToInt(c.V.engineRPM) + " rpm"));

            // Only Manual reads as on; switching off always selects Automatic_DNRP, so any other
            // transmission type shows as off and is replaced if the toggle is turned on and off
            // again.
            entries.Add(new RCCP_FeatureLabToggle("gearbox-manual", "Manual gearbox", RCCP_FeatureLabCategory.Drivetrain, c => c.V && c.V.Gearbox, c => c.V.Gearbox.transmissionType == RCCP_Gearbox.TransmissionType.Manual, (c, on) => c.V.Gearbox.transmissionType = on ? RCCP_Gearbox.TransmissionType.Manual : RCCP_Gearbox.TransmissionType.Automatic_DNRP));

            entries.Add(new RCCP_FeatureLabSlider("aero-downforce", "Downforce", RCCP_FeatureLabCategory.PhysicsAero, c => c.V && c.V.AeroDynamics, 0f, 3f, "0.00", "", c => c.V.AeroDynamics.downForce, (c, v) => c.V.AeroDynamics.downForce = v));

            // Deflate and inflate share the FlatTires status, which counts deflated wheels: two of
            // four gives "2 flat".
            entries.Add(new RCCP_FeatureLabAction("wheels-deflate", "Deflate the tires", RCCP_FeatureLabCategory.Wheels, HasWheels, c => { foreach (RCCP_WheelCollider wheel in c.V.AllWheelColliders) wheel.Deflate(0f); }, FlatTires));
            entries.Add(new RCCP_FeatureLabAction("wheels-inflate", "Inflate the tires", RCCP_FeatureLabCategory.Wheels, HasWheels, c => { foreach (RCCP_WheelCollider wheel in c.V.AllWheelColliders) wheel.Inflate(); }, FlatTires));

            entries.Add(new RCCP_FeatureLabToggle("lights-low-beam", "Headlights", RCCP_FeatureLabCategory.Lights, c => c.V && c.V.Lights, c => c.V.Lights.lowBeamHeadlights, (c, on) => c.V.Lights.lowBeamHeadlights = on));

            // The status turns the overall damage ratio into a rounded percentage: 0.374 gives
            // "37% damage".
            entries.Add(new RCCP_FeatureLabAction("damage-repair", "Repair", RCCP_FeatureLabCategory.Damage, HasDamage, c => RCCP.Repair(c.V), c => Mathf.RoundToInt(c.V.Damage.GetOverallDamageRatio() * 100f) + "% damage"));

            // Availability checks the vehicle, its add-ons manager and the tank in turn; the
            // status turns the fill amount into a percentage, 0.5 giving "50%".
            entries.Add(new RCCP_FeatureLabAction("fuel-refill", "Refill the tank", RCCP_FeatureLabCategory.Systems, c => c.V && c.V.OtherAddonsManager && c.V.OtherAddonsManager.FuelTank, c => c.V.OtherAddonsManager.FuelTank.Refill(), c => Mathf.RoundToInt(c.V.OtherAddonsManager.FuelTank.fuelTankFillAmount * 100f) + "%"));
            // These two entries test only the settings instance, so they stay available with no
            // player vehicle.
            entries.Add(new RCCP_FeatureLabToggle("units-mph", "Miles per hour", RCCP_FeatureLabCategory.Systems, c => RCCP_Settings.Instance, c => RCCP_Settings.Instance.useMPH, (c, on) => RCCP_Settings.Instance.useMPH = on));
            entries.Add(new RCCP_FeatureLabToggle("mobile-controls", "On-screen controls", RCCP_FeatureLabCategory.Systems, c => RCCP_Settings.Instance, c => RCCP_Settings.Instance.mobileControllerEnabled, (c, on) => RCCP_Settings.Instance.mobileControllerEnabled = on));

            const RCCP_FeatureLabCategory systems = RCCP_FeatureLabCategory.Systems;
            entries.Add(new RCCP_FeatureLabReadout("recorder-mode", "Recorder", systems, HasRecorder, c => RecorderState(Recorder(c).mode)));
            entries.Add(new RCCP_FeatureLabAction("recorder-record", "Record a drive", systems, HasRecorder, c => Recorder(c).mode = RCCP_Recorder.RecorderMode.Record, c => Recorder(c).mode == RCCP_Recorder.RecorderMode.Record ? "Recording" : ""));
            // The length is the recorded input count times the current fixed step: 500 inputs at
            // 0.02 s give "10.0 s". With nothing recorded the status is empty.
            entries.Add(new RCCP_FeatureLabAction("recorder-replay", "Play the last drive", systems, HasRecorder, c => Recorder(c).mode = RCCP_Recorder.RecorderMode.Play, c => Recorder(c).recorded != null ? (Recorder(c).recorded.inputs.Length * Time.fixedDeltaTime).ToString("0.0") + " s" : ""));
            // No status delegate, so this entry describes itself as an empty string.
            entries.Add(new RCCP_FeatureLabAction("recorder-stop", "Stop the recorder", systems, HasRecorder, c => Recorder(c).mode = RCCP_Recorder.RecorderMode.Neutral));
            // Available only while a replay director is current.
            entries.Add(new RCCP_FeatureLabToggle("replay-open-at-current-moment", "Open the replay at the current moment", systems, c => RCCP_ReplayDirector.Current, c => RCCP_ReplayDirector.Current.openAtCurrentMoment, (c, on) => RCCP_ReplayDirector.Current.openAtCurrentMoment = on));

            return entries;
        }

        /// <summary>
        /// Shared by the recorder entries; it assumes HasRecorder held.
        /// </summary>
        private static RCCP_Recorder Recorder(RCCP_FeatureLabContext c) => c.V.OtherAddonsManager.Recorder;

        private static bool HasRecorder(RCCP_FeatureLabContext c) => c.V && c.V.OtherAddonsManager && c.V.OtherAddonsManager.Recorder;

        private static string RecorderState(RCCP_Recorder.RecorderMode mode)
        {
            // Record and Play get their own words; Neutral and any other mode read as "Idle".
            return mode == RCCP_Recorder.RecorderMode.Record ? "Recording" : mode == RCCP_Recorder.RecorderMode.Play ? "Playing" : "Idle";
        }

        private static bool HasStability(RCCP_FeatureLabContext c) => c.V && c.V.Stability;

        private static bool HasEngine(RCCP_FeatureLabContext c) => c.V && c.V.Engine;

        /// <summary>
        /// A vehicle whose wheel array is empty makes the wheel entries unavailable.
        /// </summary>
        private static bool HasWheels(RCCP_FeatureLabContext c) => c.V && c.V.AllWheelColliders.Length > 0;

        /// <summary>
        /// A damage module that is present but disabled also makes the repair unavailable.
        /// </summary>
        private static bool HasDamage(RCCP_FeatureLabContext c) => c.V && c.V.Damage && c.V.Damage.enabled;

        private static string FlatTires(RCCP_FeatureLabContext c)
        {
            int flat = 0;

            foreach (RCCP_WheelCollider wheel in c.V.AllWheelColliders)
            {
                if (wheel.deflated)
                    flat++;
            }

            return flat + " flat";
        }
    }
}
