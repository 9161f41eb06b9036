/*
 * Exercises the track scene's dashboard and settings sheet by driving a Session with scripted
 * commands and reading back the "show" dump, the live UI objects and the player car. Shown
 * extracts one element's text from the dump by its path under "RCCP Canvas", and Find reaches
 * objects even when they are inactive, which the layout and gauge-style checks need. Several tests
 * change process-wide state (RCCP_Settings flags, Screen, Application.isMobilePlatform) and
 * restore it in finally blocks so later tests start from defaults. Persistence tests open two
 * sessions on the same data path and check that a choice made in the first survives into the
 * second.
 */
using System.Text.RegularExpressions;
using QualeVo.Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The dashboard on the track: readouts, gauge style and theme, settings rows, phone layout, joystick.</summary>
    public class UITests
    {
        /// <summary>
        /// Read through the scene manager's singleton on each access, so it follows whichever
        /// vehicle is currently registered.
        /// </summary>
        static RCCP_CarController Player => RCCP_SceneManager.Instance.activePlayerVehicle;

        static string Shown(string show, string path)
        {
            // Multiline anchors ^ and $ to each line of the dump, and Escape keeps spaces and
            // slashes in the path literal.
            Match m = Regex.Match(show, "^RCCP Canvas/" + Regex.Escape(path) + ": (.*)$", RegexOptions.Multiline);
            Assert.True(m.Success, path + " not in\n" + show);
            // $ matches before "\n" only, so a trailing carriage return from CRLF line endings is
            // trimmed off by hand.
            return m.Groups[1].Value.TrimEnd('\r');
        }

        static GameObject Find(string name)
        {
            // Includes inactive objects, unlike GameObject.Find, and returns the first name match
            // in no set order, or null when nothing matches.
            foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.name == name) return t.gameObject;
            return null;
        }

        [Fact]
        public void SpeedGearAndRpmReadoutsFollowTheCar()
        {
            using var session = new Session("track", MenuTests.TempData());
            string show = session.Run("wait 1", "hold W", "wait 4", "show");
            Assert.Equal(Mathf.RoundToInt(Player.absoluteSpeed).ToString(), Shown(show, "HUD/Cluster/Speed"));
            Assert.Equal("KM/H", Shown(show, "HUD/Cluster/Speed Unit"));
            // The readout shows the zero-based gear plus one, so after four seconds of throttle
            // the car must be in at least its second gear, shown as D2 or higher.
            Assert.Equal("D" + (Player.currentGear + 1), Shown(show, "HUD/Cluster/Gear"));
            Assert.True(Player.currentGear >= 1);
            // The 7000 rpm engine gives a 0..7 scale.
            Assert.Equal("7", Shown(show, "HUD/Cluster/Gauge Radial/Tick_7/Label"));
            // Worked example: at 3500 rpm the ratio is 0.5, giving a fill of (60 + 120) / 360 =
            // 0.5 and a needle angle of 0°; at idle near 0 the fill is about 0.167 and the needle
            // sits at 120°, at the limit 0.833 and −120°.
            float ratio = Mathf.Clamp01(Player.engineRPM / 7000f);
            Assert.Equal((60f + ratio * 240f) / 360f, Find("RPM Fill").GetComponent<Image>().fillAmount, 3);
            // DeltaAngle compares across the wrap, since localEulerAngles reports −120° as 240°.
            Assert.Equal(0f, Mathf.DeltaAngle(120f - 240f * ratio, Find("Needle").transform.localEulerAngles.z), 1);
            Assert.Equal(Mathf.RoundToInt(Player.Damage.GetOverallDamageRatio() * 100f) + "%", Shown(show, "HUD/Status/Damage/Percent"));
            Assert.Equal(Mathf.RoundToInt(Player.OtherAddonsManager.FuelTank.fuelTankFillAmount * 100f) + "%", Shown(show, "HUD/Status/Fuel/Percent"));

            // This flag is global, so it is reset in finally even if an assertion throws.
            RCCP_Settings.Instance.useMPH = true;
            try
            {
                // A short wait lets the dashboard refresh its readouts in the new unit before the
                // dump.
                show = session.Run("release W", "wait 0.02", "show");
                // 0.621371 converts km/h to mph: 100 km/h shows as 62.
                Assert.Equal(Mathf.RoundToInt(Player.absoluteSpeed * 0.621371f).ToString(), Shown(show, "HUD/Cluster/Speed"));
                Assert.Equal("MPH", Shown(show, "HUD/Cluster/Speed Unit"));
            }
            finally
            {
                RCCP_Settings.Instance.useMPH = false;
            }
            // Holding S for eight seconds first brakes the car to a stop, then puts it into
            // reverse.
            show = session.Run("hold S", "wait 8", "show");
            Assert.Equal("R", Shown(show, "HUD/Cluster/Gear"));
        }

        [Fact]
        public void GaugeStyleIsKeptForTheNextStart()
        {
            // Both sessions share this data path, so the second sees the gauge style saved by the
            // first.
            string data = MenuTests.TempData();
            using (var session = new Session("track", data))
            {
                string telemetry = session.Run("press Escape", "wait 0.1", "click Category_Display", "set \"GaugeStyle Dropdown\" Telemetry", "click CloseButton", "wait 0.5", "show");
                // The telemetry style has its own scale, whose 7 label sits directly under
                // HUD/Telemetry.
                Assert.Equal("7", Shown(telemetry, "HUD/Telemetry/Tick_7"));
                session.Run("press Escape", "wait 0.1", "click Category_Display", "set \"GaugeStyle Dropdown\" Digital", "click CloseButton", "wait 0.5");
                Assert.True(Find("Gauge Digital").activeSelf);
                Assert.False(Find("Gauge Radial").activeSelf);
            }
            using (var session = new Session("track", data))
            {
                string show = session.Run("wait 0.5", "show");
                Assert.True(Find("Gauge Digital").activeSelf);
                Assert.False(Find("Gauge Radial").activeSelf);
                // The digital gauge prints the rounded engine rpm instead of drawing a needle.
                Assert.Equal(Mathf.RoundToInt(Player.engineRPM).ToString(), Shown(show, "HUD/Cluster/Gauge Digital/RPM"));
            }
        }

        [Fact]
        public void ThemeSwapsTheSpritesAndIsKept()
        {
            string data = MenuTests.TempData();
            using (var session = new Session("track", data))
            {
                // The open list's items are clones of the template; a press on one scales it like any other button.
                session.Run("press Escape", "wait 0.1", "click Category_Display", "click \"Theme Dropdown\"", "wait 2.5", "hold \"Item 1: Carbon\"", "wait 0.5");
                // 0.97 is the pressed scale that buttons take while held.
                Assert.Equal(0.97f, Find("Item 1: Carbon").transform.localScale.x, 3);
                session.Run("release \"Item 1: Carbon\"", "click \"Item 1: Carbon\"", "wait 0.1");
                // Each theme swaps in a sprite whose name carries the theme as a suffix, with no
                // suffix for Default.
                Assert.Equal("gauge_radial_carbon", Find("Gauge Radial").GetComponent<Image>().sprite.name);
                session.Run("set \"Theme Dropdown\" Default");
                Assert.Equal("gauge_radial", Find("Gauge Radial").GetComponent<Image>().sprite.name);
                // Sport is the last choice made, so the next session on the same data must start
                // with the sport sprite.
                session.Run("set \"Theme Dropdown\" Sport");
            }
            // The session is only needed for its lifetime, so it is not named.
            using (new Session("track", data))
                Assert.Equal("gauge_radial_sport", Find("Gauge Radial").GetComponent<Image>().sprite.name);
        }

        [Fact]
        public void FeatureLabRowsChangeTheCar()
        {
            using var session = new Session("track", MenuTests.TempData());
            // Escape opens the settings sheet, which starts on the assists page with the ABS row.
            session.Run("wait 0.5", "press Escape", "wait 0.2");
            Assert.True(Find("Settings").activeSelf);
            Assert.True(Player.Stability.ABS);
            session.Run("set \"ABS Toggle\" off");
            Assert.False(Player.Stability.ABS);
            // The torque slider writes straight into the engine module, and the row's readout
            // appends the unit.
            string show = session.Run("click Category_Vehicle", "set \"Torque Slider\" 500", "show");
            Assert.Equal(500f, Player.Engine.maximumTorqueAsNM);
            Assert.Equal("500 Nm", Shown(show, "Settings/Sheet/Viewport/Content/Page_Vehicle/Row_Torque/Value/Readout"));
            // After switching to the vehicle category, the assists page is no longer in the dump.
            Assert.DoesNotContain("Page_Assists", show);
        }

        [Fact]
        public void BlockedRowsSayWhy()
        {
            using var session = new Session("track", MenuTests.TempData());
            session.Run("wait 0.5");
            // Removing the stability module before the sheet opens leaves the ABS row without a
            // target.
            Object.DestroyImmediate(Player.Stability);
            string show = session.Run("press Escape", "wait 0.3", "show");
            Assert.Equal("This vehicle does not have the required module.", Shown(show, "Settings/Sheet/Viewport/Content/Page_Assists/Row_ABS/Availability"));
            Assert.False(Find("ABS Toggle").GetComponent<Toggle>().interactable);
            // The session refuses a click on a non-interactable control and reports it instead of
            // toggling it.
            Assert.Contains("refused: 'ABS Toggle' is not interactable", session.Run("click \"ABS Toggle\""));

            // With no player vehicle every vehicle row is blocked, and its value readout shows a
            // dash.
            RCCP.DeRegisterPlayerVehicle();
            show = session.Run("click Category_Vehicle", "wait 0.3", "show");
            Assert.Equal("Spawn a vehicle to use this control.", Shown(show, "Settings/Sheet/Viewport/Content/Page_Vehicle/Row_Torque/Availability"));
            Assert.Equal("—", Shown(show, "Settings/Sheet/Viewport/Content/Page_Vehicle/Row_Torque/Value/Readout"));
        }

        [Fact]
        public void SettingsSheetLaysOutForAPhoneInLandscape()
        {
            // A 2400 x 1080 phone at 460 dpi, with a notch of 100 pixels on the left.
            Screen.Set(2400, 1080, new Rect(100f, 0f, 2300f, 1080f), 460f);
            // Both overrides are global and are restored in finally to a 1920 x 1080 desktop
            // screen.
            Application.isMobilePlatform = true;
            try
            {
                using var session = new Session("track", MenuTests.TempData());
                session.Run("press Escape", "wait 0.2", "click Category_Damage", "wait 0.1");
                var sheet = (RectTransform)Find("Sheet").transform;
                // 1080 pixels at 460 dpi give a density of 2.25, so the safe area measures 1022 x 480 units.
                Assert.Equal(2300f / 2.25f, sheet.sizeDelta.x, 1);
                Assert.Equal(480f, sheet.sizeDelta.y, 1);
                // In the phone layout the title moves into the category column and the footer is
                // hidden, with only the chosen category's page active.
                Assert.Equal("CategoryNavigation", Find("Title").transform.parent.name);
                Assert.False(Find("Footer").activeSelf);
                Assert.True(Find("Page_Damage").activeSelf);
                Assert.False(Find("Page_Assists").activeSelf);
            }
            finally
            {
                Screen.Set(1920, 1080);
                Application.isMobilePlatform = false;
            }
        }

        [Fact]
        public void JoystickSteersAndDrivesTheCar()
        {
            try
            {
                using var session = new Session("track", MenuTests.TempData());
                session.Run("wait 0.5", "press Escape", "wait 0.1", "click Category_Display", "set \"MobileControls Toggle\" on", "click CloseButton", "wait 0.5");
                // The joystick's centre is at (260, 240) on the 1920 x 1080 screen, its radius 100.
                session.Run("drag Joystick 300 340");
                var inputs = Player.GetComponentInChildren<RCCP_Input>();
                Assert.Equal(0.371f, inputs.steerInput, 2);
                Assert.Equal(0.928f, inputs.throttleInput, 2);
                session.Run("wait 0.5");
                // Half a second at that throttle must move the car forward off its start.
                Assert.True(Player.transform.position.z > 0.02f, Player.transform.position.ToString());
            }
            finally
            {
                // The mobile-controls toggle leaves this setting on, so it is switched off here
                // for the tests that follow.
                RCCP_Settings.Instance.mobileControllerEnabled = false;
            }
        }

        [Fact]
        public void TimeOfDaySliderSetsTheClockAndTheSun()
        {
            using var session = new Session("track", MenuTests.TempData());
            string show = session.Run("press Escape", "wait 0.1", "click Category_Display", "set \"TimeOfDay Slider\" 19.5", "wait 0.1", "show");
            // The slider's hours map to a clock: 19.5 shows as 19:30.
            Assert.Equal("19:30", Shown(show, "Settings/Sheet/Viewport/Content/Page_Display/Row_TimeOfDay/Value/Clock"));
            Light sun = RCCP_TimeOfDay.Instance.sun;
            // Half past seven: the sun is below the horizon (its light points up), so moonlight only.
            Assert.True(sun.transform.forward.y > 0.3f, sun.transform.forward.ToString());
            Assert.Equal(RCCP_TimeOfDay.Instance.nightIntensity, sun.intensity, 3);
            session.Run("set \"TimeOfDay Slider\" 12");
            // At noon the sun points straight down, at full day intensity.
            Assert.Equal(-1f, sun.transform.forward.y, 3);
            Assert.Equal(RCCP_TimeOfDay.Instance.dayIntensity, sun.intensity, 3);
        }

        [Fact]
        public void RestartReloadsTheTrack()
        {
            using var session = new Session("track", MenuTests.TempData());
            session.Run("wait 0.5", "hold W", "wait 2", "release W", "press Escape", "wait 0.1", "click RestartButton", "wait 0.1");
            // Restart reloads the track, putting the car back near its start after it had driven
            // forward.
            Assert.True(Player.transform.position.z < 0.5f, Player.transform.position.ToString());
        }

        [Fact]
        public void InstantReplayToggleTurnsTheDirectorOffAndOn()
        {
            using var session = new Session("track", MenuTests.TempData());
            session.Run("wait 0.5", "press Escape", "wait 0.1", "click Category_Replay");
            // The director found at startup is kept, to check that switching back on reuses it.
            RCCP_ReplayDirector director = RCCP_ReplayDirector.Current;
            Assert.NotNull(director);
            string show = session.Run("set \"InstantReplay Toggle\" off", "wait 0.2", "show");
            Assert.Null(RCCP_ReplayDirector.Current);
            // With replay off, the status explains how to enable it and the replay button is
            // disabled.
            Assert.Equal("Enable Instant Replay, then drive to record recent history.", Shown(show, "Settings/Sheet/Viewport/Content/Page_Replay/ReplayStatus"));
            Assert.False(Find("Replay Button").GetComponent<Button>().interactable);
            // The car has no recorder of its own: its rows are blocked with the shared notice.
            Assert.Equal("This vehicle has no Recorder module.", Shown(show, "Settings/Sheet/Viewport/Content/Page_Replay/RecorderStatus"));

            session.Run("set \"InstantReplay Toggle\" on");
            // Switching on again makes the same director current rather than a new one.
            Assert.Equal(director, RCCP_ReplayDirector.Current);
            show = session.Run("click CloseButton", "hold W", "wait 2", "release W", "press Escape", "wait 0.2", "show");
            // After driving, the status shows seconds of recorded history with one decimal, after
            // two spaces.
            Assert.Matches(@"^Recorded history  \d\.\d s$", Shown(show, "Settings/Sheet/Viewport/Content/Page_Replay/ReplayStatus"));
            Assert.True(Find("Replay Button").GetComponent<Button>().interactable);
        }

        [Fact]
        public void InstantReplayToggleCreatesADirectorWhereTheSceneHasNone()
        {
            using var session = new Session("showroom", MenuTests.TempData());
            session.Run("wait 0.5", "press Escape", "wait 0.1", "click Category_Replay");
            // The showroom scene starts with no director at all, not even an inactive one.
            Assert.Null(Object.FindAnyObjectByType<RCCP_ReplayDirector>(FindObjectsInactive.Include));
            session.Run("set \"InstantReplay Toggle\" on");
            // Switching the toggle on there creates a director under this fixed name.
            Assert.Equal("RCCP Replay Director", RCCP_ReplayDirector.Current.name);
        }
    }
}
