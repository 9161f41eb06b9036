// Scene "menu": the driving sandbox's demo hub (one card per challenge module, the preview, Play, Home and the
// loading panel) and the task banner.
using QualeVo.DrivingSandbox;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class MenuScene
    {
        /// <summary>
        /// Each row gives the module's key, its card title, the scene name that Scenes.PathOf turns
        /// into a path, and the description and controls text; the row order fixes both the card's
        /// grid slot and its index in the hub's module and button arrays.
        /// </summary>
        static readonly (string key, string title, string scene, string description, string controls)[] Modules =
        {
            ("DragRacing", "Drag Race", "drag", "Stage at the line, wait for the green and run the quarter mile.",
                "Tap Space to start the lights. W to launch, Shift to shift up. Select Retry or Lane B."),
            ("Drift", "Drift", "drift", "Hold long slides for 60 seconds to build a combo and beat your best.",
                "Select Start Run. Build speed, steer and tap Space to start a slide."),
            ("TimedStage", "Timed Stage", "stage", "Cross the start, every checkpoint in order and the finish against the clock.",
                "W/S to drive, A/D to steer. Select Retry to start again."),
            ("RockCrawl", "Rock Crawl", "crawl", "Crawl through the rock gates in order without touching the rocks or rolling over.",
                "W/S to drive slowly, A/D to steer. Select Retry to start again."),
            ("MinibusRoute", "Minibus Route", "minibus", "Stop at each bay facing its arrow and let the passengers board.",
                "W/S to drive, A/D to steer. Stop inside the bay. Select Retry to start again."),
            ("StuntArena", "Stunt Arena", "stunt", "Jump each ramp and land on its marked pad for air time and accuracy.",
                "W to build speed, A/D to steer. Select Retry to start again."),
            ("TrailerDelivery", "Trailer Delivery", "trailer", "Hitch the trailer, then reverse it into the bay and hold position.",
                "Reverse to attach the trailer. S to reverse, A/D to steer. Select Retry to start again."),
            ("WinchRecovery", "Winch Recovery", "winch", "Pay out the cable, hook the sled and reel it across the recovery line.",
                "Hold Insert to pay out, Delete to reel in. Select ATTACH and DETACH. Select Retry to start again."),
            ("DestructionDerby", "Destruction Derby", "derby", "Ram the rivals and stay in the round until the last car runs.",
                "W/S to drive, A/D to steer. Ram rivals. Select Retry to start again."),
            ("VehicleInspection", "Vehicle Inspection", "inspection", "Walk around the car and open its doors, hood and trunk.",
                "Select a view. Select a door, the hood or the trunk to open or close it."),
        };

        /// <summary>
        /// Camera, light and event system come first; the event system lets the card, Play and Home
        /// buttons take clicks.
        /// </summary>
        public static void Build()
        {
            Host.Build.EventSystem();
            Host.Build.MainCamera(new Vector3(0f, 1f, -10f), Quaternion.identity);
            Host.Build.Sun();

            // The hub object is made with a RectTransform and handed to the Canvas helper, and the
            // SandboxDemoHub is added to this same object further down.
            var hubObject = new GameObject("Demo Hub", typeof(RectTransform));
            Canvas canvas = Host.Build.Canvas("Demo Hub", hubObject);
            Transform root = canvas.transform;

            // Menu, Game and Loading are full-size panels under one canvas; the hub receives them
            // as its three panels.
            RectTransform menu = Host.Build.Stretch("Menu", root);
            // cards and modules are parallel: card i is the button for module i, and both go to
            // the hub in that order.
            var cards = new Button[Modules.Length];
            var modules = new SandboxDemoHub.Module[Modules.Length];
            for (int i = 0; i < Modules.Length; i++)
            {
                var m = Modules[i];
                // Five cards per row, 320 apart from x = -640, rows 140 apart from y = 300; module
                // 7 lands in column 2, row 1, at (0, 160), and the ten modules fill two rows.
                var position = new Vector2(-640f + 320f * (i % 5), 300f - 140f * (i / 5));
                cards[i] = Host.Build.Button(m.title, menu, m.title, position, new Vector2(300f, 120f), "Title");
                // ScenePath is resolved here from the short scene name, the same way as
                // menuScenePath below.
                modules[i] = new SandboxDemoHub.Module
                {
                    Key = m.key, Title = m.title, Description = m.description, Controls = m.controls, ScenePath = Scenes.PathOf(m.scene)
                };
            }
            // The preview panel holds the image on the left, the title, description and controls
            // texts to its right and Play at the lower right.
            RectTransform preview = Host.Build.Rect("Preview", menu, new Vector2(0f, -180f), new Vector2(1600f, 400f));
            RawImage previewImage = Host.Build.Rect("Image", preview, new Vector2(-560f, 0f), new Vector2(480f, 270f)).gameObject.AddComponent<RawImage>();
            Text previewTitle = Host.Build.Text("Title", preview, string.Empty, new Vector2(200f, 150f), new Vector2(1000f, 60f), 40);
            Text previewDescription = Host.Build.Text("Description", preview, string.Empty, new Vector2(200f, 60f), new Vector2(1000f, 100f));
            Text previewControls = Host.Build.Text("Controls", preview, string.Empty, new Vector2(200f, -40f), new Vector2(1000f, 100f));
            Button play = Host.Build.Button("Play", preview, "PLAY", new Vector2(600f, -150f), new Vector2(240f, 80f));
            // Status belongs to the Menu panel and gameStatus to the Game panel, each under its
            // own panel.
            Text status = Host.Build.Text("Status", menu, string.Empty, new Vector2(0f, -480f), new Vector2(1600f, 60f));

            RectTransform game = Host.Build.Stretch("Game", root);
            Button home = Host.Build.Button("Home", game, "HOME", new Vector2(-860f, 490f), new Vector2(160f, 60f));
            Text gameTitle = Host.Build.Text("Title", game, string.Empty, new Vector2(-560f, 490f), new Vector2(400f, 60f), 32);
            Text gameStatus = Host.Build.Text("Status", game, string.Empty, new Vector2(0f, 420f), new Vector2(1600f, 60f));

            RectTransform loading = Host.Build.Stretch("Loading", root);
            // The 80% black Image stretches over the whole Loading panel, behind its label.
            loading.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);
            Text loadingLabel = Host.Build.Text("Label", loading, string.Empty, Vector2.zero, new Vector2(800f, 80f), 36);

            // The hub is added only after all the UI it refers to exists; the object is active, so
            // its Awake and OnEnable run inside AddComponent, before the Set calls below.
            var hub = hubObject.AddComponent<SandboxDemoHub>();
            Host.Build.Set(hub, "modules", modules);
            Host.Build.Set(hub, "menuScenePath", Scenes.PathOf("menu"));
            Host.Build.Set(hub, "menuPanel", menu.gameObject);
            Host.Build.Set(hub, "gamePanel", game.gameObject);
            Host.Build.Set(hub, "loadingPanel", loading.gameObject);
            Host.Build.Set(hub, "previewImage", previewImage);
            Host.Build.Set(hub, "previewTitle", previewTitle);
            Host.Build.Set(hub, "previewDescription", previewDescription);
            Host.Build.Set(hub, "previewControls", previewControls);
            Host.Build.Set(hub, "gameTitle", gameTitle);
            Host.Build.Set(hub, "loadingLabel", loadingLabel);
            Host.Build.Set(hub, "statusLabel", status);
            Host.Build.Set(hub, "gameStatusLabel", gameStatus);
            Host.Build.Set(hub, "playButton", play);
            Host.Build.Set(hub, "homeButton", home);
            Host.Build.Set(hub, "moduleButtons", cards);

            // The menu's banner gets a canvas of its own, separate from the hub's, while the other
            // scenes put it on their HUD canvas.
            Banner(Host.Build.Canvas("Banner Canvas").transform);
        }

        /// <summary>The task banner: a canvas group with a title, a detail text, an accent and the three icons.</summary>
        public static SandboxTaskNotification Banner(Transform parent)
        {
            // The banner is a 900 x 140 rect near the top of its parent, at y = 380.
            RectTransform banner = Host.Build.Rect("Task Banner", parent, new Vector2(0f, 380f), new Vector2(900f, 140f));
            CanvasGroup group = banner.gameObject.AddComponent<CanvasGroup>();
            // The 12-wide accent spans x = -446 to -434, inside the banner's left edge at -450.
            Image accent = Host.Build.Image("Accent", banner, new Vector2(-440f, 0f), new Vector2(12f, 140f));
            Text title = Host.Build.Text("Title", banner, string.Empty, new Vector2(0f, 30f), new Vector2(800f, 50f), 36);
            Text detail = Host.Build.Text("Detail", banner, string.Empty, new Vector2(0f, -30f), new Vector2(800f, 60f));
            // All three icons share one position and size, so they overlap; each is handed to the
            // notification on its own.
            GameObject success = Host.Build.Image("Success Icon", banner, new Vector2(-380f, 0f), new Vector2(64f, 64f)).gameObject;
            GameObject failure = Host.Build.Image("Failure Icon", banner, new Vector2(-380f, 0f), new Vector2(64f, 64f)).gameObject;
            GameObject neutral = Host.Build.Image("Neutral Icon", banner, new Vector2(-380f, 0f), new Vector2(64f, 64f)).gameObject;
            // The notification is added after its children exist and before the Set calls, so its
            // fields are empty when Unity runs its Awake.
            var notification = banner.gameObject.AddComponent<SandboxTaskNotification>();
            Host.Build.Set(notification, "group", group);
            Host.Build.Set(notification, "title", title);
            Host.Build.Set(notification, "detail", detail);
            Host.Build.Set(notification, "accent", accent);
            Host.Build.Set(notification, "successIcon", success);
            Host.Build.Set(notification, "failureIcon", failure);
            Host.Build.Set(notification, "neutralIcon", neutral);
            // Callers keep the returned notification, as the derby, drag and drift HUDs do with
            // resultNotification; the inspection and menu scenes discard it.
            return notification;
        }
    }
}
