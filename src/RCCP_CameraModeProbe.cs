/*
 * Runs a timed check of the scene's RCCP_Camera: for each usable camera mode it switches modes
 * with collision effects on and then off, waits in real time, and measures how far the pivot's
 * local position sits from the offset that mode should produce. Each case coroutine hands its
 * CaseResult back through a callback into one ProbeReport. The cases run strictly one after
 * another because each one changes shared camera state. Afterwards the original mode and effects
 * flag are restored, and the report is saved as JSON and logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace QualeVo
{

    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, "", null, null)]
    public class RCCP_CameraModeProbe : MonoBehaviour
    {

        [Tooltip( "Time in real seconds to let the camera settle after a camera mode change or a collision effects change." )]
        public float settleSeconds = 2f;

        [Tooltip( "Time in real seconds to wait for the collision shake spring to decay after the probe starts a shake." )]
        public float shakeDecaySeconds = 4f;

        /// <summary>
        /// The check is inclusive: an error of exactly 0.25 still passes.
        /// </summary>
        [Tooltip( "Maximum distance in meters between the pivot local position and the expected base position. A larger distance fails the case." )]
        public float positionTolerance = .25f;

        /// <summary>
        /// Set by RunAllRoutine before any case runs; RunCase and ExpectedBase read it without
        /// checking it again.
        /// </summary>
        private RCCP_Camera cam;

        [Serializable]
        public class CaseResult
        {
            public string cameraMode;
            public bool collisionEffects;
            public Vector3 expectedBase;
            public Vector3 settledPivotLocalPos;
            public float settledError;
            public bool pass;
            public string note;
            /// <summary>
            /// Stays at -1 when no shake was run, which is every case with effects off.
            /// </summary>
            public float postShakeError = -1f;
        }

        [Serializable]
        public class ProbeReport
        {
            public string vehicleName;
            public bool allPass;
            public List<CaseResult> cases = new List<CaseResult>();
        }

        /// <summary>
        /// Returns at once; results appear only in the log and file when the coroutine finishes.
        /// </summary>
        public void RunAll()
        {
            StartCoroutine( RunAllRoutine() );
        }

        private IEnumerator RunAllRoutine()
        {
            // If the scene holds several cameras, which one is returned is not specified.
            cam = FindAnyObjectByType<RCCP_Camera>();
            if( !cam || !cam.pivot )
            {
                Debug.LogError( "RCCP_CameraModeProbe: no RCCP_Camera (with pivot) in the scene." );
                yield break;
            }

            if( !cam.cameraTarget.playerVehicle )
            {
                Debug.LogError( "RCCP_CameraModeProbe: RCCP_Camera has no player vehicle." );
                yield break;
            }

            ProbeReport report = new ProbeReport();
            report.vehicleName = cam.cameraTarget.playerVehicle.name;

            bool originalEffects = cam.enableCollisionEffects;
            RCCP_Camera.CameraMode originalMode = cam.cameraMode;

            // TPS and TOP are always tested, while FPS and WHEEL are added only when the target
            // has them, so a run has four to eight cases.
            List<RCCP_Camera.CameraMode> modes = new List<RCCP_Camera.CameraMode>();
            modes.Add( RCCP_Camera.CameraMode.TPS );
            modes.Add( RCCP_Camera.CameraMode.TOP );
            if( cam.cameraTarget.HoodCamera )
                modes.Add( RCCP_Camera.CameraMode.FPS );
            if( cam.cameraTarget.WheelCamera )
                modes.Add( RCCP_Camera.CameraMode.WHEEL );

            for( int i = 0; i < modes.Count; i++ )
            {
                for( int pass = 0; pass < 2; pass++ )
                {
                    // Pass 0 tests with effects on and pass 1 with effects off.
                    bool effects = pass == 0;

                    CaseResult result = null;
                    // An iterator cannot return a value, so RunCase reports through this callback.
                    // Stepping it by hand and yielding each Current passes its waits up to Unity,
                    // and result is filled once MoveNext returns false.
                    IEnumerator routine = RunCase( modes[i], effects, delegate ( CaseResult r ) { result = r; } );
                    while( routine.MoveNext() )
                        yield return routine.Current;

                    report.cases.Add( result );
                }
            }

            // Restore the scene state we found.
            cam.enableCollisionEffects = originalEffects;
            // Uses the same order as RunCase: the flag is set first, then the mode is changed.
            cam.ChangeCamera( originalMode );

            // Any failed case clears the flag; at least four cases exist, so it is never true on
            // an empty list.
            report.allPass = true;
            for( int i = 0; i < report.cases.Count; i++ )
            {
                if( !report.cases[i].pass )
                    report.allPass = false;
            }

            // Write the report into the persistent data folder, then print it.
            string dir = Path.Combine( Application.persistentDataPath, "RCCP_CameraModeProbe" );
            if( !Directory.Exists( dir ) )
                Directory.CreateDirectory( dir );

            // A timestamp accurate to the second gives each run its own file, for example
            // CameraModeProbe_20240101_120000.json.
            string path = Path.Combine( dir, "CameraModeProbe_" + DateTime.Now.ToString( "yyyyMMdd_HHmmss" ) + ".json" );
            File.WriteAllText( path, JsonUtility.ToJson( report, true ) );
            Debug.Log( "RCCP_CameraModeProbe: " + ( report.allPass ? "ALL PASS" : "FAILURES" ) + " (" + report.cases.Count + " cases). Report: " + path );
        }

        private IEnumerator RunCase( RCCP_Camera.CameraMode mode, bool effects, Action<CaseResult> done )
        {
            CaseResult r = new CaseResult();
            r.cameraMode = mode.ToString();
            r.collisionEffects = effects;

            // Switch mode and set whether the collision systems are on.
            cam.enableCollisionEffects = effects;
            cam.ChangeCamera( mode );

            // Let the mode transition and any effect stop/start settle.
            yield return new WaitForSecondsRealtime( settleSeconds );

            // Read the actual pivot state and check it against the
            // base offset this mode is supposed to provide.
            r.expectedBase = ExpectedBase( mode );
            r.settledPivotLocalPos = cam.pivot.transform.localPosition;
            r.settledError = Vector3.Distance( r.settledPivotLocalPos, r.expectedBase );
            bool settledOk = r.settledError <= positionTolerance;

            // With collision effects on, start a shake and check the pivot returns to the base.
            bool shakeSettled = true;
            if( effects )
            {
                // The shake is triggered only with effects on, so the decay wait is skipped when
                // they are off.
                cam.TriggerCollisionShake( 1f );
                yield return new WaitForSecondsRealtime( shakeDecaySeconds );

                // Measured after the decay wait, independently of the settled check above.
                r.postShakeError = Vector3.Distance( cam.pivot.transform.localPosition, ExpectedBase( mode ) );
                shakeSettled = r.postShakeError <= positionTolerance;
            }

            // With effects off, shakeSettled keeps its initial true, so only the settled error
            // decides.
            r.pass = settledOk && shakeSettled;

            // Only the first failing check is described, even if both checks fail.
            if( !settledOk )
                r.note = "Pivot settled " + r.settledError.ToString( "F3" ) + " away from the expected base — collision system is stomping the mode-authored pivot offset.";
            else if( !shakeSettled )
                r.note = "Pivot did not return to the mode base after a collision shake (error " + r.postShakeError.ToString( "F3" ) + ").";
            else
                r.note = "OK";

            // Called after every wait, so the caller sees the finished result.
            done( r );
        }

        // The TOP camera backs the pivot off by the top camera distance.
        private Vector3 ExpectedBase( RCCP_Camera.CameraMode mode )
        {
            // With a topCameraDistance of 10 this gives (0, 0, -10); every other mode expects the
            // pivot at its local origin.
            if( mode == RCCP_Camera.CameraMode.TOP )
                return new Vector3( 0f, 0f, -cam.topCameraDistance );

            return Vector3.zero;
        }

    }

}
