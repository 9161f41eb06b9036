// Stand-in for the engine's API: Material (skeleton; the rendering part fills it).
namespace UnityEngine
{
    public class Material : Object { }
}
