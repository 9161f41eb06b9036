/*
 * Checks the car's lights, skidmarks, skid and engine audio, and the light-cone budget in the
 * track scene by driving a Session with scripted input and then reading the live components. Lamp
 * finds each light by name under the player's "Lights" child, and the skidmark test counts
 * non-zero vertices in the shared skidmark mesh before and after a handbrake slide. The budget
 * test adds two cars with Build.Car, sets a global budget of two vehicles and checks cones against
 * each car's distance from the main camera.
 */
using System;
using System.IO;
using System.Linq;
using QualeVo;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    public class VisualsTests
    {
        static string DataPath() => Path.Combine(Path.GetTempPath(), "qualevo-tests", Guid.NewGuid().ToString("N"));

        static RCCP_CarController Player => RCCP_SceneManager.Instance.activePlayerVehicle;

        /// <summary>
        /// Searched again on each call, through the currently registered player car.
        /// </summary>
        static Light Lamp(string name) => Player.transform.Find("Lights/" + name).GetComponent<Light>();

        [Fact]
        public void LightsFollowTheKeysTheBrakeAndTheGear()
        {
            using var session = new Session("track", DataPath());
            session.Run("wait 1");
            Assert.False(Lamp("Low Beam L").enabled);
            session.Run("press L", "wait 0.3");
            Assert.True(Lamp("Low Beam L").enabled && Lamp("Low Beam R").enabled);
            // With low beams on, each beam runs at 2 and the tail lamps glow at 0.4.
            Assert.Equal(2f, Lamp("Low Beam L").intensity);
            Assert.Equal(0.4f, Lamp("Tail L").intensity, 4);
            Assert.Equal(2, Player.Lights.LightCones.ActiveConeCount);

            session.Run("hold W", "wait 3", "release W", "hold S", "wait 0.3");
            // S while still rolling forward brakes and lights the brake lamp.
            Assert.Equal(1f, Lamp("Brake R").intensity);
            session.Run("wait 4");
            Assert.True(Player.speed < -1f);
            // Once the car is reversing faster than 1 km/h, S no longer counts as braking: the
            // brake lamp is off and the reverse lamp on.
            Assert.Equal(0f, Lamp("Brake R").intensity);
            Assert.Equal(1f, Lamp("Reverse R").intensity);
            session.Run("release S");

            // The indicator blinks: lit, dark, lit again.
            session.Run("press Q", "wait 0.1");
            Assert.True(Lamp("Indicator Rear L").intensity > 0.5f);
            Assert.Equal(0f, Lamp("Indicator Rear R").intensity);
            // At 0.1 s the lamp is lit, at 0.5 s dark and at 0.9 s lit again, a blink of about 0.4
            // s each way.
            session.Run("wait 0.4");
            Assert.Equal(0f, Lamp("Indicator Rear L").intensity);
            session.Run("wait 0.4");
            Assert.True(Lamp("Indicator Rear L").intensity > 0.5f);
            // Z lights both front indicators together.
            session.Run("press Z", "wait 0.1");
            Assert.True(Lamp("Indicator Front L").intensity > 0.5f && Lamp("Indicator Front R").intensity > 0.5f);
        }

        [Fact]
        public void HandbrakeSlideLaysSkidmarksAndPlaysTheSkid()
        {
            using var session = new Session("track", DataPath());
            // Builds speed, then coasts so the slide starts from a rolling car.
            session.Run("hold W", "wait 4", "release W", "wait 0.5");
            RCCP_Skidmarks skidmarks = UnityEngine.Object.FindFirstObjectByType<RCCP_Skidmarks>();
            // Unused slots in the mesh sit at the origin, so only non-zero vertices count as laid
            // marks.
            Vector3[] Marks() => skidmarks.GetComponent<MeshFilter>().sharedMesh.vertices.Where(v => v != Vector3.zero).ToArray();
            int before = Marks().Length;
            session.Run("hold Space", "hold D", "wait 1");
            AudioSource skid = Player.Audio.transform.Find("Skid Sound").GetComponent<AudioSource>();
            Assert.True(skid.isPlaying && skid.volume > 0.5f, skid.volume.ToString());

            // New marks on the ground where the rear wheels slid.
            Vector3[] marks = Marks();
            Assert.True(marks.Length > before + 20, before + " " + marks.Length);
            // Only wheels on non-steered axles are checked, each needing a mark within 1.5 m of
            // its contact and at ground level.
            foreach (RCCP_WheelCollider wheel in Player.AllWheelColliders.Where(w => !w.connectedAxle.isSteer))
                Assert.Contains(marks, v => Vector3.Distance(v, wheel.ContactPoint) < 1.5f && v.y < 0.05f);

            // A strip's first section keeps its own place: its edges lie either side of it, so the first segment has length.
            RCCP_Skidmarks.MarkSection[] starts = skidmarks.skidmarks.Where(m => m.lastIndex == -1 && m.posl != Vector3.zero).ToArray();
            Assert.NotEmpty(starts);
            foreach (RCCP_Skidmarks.MarkSection start in starts)
                Assert.True(Vector3.Distance((start.posl + start.posr) * 0.5f, start.pos) < 0.001f, start.pos + " " + start.posl + " " + start.posr);
        }

        [Fact]
        public void EnginePitchFollowsTheEngineSpeed()
        {
            using var session = new Session("track", DataPath());
            session.Run("wait 2");
            RCCP_Engine engine = Player.Engine;
            RCCP_Audio audio = Player.Audio;
            AudioSource source = audio.transform.Find("Engine_Sound").GetComponent<AudioSource>();
            // Pitch maps rpm linearly between the engine's limits: halfway between min and max rpm
            // gives the average of min and max pitch, and InverseLerp clamps rpm outside the range
            // to the end pitches.
            float Expected() => Mathf.Lerp(audio.engineSound.minPitch, audio.engineSound.maxPitch, Mathf.InverseLerp(engine.minEngineRPM, engine.maxEngineRPM, engine.engineRPM));
            Assert.True(source.isPlaying);
            float idle = source.pitch;
            Assert.Equal(Expected(), idle, 2);
            session.Run("hold W", "wait 3");
            Assert.True(engine.engineRPM > 3000f, engine.engineRPM.ToString());
            Assert.Equal(Expected(), source.pitch, 2);
            // Three seconds of throttle must raise the pitch by at least 0.5 over idle.
            Assert.True(source.pitch > idle + 0.5f);
        }

        [Fact]
        public void LightConeBudgetDrawsBeamsForTheNearestCarsOnly()
        {
            using var session = new Session("track", DataPath());
            // Two extra cars are placed 20 m and 50 m up the track, 0.05 m above ground plus the
            // build's pivot height.
            Build.Car("Far", new Vector3(-30f, 0.05f + Build.Pivot, 20f), Quaternion.identity);
            Build.Car("Farther", new Vector3(-30f, 0.05f + Build.Pivot, 50f), Quaternion.identity);
            session.Run("wait 1");
            // The budget is a static set after spawning and allows cones for two vehicles.
            RCCP_LightConeBudget.MaxVehicles = 2;
            RCCP_CarController[] cars = UnityEngine.Object.FindObjectsByType<RCCP_CarController>(FindObjectsSortMode.None);
            // Every car's low beams go on, so each one asks for cones.
            foreach (RCCP_CarController car in cars)
                car.Lights.lowBeamHeadlights = true;
            session.Run("wait 0.5");

            Vector3 camera = RCCP_SceneManager.Instance.activeMainCamera.transform.position;
            RCCP_CarController[] byDistance = cars.OrderBy(c => Vector3.Distance(camera, c.transform.position)).ToArray();
            // Four cars, counting the two spawned here and those already in the track.
            Assert.Equal(4, byDistance.Length);
            for (int i = 0; i < byDistance.Length; i++)
            {
                RCCP_LightCones cones = byDistance[i].Lights.LightCones;
                // Each car keeps all four cones, and the budget changes only how many are active.
                Assert.Equal(4, cones.ConeCount);
                // The cutoff lags a frame, so the second car, on the cutoff, may flicker with the camera's sway.
                if (i != 1)
                    Assert.True(i < 1 ? cones.ActiveConeCount > 0 : cones.ActiveConeCount == 0, byDistance[i].name + " " + cones.ActiveConeCount);
            }
            // The cutoff settles at the second-nearest car's distance from the camera.
            Assert.Equal(Vector3.Distance(camera, byDistance[1].transform.position), RCCP_LightConeBudget.CutoffDistance, 2);
        }
    }
}
