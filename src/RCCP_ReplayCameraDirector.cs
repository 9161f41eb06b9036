using System.Diagnostics;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The replay's camera work. It takes the player camera for the replay and gives it back after. The Chase, Hood, Top
    /// and Cinematic shots run the camera in its own TPS, FPS, TOP and CINEMATIC modes on the focused vehicle; the
    /// director's own shots (TV, Orbit, Free, Impact) put the camera in REPLAY mode under the director's camera rig and
    /// move the rig. TV shots come from a plan made when the replay starts: fixed points beside the focused vehicle's
    /// path that see it. The Auto shot cuts between shots every few seconds and, before an impact on the timeline,
    /// cuts to the Impact shot of the crash and slows the replay down until shortly after it.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_ReplayCameraDirector
    {
        /// <summary>One planned TV viewpoint: where it stands and the frames it covers.</summary>
        struct TvSegment
        {
            public bool hasPosition;
            public Vector3 position;
            public long start, end, anchor;
            public float score;
            public int clear, samples;
        }

        const float TvSegmentSeconds = 4f;
        const int MaxTvSegments = 64;
        const float ImpactFov = 30f;
        const float CrashLeadSeconds = 1.5f, CrashTailSeconds = 1f;
        const float ImpactShotDistance = 7f;
        static readonly float[] TvDistances = { 14f, 22f };
        static readonly float[] TvAzimuths = { 35f, -35f, 80f, -80f, 140f, -140f };
        static readonly RCCP_ReplayDirector.ReplayShot[] AutoCycle =
        {
            RCCP_ReplayDirector.ReplayShot.Chase, RCCP_ReplayDirector.ReplayShot.TV, RCCP_ReplayDirector.ReplayShot.Orbit,
            RCCP_ReplayDirector.ReplayShot.Chase, RCCP_ReplayDirector.ReplayShot.TV, RCCP_ReplayDirector.ReplayShot.Top
        };

        readonly RCCP_ReplayDirector director;
        readonly TvSegment[] tv = new TvSegment[MaxTvSegments];
        readonly RaycastHit[] hits = new RaycastHit[32];
        readonly System.Random random = new System.Random(7);

        RCCP_Camera camera;
        Transform cameraParent;
        RCCP_Camera.CameraMode cameraMode;
        bool begun;

        RCCP_ReplayDirector.ReplayShot selected, active, autoShot, shotBeforeCrash;
        int focusSlot = -1, focusBeforeCrash = -1;
        int autoIndex;
        float autoTimer;
        int crashImpact = -1, lastCrashImpact = -1, impactPlanned = -1;
        Vector3 impactPosition, impactTarget;
        float orbitYaw, orbitPitch = 15f, orbitDistance = 8f;
        Vector3 freePosition;
        float freeYaw, freePitch;

        public RCCP_ReplayCameraDirector(RCCP_ReplayDirector director)
        {
            this.director = director;
        }

        /// <summary>The shot the player picked.</summary>
        public RCCP_ReplayDirector.ReplayShot SelectedShot { get { return selected; } }

        /// <summary>The shot on screen: the picked one, the Auto shot's current cut, or Chase where TV has no viewpoint.</summary>
        public RCCP_ReplayDirector.ReplayShot ActiveShot { get { return active; } }

        /// <summary>The slot of the vehicle the camera follows, or -1.</summary>
        public int FocusSlot { get { return focusSlot; } }

        /// <summary>True while the Auto shot slows the replay for a crash.</summary>
        public bool IsCrashSlowMo { get { return crashImpact >= 0; } }

        #region Begin and end

        /// <summary>
        /// Takes the player camera for the replay: Auto is selected and the chase view shows first, on the player vehicle.
        /// The TV viewpoints are planned.
        /// </summary>
        public void Begin()
        {
            RCCP_SceneManager sceneManager = RCCP_SceneManager.Instance;
            camera = sceneManager != null ? sceneManager.activePlayerCamera : null;
            if (camera != null)
            {
                cameraParent = camera.transform.parent;
                cameraMode = camera.cameraMode;
            }

            begun = true;
            selected = RCCP_ReplayDirector.ReplayShot.Auto;
            autoShot = RCCP_ReplayDirector.ReplayShot.Chase;
            autoIndex = 0;
            autoTimer = NextHold();
            crashImpact = lastCrashImpact = -1;
            focusSlot = director.Playback.FocusSlot;
            PlanTv();
            active = RCCP_ReplayDirector.ReplayShot.Chase;
            Show(active, true);
        }

        /// <summary>
        /// Gives the camera back: its parent and mode from before the replay, following the player vehicle of now.
        /// </summary>
        public void End()
        {
            if (!begun) return;
            begun = false;
            crashImpact = -1;

            if (camera == null) return;
            Transform rig = director != null ? director.ExistingCameraRig : null;
            // Under a rig that is being switched off with its director, the camera is only moved out when the engine
            // allows it; a camera left there is freed by the rig's own teardown.
            if (camera.transform.parent != cameraParent && (rig == null || rig.gameObject.activeInHierarchy))
                camera.transform.SetParent(cameraParent, true);

            RCCP_SceneManager sceneManager = RCCP_SceneManager.Instance;
            camera.cameraTarget.playerVehicle = sceneManager != null ? sceneManager.activePlayerVehicle : camera.cameraTarget.playerVehicle;
            camera.cameraMode = cameraMode;
            camera.ResetCamera();
            camera = null;
        }

        #endregion

        #region Shots and focus

        /// <summary>Picks a shot; an unavailable one is ignored.</summary>
        public void SelectShot(RCCP_ReplayDirector.ReplayShot shot)
        {
            if (!IsShotAvailable(shot)) return;
            EndCrash(false);
            selected = shot;
            impactPlanned = -1;
            if (shot == RCCP_ReplayDirector.ReplayShot.Auto) autoTimer = NextHold();
            if (shot == RCCP_ReplayDirector.ReplayShot.Free && FocusCar() != null)
            {
                freePosition = camera != null ? camera.transform.position : FocusCar().transform.position + Vector3.up * 3f;
                freeYaw = camera != null ? camera.transform.eulerAngles.y : 0f;
                freePitch = 15f;
            }

            Refresh(true);
        }

        /// <summary>
        /// True when the shot can be used: Hood needs a hood camera on the focused vehicle, Impact an impact on the
        /// timeline, TV a planned viewpoint, Cinematic the scene's cinematic camera.
        /// </summary>
        public bool IsShotAvailable(RCCP_ReplayDirector.ReplayShot shot)
        {
            switch (shot)
            {
                case RCCP_ReplayDirector.ReplayShot.Hood:
                    RCCP_CarController car = FocusCar();
                    return car != null && car.GetComponentInChildren<RCCP_HoodCamera>(true) != null;
                case RCCP_ReplayDirector.ReplayShot.Impact:
                    return director.Playback.ImpactCount > 0;
                case RCCP_ReplayDirector.ReplayShot.TV:
                    return DebugTvSegmentCount > 0;
                case RCCP_ReplayDirector.ReplayShot.Cinematic:
                    return Object.FindAnyObjectByType<RCCP_CinematicCamera>() != null;
                default:
                    return true;
            }
        }

        /// <summary>Follows the next recorded vehicle present now.</summary>
        public void FocusNext() { StepFocus(1); }

        /// <summary>Follows the previous recorded vehicle present now.</summary>
        public void FocusPrevious() { StepFocus(-1); }

        void StepFocus(int direction)
        {
            int count = director.Buffer.MaxVehicles;
            for (int i = 1; i <= count; i++)
            {
                int slot = ((focusSlot < 0 ? 0 : focusSlot) + direction * i + count * 2) % count;
                if (director.Playback.SlotVehicle(slot) == null || !director.Playback.IsSlotPresent(slot, director.Playback.Frame)) continue;
                focusSlot = slot;
                EndCrash(false);
                PlanTv();
                Refresh(true);
                return;
            }
        }

        RCCP_CarController FocusCar()
        {
            return director.Playback.SlotVehicle(focusSlot);
        }

        /// <summary>Turns and zooms the Orbit shot: a pointer drag in pixels, and positive zoom to come closer.</summary>
        public void OrbitInput(Vector2 deltaPixels, float zoomDelta)
        {
            orbitYaw += deltaPixels.x * 0.25f;
            orbitPitch = Mathf.Clamp(orbitPitch - deltaPixels.y * 0.15f, -5f, 80f);
            orbitDistance = Mathf.Clamp(orbitDistance * (1f - zoomDelta), 2f, 40f);
        }

        /// <summary>Moves the Free shot: move along the camera's right, up and forward (m), look in pixels.</summary>
        public void FreeInput(Vector3 move, Vector2 look)
        {
            freeYaw += look.x * 0.2f;
            freePitch = Mathf.Clamp(freePitch - look.y * 0.2f, -85f, 85f);
            freePosition += Quaternion.Euler(freePitch, freeYaw, 0f) * move;
        }

        /// <summary>
        /// Puts the camera on the current shot at once (after a seek, also while paused). A seek back before the last
        /// slowed crash lets it slow the replay again.
        /// </summary>
        public void ForceCameraUpdate()
        {
            if (crashImpact < 0 && lastCrashImpact >= 0 && lastCrashImpact < director.Playback.ImpactCount
                && director.TimelinePosition < director.Playback.ImpactTime(lastCrashImpact) - CrashLeadSeconds)
                lastCrashImpact = -1;
            impactPlanned = -1;
            Refresh(true);
        }

        #endregion

        #region Tick

        /// <summary>
        /// Runs once per frame on unscaled time: the Auto shot's cuts and crash slow motion, then the camera on the shot.
        /// </summary>
        public void Tick(float unscaledDt)
        {
            if (!begun) return;

            if (selected == RCCP_ReplayDirector.ReplayShot.Auto)
            {
                UpdateCrash();
                if (crashImpact < 0 && !director.IsPaused && (autoTimer -= unscaledDt) <= 0f)
                {
                    autoTimer = NextHold();
                    for (int i = 0; i < AutoCycle.Length; i++)
                    {
                        autoIndex = (autoIndex + 1) % AutoCycle.Length;
                        autoShot = AutoCycle[autoIndex];
                        if (autoShot != RCCP_ReplayDirector.ReplayShot.TV || TvCovers(director.Playback.Frame)) break;
                    }
                }
            }

            Refresh(false);
        }

        float NextHold()
        {
            float min = director.autoCutMinSeconds, max = Mathf.Max(min, director.autoCutMaxSeconds);
            return min + (float)random.NextDouble() * (max - min);
        }

        /// <summary>
        /// Under Auto: slows the replay from 1.5 s before a timeline impact to 1 s after it, on the Impact shot of the
        /// crashed vehicle; then gives the speed, the focus and the shot back. Each impact slows the replay once per pass.
        /// </summary>
        void UpdateCrash()
        {
            RCCP_ReplayPlayback playback = director.Playback;
            float now = director.TimelinePosition;
            bool allowed = director.slowMoOnCrashes && !director.IsRewinding && director.PlaybackSpeed >= 1f;

            if (crashImpact >= 0)
            {
                float t = playback.ImpactTime(crashImpact);
                if (!allowed || now >= t + CrashTailSeconds || now < t - CrashLeadSeconds - 0.05f) EndCrash(true);
                return;
            }

            if (!allowed || director.IsPaused) return;
            for (int i = 0; i < playback.ImpactCount; i++)
            {
                float t = playback.ImpactTime(i);
                if (now < t - CrashLeadSeconds || now > t) continue;
                if (i == lastCrashImpact) return;

                int eventIndex = playback.ImpactEventIndex(i);
                int slot = eventIndex >= 0 ? director.Buffer.EventAt(eventIndex).slot : focusSlot;
                if (playback.SlotVehicle(slot) == null) return;

                crashImpact = lastCrashImpact = i;
                shotBeforeCrash = autoShot;
                focusBeforeCrash = focusSlot;
                focusSlot = slot;
                PlanImpact(eventIndex);
                director.SetCrashSlowMo(true);
                return;
            }

            // Far from the last slowed impact, it may slow the replay again on a later pass.
            if (lastCrashImpact >= 0 && lastCrashImpact < playback.ImpactCount)
            {
                float last = playback.ImpactTime(lastCrashImpact);
                if (now < last - CrashLeadSeconds - 0.05f) lastCrashImpact = -1;
            }
        }

        void EndCrash(bool restore)
        {
            if (crashImpact < 0) return;
            crashImpact = -1;
            if (restore)
            {
                focusSlot = focusBeforeCrash;
                autoShot = shotBeforeCrash;
            }

            director.SetCrashSlowMo(false);
        }

        void PlanImpact(int eventIndex)
        {
            RCCP_CarController car = FocusCar();
            if (car == null) return;

            RCCP_ReplayEvent ev = eventIndex >= 0 ? director.Buffer.EventAt(eventIndex) : default;
            RCCP_ReplayVehicleFrame pose = director.Buffer.Vehicle(director.Buffer.Contains(ev.frame) ? ev.frame : director.Playback.Frame, focusSlot);
            Vector3 anchor = pose.position + pose.rotation * ev.localPoint;
            Vector3 normal = pose.rotation * ev.localNormal;
            impactTarget = anchor;
            if (!RCCP_ShotScoring.SelectImpactShot(anchor, -normal, pose.position, ImpactShotDistance, ~0, car.transform, hits, out impactPosition)
                || Physics.CheckSphere(impactPosition, 0.25f, ~0, QueryTriggerInteraction.Ignore))
                impactPosition = anchor + Vector3.up * 3f - (pose.rotation * Vector3.forward) * ImpactShotDistance;
        }

        void Refresh(bool snap)
        {
            RCCP_ReplayDirector.ReplayShot shot = selected == RCCP_ReplayDirector.ReplayShot.Auto
                ? (crashImpact >= 0 ? RCCP_ReplayDirector.ReplayShot.Impact : autoShot)
                : selected;
            if (shot == RCCP_ReplayDirector.ReplayShot.TV && !TvCovers(director.Playback.Frame)) shot = RCCP_ReplayDirector.ReplayShot.Chase;
            if (shot == RCCP_ReplayDirector.ReplayShot.Hood && !IsShotAvailable(shot)) shot = RCCP_ReplayDirector.ReplayShot.Chase;
            // The picked Impact shot frames the nearest impact; it is planned again only when that changes.
            if (shot == RCCP_ReplayDirector.ReplayShot.Impact && crashImpact < 0 && director.Playback.ImpactCount > 0 && selected == RCCP_ReplayDirector.ReplayShot.Impact)
            {
                int nearest = NearestImpact();
                if (nearest != impactPlanned)
                {
                    impactPlanned = nearest;
                    PlanImpact(director.Playback.ImpactEventIndex(nearest));
                }
            }
            if (shot == RCCP_ReplayDirector.ReplayShot.Cinematic && !IsShotAvailable(shot)) shot = RCCP_ReplayDirector.ReplayShot.Chase;

            bool changed = shot != active;
            active = shot;
            Show(shot, snap || changed);
        }

        int NearestImpact()
        {
            int best = 0;
            float now = director.TimelinePosition, bestDistance = float.MaxValue;
            for (int i = 0; i < director.Playback.ImpactCount; i++)
            {
                float d = Mathf.Abs(director.Playback.ImpactTime(i) - now);
                if (d < bestDistance) { bestDistance = d; best = i; }
            }

            return best;
        }

        /// <summary>Puts the camera on the shot: its own mode on the focused vehicle, or REPLAY under the rig.</summary>
        void Show(RCCP_ReplayDirector.ReplayShot shot, bool snap)
        {
            if (camera == null) return;
            RCCP_CarController car = FocusCar();
            if (car != null) camera.cameraTarget.playerVehicle = car;

            RCCP_Camera.CameraMode mode;
            switch (shot)
            {
                case RCCP_ReplayDirector.ReplayShot.Chase: mode = RCCP_Camera.CameraMode.TPS; break;
                case RCCP_ReplayDirector.ReplayShot.Hood: mode = RCCP_Camera.CameraMode.FPS; break;
                case RCCP_ReplayDirector.ReplayShot.Top: mode = RCCP_Camera.CameraMode.TOP; break;
                case RCCP_ReplayDirector.ReplayShot.Cinematic: mode = RCCP_Camera.CameraMode.CINEMATIC; break;
                default: mode = RCCP_Camera.CameraMode.REPLAY; break;
            }

            Transform cam = camera.transform;
            if (mode != RCCP_Camera.CameraMode.REPLAY)
            {
                if (cam.parent != cameraParent) cam.SetParent(cameraParent, true);
                if (camera.cameraMode != mode || snap)
                {
                    camera.cameraMode = mode;
                    camera.ResetCamera();
                }

                return;
            }

            Transform rig = director.CameraRig;
            if (cam.parent != rig)
            {
                cam.SetParent(rig, false);
                cam.localPosition = Vector3.zero;
                cam.localRotation = Quaternion.identity;
            }

            camera.cameraMode = mode;
            if (car == null) return;

            Vector3 focus = car.transform.position + Vector3.up * 0.8f;
            float fov = 50f;
            switch (shot)
            {
                case RCCP_ReplayDirector.ReplayShot.TV:
                    rig.position = TvPosition(director.Playback.Frame);
                    rig.rotation = Quaternion.LookRotation(focus - rig.position);
                    fov = Mathf.Clamp(Mathf.Atan2(6f, Vector3.Distance(rig.position, focus)) * Mathf.Rad2Deg * 2f, 15f, 60f);
                    break;
                case RCCP_ReplayDirector.ReplayShot.Orbit:
                    rig.rotation = Quaternion.Euler(orbitPitch, car.transform.eulerAngles.y + orbitYaw, 0f);
                    rig.position = focus - rig.rotation * Vector3.forward * orbitDistance;
                    break;
                case RCCP_ReplayDirector.ReplayShot.Free:
                    rig.SetPositionAndRotation(freePosition, Quaternion.Euler(freePitch, freeYaw, 0f));
                    fov = 60f;
                    break;
                case RCCP_ReplayDirector.ReplayShot.Impact:
                    rig.position = impactPosition;
                    rig.rotation = Quaternion.LookRotation(impactTarget - impactPosition);
                    fov = ImpactFov;
                    break;
            }

            if (camera.actualCamera != null) camera.actualCamera.fieldOfView = fov;
        }

        #endregion

        #region TV plan

        int tvCount;

        /// <summary>Segments planned over the window, with or without a viewpoint.</summary>
        public int DebugTvPlannedSegments { get { return tvCount; } }

        /// <summary>Planned segments that have a viewpoint.</summary>
        public int DebugTvSegmentCount { get; private set; }

        public int DebugTvCandidatesEvaluated { get; private set; }
        public int DebugTvNoGroundColumns { get; private set; }
        public int DebugTvRejectedPath { get; private set; }
        public int DebugTvRejectedInside { get; private set; }
        public int DebugTvRejectedAnchor { get; private set; }
        public int DebugTvSightlinesBlocked { get; private set; }
        public int DebugTvSightlinesTested { get; private set; }
        public float DebugTvPlanMilliseconds { get; private set; }

        /// <summary>One planned segment: its viewpoint, frames, anchor frame, score and clear sightlines. False out of range.</summary>
        public bool DebugTvSegment(int index, out bool hasPosition, out Vector3 position, out long start, out long end, out long anchorFrame, out float score, out int clear, out int samples)
        {
            bool valid = index >= 0 && index < tvCount;
            TvSegment s = valid ? tv[index] : default;
            hasPosition = s.hasPosition;
            position = s.position;
            start = s.start;
            end = s.end;
            anchorFrame = s.anchor;
            score = s.score;
            clear = s.clear;
            samples = s.samples;
            return valid;
        }

        bool TvCovers(long frame)
        {
            for (int i = 0; i < tvCount; i++)
                if (tv[i].start <= frame && frame <= tv[i].end) return tv[i].hasPosition;
            return false;
        }

        Vector3 TvPosition(long frame)
        {
            for (int i = 0; i < tvCount; i++)
                if (tv[i].start <= frame && frame <= tv[i].end) return tv[i].position;
            return Vector3.zero;
        }

        /// <summary>
        /// Splits the window into segments of a few seconds; for each, picks the viewpoint beside the focused vehicle's
        /// path (on the ground's height, not inside anything) that sees the vehicle at the segment's middle frame both
        /// ways and sees it on the most sampled frames of the segment.
        /// </summary>
        void PlanTv()
        {
            Stopwatch watch = Stopwatch.StartNew();
            tvCount = 0;
            DebugTvSegmentCount = DebugTvCandidatesEvaluated = DebugTvNoGroundColumns = 0;
            DebugTvRejectedPath = DebugTvRejectedInside = DebugTvRejectedAnchor = DebugTvSightlinesBlocked = DebugTvSightlinesTested = 0;

            RCCP_ReplayPlayback playback = director.Playback;
            RCCP_ReplayBuffer buffer = director.Buffer;
            RCCP_CarController car = FocusCar();
            if (car == null) return;

            long length = Mathf.Max(1, Mathf.RoundToInt(TvSegmentSeconds / buffer.StepSeconds));
            for (long start = playback.WindowStart; start <= playback.WindowEnd && tvCount < MaxTvSegments; start += length)
            {
                TvSegment segment = new TvSegment { start = start, end = System.Math.Min(playback.WindowEnd, start + length - 1) };
                segment.anchor = (segment.start + segment.end) / 2;
                segment.score = float.NegativeInfinity;
                if (playback.IsSlotPresent(focusSlot, segment.anchor)) PlanSegment(ref segment, car);
                tv[tvCount++] = segment;
                if (segment.hasPosition) DebugTvSegmentCount++;
            }

            DebugTvPlanMilliseconds = (float)watch.Elapsed.TotalMilliseconds;
        }

        void PlanSegment(ref TvSegment segment, RCCP_CarController car)
        {
            RCCP_ReplayBuffer buffer = director.Buffer;
            RCCP_ReplayVehicleFrame pose = buffer.Vehicle(segment.anchor, focusSlot);
            Vector3 target = pose.position + Vector3.up * 0.8f;
            Vector3 travel = Vector3.ProjectOnPlane(pose.velocity.sqrMagnitude > 1f ? pose.velocity : pose.rotation * Vector3.forward, Vector3.up);
            float heading = travel.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(travel).eulerAngles.y : 0f;

            for (int d = 0; d < TvDistances.Length; d++)
            {
                for (int a = 0; a < TvAzimuths.Length; a++)
                {
                    DebugTvCandidatesEvaluated++;
                    Vector3 column = RCCP_ShotScoring.CandidatePosition(pose.position, heading + TvAzimuths[a], 0f, TvDistances[d]);

                    // The viewpoint stands 2.5 m over the ground found below the column.
                    if (!Physics.Raycast(column + Vector3.up * 50f, Vector3.down, out RaycastHit ground, 100f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        DebugTvNoGroundColumns++;
                        continue;
                    }

                    Vector3 position = ground.point + Vector3.up * 2.5f;
                    if (Physics.CheckSphere(position, 0.25f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        DebugTvRejectedInside++;
                        continue;
                    }

                    if (RCCP_ShotScoring.IsSightlineBlocked(position, target, ~0, car.transform, hits, out _)
                        || RCCP_ShotScoring.IsSightlineBlocked(target, position, ~0, car.transform, hits, out _))
                    {
                        DebugTvRejectedAnchor++;
                        continue;
                    }

                    int clear = 0, samples = 0;
                    for (long f = segment.start; f <= segment.end; f += 10)
                    {
                        if (!director.Playback.IsSlotPresent(focusSlot, f)) continue;
                        samples++;
                        DebugTvSightlinesTested++;
                        if (RCCP_ShotScoring.IsSightlineBlocked(position, buffer.Vehicle(f, focusSlot).position + Vector3.up * 0.8f, ~0, car.transform, hits, out _))
                            DebugTvSightlinesBlocked++;
                        else
                            clear++;
                    }

                    if (samples > 0 && clear * 2 < samples)
                    {
                        DebugTvRejectedPath++;
                        continue;
                    }

                    // Most of the path in sight first, then nearer viewpoints.
                    float score = (samples > 0 ? clear / (float)samples : 1f) - d * 0.1f;
                    if (score <= segment.score) continue;
                    segment.score = score;
                    segment.position = position;
                    segment.hasPosition = true;
                    segment.clear = clear;
                    segment.samples = samples;
                }
            }
        }

        #endregion
    }
}
