using UnityEngine;

namespace TopDown.Core
{
    /// <summary>
    /// The room's horizontal play area (world X/Y allowed to move in), published by
    /// <see cref="PlayAreaBounds"/> from a 2D collider on that GameObject.
    /// Expects an axis-aligned 2D collider with zero rotation (AABB). Vertical (Z) is not restricted.
    /// </summary>
    public static class PlayArea
    {
        /// <summary>True once a bounds collider has published the area.</summary>
        public static bool HasBounds { get; private set; }

        /// <summary>World-space X/Y play rectangle (Z is ignored). Valid only when <see cref="HasBounds"/>.</summary>
        public static Rect Bounds { get; private set; }

        /// <summary>Publishes the world X/Y rectangle of an axis-aligned play-area bounds collider.</summary>
        public static void SetBounds(Bounds worldBounds)
        {
            // The Rect origin is the bounds minimum. For example, min (-5, -3) and size (10, 6)
            // give xMax 5 and yMax 3. The Z extent is dropped.
            Bounds = new Rect(worldBounds.min.x, worldBounds.min.y, worldBounds.size.x, worldBounds.size.y);
            HasBounds = true;
        }

        public static void Clear()
        {
            // Bounds keeps its last value, so callers must check HasBounds before trusting it.
            HasBounds = false;
        }

        /// <summary>
        /// Clamps an XY point into the play area with optional inset. World Z is preserved by the caller (do not pass Z).
        /// Returns the point unchanged when no bounds are set.
        /// </summary>
        public static Vector2 Clamp(Vector2 point, float inset = 0f)
        {
            if (!HasBounds)
            {
                return point;
            }

            // A positive inset shrinks each side. For example, an x range of -5..5 with inset 1
            // becomes -4..4.
            float minX = Bounds.xMin + inset;
            float maxX = Bounds.xMax - inset;
            float minY = Bounds.yMin + inset;
            float maxY = Bounds.yMax - inset;

            // Collapse onto the center when an inset would make a range inverted (very small
            // colliders, or very small arenas) instead of letting Mathf.Clamp's min>max UB decide.
            if (minX > maxX)
            {
                // For example, an x range of 0..1 with inset 1 gives 1 > 0, so both limits become
                // 0.5.
                minX = maxX = (minX + maxX) * 0.5f;
            }

            if (minY > maxY)
            {
                minY = maxY = (minY + maxY) * 0.5f;
            }

            return new Vector2(
                Mathf.Clamp(point.x, minX, maxX),
                Mathf.Clamp(point.y, minY, maxY));
        }
    }
}
