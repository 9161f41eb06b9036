// Stand-in for the engine's API: Application (the host sets persistentDataPath; Quit ends the host), Screen
// (1920 x 1080 unless the host or a test sets another size) and Cursor.
using System;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        /// <summary>Set by the host when a script calls Quit.</summary>
        internal static Action quitRequested;
        internal static string persistentPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QualeVo");

        public static bool isPlaying => true;
        public static bool isMobilePlatform { get; internal set; }
        public static string persistentDataPath => persistentPath;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.Find(levelName) != null;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            quitting?.Invoke();
            quitRequested?.Invoke();
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class Screen
    {
        internal static int widthValue = 1920, heightValue = 1080;
        internal static Rect? safeAreaValue;

        public static int width => widthValue;
        public static int height => heightValue;
        public static float dpi { get; internal set; } = 96f;
        public static Rect safeArea => safeAreaValue ?? new Rect(0f, 0f, widthValue, heightValue);

        /// <summary>Sets the screen size and the safe area (a test's phone screen); null area means the whole screen.</summary>
        internal static void Set(int width, int height, Rect? area = null, float dots = 96f)
        {
            widthValue = width;
            heightValue = height;
            safeAreaValue = area;
            dpi = dots;
        }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
