/*
 * Tests the timed stage and the rock crawl by holding and releasing keys, then reading the HUD
 * text and the challenge's counters. In the timed stage, the clock must stop at the finish and
 * reset on Retry, and a checkpoint passed by on the outside stays next. In the rock crawl, gates
 * count only when driven through forwards, and chassis hits, reversing and rollovers cost points.
 * The quarry shutter opens only after the crawl is finished and closes again once the car has
 * passed.
 */
using System.Text.RegularExpressions;
using QualeVo.DrivingSandbox.DemoSamples;
using QualeVo.DrivingSandbox.RockCrawl;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The timed stage, the rock crawl and the quarry shutter, driven from the keyboard.</summary>
    public class StageCrawlTests
    {
        /// <summary>
        /// Takes whichever car controller FindFirstObjectByType returns, and looks it up again on
        /// each access.
        /// </summary>
        static RCCP_CarController Player => Object.FindFirstObjectByType<RCCP_CarController>();

        [Fact]
        public void TimedRunStopsTheClockAtTheFinish()
        {
            using var session = new Session("stage", MenuTests.TempData());
            Assert.Contains("HUD/Status: CROSS THE START LINE", session.Run("wait 0.5", "show"));
            Assert.Contains("HUD/Status: NEXT: CHECKPOINT 1", session.Run("hold W", "wait 4", "show"));
            Assert.Contains("HUD/Status: NEXT: CHECKPOINT 2", session.Run("wait 3", "show"));
            Assert.Contains("HUD/Status: NEXT: FINISH", session.Run("wait 2", "show"));
            string finished = session.Run("wait 3", "show");
            // The pattern allows only times below ten seconds, in minutes:seconds.milliseconds
            // form.
            Match time = Regex.Match(finished, @"HUD/Time: (00:0\d\.\d{3})");
            Assert.True(time.Success, finished);
            Assert.Contains("FINISHED  -  SELECT RETRY", finished);
            Assert.Contains("HUD/Task Banner/Title: TASK COMPLETE", finished);
            // One second later the same time is still shown, which proves the clock stopped at the
            // finish.
            Assert.Contains("HUD/Time: " + time.Groups[1].Value, session.Run("wait 1", "show"));

            // W is released before Retry, so the car does not drive off during the half-second
            // wait.
            string reset = session.Run("release W", "click Retry", "wait 0.5", "show");
            Assert.Contains("HUD/Time: 00:00.000", reset);
            Assert.Contains("HUD/Status: CROSS THE START LINE", reset);
        }

        [Fact]
        public void DrivingAroundACheckpointKeepsItNext()
        {
            using var session = new Session("stage", MenuTests.TempData());
            // A left-right swerve after 3.5 s steers the car around the first checkpoint instead
            // of through it.
            session.Run("wait 0.5", "hold W", "wait 3.5", "hold A", "wait 0.6", "release A", "hold D", "wait 0.6", "release D");
            Assert.Contains("HUD/Status: NEXT: CHECKPOINT 1", session.Run("wait 5", "show"));
            // The car is past z = 150, so it has driven beyond the checkpoint without it counting.
            Assert.True(Player.Rigid.position.z > 150f, Player.Rigid.position.ToString());
        }

        [Fact]
        public void CrossingAGateBackwardsDoesNotCount()
        {
            using var session = new Session("crawl", MenuTests.TempData());
            session.Run("wait 0.5");
            // Places the car at z = 14, just ahead of the first gate, so reversing for three
            // seconds carries it back through that gate.
            RCCP.Transport(Player, new Vector3(0f, 0.3f + Build.Pivot, 14f), Quaternion.identity, true);
            session.Run("hold S", "wait 3", "release S");
            Assert.True(Player.Rigid.position.z < 9.5f, Player.Rigid.position.ToString());
            Assert.Contains("HUD/Status: Gate 1    0/4", session.Run("show"));
            // Driving forward afterwards must count between one and three gates, so gates still
            // work once the car has reversed through one.
            Assert.Matches(@"HUD/Status: Gate \d    [1-3]/4", session.Run("hold W", "wait 4", "show"));
        }

        [Fact]
        public void ChassisHitsReversingAndRollingOverCostPoints()
        {
            using var session = new Session("crawl", MenuTests.TempData());
            string hit = session.Run("wait 0.5", "hold W", "hold A", "wait 1.5", "release A", "wait 2", "release W", "show");
            var challenge = Object.FindFirstObjectByType<RockCrawlChallenge>();
            int hits = challenge.ChassisContacts;
            Assert.True(hits >= 1);
            // Score is 100 minus 8 for each chassis contact. Example: 2 contacts give 84.
            Assert.Contains("Score " + (100 - 8 * hits) + "    Contacts " + hits + "    Reverse 0    Rolls 0", hit);
            Assert.Contains("Cross all 4 gates", session.Run("click Retry", "wait 1", "show"));
            // After Retry, two seconds in reverse are one reverse episode, which costs 5 points:
            // 100 − 5 = 95.
            Assert.Contains("Score 95    Contacts 0    Reverse 1    Rolls 0", session.Run("hold S", "wait 2", "show"));
            // Backing on hard onto the kicker slab behind the start rolls the car onto its roof.
            string rolled = session.Run("wait 3", "release S", "wait 2", "show");
            Assert.Equal(1, challenge.Rollovers);
            Assert.True(challenge.ChassisContacts >= 1);
            int c = challenge.ChassisContacts, r = challenge.ReverseEpisodes;
            // A rollover costs 30, and the total never drops below 0. Example: 2 contacts, 1
            // reverse episode and 1 roll give 100 − 16 − 5 − 30 = 49.
            Assert.Contains("Score " + Mathf.Max(0, 100 - 8 * c - 5 * r - 30) + "    Contacts " + c + "    Reverse " + r + "    Rolls 1", rolled);
        }

        [Fact]
        public void ShutterOpensForTheCarOnlyAfterTheCrawlIsFinished()
        {
            using var session = new Session("crawl", MenuTests.TempData());
            var shutter = Object.FindFirstObjectByType<QuarryServiceShutter>();
            var solid = shutter.GetComponent<BoxCollider>();
            session.Run("wait 0.5");
            // Places the car at z = 49, at the shutter, before the crawl is finished, and the
            // shutter must stay shut.
            RCCP.Transport(Player, new Vector3(0f, 0.3f + Build.Pivot, 49f), Quaternion.identity, true);
            session.Run("wait 2");
            Assert.Equal(0f, shutter.OpenFraction);

            string done = session.Run("click Retry", "wait 1", "hold W", "wait 2", "release W", "wait 7", "show");
            Assert.Contains("FINISHED  -  SELECT RETRY", done);
            Assert.Equal(1f, shutter.OpenFraction);
            // When open, the shutter's box collider shrinks to under 0.2 m high, so the car can
            // drive over it.
            Assert.True(solid.size.y < 0.2f, solid.size.ToString());
            session.Run("hold W", "wait 3", "release W", "wait 2");
            Assert.True(Player.Rigid.position.z > 62f, Player.Rigid.position.ToString());
            Assert.Equal(0f, shutter.OpenFraction);
            // Once the car is past z = 62, the shutter closes and its collider is 3.5 m high
            // again.
            Assert.Equal(3.5f, solid.size.y, 3);
        }
    }
}
