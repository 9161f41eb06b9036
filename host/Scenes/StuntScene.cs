// Scene "stunt": a straight run-up with two kicker ramps in a row, each followed by its marked landing pad (a low
// solid box, right past the first lip and 10 m past the second: a gap jump) with a bonus target on it; the player car at the start, the arena challenge,
// its HUD with a Retry button, and the banner.
using QualeVo.DrivingSandbox.StuntArena;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class StuntScene
    {
        /// <summary>Lip position along the run (z), lip height, slope of each ramp and the gap from its lip to its pad.</summary>
        public static readonly (float lip, float height, float slope, float gap)[] Ramps = { (60f, 1.2f, 15f, 0f), (200f, 1.2f, 15f, 10f) };

        /// <summary>Height of the pads' tops, their width and length, and where past the lip each target lies.</summary>
        public const float PadTop = 0.7f, PadWidth = 8f, PadLength = 40f, TargetAt = 25f;

        public static void Build()
        {
            Host.Build.Ground(new Vector3(2000f, 1f, 2000f));
            var ramps = new StuntRamp[Ramps.Length];
            for (int i = 0; i < Ramps.Length; i++)
                ramps[i] = Ramp("Ramp " + (i + 1), Ramps[i].lip, Ramps[i].height, Ramps[i].slope, Ramps[i].gap);

            RCCP_CarController car = Host.Build.Car("Car", new Vector3(0f, 0.5f + Host.Build.Pivot, 0f), Quaternion.identity);
            RCCP_SceneManager.Instance.RegisterPlayer(car);

            GameObject arena = Host.Build.Object("Stunt Arena");
            arena.SetActive(false);
            var challenge = arena.AddComponent<StuntArenaChallenge>();
            Host.Build.Set(challenge, "vehicle", car);
            Host.Build.Set(challenge, "ramps", ramps);

            Transform canvas = Host.Build.Canvas("HUD").transform;
            Text status = Host.Build.Text("Status", canvas, string.Empty, new Vector2(0f, 440f), new Vector2(1200f, 100f), 30);
            Button retry = Host.Build.Button("Retry", canvas, "RETRY", new Vector2(820f, 470f), new Vector2(200f, 70f));
            var hud = arena.AddComponent<StuntArenaHUD>();
            Host.Build.Set(hud, "challenge", challenge);
            Host.Build.Set(hud, "status", status);
            Host.Build.Set(hud, "retry", retry);
            Host.Build.Set(hud, "resultNotification", MenuScene.Banner(canvas));
            arena.SetActive(true);

            Host.Build.EventSystem();
            Host.Build.MainCamera(new Vector3(12f, 6f, 40f), Quaternion.Euler(15f, -60f, 0f));
            Host.Build.Sun();
            Host.Build.Object("RCCP_InputManager").AddComponent<RCCP_InputManager>();
        }

        /// <summary>
        /// A kicker whose top face rises along +z at the given slope to its lip (the StuntRamp's origin, facing +z), its
        /// takeoff collider; the landing pad from the gap past the lip on, with a 4 x 6 m bonus target worth 50 points.
        /// </summary>
        static StuntRamp Ramp(string name, float lip, float height, float slope, float gap)
        {
            float thickness = 1f, length = height / Mathf.Sin(slope * Mathf.Deg2Rad);
            Quaternion tilt = Quaternion.Euler(-slope, 0f, 0f);
            Vector3 lipPoint = new Vector3(0f, height, lip);
            GameObject kicker = Host.Build.Box(name + " Kicker", lipPoint + tilt * new Vector3(0f, -0.5f * thickness, -0.5f * length),
                new Vector3(6f, thickness, length), tilt);
            GameObject pad = Host.Build.Box(name + " Pad", new Vector3(0f, 0.5f * PadTop, lip + gap + 0.5f * PadLength), new Vector3(PadWidth, PadTop, PadLength));
            Transform target = Host.Build.Object(name + " Target", null, new Vector3(0f, PadTop, lip + TargetAt)).transform;
            Host.Build.Model(PrimitiveType.Cube, "Paint", target, new Vector3(0f, 0.005f, 0f), Quaternion.identity, new Vector3(4f, 0.01f, 6f));

            StuntRamp ramp = Host.Build.Object(name, null, lipPoint).AddComponent<StuntRamp>();
            Host.Build.Set(ramp, "takeoffSurface", kicker.GetComponent<Collider>());
            Host.Build.Set(ramp, "landingPad", pad.GetComponent<BoxCollider>());
            Host.Build.Set(ramp, "bonusTarget", target);
            Host.Build.Set(ramp, "bonusPoints", 50);
            return ramp;
        }
    }
}
