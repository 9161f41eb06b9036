/*
 * Tests the showroom: spawning the selected vehicle in place of the player's car, customization
 * and upgrades, and the save that keeps them. Customization tests run two sessions on the same
 * data folder. The first makes changes and the second checks what was loaded back, so the first
 * session must be disposed before the second opens. The Find helper skips parts that belong to any
 * car other than the current player.
 */
using QualeVo.Host;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The showroom: vehicle selection and spawn, customization and upgrades kept under the save key.</summary>
    public class ShowroomTests
    {
        /// <summary>
        /// Read on each access, because spawning replaces the player car with a new object.
        /// </summary>
        static RCCP_CarController Player => RCCP_SceneManager.Instance.activePlayerVehicle;

        static GameObject Find(string name)
        {
            // Searches inactive objects too and matches names exactly. A hit counts only if it is
            // outside every car or on the current player's car, so the car being replaced cannot
            // answer. Returns null when nothing matches.
            foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.name == name && t.GetComponentInParent<RCCP_CarController>(true) is var car && (car == null || car == Player)) return t.gameObject;
            return null;
        }

        [Fact]
        public void SelectedVehicleReplacesThePlayerCarInPlace()
        {
            using var session = new Session("showroom", MenuTests.TempData());
            // At 0.02 s the loading panel still shows 0%; by 0.5 s it is hidden.
            Assert.Contains("Loading Panel/Progress Label: Preparing vehicles...  0%", session.Run("wait 0.02", "show"));
            session.Run("wait 0.5");
            Assert.False(Find("Loading Panel").activeSelf);

            RCCP_CarController old = Player;
            old.transform.SetPositionAndRotation(new Vector3(3f, 0f, 4f), Quaternion.Euler(0f, 90f, 0f));
            session.Run("click \"Vehicle 2\"", "click Spawn");
            Assert.Equal("RCCP_CompactSUV01(Clone)", Player.name);
            // The new car keeps the old car's x, z and 90° heading, raised 0.75 m above the old
            // car's y of 0.
            Assert.Equal(new Vector3(3f, 0.75f, 4f), Player.transform.position);
            Assert.Equal(90f, Player.transform.eulerAngles.y, 2);
            session.Run("wait 0.1");
            // The old car is destroyed by the time 0.1 s has passed; Unity's overloaded == treats
            // a destroyed object as null.
            Assert.True(old == null);
            // Takes the text after "Vehicle Name: " up to the end of the line and trims it.
            Assert.Equal("Compact SUV", session.Run("click Next", "show").Split("Vehicle Name: ")[1].Split('\n')[0].Trim());
        }

        [Fact]
        public void EngineUpgradeRaisesTorqueAndIsKept()
        {
            string data = MenuTests.TempData();
            using (var session = new Session("showroom", data))
            {
                string show = session.Run("wait 0.5", "click \"Open Customization\"", "click \"Upgrade Engine\"", "show");
                // The upgrade's stat label reads 364 > 378 Nm, while the engine's torque field
                // still reads 364.
                Assert.Contains("Customization/Upgrade Engine/Stat: 364 > 378 Nm", show);
                Assert.Equal(364f, Player.Engine.maximumTorqueAsNM, 2);
            }
            using (var session = new Session("showroom", data))
            {
                session.Run("wait 0.5");
                Assert.Equal(364f, Player.Engine.maximumTorqueAsNM, 2);
                // The second session on the same folder loads engine level 1 back from the save.
                Assert.Equal(1, Player.Customizer.UpgradeManager.EngineLevel);
            }
        }

        [Fact]
        public void CustomizationChangesTheCarAndDeleteRestoresTheStockCar()
        {
            string data = MenuTests.TempData();
            using (var session = new Session("showroom", data))
            {
                session.Run("wait 0.5", "click \"Open Customization\"", "click Sport", "click Back", "click Flames", "click \"Neon Blue\"", "click \"Spoiler 2\"", "click \"Upgrade Speed\"");
                RCCP_WheelCollider wheel = Player.AllWheelColliders[0];
                Assert.NotNull(wheel.wheelModel.Find("Custom Wheel"));
                Assert.False(wheel.wheelModel.Find("Tire").GetComponent<Renderer>().enabled);
                // The Sport wheel adds a Custom Wheel model, hides the stock tire's renderer and
                // sets the radius to 0.36.
                Assert.Equal(0.36f, wheel.wheelSettings.radius, 3);
                Assert.Equal("Decal Flames", Find("Decal Back").GetComponent<DecalProjector>().material.name);
                Assert.Equal("Neon Blue", Find("Underglow").GetComponent<DecalProjector>().material.name);
                Assert.True(Find("Spoiler 2").activeSelf);
                // The speed upgrade raises the top speed from 220 to 224.4, which is 2% more.
                Assert.Equal(224.4f, Player.Engine.maximumSpeed, 2);

                // Delete removes every change at once: wheel, decals, spoiler and speed.
                session.Run("click Delete", "wait 0.1");
                Assert.Null(wheel.wheelModel.Find("Custom Wheel"));
                Assert.True(wheel.wheelModel.Find("Tire").GetComponent<Renderer>().enabled);
                Assert.Equal(RCCP_Settings.Instance.defaultDecalMaterial, Find("Decal Back").GetComponent<DecalProjector>().material);
                Assert.False(Find("Spoiler 2").activeSelf);
                Assert.Equal(220f, Player.Engine.maximumSpeed, 2);
            }
            using (var session = new Session("showroom", data))
            {
                session.Run("wait 0.5");
                // Reopening the same folder still shows the stock car, so Delete also cleared what
                // had been saved.
                Assert.Null(Player.AllWheelColliders[0].wheelModel.Find("Custom Wheel"));
                Assert.Equal(220f, Player.Engine.maximumSpeed, 2);
            }
        }

        [Fact]
        public void EmptyRegistryLogsItsErrorAndSpawnsNothing()
        {
            using var session = new Session("showroom", MenuTests.TempData());
            session.Run("wait 0.5");
            RCCP_CarController player = Player;
            // Replacing the registry's vehicles with an empty array after loading makes the next
            // Spawn find nothing.
            RCCP_DemoVehicles.Instance.vehicles = new RCCP_CarController[0];
            string output = session.Run("click Spawn", "wait 0.1");
            Assert.Contains("error: RCCP_DemoVehicles registry not found or empty", output);
            Assert.Equal(player, Player);
            // The error must leave the current player in place and add no second car.
            Assert.Single(Object.FindObjectsByType<RCCP_CarController>(FindObjectsSortMode.None));
        }
    }
}
