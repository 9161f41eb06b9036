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
            { "showroom", ShowroomScene.Build },
            { "drag", DragScene.Build },
            { "drift", DriftScene.Build },
            { "stage", StageScene.Build },
            { "crawl", CrawlScene.Build },
            { "minibus", MinibusScene.Build },
            { "stunt", StuntScene.Build },
            { "trailer", TrailerScene.Build },
            { "winch", WinchScene.Build },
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
            Build.VisualAssets();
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

        /// <summary>
        /// The player camera as a driving scene holds it: the rig "Main Camera" with RCCP_Camera, its Pivot, and under
        /// that the rendered camera (tagged MainCamera, with the audio listener); beside it the cinematic camera rig with
        /// its FOV driver, the crash camera and the audio time scale.
        /// </summary>
        public static RCCP_Camera PlayerCamera(Vector3 position, Quaternion rotation)
        {
            GameObject rig = Object("Main Camera", null, position, rotation);
            rig.SetActive(false);
            GameObject pivot = Object("Pivot", rig.transform);
            GameObject view = Object("Camera", pivot.transform);
            view.tag = "MainCamera";
            Camera camera = view.AddComponent<Camera>();
            view.AddComponent<AudioListener>();
            RCCP_Camera player = rig.AddComponent<RCCP_Camera>();
            player.pivot = pivot;
            player.actualCamera = camera;
            rig.SetActive(true);

            GameObject cinematic = Object("Cinematic Camera");
            cinematic.AddComponent<RCCP_CinematicCamera>();
            Object("FOV", cinematic.transform).AddComponent<RCCP_FOVForCinematicCamera>();
            IfBuilt("RCCP_CrashCamera", "RCCP_CrashCamera");
            IfBuilt("Audio Time Scale", "RCCP_AudioTimeScale");
            return player;
        }

        /// <summary>
        /// An object with the component of the named project type, when that type is in the build; null otherwise. The
        /// crash camera, the audio time scale and the crash camera probe wait out of the build for the replay director
        /// they read, and join the scenes once they compile.
        /// </summary>
        public static Component IfBuilt(string objectName, string typeName)
        {
            Type type = typeof(RCCP_Camera).Assembly.GetType("QualeVo." + typeName);
            return type != null ? Object(objectName).AddComponent(type) : null;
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

        /// <summary>Height of the car helper's root over the ground when the car rests: inside the hull, at the centre of mass.</summary>
        public const float Pivot = 0.5f;

        /// <summary>
        /// A car as its prefab holds it: the root with the Rigidbody, the body collider, RCCP_CarController and
        /// RCCP_WheelSolver; the drivetrain children (inputs, engine, clutch, gearbox, differential, stability,
        /// aerodynamics, other add-ons with the fuel tank and the NOS); a front (steering, braking harder) and a rear
        /// (driven, with the handbrake) RCCP_Axle, each with two RCCP_WheelColliders; the body (a readable mesh) and wheel
        /// models; the hood, doors and trunk as detachable parts; the damage child (damage, deformation solver, damage
        /// mechanics, broken-part effects with a headlight and an exhaust). The root sits inside the hull, at the centre
        /// of mass's height (<see cref="Pivot"/> over the ground when the car rests), as a vehicle prefab's root does: the
        /// parts are laid out from the ground plane under it and then lowered by that height. It is built inactive and
        /// enabled whole, as a prefab instance is. A variant's builder changes the inactive root
        /// (<paramref name="variant"/>) before that, in the root's own space.
        /// </summary>
        public static RCCP_CarController Car(string name, Vector3 position, Quaternion rotation, Action<GameObject> variant = null)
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
                        new Vector3(2f * settings.radius, 0.5f * wheel.width, 2f * settings.radius)).GetComponent<Renderer>().sharedMaterial = Material("Tire");
                    return wheel;
                }
            }
            // Camera mounts: the hood view over the bonnet and a low view along the front left wheel.
            GameObject mounts = Object("Exterior Cameras", root.transform);
            mounts.AddComponent<RCCP_Exterior_Cameras>();
            Object("Hood Camera", mounts.transform, new Vector3(0f, 1.35f, 0.6f)).AddComponent<RCCP_HoodCamera>();
            Object("Wheel Camera", mounts.transform, new Vector3(-1.1f, 0.35f, -0.2f), Quaternion.Euler(0f, 10f, 0f)).AddComponent<RCCP_WheelCamera>();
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
            CarVisuals(root);
            root.AddComponent<RCCP_WheelSolver>();
            GameObject damage = Object("Damage", root.transform);
            damage.AddComponent<RCCP_Damage>();
            damage.AddComponent<RCCP_DeformationSolver>();
            damage.AddComponent<RCCP_DamageMechanics>();
            RCCP_BrokenPartEffect broken = damage.AddComponent<RCCP_BrokenPartEffect>();
            broken.headLight = Object("Headlight", root.transform, new Vector3(0.6f, 0.85f, 2.2f)).AddComponent<Light>();
            broken.headLight.type = LightType.Spot;
            broken.exhaust = Model(PrimitiveType.Cylinder, "Exhaust", root.transform, new Vector3(0.45f, 0.35f, -2.25f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.08f, 0.15f, 0.08f)).transform;
            // The root rises into the hull: the parts, the body collider and the centre of mass go down by as much.
            foreach (Transform child in root.transform)
                child.localPosition -= Vector3.up * Pivot;
            shell.center -= Vector3.up * Pivot;
            body.centerOfMass -= Vector3.up * Pivot;
            variant?.Invoke(root);
            root.SetActive(true);
            return car;
        }

        /// <summary>
        /// What every challenge scene holds around its course: the ground, a camera, a light, the EventSystem, the input
        /// manager and the player car (registered as the player); returns the car.
        /// </summary>
        public static RCCP_CarController ChallengeBase(Vector3 groundSize, Vector3 carPosition, Quaternion carRotation)
        {
            Ground(groundSize);
            MainCamera(carPosition + carRotation * new Vector3(0f, 4f - Pivot, -12f), carRotation * Quaternion.Euler(12f, 0f, 0f));
            Sun();
            EventSystem();
            Object("RCCP_InputManager").AddComponent<RCCP_InputManager>();
            RCCP_CarController car = Car("Car", carPosition, carRotation);
            RCCP_SceneManager.Instance.RegisterPlayer(car);
            return car;
        }

        /// <summary>A blank material, named for the inspector.</summary>
        public static Material Material(string name, Color color)
        {
            return new Material(Shader.Find("Standard")) { name = name, color = color };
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

        // ------------------------------------------------------------------ vehicle visuals and audio

        /// <summary>A blank material with a name (the tire squash finds the rubber by its material's name).</summary>
        public static Material Material(string name) => new Material(Shader.Find("Standard")) { name = name };

        /// <summary>A silent placeholder clip of the given length.</summary>
        public static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, Mathf.Max(1, (int)(seconds * 44100f)), 1, 44100, false);

        /// <summary>
        /// The car's lamps, light beams, audio, fake shadow, tire squash, wheel blur, calipers, the mechanical rig of
        /// the front uprights, the dashboard with its steering wheel, and the level of detail.
        /// </summary>
        static void CarVisuals(GameObject root)
        {
            Transform car = root.transform;
            GameObject lights = Object("Lights", car);
            Object("Light Cones", lights.transform).AddComponent<RCCP_LightCones>();
            lights.AddComponent<RCCP_Lights>();
            void Lamp(string name, RCCP_Light.LightType type, Vector3 at, Color color, float intensity)
            {
                bool front = at.z > 0f;
                GameObject go = Object(name, lights.transform, at, front ? Quaternion.Euler(5f, 0f, 0f) : Quaternion.Euler(0f, 180f, 0f));
                Light light = go.AddComponent<Light>();
                light.type = type == RCCP_Light.LightType.Headlight_LowBeam || type == RCCP_Light.LightType.Headlight_HighBeam ? LightType.Spot : LightType.Point;
                light.color = color;
                light.intensity = 0f;
                light.range = light.type == LightType.Spot ? 40f : 3f;
                RCCP_Light lamp = go.AddComponent<RCCP_Light>();
                lamp.lightType = type;
                lamp.intensity = intensity;
                lamp.emissiveColor = color;
                lamp.emissiveRenderer = Model(PrimitiveType.Cube, name + " Lens", go.transform, Vector3.zero, Quaternion.identity, new Vector3(0.3f, 0.12f, 0.04f)).GetComponent<Renderer>();
            }
            foreach (float side in new[] { -1f, 1f })
            {
                string s = side < 0f ? "L" : "R";
                Lamp("Low Beam " + s, RCCP_Light.LightType.Headlight_LowBeam, new Vector3(0.6f * side, 0.8f, 2.21f), Color.white, 2f);
                Lamp("High Beam " + s, RCCP_Light.LightType.Headlight_HighBeam, new Vector3(0.4f * side, 0.8f, 2.21f), Color.white, 3f);
                Lamp("Indicator Front " + s, side < 0f ? RCCP_Light.LightType.IndicatorLeftLight : RCCP_Light.LightType.IndicatorRightLight, new Vector3(0.82f * side, 0.65f, 2.21f), new Color(1f, 0.5f, 0f), 1f);
                Lamp("Brake " + s, RCCP_Light.LightType.Brakelight, new Vector3(0.65f * side, 0.9f, -2.21f), Color.red, 1f);
                Lamp("Tail " + s, RCCP_Light.LightType.Taillight, new Vector3(0.65f * side, 0.75f, -2.21f), Color.red, 0.4f);
                Lamp("Reverse " + s, RCCP_Light.LightType.Reverselight, new Vector3(0.35f * side, 0.75f, -2.21f), Color.white, 1f);
                Lamp("Indicator Rear " + s, side < 0f ? RCCP_Light.LightType.IndicatorLeftLight : RCCP_Light.LightType.IndicatorRightLight, new Vector3(0.82f * side, 0.9f, -2.21f), new Color(1f, 0.5f, 0f), 1f);
            }

            RCCP_Audio audio = Object("Audio", car).AddComponent<RCCP_Audio>();
            audio.engineSound.audioClip = Clip("Engine", 2f);
            audio.gearShiftingSound.audioClips = new[] { Clip("Gear", 0.3f) };
            audio.skidSound.audioClip = Clip("Skid", 1f);
            audio.crashSound.audioClips = new[] { Clip("Crash 1", 0.6f), Clip("Crash 2", 0.8f) };

            Object("Fake Shadow", car).AddComponent<RCCP_FakeShadow>();
            RCCP_TireDeformation squash = Object("Tire Deformation", car).AddComponent<RCCP_TireDeformation>();
            squash.useGpu = false;
            Object("LOD", car).AddComponent<RCCP_Lod>();

            // A blur disc in each wheel model, calipers behind the front hubs, and uprights with a lower arm each for the
            // front wheels in the rig's own visual root.
            GameObject mechanics = Object("Mechanics", car);
            RCCP_MechanicalVisualRig rig = root.AddComponent<RCCP_MechanicalVisualRig>();
            var uprights = new List<RCCP_MechanicalVisualRig.WheelBinding>();
            var links = new List<RCCP_MechanicalVisualRig.Link>();
            foreach (RCCP_WheelCollider wheel in root.GetComponentsInChildren<RCCP_WheelCollider>(true))
            {
                float radius = wheel.wheelSettings.radius;
                GameObject blur = Model(PrimitiveType.Cylinder, "Blur", wheel.wheelModel, Vector3.zero, Quaternion.Euler(0f, 0f, 90f), new Vector3(1.5f * radius, 0.26f * wheel.width, 1.5f * radius));
                blur.AddComponent<RCCP_WheelBlur>().wheelCollider = wheel;
                if (!wheel.GetComponentInParent<RCCP_Axle>(true).isSteer) continue;
                float side = wheel.transform.localPosition.x < 0f ? -1f : 1f;
                Vector3 hub = wheel.wheelModel.localPosition;
                GameObject caliper = Model(PrimitiveType.Cube, "Caliper " + wheel.name, car, hub + new Vector3(-0.15f * side, 0.05f, -0.18f), Quaternion.identity, new Vector3(0.06f, 0.15f, 0.1f));
                caliper.AddComponent<RCCP_Caliper>().wheelCollider = wheel;
                Transform upright = Model(PrimitiveType.Cube, "Upright " + wheel.name, mechanics.transform, hub - new Vector3(0.2f * side, 0f, 0f), Quaternion.identity, new Vector3(0.05f, 0.3f, 0.08f)).transform;
                uprights.Add(new RCCP_MechanicalVisualRig.WheelBinding { wheel = wheel, upright = upright, positionOffset = new Vector3(-0.2f * side, 0f, 0f) });
                Transform start = Object("Arm Mount " + wheel.name, mechanics.transform, hub + new Vector3(-0.65f * side, -0.1f, 0f)).transform;
                Transform end = Object("Arm End " + wheel.name, upright, new Vector3(0f, -0.33f, 0f)).transform;
                GameObject arm = Model(PrimitiveType.Cube, "Lower Arm " + wheel.name, mechanics.transform, start.localPosition, Quaternion.identity, new Vector3(0.45f, 0.04f, 0.06f));
                links.Add(new RCCP_MechanicalVisualRig.Link { part = arm.transform, start = start, end = end, localAxis = new Vector3(side, 0f, 0f) });
            }
            rig.visualRoot = mechanics.transform;
            rig.wheels = uprights.ToArray();
            rig.links = links.ToArray();

            // The dashboard turns the steering wheel in front of the driver's seat.
            RCCP_Visual_Dashboard dashboard = Object("Dashboard", car).AddComponent<RCCP_Visual_Dashboard>();
            dashboard.steeringWheel = Object("Steering Wheel", dashboard.transform, new Vector3(-0.37f, 1.05f, 0.55f), Quaternion.Euler(-20f, 0f, 0f)).transform;
            Model(PrimitiveType.Cylinder, "Rim", dashboard.steeringWheel, Vector3.zero, Quaternion.Euler(90f, 0f, 0f), new Vector3(0.38f, 0.01f, 0.38f));
            root.AddComponent<RCCP_BodyShellToggle>();
            Driver(car, dashboard);
        }

        /// <summary>
        /// A placeholder driver on the left seat: a chest, neck and head, and two arms of upper arm, forearm and hand
        /// bones reaching for grips on the steering wheel rim; a gear lever with its grip. RCCP_SeatedDriver poses it.
        /// </summary>
        static void Driver(Transform car, RCCP_Visual_Dashboard dashboard)
        {
            Transform seat = Object("Driver Seat", car, new Vector3(-0.37f, 0.6f, -0.1f)).transform;
            Transform Bone(string name, Transform parent, Vector3 local, Vector3 size)
            {
                Transform bone = Object(name, parent, local).transform;
                Model(PrimitiveType.Cube, name + " Mesh", bone, Vector3.zero, Quaternion.identity, size);
                return bone;
            }
            Transform chest = Bone("Upper Chest", seat, new Vector3(0f, 0.35f, 0f), new Vector3(0.36f, 0.3f, 0.2f));
            Transform neck = Bone("Neck", chest, new Vector3(0f, 0.22f, 0f), new Vector3(0.08f, 0.1f, 0.08f));
            Transform head = Bone("Head", neck, new Vector3(0f, 0.15f, 0f), new Vector3(0.18f, 0.22f, 0.2f));
            // On the seat, so the driver's meshes are below it (the driver camera previews a driver it can see).
            RCCP_SeatedDriver driver = seat.gameObject.AddComponent<RCCP_SeatedDriver>();
            foreach (float side in new[] { -1f, 1f })
            {
                string s = side < 0f ? "left" : "right", name = side < 0f ? "Left" : "Right";
                Transform upper = Bone(name + " Upper Arm", chest, new Vector3(0.2f * side, 0.12f, 0.02f), new Vector3(0.08f, 0.08f, 0.08f));
                Transform fore = Bone(name + " Forearm", upper, new Vector3(0.02f * side, -0.2f, 0.2f), new Vector3(0.07f, 0.07f, 0.07f));
                Transform hand = Bone(name + " Hand", fore, new Vector3(-0.02f * side, 0.08f, 0.26f), new Vector3(0.06f, 0.08f, 0.03f));
                Transform grip = Object(name + " Wheel Grip", dashboard.steeringWheel, new Vector3(0.17f * side, 0f, 0f), Quaternion.Euler(0f, 0f, -90f * side)).transform;
                Set(driver, s + "UpperArm", upper);
                Set(driver, s + "Forearm", fore);
                Set(driver, s + "Hand", hand);
                Set(driver, s + "WheelGrip", grip);
            }
            Transform lever = Object("Gear Lever", car, new Vector3(0f, 0.65f, 0.15f)).transform;
            Model(PrimitiveType.Cube, "Knob", lever, new Vector3(0f, 0.12f, 0f), Quaternion.identity, new Vector3(0.04f, 0.24f, 0.04f));
            Set(driver, "seatMount", seat);
            Set(driver, "dashboard", dashboard);
            Set(driver, "gearbox", car.GetComponentInChildren<RCCP_Gearbox>(true));
            Set(driver, "shifterPivot", lever);
            Set(driver, "shiftGrip", Object("Shift Grip", lever, new Vector3(0f, 0.24f, 0f)).transform);
            Set(driver, "wheelGripSource", dashboard.steeringWheel);
            Set(driver, "upperChest", chest);
            Set(driver, "neck", neck);
            Set(driver, "head", head);
            Set(driver, "fpsHeadRenderers", new[] { head.GetComponentInChildren<Renderer>() });
        }

        /// <summary>
        /// Assets the visuals and audio load: the audio mixer in the settings (a group per audio category, with the
        /// pitch, volume and category volumes exposed), the ground materials with their skidmarks prefab, and the
        /// prototype vehicle list.
        /// </summary>
        internal static void VisualAssets()
        {
            var mixer = UnityEngine.Audio.AudioMixer.Create("RCCP_AudioMixer", Enum.GetNames(typeof(RCCP_AudioCategory)));
            mixer.Expose("RCCP_Pitch", 1f).Expose("volume", 0f);
            foreach (RCCP_AudioCategory category in Enum.GetValues(typeof(RCCP_AudioCategory)))
                mixer.Expose(RCCP_AudioCategories.VolumeParameter(category), 0f);
            RCCP_Settings settings = RCCP_Settings.Instance;
            if (settings) settings.audioMixer = mixer.FindMatchingGroups("Master")[0];

            Engine.prefabDepth++;
            try
            {
                GameObject marks = Object("RCCP_Skidmarks");
                marks.AddComponent<MeshFilter>().sharedMesh = new Mesh();
                marks.AddComponent<MeshRenderer>().sharedMaterial = Material("Skidmarks");
                var ground = ScriptableObject.CreateInstance<RCCP_GroundMaterials>();
                ground.frictions = new[] { new RCCP_GroundMaterials.GroundMaterialFrictions { groundSound = Clip("Asphalt Skid", 1f), skidmark = marks.AddComponent<RCCP_Skidmarks>() } };
                Resources.Register("RCCP_GroundMaterials", ground);

                var prototypes = ScriptableObject.CreateInstance<RCCP_PrototypeContent>();
                // Another model than the player's car: its body mesh is finer, so its damage data does not fit that car.
                prototypes.vehicles = new[] { Car("Prototype Car", Vector3.zero, Quaternion.identity,
                    root => root.transform.Find("Body").GetComponent<MeshFilter>().sharedMesh = GridBox(14)) };
                Resources.Register("RCCP_PrototypeContent", prototypes);
            }
            finally
            {
                Engine.prefabDepth--;
            }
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
