/*
 * Turns a stretch of the live replay buffer into a self-contained clip and back, and stores clips
 * as binary files. FromBuffer copies vehicle, wheel and prop frames and impact events, renumbering
 * event frames and slots to the clip; ToBuffer refills a new buffer from a clip for playback. Save
 * runs Validate, then Write, and picks a free file name; Load runs Read, then Validate, so a clip
 * reaches the caller only when both its byte layout and its contents check out. Write and Read
 * must list the fields in the same order, and the row sizes below must follow them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Saved replay clips: copies a stretch of the replay buffer into a clip and back, and writes, reads, lists and
    /// deletes clip files (.rccpreplay) in the clip folder. The file is little-endian: an 8-byte tag and a 2-byte format
    /// version, then the clip's fields in order; strings are UTF-8 with a 7-bit encoded length before them. Loading never
    /// throws: a file that is short, damaged or of a newer version is refused with the reason.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public static class RCCP_ReplayClipIO
    {
        /// <summary>The file extension of a clip, with its dot.</summary>
        public const string Extension = ".rccpreplay";

        /// <summary>
        /// Written right after the tag; Read refuses a larger number and anything below 1, so this
        /// must go up whenever the layout changes.
        /// </summary>
        const ushort Version = 1;
        /// <summary>
        /// The 8 tag bytes plus the 2-byte version; a file shorter than this is treated as cut
        /// short.
        /// </summary>
        const int HeaderBytes = 10;
        /// <summary>
        /// Limit for names and paths in UTF-8 bytes, checked by Validate before writing and by
        /// ReadString before any bytes are taken.
        /// </summary>
        const int MaxStringBytes = 4096;
        /// <summary>
        /// Every vehicle row has this many wheel rows whether the vehicle uses them or not;
        /// vehicleWheelCounts tells how many are real.
        /// </summary>
        const int WheelStride = RCCP_ReplayDirector.MaxWheelsPerVehicle;
        /// <summary>
        /// ASCII, so 8 bytes; Read compares them one by one at the start of the file.
        /// </summary>
        static readonly byte[] Tag = Encoding.ASCII.GetBytes("QVREPLAY");

        // Bytes of one row in the file, to check a declared count against what the file still holds before any array
        // is made.
        const int VehicleRowBytes = 12 + 16 + 12 + 12 + 14 * 4 + 2 + 2 * 4 + 2;
        /// <summary>
        /// A vehicle row is 120 bytes: position, rotation, velocity and angular velocity (52),
        /// fourteen floats of controls and gauges (56), gear and gear state (2), engine speed and
        /// turbo pressure (8) and the flags (2). A wheel row is four floats and a flag byte, 17.
        /// </summary>
        const int WheelRowBytes = 4 * 4 + 1;
        /// <summary>
        /// Position (12), rotation (16) and the present byte: 29.
        /// </summary>
        const int PropRowBytes = 12 + 16 + 1;
        /// <summary>
        /// Frame as a long, slot, three vectors, then relative velocity, filter flags and snapshot
        /// id: 60 bytes.
        /// </summary>
        const int EventRowBytes = 8 + 4 + 12 * 3 + 4 + 4 + 4;

        /// <summary>The folder the clips are saved in (under the persistent data path). It may not exist yet.</summary>
        public static string Folder { get { return Path.Combine(Application.persistentDataPath, "ReplayClips"); } }

        #region Buffer and clip

        /// <summary>
        /// The buffer's frames from start to end (both included) as a clip: every slot's current vehicle that is present
        /// in them, and the props. Rows before a slot's current vehicle joined belong to an earlier vehicle and are left
        /// out. Null when no recorded vehicle is present.
        /// </summary>
        public static RCCP_ReplayClip FromBuffer(RCCP_ReplayBuffer buffer, RCCP_ReplayCapture capture, long start, long end, string name)
        {
            // A missing buffer, capture or slot list gives no clip rather than an exception.
            if (buffer == null || capture == null || capture.Slots == null) return null;
            // Clamped to the frames the buffer still holds; a range wholly outside them leaves end
            // < start and returns null.
            start = Math.Max(start, buffer.OldestFrame);
            end = Math.Min(end, buffer.NewestFrame);
            if (end < start) return null;

            // Both ends count: start 100 and end 199 give 100 frames.
            int n = (int)(end - start + 1);
            List<int> slots = new List<int>();
            List<long> froms = new List<long>();

            // A slot becomes a clip vehicle only if its current vehicle is present in at least one
            // frame from its join frame (or start) to end; froms keeps that first frame to copy
            // from.
            for (int slot = 0; slot < buffer.MaxVehicles && slot < capture.Slots.Length; slot++)
            {
                if (capture.Slots[slot] == null) continue;
                // Example: start 100 and a vehicle that joined the slot at frame 150 give from
                // 150, so rows 100 to 149, which belong to an earlier vehicle, are skipped.
                long from = Math.Max(start, capture.SlotFirstFrame(slot));
                for (long f = from; f <= end; f++)
                {
                    if ((buffer.Vehicle(f, slot).flags & RCCP_ReplayVehicleFlags.Present) == 0) continue;
                    slots.Add(slot);
                    froms.Add(from);
                    break;
                }
            }

            // No vehicle means no clip, even when props moved.
            if (slots.Count == 0) return null;

            // Props keep their capture index and are kept only when present in some frame of the
            // range.
            List<int> propIndices = new List<int>();
            Rigidbody[] bodies = capture.Props;
            for (int p = 0; bodies != null && p < bodies.Length && p < buffer.MaxProps; p++)
            {
                if (bodies[p] == null) continue;
                for (long f = start; f <= end; f++)
                {
                    if (!buffer.Prop(f, p).present) continue;
                    propIndices.Add(p);
                    break;
                }
            }

            // V and P are the clip's vehicle and prop counts; with the frame-major layout one
            // frame's rows sit side by side.
            int V = slots.Count, P = propIndices.Count;
            RCCP_ReplayClip clip = new RCCP_ReplayClip
            {
                name = name ?? "",
                sceneName = SceneManager.GetActiveScene().name ?? "",
                createdUtcTicks = DateTime.UtcNow.Ticks,
                fixedDeltaTime = buffer.StepSeconds,
                frameCount = n,
                vehicleNames = new string[V],
                vehicleWheelCounts = new int[V],
                vehicleFirstFrame = new int[V],
                vehicleLastFrame = new int[V],
                propPaths = new string[P],
                vehicleFrames = new RCCP_ReplayVehicleFrame[n * V],
                wheelFrames = new RCCP_ReplayWheelFrame[n * V * WheelStride],
                propFrames = new RCCP_ReplayPropFrame[n * P]
            };

            for (int v = 0; v < V; v++)
            {
                int slot = slots[v];
                RCCP_CarController car = capture.Slots[slot];
                clip.vehicleNames[v] = car.name;
                // Capped at WheelStride; wheel rows past this count are still copied.
                clip.vehicleWheelCounts[v] = Mathf.Min(car.AllWheelColliders.Length, WheelStride);
                // Stays -1 only until a present frame is found, and the loop below always finds
                // one, since the slot was kept for having one.
                clip.vehicleFirstFrame[v] = -1;

                // Rows before froms[v] stay default, with no Present flag, so the vehicle counts
                // as absent there. Example: from 150 and start 100 give i from 50 to 99, at row i
                // * V + v.
                for (long f = froms[v]; f <= end; f++)
                {
                    int i = (int)(f - start);
                    RCCP_ReplayVehicleFrame row = buffer.Vehicle(f, slot);
                    clip.vehicleFrames[i * V + v] = row;

                    // Wheels past what the buffer records per vehicle stay default.
                    for (int w = 0; w < WheelStride && w < buffer.MaxWheelsPerVehicle; w++)
                        clip.wheelFrames[(i * V + v) * WheelStride + w] = buffer.Wheel(f, slot, w);

                    // Absent rows are still copied, but only present ones move the first and last
                    // frame.
                    if ((row.flags & RCCP_ReplayVehicleFlags.Present) == 0) continue;
                    if (clip.vehicleFirstFrame[v] < 0) clip.vehicleFirstFrame[v] = i;
                    clip.vehicleLastFrame[v] = i;
                }
            }

            for (int j = 0; j < P; j++)
            {
                // Props are named by their path in the scene hierarchy; their frames are copied
                // for every clip frame, present or not.
                clip.propPaths[j] = PathOf(bodies[propIndices[j]].transform);
                for (int i = 0; i < n; i++)
                    clip.propFrames[i * P + j] = buffer.Prop(start + i, propIndices[j]);
            }

            // Only impacts on kept vehicles, from that vehicle's first copied frame to end, are
            // carried over; source frames and slots are in the buffer's numbering.
            List<RCCP_ReplayEvent> events = new List<RCCP_ReplayEvent>();
            for (int e = 0; e < buffer.EventCount; e++)
            {
                RCCP_ReplayEvent source = buffer.EventAt(e);
                int v = slots.IndexOf(source.slot);
                if (v < 0 || source.frame < froms[v] || source.frame > end) continue;

                RCCP_ReplayEvent copy = source;
                // Renumbered: with start 100 an event at buffer frame 160 becomes clip frame 60,
                // and a slot found at position 1 of slots becomes vehicle 1.
                copy.frame = source.frame - start;
                copy.slot = v;
                // Damage snapshots are not stored in a clip, so the id is dropped and an impact
                // that had one gets the DamagingImpact bit, which playback reads in clip mode
                // instead.
                copy.snapshotId = -1;
                if (source.snapshotId >= 0) copy.filterFlags |= (int)RCCP_ReplayEventFilter.DamagingImpact;
                events.Add(copy);
            }

            clip.events = events.ToArray();
            return clip;
        }

        /// <summary>
        /// A buffer holding the clip's frames 0 to frameCount - 1 and its events, with the clip's step.
        /// </summary>
        public static RCCP_ReplayBuffer ToBuffer(RCCP_ReplayClip clip)
        {
            // Expects a clip that passed Validate: array lengths are taken as they are, and a null
            // events array would throw.
            int n = clip.frameCount, V = clip.VehicleCount, P = clip.PropCount;
            // Capacity is exactly the clip's frames and its full wheel stride, with at least one
            // event slot even for a clip with no events.
            RCCP_ReplayBuffer buffer = new RCCP_ReplayBuffer(n, V, WheelStride, P, Math.Max(1, clip.events.Length), clip.fixedDeltaTime);

            for (int i = 0; i < n; i++)
            {
                // Each BeginFrame opens the next frame, so clip frame i is filled in order; the
                // Ref methods write straight into that frame.
                long f = buffer.BeginFrame();
                for (int v = 0; v < V; v++)
                {
                    buffer.VehicleRef(f, v) = clip.vehicleFrames[i * V + v];
                    for (int w = 0; w < WheelStride; w++)
                        buffer.WheelRef(f, v, w) = clip.wheelFrames[(i * V + v) * WheelStride + w];
                }

                for (int p = 0; p < P; p++)
                    buffer.PropRef(f, p) = clip.propFrames[i * P + p];
            }

            // Events keep the clip's frames and vehicle indices, which serve directly as this
            // buffer's frames and slots.
            for (int e = 0; e < clip.events.Length; e++)
                buffer.AddEvent(clip.events[e]);

            return buffer;
        }

        /// <summary>A vehicle or prefab name without its "(Clone)" suffixes.</summary>
        public static string BaseName(string name)
        {
            // Null becomes empty so callers can compare names without checks.
            if (name == null) return "";
            string result = name.Trim();
            // Removes any number of suffixes with spaces between them: "Car (Clone)(Clone) " gives
            // "Car (Clone)" after one pass and "Car" after two.
            while (result.EndsWith("(Clone)", StringComparison.Ordinal))
                result = result.Substring(0, result.Length - "(Clone)".Length).TrimEnd();
            return result;
        }

        static string PathOf(Transform t)
        {
            string path = t.name;
            // Walks up to the root: a prop Box under Crates under World gives "World/Crates/Box".
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        #endregion

        #region Validation

        /// <summary>
        /// False, with the reason, for a clip that could not be played safely: a step outside 0.001 to 0.1 s, arrays that
        /// do not match the counts, a non-finite pose or velocity in a frame where a vehicle is present, a vehicle whose
        /// first frame is not present or has no usable rotation, an event outside the clip, or a string over 4096 bytes.
        /// </summary>
        public static bool Validate(RCCP_ReplayClip clip, out string error)
        {
            error = Check(clip);
            // Check returns an empty string exactly when every test passes.
            return error.Length == 0;
        }

        static string Check(RCCP_ReplayClip clip)
        {
            // The tests run in an order where each relies on the ones before it: counts must match
            // the arrays before frames are indexed by them.
            if (clip == null) return "there is no clip";
            // Written as a negated range so NaN fails too, since every comparison with NaN is
            // false.
            if (!(clip.fixedDeltaTime >= 0.001f && clip.fixedDeltaTime <= 0.1f)) return "its step of " + clip.fixedDeltaTime + " s is outside 0.001 to 0.1 s";
            if (clip.frameCount < 1) return "it holds no frames";

            int n = clip.frameCount, V = clip.VehicleCount, P = clip.PropCount;
            // The vehicle and prop counts come from vehicleNames and propPaths, so the other
            // arrays are measured against those.
            if (clip.vehicleNames == null || clip.propPaths == null || clip.events == null || clip.vehicleWheelCounts == null
                || clip.vehicleFirstFrame == null || clip.vehicleLastFrame == null || clip.vehicleFrames == null
                || clip.wheelFrames == null || clip.propFrames == null)
                return "an array is missing";
            if (clip.vehicleWheelCounts.Length != V || clip.vehicleFirstFrame.Length != V || clip.vehicleLastFrame.Length != V)
                return "the vehicle lists differ in length";
            // Products are taken as long so a huge declared count cannot wrap around and seem to
            // match. Example: 100 frames and 2 vehicles need 200 vehicle rows and 200 *
            // WheelStride wheel rows.
            if ((long)clip.vehicleFrames.Length != (long)n * V || (long)clip.wheelFrames.Length != (long)n * V * WheelStride || (long)clip.propFrames.Length != (long)n * P)
                return "the frame arrays do not match the frame, vehicle and prop counts";

            // The first over-long string ends the search; null strings pass, as Write stores them
            // as empty.
            string tooLong = LongString(clip.name) ?? LongString(clip.sceneName);
            for (int v = 0; tooLong == null && v < V; v++) tooLong = LongString(clip.vehicleNames[v]);
            for (int p = 0; tooLong == null && p < P; p++) tooLong = LongString(clip.propPaths[p]);
            if (tooLong != null) return tooLong;

            // Only rows where the vehicle is present must be finite; absent rows are not used to
            // pose a vehicle.
            for (int i = 0; i < clip.vehicleFrames.Length; i++)
            {
                RCCP_ReplayVehicleFrame f = clip.vehicleFrames[i];
                if ((f.flags & RCCP_ReplayVehicleFlags.Present) == 0) continue;
                if (!Finite(f.position) || !Finite(f.velocity) || !Finite(f.angularVelocity) || !Finite(f.rotation))
                    return "vehicle " + (i % Math.Max(1, V)) + " has a pose or velocity that is not a finite number in frame " + (i / Math.Max(1, V));
            }

            for (int v = 0; v < V; v++)
            {
                int first = clip.vehicleFirstFrame[v];
                if (first < 0 || first >= n) return "vehicle '" + clip.vehicleNames[v] + "' has no first frame in the clip";
                RCCP_ReplayVehicleFrame f = clip.vehicleFrames[first * V + v];
                if ((f.flags & RCCP_ReplayVehicleFlags.Present) == 0) return "vehicle '" + clip.vehicleNames[v] + "' is not present in its first frame";
                Quaternion q = f.rotation;
                // A quaternion of near-zero length cannot be normalised into a rotation; the
                // negated test also catches NaN.
                if (!(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > 1e-6f)) return "vehicle '" + clip.vehicleNames[v] + "' has no usable rotation in its first frame";
            }

            // Event frames and slots are clip-relative, so they must lie in 0 to frameCount - 1
            // and 0 to VehicleCount - 1.
            for (int e = 0; e < clip.events.Length; e++)
                if (clip.events[e].frame < 0 || clip.events[e].frame >= n || clip.events[e].slot < 0 || clip.events[e].slot >= V)
                    return "event " + e + " lies outside the clip";

            return "";
        }

        static string LongString(string value)
        {
            // Bytes, not characters, are counted because the file holds UTF-8: 4096 ASCII
            // characters fit, 4096 two-byte characters do not.
            if (value == null || Encoding.UTF8.GetByteCount(value) <= MaxStringBytes) return null;
            return "a name or path is longer than " + MaxStringBytes + " bytes";
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }

        static bool Finite(Quaternion q) { return Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w); }

        #endregion

        #region Files

        /// <summary>
        /// Writes the clip to the clip folder as its sanitized name; an existing file is never overwritten, the name
        /// gets " (2)", " (3)" ... instead. False, with no path and the reason, for an invalid clip or a write failure.
        /// </summary>
        public static bool Save(RCCP_ReplayClip clip, out string path, out string error)
        {
            // Out values are set first so every return path leaves them defined.
            path = null;
            if (!Validate(clip, out error))
            {
                error = "The clip was not saved: " + error + ".";
                return false;
            }

            try
            {
                // The bytes are built before the folder or any file is touched, so a failure while
                // encoding leaves nothing on disk.
                byte[] bytes = Write(clip);
                Directory.CreateDirectory(Folder);
                string baseName = SanitizeFileName(clip.name);
                // An empty name, or one of only spaces and dots, falls back to "Replay".
                if (baseName.Length == 0) baseName = "Replay";

                // Tries "Lap.rccpreplay", then "Lap (2).rccpreplay", "Lap (3).rccpreplay" and so
                // on until a name is free.
                for (int i = 1; ; i++)
                {
                    string candidate = Path.Combine(Folder, (i == 1 ? baseName : baseName + " (" + i + ")") + Extension);
                    if (File.Exists(candidate)) continue;
                    // CreateNew refuses an existing file, so even one that appears after the check
                    // is not overwritten; that case throws and ends in the catch below.
                    using (FileStream stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write))
                        stream.Write(bytes, 0, bytes.Length);
                    path = candidate;
                    return true;
                }
            }
            catch (Exception e)
            {
                path = null;
                error = "The clip could not be written: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads a clip file. False, with no clip and the reason, for a missing, short or damaged file or one of a newer
        /// format version.
        /// </summary>
        public static bool Load(string path, out RCCP_ReplayClip clip, out string error)
        {
            clip = null;
            error = "";
            try
            {
                // Every failure inside, including those thrown by Read, becomes a false return
                // with a reason; nothing reaches the caller as an exception.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    error = "The clip file '" + path + "' does not exist.";
                    return false;
                }

                byte[] bytes = File.ReadAllBytes(path);
                // Read checks the byte layout and Validate the contents; the clip is handed out
                // only after both.
                RCCP_ReplayClip read = Read(bytes);
                if (!Validate(read, out error))
                {
                    error = "The clip file '" + Path.GetFileName(path) + "' holds a clip that cannot be played: " + error + ".";
                    return false;
                }

                clip = read;
                return true;
            }
            catch (Exception e)
            {
                clip = null;
                // EndOfStreamException comes from Read's own length checks as well as from reads
                // past the end, so both are reported as a cut-short file.
                error = "The clip file '" + Path.GetFileName(path) + "' could not be read: " + (e is EndOfStreamException ? "the file ends early (it is cut short)." : e.Message);
                return false;
            }
        }

        /// <summary>The clip files in the clip folder, newest first.</summary>
        public static string[] List()
        {
            // A folder that does not exist yet simply means no clips.
            if (!Directory.Exists(Folder)) return new string[0];
            string[] files = Directory.GetFiles(Folder, "*" + Extension);
            DateTime[] times = new DateTime[files.Length];
            for (int i = 0; i < files.Length; i++) times[i] = File.GetLastWriteTimeUtc(files[i]);
            // Sorts the file names by their write times, oldest first, then reverses them so the
            // newest comes first.
            Array.Sort(times, files);
            Array.Reverse(files);
            return files;
        }

        /// <summary>Deletes a clip file. False when it is missing or is not a clip file.</summary>
        public static bool Delete(string path)
        {
            try
            {
                // Only an existing file with the clip extension, in any letter case, is deleted,
                // whatever folder it is in.
                if (string.IsNullOrEmpty(path) || !File.Exists(path) || !string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase))
                    return false;
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                // Access and IO errors count as not deleted.
                return false;
            }
        }

        /// <summary>
        /// A file name any file system takes: characters that some refuse become '_', trailing spaces and dots go, and a
        /// reserved device name (con, nul, com1, lpt1 ...) gets a '_' in front.
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            // Null becomes empty and comes back empty; Save then uses its default name.
            StringBuilder builder = new StringBuilder(name ?? "");
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < builder.Length; i++)
            {
                char c = builder[i];
                // Control characters and the characters Windows refuses are replaced on every
                // platform, along with whatever the running platform lists.
                if (c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0 || Array.IndexOf(invalid, c) >= 0) builder[i] = '_';
            }

            // Windows drops trailing spaces and dots from file names, so they go here too.
            string result = builder.ToString().TrimEnd(' ', '.');
            int dot = result.IndexOf('.');
            // Device names apply to the part before the first dot, in any case: "con.backup" gives
            // "_con.backup", while "Race: final?. " becomes "Race_ final_".
            string stem = (dot >= 0 ? result.Substring(0, dot) : result).ToUpperInvariant();
            // COM and LPT count only with a single digit 1 to 9, so COM1 is reserved but COM0 and
            // COM10 are not.
            bool device = stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
                || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] >= '1' && stem[3] <= '9');
            return device ? "_" + result : result;
        }

        static byte[] Write(RCCP_ReplayClip clip)
        {
            // The encoding writes no byte-order mark and throws on text UTF-8 cannot encode, such
            // as a lone surrogate, which Save catches. BinaryWriter writes little-endian and puts
            // a 7-bit encoded length before each string.
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(stream, new UTF8Encoding(false, true)))
            {
                w.Write(Tag);
                // Version is a ushort, so this writes the 2 bytes that make HeaderBytes 10.
                w.Write(Version);
                w.Write(clip.name ?? "");
                w.Write(clip.sceneName ?? "");
                w.Write(clip.createdUtcTicks);
                w.Write(clip.fixedDeltaTime);
                w.Write(clip.frameCount);

                // Counts precede their lists; Read checks each one against the bytes left before
                // making an array.
                w.Write(clip.VehicleCount);
                for (int v = 0; v < clip.VehicleCount; v++)
                {
                    w.Write(clip.vehicleNames[v] ?? "");
                    w.Write(clip.vehicleWheelCounts[v]);
                    w.Write(clip.vehicleFirstFrame[v]);
                    w.Write(clip.vehicleLastFrame[v]);
                }

                w.Write(clip.PropCount);
                for (int p = 0; p < clip.PropCount; p++) w.Write(clip.propPaths[p] ?? "");

                // No count precedes the frame arrays: Read derives their lengths from frameCount
                // and the two counts, which Validate has tied to the arrays.
                foreach (RCCP_ReplayVehicleFrame f in clip.vehicleFrames)
                {
                    Write(w, f.position); Write(w, f.rotation); Write(w, f.velocity); Write(w, f.angularVelocity);
                    w.Write(f.throttleP); w.Write(f.brakeP); w.Write(f.steerP); w.Write(f.handbrakeP); w.Write(f.clutchP); w.Write(f.nosP);
                    w.Write(f.throttleV); w.Write(f.brakeV); w.Write(f.steerV); w.Write(f.handbrakeV); w.Write(f.clutchV);
                    w.Write(f.gearInputV); w.Write(f.fuelV); w.Write(f.nosV);
                    w.Write(f.gear); w.Write(f.gearState);
                    w.Write(f.engineRPM); w.Write(f.turboPsi);
                    // Flags are stored in 2 bytes, so only bits 0 to 15 survive the cast.
                    w.Write((ushort)f.flags);
                }

                foreach (RCCP_ReplayWheelFrame f in clip.wheelFrames)
                {
                    w.Write(f.rpm); w.Write(f.forwardSlip); w.Write(f.sidewaysSlip); w.Write(f.temperature); w.Write(f.flags);
                }

                foreach (RCCP_ReplayPropFrame f in clip.propFrames)
                {
                    Write(w, f.position); Write(w, f.rotation); w.Write(f.present);
                }

                // The only count after the frames; its 4 bytes are the + 4 that Read adds to its
                // size check.
                w.Write(clip.events.Length);
                foreach (RCCP_ReplayEvent e in clip.events)
                {
                    w.Write(e.frame); w.Write(e.slot);
                    Write(w, e.localPoint); Write(w, e.localNormal); Write(w, e.localImpulse);
                    w.Write(e.relativeVelocity); w.Write(e.filterFlags); w.Write(e.snapshotId);
                }

                // Flushed before ToArray so every buffered byte is in the stream.
                w.Flush();
                return stream.ToArray();
            }
        }

        static RCCP_ReplayClip Read(byte[] bytes)
        {
            // Checked on the raw bytes before any stream is made, so a short or foreign file is
            // refused early.
            if (bytes.Length < HeaderBytes) throw new EndOfStreamException();
            for (int i = 0; i < Tag.Length; i++)
                if (bytes[i] != Tag[i]) throw new InvalidDataException("it is not a replay clip file.");

            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader r = new BinaryReader(stream, new UTF8Encoding(false, true)))
            {
                // Skips the tag already checked.
                stream.Position = Tag.Length;
                ushort version = r.ReadUInt16();
                // A newer version is refused rather than guessed at; version 0 is refused as
                // unknown.
                if (version > Version) throw new InvalidDataException("it was saved in a newer format (version " + version + ") than this build reads (version " + Version + ").");
                if (version < 1) throw new InvalidDataException("its format version " + version + " is unknown.");

                RCCP_ReplayClip clip = new RCCP_ReplayClip();
                clip.name = ReadString(r);
                clip.sceneName = ReadString(r);
                clip.createdUtcTicks = r.ReadInt64();
                clip.fixedDeltaTime = r.ReadSingle();
                // The frame count is checked only after the vehicle and prop lists, where it first
                // sizes arrays.
                int n = clip.frameCount = r.ReadInt32();

                // Each vehicle takes at least 13 bytes, a one-byte string length and three ints,
                // so a count of a billion in a small file fails here before four arrays are made.
                int V = ReadCount(r, 1 + 12);
                clip.vehicleNames = new string[V];
                clip.vehicleWheelCounts = new int[V];
                clip.vehicleFirstFrame = new int[V];
                clip.vehicleLastFrame = new int[V];
                for (int v = 0; v < V; v++)
                {
                    clip.vehicleNames[v] = ReadString(r);
                    clip.vehicleWheelCounts[v] = r.ReadInt32();
                    clip.vehicleFirstFrame[v] = r.ReadInt32();
                    clip.vehicleLastFrame[v] = r.ReadInt32();
                }

                // Each path takes at least its one-byte length.
                int P = ReadCount(r, 1);
                clip.propPaths = new string[P];
                for (int p = 0; p < P; p++) clip.propPaths[p] = ReadString(r);

                if (n < 0) throw new InvalidDataException("its frame count " + n + " is negative.");
                long rows = (long)n * V;
                // All frame bytes plus the event count must still be in the file before any frame
                // array is made. Example: 10 frames, 2 vehicles and 1 prop need 2400 + 340 *
                // WheelStride + 290 + 4 bytes.
                Need(r, rows * VehicleRowBytes + rows * WheelStride * WheelRowBytes + (long)n * P * PropRowBytes + 4);

                // Fields are read in the order Write wrote them; a change on one side needs the
                // same change on the other and in VehicleRowBytes.
                clip.vehicleFrames = new RCCP_ReplayVehicleFrame[rows];
                for (long i = 0; i < rows; i++)
                {
                    RCCP_ReplayVehicleFrame f = new RCCP_ReplayVehicleFrame();
                    f.position = ReadVector(r); f.rotation = ReadQuaternion(r); f.velocity = ReadVector(r); f.angularVelocity = ReadVector(r);
                    f.throttleP = r.ReadSingle(); f.brakeP = r.ReadSingle(); f.steerP = r.ReadSingle(); f.handbrakeP = r.ReadSingle();
                    f.clutchP = r.ReadSingle(); f.nosP = r.ReadSingle();
                    f.throttleV = r.ReadSingle(); f.brakeV = r.ReadSingle(); f.steerV = r.ReadSingle(); f.handbrakeV = r.ReadSingle();
                    f.clutchV = r.ReadSingle(); f.gearInputV = r.ReadSingle(); f.fuelV = r.ReadSingle(); f.nosV = r.ReadSingle();
                    f.gear = r.ReadSByte(); f.gearState = r.ReadByte();
                    f.engineRPM = r.ReadSingle(); f.turboPsi = r.ReadSingle();
                    f.flags = (RCCP_ReplayVehicleFlags)r.ReadUInt16();
                    clip.vehicleFrames[i] = f;
                }

                clip.wheelFrames = new RCCP_ReplayWheelFrame[rows * WheelStride];
                for (long i = 0; i < clip.wheelFrames.Length; i++)
                {
                    RCCP_ReplayWheelFrame f = new RCCP_ReplayWheelFrame();
                    f.rpm = r.ReadSingle(); f.forwardSlip = r.ReadSingle(); f.sidewaysSlip = r.ReadSingle(); f.temperature = r.ReadSingle();
                    f.flags = r.ReadByte();
                    clip.wheelFrames[i] = f;
                }

                clip.propFrames = new RCCP_ReplayPropFrame[(long)n * P];
                for (long i = 0; i < clip.propFrames.Length; i++)
                {
                    RCCP_ReplayPropFrame f = new RCCP_ReplayPropFrame();
                    f.position = ReadVector(r); f.rotation = ReadQuaternion(r); f.present = r.ReadBoolean();
                    clip.propFrames[i] = f;
                }

                // Each event takes exactly 60 bytes, so the count is checked against the bytes
                // left.
                int E = ReadCount(r, EventRowBytes);
                clip.events = new RCCP_ReplayEvent[E];
                for (int i = 0; i < E; i++)
                {
                    RCCP_ReplayEvent e = new RCCP_ReplayEvent();
                    e.frame = r.ReadInt64(); e.slot = r.ReadInt32();
                    e.localPoint = ReadVector(r); e.localNormal = ReadVector(r); e.localImpulse = ReadVector(r);
                    e.relativeVelocity = r.ReadSingle(); e.filterFlags = r.ReadInt32(); e.snapshotId = r.ReadInt32();
                    clip.events[i] = e;
                }

                // Bytes after the last event are refused, so the layout must match the file
                // exactly.
                if (stream.Position != stream.Length) throw new InvalidDataException("it holds " + (stream.Length - stream.Position) + " bytes more than its clip.");
                return clip;
            }
        }

        /// <summary>
        /// Reads a string: its length is checked against the limit and the bytes left before anything is made for it.
        /// </summary>
        static string ReadString(BinaryReader r)
        {
            // The length prefix BinaryWriter wrote before the string.
            int length = r.Read7BitEncodedInt();
            if (length < 0 || length > MaxStringBytes) throw new InvalidDataException("a string length of " + length + " bytes is over the limit of " + MaxStringBytes + ".");
            // The bytes must already be in the stream, since ReadBytes at the end of a stream
            // returns fewer bytes without failing.
            if (length > r.BaseStream.Length - r.BaseStream.Position) throw new EndOfStreamException();
            // Encoding.UTF8 does not throw on invalid bytes, unlike the writer's encoding; they
            // come back as replacement characters.
            return Encoding.UTF8.GetString(r.ReadBytes(length));
        }

        static int ReadCount(BinaryReader r, int minimumBytesEach)
        {
            int count = r.ReadInt32();
            if (count < 0) throw new InvalidDataException("a count of " + count + " is negative.");
            // The product is a long so a count near int.MaxValue cannot wrap around.
            Need(r, (long)count * minimumBytesEach);
            return count;
        }

        static void Need(BinaryReader r, long bytes)
        {
            // Throws the same exception as a read past the end, so Load reports both as a file cut
            // short.
            if (bytes > r.BaseStream.Length - r.BaseStream.Position) throw new EndOfStreamException();
        }

        /// <summary>
        /// A vector is x, y, z and a quaternion x, y, z, w, in that order on both the writing and
        /// the reading side.
        /// </summary>
        static void Write(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }

        static void Write(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }

        static Vector3 ReadVector(BinaryReader r)
        {
            float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
            return new Vector3(x, y, z);
        }

        static Quaternion ReadQuaternion(BinaryReader r)
        {
            float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle(), w = r.ReadSingle();
            return new Quaternion(x, y, z, w);
        }

        #endregion
    }
}
