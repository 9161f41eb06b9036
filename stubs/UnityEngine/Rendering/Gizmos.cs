// Stand-in for the engine's API: Gizmos (colour and matrix stored, drawing calls do nothing) and GUISkin (an asset
// with nothing in it).
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }

        internal static void ResetState()
        {
            color = Color.white;
            matrix = Matrix4x4.identity;
        }
    }

    public sealed class GUISkin : ScriptableObject { }
}
