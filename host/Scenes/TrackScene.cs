// Scene "track": wide flat ground with a few box props, one ramp and a crash wall, the input manager, the player
// camera, a parked police car with its light bar flashing, the player car dropped half a metre onto the ground, and the
// replay (director, bar, clip shelf, probe); the keys drive it. The spawner puts a fresh car over the ramp's slope,
// tilted, or in the lane of the wall.
using UnityEngine;

namespace QualeVo.Host
{
    static class TrackScene
    {
        /// <summary>Slope of the ramp in degrees; its low edge meets the ground at z = RampLow.</summary>
        public const float RampSlope = 10f, RampX = -20f, RampLow = -6f, RampLength = 12f, RampWidth = 8f;

        /// <summary>The lane of the crash wall: the wall stands across it at z = 49.5 (its near face).</summary>
        public const float WallX = 30f;

        public static void Build()
        {
            // A kilometre of ground each way, and the props off to the right, so the car has the room to run up through
            // its gears, brake and turn left from the start.
            Host.Build.Ground(new Vector3(2000f, 1f, 2000f));
            Host.Build.Box("Crate A", new Vector3(10f, 0.5f, 12f), Vector3.one);
            Host.Build.Box("Crate B", new Vector3(14f, 0.5f, 16f), Vector3.one);
            Host.Build.Box("Barrier", new Vector3(20f, 0.75f, 35f), new Vector3(12f, 1.5f, 1f));
            // The crash wall, across a clear lane 50 m ahead of the "wall" spawn.
            Host.Build.Box("Wall", new Vector3(WallX, 1.25f, 50f), new Vector3(16f, 2.5f, 1f));
            // A thick box turned about x so its top face rises along +z from the ground; the rest of it lies under the
            // ground.
            float thickness = 1f, slope = RampSlope * Mathf.Deg2Rad;
            Quaternion tilt = Quaternion.Euler(-RampSlope, 0f, 0f);
            Vector3 lowEdge = new Vector3(RampX, 0f, RampLow);
            Vector3 centre = lowEdge + tilt * new Vector3(0f, -0.5f * thickness, 0.5f * RampLength);
            Host.Build.Box("Ramp", centre, new Vector3(RampWidth, thickness, RampLength), tilt);
            Host.Build.PlayerCamera(new Vector3(0f, 4f, -12f), Quaternion.Euler(12f, 0f, 0f));
            Light sun = Host.Build.Sun();
            Host.Build.Object("RCCP_InputManager").AddComponent<RCCP_InputManager>();
            Transform canvas = DashboardUI.Build(sun).transform;
            DashboardUI.SportyDamage(canvas);
            // The camera probes, as a tester's scene holds them: `call Probes RunAll`, `call CrashProbe RunAll`.
            Host.Build.Object("Probes").AddComponent<RCCP_CameraModeProbe>();
            Host.Build.IfBuilt("CrashProbe", "RCCP_CrashCamProbe");
            PoliceCar(new Vector3(10f, 0.05f + Host.Build.Pivot, 4f), Quaternion.Euler(0f, -30f, 0f));
            Host.Build.Object("Spawner").AddComponent<TrackSpawner>().Spawn("start");
            // The replay: its director, hint and clip shelf (the bar is the canvas's), and the replay probe
            // (`call "Replay Probe" RunAll`).
            ReplayCanvas.Build(canvas);
            Host.Build.IfBuilt("Replay Probe", "RCCP_ReplayProbe");
        }

        /// <summary>A parked car with a police light bar on its roof (red and blue lamps flashing in turn) and a spotlight.</summary>
        static RCCP_CarController PoliceCar(Vector3 position, Quaternion rotation)
        {
            RCCP_CarController car = Host.Build.Car("Police", position, rotation);
            GameObject bar = Host.Build.Object("Light Bar", car.transform, new Vector3(0f, 1.38f - Host.Build.Pivot, -0.2f));
            RCCP_PoliceLights police = bar.AddComponent<RCCP_PoliceLights>();
            Light Lamp(string name, float x, Color color, out Renderer bulb)
            {
                GameObject go = Host.Build.Object(name, bar.transform, new Vector3(x, 0f, 0f));
                Light light = go.AddComponent<Light>();
                light.color = color;
                light.range = 8f;
                bulb = Host.Build.Model(PrimitiveType.Cube, name + " Bulb", go.transform, Vector3.zero, Quaternion.identity, new Vector3(0.5f, 0.12f, 0.2f)).GetComponent<Renderer>();
                return light;
            }
            police.redLights = new[] { Lamp("Red", -0.3f, Color.red, out Renderer red) };
            police.blueLights = new[] { Lamp("Blue", 0.3f, Color.blue, out Renderer blue) };
            police.redBulbs = new[] { red };
            police.blueBulbs = new[] { blue };
            police.sirenMode = RCCP_PoliceLights.SirenMode.On;
            // The spotlight by the driver's mirror, with its flare settings.
            GameObject spot = Host.Build.Object("Spotlight", car.transform, new Vector3(-0.95f, 1.2f - Host.Build.Pivot, 0.6f));
            Light beam = spot.AddComponent<Light>();
            beam.type = LightType.Spot;
            spot.AddComponent<RCCP_PoliceFlare>().source = beam;
            return car;
        }
    }

    /// <summary>
    /// Host-side helper of the track scene (what a tester's spawn menu would do): replaces the player car with a fresh
    /// one at a named place. "start": level, 0.5 m over the ground; "ramp": across the ramp's slope, level, 0.5 m over
    /// it; "tilted": rolled 20 degrees about its length, 0.5 m over the ground; "wall": level, 0.5 m over the ground,
    /// 49.5 m short of the crash wall; "nearwall": the same, 8 m short of it.
    /// </summary>
    public class TrackSpawner : MonoBehaviour
    {
        public RCCP_CarController car;

        public void Spawn(string place)
        {
            Vector3 position;
            Quaternion rotation;
            switch (place)
            {
                case "ramp":
                    // Middle of the slope, the car facing +x so its length runs across the slope.
                    float along = 0.5f * TrackScene.RampLength * Mathf.Cos(TrackScene.RampSlope * Mathf.Deg2Rad);
                    position = new Vector3(TrackScene.RampX, along * Mathf.Tan(TrackScene.RampSlope * Mathf.Deg2Rad) + 0.5f + Host.Build.Pivot, TrackScene.RampLow + along);
                    rotation = Quaternion.Euler(0f, 90f, 0f);
                    break;
                case "wall":
                case "nearwall":
                    position = new Vector3(TrackScene.WallX, 0.5f + Host.Build.Pivot, place == "wall" ? 0f : 39.3f);
                    rotation = Quaternion.identity;
                    break;
                case "tilted":
                    // Rolled about the car's bottom, not its root, so the wheels clear the ground as before.
                    rotation = Quaternion.Euler(0f, 0f, 20f);
                    position = new Vector3(0f, 0.5f, 0f) + rotation * Vector3.up * Host.Build.Pivot;
                    break;
                default:
                    position = new Vector3(0f, 0.5f + Host.Build.Pivot, 0f);
                    rotation = Quaternion.identity;
                    break;
            }
            // The old car leaves the physics at once, so the two never share a step.
            if (car)
            {
                car.gameObject.SetActive(false);
                Destroy(car.gameObject);
            }
            car = Host.Build.Car("Car", position, rotation);
            RCCP_SceneManager.Instance.RegisterPlayer(car);
        }

        /// <summary>The tester's repair button: RCCP.Repair on the current car.</summary>
        public void Repair()
        {
            RCCP.Repair(car);
        }
    }
}
