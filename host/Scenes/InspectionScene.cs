// Scene "inspection": the car on a showroom floor with a VehicleInspectionHinge on its hood, trunk and two doors, the
// Main Camera with a VehicleInspectionCamera and three viewpoints, and a canvas whose buttons call ShowView(i) and
// each hinge's Toggle, as the scene's inspector-wired listeners would.
using QualeVo.DrivingSandbox.VehicleInspection;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class InspectionScene
    {
        public static void Build()
        {
            Host.Build.Ground(new Vector3(40f, 1f, 40f));
            RCCP_CarController car = Host.Build.Car("Car", Vector3.up * Host.Build.Pivot, Quaternion.identity);

            // The Views object groups the three poses; their order in this array is the index
            // ShowView takes and the order of the view buttons.
            Transform views = Host.Build.Object("Views").transform;
            Transform[] poses =
            {
                Host.Build.Object("Front View", views, new Vector3(3.5f, 2f, 6f), Quaternion.Euler(12f, 210f, 0f)).transform,
                Host.Build.Object("Side View", views, new Vector3(-6.5f, 1.8f, 0.5f), Quaternion.Euler(10f, 90f, 0f)).transform,
                Host.Build.Object("Rear View", views, new Vector3(-3f, 2.2f, -6f), Quaternion.Euler(15f, 25f, 0f)).transform,
            };
            // The camera starts at the first pose, so the opening frame matches the Front View
            // button.
            Camera camera = Host.Build.MainCamera(poses[0].position, poses[0].rotation);
            var inspection = camera.gameObject.AddComponent<VehicleInspectionCamera>();
            Host.Build.Set(inspection, "views", poses);
            Host.Build.Sun();
            Host.Build.EventSystem();

            Canvas canvas = Host.Build.Canvas("Canvas");
            Transform buttons = Host.Build.Rect("Buttons", canvas.transform, new Vector2(0f, -460f), new Vector2(1600f, 80f));
            for (int i = 0; i < poses.Length; i++)
            {
                // The loop counter is copied so each listener captures its own index; capturing i
                // would hand every button the value it has after the loop, 3.
                int view = i;
                // View buttons sit 200 units apart from x = -700, and each takes its pose's name
                // as both its object name and its label.
                Button button = Host.Build.Button(poses[i].name, buttons, poses[i].name, new Vector2(-700f + 200f * i, 0f), new Vector2(180f, 60f));
                button.onClick.AddListener(() => inspection.ShowView(view));
            }

            string[] parts = { "Hood", "Trunk", "Door FL", "Door FR" };
            for (int i = 0; i < parts.Length; i++)
            {
                // Each part name must match a direct child of the car; Transform.Find returns null
                // for a missing one and .gameObject then throws.
                var hinge = car.transform.Find(parts[i]).gameObject.AddComponent<VehicleInspectionHinge>();
                // Toggle buttons continue the row at x = 100, 300, 500 and 700, right of the view
                // buttons, within the 1600-wide strip.
                Button button = Host.Build.Button("Toggle " + parts[i], buttons, "Toggle " + parts[i], new Vector2(100f + 200f * i, 0f), new Vector2(180f, 60f));
                button.onClick.AddListener(hinge.Toggle);
            }

            MenuScene.Banner(canvas.transform);
        }
    }
}
