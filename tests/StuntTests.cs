/*
 * Tests the stunt arena by reading the HUD status line and the arena's last-jump values. A
 * full-throttle run lands on a pad and scores air time, landing accuracy and a target bonus, and
 * the arena completes after two landings. A slow hop counts as too short, and falling into the gap
 * counts as a missed pad. Other checks confirm that a ramp whose landing pad is its own takeoff
 * collider leaves the arena unconfigured.
 */
using System.Text.RegularExpressions;
using QualeVo.DrivingSandbox.StuntArena;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The stunt arena: jumps judged per wheel contact on the ramps and their landing pads.</summary>
    public class StuntTests
    {
        /// <summary>
        /// Same extraction as in the minibus tests: the status line's text, with newlines written
        /// as a literal backslash-n, or an empty string if there is none.
        /// </summary>
        static string Status(string shown) => Regex.Match(shown, @"HUD/Status: (.*)").Groups[1].Value;

        static StuntArenaChallenge Arena => Object.FindFirstObjectByType<StuntArenaChallenge>();

        [Fact]
        public void JumpOntoThePadScoresAirTimeAccuracyAndTarget()
        {
            using var session = new Session("stunt", MenuTests.TempData());
            Assert.Equal(@"Score  0     Landings  0/2\nDrive toward the first ramp", Status(session.Run("wait 0.5", "show")));

            string landed = Status(session.Run("wait 0.5", "hold W", "wait 6", "release W", "wait 1", "show"));
            StuntArenaChallenge arena = Arena;
            Assert.Equal(StuntLandingResult.Landed, arena.LastResult);
            Assert.InRange(arena.LastAirTime, 1f, 2f);
            Assert.Equal(50, arena.LastTargetBonus);
            // Points are round(100 × air time) + round(100 × accuracy) + 50. Example: 1.37 s and
            // 0.82 accuracy give 137 + 82 + 50 = 269.
            Assert.Equal(Mathf.RoundToInt(100f * arena.LastAirTime) + Mathf.RoundToInt(100f * arena.LastLandingAccuracy) + 50, arena.LastPoints);
            // The air time is shown to two decimals, which is the same format the status line
            // uses.
            Assert.Equal($@"Score  {arena.LastPoints}     Landings  1/2\n+{arena.LastPoints}  |  {arena.LastAirTime:0.00} s  |  +50 target", landed);

            string done = session.Run("wait 10", "show");
            Assert.Matches(@"Arena complete  \|  Score  \d+  \|  Select Retry", Status(done));
            Assert.Contains("HUD/Task Banner/Title: TASK COMPLETE", done);
        }

        [Fact]
        public void SlowHopIsTooShortAndFallingShortOfTheGapMissesThePad()
        {
            using var session = new Session("stunt", MenuTests.TempData());
            // Two seconds of throttle give too little air, so the jump is rejected and the score
            // stays 0.
            Assert.EndsWith("Jump too short</color>", Status(session.Run("wait 1", "hold W", "wait 2", "release W", "wait 8", "show")));
            Assert.Equal(0, Arena.Score);

            // Slowed by the brake after the first landing, the car drops into the gap before the second pad.
            string missed = Status(session.Run("click Retry", "wait 1", "hold W", "wait 6", "release W", "wait 3", "hold S", "wait 0.7", "release S", "wait 8", "show"));
            Assert.Equal(StuntLandingResult.MissedPad, Arena.LastResult);
            Assert.EndsWith("Land on the marked pad</color>", missed);
            // The first landing still counts even though the second jump misses its pad.
            Assert.Equal(1, Arena.LandingsCompleted);
        }

        [Fact]
        public void RampWhosePadIsItsTakeoffIsRejected()
        {
            using var session = new Session("stunt", MenuTests.TempData());
            StuntRamp ramp = GameObject.Find("Ramp 2").GetComponent<StuntRamp>();
            // Sets the landing pad to the ramp's own kicker collider, which is also its takeoff
            // surface.
            Build.Set(ramp, "landingPad", GameObject.Find("Ramp 2 Kicker").GetComponent<BoxCollider>());
            // The change is made while the scene is running, and the warning is expected after
            // Retry.
            string shown = session.Run("click Retry", "wait 0.5", "show");
            Assert.Contains("warning: Stunt Ramp on 'Ramp 2': Takeoff Surface and Landing Pad use the same collider.", shown);
            Assert.Equal(@"Score  0     Landings  0/2\nCheck the ramp setup in the Console", Status(shown));
            Assert.False(Arena.IsConfigured);
        }
    }
}
