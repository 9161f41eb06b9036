// Scene "drag": a straight 400 m strip with two lanes (A at x = 0, B at x = 6), each with its start line, staging box,
// retry spawn and light tree; the drag race, its HUD (status, progress, controls, Retry and lane buttons) and the
// task banner. The player car waits 4 m behind lane A's staging box (drive in and stop); lane B's spawn is inside
// its box, as the challenge asks of it.
using QualeVo.DrivingSandbox.DragRacing;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class DragScene
    {
        public const float LaneB = 6f, SpawnZ = -4f, StagedZ = -0.6f;

        public static void Build()
        {
            RCCP_CarController car = Host.Build.ChallengeBase(new Vector3(60f, 1f, 1200f), new Vector3(0f, 0.3f + Host.Build.Pivot, SpawnZ), Quaternion.identity);
            Material off = Host.Build.Material("Lamp Off", Color.gray), amber = Host.Build.Material("Lamp Amber", new Color(1f, 0.7f, 0f)),
                green = Host.Build.Material("Lamp Green", Color.green), red = Host.Build.Material("Lamp Red", Color.red);

            var challenge = Host.Build.Object("Drag Race").AddComponent<DragRaceChallenge>();
            Transform startA = Lane("Lane A", 0f, challenge, 0, off, amber, green, red, out Transform spawnA);
            Transform startB = Lane("Lane B", LaneB, challenge, 1, off, amber, green, red, out Transform spawnB);
            Host.Build.Set(challenge, "vehicle", car);
            Host.Build.Set(challenge, "startLine", startA);
            Host.Build.Set(challenge, "retrySpawn", spawnA);
            Host.Build.Set(challenge, "secondStartLine", startB);
            Host.Build.Set(challenge, "secondRetrySpawn", spawnB);

            Transform canvas = Host.Build.Canvas("HUD").transform;
            Text title = Host.Build.Text("Title", canvas, "DRAG RACE", new Vector2(0f, 490f), new Vector2(800f, 60f), 36);
            Text status = Host.Build.Text("Status", canvas, string.Empty, new Vector2(0f, 400f), new Vector2(900f, 120f), 32);
            Host.Build.Image("Progress", canvas, new Vector2(0f, 320f), new Vector2(800f, 16f), new Color(0f, 0f, 0f, 0.5f));
            Image fill = Host.Build.Image("Progress Fill", canvas, new Vector2(0f, 320f), new Vector2(800f, 16f), Color.green);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillAmount = 0f;
            Text controls = Host.Build.Text("Controls", canvas, "Space arm the lights  |  W launch  |  Shift up  |  Ctrl down", new Vector2(0f, -480f), new Vector2(1200f, 50f));
            Button retry = Host.Build.Button("Retry", canvas, "Retry", new Vector2(760f, -400f), new Vector2(220f, 70f));
            Button lane = Host.Build.Button("Lane B", canvas, "Use Lane B", new Vector2(760f, -480f), new Vector2(220f, 70f));
            var hud = canvas.gameObject.AddComponent<DragRaceHUD>();
            Host.Build.Set(hud, "challenge", challenge);
            Host.Build.Set(hud, "resultNotification", MenuScene.Banner(canvas));
            Host.Build.Set(hud, "status", status);
            Host.Build.Set(hud, "laneSwitchButton", lane);
            Host.Build.Set(hud, "raceTitle", title);
            Host.Build.Set(hud, "progressFill", fill);
            Host.Build.Set(hud, "controls", controls);
            Host.Build.Set(hud, "retryButton", retry);
        }

        /// <summary>One lane: start line facing +z at z = 0, the staging box and the finish line as paint, the retry spawn
        /// (lane A: behind the box; lane B: inside it), and a light tree beside the start (three ambers, green, red).</summary>
        static Transform Lane(string name, float x, DragRaceChallenge challenge, int index, Material off, Material amber, Material green, Material red, out Transform spawn)
        {
            Transform start = Host.Build.Object(name + " Start Line", null, new Vector3(x, 0f, 0f)).transform;
            Host.Build.Model(PrimitiveType.Cube, "Line", start, new Vector3(0f, 0.01f, 0f), Quaternion.identity, new Vector3(5f, 0.02f, 0.2f));
            Host.Build.Model(PrimitiveType.Cube, "Staging Box", start, new Vector3(0f, 0.01f, -0.6f), Quaternion.identity, new Vector3(5f, 0.01f, 1.2f));
            Host.Build.Model(PrimitiveType.Cube, "Finish Line", start, new Vector3(0f, 0.01f, 400f), Quaternion.identity, new Vector3(5f, 0.02f, 0.2f));
            spawn = Host.Build.Object(name + " Retry Spawn", null, new Vector3(x, 0.3f + Host.Build.Pivot, index == 0 ? SpawnZ : StagedZ)).transform;

            Transform tree = Host.Build.Object(name + " Lights", null, new Vector3(x - 3f, 0f, 1f)).transform;
            Renderer Lamp(string lamp, float y) =>
                Host.Build.Model(PrimitiveType.Sphere, lamp, tree, new Vector3(0f, y, 0f), Quaternion.identity, Vector3.one * 0.25f).GetComponent<Renderer>();
            var lights = tree.gameObject.AddComponent<DragRaceLights>();
            Host.Build.Set(lights, "challenge", challenge);
            Host.Build.Set(lights, "laneIndex", index);
            Host.Build.Set(lights, "amberLights", new[] { Lamp("Amber 1", 2.2f), Lamp("Amber 2", 1.9f), Lamp("Amber 3", 1.6f) });
            Host.Build.Set(lights, "greenLight", Lamp("Green", 1.3f));
            Host.Build.Set(lights, "redLight", Lamp("Red", 1.0f));
            Host.Build.Set(lights, "off", off);
            Host.Build.Set(lights, "amber", amber);
            Host.Build.Set(lights, "green", green);
            Host.Build.Set(lights, "red", red);
            return start;
        }
    }
}
