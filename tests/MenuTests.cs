/*
 * Tests the demo hub's menu, where the program keeps its data and the task banner. Each test
 * drives a Session with text commands such as click, wait and show. It then checks the text the
 * Session prints and the live scene objects. Test parallelization is off for the whole assembly,
 * so a test that swaps process environment variables or searches the scene never overlaps another.
 */
using System.IO;
using QualeVo.DrivingSandbox;
using QualeVo.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualeVo.Tests
{
    /// <summary>The program's data folder, the demo hub's menu and the task banner.</summary>
    public class MenuTests
    {
        /// <summary>
        /// Creates a new, uniquely named folder under the system temp path. The other test classes
        /// call it too, so each session saves into an empty folder and no saved state carries over
        /// between tests.
        /// </summary>
        internal static string TempData() => Directory.CreateTempSubdirectory("qualevo-test-").FullName;

        [Fact]
        public void SelectPlayAndReturnHome()
        {
            using var session = new Session("menu", TempData());
            string first = session.Run("show");
            // Before any click, the preview shows the first game, DRAG RACE.
            Assert.Contains("Demo Hub/Menu/Preview/Title: DRAG RACE", first);

            string selected = session.Run("click Drift", "show");
            Assert.Contains("Demo Hub/Menu/Preview/Title: DRIFT", selected);

            // The two-second wait lets the scene change finish before show prints the tree.
            string playing = session.Run("click Play", "wait 2", "show");
            Assert.Contains("scene: drift", playing);
            Assert.Contains("Demo Hub/Game/Title: DRIFT", playing);
            Assert.DoesNotContain("Demo Hub/Menu/", playing);

            string back = session.Run("click Home", "wait 2", "show");
            Assert.Contains("scene: menu", back);
            Assert.Contains("Demo Hub/Menu/Preview/Title: DRIFT", back);
            // Coming back home must not leave a second hub beside the first; Assert.Single fails
            // on zero as well as on several.
            Assert.Single(Object.FindObjectsByType<SandboxDemoHub>(FindObjectsSortMode.None));
        }

        [Fact]
        public void SavedDataGoToTheUsersDataFolderOnANewAccount()
        {
            // HOME points at a new folder and XDG_DATA_HOME is cleared, so the data path falls
            // back to HOME/.local/share followed by the program's folder.
            string home = TempData(), previousHome = System.Environment.GetEnvironmentVariable("HOME"), previousData = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            System.Environment.SetEnvironmentVariable("HOME", home);
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            try
            {
                using var session = new Session("menu");
                Assert.Equal(Path.Combine(home, ".local", "share", "QualeVo"), Application.persistentDataPath);
            }
            finally
            {
                // Environment variables belong to the whole process, so both are restored even
                // when the assertion throws.
                System.Environment.SetEnvironmentVariable("HOME", previousHome);
                System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousData);
            }
        }

        [Fact]
        public void UnregisteredSceneLeavesTheMenuUsable()
        {
            using var session = new Session("menu", TempData());
            var hub = Object.FindAnyObjectByType<SandboxDemoHub>();
            // Index 2 is expected to be the module that the Timed Stage entry selects. Its missing
            // scene must make Play fail while the menu stays loaded and answers the next click.
            hub.Modules[2].ScenePath = "Scenes/missing.unity";
            string output = session.Run("click \"Timed Stage\"", "click Play", "wait 1", "show");
            Assert.Contains("scene: menu", output);
            Assert.Contains("Demo Hub/Menu/Status: Scene unavailable.", output);
            Assert.Contains("Demo Hub/Menu/Preview/Title: DRIFT", session.Run("click Drift", "show"));
        }

        [Fact]
        public void BannerShowsHoldsAndFades()
        {
            using var session = new Session("menu", TempData());
            var banner = Object.FindAnyObjectByType<SandboxTaskNotification>();
            var group = banner.GetComponent<CanvasGroup>();
            banner.SetResult(SandboxTaskNotification.Outcome.Success, "done");
            session.Wait(1.0);
            Assert.Contains("Task Banner/Title: TASK COMPLETE", session.Run("show"));
            Assert.Equal(1f, group.alpha);

            banner.SetResult(SandboxTaskNotification.Outcome.Success, "done");
            session.Wait(2.6);
            Assert.Equal(0f, group.alpha);

            banner.SetResult(SandboxTaskNotification.Outcome.Failure, "crashed");
            session.Wait(0.5);
            Assert.Equal(1f, group.alpha);
            // An Outcome of None hides the banner at once, with no wait, and empties its title.
            banner.SetResult(SandboxTaskNotification.Outcome.None, null);
            Assert.Equal(0f, group.alpha);
            // Removing carriage returns makes the empty-title line match whatever line ending the
            // dump uses.
            Assert.Contains("Task Banner/Title: \n", session.Run("show").Replace("\r", ""));
        }
    }
}
