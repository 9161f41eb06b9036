using System;
using System.IO;
using System.Linq;
using QualeVo;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    public class VisualsTests
    {
        static string DataPath() => Path.Combine(Path.GetTempPath(), "qualevo-tests", Guid.NewGuid().ToString("N"));

        [Fact]
        public void LightConeBudgetDrawsBeamsForTheNearestCarsOnly()
        {
            using var session = new Session("track", DataPath());
            Build.Car("Far", new Vector3(-30f, 0.05f, 20f), Quaternion.identity);
            Build.Car("Farther", new Vector3(-30f, 0.05f, 50f), Quaternion.identity);
            session.Run("wait 1");
            RCCP_LightConeBudget.MaxVehicles = 2;
            RCCP_CarController[] cars = UnityEngine.Object.FindObjectsByType<RCCP_CarController>(FindObjectsSortMode.None);
            foreach (RCCP_CarController car in cars)
                car.Lights.lowBeamHeadlights = true;
            session.Run("wait 0.5");

            Vector3 camera = RCCP_SceneManager.Instance.activeMainCamera.transform.position;
            RCCP_CarController[] byDistance = cars.OrderBy(c => Vector3.Distance(camera, c.transform.position)).ToArray();
            Assert.Equal(4, byDistance.Length);
            for (int i = 0; i < byDistance.Length; i++)
            {
                RCCP_LightCones cones = byDistance[i].Lights.LightCones;
                Assert.Equal(4, cones.ConeCount);
                Assert.True(i < 2 ? cones.ActiveConeCount > 0 : cones.ActiveConeCount == 0, byDistance[i].name + " " + cones.ActiveConeCount);
            }
        }
    }
}
