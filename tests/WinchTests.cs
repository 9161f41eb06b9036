/*
 * Each test starts a host Session of the winch scene and drives it with scripted commands (waits,
 * held and released keys or buttons, clicks), then reads the HUD text that "show" returns. Status
 * pulls the status line out of that text, and Number reads labelled values from it. Challenge
 * finds the live WinchRecoveryChallenge so a test can check the attached load and the truck's
 * transforms directly.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using QualeVo.DrivingSandbox.WinchRecovery;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The winch recovery: paying out, hooking the sled and reeling it across the line, from keys and buttons.</summary>
    public class WinchTests
    {
        /// <summary>
        /// The text after "HUD/Status: " up to the end of that line, since '.' does not match a
        /// newline; if there is no status line, the result is an empty string.
        /// </summary>
        static string Status(string shown) => Regex.Match(shown, @"HUD/Status: (.*)").Groups[1].Value;

        /// <summary>
        /// Reads the digits and dots that follow the label and two spaces, parsed with the
        /// invariant culture so '.' is the decimal point; if the label is missing, float.Parse
        /// fails and so does the test.
        /// </summary>
        static float Number(string status, string label) =>
            float.Parse(Regex.Match(status, label + @"  ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        static WinchRecoveryChallenge Challenge => Object.FindFirstObjectByType<WinchRecoveryChallenge>();

        [Fact]
        public void PayOutHookAndReelTheSledAcrossTheLine()
        {
            using var session = new Session("winch", MenuTests.TempData());
            // Insert held for 5.5 s pays out 5.5 m of cable, the same 1 m per second that the Pay
            // Out button gives further down.
            string inReach = Status(session.Run("wait 0.5", "hold Insert", "wait 5.5", "release Insert", "wait 0.3", "show"));
            Assert.StartsWith("Hook in reach. Select ATTACH.", inReach);
            // The third argument is a precision: both values are rounded to one decimal place, so
            // a cable reading of 5.46 still passes.
            Assert.Equal(5.5f, Number(inReach, "Cable"), 1);

            Assert.StartsWith("Hold REEL IN until the sled crosses the line.", Status(session.Run("click Attach", "wait 0.3", "show")));
            Assert.Same(Challenge.Load, Challenge.Equipment.AttachedLoad);

            string pulling = Status(session.Run("hold Delete", "wait 3", "show"));
            Assert.True(Number(pulling, "Tension") > 0f, pulling);
            // After 3 s of reeling, the line is under tension and the sled has moved more than 1
            // m.
            Assert.True(Number(pulling, "Sled") > 1f, pulling);

            string done = session.Run("wait 3", "release Delete", "show");
            Assert.StartsWith("<color=#75D99C>Load recovered.", Status(done));
            Assert.Contains("HUD/Task Banner/Title: TASK COMPLETE", done);
            // The truck stayed parked on its handbrake while it pulled.
            Assert.True((Challenge.Equipment.transform.position - Vector3.up * Build.Pivot).magnitude < 0.2f, Challenge.Equipment.transform.position.ToString());
        }

        [Fact]
        public void AttachWithNoLoadInReachSaysSo()
        {
            using var session = new Session("winch", MenuTests.TempData());
            string failed = Status(session.Run("wait 0.5", "click Attach", "wait 0.3", "show"));
            Assert.StartsWith("<color=#FFB43A>ATTACH found no load in reach.", failed);
            Assert.Null(Challenge.Equipment.AttachedLoad);

            // The PAY OUT button pays out as the key does, but 1 m does not reach the sled.
            string paidOut = Status(session.Run("hold \"Pay Out\"", "wait 1", "release \"Pay Out\"", "click Attach", "wait 0.3", "show"));
            Assert.Equal(1f, Number(paidOut, "Cable"), 1);
            Assert.StartsWith("<color=#FFB43A>ATTACH found no load in reach.", paidOut);
            Assert.Null(Challenge.Equipment.AttachedLoad);

            // PageUp, the rear lift's positive key, lowers the shoes from rest (20 degrees a second).
            Transform underlift = Challenge.Equipment.underlift;
            // Expected pose: the rest rotation turned 10 degrees about x, that is 0.5 s at 20
            // degrees a second, with 3 degrees of slack in the check below.
            Quaternion lowered = underlift.localRotation * Quaternion.AngleAxis(10f, Vector3.right);
            session.Run("hold PageUp", "wait 0.5", "release PageUp");
            Assert.True(Quaternion.Angle(lowered, underlift.localRotation) < 3f, underlift.localEulerAngles.ToString());
        }
    }
}
