using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
    /// <summary>
    /// Scene-wide budget for the per-frame light cone proximity scan. Each candidate calls
    /// <see cref="Report"/> with its distance to the camera; the first report of a frame
    /// computes the distance of the Nth-nearest candidate of the previous frame (a partial
    /// selection sort), so only the closest <see cref="MaxVehicles"/> cones stay within the
    /// cutoff. Static and Behaviour-free, so the budget is testable without a scene.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public static class RCCP_LightConeBudget {
        /// <summary>
        /// Fixed scratch capacity. Candidates beyond this in a single frame are simply
        /// dropped from the sort instead of allocating.
        /// </summary>
        const int Capacity = 64;

        /// <summary>Default <see cref="MaxVehicles"/>, also used to re-seed on statics reset.</summary>
        public const int DefaultMaxVehicles = 8;

        /// <summary>
        /// Allocated once and reused every frame. CutoffDistance reorders it in place, which does
        /// no harm because collection restarts straight afterwards.
        /// </summary>
        static readonly float[] _distances = new float[Capacity];
        static int _count;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first Report after a reset always resolves a
        /// cutoff. With no stored distances, that cutoff is +infinity.
        /// </summary>
        static int _frame = -1;
        static int _maxVehicles = DefaultMaxVehicles;
        static float _cutoff = float.PositiveInfinity;

        /// <summary>Nearest-N cap. Setter clamps negative values to 0.</summary>
        public static int MaxVehicles {
            get => _maxVehicles;
            // 0 is allowed. It gives a cutoff of negative infinity whenever the previous frame
            // reported anything.
            set => _maxVehicles = Mathf.Max(0, value);
        }

        /// <summary>The current frame's cutoff distance, exposed for tests and inspection.</summary>
        public static float CutoffDistance => _cutoff;

        /// <summary>Number of candidates reported so far this frame (capped at <see cref="Capacity"/>), for tests.</summary>
        public static int CandidateCount => _count;

        /// <summary>
        /// Registers one candidate. The first call of a frame resolves the cutoff from the
        /// distances collected in the previous frame; later calls in the same frame only
        /// append, up to <see cref="Capacity"/>.
        /// </summary>
        public static void Report(float distance) {
            int frame = Time.frameCount;
            // The cutoff lags one frame and must be resolved before _count is zeroed, or it would
            // see no candidates and return +infinity. If nothing reports during a frame, the
            // cutoff keeps its old value and the next report resolves from the last frame that did
            // report.
            if (frame != _frame) {
                // resolve the previous frame's cutoff inline, then start collecting anew
                _cutoff = RCCP_LightConeMath.CutoffDistance(_distances, _count, _maxVehicles);
                _frame = frame;
                _count = 0;
            }

            // Reports past Capacity are ignored, so with more than 64 candidates the later
            // reporters never affect the cutoff.
            if (_count < Capacity)
                _distances[_count++] = distance;
        }

        /// <summary>
        /// Drops all recorded candidates, forgets the current frame and clears the cutoff
        /// back to no limit, for edit-mode inspection and tests.
        /// </summary>
        public static void Reset() {
            _count = 0;
            _frame = -1;
            _cutoff = float.PositiveInfinity;
        }

        /// <summary>
        /// Restores the static state at subsystem registration, so it does not survive
        /// between play sessions when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            // Reset leaves MaxVehicles untouched, so the cap is restored here separately.
            MaxVehicles = DefaultMaxVehicles;

            // Also drops any stale recorded distances, so the next Report() cannot resolve
            // a cutoff from a previous session's distances.
            Reset();
        }
    }
}
