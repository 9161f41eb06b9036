// Scene "derby": a walled 60 m arena whose floor the match builds its NavMesh from, the player car at the south end and
// three rival cars, each with an RCCP_AI (Chase Target) under its add-ons; the DerbyMatch with its settings, and a canvas
// with the DerbyHUD (status, clock, integrity with its bar, points, rivals left, the points and knockout feedback, Retry),
// an Info button that opens the overlay the HUD pauses the round for, and the task banner.
using QualeVo.DrivingSandbox.DestructionDerby;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class DerbyScene
    {
        public const float ArenaSize = 60f;

        public static void Build()
        {
            GameObject floor = Host.Build.Ground(new Vector3(ArenaSize, 1f, ArenaSize));
            float edge = 0.5f * ArenaSize + 0.5f;
            Host.Build.Box("Wall N", new Vector3(0f, 0.75f, edge), new Vector3(ArenaSize + 2f, 1.5f, 1f));
            Host.Build.Box("Wall S", new Vector3(0f, 0.75f, -edge), new Vector3(ArenaSize + 2f, 1.5f, 1f));
            Host.Build.Box("Wall E", new Vector3(edge, 0.75f, 0f), new Vector3(1f, 1.5f, ArenaSize));
            Host.Build.Box("Wall W", new Vector3(-edge, 0.75f, 0f), new Vector3(1f, 1.5f, ArenaSize));

            RCCP_CarController player = Host.Build.Car("Player", new Vector3(0f, Host.Build.Pivot, -18f), Quaternion.identity);
            RCCP_SceneManager.Instance.RegisterPlayer(player);
            RCCP_AI[] rivals =
            {
                Rival("Rival Red", new Vector3(-16f, Host.Build.Pivot, 12f), 135f),
                Rival("Rival Blue", new Vector3(16f, Host.Build.Pivot, 12f), 225f),
                Rival("Rival Green", new Vector3(0f, Host.Build.Pivot, 20f), 180f),
            };

            var settings = ScriptableObject.CreateInstance<DerbySettings>();
            settings.name = "Derby Settings";
            // Made inactive and enabled once its fields are set, as a scene file's object would load.
            GameObject matchObject = Host.Build.Object("Derby Match");
            matchObject.SetActive(false);
            var match = matchObject.AddComponent<DerbyMatch>();
            Host.Build.Set(match, "settings", settings);
            Host.Build.Set(match, "player", player);
            Host.Build.Set(match, "rivals", rivals);
            Host.Build.Set(match, "arenaFloor", floor.GetComponent<BoxCollider>());

            Host.Build.PlayerCamera(new Vector3(0f, 45f, -40f), Quaternion.Euler(50f, 0f, 0f));
            Host.Build.Sun();
            Host.Build.EventSystem();
            Hud(match);
            matchObject.SetActive(true);
        }

        static RCCP_AI Rival(string name, Vector3 position, float heading)
        {
            RCCP_CarController car = Host.Build.Car(name, position, Quaternion.Euler(0f, heading, 0f));
            var ai = Host.Build.Object("AI", car.OtherAddonsManager.transform).AddComponent<RCCP_AI>();
            ai.behaviour = RCCP_AI.BehaviourType.ChaseTarget;
            return ai;
        }

        static void Hud(DerbyMatch match)
        {
            Canvas canvas = Host.Build.Canvas("Canvas");
            GameObject hudObject = Host.Build.Stretch("Derby HUD", canvas.transform).gameObject;
            hudObject.SetActive(false);
            var hud = hudObject.AddComponent<DerbyHUD>();
            Transform t = hudObject.transform;
            Host.Build.Set(hud, "match", match);
            Host.Build.Set(hud, "resultNotification", MenuScene.Banner(canvas.transform));
            Host.Build.Set(hud, "status", Host.Build.Text("Status", t, string.Empty, new Vector2(0f, 220f), new Vector2(1200f, 60f), 36));
            Host.Build.Set(hud, "timer", Host.Build.Text("Timer", t, string.Empty, new Vector2(0f, 480f), new Vector2(200f, 50f), 32));
            Host.Build.Set(hud, "integrity", Host.Build.Text("Integrity", t, string.Empty, new Vector2(-780f, 480f), new Vector2(200f, 40f)));
            Host.Build.Set(hud, "integrityBar", Host.Build.Image("Integrity Bar", t, new Vector2(-780f, 440f), new Vector2(240f, 16f), Color.green));
            Host.Build.Set(hud, "score", Host.Build.Text("Score", t, string.Empty, new Vector2(780f, 480f), new Vector2(200f, 40f)));
            Host.Build.Set(hud, "rivals", Host.Build.Text("Rivals", t, string.Empty, new Vector2(780f, 440f), new Vector2(200f, 40f)));
            Host.Build.Set(hud, "retry", Host.Build.Button("Retry", t, "RETRY", new Vector2(780f, -480f), new Vector2(200f, 60f)));

            GameObject feedback = Host.Build.Rect("Feedback Panel", t, new Vector2(0f, 120f), new Vector2(600f, 160f)).gameObject;
            Host.Build.Set(hud, "feedbackPanel", feedback);
            Host.Build.Set(hud, "pointsGain", Host.Build.Text("Points Gain", feedback.transform, string.Empty, new Vector2(0f, 50f), new Vector2(600f, 50f), 32));
            Host.Build.Set(hud, "knockoutFeed", Host.Build.Text("Knockout Feed", feedback.transform, string.Empty, new Vector2(0f, -30f), new Vector2(600f, 110f)));

            // The Info overlay pauses the round while it is open; its buttons are the scene's listeners.
            GameObject overlay = Host.Build.Image("Info Overlay", canvas.transform, Vector2.zero, new Vector2(900f, 500f), new Color(0f, 0f, 0f, 0.8f)).gameObject;
            Host.Build.Text("Info Text", overlay.transform, "Ram the rivals. Harder hits take more of their integrity; a car at 0% is out.", new Vector2(0f, 60f), new Vector2(800f, 200f));
            Host.Build.Button("Close", overlay.transform, "CLOSE", new Vector2(0f, -180f), new Vector2(200f, 60f)).onClick.AddListener(() => overlay.SetActive(false));
            overlay.SetActive(false);
            Host.Build.Button("Info", t, "INFO", new Vector2(560f, -480f), new Vector2(200f, 60f)).onClick.AddListener(() => overlay.SetActive(true));
            Host.Build.Set(hud, "pauseWhileOpen", overlay);

            hudObject.SetActive(true);
        }
    }
}
