using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The vehicle's own input recorder, older than the replay director: in Record mode it keeps the vehicle's controls
    /// of each physics step, and in Play mode it drives the vehicle with the kept controls again from the start, then
    /// returns to Neutral. The Replay input plays the last recording or stops it. While it records or plays, the replay
    /// director does not start.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Recorder : RCCP_Component
    {
        public enum RecorderMode
        {
            Neutral,
            Play,
            Record,
            Idle = Neutral
        }

        /// <summary>
        /// One recorded drive: the vehicle's controls of each physics step.
        /// </summary>
        [Serializable]
        public class RecordedClip
        {
            public string recordName = "New Record";
            public RCCP_Inputs[] inputs = new RCCP_Inputs[0];
        }

        [Tooltip("The last recorded drive, played in Play mode.")]
        public RecordedClip recorded;

        private RecorderMode currentMode = RecorderMode.Neutral;
        private readonly List<RCCP_Inputs> recording = new List<RCCP_Inputs>();
        private int playIndex;

        /// <summary>
        /// What the recorder does now. Leaving Record keeps the drive as the recording; entering Play starts it from the
        /// first step; leaving Play gives the controls back.
        /// </summary>
        public RecorderMode mode
        {
            get => currentMode;
            set
            {
                if (value == currentMode)
                    return;

                if (currentMode == RecorderMode.Record)
                    recorded = new RecordedClip { inputs = recording.ToArray() };
                else if (currentMode == RecorderMode.Play && CarController && CarController.Inputs)
                    CarController.Inputs.DisableOverrideInputs();

                currentMode = value;
                recording.Clear();
                playIndex = 0;
            }
        }

        public override void OnEnable()
        {
            base.OnEnable();
            RCCP_InputManager.OnReplay += OnReplay;
        }

        public override void OnDisable()
        {
            base.OnDisable();
            RCCP_InputManager.OnReplay -= OnReplay;
            mode = RecorderMode.Neutral;
        }

        private void OnReplay()
        {
            if (!CarController || RCCP_SceneManager.Instance.activePlayerVehicle != CarController)
                return;

            mode = currentMode == RecorderMode.Play ? RecorderMode.Neutral : RecorderMode.Play;
        }

        private void FixedUpdate()
        {
            RCCP_CarController car = CarController;

            if (!car)
                return;

            if (currentMode == RecorderMode.Record)
            {
                recording.Add(new RCCP_Inputs
                {
                    throttleInput = car.throttleInput_P,
                    brakeInput = car.brakeInput_P,
                    steerInput = car.steerInput_P,
                    handbrakeInput = car.handbrakeInput_P,
                    clutchInput = car.clutchInput_P,
                    nosInput = car.nosInput_P
                });
            }
            else if (currentMode == RecorderMode.Play)
            {
                // Nothing recorded, or the recording played to its end: back to Neutral.
                if (recorded == null || recorded.inputs == null || playIndex >= recorded.inputs.Length)
                {
                    mode = RecorderMode.Neutral;
                    return;
                }

                if (car.Inputs)
                    car.Inputs.OverrideInputs(recorded.inputs[playIndex]);

                playIndex++;
            }
        }
    }
}
