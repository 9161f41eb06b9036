// Scene "trailer": the tow car with a trailer hitch (an RCCP_TrailerAttacher trigger under its other add-ons) and,
// 1 m behind it, a single-axle trailer parked in the delivery bay; the delivery challenge (started on play), its HUD
// readout, a Retry button calling DeliveryHUD.Retry and a Detach button calling the trailer's DetachTrailer, as the
// scene's buttons would; the banner.
using QualeVo.DrivingSandbox.TrailerDelivery;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class TrailerScene
    {
        /// <summary>The car's hitch point in its own space; the trailer's drawbar tip in the trailer's.</summary>
        static readonly Vector3 CarHitch = new Vector3(0f, 0.5f, -2.4f), TrailerHitch = new Vector3(0f, 0.5f, 2.6f);

        public static void Build()
        {
            Host.Build.Ground(new Vector3(400f, 1f, 400f));
            RCCP_CarController car = Host.Build.Car("Car", new Vector3(0f, 0.5f + Host.Build.Pivot, 0f), Quaternion.identity, root =>
            {
                Transform addons = root.transform.Find("Other Addons");
                Hitch("Trailer Attacher", addons, CarHitch);
            });
            RCCP_SceneManager.Instance.RegisterPlayer(car);

            // The trailer stands with its drawbar tip 1 m behind the car's hitch; the bay is around it.
            Vector3 trailerPosition = new Vector3(0f, 0.3f, CarHitch.z - 1f - TrailerHitch.z);
            RCCP_TrailerController trailer = Trailer(trailerPosition);
            BoxCollider bay = Host.Build.Object("Delivery Bay", null, new Vector3(0f, 1.5f, trailerPosition.z)).AddComponent<BoxCollider>();
            bay.isTrigger = true;
            bay.size = new Vector3(3.5f, 3f, 6f);
            Host.Build.Model(PrimitiveType.Cube, "Bay Paint", bay.transform, new Vector3(0f, -1.495f, 0f), Quaternion.identity, new Vector3(3.5f, 0.01f, 6f));
            Transform target = Host.Build.Object("Target Pose", bay.transform).transform;

            GameObject delivery = Host.Build.Object("Trailer Delivery");
            delivery.SetActive(false);
            var challenge = delivery.AddComponent<TrailerDeliveryChallenge>();
            Host.Build.Set(challenge, "towVehicle", car);
            Host.Build.Set(challenge, "trailer", trailer);
            Host.Build.Set(challenge, "trailerBounds", trailer.GetComponent<BoxCollider>());
            Host.Build.Set(challenge, "bay", bay);
            Host.Build.Set(challenge, "targetPose", target);
            Host.Build.Set(challenge, "startOnPlay", true);

            Transform canvas = Host.Build.Canvas("HUD").transform;
            Text readout = Host.Build.Text("Readout", canvas, string.Empty, new Vector2(0f, 440f), new Vector2(1200f, 60f), 30);
            Button retry = Host.Build.Button("Retry", canvas, "RETRY", new Vector2(820f, 470f), new Vector2(200f, 70f));
            Button detach = Host.Build.Button("Detach", canvas, "DETACH", new Vector2(820f, 380f), new Vector2(200f, 70f));
            var hud = delivery.AddComponent<DeliveryHUD>();
            Host.Build.Set(hud, "challenge", challenge);
            Host.Build.Set(hud, "readout", readout);
            Host.Build.Set(hud, "resultNotification", MenuScene.Banner(canvas));
            Host.Build.Set(hud, "towRetrySpawn", Host.Build.Object("Tow Retry Spawn", null, car.transform.position).transform);
            Host.Build.Set(hud, "trailerRetrySpawn", Host.Build.Object("Trailer Retry Spawn", null, trailerPosition).transform);
            retry.onClick.AddListener(hud.Retry);
            detach.onClick.AddListener(trailer.DetachTrailer);
            delivery.SetActive(true);

            Host.Build.EventSystem();
            Host.Build.MainCamera(new Vector3(8f, 6f, -14f), Quaternion.Euler(20f, -30f, 0f));
            Host.Build.Sun();
            Host.Build.Object("RCCP_InputManager").AddComponent<RCCP_InputManager>();
        }

        /// <summary>A hitch point: a small trigger box with an RCCP_TrailerAttacher, on the layer ray casts skip.</summary>
        static RCCP_TrailerAttacher Hitch(string name, Transform parent, Vector3 position)
        {
            GameObject go = Host.Build.Object(name, parent, position);
            go.layer = LayerMask.NameToLayer("Ignore Raycast");
            BoxCollider trigger = go.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(0.3f, 0.4f, 0.3f);
            return go.AddComponent<RCCP_TrailerAttacher>();
        }

        /// <summary>
        /// A single-axle trailer as its prefab holds it: the Rigidbody (600 kg) with the body box (also its bounds) on
        /// the root; RCCP_CarController and RCCP_WheelSolver for its wheels, one free-rolling RCCP_Axle with two
        /// RCCP_WheelColliders; the drawbar with its jockey stand (a foot that holds the nose up while the trailer
        /// stands alone); the hitch joint at the drawbar tip, its attacher there, and RCCP_TrailerController.
        /// </summary>
        static RCCP_TrailerController Trailer(Vector3 position)
        {
            GameObject root = Host.Build.Object("Trailer", null, position);
            root.SetActive(false);
            Rigidbody body = root.AddComponent<Rigidbody>();
            body.mass = 600f;
            body.centerOfMass = new Vector3(0f, 0.75f, 0.2f);
            BoxCollider shell = root.AddComponent<BoxCollider>();
            shell.center = new Vector3(0f, 0.9f, 0f);
            shell.size = new Vector3(1.8f, 0.9f, 3f);
            root.AddComponent<RCCP_CarController>();
            Host.Build.Model(PrimitiveType.Cube, "Body", root.transform, shell.center, Quaternion.identity, shell.size);
            Host.Build.Model(PrimitiveType.Cube, "Drawbar", root.transform, new Vector3(0f, 0.5f, 2.05f), Quaternion.identity, new Vector3(0.12f, 0.1f, 1.1f));

            GameObject stand = Host.Build.Object("Jockey Stand", root.transform, new Vector3(0f, 0.29f, 2.3f));
            stand.AddComponent<BoxCollider>().size = new Vector3(0.15f, 0.42f, 0.15f);

            RCCP_Axle axle = Host.Build.Object("Axle", root.transform).AddComponent<RCCP_Axle>();
            axle.isBrake = false;
            axle.leftWheelCollider = Wheel("L", -1.05f);
            axle.rightWheelCollider = Wheel("R", 1.05f);
            root.AddComponent<RCCP_WheelSolver>();

            ConfigurableJoint joint = root.AddComponent<ConfigurableJoint>();
            joint.anchor = TrailerHitch;
            Hitch("Hitch", root.transform, TrailerHitch);
            RCCP_TrailerController trailer = root.AddComponent<RCCP_TrailerController>();
            root.SetActive(true);
            return trailer;

            RCCP_WheelCollider Wheel(string side, float x)
            {
                Vector3 local = new Vector3(x, 0.45f, -0.3f);
                RCCP_WheelCollider wheel = Host.Build.Object("Wheel " + side, axle.transform, local).AddComponent<RCCP_WheelCollider>();
                RCCP_WheelSettings settings = RCCP_WheelSettings.Default;
                settings.radius = 0.33f;
                settings.spring = 30000f;
                wheel.wheelSettings = settings;
                Host.Build.Set(wheel, "wheelData", RCCP_WheelConversion.FromLegacy(wheel.ReadLegacyData(), out _));
                Host.Build.Set(wheel, "wheelDataVersion", 1);
                float rest = settings.suspensionDistance * (1f - settings.targetPosition);
                wheel.wheelModel = Host.Build.Object("Wheel " + side + " Model", root.transform, local - new Vector3(0f, rest, 0f)).transform;
                Host.Build.Model(PrimitiveType.Cylinder, "Tire", wheel.wheelModel, Vector3.zero, Quaternion.Euler(0f, 0f, 90f),
                    new Vector3(2f * settings.radius, 0.5f * wheel.width, 2f * settings.radius));
                return wheel;
            }
        }
    }
}
