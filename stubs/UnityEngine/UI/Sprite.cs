// Stand-in for the engine's API: Sprite (a rectangle of a texture with its pixels per unit), Font and the text
// layout enums of the UI.
using System;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }

    public sealed class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit = 100f;
        Vector4 m_Border;

        Sprite() { }

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public float pixelsPerUnit => m_PixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false);

        /// <summary>A sprite over the texture's rectangle; the pivot is given normalised (0..1) over the rectangle.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            // The extrude, meshType and generateFallbackPhysicsShape arguments are ignored in this
            // stub, while Unity uses them to build the sprite's mesh and physics shape.
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (pixelsPerUnit <= 0f) throw new ArgumentException("Sprite pixelsPerUnit must be above 0.");
            var sprite = new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_Pivot = Vector2.Scale(rect.size, pivot),
                m_PixelsPerUnit = pixelsPerUnit,
                m_Border = border,
            };
            sprite.name = texture.name;
            Engine.RegisterObject(sprite);
            return sprite;
        }
    }

    public sealed class Font : Object
    {
        public Font() { Engine.RegisterObject(this); }
    }
}
