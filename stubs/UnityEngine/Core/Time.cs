// Stand-in for the engine's API: Time. Time is the host's, not the wall clock's: one frame lasts one fixed step
// of unscaled time, the time scale scales game time, and the fixed steps follow the scaled time.
namespace UnityEngine
{
    public static class Time
    {
        static double frameTime, frameUnscaledTime, frameDelta, frameUnscaledDelta, fixedTimeValue, fixedUnscaledTimeValue;
        static bool inFixed;
        static int frames;
        static float scale = 1f, fixedDelta = 0.02f;

        public static float timeScale { get => scale; set => scale = value < 0f ? 0f : value; }
        public static float fixedDeltaTime { get => fixedDelta; set => fixedDelta = value > 1e-4f ? value : 1e-4f; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float captureDeltaTime { get; set; }

        public static bool inFixedTimeStep => inFixed;
        public static float deltaTime => inFixed ? fixedDelta : (float)frameDelta;
        public static float unscaledDeltaTime => inFixed ? fixedDelta : (float)frameUnscaledDelta;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixed ? fixedTimeValue : frameTime;
        public static float fixedTime => (float)fixedTimeValue;
        public static double fixedTimeAsDouble => fixedTimeValue;
        public static float unscaledTime => (float)frameUnscaledTime;
        public static double unscaledTimeAsDouble => frameUnscaledTime;
        /// <summary>
        /// In this stub realtimeSinceStartup is the host's summed frame time, which stays fixed
        /// within a frame and moves only in BeginFrame. In Unity it reads the real clock, so it
        /// also advances during a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)frameUnscaledTime;
        public static double realtimeSinceStartupAsDouble => frameUnscaledTime;
        public static int frameCount => frames;

        static double levelLoadTime;

        /// <summary>The unscaled length of one host frame.</summary>
        internal static double FrameLength => captureDeltaTime > 0f ? captureDeltaTime : fixedDelta;

        internal static void BeginFrame()
        {
            frames++;
            frameUnscaledDelta = FrameLength;
            frameUnscaledTime += frameUnscaledDelta;
            frameDelta = System.Math.Min(frameUnscaledDelta, maximumDeltaTime) * scale;
            frameTime += frameDelta;
        }

        /// <summary>How many fixed steps bring the fixed time up to the frame's scaled time.</summary>
        internal static int FixedStepsThisFrame()
        {
            int n = 0;
            double t = fixedTimeValue;
            while (t + fixedDelta <= frameTime + 1e-7) { t += fixedDelta; n++; }
            return n;
        }

        internal static void BeginFixedStep()
        {
            fixedTimeValue += fixedDelta;
            fixedUnscaledTimeValue += fixedDelta;
            inFixed = true;
        }

        internal static void EndFixedStep() => inFixed = false;

        internal static void LevelLoaded() => levelLoadTime = frameTime;

        internal static void Reset()
        {
            frameTime = frameUnscaledTime = frameDelta = frameUnscaledDelta = fixedTimeValue = fixedUnscaledTimeValue = levelLoadTime = 0;
            inFixed = false;
            frames = 0;
            scale = 1f;
            fixedDelta = 0.02f;
            captureDeltaTime = 0f;
            maximumDeltaTime = 0.3333333f;
        }
    }
}
