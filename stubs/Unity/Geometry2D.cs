// Stand-in for the Unity engine: the 2D shape geometry behind the Physics2D stand-in (overlap, distance, sweep).
using System;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// A convex 2D shape in world space: a core (one point, a segment of two points, or a convex polygon
    /// of three or more points in order) grown by a radius. A circle is a point with a radius, a capsule a
    /// segment with a radius, a box a four-point polygon with no radius.
    /// </summary>
    internal readonly struct Shape2D
    {
        internal readonly Vector2[] points;
        internal readonly float radius;

        internal Shape2D(Vector2[] points, float radius)
        {
            this.points = points;
            this.radius = radius < 0f ? 0f : radius;
        }

        internal Shape2D Translated(Vector2 delta)
        {
            Vector2[] moved = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++) moved[i] = points[i] + delta;
            return new Shape2D(moved, radius);
        }

        internal void GetAabb(out Vector2 min, out Vector2 max)
        {
            min = points[0];
            max = points[0];
            for (int i = 1; i < points.Length; i++)
            {
                min = new Vector2(Math.Min(min.x, points[i].x), Math.Min(min.y, points[i].y));
                max = new Vector2(Math.Max(max.x, points[i].x), Math.Max(max.y, points[i].y));
            }
            min -= new Vector2(radius, radius);
            max += new Vector2(radius, radius);
        }
    }

    internal static class Geometry2D
    {
        /// <summary>Shapes closer than this count as touching, hence overlapping.</summary>
        internal const float OverlapTolerance = 1e-6f;

        /// <summary>A sweep stops when the gap left is smaller than this.</summary>
        private const float CastSkin = 1e-4f;

        private const int MaxSweepSteps = 1000;

        internal static bool Overlaps(in Shape2D a, in Shape2D b) => Distance(a, b, out _, out _, out _) <= OverlapTolerance;

        /// <summary>
        /// Signed distance between two shapes (negative when they overlap, by the depth of the overlap).
        /// pointA lies on a's surface, pointB on b's; normal points from a towards b, so that
        /// pointB ≈ pointA + normal * distance.
        /// </summary>
        internal static float Distance(in Shape2D a, in Shape2D b, out Vector2 pointA, out Vector2 pointB, out Vector2 normal)
        {
            if (CoresOverlap(a.points, b.points, out float depth, out normal))
            {
                pointA = Support(a.points, normal) + normal * a.radius;
                pointB = Support(b.points, -normal) - normal * b.radius;
                return -depth - a.radius - b.radius;
            }
            float coreDistance = ClosestCorePoints(a.points, b.points, out Vector2 onA, out Vector2 onB);
            normal = coreDistance > 1e-9f ? (onB - onA) / coreDistance : Vector2.right;
            pointA = onA + normal * a.radius;
            pointB = onB - normal * b.radius;
            return coreDistance - a.radius - b.radius;
        }

        /// <summary>The point of the shape nearest to p; p itself when p is inside.</summary>
        internal static Vector2 ClosestPoint(in Shape2D shape, Vector2 p)
        {
            Vector2 onCore = ClosestOnCore(shape.points, p);
            Vector2 away = p - onCore;
            float length = away.magnitude;
            if (length <= shape.radius) return p;
            return onCore + away / length * shape.radius;
        }

        /// <summary>
        /// Moves 'moving' along the unit direction up to maxDistance (conservative advancement: each step is
        /// the current gap, so it never passes through) and reports where it first touches 'target'.
        /// A shape that overlaps at the start is hit at distance 0 with the normal opposite the direction.
        /// </summary>
        internal static bool Sweep(in Shape2D moving, Vector2 direction, float maxDistance, in Shape2D target,
            out float hitDistance, out Vector2 point, out Vector2 normal)
        {
            hitDistance = 0f;
            point = Vector2.zero;
            normal = Vector2.zero;

            moving.GetAabb(out Vector2 min, out Vector2 max);
            Vector2 travel = direction * maxDistance;
            Vector2 sweptMin = new Vector2(Math.Min(min.x, min.x + travel.x), Math.Min(min.y, min.y + travel.y));
            Vector2 sweptMax = new Vector2(Math.Max(max.x, max.x + travel.x), Math.Max(max.y, max.y + travel.y));
            target.GetAabb(out Vector2 targetMin, out Vector2 targetMax);
            if (sweptMax.x < targetMin.x - CastSkin || targetMax.x < sweptMin.x - CastSkin
                || sweptMax.y < targetMin.y - CastSkin || targetMax.y < sweptMin.y - CastSkin)
            {
                return false;
            }

            float t = 0f;
            for (int step = 0; step < MaxSweepSteps; step++)
            {
                Shape2D placed = step == 0 ? moving : moving.Translated(direction * t);
                float gap = Distance(placed, target, out _, out Vector2 onTarget, out Vector2 towardsTarget);
                if (gap <= CastSkin)
                {
                    hitDistance = t;
                    point = onTarget;
                    normal = step == 0 && gap < 0f ? -direction : -towardsTarget;
                    return true;
                }
                t += gap;
                if (t > maxDistance) return false;
            }
            return false;
        }

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        private static Vector2 Centroid(Vector2[] points)
        {
            Vector2 sum = Vector2.zero;
            foreach (Vector2 p in points) sum += p;
            return sum / points.Length;
        }

        private static int EdgeCount(Vector2[] core) => core.Length < 2 ? 0 : core.Length == 2 ? 1 : core.Length;

        private static Vector2 Support(Vector2[] core, Vector2 direction)
        {
            Vector2 best = core[0];
            float bestDot = Vector2.Dot(best, direction);
            for (int i = 1; i < core.Length; i++)
            {
                float d = Vector2.Dot(core[i], direction);
                if (d > bestDot)
                {
                    bestDot = d;
                    best = core[i];
                }
            }
            return best;
        }

        private static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lengthSq = ab.sqrMagnitude;
            if (lengthSq < 1e-12f) return a;
            float t = Vector2.Dot(p - a, ab) / lengthSq;
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            return a + ab * t;
        }

        private static bool InsidePolygon(Vector2[] polygon, Vector2 p)
        {
            int sign = 0;
            for (int i = 0; i < polygon.Length; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % polygon.Length];
                float cross = Cross(b - a, p - a);
                if (Math.Abs(cross) < 1e-9f) continue;
                int s = cross > 0f ? 1 : -1;
                if (sign == 0) sign = s;
                else if (s != sign) return false;
            }
            return sign != 0;
        }

        private static Vector2 ClosestOnCore(Vector2[] core, Vector2 p)
        {
            if (core.Length == 1) return core[0];
            if (core.Length >= 3 && InsidePolygon(core, p)) return p;
            Vector2 best = core[0];
            float bestSq = float.MaxValue;
            int edges = EdgeCount(core);
            for (int i = 0; i < edges; i++)
            {
                Vector2 q = ClosestOnSegment(p, core[i], core[(i + 1) % core.Length]);
                float sq = (p - q).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = q;
                }
            }
            return best;
        }

        // For two disjoint convex cores the nearest pair joins a vertex of one to a feature of the other.
        private static float ClosestCorePoints(Vector2[] a, Vector2[] b, out Vector2 onA, out Vector2 onB)
        {
            float bestSq = float.MaxValue;
            onA = a[0];
            onB = b[0];
            foreach (Vector2 v in a)
            {
                Vector2 q = ClosestOnCore(b, v);
                float sq = (q - v).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    onA = v;
                    onB = q;
                }
            }
            foreach (Vector2 v in b)
            {
                Vector2 q = ClosestOnCore(a, v);
                float sq = (q - v).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    onA = q;
                    onB = v;
                }
            }
            return (float)Math.Sqrt(bestSq);
        }

        // Separating-axis test on the cores. The axes are the edge normals and edge directions of both
        // cores and the line between their centres, which covers points and segments as well as polygons.
        // On overlap, normal is the direction (from a towards b) of the shortest push that separates them.
        private static bool CoresOverlap(Vector2[] a, Vector2[] b, out float depth, out Vector2 normal)
        {
            depth = float.MaxValue;
            normal = Vector2.right;
            bool tested = false;
            for (int side = 0; side < 2; side++)
            {
                Vector2[] core = side == 0 ? a : b;
                int edges = EdgeCount(core);
                for (int i = 0; i < edges; i++)
                {
                    Vector2 edge = core[(i + 1) % core.Length] - core[i];
                    if (!TestAxis(a, b, new Vector2(-edge.y, edge.x), ref depth, ref normal, ref tested)) return false;
                    if (!TestAxis(a, b, edge, ref depth, ref normal, ref tested)) return false;
                }
            }
            if (!TestAxis(a, b, Centroid(b) - Centroid(a), ref depth, ref normal, ref tested)) return false;
            if (!tested)
            {
                depth = 0f;
                normal = Vector2.right;
            }
            return true;
        }

        private static bool TestAxis(Vector2[] a, Vector2[] b, Vector2 axis, ref float depth, ref Vector2 normal, ref bool tested)
        {
            float length = axis.magnitude;
            if (length < 1e-9f) return true;
            axis /= length;
            Project(a, axis, out float minA, out float maxA);
            Project(b, axis, out float minB, out float maxB);
            if (maxA < minB || maxB < minA) return false;
            tested = true;
            float pushForward = maxA - minB;
            float pushBack = maxB - minA;
            if (pushForward <= pushBack)
            {
                if (pushForward < depth)
                {
                    depth = pushForward;
                    normal = axis;
                }
            }
            else if (pushBack < depth)
            {
                depth = pushBack;
                normal = -axis;
            }
            return true;
        }

        private static void Project(Vector2[] core, Vector2 axis, out float min, out float max)
        {
            min = max = Vector2.Dot(core[0], axis);
            for (int i = 1; i < core.Length; i++)
            {
                float d = Vector2.Dot(core[i], axis);
                if (d < min) min = d;
                if (d > max) max = d;
            }
        }
    }
}
