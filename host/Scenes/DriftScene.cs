// Scene "drift": an open 400 m pad, the drift challenge with its settings (60 s runs, personal best id "pad"), its HUD
// (readout, guidance, best readout, the Start Run / Retry button, the result panel) and the task banner.
using QualeVo.DrivingSandbox;
using QualeVo.DrivingSandbox.Drift;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class DriftScene
    {
        public static void Build()
        {
            // The car starts 150 m south of the centre of the 400 m pad, 0.3 m above the helper's
            // pivot height, facing +z.
            RCCP_CarController car = Host.Build.ChallengeBase(new Vector3(400f, 1f, 400f), new Vector3(0f, 0.3f + Host.Build.Pivot, -150f), Quaternion.identity);
            // The spawn handed to the HUD as retrySpawn repeats the car's start position with no
            // rotation, so the two positions need to change together.
            Transform spawn = Host.Build.Object("Drift Spawn", null, new Vector3(0f, 0.3f + Host.Build.Pivot, -150f)).transform;

            // The settings are an in-memory instance, not an asset; only the name and
            // personalBestId are set here, and every other field keeps the default DriftSettings
            // gives it.
            var settings = ScriptableObject.CreateInstance<DriftSettings>();
            settings.name = "Drift Pad Settings";
            Host.Build.Set(settings, "personalBestId", "pad");
            // The object is active, so Unity runs the challenge's Awake and OnEnable inside
            // AddComponent, before vehicle and settings are set; only later callbacks such as
            // Start see them.
            var challenge = Host.Build.Object("Drift Challenge").AddComponent<DriftChallenge>();
            Host.Build.Set(challenge, "vehicle", car);
            Host.Build.Set(challenge, "settings", settings);

            Transform canvas = Host.Build.Canvas("HUD").transform;
            Text readout = Host.Build.Text("Readout", canvas, string.Empty, new Vector2(0f, 470f), new Vector2(900f, 70f), 40);
            Text guidance = Host.Build.Text("Guidance", canvas, string.Empty, new Vector2(0f, 400f), new Vector2(1200f, 50f));
            Text best = Host.Build.Text("Best", canvas, string.Empty, new Vector2(760f, 470f), new Vector2(300f, 50f));
            Button run = Host.Build.Button("Start Run", canvas, "Start Run", new Vector2(760f, -440f), new Vector2(240f, 80f));
            RectTransform result = Host.Build.Rect("Result", canvas, new Vector2(0f, 0f), new Vector2(600f, 300f));
            // The CanvasGroup sits on the result panel's root, so its alpha and interactivity
            // apply to the title, score and best texts beneath it.
            var group = result.gameObject.AddComponent<CanvasGroup>();
            Text resultTitle = Host.Build.Text("Title", result, "RUN COMPLETE", new Vector2(0f, 90f), new Vector2(560f, 60f), 40);
            Text resultScore = Host.Build.Text("Score", result, "0", new Vector2(0f, 10f), new Vector2(560f, 80f), 56);
            Host.Build.Text("Best Label", result, "BEST", new Vector2(-80f, -90f), new Vector2(160f, 50f));
            Text resultBest = Host.Build.Text("Best", result, "—", new Vector2(80f, -90f), new Vector2(160f, 50f));

            var hud = canvas.gameObject.AddComponent<DriftHUD>();
            Host.Build.Set(hud, "challenge", challenge);
            Host.Build.Set(hud, "resultNotification", MenuScene.Banner(canvas));
            Host.Build.Set(hud, "readout", readout);
            Host.Build.Set(hud, "guidance", guidance);
            // The label is the first Text found in the Start Run button's hierarchy.
            Host.Build.Set(hud, "runButtonLabel", run.GetComponentInChildren<Text>());
            Host.Build.Set(hud, "retrySpawn", spawn);
            Host.Build.Set(hud, "bestReadout", best);
            Host.Build.Set(hud, "resultGroup", group);
            Host.Build.Set(hud, "resultTitle", resultTitle);
            Host.Build.Set(hud, "resultScore", resultScore);
            Host.Build.Set(hud, "resultBest", resultBest);
            // The scene's persistent On Click () call.
            run.onClick.AddListener(hud.Retry);
        }
    }
}
