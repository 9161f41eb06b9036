// Stand-in for the engine's API: Application (the host sets persistentDataPath; Quit ends the host), Screen
// (1920 x 1080 unless the host or a test sets another size) and Cursor.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13, Android = 11, IPhonePlayer = 8, WebGLPlayer = 17, WindowsEditor = 7, OSXEditor = 0, LinuxEditor = 16 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum SystemLanguage { English = 10, Unknown = 42 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        /// <summary>Set by the host when a script calls Quit.</summary>
        internal static Action quitRequested;
        internal static string persistentPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QualeVo");

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform { get; internal set; }
        public static bool isConsolePlatform => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static NetworkReachability internetReachability => NetworkReachability.NotReachable;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string version => "1.0";
        public static string productName => "QualeVo";
        public static string companyName => "QualeVo";
        public static string unityVersion => "6000.0";
        public static string identifier => "com.qualevo.host";
        public static string persistentDataPath => persistentPath;
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.Find(levelName) != null;
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => SceneManagement.SceneManager.Find(levelIndex) != null;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            quitting?.Invoke();
            quitRequested?.Invoke();
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        public static void OpenURL(string url) { }

        internal static void ResetEvents()
        {
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
            quitting = null;
            wantsToQuit = null;
            focusChanged = null;
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
    }

    public static class Screen
    {
        internal static int widthValue = 1920, heightValue = 1080;
        internal static Rect? safeAreaValue;

        public static int width => widthValue;
        public static int height => heightValue;
        public static float dpi { get; internal set; } = 96f;
        public static Rect safeArea => safeAreaValue ?? new Rect(0f, 0f, widthValue, heightValue);
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; }
        public static Resolution currentResolution => new Resolution { width = widthValue, height = heightValue, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int width, int height, bool fullscreen) { widthValue = width; heightValue = height; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { widthValue = width; heightValue = height; }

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
