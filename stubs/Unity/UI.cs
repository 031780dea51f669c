// Stand-in for the Unity engine and its UI package: RectTransform, Canvas, Graphic, Image on a 640x360 screen.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        /// <summary>The rectangle in its own space (pivot at the origin).</summary>
        public Rect rect
        {
            get
            {
                Rect screen = ScreenRect();
                return new Rect(-m_Pivot.x * screen.width, -m_Pivot.y * screen.height, screen.width, screen.height);
            }
        }

        /// <summary>Stand-in: the rectangle this transform covers on the 640x360 screen.</summary>
        internal Rect ScreenRect()
        {
            if (!(parent is RectTransform p) || GetComponent<Canvas>() != null)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
            Rect pr = p.ScreenRect();
            Vector2 min = new Vector2(pr.x + m_AnchorMin.x * pr.width, pr.y + m_AnchorMin.y * pr.height) + offsetMin;
            Vector2 max = new Vector2(pr.x + m_AnchorMax.x * pr.width, pr.y + m_AnchorMax.y * pr.height) + offsetMax;
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }
    }

    public static class Screen
    {
        public static int width => 640;
        public static int height => 360;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        /// <summary>
        /// The camera is ignored here, unlike Unity, which projects through it for canvases not in
        /// overlay mode.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect != null && rect.gameObject.activeInHierarchy && rect.ScreenRect().Contains(screenPoint);
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// These settings change no layout in this stub, unlike Unity, where the scaler resizes the
    /// canvas.
    /// </summary>
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : Behaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        /// <summary>
        /// Not clamped here, unlike Unity, which clamps fillAmount to 0..1.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
    }
}
