// Stand-in for the Unity engine: sprites, a rectangle of a texture with a pivot (data only; nothing is drawn).
using System;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Sprite : Object
    {
        [SerializeField] private Texture2D m_Texture;
        [SerializeField] private Rect m_Rect;
        [SerializeField] private Vector2 m_Pivot;
        [SerializeField] private float m_PixelsPerUnit = 100f;
        [SerializeField] private Vector4 m_Border;

        private Sprite() { }

        /// <summary>
        /// A sprite of <paramref name="rect"/> (in pixels) of <paramref name="texture"/>; <paramref name="pivot"/> is
        /// relative to the rect (0..1). Throws ArgumentException when the rect leaves the texture, as Unity does.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        /// <summary>The stand-in has no mesh: extrude and meshType are accepted and not kept.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (ReferenceEquals(texture, null) || texture.destroyed) throw new ArgumentNullException(nameof(texture));
            const float slack = 0.001f;
            if (rect.x < -slack || rect.y < -slack || rect.width <= 0f || rect.height <= 0f
                || rect.xMax > texture.width + slack || rect.yMax > texture.height + slack)
            {
                throw new ArgumentException($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
            }
            return new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
                m_Border = border,
            };
        }

        public Texture2D texture => m_Texture;

        /// <summary>The rectangle in the texture, in pixels.</summary>
        public Rect rect => m_Rect;

        /// <summary>The rectangle in the texture (the stand-in packs nothing, so it is the rect).</summary>
        public Rect textureRect => m_Rect;

        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot => m_Pivot;

        public float pixelsPerUnit => m_PixelsPerUnit;

        /// <summary>Left, bottom, right, top border sizes in pixels.</summary>
        public Vector4 border => m_Border;

        /// <summary>The sprite's box in its own space (units, pivot at the origin).</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = new Vector2(m_Rect.width, m_Rect.height) / m_PixelsPerUnit;
                Vector2 center = (new Vector2(m_Rect.width, m_Rect.height) * 0.5f - m_Pivot) / m_PixelsPerUnit;
                return new Bounds(center, size);
            }
        }
    }
}
