// Shared scene helpers: the registry of the host's scenes and the pieces every scene builder uses (objects,
// serialized fields set as the engine's loader would, a canvas with texts and buttons, camera, light, ground).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QualeVo.Host
{
    /// <summary>The host's scenes, registered with the scene manager under a name and a path.</summary>
    public static class Scenes
    {
        public static readonly string[] Names = { "menu", "track", "drag", "drift", "stage", "crawl", "minibus", "stunt", "inspection", "trailer", "winch", "derby", "showroom" };

        public static string PathOf(string name) => "Scenes/" + name + ".unity";

        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>
        {
            { "menu", MenuScene.Build },
            { "track", TrackScene.Build },
            { "inspection", InspectionScene.Build },
            { "derby", DerbyScene.Build },
        };

        internal static void Register()
        {
            foreach (string name in Names)
            {
                Action build = builders.TryGetValue(name, out Action b) ? b : () => EmptyScene.Build(name);
                SceneManager.Register(name, PathOf(name), build);
            }
        }

        /// <summary>Assets that the code loads with Resources.Load and that are made in code, not read from src/Resources.</summary>
        internal static void RegisterAssets()
        {
            var inputActions = ScriptableObject.CreateInstance<RCCP_InputActions>();
            inputActions.name = "RCCP_InputActions";
            inputActions.inputActions = Resources.Load<UnityEngine.InputSystem.InputActionAsset>("RCCP_Controls");
            Resources.Register("RCCP_InputActions", inputActions);
        }

        /// <summary>One line a vehicle: name, position, signed speed, gear, engine speed and wheels on the ground.</summary>
        internal static void ShowVehicles(TextWriter output)
        {
            var cars = new List<RCCP_CarController>(UnityEngine.Object.FindObjectsByType<RCCP_CarController>(FindObjectsSortMode.InstanceID));
            foreach (RCCP_CarController car in cars)
            {
                Vector3 p = car.transform.position;
                int grounded = 0, wheels = car.AllWheelColliders.Length;
                foreach (RCCP_WheelCollider wheel in car.AllWheelColliders)
                    if (wheel.isActiveAndEnabled && wheel.IsGrounded) grounded++;
                string gear = car.direction < 0 ? "R" : car.NGearNow ? "N" : (car.currentGear + 1).ToString(CultureInfo.InvariantCulture);
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: pos ({1}, {2}, {3}) speed {4} km/h gear {5} rpm {6:F0} grounded {7}/{8}",
                    car.name, Number(p.x, "F2"), Number(p.y, "F2"), Number(p.z, "F2"), Number(car.speed, "F1"), gear, car.engineRPM, grounded, wheels));
            }
        }

        // A value that rounds to zero prints without a sign.
        static string Number(float value, string format)
        {
            string text = value.ToString(format, CultureInfo.InvariantCulture);
            return text.StartsWith("-") && text.Trim('-', '0', '.').Length == 0 ? text.Substring(1) : text;
        }
    }

    /// <summary>A scene not filled yet: ground, a camera and a light.</summary>
    static class EmptyScene
    {
        public static void Build(string name)
        {
            global::QualeVo.Host.Build.Ground(new Vector3(200f, 1f, 200f));
            global::QualeVo.Host.Build.MainCamera(new Vector3(0f, 5f, -10f), Quaternion.Euler(20f, 0f, 0f));
            global::QualeVo.Host.Build.Sun();
        }
    }

    public static class Build
    {
        const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Sets a serialized field by name, as the engine's loader does for public and [SerializeField] fields.</summary>
        public static void Set(object target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, FieldFlags | BindingFlags.DeclaredOnly);
                if (f == null) continue;
                f.SetValue(target, value);
                return;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        public static T Get<T>(object target, string field)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, FieldFlags | BindingFlags.DeclaredOnly);
                if (f != null) return (T)f.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        public static GameObject Object(string name, Transform parent = null, Vector3? localPosition = null, Quaternion? localRotation = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            if (localPosition.HasValue) go.transform.localPosition = localPosition.Value;
            if (localRotation.HasValue) go.transform.localRotation = localRotation.Value;
            return go;
        }

        public static T Add<T>(GameObject go) where T : Component => go.GetComponent<T>() ?? go.AddComponent<T>();

        public static GameObject Ground(Vector3 size)
        {
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.transform.localScale = size;
            ground.transform.position = new Vector3(0f, -size.y * 0.5f, 0f);
            return ground;
        }

        public static Camera MainCamera(Vector3 position, Quaternion rotation)
        {
            GameObject go = Object("Main Camera", null, position, rotation);
            go.tag = "MainCamera";
            Camera camera = go.AddComponent<Camera>();
            go.AddComponent<AudioListener>();
            return camera;
        }

        public static Light Sun()
        {
            GameObject go = Object("Directional Light", null, new Vector3(0f, 10f, 0f), Quaternion.Euler(50f, -30f, 0f));
            Light light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            return light;
        }

        public static EventSystem EventSystem()
        {
            GameObject go = Object("EventSystem");
            go.AddComponent<StandaloneInputModule>();
            return go.AddComponent<EventSystem>();
        }

        // ------------------------------------------------------------------ vehicles

        /// <summary>
        /// A car as its prefab holds it: the root with the Rigidbody, the body collider, RCCP_CarController and
        /// RCCP_WheelSolver; the drivetrain children (inputs, engine, clutch, gearbox, differential, stability,
        /// aerodynamics, other add-ons with the fuel tank and the NOS); a front (steering, braking harder) and a rear
        /// (driven, with the handbrake) RCCP_Axle, each with two RCCP_WheelColliders; the body (a readable mesh) and wheel
        /// models; the hood, doors and trunk as detachable parts; the damage child (damage, deformation solver, damage
        /// mechanics, broken-part effects with a headlight and an exhaust). The root sits at ground level when the car
        /// rests; it is built inactive and enabled whole, as a prefab instance is.
        /// </summary>
        public static RCCP_CarController Car(string name, Vector3 position, Quaternion rotation)
        {
            const float track = 0.78f, front = 1.35f, rear = -1.3f, top = 0.45f;
            GameObject root = Object(name, null, position, rotation);
            root.SetActive(false);
            Rigidbody body = root.AddComponent<Rigidbody>();
            BoxCollider shell = root.AddComponent<BoxCollider>();
            shell.center = new Vector3(0f, 0.8f, 0f);
            shell.size = new Vector3(1.8f, 1f, 4.4f);
            body.mass = 1350f;
            body.centerOfMass = new Vector3(0f, 0.5f, -0.05f);
            RCCP_CarController car = root.AddComponent<RCCP_CarController>();
            Model(PrimitiveType.Cube, "Body", root.transform, shell.center, Quaternion.identity, shell.size)
                .GetComponent<MeshFilter>().sharedMesh = GridBox(12);
            BodyParts(root.transform, body);

            Transform models = Object("Wheel Models", root.transform).transform;
            RCCP_Axle Axle(string axleName, float z, bool steer)
            {
                RCCP_Axle axle = Object(axleName, root.transform).AddComponent<RCCP_Axle>();
                axle.isSteer = steer;
                axle.isPower = !steer;
                axle.leftWheelCollider = Wheel(axleName[0] + "L", new Vector3(-track, top, z));
                axle.rightWheelCollider = Wheel(axleName[0] + "R", new Vector3(track, top, z));
                return axle;

                RCCP_WheelCollider Wheel(string wheelName, Vector3 local)
                {
                    RCCP_WheelCollider wheel = Object(wheelName, axle.transform, local).AddComponent<RCCP_WheelCollider>();
                    RCCP_WheelSettings settings = RCCP_WheelSettings.Default;
                    settings.radius = 0.33f;
                    settings.spring = 40000f;
                    wheel.wheelSettings = settings;
                    // Saved wheel data, as the setup tool leaves it in a prefab.
                    Set(wheel, "wheelData", RCCP_WheelConversion.FromLegacy(wheel.ReadLegacyData(), out _));
                    Set(wheel, "wheelDataVersion", 1);
                    float rest = settings.suspensionDistance * (1f - settings.targetPosition);
                    wheel.wheelModel = Object(wheelName + " Model", models, local - new Vector3(0f, rest, 0f)).transform;
                    Model(PrimitiveType.Cylinder, "Tire", wheel.wheelModel, Vector3.zero, Quaternion.Euler(0f, 0f, 90f),
                        new Vector3(2f * settings.radius, 0.5f * wheel.width, 2f * settings.radius));
                    return wheel;
                }
            }
            RCCP_Axle frontAxle = Axle("Front Axle", front, true);
            RCCP_Axle rearAxle = Axle("Rear Axle", rear, false);
            frontAxle.maxBrakeTorque = 2400f;
            rearAxle.maxBrakeTorque = 1400f;
            rearAxle.isHandbrake = true;

            Object("Inputs", root.transform).AddComponent<RCCP_Input>();
            Object("Engine", root.transform).AddComponent<RCCP_Engine>();
            Object("Clutch", root.transform).AddComponent<RCCP_Clutch>();
            Object("Gearbox", root.transform).AddComponent<RCCP_Gearbox>();
            Object("Differential", root.transform).AddComponent<RCCP_Differential>().connectedAxle = rearAxle;
            Object("Stability", root.transform).AddComponent<RCCP_Stability>();
            Object("Aerodynamics", root.transform).AddComponent<RCCP_AeroDynamics>();
            Transform addons = Object("Other Addons", root.transform).AddComponent<RCCP_OtherAddons>().transform;
            Object("Fuel Tank", addons).AddComponent<RCCP_FuelTank>();
            Object("NOS", addons).AddComponent<RCCP_Nos>();
            root.AddComponent<RCCP_WheelSolver>();
            GameObject damage = Object("Damage", root.transform);
            damage.AddComponent<RCCP_Damage>();
            damage.AddComponent<RCCP_DeformationSolver>();
            damage.AddComponent<RCCP_DamageMechanics>();
            RCCP_BrokenPartEffect broken = damage.AddComponent<RCCP_BrokenPartEffect>();
            broken.headLight = Object("Headlight", root.transform, new Vector3(0.6f, 0.85f, 2.2f)).AddComponent<Light>();
            broken.headLight.type = LightType.Spot;
            broken.exhaust = Model(PrimitiveType.Cylinder, "Exhaust", root.transform, new Vector3(0.45f, 0.35f, -2.25f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.08f, 0.15f, 0.08f)).transform;
            root.SetActive(true);
            return car;
        }

        /// <summary>
        /// The body's hood, doors and trunk: each a body of its own on a ConfigurableJoint to the car, locked at start,
        /// with an RCCP_DetachablePart. The hood and trunk hinge about the car's width, the doors about the vertical at
        /// their front edge; angular X is the hinge, limited to 70 degrees on the side each opens to.
        /// </summary>
        static void BodyParts(Transform root, Rigidbody chassis)
        {
            Part("Hood", new Vector3(0f, 1.33f, 1.55f), new Vector3(1.6f, 0.06f, 1.1f), new Vector3(0f, 0f, -0.55f), Vector3.right, -70f, 0f, 15f);
            Part("Trunk", new Vector3(0f, 1.33f, -1.75f), new Vector3(1.6f, 0.06f, 0.8f), new Vector3(0f, 0f, 0.4f), Vector3.right, 0f, 70f, 12f);
            Part("Door FL", new Vector3(-0.93f, 0.85f, 0.35f), new Vector3(0.06f, 0.7f, 1.2f), new Vector3(0f, 0f, 0.6f), Vector3.up, 0f, 70f, 20f);
            Part("Door FR", new Vector3(0.93f, 0.85f, 0.35f), new Vector3(0.06f, 0.7f, 1.2f), new Vector3(0f, 0f, 0.6f), Vector3.up, -70f, 0f, 20f);

            void Part(string name, Vector3 local, Vector3 size, Vector3 hinge, Vector3 axis, float low, float high, float mass)
            {
                GameObject go = Object(name, root, local);
                Rigidbody body = go.AddComponent<Rigidbody>();
                body.mass = mass;
                go.AddComponent<BoxCollider>().size = size;
                Model(PrimitiveType.Cube, name + " Model", go.transform, Vector3.zero, Quaternion.identity, size)
                    .GetComponent<MeshFilter>().sharedMesh = GridBox(6);
                ConfigurableJoint joint = go.AddComponent<ConfigurableJoint>();
                joint.connectedBody = chassis;
                joint.anchor = hinge;
                joint.axis = axis;
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
                joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
                joint.angularXMotion = ConfigurableJointMotion.Limited;
                joint.lowAngularXLimit = new SoftJointLimit { limit = low };
                joint.highAngularXLimit = new SoftJointLimit { limit = high };
                go.AddComponent<RCCP_DetachablePart>();
            }
        }

        /// <summary>A readable unit cube whose faces are split into n x n quads, so a dent moves only the vertices near it.</summary>
        public static Mesh GridBox(int n)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int axis = 0; axis < 3; axis++)
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 normal = Vector3.zero, u = Vector3.zero, w = Vector3.zero;
                    normal[axis] = side;
                    u[(axis + 1) % 3] = 1f;
                    w[(axis + 2) % 3] = 1f;
                    if (Vector3.Dot(Vector3.Cross(w, u), normal) < 0f) (u, w) = (w, u);
                    int start = vertices.Count;
                    for (int i = 0; i <= n; i++)
                        for (int j = 0; j <= n; j++)
                            vertices.Add(normal * 0.5f + u * (i / (float)n - 0.5f) + w * (j / (float)n - 0.5f));
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < n; j++)
                        {
                            int a = start + i * (n + 1) + j, b = a + n + 1;
                            triangles.AddRange(new[] { a, a + 1, b + 1, a, b + 1, b });
                        }
                }
            var mesh = new Mesh { name = "Grid Box" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A placeholder mesh without a collider.</summary>
        public static GameObject Model(PrimitiveType type, string name, Transform parent, Vector3 localPosition, Quaternion localRotation, Vector3 scale)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            Collider collider = go.GetComponent<Collider>();
            if (collider) UnityEngine.Object.DestroyImmediate(collider);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = localRotation;
            go.transform.localScale = scale;
            return go;
        }

        /// <summary>A static box (with its collider) whose centre is at position.</summary>
        public static GameObject Box(string name, Vector3 position, Vector3 size, Quaternion? rotation = null)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.position = position;
            go.transform.rotation = rotation ?? Quaternion.identity;
            go.transform.localScale = size;
            return go;
        }

        // ------------------------------------------------------------------ UI

        public static Canvas Canvas(string name, GameObject existing = null)
        {
            GameObject go = existing ?? new GameObject(name, typeof(RectTransform));
            if (!(go.transform is RectTransform)) go.AddComponent<RectTransform>();
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            go.AddComponent<CanvasScaler>();
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size, Vector2? anchor = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor ?? new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
            return rt;
        }

        /// <summary>A rectangle that fills its parent.</summary>
        public static RectTransform Stretch(string name, Transform parent)
        {
            RectTransform rt = Rect(name, parent, Vector2.zero, Vector2.zero);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            return rt;
        }

        public static Image Image(string name, Transform parent, Vector2 position, Vector2 size, Color? color = null)
        {
            Image image = Rect(name, parent, position, size).gameObject.AddComponent<Image>();
            image.color = color ?? Color.white;
            return image;
        }

        public static Text Text(string name, Transform parent, string text, Vector2 position, Vector2 size, int fontSize = 24)
        {
            Text t = Rect(name, parent, position, size).gameObject.AddComponent<Text>();
            t.text = text;
            t.fontSize = fontSize;
            return t;
        }

        /// <summary>A button with an Image as its target graphic and a child Text named <paramref name="labelName"/>.</summary>
        public static Button Button(string name, Transform parent, string label, Vector2 position, Vector2 size, string labelName = "Text")
        {
            Image image = Image(name, parent, position, size, new Color(0.15f, 0.16f, 0.18f, 1f));
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Text(labelName, image.transform, label, Vector2.zero, size);
            return button;
        }
    }
}
