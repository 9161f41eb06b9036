// Scene "stage": a straight course along +z with the start gate (z = 20), two checkpoints (z = 80, 140) and the finish
// gate (z = 200), each 8 m wide between two posts and facing along the route; the timed stage, its HUD (time, status,
// Retry) and the task banner. The player car waits at z = 0.
using QualeVo.DrivingSandbox.TimedStage;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class StageScene
    {
        public static void Build()
        {
            RCCP_CarController car = Host.Build.ChallengeBase(new Vector3(200f, 1f, 600f), new Vector3(0f, 0.3f + Host.Build.Pivot, 0f), Quaternion.identity);
            Transform spawn = Host.Build.Object("Stage Spawn", null, new Vector3(0f, 0.3f + Host.Build.Pivot, 0f)).transform;
            TimedStageGate Gate(string name, float z)
            {
                var gate = Host.Build.Object(name, null, new Vector3(0f, 1.5f, z)).AddComponent<TimedStageGate>();
                Host.Build.Box(name + " Left Post", new Vector3(-4.5f, 1.5f, z), new Vector3(0.4f, 3f, 0.4f));
                Host.Build.Box(name + " Right Post", new Vector3(4.5f, 1.5f, z), new Vector3(0.4f, 3f, 0.4f));
                return gate;
            }

            var challenge = Host.Build.Object("Timed Stage").AddComponent<TimedStageChallenge>();
            Host.Build.Set(challenge, "vehicle", car);
            Host.Build.Set(challenge, "startGate", Gate("Start Gate", 20f));
            Host.Build.Set(challenge, "checkpoints", new[] { Gate("Checkpoint 1", 80f), Gate("Checkpoint 2", 140f) });
            Host.Build.Set(challenge, "finishGate", Gate("Finish Gate", 200f));

            Transform canvas = Host.Build.Canvas("HUD").transform;
            Text time = Host.Build.Text("Time", canvas, string.Empty, new Vector2(0f, 470f), new Vector2(400f, 70f), 48);
            Text status = Host.Build.Text("Status", canvas, string.Empty, new Vector2(0f, 400f), new Vector2(900f, 60f), 32);
            Button retry = Host.Build.Button("Retry", canvas, "Retry", new Vector2(760f, -440f), new Vector2(220f, 70f));
            var hud = canvas.gameObject.AddComponent<TimedStageHUD>();
            Host.Build.Set(hud, "challenge", challenge);
            Host.Build.Set(hud, "resultNotification", MenuScene.Banner(canvas));
            Host.Build.Set(hud, "timeText", time);
            Host.Build.Set(hud, "statusText", status);
            Host.Build.Set(hud, "retrySpawn", spawn);
            // The scene's persistent On Click () call.
            retry.onClick.AddListener(hud.Retry);
        }
    }
}
