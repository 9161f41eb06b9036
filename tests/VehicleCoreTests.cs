/*
 * Checks the vehicle physics at two levels: a car dropped into the track scene, read back from the
 * "Car:" status line of the dump, and the tire and wheel-contact code called directly with
 * hand-built inputs. The contact test sweeps each of the resolver's samples against Sweep, an
 * analytic model of a ledge, so the result depends on no scene geometry. Each scene test gets its
 * own fresh data folder from DataPath.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using QualeVo;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    public class VehicleCoreTests
    {
        /// <summary>
        /// A new GUID folder on each call, in "N" form with no hyphens, keeps sessions from sharing
        /// saved data.
        /// </summary>
        static string DataPath() => Path.Combine(Path.GetTempPath(), "qualevo-tests", Guid.NewGuid().ToString("N"));

        static Match Vehicle(string shown)
        {
            // Groups 1 to 3 are the position, 4 the speed and 5 and 6 the grounded and total wheel
            // counts; gear and rpm are skipped with \S+.
            Match m = Regex.Match(shown, @"Car: pos \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\) speed (-?[\d.]+) km/h gear \S+ rpm \S+ grounded (\d)/(\d)");
            Assert.True(m.Success, shown);
            return m;
        }

        /// <summary>
        /// InvariantCulture parses the dump's "." decimals the same way on any machine locale.
        /// </summary>
        static float Number(Match m, int group) => float.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void DroppedCarSettlesOnFourWheelsAtASteadyHeight()
        {
            using var session = new Session("track", DataPath());
            Match first = Vehicle(session.Run("wait 3", "show"));
            Assert.Equal("4/4", first.Groups[5].Value + "/" + first.Groups[6].Value);
            Assert.True(Math.Abs(Number(first, 4)) < 0.5f, first.Value);
            // Each hub rests inside its travel: between full droop and full bump below the top of the suspension.
            var car = UnityEngine.Object.FindFirstObjectByType<RCCP_CarController>();
            foreach (RCCP_WheelCollider wheel in car.AllWheelColliders)
            {
                float hub = wheel.transform.InverseTransformPoint(wheel.HubPosition).y;
                // The hub's local height must lie strictly inside the travel: for a 0.2 m travel
                // that is −0.19 to −0.01 m.
                Assert.InRange(hub, -wheel.wheelSettings.suspensionDistance + 0.01f, -0.01f);
            }
            Match later = Vehicle(session.Run("wait 2", "show"));
            // The printed height is unchanged two seconds later, so the car has settled rather
            // than still bouncing.
            Assert.Equal(Number(first, 2), Number(later, 2));
            Assert.Equal("4/4", later.Groups[5].Value + "/" + later.Groups[6].Value);
        }

        [Fact]
        public void BakedTirePeaksAtTheAuthoredSlipAndPullsHarderUnderLoad()
        {
            RCCP_TireAuthoring authoring = RCCP_TireAuthoring.RoadCar();
            authoring.peakSlipRatio = 0.12f;
            authoring.peakSlipAngleDeg = 7f;
            RCCP_TireParams tire = RCCP_Tire.Bake(in authoring);
            // Lateral slip is taken as the tangent of the slip angle, so the 7° peak falls at
            // about 0.1228.
            float peakLateral = Mathf.Tan(7f * Mathf.Deg2Rad);
            // The curve is normalised to 1 at the authored peak, and lower values on both sides
            // prove it is a peak and not a plateau.
            Assert.Equal(1f, RCCP_Tire.Curve(0.12f, in tire.longitudinal), 4);
            Assert.True(RCCP_Tire.Curve(0.10f, in tire.longitudinal) < 0.999f && RCCP_Tire.Curve(0.14f, in tire.longitudinal) < 0.999f);
            Assert.Equal(1f, RCCP_Tire.Curve(peakLateral, in tire.lateral), 4);
            Assert.True(RCCP_Tire.Curve(0.8f * peakLateral, in tire.lateral) < 0.999f && RCCP_Tire.Curve(1.2f * peakLateral, in tire.lateral) < 0.999f);

            // Twice the load gives more force, but less than twice as much (load sensitivity).
            float light = RCCP_Tire.Evaluate(in tire, 0.05f, 0.02f, 3000f, 3300f, 1f, 1f).lateral;
            float heavy = RCCP_Tire.Evaluate(in tire, 0.05f, 0.02f, 6000f, 3300f, 1f, 1f).lateral;
            Assert.True(heavy > light && heavy < 2f * light, light + " " + heavy);
        }

        [Fact]
        public void WheelRollingOffAnEdgeReportsNotGrounded()
        {
            // A 0.33 m wheel on 0.2 m travel, its suspension top 0.45 m over a ledge whose top face ends at z = 0.
            RCCP_ContactSettings settings = RCCP_ContactSettings.Create(0.33f, 0.2f);
            // The arrays are sized once from the sample count and reused by every call, while the
            // memory carries from call to call by ref, so the order −1, 0.05, 0.6 matters.
            int count = RCCP_WheelContact.SampleCount(in settings);
            var samples = new RCCP_ContactSample[count];
            var hits = new RCCP_SampleHit[count];
            var memory = new RCCP_ContactMemory();
            bool Grounded(float z)
            {
                RCCP_ContactFrame frame = RCCP_WheelContact.Frame(new Vector3(0f, 0.45f, z), Vector3.up, Vector3.forward, 0f);
                RCCP_WheelContact.BuildSamples(in settings, in frame, samples, 0);
                for (int i = 0; i < count; i++) hits[i] = Sweep(samples[i]);
                return RCCP_WheelContact.Resolve(in settings, in frame, samples, hits, 0, 0.02f, ref memory).grounded;
            }
            Assert.True(Grounded(-1f));
            Assert.True(Grounded(0.05f));   // the rear samples still ride on the edge
            Assert.False(Grounded(0.6f));
            // After the last call the memory records the wheel as no longer grounded.
            Assert.False(memory.wasGrounded);
        }

        // A sphere swept straight down onto the ledge (top face y = 0 for z <= 0): the face, its edge or nothing.
        static RCCP_SampleHit Sweep(RCCP_ContactSample s)
        {
            Vector3 o = s.origin;
            // Over the face the sphere lands on the plane: an origin at y 0.45 with a radius of
            // 0.1 hits after 0.35.
            if (o.z <= 0f)
                return Hit(s, o.y - s.radius, new Vector3(o.x, 0f, o.z));
            // Past the edge but within one radius of it, the sphere meets the edge line: with a
            // radius of 0.1 and z 0.06 it drops o.y − 0.08.
            if (o.z < s.radius)
                return Hit(s, o.y - Mathf.Sqrt(s.radius * s.radius - o.z * o.z), new Vector3(o.x, 0f, 0f));
            // Farther out nothing is hit, and the default value has hit false.
            return default;
        }

        static RCCP_SampleHit Hit(RCCP_ContactSample s, float distance, Vector3 point)
        {
            // A contact beyond the sample's cast length counts as no hit.
            if (distance > s.distance) return default;
            Vector3 centre = s.origin + s.direction * distance;
            // The normal points from the contact toward the sphere's centre at impact: straight up
            // on the face, tilted forward off the edge.
            return new RCCP_SampleHit { hit = true, distance = distance, point = point, normal = (centre - point).normalized };
        }
    }
}
