// Stand-in for the engine's API: textures (skeleton; the rendering part fills it).
namespace UnityEngine
{
    public class Texture : Object { }
    public class Texture2D : Texture { }
}
