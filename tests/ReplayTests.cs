/*
 * Tests the replay on the track scene after a scripted ten-second drive that ends in a barrier.
 * Pressing P enters the replay paused with timeScale 0, Play sets timeScale to 1, and the bar's
 * buttons change speed, rewind, seek, exit or resume live driving. Exit must put the car back
 * exactly as it was, while Resume cuts the recording at the shown frame and drives on from there.
 * Other tests save clips into the data folder's ReplayClips, list them, play them and load them
 * back byte for byte. Damaged clip files must be refused without stopping the game.
 */
using System;
using System.IO;
using System.Linq;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The replay on the track: recording a drive, playing it back through the replay bar, clips on disk.</summary>
    public class ReplayTests
    {
        // About ten seconds: off the wall spawn, a swerve left and back right, then into the barrier.
        static readonly string[] Drive = { "call Spawner Spawn wall", "wait 1", "hold W", "wait 2", "hold A", "wait 0.25", "release A", "hold D", "wait 0.25", "release D", "wait 6.5", "release W" };

        /// <summary>
        /// Reads RCCP_ReplayDirector.Current on each use, so the director is never cached across
        /// commands.
        /// </summary>
        static RCCP_ReplayDirector Director => RCCP_ReplayDirector.Current;
        static RCCP_CarController Player => RCCP_SceneManager.Instance.activePlayerVehicle;

        // The frame the replay shows now, from the replay's public timeline.
        static long ShownFrame(RCCP_ReplayDirector d)
        {
            // Example: with NewestFrame 1000, TimelineLength 10 s and StepSeconds 0.02, the
            // timeline starts at 1000 − 500 = 500. A position of 3 s then gives 500 + 150 = frame
            // 650. Each term is rounded on its own, so the result stays a whole frame.
            long start = d.Buffer.NewestFrame - (long)Math.Round(d.TimelineLength / d.Buffer.StepSeconds);
            return start + (long)Math.Round(d.TimelinePosition / d.Buffer.StepSeconds);
        }

        [Fact]
        public void ReplayKeyPlaysTheDriveBackFrameByFrame()
        {
            using var session = new Session("track", MenuTests.TempData());
            session.Run(Drive);
            RCCP_CarController car = Player;
            // The slot is taken before the replay starts and is used to look up this car's
            // recorded poses in the buffer.
            int slot = Director.Capture.SlotOf(car);

            string shown = session.Run("press P", "wait 0.1", "show");
            Assert.True(RCCP_ReplayDirector.IsActive, shown);
            Assert.Contains("Desktop Bar/Tag: REPLAY", shown);
            Assert.Equal(0f, Time.timeScale);
            // The drive ends in the barrier, so at least one impact must have been recorded, and
            // the panel must show one marker for each impact.
            Assert.True(Director.ImpactCount >= 1, "impacts " + Director.ImpactCount);
            Assert.Equal(Director.ImpactCount, UnityEngine.Object.FindAnyObjectByType<RCCP_UI_ReplayPanel>().ActiveImpactMarkerCount);

            // To the start of the timeline by its slider, then play: each frame shows the car where it was recorded.
            session.Run("drag Timeline 0 0", "click \"Play Pause\"");
            Assert.Equal(1f, Time.timeScale);
            float worst = 0f;
            // 200 samples of 0.02 s each cover four seconds of playback, and the error kept is the
            // largest gap found.
            for (int i = 0; i < 200; i++)
            {
                session.Run("wait 0.02");
                long frame = ShownFrame(Director);
                worst = Mathf.Max(worst, (car.Rigid.position - Director.Buffer.Vehicle(frame + 1, slot).position).magnitude);
            }

            Assert.True(worst < 0.02f, "worst pose error " + worst + " m");
            // Four seconds of frames, the crash slowed down.
            Assert.InRange(Director.TimelinePosition, 3f, 4f);
        }

        [Fact]
        public void BarButtonsSetSpeedRewindAndSeek()
        {
            using var session = new Session("track", MenuTests.TempData());
            session.Run(Drive);
            RCCP_CarController car = Player;
            session.Run("press P", "wait 0.1");

            session.Run("call \"Replay Director\" Seek 3");
            // While paused, a seek puts the car exactly on the shown frame's recorded pose, so
            // exact equality is expected here.
            Assert.Equal(Director.Buffer.Vehicle(ShownFrame(Director), Director.Capture.SlotOf(car)).position, car.Rigid.position);

            // Speed is clicked right after Play, and the first click doubles the speed.
            session.Run("click \"Play Pause\"", "click Speed");
            Assert.Equal(2f, Time.timeScale);
            session.Run("click Speed", "wait 0.5");
            Assert.Equal(0.25f, Time.timeScale);
            // After the seek to 3 s, half a second at quarter speed advances the position by 0.5 ×
            // 0.25 = 0.125 s, to about 3.125.
            Assert.InRange(Director.TimelinePosition, 3.1f, 3.15f);

            session.Run("click Speed", "click Speed", "hold LeftArrow", "wait 1");
            Assert.True(Director.IsRewinding);
            float back = Director.TimelinePosition;
            session.Run("release LeftArrow", "wait 0.1");
            Assert.False(Director.IsRewinding);
            // Holding LeftArrow for one second brings the position back to about 2.05 to 2.2 s
            // from about 3.125.
            Assert.InRange(back, 2.05f, 2.2f);
        }

        [Fact]
        public void ExitReturnsToTheLiveWorldAsItWas()
        {
            using var session = new Session("track", MenuTests.TempData());
            session.Run(Drive);
            // Holding W for another half second gives the car a non-zero velocity, so the restore
            // check below also covers velocity.
            session.Run("hold W", "wait 0.5");
            RCCP_CarController car = Player;
            Vector3 position = car.Rigid.position, velocity = car.Rigid.linearVelocity;
            Quaternion rotation = car.Rigid.rotation;

            session.Run("press P", "wait 0.1", "call \"Replay Director\" Seek 2", "click \"Play Pause\"", "wait 1");
            // Playback must really move the car, otherwise the restore checks after Exit would
            // pass trivially.
            Assert.NotEqual(position, car.Rigid.position);
            session.Run("click Exit");

            Assert.False(RCCP_ReplayDirector.IsActive);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(position, car.Rigid.position);
            Assert.Equal(rotation, car.Rigid.rotation);
            Assert.Equal(velocity, car.Rigid.linearVelocity);
            Assert.False(car.Inputs.ReplayLocked);
            // After Exit, the next frame the buffer will record is marked as a cut.
            Assert.True(Director.Buffer.IsCut(Director.Buffer.NextFrame));
        }

        [Fact]
        public void ResumeDrivesOnFromTheReplayMoment()
        {
            using var session = new Session("track", MenuTests.TempData());
            session.Run(Drive);
            RCCP_CarController car = Player;
            session.Run("press P", "wait 0.1", "call \"Replay Director\" Seek 4");
            long frame = ShownFrame(Director);
            Vector3 there = Director.Buffer.Vehicle(frame, Director.Capture.SlotOf(car)).position;

            session.Run("click Resume");
            Assert.False(RCCP_ReplayDirector.IsActive);
            Assert.Equal(there, car.Rigid.position);
            // Resume drops the frames after the shown one, so the shown frame becomes the newest
            // frame.
            Assert.Equal(frame, Director.Buffer.NewestFrame);

            // Driving on records straight after the resume frame.
            session.Run("hold W", "wait 1");
            // About fifty new frames per second of driving, within one frame either way.
            Assert.InRange(Director.Buffer.NewestFrame, frame + 49, frame + 51);
            Assert.True((car.Rigid.position - there).magnitude > 1f);
        }

        [Fact]
        public void SavedClipIsListedNewestFirstAndPlays()
        {
            string data = MenuTests.TempData();
            using var session = new Session("track", data);
            session.Run(Drive);
            // The 1.5 s wait between the two saves separates their write times, so the newest file
            // can be told apart below.
            session.Run("press P", "wait 0.1", "click Save", "click Exit", "wait 1.5", "press P", "wait 0.1", "click Save", "click Exit");

            string[] files = Directory.GetFiles(Path.Combine(data, "ReplayClips"), "*.rccpreplay");
            Assert.Equal(2, files.Length);
            string listed = session.Run("call \"Replay Clips\" List");
            string newest = files.OrderByDescending(File.GetLastWriteTimeUtc).First();
            // Clips are numbered from 1, newest first, by the file's last write time.
            Assert.Contains("1. " + Path.GetFileName(newest), listed);

            string played = session.Run("call \"Replay Clips\" Play 1", "wait 0.1");
            Assert.Contains(": Started", played);
            Assert.True(Director.IsPlayingClip);
            session.Run("click Exit");
            Assert.False(Director.IsPlayingClip);
        }

        [Fact]
        public void ClipRoundTripIsBitExact()
        {
            string data = MenuTests.TempData();
            using var session = new Session("track", data);
            session.Run(Drive);
            RCCP_ReplayClip clip = Director.CaptureClip("round trip", out string error);
            Assert.NotNull(clip);

            Assert.True(RCCP_ReplayClipIO.Save(clip, out string first, out error), error);
            Assert.True(RCCP_ReplayClipIO.Load(first, out RCCP_ReplayClip loaded, out error), error);
            Assert.True(RCCP_ReplayClipIO.Save(loaded, out string second, out error), error);
            // Saving under a name that is already taken gives "round trip (2)" instead of
            // overwriting the first file.
            Assert.EndsWith("round trip (2).rccpreplay", second);
            byte[] bytes = File.ReadAllBytes(first);
            Assert.Equal(bytes, File.ReadAllBytes(second));
            // Bytes 8 and 9 are 1 and 0. The test below sets byte 8 to 2 and expects a "newer
            // format" refusal, so byte 8 holds the format version.
            Assert.Equal(new byte[] { 1, 0 }, bytes.Skip(8).Take(2));
            Assert.Equal(clip.vehicleFrames.Length, loaded.vehicleFrames.Length);
            Assert.Equal(clip.events.Length, loaded.events.Length);
        }

        [Fact]
        public void DamagedClipFilesAreRefusedAndTheGameGoesOn()
        {
            string data = MenuTests.TempData();
            using var session = new Session("track", data);
            session.Run(Drive);
            Assert.True(Director.SaveClip("good", out string path, out string error), error);
            byte[] bytes = File.ReadAllBytes(path);

            // Writes the damaged bytes next to the good clip and requires Load to fail with no
            // clip. It returns the refusal message so a caller can check its wording.
            string Refusal(string name, byte[] content)
            {
                string file = Path.Combine(Path.GetDirectoryName(path), name + ".rccpreplay");
                File.WriteAllBytes(file, content);
                Assert.False(RCCP_ReplayClipIO.Load(file, out RCCP_ReplayClip clip, out string message));
                Assert.Null(clip);
                return message;
            }

            // A file cut in half must be refused; the test does not check the message.
            Refusal("half", bytes.Take(bytes.Length / 2).ToArray());
            byte[] newer = (byte[])bytes.Clone();
            newer[8] = 2;
            Assert.Contains("newer format", Refusal("newer", newer));
            // The name's length prefix says int.MaxValue bytes.
            byte[] huge = bytes.Take(10).Concat(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x07 }).Concat(bytes.Skip(11)).ToArray();
            Assert.Contains("string length", Refusal("huge", huge));

            // Back away from the barrier the drive ended on.
            string shown = session.Run("call \"Replay Clips\" Play " + Path.Combine(Path.GetDirectoryName(path), "newer.rccpreplay"), "hold S", "wait 3", "show");
            Assert.Contains("replay clip refused", shown);
            Assert.False(RCCP_ReplayDirector.IsActive);
            // Holding S after the refusal must reverse the car off the barrier at faster than 2
            // m/s, which shows live play went on.
            Assert.True(Player.speed < -2f, shown);
        }
    }
}
