// Stand-in for the engine's API: Camera (skeleton; the rendering part fills it).
namespace UnityEngine
{
    public class Camera : Behaviour { }
}
