// Stand-in for the engine's API: UnityEngine.Device, the forwarders to Screen and Application that a device
// simulator would override.
namespace UnityEngine.Device
{
    public static class Screen
    {
        public static int width => UnityEngine.Screen.width;
        public static int height => UnityEngine.Screen.height;
        public static float dpi => UnityEngine.Screen.dpi;
        public static Rect safeArea => UnityEngine.Screen.safeArea;
    }

    public static class Application
    {
        public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
    }
}
