// Scene "showroom": choose a vehicle of the demo registry, spawn it, customize and upgrade it. The registries
// RCCP_DemoVehicles (three cars from the car helper, made as prefab templates outside any scene, each with its
// customization parts) and RCCP_ChangableWheels (three wheel models) are registered for Resources.Load on the first
// load. The demo warms its vehicle pool behind the loading panel, the player starts in the first car, and the
// dashboard's customization panel holds the decal, decal side, neon, siren, spoiler, wheel, upgrade and delete buttons.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace QualeVo.Host
{
    /// <summary>
    /// Builds the showroom in a fixed order: the registries first, since the scene's first car and
    /// its vehicle buttons read them; then the world, the selection UI and the loading panel; then
    /// the customization panel, which ends hidden and is handed to the dashboard.
    /// </summary>
    static class ShowroomScene
    {
        /// <summary>The registry's cars: name, engine torque (Nm), top speed (km/h).</summary>
        static readonly (string name, float torque, float speed)[] vehicles =
        {
            ("RCCP_Sedan01", 350f, 220f), ("RCCP_CompactSUV01", 420f, 200f), ("RCCP_MidEngineCoupe01", 480f, 280f),
        };

        /// <summary>
        /// Static, so the cache outlives the scene; one entry per material name, shared by the
        /// registry cars' part lists and the customization buttons.
        /// </summary>
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>A customization material, one per name, shared by the vehicles' lists and the buttons.</summary>
        static Material Material(string name)
        {
            // The Unity object check fails for a destroyed material as well as a missing one, so a
            // destroyed entry is replaced by a fresh material under the same name.
            if (materials.TryGetValue(name, out Material material) && material) return material;
            material = new Material(Shader.Find("Standard")) { name = name };
            // Stores and returns the new material in one step; later calls with the same name get
            // this same instance.
            return materials[name] = material;
        }

        public static void Build()
        {
            // Must run before RCCP_DemoVehicles.Instance is read below: the registry is built and
            // registered only on the first load and reused after that.
            Registries();
            Host.Build.Ground(new Vector3(400f, 1f, 400f));
            RCCP_Camera camera = Host.Build.PlayerCamera(new Vector3(0f, 4f, -12f), Quaternion.Euler(12f, 0f, 0f));
            camera.cameraMode = RCCP_Camera.CameraMode.TPS;
            Light sun = Host.Build.Sun();
            Host.Build.Object("RCCP_InputManager").AddComponent<RCCP_InputManager>();

            // The car selection camera turns around the turntable where the player car starts.
            Transform turntable = Host.Build.Object("Turntable", null, Vector3.zero).transform;
            Camera selectionCamera = Host.Build.Object("Selection Camera", null, new Vector3(0f, 2f, -6f)).AddComponent<Camera>();
            selectionCamera.gameObject.AddComponent<RCCP_CameraCarSelection>().target = turntable;

            RCCP_DemoVehicles registry = RCCP_DemoVehicles.Instance;
            // The first registry car starts on the turntable's spot at the origin, raised 0.5
            // above the build pivot.
            RCCP.SpawnRCC(registry.vehicles[0], new Vector3(0f, 0.5f + Host.Build.Pivot, 0f), Quaternion.identity, true, true, true);

            var demo = Host.Build.Object("Demo").AddComponent<RCCP_Demo>();
            demo.cameraMode = RCCP_Camera.CameraMode.TPS;
            var selection = demo.gameObject.AddComponent<RCCP_CarSelectionExample>();
            selection.demo = demo;

            Transform canvas = Host.Build.Canvas("Showroom Canvas").transform;
            for (int i = 0; i < registry.vehicles.Length; i++)
            {
                // A fresh copy per pass, so each lambda keeps its own car: x = -840 + 170·i gives
                // buttons at -840, -670 and -500 for the three cars.
                int index = i;
                Button("Vehicle " + (i + 1), canvas, "VEHICLE " + (i + 1), new Vector2(-840f + 170f * i, 500f), () => demo.SelectVehicle(index));
            }
            Button("Spawn", canvas, "SPAWN", new Vector2(-330f, 500f), demo.Spawn);
            Button("Restart", canvas, "RESTART", new Vector2(-160f, 500f), demo.RestartScene);
            Button("Quit", canvas, "QUIT", new Vector2(10f, 500f), demo.Quit);
            Button("Previous", canvas, "<", new Vector2(600f, 500f), selection.Previous);
            Button("Next", canvas, ">", new Vector2(860f, 500f), selection.Next);
            Button("Select", canvas, "SELECT", new Vector2(730f, 440f), selection.Select);
            // The name label sits at x 730, between the Previous (600) and Next (860) arrows.
            selection.vehicleName = Text("Vehicle Name", canvas, "", new Vector2(730f, 500f), new Vector2(180f, 40f));

            // The loading panel covers the selection while the demo warms its vehicle pool.
            RectTransform panel = Host.Build.Stretch("Loading Panel", canvas);
            // The loading panel covers the whole canvas at 80% black.
            panel.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);
            // Added to the canvas rather than to the panel, and wired to the selection, the panel
            // and the progress fill and label.
            var loading = canvas.gameObject.AddComponent<RCCP_UI_VehicleSelectionLoading>();
            loading.carSelection = selection;
            loading.loadingPanel = panel.gameObject;
            loading.progressFill = Host.Build.Image("Progress", panel, new Vector2(0f, -40f), new Vector2(600f, 16f));
            // A Filled image draws only its fillAmount share, which lets the fill show progress.
            loading.progressFill.type = UnityEngine.UI.Image.Type.Filled;
            loading.progressLabel = Text("Progress Label", panel, "", Vector2.zero, new Vector2(600f, 40f));

            // The customization panel opens from here and from the dashboard's Customize button.
            RectTransform customization = Host.Build.Stretch("Customization", canvas);
            Text("Title", customization, "CUSTOMIZATION", new Vector2(0f, 320f), new Vector2(600f, 50f));
            Button("Close Customization", customization, "CLOSE", new Vector2(0f, -420f), () => customization.gameObject.SetActive(false));
            Button("Open Customization", canvas, "CUSTOMIZE", new Vector2(180f, 500f), () => customization.gameObject.SetActive(true));
            // The rows are built while the panel is active; it is switched off afterwards so it
            // starts hidden until Customize opens it.
            Customization(customization);
            customization.gameObject.SetActive(false);
            // The dashboard gets the panel's object, which its Customize button opens.
            DashboardUI.Build(sun, customization.gameObject);
        }

        /// <summary>The dashboard's customization panel: one row of buttons a kind.</summary>
        static void Customization(Transform panel)
        {
            // Rows run down from y 240 in 60 steps: Decal 240, Decal Side 180, Neon 120, Siren 60,
            // Spoiler 0, Wheel -60, then Engine -120 through Speed -300 and Delete -360; Close
            // sits at -420.
            float y = 240f;
            void Row(string kind, params (string name, UnityAction<GameObject> setup)[] buttons)
            {
                Text(kind + " Title", panel, kind.ToUpperInvariant(), new Vector2(-400f, y), new Vector2(160f, 40f));
                for (int i = 0; i < buttons.Length; i++)
                    buttons[i].setup(Button(buttons[i].name, panel, buttons[i].name.ToUpperInvariant(), new Vector2(-230f + 170f * i, y), null).gameObject);
                y -= 60f;
            }
            // Returns a setup that resolves the named material through the shared cache, so the
            // decal button holds the same Material instance that the cars' decal lists hold.
            UnityAction<GameObject> Decal(string material) => go =>
            {
                var decal = go.AddComponent<RCCP_UI_Decal>();
                decal.material = Material(material);
                go.GetComponent<Button>().onClick.AddListener(decal.Upgrade);
            };
            UnityAction<GameObject> Side(int location) => go =>
            {
                var side = go.AddComponent<RCCP_UI_DecalSetLocation>();
                side.location = location;
                go.GetComponent<Button>().onClick.AddListener(side.Upgrade);
            };
            UnityAction<GameObject> Neon(string material) => go =>
            {
                var neon = go.AddComponent<RCCP_UI_Neon>();
                neon.material = Material(material);
                go.GetComponent<Button>().onClick.AddListener(neon.Upgrade);
            };
            UnityAction<GameObject> Siren(int index) => go =>
            {
                var siren = go.AddComponent<RCCP_UI_Siren>();
                siren.index = index;
                go.GetComponent<Button>().onClick.AddListener(siren.Upgrade);
            };
            UnityAction<GameObject> Spoiler(int index) => go =>
            {
                var spoiler = go.AddComponent<RCCP_UI_Spoiler>();
                spoiler.index = index;
                go.GetComponent<Button>().onClick.AddListener(spoiler.OnClick);
            };
            UnityAction<GameObject> Wheel(int index) => go =>
            {
                var wheel = go.AddComponent<RCCP_UI_Wheel>();
                wheel.wheelIndex = index;
                go.GetComponent<Button>().onClick.AddListener(wheel.OnClick);
            };

            Row("Decal", ("Flames", Decal("Decal Flames")), ("Stripes", Decal("Decal Stripes")));
            // Locations 0-3 follow the order Front, Back, Left, Right, the same order in which
            // Template fills the decal slots.
            Row("Decal Side", ("Front", Side(0)), ("Back", Side(1)), ("Left", Side(2)), ("Right", Side(3)));
            Row("Neon", ("Neon Red", Neon("Neon Red")), ("Neon Blue", Neon("Neon Blue")));
            Row("Siren", ("Siren 1", Siren(0)), ("Siren 2", Siren(1)));
            Row("Spoiler", ("Spoiler 1", Spoiler(0)), ("Spoiler 2", Spoiler(1)));
            Row("Wheel", ("Sport", Wheel(0)), ("Offroad", Wheel(1)), ("Classic", Wheel(2)));

            // Upgrade rows: the button, its level (legacy text), the level slider with the next level's preview, and
            // the stat text.
            foreach (RCCP_UI_Upgrade.UpgradeClass kind in new[] { RCCP_UI_Upgrade.UpgradeClass.Engine, RCCP_UI_Upgrade.UpgradeClass.Handling, RCCP_UI_Upgrade.UpgradeClass.Brake, RCCP_UI_Upgrade.UpgradeClass.Speed })
            {
                // Each upgrade row hangs off its button: the level text at +100, the level bar at
                // +230, and the stat text at +440, all relative to the button.
                Button button = Button("Upgrade " + kind, panel, kind.ToString().ToUpperInvariant(), new Vector2(-230f, y), null);
                var upgrade = button.gameObject.AddComponent<RCCP_UI_Upgrade>();
                upgrade.upgradeClass = kind;
                upgrade.levelText = Host.Build.Text("Level", button.transform, "0", new Vector2(100f, 0f), new Vector2(40f, 40f));
                RectTransform bar = Host.Build.Rect("Level Bar", button.transform, new Vector2(230f, 0f), new Vector2(200f, 16f));
                upgrade.previewFill = Host.Build.Image("Preview", bar, Vector2.zero, new Vector2(200f, 16f));
                upgrade.previewFill.type = UnityEngine.UI.Image.Type.Filled;
                // The slider sits on the bar that holds the preview fill, so the level and the
                // next level's preview share one 200×16 strip.
                upgrade.levelSlider = bar.gameObject.AddComponent<Slider>();
                upgrade.statText = Text("Stat", button.transform, "", new Vector2(440f, 0f), new Vector2(220f, 40f));
                button.onClick.AddListener(upgrade.OnClick);
                y -= 60f;
            }
            Button delete = Button("Delete", panel, "DELETE", new Vector2(-230f, y), null);
            // The delete component is added and its OnClick wired in the same expression.
            delete.onClick.AddListener(delete.gameObject.AddComponent<RCCP_UI_DeleteCustomization>().OnClick);
        }

        // ------------------------------------------------------------------ the registries

        /// <summary>Builds and registers the vehicle and wheel registries, once (they outlive the scene).</summary>
        static void Registries()
        {
            // An early return if a registry already loads, so both registries are built once; a
            // missing or destroyed registry fails the check and both are built again.
            if (Resources.Load("RCCP_DemoVehicles") as RCCP_DemoVehicles) return;

            var wheels = ScriptableObject.CreateInstance<RCCP_ChangableWheels>();
            wheels.name = "RCCP_ChangableWheels";
            wheels.wheels = new[] { WheelModel("Sport Wheel", 0.36f, 0.24f), WheelModel("Offroad Wheel", 0.42f, 0.32f), WheelModel("Classic Wheel", 0.33f, 0.2f) };
            // Registered under the name that Resources.Load is queried with.
            Resources.Register("RCCP_ChangableWheels", wheels);

            var registry = ScriptableObject.CreateInstance<RCCP_DemoVehicles>();
            registry.name = "RCCP_DemoVehicles";
            // Sized from the vehicle table, so registry index i is the car that the "Vehicle i+1"
            // button selects.
            registry.vehicles = new RCCP_CarController[vehicles.Length];
            for (int i = 0; i < vehicles.Length; i++)
                registry.vehicles[i] = Template(vehicles[i].name, vehicles[i].torque, vehicles[i].speed);
            Resources.Register("RCCP_DemoVehicles", registry);
        }

        /// <summary>Runs the builder as a prefab's content: the objects it makes are assets (no scene, no Awake).</summary>
        static T AsPrefab<T>(System.Func<T> build)
        {
            // A counter rather than a flag, so nested calls unwind correctly; the finally block
            // restores the depth even if the builder throws.
            Engine.prefabDepth++;
            try { return build(); }
            finally { Engine.prefabDepth--; }
        }

        static RCCP_ChangableWheels.ChangableWheels WheelModel(string name, float radius, float width)
        {
            GameObject wheel = AsPrefab(() =>
            {
                GameObject root = new GameObject(name);
                // A Unity cylinder is 2 units tall and 1 wide, lying along its axle after the 90°
                // turn about z. The scale (2r, 0.5w, 2r) therefore gives diameter 2r and width w:
                // Sport's 0.36 and 0.24 give a scale of (0.72, 0.12, 0.72).
                Host.Build.Model(PrimitiveType.Cylinder, "Tire", root.transform, Vector3.zero, Quaternion.Euler(0f, 0f, 90f), new Vector3(2f * radius, 0.5f * width, 2f * radius));
                return root;
            });
            // Only the model is set on the entry.
            return new RCCP_ChangableWheels.ChangableWheels { wheel = wheel };
        }

        /// <summary>A registry car: the car helper's car with its customization parts, as a prefab template.</summary>
        static RCCP_CarController Template(string name, float torque, float topSpeed) => AsPrefab(() =>
        {
            // The car root is raised by the pivot height, as the spawned car is.
            RCCP_CarController car = Host.Build.Car(name, Vector3.up * Host.Build.Pivot, Quaternion.identity);
            car.Engine.maximumTorqueAsNM = torque;
            car.Engine.maximumSpeed = topSpeed;

            // Offsets the root's pivot height, so the part positions below are measured from the
            // car's base.
            Transform parts = Host.Build.Object("Customizer", car.transform, Vector3.down * Host.Build.Pivot).transform;
            parts.gameObject.AddComponent<RCCP_Customizer>();

            var decals = Host.Build.Object("Decals", parts).AddComponent<RCCP_VehicleUpgrade_DecalManager>();
            decals.decals = new[] { Material("Decal Flames"), Material("Decal Stripes") };
            string[] sides = { "Front", "Back", "Left", "Right" };
            // Decal slots: front and back at z ±2.2, left and right at x ∓0.9, all 0.8 up. Index i
            // matches sides[i] and the Decal Side buttons' locations.
            Vector3[] places = { new Vector3(0f, 0.8f, 2.2f), new Vector3(0f, 0.8f, -2.2f), new Vector3(-0.9f, 0.8f, 0f), new Vector3(0.9f, 0.8f, 0f) };
            for (int i = 0; i < 4; i++)
            {
                decals.slots[i] = Host.Build.Object("Decal " + sides[i], decals.transform, places[i]).AddComponent<RCCP_VehicleUpgrade_Decal>();
                // Each slot starts with the settings' default decal material until a decal button
                // applies one.
                decals.slots[i].GetComponent<DecalProjector>().material = RCCP_Settings.Instance.defaultDecalMaterial;
            }

            var neon = Host.Build.Object("Neon", parts).AddComponent<RCCP_VehicleUpgrade_NeonManager>();
            neon.neons = new[] { Material("Neon Red"), Material("Neon Blue") };
            // A single underglow object near the car's base takes whichever neon material is
            // chosen.
            neon.neon = Host.Build.Object("Underglow", neon.transform, new Vector3(0f, 0.1f, 0f)).AddComponent<RCCP_VehicleUpgrade_Neon>();

            var sirens = Host.Build.Object("Sirens", parts).AddComponent<RCCP_VehicleUpgrade_SirenManager>();
            var spoilers = Host.Build.Object("Spoilers", parts).AddComponent<RCCP_VehicleUpgrade_SpoilerManager>();
            sirens.sirens = new RCCP_VehicleUpgrade_Siren[2];
            spoilers.spoilers = new GameObject[2];
            for (int i = 0; i < 2; i++)
            {
                // Both sirens sit on the same roof spot (y 1.55), 0.9 and 0.6 wide.
                GameObject siren = Host.Build.Model(PrimitiveType.Cube, "Siren " + (i + 1), sirens.transform, new Vector3(0f, 1.55f, -0.2f), Quaternion.identity, new Vector3(0.9f - 0.3f * i, 0.12f, 0.25f));
                sirens.sirens[i] = siren.AddComponent<RCCP_VehicleUpgrade_Siren>();
                // Sirens and spoilers start hidden, so a fresh car shows none until a button picks
                // one.
                siren.SetActive(false);
                // The spoilers are 1.2 and 1.35 high at the rear (z -2.1), one per Spoiler button.
                spoilers.spoilers[i] = Host.Build.Model(PrimitiveType.Cube, "Spoiler " + (i + 1), spoilers.transform, new Vector3(0f, 1.2f + 0.15f * i, -2.1f), Quaternion.identity, new Vector3(1.5f, 0.05f, 0.3f));
                spoilers.spoilers[i].SetActive(false);
            }

            // The wheel manager gets no fields here.
            Host.Build.Object("Wheels", parts).AddComponent<RCCP_VehicleUpgrade_WheelManager>();

            // One child per upgrade kind under the manager, matching the panel's Engine, Handling,
            // Brake and Speed rows.
            Transform upgrades = Host.Build.Object("Upgrades", parts).transform;
            upgrades.gameObject.AddComponent<RCCP_VehicleUpgrade_UpgradeManager>();
            Host.Build.Object("Engine", upgrades).AddComponent<RCCP_VehicleUpgrade_Engine>();
            Host.Build.Object("Handling", upgrades).AddComponent<RCCP_VehicleUpgrade_Handling>();
            Host.Build.Object("Brake", upgrades).AddComponent<RCCP_VehicleUpgrade_Brake>();
            Host.Build.Object("Speed", upgrades).AddComponent<RCCP_VehicleUpgrade_Speed>();
            return car;
        });

        // ------------------------------------------------------------------ small pieces

        static TextMeshProUGUI Text(string name, Transform parent, string text, Vector2 position, Vector2 size)
        {
            var t = Host.Build.Rect(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            // Every label this file makes uses size 20, including the button labels.
            t.fontSize = 20;
            return t;
        }

        /// <summary>
        /// Every button is 160×48 with its label filling it. A null onClick leaves the button bare
        /// for the customization and upgrade components, which wire their own listener.
        /// </summary>
        static Button Button(string name, Transform parent, string label, Vector2 position, UnityAction onClick)
        {
            Image image = Host.Build.Image(name, parent, position, new Vector2(160f, 48f), new Color(0.15f, 0.16f, 0.18f, 1f));
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Text("Label", image.transform, label, Vector2.zero, new Vector2(160f, 48f));
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }
    }
}
