/*
 * Drives the trailer scene through a Session with scripted input commands and checks both the step
 * text on the HUD readout and the links between car and trailer. Both tests replay the shared
 * Hitch script and then go their own way: one reverses into the bay and holds still until the
 * delivery completes, the other detaches and drives off alone. Each test opens its own Session on
 * fresh data from MenuTests.TempData and disposes it through using, so scene state does not carry
 * between tests.
 */
using System.Text.RegularExpressions;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The trailer delivery: hitching through the attachers' triggers, pulling out and reversing into the bay.</summary>
    public class TrailerTests
    {
        // Reversing 1.2 s backs the car's hitch onto the trailer's drawbar.
        static readonly string[] Hitch = { "wait 1", "hold S", "wait 1.2", "release S", "wait 1" };

        /// <summary>
        /// Takes the text after the first "HUD/Readout: " in the dump, up to the end of that line;
        /// if no such line exists the group's Value is an empty string, so the assertion fails with
        /// a mismatch rather than an exception.
        /// </summary>
        static string Readout(string shown) => Regex.Match(shown, @"HUD/Readout: (.*)").Groups[1].Value;

        /// <summary>
        /// Looked up by name on every access, so it always reflects the current scene's car.
        /// </summary>
        static RCCP_CarController Car => GameObject.Find("Car").GetComponent<RCCP_CarController>();

        static RCCP_TrailerController Trailer => GameObject.Find("Trailer").GetComponent<RCCP_TrailerController>();

        [Fact]
        public void DeliveryFromHitchToComplete()
        {
            using var session = new Session("trailer", MenuTests.TempData());
            Assert.Equal("Reverse to attach the trailer.", Readout(session.Run("wait 0.5", "show")));

            session.Run(Hitch);
            Assert.Equal("Pull forward out of the bay, then reverse in.", Readout(session.Run("show")));
            // Hitching is checked on both sides: the car's logical link to the trailer and the
            // physical joint's connected body.
            Assert.Same(Trailer, Car.ConnectedTrailer);
            Assert.Same(Car.Rigid, Trailer.Joint.connectedBody);

            Assert.Equal("Reverse until the trailer is fully inside the bay.", Readout(session.Run("hold W", "wait 2", "release W", "show")));

            // Reverse back in, brake, and hold still.
            string holding = Readout(session.Run("hold S", "wait 2.7", "release S", "hold W", "wait 0.8", "release W", "wait 0.5", "show"));
            // The seconds held vary from run to run, so only the fixed prefix and suffix of the
            // countdown are checked.
            Assert.StartsWith("Hold position   0.", holding);
            Assert.EndsWith(" / 1 s", holding);

            // One more second completes the one-second hold, and the banner title switches as well
            // as the readout.
            string done = session.Run("wait 1", "show");
            Assert.Equal("<color=#75D99C>DELIVERY COMPLETE</color>", Readout(done));
            Assert.Contains("HUD/Task Banner/Title: TASK COMPLETE", done);
        }

        [Fact]
        public void UnhitchingGoesBackToTheHitchStep()
        {
            using var session = new Session("trailer", MenuTests.TempData());
            session.Run(Hitch);
            Assert.Equal("Reverse until the trailer is fully inside the bay.", Readout(session.Run("hold W", "wait 2", "release W", "show")));

            // Detaching mid-delivery sends the task back to its first step and clears both the
            // logical link and the joint.
            Assert.Equal("Reverse to attach the trailer.", Readout(session.Run("click Detach", "wait 0.5", "show")));
            Assert.Null(Car.ConnectedTrailer);
            Assert.Null(Trailer.Joint.connectedBody);

            // The car drives off alone.
            session.Run("hold W", "wait 2", "release W");
            // With the joint gone the car gains more than 10 m on the trailer along z in two
            // seconds of throttle.
            Assert.True(Car.transform.position.z - Trailer.transform.position.z > 10f);
        }
    }
}
