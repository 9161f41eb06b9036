// Scene "winch": the recovery truck (the car helper's vehicle with the winch equipment and its rig: boom, underlift,
// drum, hydraulic barrel and rod, cable start, hook, cable line and mesh) parked on its handbrake, the training sled (a
// free body) 5.8 m behind its bumper and the recovery line between them; the recovery challenge, its HUD, the winch
// controls (ATTACH, DETACH, PAY OUT and REEL IN), a Retry button calling WinchRecoveryHud.Retry as the scene's button
// would, and the banner.
using QualeVo.DrivingSandbox.WinchRecovery;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class WinchScene
    {
        public static void Build()
        {
            Host.Build.Ground(new Vector3(400f, 1f, 400f));
            WinchRecoveryEquipment equipment = null;
            RCCP_CarController truck = Host.Build.Car("Recovery Truck", new Vector3(0f, 0.5f + Host.Build.Pivot, 0f), Quaternion.identity, root => equipment = Rig(root));
            RCCP_SceneManager.Instance.RegisterPlayer(truck);

            // The sled's front face is 8 m behind the truck's origin; the line lies 2 m nearer the truck.
            GameObject sled = Host.Build.Box("Training Sled", new Vector3(0f, 0.35f, -9.1f), new Vector3(1.6f, 0.7f, 2.2f));
            Rigidbody load = sled.AddComponent<Rigidbody>();
            load.mass = 400f;
            Transform line = Host.Build.Object("Recovery Line", null, new Vector3(0f, 0f, -6f)).transform;
            Host.Build.Model(PrimitiveType.Cube, "Paint", line, Vector3.zero, Quaternion.identity, new Vector3(8f, 0.01f, 0.15f));

            GameObject recovery = Host.Build.Object("Winch Recovery");
            recovery.SetActive(false);
            var challenge = recovery.AddComponent<WinchRecoveryChallenge>();
            Host.Build.Set(challenge, "equipment", equipment);
            Host.Build.Set(challenge, "load", load);
            Host.Build.Set(challenge, "recoveryLine", line);
            Host.Build.Set(challenge, "parkUntilThrottle", true);

            Transform canvas = Host.Build.Canvas("HUD").transform;
            Text status = Host.Build.Text("Status", canvas, string.Empty, new Vector2(0f, 420f), new Vector2(1200f, 140f), 28);
            Button retry = Host.Build.Button("Retry", canvas, "RETRY", new Vector2(820f, 470f), new Vector2(200f, 70f));
            var hud = recovery.AddComponent<WinchRecoveryHud>();
            Host.Build.Set(hud, "challenge", challenge);
            Host.Build.Set(hud, "status", status);
            Host.Build.Set(hud, "resultNotification", MenuScene.Banner(canvas));
            retry.onClick.AddListener(hud.Retry);

            GameObject winchUi = Host.Build.Rect("Winch", canvas, new Vector2(700f, -350f), new Vector2(440f, 300f)).gameObject;
            winchUi.SetActive(false);
            RectTransform controls = Host.Build.Rect("Controls", winchUi.transform, Vector2.zero, new Vector2(440f, 300f));
            var ui = winchUi.AddComponent<RCCP_UI_Winch>();
            Host.Build.Set(ui, "controls", controls.gameObject);
            Host.Build.Set(ui, "payout", Host.Build.Button("Pay Out", controls, "PAY OUT", new Vector2(-110f, 60f), new Vector2(200f, 80f)).gameObject.AddComponent<RCCP_UIController>());
            Host.Build.Set(ui, "reel", Host.Build.Button("Reel In", controls, "REEL IN", new Vector2(110f, 60f), new Vector2(200f, 80f)).gameObject.AddComponent<RCCP_UIController>());
            Host.Build.Set(ui, "attach", Host.Build.Button("Attach", controls, "ATTACH", new Vector2(-110f, -60f), new Vector2(200f, 80f)));
            Host.Build.Set(ui, "detach", Host.Build.Button("Detach", controls, "DETACH", new Vector2(110f, -60f), new Vector2(200f, 80f)));
            winchUi.SetActive(true);
            recovery.SetActive(true);

            Host.Build.EventSystem();
            Host.Build.MainCamera(new Vector3(7f, 5f, -14f), Quaternion.Euler(20f, -25f, 0f));
            Host.Build.Sun();
            Host.Build.Object("RCCP_InputManager").AddComponent<RCCP_InputManager>();
        }

        /// <summary>
        /// The recovery rig on the truck's bed and rear, as the truck's prefab holds it: the boom on its hinge with the
        /// cable guide, its tip (the cable exit) and the moving pin; the fixed pin, the hydraulic barrel and rod aimed
        /// between the pins; the underlift at the rear; the drum; the cable start at bumper height; the hook parked
        /// under the boom tip; the cable line and tube mesh. Then the equipment with these assigned.
        /// </summary>
        static WinchRecoveryEquipment Rig(GameObject root)
        {
            Transform truck = root.transform;
            // Heights over the ground plane; the truck's root sits Pivot above it.
            const float lift = Host.Build.Pivot;
            Transform Part(string name, Transform parent, Vector3 position, Vector3 size, PrimitiveType shape = PrimitiveType.Cube, Vector3 modelOffset = default)
            {
                Transform part = Host.Build.Object(name, parent, position).transform;
                if (size != Vector3.zero)
                    Host.Build.Model(shape, name + " Model", part, modelOffset, shape == PrimitiveType.Cylinder ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity, size);
                return part;
            }

            Transform boom = Part("Boom", truck, new Vector3(0f, 1.45f - lift, -1.2f), new Vector3(0.22f, 0.22f, 1.9f), modelOffset: new Vector3(0f, 0f, -0.95f));
            Transform guide = Part("Boom Cable Guide", boom, new Vector3(0f, 0.15f, 0f), Vector3.zero);
            Transform exit = Part("Boom Cable Exit", boom, new Vector3(0f, 0f, -1.9f), Vector3.zero);
            Transform boomPin = Part("Boom Pin", boom, new Vector3(0f, -0.12f, -0.8f), Vector3.zero);
            Transform basePin = Part("Base Pin", truck, new Vector3(0f, 1.05f - lift, -0.4f), Vector3.zero);
            Transform barrel = Part("Barrel", truck, basePin.localPosition, new Vector3(0.5f, 0.1f, 0.1f), modelOffset: new Vector3(-0.25f, 0f, 0f));
            Transform rod = Part("Rod", boom, boomPin.localPosition, new Vector3(0.4f, 0.06f, 0.06f), modelOffset: new Vector3(-0.2f, 0f, 0f));
            Transform underlift = Part("Underlift", truck, new Vector3(0f, 0.45f - lift, -2.15f), new Vector3(1.2f, 0.12f, 0.5f), modelOffset: new Vector3(0f, 0f, -0.25f));
            Transform drum = Part("Drum", truck, new Vector3(0f, 1.5f - lift, -0.2f), new Vector3(0.46f, 0.5f, 0.46f), PrimitiveType.Cylinder);
            Transform cableStart = Part("Winch Cable Exit", truck, new Vector3(0f, 0.6f - lift, -2.3f), Vector3.zero);
            Transform hookPark = Part("Hook Park", exit, new Vector3(0f, -0.3f, 0f), Vector3.zero);
            MeshRenderer hook = Host.Build.Add<MeshRenderer>(Host.Build.Model(PrimitiveType.Cube, "Hook", hookPark, Vector3.zero, Quaternion.identity, new Vector3(0.08f, 0.15f, 0.05f)));

            LineRenderer cable = Host.Build.Object("Cable", truck).AddComponent<LineRenderer>();
            GameObject tube = Host.Build.Object("Cable Mesh", truck);
            tube.AddComponent<MeshFilter>();
            tube.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Cable" };

            var equipment = root.AddComponent<WinchRecoveryEquipment>();
            equipment.boom = boom;
            equipment.underlift = underlift;
            equipment.drum = drum;
            equipment.barrel = barrel;
            equipment.rod = rod;
            equipment.basePin = basePin;
            equipment.boomPin = boomPin;
            Host.Build.Set(equipment, "boomCableGuide", guide);
            Host.Build.Set(equipment, "boomCableExit", exit);
            Host.Build.Set(equipment, "cable", cable);
            Host.Build.Set(equipment, "cableMesh", tube.GetComponent<MeshFilter>());
            Host.Build.Set(equipment, "cableHook", hook);
            Host.Build.Set(equipment, "<CableStart>k__BackingField", cableStart);
            return equipment;
        }
    }
}
