/*
 * Runs the replay's acceptance probe on the track scene and waits until it logs that it is done.
 * It then reads the JSON report the probe writes into the data folder. The test requires metrics
 * in the report and a pass on each listed check, and it expects the refusals check to fail.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using QualeVo.Host;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The replay's acceptance probe, run on the track as a tester runs it.</summary>
    public class ReplayProbeTests
    {
        [Fact]
        public void RunAllWritesAReportWhereRecordingPlaybackAndClipsPass()
        {
            string data = MenuTests.TempData();
            using var session = new Session("track", data);
            string log = session.Run("wait 1", "call \"Replay Probe\" RunAll");
            // Each extra round waits 10 s of game time, so the probe gets at most 120 × 10 = 1200
            // s beyond the first second. The loop stops as soon as DONE appears in the collected
            // output.
            for (int i = 0; i < 120 && !log.Contains("RCCP_ReplayProbe: DONE"); i++)
                log += session.Run("wait 10");
            Assert.Contains("RCCP_ReplayProbe: DONE", log);

            // Single throws if the folder has no report or more than one, so a stale or missing
            // report fails here.
            string report = Directory.GetFiles(Path.Combine(data, "RCCP_ReplayProbe"), "report_*.json").Single();
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(report));
            // ToDictionary throws on a repeated check name, so each name must appear only once in
            // the report.
            var checks = json.RootElement.GetProperty("checks").EnumerateArray()
                .ToDictionary(c => c.GetProperty("name").GetString(), c => c.GetProperty("pass").GetBoolean());
            Assert.True(json.RootElement.GetProperty("metrics").GetArrayLength() > 0);

            string[] needed =
            {
                "replay-recording-advances", "replay-player-always-recorded",
                "replay-pose-drift", "replay-wheel-rpm", "replay-suspension", "replay-grounded", "replay-v-inputs",
                "replay-clip-roundtrip", "replay-clip-io", "replay-clip-play", "replay-clip-frame-scale", "replay-clip-validate"
            };
            foreach (string name in needed)
                Assert.True(checks.TryGetValue(name, out bool pass) && pass, name + " in " + report);
            // The refusals check cannot pass: the multiplayer refusal is never compiled in.
            Assert.False(checks["replay-refusals"]);
        }
    }
}
