// Stand-in for the engine's API: Mesh (skeleton; the physics part fills it with the CPU data).
namespace UnityEngine
{
    public sealed class Mesh : Object { }
}
