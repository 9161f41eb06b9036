/*
 * Tests the destruction derby scene: the countdown, scoring rams, rival integrity, standings, a
 * win or draw at round end, pausing through Info, and Retry resetting the round. It also checks
 * rivals steering at their targets, the impact minimum and per-pair cooldown, knockouts, and a
 * match built with no rivals. StillRivals switches every rival AI off and shortens the round, so
 * only the player's actions change the outcome. Hit builds a Collision by hand, which the tests
 * pass to RCCP_Events.Event_OnRCCPCollision to score impacts without physics contact. Find also
 * searches inactive objects, so HUD texts that are hidden at that moment can still be read.
 */
using System;
using System.IO;
using QualeVo.DrivingSandbox.DestructionDerby;
using QualeVo.Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QualeVo.Tests
{
    public class DerbyTests
    {
        static string DataPath() => Path.Combine(Path.GetTempPath(), "qualevo-tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Returns the first name match in instance-ID order, inactive objects included, and throws
        /// when there is none.
        /// </summary>
        static T Find<T>(string name) where T : Component
        {
            foreach (T c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
                if (c.name == name) return c;
            throw new InvalidOperationException("no " + typeof(T).Name + " on " + name);
        }

        static string Text(string name) => Find<Text>(name).text;

        /// <summary>The derby with the rivals' AI off (they stand on their grid spots) and a short round.</summary>
        static (Session, DerbyMatch) StillRivals(float roundSeconds)
        {
            var session = new Session("derby", DataPath());
            var match = UnityEngine.Object.FindFirstObjectByType<DerbyMatch>();
            foreach (RCCP_AI ai in UnityEngine.Object.FindObjectsByType<RCCP_AI>(FindObjectsSortMode.InstanceID))
                ai.enabled = false;
            Build.Get<DerbySettings>(match, "settings").roundSeconds = roundSeconds;
            return (session, match);
        }

        /// <summary>A hit as the physics reports it to the car: the other car's body collider and the impulse.</summary>
        static Collision Hit(RCCP_CarController other, float impulse)
        {
            // Only the collider and the impulse are filled in. The impulse has the given magnitude
            // and points along negative z.
            return new Collision { m_Collider = other.GetComponent<BoxCollider>(), m_Impulse = new Vector3(0f, 0f, -impulse) };
        }

        [Fact]
        public void RammingARivalScoresAndTheRoundEndsWithTheWinnerThenRetryResetsIt()
        {
            var (session, match) = StillRivals(12f);
            using (session)
            {
                session.Run("wait 1");
                Assert.Equal("START IN 3", Text("Status"));
                // The player drives 38 m up the arena into the green rival, at about 31 km/h.
                session.Run("hold W", "wait 7.5", "release W");
                RCCP_CarController green = Find<RCCP_CarController>("Rival Green");
                Assert.Equal("RAM RIVALS. STAY IN THE ROUND.", Text("Status"));
                Assert.Equal("+65 POINTS", Text("Points Gain"));
                // The ram scored 65 points and left green at 0.35 integrity, which is 1 − 0.65.
                Assert.Equal(0.35f, match.GetIntegrity(green), 3);
                Assert.Equal("78%", Text("Integrity"));

                // Eight more seconds is long enough for the 12 s round to run out.
                session.Run("wait 8");
                // The colour tags around the winner are removed so that only the words are
                // compared.
                Assert.Equal("WINNER: Player  |  PLACE #1  |  SELECT RETRY", Text("Status").Replace("<color=#75D99C>", "").Replace("</color>", ""));
                Assert.Equal("TASK COMPLETE", Text("Title"));
                // Standings: the player on points; red and blue share second (same points and integrity), green fourth.
                Assert.Equal(2, match.GetPlace(Find<RCCP_CarController>("Rival Blue")));
                Assert.Equal(4, match.GetPlace(green));

                // The Info overlay pauses the round, closing it resumes.
                session.Run("click Info", "wait 0.1");
                Assert.Equal(0f, Time.timeScale);
                session.Run("click Close", "wait 0.1");
                Assert.Equal(1f, Time.timeScale);

                // Retry must restart the countdown, return the player to (0, Pivot, −18) within 5
                // cm with no damage, and restore every integrity.
                session.Run("click Retry", "wait 0.5");
                Assert.Equal("START IN 3", Text("Status"));
                Assert.Equal("100%", Text("Integrity"));
                RCCP_CarController player = match.Player;
                Assert.True((player.transform.position - new Vector3(0f, Build.Pivot, -18f)).magnitude < 0.05f, player.transform.position.ToString());
                Assert.Equal(0f, player.Damage.GetOverallDamageRatio());
                Assert.Equal(1f, match.GetIntegrity(green));
            }
        }

        [Fact]
        public void RivalsDriveAtTheTargetsTheMatchPicks()
        {
            using var session = new Session("derby", DataPath());
            // By 4.5 s the countdown is over and the AI is driving. Each rival must have a target,
            // move faster than 2 m/s, and head within 60 degrees of it, since a dot product above
            // 0.5 means an angle under 60 degrees.
            session.Run("wait 4.5");
            foreach (RCCP_AI ai in UnityEngine.Object.FindObjectsByType<RCCP_AI>(FindObjectsSortMode.InstanceID))
            {
                Rigidbody body = ai.CarController.Rigid;
                Assert.NotNull(ai.target);
                Assert.True(body.linearVelocity.magnitude > 2f, ai.CarController.name + " " + body.linearVelocity);
                Assert.True(Vector3.Dot(body.linearVelocity.normalized, (ai.target.position - body.position).normalized) > 0.5f, ai.CarController.name);
            }
        }

        [Fact]
        public void ImpactsBelowTheMinimumScoreNothingAndTwoFullHitsKnockARivalOut()
        {
            var (session, match) = StillRivals(90f);
            using (session)
            {
                session.Run("wait 3.5");
                RCCP_CarController player = match.Player, red = Find<RCCP_CarController>("Rival Red");

                // An impulse of 1399 is under the minimum, so neither the score nor the rival's
                // integrity changes.
                RCCP_Events.Event_OnRCCPCollision(player, Hit(red, 1399f));
                Assert.Equal(0, match.Score);
                Assert.Equal(1f, match.GetIntegrity(red));

                // The player closes on the red rival (from the south-east), the rival stands: the full blame is the
                // rival's, so it takes all of the 0.65 and the player 35% of it.
                player.Rigid.linearVelocity = (red.transform.position - player.transform.position).normalized * 8f;
                session.Run("wait 0.02");
                RCCP_Events.Event_OnRCCPCollision(player, Hit(red, 10500f));
                Assert.Equal(65, match.Score);
                Assert.Equal(0.35f, match.GetIntegrity(red), 3);
                // The player loses 0.65 × 0.35 = 0.2275, leaving 0.7725.
                Assert.Equal(1f - 0.65f * 0.35f, match.PlayerIntegrity, 0.0001f);

                // A second hit inside the pair's 0.28 s cooldown counts for nothing; after it, the rival is out.
                RCCP_Events.Event_OnRCCPCollision(player, Hit(red, 10500f));
                Assert.Equal(65, match.Score);
                player.Rigid.linearVelocity = (red.transform.position - player.transform.position).normalized * 8f;
                // The velocity is set again before and after the 0.3 s wait, which passes the 0.28
                // s cooldown while keeping the player as the closing car.
                session.Run("wait 0.3");
                player.Rigid.linearVelocity = (red.transform.position - player.transform.position).normalized * 8f;
                session.Run("wait 0.02");
                RCCP_Events.Event_OnRCCPCollision(player, Hit(red, 10500f));
                // The second scoring hit adds 35 and then 40, giving a total of 140. Red's
                // integrity drops to 0, and its knockout leaves two rivals.
                Assert.Equal(65 + 35 + 40, match.Score);
                Assert.Equal(0f, match.GetIntegrity(red));
                Assert.Equal(2, match.RivalsRemaining);
                session.Run("wait 0.1");
                Assert.Equal("KNOCKOUT: Rival Red", Text("Knockout Feed"));
            }
        }

        [Fact]
        public void RoundWithoutHitsEndsInADrawSharedByEveryone()
        {
            // With a 2 s round, six seconds covers the countdown and the whole round with no hits
            // at all.
            var (session, match) = StillRivals(2f);
            using (session)
            {
                session.Run("wait 6");
                Assert.Equal(DerbyResult.Draw, match.Result);
                Assert.Null(match.Winner);
                Assert.Contains("ROUND DRAW  |  PLACE #1 (TIED)  |  SELECT RETRY", Text("Status"));
                Assert.Equal("ROUND DRAW", Text("Title"));
            }
        }

        [Fact]
        public void DerbyWithoutRivalsWarnsAndTheHudPointsToTheConsole()
        {
            using var session = new Session("derby", DataPath());
            var scene = UnityEngine.Object.FindFirstObjectByType<DerbyMatch>();
            // The new object is kept inactive while the components are added and wired up. Unity
            // runs their startup only on SetActive(true), so the match and HUD start with every
            // field set.
            GameObject go = Build.Object("Empty Derby");
            go.SetActive(false);
            var match = go.AddComponent<DerbyMatch>();
            // The settings, player and arena floor are copied from the scene's match, which leaves
            // Rivals as the only missing field.
            Build.Set(match, "settings", Build.Get<DerbySettings>(scene, "settings"));
            Build.Set(match, "player", scene.Player);
            Build.Set(match, "arenaFloor", Find<BoxCollider>("Ground"));
            var hud = go.AddComponent<DerbyHUD>();
            Text status = Build.Text("Empty Derby Status", Find<Canvas>("Canvas").transform, string.Empty, Vector2.zero, new Vector2(800f, 60f));
            Build.Set(hud, "match", match);
            Build.Set(hud, "status", status);
            go.SetActive(true);

            session.Run("wait 0.1");
            // The match warns about its empty Rivals, disables itself, and its HUD points the
            // player to the console.
            Assert.Contains("warning: Derby Match on 'Empty Derby': Rivals is empty.", session.Output);
            Assert.False(match.enabled);
            Assert.Equal("CHECK ARENA SETUP IN THE CONSOLE", status.text);
            // The scene's own match runs on.
            Assert.Equal(DerbyState.Countdown, scene.State);
        }
    }
}
