// The player's driving canvas as a scene holds it: the modern dashboard with its five gauge styles, the ABS/ESP/TCS
// indicators, the damage, fuel and NOS bars, the settings sheet (category pages with rows bound to the feature lab,
// the gauge style, theme and time-of-day rows, the instant-replay rows), the feature lab, the driver camera preview,
// the customization panel, the on-screen controls and the replay bar. Used by the driving scenes and the showroom.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QualeVo.Host
{
    /// <summary>
    /// Every object built here gets a fixed name. Those names and their paths are what the host's
    /// click, set, call and show commands address, e.g. "Settings Button" or "RCCP
    /// Canvas/HUD/Cluster/Speed".
    /// </summary>
    static class DashboardUI
    {
        /// <summary>
        /// A cache of sprites keyed by name, shared by every canvas built in this run.
        /// </summary>
        static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        /// <summary>A named placeholder sprite, one per name, so themes can map them by reference.</summary>
        internal static Sprite Sprite(string name)
        {
            // A cached sprite that has since been destroyed fails Unity's boolean check, and a new
            // one is made in its place.
            if (sprites.TryGetValue(name, out Sprite sprite) && sprite) return sprite;
            sprite = UnityEngine.Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprites[name] = sprite;
        }

        /// <summary>
        /// Builds the canvas "RCCP Canvas" with the dashboard; the sun light is the time of day's. A scene's own
        /// customization panel replaces the empty one.
        /// </summary>
        public static RCCP_UI_ModernDashboard Build(Light sun, GameObject customization = null)
        {
            // The time-of-day object is set to noon with the scene's sun before the canvas exists.
            // Its settings row is created later, on the Display page.
            var timeOfDay = Host.Build.Object("Time Of Day").AddComponent<RCCP_TimeOfDay>();
            timeOfDay.sun = sun;
            timeOfDay.Hour = 12f;

            // The canvas is built inactive, as a scene file holds it, so every field is set before Awake and OnEnable.
            var root = new GameObject("RCCP Canvas", typeof(RectTransform));
            // Nothing under this root runs until root.SetActive(true) near the end of Build. Every
            // assignment in between therefore lands before the components start.
            root.SetActive(false);
            Host.Build.Canvas("RCCP Canvas", root);
            Transform canvas = root.transform;
            var dashboard = root.AddComponent<RCCP_UI_ModernDashboard>();
            var features = root.AddComponent<RCCP_UI_FeatureSettings>();
            var themes = root.AddComponent<RCCP_UI_ThemeApplier>();
            root.AddComponent<RCCP_UI_ButtonTransition>();
            var replay = root.AddComponent<RCCP_UI_ReplayPanel>();

            // ------------------------------------------------------------ cluster: the four classic styles
            RectTransform hud = Host.Build.Stretch("HUD", canvas);
            // The four classic faces share this cluster and sit at the same place. Their indices,
            // from 0 to 3, are Radial, Analog, Digital and Minimal, the same order as the first
            // four gauge style options.
            RectTransform cluster = Host.Build.Rect("Cluster", hud, new Vector2(0f, -330f), new Vector2(900f, 360f));
            var styles = new GameObject[4];
            string[] styleNames = { "Radial", "Analog", "Digital", "Minimal" };
            // Each face takes the sprite "gauge_" plus its lowercased style name, e.g.
            // "gauge_digital". The Carbon theme maps all four of these sprites.
            for (int i = 0; i < 4; i++)
            {
                Image face = Img("Gauge " + styleNames[i], cluster, Vector2.zero, new Vector2(320f, 320f), "gauge_" + styleNames[i].ToLowerInvariant());
                styles[i] = face.gameObject;
            }
            // The filled RPM image, needle and ticks belong to the Radial face (styles[0]). The
            // analog needle and ticks belong to styles[1], and the digital bar and text to
            // styles[2].
            Image rpmFill = Img("RPM Fill", styles[0].transform, Vector2.zero, new Vector2(300f, 300f), "gauge_fill");
            rpmFill.type = Image.Type.Filled;
            dashboard.rpmFill = rpmFill;
            dashboard.needlePivot = Host.Build.Rect("Needle", styles[0].transform, Vector2.zero, new Vector2(8f, 130f));
            dashboard.radialTicks = new[] { Tick("Tick", styles[0].transform) };
            dashboard.analogNeedlePivot = Host.Build.Rect("Needle", styles[1].transform, Vector2.zero, new Vector2(6f, 140f));
            dashboard.analogTicks = new[] { Tick("Tick", styles[1].transform) };
            Image digitalFill = Img("RPM Bar", styles[2].transform, new Vector2(0f, 60f), new Vector2(280f, 20f), "bar");
            digitalFill.type = Image.Type.Filled;
            dashboard.digitalRpmFill = digitalFill;
            dashboard.digitalRpmText = Text("RPM", styles[2].transform, "0", new Vector2(0f, 100f), new Vector2(200f, 40f), 28);
            dashboard.gaugeStyleRoots = styles;
            dashboard.speedText = Text("Speed", cluster, "0", new Vector2(0f, -20f), new Vector2(200f, 80f), 64);
            dashboard.speedUnitText = Text("Speed Unit", cluster, "KM/H", new Vector2(0f, -70f), new Vector2(120f, 30f), 20);
            dashboard.gearText = Text("Gear", cluster, "N", new Vector2(0f, 60f), new Vector2(80f, 50f), 40);
            // Each indicator is handed over as a one-element Graphic array. The telemetry style
            // gets its own indicators further down.
            dashboard.absIndicator = new Graphic[] { Img("ABS", cluster, new Vector2(-260f, 120f), new Vector2(48f, 24f), "indicator") };
            dashboard.espIndicator = new Graphic[] { Img("ESP", cluster, new Vector2(-200f, 120f), new Vector2(48f, 24f), "indicator") };
            dashboard.tcsIndicator = new Graphic[] { Img("TCS", cluster, new Vector2(-140f, 120f), new Vector2(48f, 24f), "indicator") };
            dashboard.leftIndicatorImage = Img("Left Signal", cluster, new Vector2(-300f, 160f), new Vector2(32f, 32f), "signal_left");
            dashboard.rightIndicatorImage = Img("Right Signal", cluster, new Vector2(300f, 160f), new Vector2(32f, 32f), "signal_right");
            dashboard.headlightImage = Img("Headlight", cluster, new Vector2(260f, 120f), new Vector2(32f, 32f), "headlight");
            dashboard.legacyClusterRoot = cluster.gameObject;

            // ------------------------------------------------------------ telemetry style
            RectTransform telemetry = Host.Build.Rect("Telemetry", hud, new Vector2(0f, -360f), new Vector2(700f, 200f));
            Img("Telemetry Panel", telemetry, Vector2.zero, new Vector2(700f, 200f), "panel");
            dashboard.telemetrySpeedText = Text("Speed", telemetry, "0", new Vector2(-200f, 0f), new Vector2(160f, 70f), 56);
            dashboard.telemetrySpeedUnitText = Text("Speed Unit", telemetry, "KM/H", new Vector2(-200f, -50f), new Vector2(120f, 30f), 18);
            dashboard.telemetryGearText = Text("Gear", telemetry, "N", new Vector2(0f, 0f), new Vector2(80f, 60f), 40);
            Image telemetryFill = Img("RPM Bar", telemetry, new Vector2(0f, 70f), new Vector2(600f, 16f), "bar");
            telemetryFill.type = Image.Type.Filled;
            dashboard.telemetryRpmFill = telemetryFill;
            // The bar's scale labels are texts themselves: the dashboard writes a telemetry tick's own text.
            dashboard.telemetryTicks = new[] { Text("Tick", telemetry, "0", Vector2.zero, new Vector2(40f, 24f), 16).rectTransform };
            dashboard.telemetryAbsIndicator = new Graphic[] { Img("ABS", telemetry, new Vector2(200f, 20f), new Vector2(48f, 24f), "indicator") };
            dashboard.telemetryEspIndicator = new Graphic[] { Img("ESP", telemetry, new Vector2(200f, -10f), new Vector2(48f, 24f), "indicator") };
            dashboard.telemetryTcsIndicator = new Graphic[] { Img("TCS", telemetry, new Vector2(200f, -40f), new Vector2(48f, 24f), "indicator") };
            // The telemetry root starts hidden, while the cluster stays visible.
            telemetry.gameObject.SetActive(false);
            dashboard.telemetryRoot = telemetry.gameObject;

            // ------------------------------------------------------------ status bars, utility buttons, gear widgets
            RectTransform utility = Host.Build.Rect("Utility", hud, new Vector2(-760f, 420f), new Vector2(360f, 180f));
            dashboard.legacyUtilityPanel = utility;
            RectTransform status = Host.Build.Rect("Status", hud, new Vector2(-760f, 230f), new Vector2(360f, 150f));
            dashboard.vehicleStatusPanel = status;
            // Each Bar returns the fill image, whose parent is the row. The percent text is placed
            // in that row at x 140, to the right of the fill.
            dashboard.damageFill = Bar("Damage", status, new Vector2(0f, 45f));
            dashboard.damagePercentText = Text("Percent", dashboard.damageFill.transform.parent, "", new Vector2(140f, 0f), new Vector2(70f, 30f), 18);
            dashboard.fuelFill = Bar("Fuel", status, new Vector2(0f, 0f));
            dashboard.fuelPercentText = Text("Percent", dashboard.fuelFill.transform.parent, "", new Vector2(140f, 0f), new Vector2(70f, 30f), 18);
            dashboard.nosFill = Bar("NOS", status, new Vector2(0f, -45f));
            // Buttons given null get no listener here. The driver camera button is wired once its
            // component exists, further down.
            Button settingsButton = Btn("Settings Button", utility, "SETTINGS", new Vector2(-90f, 60f), new Vector2(170f, 48f), dashboard.ToggleSettings);
            Btn("Customize Button", utility, "CUSTOMIZE", new Vector2(90f, 60f), new Vector2(170f, 48f), dashboard.OpenCustomization);
            dashboard.trailerDetachButton = Btn("Detach Trailer", utility, "DETACH", new Vector2(-90f, 0f), new Vector2(170f, 48f), null);
            dashboard.mechanicalRigButton = Btn("Mechanical Rig", utility, "RIG", new Vector2(90f, 0f), new Vector2(170f, 48f), null);
            Button driverButton = Btn("Driver Camera Button", utility, "DRIVER", new Vector2(-90f, -60f), new Vector2(170f, 48f), null);
            dashboard.recordingIndicator = Text("Recording", hud, "REC", new Vector2(860f, 480f), new Vector2(120f, 40f), 28).gameObject;
            dashboard.replayingIndicator = Text("Replaying", hud, "REPLAY", new Vector2(860f, 440f), new Vector2(160f, 40f), 28).gameObject;
            dashboard.recordingIndicator.SetActive(false);
            dashboard.replayingIndicator.SetActive(false);
            // The gear up and down buttons are stored as GameObjects, because they are only shown
            // or hidden.
            dashboard.gearUpButton = Btn("GearUpButton", hud, "+", new Vector2(820f, -200f), new Vector2(80f, 80f), null).gameObject;
            dashboard.gearDownButton = Btn("GearDownButton", hud, "-", new Vector2(820f, -300f), new Vector2(80f, 80f), null).gameObject;
            dashboard.dnrpSelector = Host.Build.Rect("DNRP", hud, new Vector2(720f, -250f), new Vector2(60f, 240f)).gameObject;
            // The D, N, R and P labels all sit at the selector's centre; nothing here spreads them
            // apart.
            foreach (string position in new[] { "D", "N", "R", "P" })
                Text(position, dashboard.dnrpSelector.transform, position, Vector2.zero, new Vector2(60f, 60f), 28);
            // The dashboard shows the gear widgets that the player vehicle's gearbox uses.
            dashboard.gearUpButton.SetActive(false);
            dashboard.gearDownButton.SetActive(false);
            dashboard.dnrpSelector.SetActive(false);
            // These four roots are the driving HUD panels. The same four, plus the gear widgets
            // and the recording indicator, are hidden during replays.
            dashboard.hudRoots = new[] { cluster.gameObject, telemetry.gameObject, utility.gameObject, status.gameObject };

            // ------------------------------------------------------------ on-screen controls
            RectTransform mobile = Host.Build.Stretch("Mobile Controls", canvas);
            // The joystick image is also the first layout control, so the layout editor moves and
            // resets it.
            RectTransform joystickBack = Img("Joystick", mobile, new Vector2(-700f, -300f), new Vector2(200f, 200f), "joystick_back").rectTransform;
            var joystick = joystickBack.gameObject.AddComponent<RCCP_UI_Joystick>();
            joystick.backgroundSprite = joystickBack;
            joystick.handleSprite = Img("Handle", joystickBack, Vector2.zero, new Vector2(80f, 80f), "joystick_handle").rectTransform;
            var layout = mobile.gameObject.AddComponent<RCCP_UI_MobileLayoutManager>();
            layout.controlsContainer = mobile;
            layout.controls = new[] { joystickBack };
            RectTransform editing = Host.Build.Rect("Layout Editing", mobile, new Vector2(0f, 400f), new Vector2(400f, 60f));
            Btn("Done", editing, "DONE", new Vector2(-100f, 0f), new Vector2(180f, 48f), layout.ToggleEditing);
            Btn("Reset Layout", editing, "RESET", new Vector2(100f, 0f), new Vector2(180f, 48f), layout.ResetLayout);
            layout.editingPanel = editing.gameObject;
            // The on-screen controls start hidden. The dashboard holds their root, and the
            // "mobile-controls" feature row on the Display page refers to the same feature.
            mobile.gameObject.SetActive(false);
            dashboard.mobileControllers = mobile.gameObject;

            // ------------------------------------------------------------ driver camera preview
            RectTransform driverPanel = Host.Build.Rect("Driver Camera", canvas, new Vector2(700f, 250f), new Vector2(512f, 288f));
            var driverCamera = driverPanel.gameObject.AddComponent<RCCP_UI_DriverCamera>();
            RectTransform preview = Host.Build.Stretch("Preview Panel", driverPanel);
            RawImage previewImage = Host.Build.Rect("Preview", preview, Vector2.zero, new Vector2(512f, 288f)).gameObject.AddComponent<RawImage>();
            // Only the preview panel starts hidden, so the camera panel itself stays active and
            // can react to its toggle button.
            preview.gameObject.SetActive(false);
            Host.Build.Set(driverCamera, "panelRoot", preview.gameObject);
            Host.Build.Set(driverCamera, "previewImage", previewImage);
            Host.Build.Set(driverCamera, "toggleButton", driverButton);
            // The listener is added here because the driver button was built with the utility
            // buttons, before this component existed.
            driverButton.onClick.AddListener(driverCamera.Toggle);

            // ------------------------------------------------------------ settings, feature lab, customization
            dashboard.settings = Settings(canvas, dashboard, features, themes, layout, replay, out RCCP_UI_SettingsLayout sheet);
            // Unity's boolean check means a missing or destroyed customization object also falls
            // back to the built panel. The built panel's close button calls CloseCustomization.
            dashboard.customization = customization ? customization : Panel("Customization", canvas, "CUSTOMIZATION", dashboard.CloseCustomization).gameObject;
            dashboard.customization.SetActive(false);
            features.featureLab = FeatureLab(canvas);
            dashboard.informerText = Text("Informer", canvas, "", new Vector2(0f, 300f), new Vector2(900f, 40f), 24);
            dashboard.informerText.gameObject.SetActive(false);

            // ------------------------------------------------------------ replay bar, over the driving HUD it hides
            ReplayCanvas.Overlay(replay, canvas);
            // This list is rebuilt from scratch here. SportyDamage later adds its own root to it.
            replay.hideWhileReplaying = new[] { cluster.gameObject, telemetry.gameObject, utility.gameObject, status.gameObject, dashboard.gearUpButton, dashboard.gearDownButton, dashboard.dnrpSelector, dashboard.recordingIndicator };

            // ------------------------------------------------------------ themes
            themes.themes = new[] { Theme("Carbon", "gauge_radial", "gauge_analog", "gauge_digital", "gauge_minimal", "panel", "bar"), Theme("Sport", "gauge_radial", "gauge_analog", "panel") };

            // Activating the root runs Awake and OnEnable on every component with all fields set.
            // The event system is added afterwards.
            root.SetActive(true);
            Host.Build.EventSystem();
            return dashboard;
        }

        /// <summary>
        /// The sporty damage HUD under the canvas (the track's): a glow per damage zone around a car outline, a flat-tire
        /// icon per wheel, the engine heat bar and the engine fire badge with its progress bar. Built inactive, then
        /// shown, as a scene file holds it.
        /// </summary>
        public static RCCP_SportyDamageUI SportyDamage(Transform canvas)
        {
            // The widget must go under a canvas that Build has already made, because it reads that
            // canvas's replay panel below.
            RectTransform root = Host.Build.Rect("Sporty Damage", canvas, new Vector2(760f, -300f), new Vector2(260f, 320f));
            root.gameObject.SetActive(false);
            var hud = root.gameObject.AddComponent<RCCP_SportyDamageUI>();
            // The damage widget is one of the HUD roots the replay bar hides.
            RCCP_UI_ReplayPanel replay = canvas.GetComponent<RCCP_UI_ReplayPanel>();
            // The new root is appended as a copy, so the entries set in Build are kept.
            replay.hideWhileReplaying = new List<GameObject>(replay.hideWhileReplaying) { root.gameObject }.ToArray();
            RectTransform panel = Host.Build.Stretch("Damage HUD", root);
            hud.canvasGroup = panel.gameObject.AddComponent<CanvasGroup>();
            Img("Car Outline", panel, Vector2.zero, new Vector2(80f, 160f), "car_outline");
            hud.frontZoneGlow = Img("Front", panel, new Vector2(0f, 95f), new Vector2(90f, 24f), "zone_glow");
            hud.rearZoneGlow = Img("Rear", panel, new Vector2(0f, -95f), new Vector2(90f, 24f), "zone_glow");
            hud.leftZoneGlow = Img("Left", panel, new Vector2(-55f, 0f), new Vector2(24f, 170f), "zone_glow");
            hud.rightZoneGlow = Img("Right", panel, new Vector2(55f, 0f), new Vector2(24f, 170f), "zone_glow");
            string[] wheels = { "FL", "FR", "RL", "RR" };
            hud.wheelFlatIcons = new Image[wheels.Length];
            for (int i = 0; i < wheels.Length; i++)
            {
                // Even indices go left and the first two go to the front. For example, FL sits at
                // (-95, 60) and RR at (95, -60).
                hud.wheelFlatIcons[i] = Img("Flat " + wheels[i], panel, new Vector2(i % 2 == 0 ? -95f : 95f, i < 2 ? 60f : -60f), new Vector2(32f, 32f), "tire_flat");
                hud.wheelFlatIcons[i].gameObject.SetActive(false);
            }
            RectTransform heat = Host.Build.Rect("Engine Heat", panel, new Vector2(0f, -135f), new Vector2(240f, 30f));
            Text("Label", heat, "HEAT", new Vector2(-95f, 0f), new Vector2(60f, 24f), 16);
            hud.tempSlider = Slider("Bar", heat);
            // The heat gauge colour is the slider's own fill image, not a separate graphic.
            hud.tempGaugeFill = hud.tempSlider.fillRect.GetComponent<Image>();
            Image fire = Img("Engine Fire", panel, new Vector2(0f, 140f), new Vector2(120f, 30f), "fire_badge");
            Text("Label", fire.transform, "FIRE", Vector2.zero, new Vector2(120f, 30f), 18);
            fire.gameObject.SetActive(false);
            hud.fireWarningBadge = fire.gameObject;
            hud.fireIntensitySlider = Slider("Fire Progress", panel);
            // This slider is built at the slider's default offset, then moved to y 115, just under
            // the fire badge at y 140.
            hud.fireIntensitySlider.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 115f);
            hud.fireIntensitySlider.gameObject.SetActive(false);
            // The root is activated only after every field is set, just as Build does with its
            // canvas.
            root.gameObject.SetActive(true);
            return hud;
        }

        static RectTransform Tick(string name, Transform parent)
        {
            // 120 from the needle's pivot: the dashboard keeps that radius for the ticks it lays out and clones.
            RectTransform tick = Host.Build.Rect(name, parent, new Vector2(-104f, -60f), new Vector2(40f, 24f));
            Text("Label", tick, "0", Vector2.zero, new Vector2(40f, 24f), 16);
            return tick;
        }

        /// <summary>
        /// Builds a labelled row (name in capitals on the left, a fill on the right) and returns
        /// the fill. Its Horizontal fill method fills from side to side.
        /// </summary>
        static Image Bar(string name, Transform parent, Vector2 position)
        {
            RectTransform row = Host.Build.Rect(name, parent, position, new Vector2(340f, 36f));
            Text("Label", row, name.ToUpperInvariant(), new Vector2(-120f, 0f), new Vector2(100f, 30f), 18);
            Image fill = Img("Fill", row, new Vector2(30f, 0f), new Vector2(180f, 16f), "bar");
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            return fill;
        }

        /// <summary>
        /// Themed sprites are named after the original plus the lowercased theme name. For example,
        /// "panel" under Sport maps to "panel_sport". The Sprite cache makes repeated calls return
        /// the same objects.
        /// </summary>
        static RCCP_UI_Theme Theme(string name, params string[] originals)
        {
            var theme = ScriptableObject.CreateInstance<RCCP_UI_Theme>();
            theme.name = theme.themeName = name;
            var pairs = new List<RCCP_UI_Theme.SpritePair>();
            foreach (string original in originals)
                pairs.Add(new RCCP_UI_Theme.SpritePair { original = Sprite(original), themed = Sprite(original + "_" + name.ToLowerInvariant()) });
            theme.spritePairs = pairs.ToArray();
            return theme;
        }

        // ------------------------------------------------------------------ the settings sheet

        /// <summary>Category pages in navigation order; each row names its feature-lab id.</summary>
        static readonly (string page, (string row, string label, string feature, char kind)[] rows)[] pages =
        {
            ("Assists", new[] { ("ABS", "ABS", "abs", 't'), ("ESP", "ESP", "esp", 't'), ("TCS", "TCS", "tcs", 't'), ("TractionHelper", "Traction helper", "traction-helper", 't'), ("TractionStrength", "Traction helper strength", "traction-helper-strength", 's') }),
            ("Vehicle", new[] { ("Engine", "Engine running", "engine-running", 't'), ("Torque", "Maximum torque", "engine-torque", 's'), ("EngineSpeed", "Engine speed", "engine-rpm", 'r'), ("ManualGearbox", "Manual gearbox", "gearbox-manual", 't'), ("Downforce", "Downforce", "aero-downforce", 's'), ("Headlights", "Headlights", "lights-low-beam", 't') }),
            ("Damage", new[] { ("Repair", "Repair", "damage-repair", 'a'), ("Deflate", "Deflate the tires", "wheels-deflate", 'a'), ("Inflate", "Inflate the tires", "wheels-inflate", 'a'), ("Refuel", "Refill the tank", "fuel-refill", 'a') }),
            ("Display", new[] { ("Units", "Miles per hour", "units-mph", 't'), ("MobileControls", "On-screen controls", "mobile-controls", 't') }),
            ("Replay", new[] { ("RecorderMode", "Recorder", "recorder-mode", 'r'), ("Record", "Record a drive", "recorder-record", 'a'), ("Play", "Play the last drive", "recorder-replay", 'a'), ("Stop", "Stop the recorder", "recorder-stop", 'a'), ("OpenAtCurrentMoment", "Open the replay at the current moment", "replay-open-at-current-moment", 't') }),
        };

        /// <summary>
        /// Builds the sheet hidden and returns its root. The layout component is handed back
        /// through the out parameter.
        /// </summary>
        static GameObject Settings(Transform canvas, RCCP_UI_ModernDashboard dashboard, RCCP_UI_FeatureSettings features, RCCP_UI_ThemeApplier themes, RCCP_UI_MobileLayoutManager mobileLayout, RCCP_UI_ReplayPanel replayPanel, out RCCP_UI_SettingsLayout layout)
        {
            RectTransform settings = Host.Build.Stretch("Settings", canvas);
            settings.gameObject.AddComponent<CanvasGroup>();
            settings.gameObject.AddComponent<RCCP_UI_PageFader>();
            RectTransform sheet = Host.Build.Rect("Sheet", settings, Vector2.zero, new Vector2(1200f, 760f));
            Img("Background", sheet, Vector2.zero, new Vector2(1200f, 760f), "panel");

            RectTransform header = Host.Build.Rect("Header", sheet, Vector2.zero, new Vector2(1200f, 76f));
            Text("Title", header, "SETTINGS", Vector2.zero, new Vector2(600f, 60f), 30);
            Btn("HeaderCloseButton", header, "X", Vector2.zero, new Vector2(44f, 44f), dashboard.CloseSettings);
            Img("HeaderRule", header, Vector2.zero, new Vector2(1200f, 1f), "rule");

            RectTransform navigation = Host.Build.Rect("CategoryNavigation", sheet, Vector2.zero, new Vector2(280f, 600f));
            RectTransform viewport = Host.Build.Rect("Viewport", sheet, Vector2.zero, new Vector2(880f, 600f));
            // The content is anchored to the top and stretched across the width, with its pivot on
            // the top edge, so its height grows downward. The vertical layout group sizes the
            // pages, and the scroll rect scrolls it vertically only.
            RectTransform content = Host.Build.Rect("Content", viewport, Vector2.zero, new Vector2(0f, 600f));
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            var contentLayout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            contentLayout.childControlHeight = contentLayout.childControlWidth = true;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;

            layout = sheet.gameObject.AddComponent<RCCP_UI_SettingsLayout>();
            var cards = new RectTransform[pages.Length];
            var buttons = new Button[pages.Length];
            // One category button and one page are built per entry in pages, in table order. That
            // order is what SelectCategory's index, and the cards array handed to the layout,
            // refer to.
            for (int p = 0; p < pages.Length; p++)
            {
                // The for loop's variable is shared by every lambda made in the loop. Without this
                // copy, every button would select index pages.Length.
                int index = p;
                string name = pages[p].page;
                // A lambda can't use an out parameter, so it captures a local copy of the layout
                // instead.
                RCCP_UI_SettingsLayout sheetLayout = layout;
                Button category = Btn("Category_" + name, navigation, name.ToUpperInvariant(), Vector2.zero, new Vector2(256f, 52f), () => sheetLayout.SelectCategory(index));
                Img("Icon", category.transform, Vector2.zero, new Vector2(24f, 24f), "icon_" + name.ToLowerInvariant());
                // The selection highlight starts hidden on every category button.
                Img("Selection", category.transform, Vector2.zero, new Vector2(256f, 52f), "selection").gameObject.SetActive(false);
                buttons[p] = category;

                RectTransform page = Host.Build.Rect("Page_" + name, content, Vector2.zero, new Vector2(880f, 0f));
                var pageLayout = page.gameObject.AddComponent<VerticalLayoutGroup>();
                pageLayout.childControlHeight = pageLayout.childControlWidth = true;
                pageLayout.spacing = 8f;
                Section(page, name);
                foreach (var row in pages[p].rows)
                    FeatureRow(page, row.row, row.label, row.feature, row.kind);
                cards[p] = page;
            }

            // Display page: the gauge style, theme and time-of-day rows, and the layout editor of the on-screen controls.
            RectTransform display = cards[3];
            // The Display page's extra rows follow its feature rows. The gauge style options list
            // the four classic faces in style order, with Telemetry fifth.
            TMP_Dropdown style = DropdownRow(display, "GaugeStyle", "Gauge style", "Radial", "Analog", "Digital", "Minimal", "Telemetry");
            style.onValueChanged.AddListener(dashboard.SetGaugeStyle);
            dashboard.gaugeStyleDropdown = style;
            TMP_Dropdown theme = DropdownRow(display, "Theme", "Theme", "Default", "Carbon", "Sport");
            theme.onValueChanged.AddListener(themes.SetTheme);
            themes.themeDropdown = theme;
            RectTransform clockSection = Section(display, "Time of day");
            // The time-of-day section and row are handed to the time-of-day UI as its rows, apart
            // from the slider and clock label.
            RectTransform clockRow = Row(display, "TimeOfDay", "Time of day", out RectTransform clockValue);
            Slider clock = Slider("TimeOfDay Slider", clockValue);
            var clockUI = display.gameObject.AddComponent<RCCP_UI_TimeOfDay>();
            clockUI.slider = clock;
            clockUI.label = Text("Clock", clockValue, "12:00", Vector2.zero, new Vector2(90f, 40f), 21);
            clockUI.rows = new[] { clockSection.gameObject, clockRow.gameObject };
            Row(display, "EditLayout", "On-screen controls layout", out RectTransform editValue);
            Btn("Edit Layout", editValue, "EDIT", Vector2.zero, new Vector2(140f, 44f), mobileLayout.ToggleEditing);

            // Replay page: instant replay, the replay button with its status, and the recorder's shared notice.
            RectTransform replay = cards[4];
            Row(replay, "InstantReplay", "Instant replay", out RectTransform instantValue);
            features.instantReplayToggle = Toggle("InstantReplay Toggle", instantValue);
            Row(replay, "Replay", "Replay the last moments", out RectTransform replayValue);
            // The replay button has two listeners, which run in the order they were added: first
            // the settings close, then the replay starts.
            features.replayButton = Btn("Replay Button", replayValue, "REPLAY", Vector2.zero, new Vector2(140f, 44f), dashboard.CloseSettings);
            features.replayButton.onClick.AddListener(replayPanel.StartReplayFromSettings);
            replayPanel.settingsReplayButton = features.replayButton.gameObject;
            TMP_Dropdown slowMo = DropdownRow(replay, "CrashSlowMo", "Crash slow motion", "Off", "0.25x", "0.5x", "0.75x");
            slowMo.onValueChanged.AddListener(replayPanel.SetCrashSlowMoFromSettings);
            replayPanel.settingsSlowMoDropdown = slowMo;
            // The dropdown box sits under the row's Value group, so two steps up reach the
            // "Row_CrashSlowMo" row itself.
            replayPanel.settingsSlowMoRow = slowMo.transform.parent.parent.gameObject;
            features.replayStatus = Text("ReplayStatus", replay, "", Vector2.zero, new Vector2(800f, 32f), 14);
            // This status text is set by name through Host.Build.Set, not by direct assignment.
            Host.Build.Set(features, "recorderAvailabilityStatus", Text("RecorderStatus", replay, "", Vector2.zero, new Vector2(800f, 32f), 14));

            RectTransform shortcuts = Host.Build.Rect("Shortcuts", navigation, Vector2.zero, new Vector2(256f, 120f));
            Btn("Customize", shortcuts, "CUSTOMIZE", Vector2.zero, new Vector2(256f, 48f), dashboard.OpenCustomization);
            Btn("Feature Lab", shortcuts, "FEATURE LAB", Vector2.zero, new Vector2(256f, 48f), features.OpenFeatureLab);
            Img("ShortcutsDivider", navigation, Vector2.zero, new Vector2(256f, 1f), "rule");

            RectTransform actions = Host.Build.Rect("ActionBar", sheet, Vector2.zero, new Vector2(396f, 48f));
            Btn("CloseButton", actions, "RESUME", Vector2.zero, new Vector2(124f, 48f), dashboard.CloseSettings);
            Btn("RestartButton", actions, "RESTART", Vector2.zero, new Vector2(124f, 48f), dashboard.RestartScene);
            Btn("QuitButton", actions, "QUIT", Vector2.zero, new Vector2(124f, 48f), dashboard.QuitGame);
            RectTransform footer = Text("Footer", sheet, "", Vector2.zero, new Vector2(700f, 44f), 14).rectTransform;
            footer.gameObject.AddComponent<RCCP_UI_CreditsText>();
            Img("FooterRule", sheet, Vector2.zero, new Vector2(1150f, 1f), "rule");

            // The layout gets every part of the sheet: header, viewport, content, the pages as
            // cards, action bar, footer, navigation, category buttons and shortcuts.
            layout.header = header;
            layout.viewport = viewport;
            layout.content = content;
            layout.cards = cards;
            layout.actionBar = actions;
            layout.footer = footer;
            layout.navigation = navigation;
            layout.categoryButtons = buttons;
            layout.shortcuts = shortcuts;
            // The sheet starts hidden and is returned to Build, which stores it as the dashboard's
            // settings.
            settings.gameObject.SetActive(false);
            return settings.gameObject;
        }

        static RectTransform Section(Transform page, string name)
        {
            // Spaces are dropped from the object name, so "Time of day" becomes
            // "Section_Timeofday", while the label keeps the spaced text in capitals.
            RectTransform section = Host.Build.Rect("Section_" + name.Replace(" ", ""), page, Vector2.zero, new Vector2(840f, 40f));
            section.gameObject.AddComponent<LayoutElement>().preferredHeight = 40f;
            Img("Band", section, Vector2.zero, new Vector2(840f, 40f), "band");
            Text("Label", section, name.ToUpperInvariant(), Vector2.zero, new Vector2(800f, 40f), 18);
            Img("Rule", section, Vector2.zero, new Vector2(840f, 1f), "rule");
            return section;
        }

        /// <summary>A row "Row_NAME" with its Label and a Value group for the control.</summary>
        static RectTransform Row(Transform page, string name, string label, out RectTransform value)
        {
            RectTransform row = Host.Build.Rect("Row_" + name, page, Vector2.zero, new Vector2(840f, 52f));
            // The preferred height of 52 is what the page's vertical layout uses for each row.
            // Sections use 40.
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
            Text("Label", row, label, new Vector2(-220f, 0f), new Vector2(400f, 40f), 21);
            value = Host.Build.Rect("Value", row, new Vector2(220f, 0f), new Vector2(400f, 44f));
            return row;
        }

        static void FeatureRow(Transform page, string name, string label, string feature, char kind)
        {
            RectTransform row = Row(page, name, label, out RectTransform value);
            var control = row.gameObject.AddComponent<RCCP_UI_FeatureControl>();
            control.featureId = feature;
            // The kind letter picks the control. 't' builds a toggle, 's' a slider with a readout,
            // and 'a' an action button labelled in capitals with a status text. Any other letter,
            // such as 'r', builds only a readout; for example, "EngineSpeed" gets a text and no
            // control.
            switch (kind)
            {
                case 't': control.control = Toggle(name + " Toggle", value); break;
                case 's': control.control = Slider(name + " Slider", value); control.valueLabel = Text("Readout", value, "", new Vector2(150f, 0f), new Vector2(100f, 40f), 19); break;
                case 'a': control.control = Btn(name + " Button", value, label.ToUpperInvariant(), new Vector2(-60f, 0f), new Vector2(200f, 44f), null); control.valueLabel = Text("Status", value, "", new Vector2(120f, 0f), new Vector2(140f, 40f), 19); break;
                default: control.valueLabel = Text("Readout", value, "", Vector2.zero, new Vector2(200f, 40f), 19); break;
            }
            control.availabilityLabel = Text("Availability", row, "", new Vector2(0f, -30f), new Vector2(800f, 32f), 14);
            // The availability line under each row starts hidden.
            control.availabilityLabel.gameObject.SetActive(false);
        }

        static TMP_Dropdown DropdownRow(Transform page, string name, string label, params string[] options)
        {
            Row(page, name, label, out RectTransform value);
            Image box = Img(name + " Dropdown", value, Vector2.zero, new Vector2(260f, 44f), "field");
            // The returned component is an RCCP_UI_Dropdown, which this method returns as a
            // TMP_Dropdown.
            var dropdown = box.gameObject.AddComponent<RCCP_UI_Dropdown>();
            dropdown.targetGraphic = box;
            dropdown.captionText = Text("Caption", box.transform, "", Vector2.zero, new Vector2(240f, 40f), 19);
            RectTransform template = Host.Build.Rect("Template", box.transform, new Vector2(0f, -150f), new Vector2(260f, 250f));
            RectTransform item = Host.Build.Rect("Item", template, Vector2.zero, new Vector2(260f, 44f));
            Toggle itemToggle = item.gameObject.AddComponent<Toggle>();
            dropdown.itemText = Text("Item Label", item, "", Vector2.zero, new Vector2(240f, 40f), 19);
            itemToggle.graphic = dropdown.itemText;
            // The option template is hidden. The options are added only after the template and its
            // item are in place.
            template.gameObject.SetActive(false);
            dropdown.template = template;
            dropdown.AddOptions(new List<string>(options));
            return dropdown;
        }

        static Toggle Toggle(string name, Transform parent)
        {
            Image track = Img(name, parent, Vector2.zero, new Vector2(64f, 32f), "toggle_track");
            Toggle toggle = track.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = track;
            // Only the "on" thumb is the toggle's graphic. The "off" thumb under Track is never
            // switched by the toggle.
            toggle.graphic = Img("OnThumb", track.transform, new Vector2(16f, 0f), new Vector2(28f, 28f), "toggle_thumb");
            RectTransform trackChild = Host.Build.Rect("Track", track.transform, Vector2.zero, new Vector2(64f, 32f));
            Img("OffThumb", trackChild, new Vector2(-16f, 0f), new Vector2(28f, 28f), "toggle_thumb_off");
            return toggle;
        }

        static Slider Slider(string name, Transform parent)
        {
            RectTransform rect = Host.Build.Rect(name, parent, new Vector2(-40f, 0f), new Vector2(240f, 24f));
            Slider slider = rect.gameObject.AddComponent<Slider>();
            // The fill and handle are images directly under the slider, each with its own sprite.
            slider.fillRect = Img("Fill", rect, Vector2.zero, new Vector2(240f, 12f), "bar").rectTransform;
            slider.handleRect = Img("Handle", rect, Vector2.zero, new Vector2(24f, 24f), "handle").rectTransform;
            return slider;
        }

        /// <summary>
        /// A stretched panel with a background, a title and a close button named "Close" plus the
        /// panel name, which is then the name a click command uses.
        /// </summary>
        static RectTransform Panel(string name, Transform canvas, string title, UnityAction close)
        {
            RectTransform panel = Host.Build.Stretch(name, canvas);
            Img("Background", panel, Vector2.zero, new Vector2(1000f, 700f), "panel");
            Text("Title", panel, title, new Vector2(0f, 320f), new Vector2(600f, 50f), 30);
            Btn("Close " + name, panel, "CLOSE", new Vector2(0f, -320f), new Vector2(200f, 48f), close);
            return panel;
        }

        static RCCP_FeatureLabUI FeatureLab(Transform canvas)
        {
            RectTransform root = Host.Build.Stretch("Feature Lab", canvas);
            var lab = root.gameObject.AddComponent<RCCP_FeatureLabUI>();
            RectTransform panel = Panel("Lab Panel", root, "FEATURE LAB", lab.Close);
            lab.panel = panel.gameObject;
            lab.categoryTitle = Text("Category", panel, "", new Vector2(0f, 260f), new Vector2(600f, 40f), 24);
            lab.list = Text("Features", panel, "", Vector2.zero, new Vector2(900f, 440f), 20);
            // One button per lab category, from 0 up to Systems, spaced 100 apart from x -450. For
            // example, index 3 sits at x -150.
            for (int i = 0; i <= (int)RCCP_FeatureLabCategory.Systems; i++)
            {
                int index = i;
                Btn("Lab_" + (RCCP_FeatureLabCategory)i, panel, ((RCCP_FeatureLabCategory)i).ToString(), new Vector2(-450f + 100f * i, 220f), new Vector2(96f, 36f), () => lab.SelectCategory(index));
            }
            // Both the panel and the lab root start hidden.
            panel.gameObject.SetActive(false);
            root.gameObject.SetActive(false);
            return lab;
        }

        // ------------------------------------------------------------------ small pieces

        static TextMeshProUGUI Text(string name, Transform parent, string text, Vector2 position, Vector2 size, float fontSize)
        {
            // Every text here is a TextMeshProUGUI, so show lists it and set can't change it.
            var t = Host.Build.Rect(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = fontSize;
            return t;
        }

        static Image Img(string name, Transform parent, Vector2 position, Vector2 size, string sprite)
        {
            Image image = Host.Build.Image(name, parent, position, size);
            // Each sprite name resolves through the shared cache, which is what lets a theme swap
            // it by reference.
            image.sprite = Sprite(sprite);
            return image;
        }

        static Button Btn(string name, Transform parent, string label, Vector2 position, Vector2 size, UnityAction onClick)
        {
            // Every button uses the "button" sprite, and its label child is the same size as the
            // button.
            Image image = Img(name, parent, position, size, "button");
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Text("Label", image.transform, label, Vector2.zero, size, 20);
            // With null, the button has no listener; some callers wire one up later.
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }
    }
}
