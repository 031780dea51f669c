// Stand-in for the Unity engine: renderers (Renderer, SpriteRenderer, LineRenderer) and sorting layers; they keep their values, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public enum SpriteTileMode { Continuous = 0, Adaptive = 1 }

    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }

    public enum SpriteSortPoint { Center = 0, Pivot = 1 }

    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    /// <summary>Sorting layers: "Default" has id 0 and value 0; each new name gets the next id and value, in the order first named.</summary>
    public static class SortingLayer
    {
        private static readonly List<string> names = new List<string> { "Default" };

        public static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int id = names.IndexOf(name);
            // An unknown name is appended here as a new layer, so any string gets an id equal to
            // its sorting value; Unity only has the layers defined in the project's settings and
            // adds none from a name, and its layer ids need not match their order.
            if (id < 0)
            {
                id = names.Count;
                names.Add(name);
            }
            return id;
        }

        /// <summary>The layer's place in the sorting order (0 for unknown ids).</summary>
        public static int GetLayerValueFromID(int id) => id >= 0 && id < names.Count ? id : 0;

        /// <summary>
        /// This is internal in this stub, while Unity exposes SortingLayer.IDToName as a public
        /// method.
        /// </summary>
        internal static string IDToName(int id) => id >= 0 && id < names.Count ? names[id] : string.Empty;
    }

    public class Renderer : Component
    {
        private static Material defaultSpriteMaterial;

        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material m_Material;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private int m_SortingLayerID;
        [SerializeField] private bool m_ReceiveShadows = true;
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [NonSerialized] private bool materialIsInstance;
        [NonSerialized] private MaterialPropertyBlock propertyBlock;
        internal static void ResetDefaultMaterial() => defaultSpriteMaterial = null;

        /// <summary>The shared "Sprites-Default" material that new SpriteRenderers start with, as in Unity.</summary>
        internal static Material DefaultSpriteMaterial =>
            defaultSpriteMaterial ??= new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        /// <summary>The material, shared with whatever else uses it.</summary>
        public Material sharedMaterial
        {
            get => m_Material;
            set
            {
                m_Material = value;
                materialIsInstance = false;
            }
        }

        /// <summary>This renderer's own material: the first read copies the shared one ("name (Instance)"), as Unity does.</summary>
        public Material material
        {
            get
            {
                if (m_Material == null) return null;
                if (!materialIsInstance)
                {
                    m_Material = new Material(m_Material) { name = m_Material.name + " (Instance)" };
                    materialIsInstance = true;
                }
                return m_Material;
            }
            set
            {
                m_Material = value;
                materialIsInstance = true;
            }
        }

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public int sortingLayerID
        {
            get => m_SortingLayerID;
            set => m_SortingLayerID = value;
        }

        public bool receiveShadows
        {
            get => m_ReceiveShadows;
            set => m_ReceiveShadows = value;
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => m_CastShadows;
            set => m_CastShadows = value;
        }

        /// <summary>The world-space box around what the renderer would draw.</summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>The box around the given local points after the transform places them in the world.</summary>
        internal Bounds BoundsOfLocalPoints(IEnumerable<Vector3> points, bool alreadyWorld)
        {
            bool any = false;
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (Vector3 p in points)
            {
                Vector3 w = alreadyWorld ? p : transform.TransformPoint(p);
                if (!any) b = new Bounds(w, Vector3.zero); else b.Encapsulate(w);
                any = true;
            }
            return b;
        }

        /// <summary>Fills <paramref name="properties"/> with this renderer's block (empty when none was set).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            if (propertyBlock == null) properties.Clear();
            else properties.CopyFrom(propertyBlock);
        }

        /// <summary>Keeps a copy of <paramref name="properties"/>; null removes the block.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                propertyBlock = null;
                return;
            }
            propertyBlock ??= new MaterialPropertyBlock();
            propertyBlock.CopyFrom(properties);
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_FlipX;
        [SerializeField] private bool m_FlipY;
        [SerializeField] private SpriteDrawMode m_DrawMode;
        [SerializeField] private Vector2 m_Size = Vector2.one;
        [SerializeField] private SpriteTileMode m_TileMode;
        [SerializeField] private float m_AdaptiveModeThreshold = 0.5f;
        [SerializeField] private SpriteMaskInteraction m_MaskInteraction;
        [SerializeField] private SpriteSortPoint m_SpriteSortPoint;

        public SpriteRenderer()
        {
            sharedMaterial = DefaultSpriteMaterial;
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
        }

        /// <summary>In Simple draw mode, setting a sprite also sets size to the sprite's size, as Unity does.</summary>
        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                m_Sprite = value;
                if (m_DrawMode == SpriteDrawMode.Simple && value != null) m_Size = value.bounds.size;
            }
        }

        public Color color { get => m_Color; set => m_Color = value; }
        public bool flipX { get => m_FlipX; set => m_FlipX = value; }
        public bool flipY { get => m_FlipY; set => m_FlipY = value; }
        public SpriteDrawMode drawMode { get => m_DrawMode; set => m_DrawMode = value; }

        /// <summary>The drawn size in Sliced and Tiled modes.</summary>
        public Vector2 size { get => m_Size; set => m_Size = value; }

        public SpriteTileMode tileMode { get => m_TileMode; set => m_TileMode = value; }
        public float adaptiveModeThreshold { get => m_AdaptiveModeThreshold; set => m_AdaptiveModeThreshold = value; }
        public SpriteMaskInteraction maskInteraction { get => m_MaskInteraction; set => m_MaskInteraction = value; }
        public SpriteSortPoint spriteSortPoint { get => m_SpriteSortPoint; set => m_SpriteSortPoint = value; }

        internal override Bounds WorldBounds()
        {
            if (m_Sprite == null) return base.WorldBounds();
            Bounds local = m_Sprite.bounds;
            Vector2 center = local.center;
            Vector2 extents = local.extents;
            if (m_DrawMode != SpriteDrawMode.Simple)
            {
                // Sliced and tiled sprites are stretched to size around the pivot.
                Vector2 pivot01 = new Vector2(m_Sprite.pivot.x / m_Sprite.rect.width, m_Sprite.pivot.y / m_Sprite.rect.height);
                extents = m_Size * 0.5f;
                center = new Vector2((0.5f - pivot01.x) * m_Size.x, (0.5f - pivot01.y) * m_Size.y);
            }
            if (m_FlipX) center.x = -center.x;
            if (m_FlipY) center.y = -center.y;
            return BoundsOfLocalPoints(new Vector3[]
            {
                new Vector3(center.x - extents.x, center.y - extents.y, 0f),
                new Vector3(center.x + extents.x, center.y - extents.y, 0f),
                new Vector3(center.x + extents.x, center.y + extents.y, 0f),
                new Vector3(center.x - extents.x, center.y + extents.y, 0f),
            }, false);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [SerializeField] private Color m_StartColor = Color.white;
        [SerializeField] private Color m_EndColor = Color.white;
        [SerializeField] private float m_StartWidth = 1f;
        [SerializeField] private float m_EndWidth = 1f;
        [SerializeField] private float m_WidthMultiplier = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_UseWorldSpace = true;
        [SerializeField] private int m_NumCapVertices;
        [SerializeField] private int m_NumCornerVertices;
        [SerializeField] private LineTextureMode m_TextureMode;

        /// <summary>Growing keeps the existing points and adds points at the origin.</summary>
        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError($"LineRenderer.SetPosition index out of bounds! ({index} of {m_Positions.Length})", this);
                return;
            }
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index) => index >= 0 && index < m_Positions.Length ? m_Positions[index] : Vector3.zero;

        public Color startColor { get => m_StartColor; set => m_StartColor = value; }
        public Color endColor { get => m_EndColor; set => m_EndColor = value; }
        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public int numCapVertices { get => m_NumCapVertices; set => m_NumCapVertices = Math.Max(0, value); }
        public int numCornerVertices { get => m_NumCornerVertices; set => m_NumCornerVertices = Math.Max(0, value); }
        public LineTextureMode textureMode { get => m_TextureMode; set => m_TextureMode = value; }

        /// <summary>
        /// The box covers only the points, leaving out the line's width and cap or corner vertices,
        /// whereas Unity's LineRenderer bounds enclose the drawn mesh, width included.
        /// </summary>
        internal override Bounds WorldBounds() =>
            m_Positions.Length == 0 ? base.WorldBounds() : BoundsOfLocalPoints(m_Positions, m_UseWorldSpace);
    }
}
