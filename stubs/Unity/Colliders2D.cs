// Stand-in for the Unity engine: the 2D colliders (Collider2D, CircleCollider2D, BoxCollider2D, CapsuleCollider2D).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum CapsuleDirection2D { Vertical, Horizontal }

    /// <summary>
    /// A 2D collider. Its shape is in world space: the offset and the shape's size are taken through the
    /// transform's position, rotation (z) and scale. The base class alone is a point at the offset.
    /// </summary>
    public class Collider2D : Behaviour
    {
        [SerializeField] private bool m_IsTrigger;
        [SerializeField] private Vector2 m_Offset = Vector2.zero;

        public Collider2D()
        {
            Physics2D.Register(this);
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        public Vector2 offset
        {
            get => m_Offset;
            set => m_Offset = value;
        }

        /// <summary>The nearest Rigidbody2D on this GameObject or a parent; null when there is none.</summary>
        public Rigidbody2D attachedRigidbody
        {
            get
            {
                if (ReferenceEquals(gameObject, null)) return null;
                for (Transform t = transform; !ReferenceEquals(t, null); t = t.parentTransform)
                {
                    Rigidbody2D body = t.gameObject.GetComponent<Rigidbody2D>();
                    if (!ReferenceEquals(body, null)) return body;
                }
                return null;
            }
        }

        /// <summary>The world-space axis-aligned box around the shape (no depth).</summary>
        public Bounds bounds
        {
            get
            {
                GetShape().GetAabb(out Vector2 min, out Vector2 max);
                Vector2 center = (min + max) * 0.5f;
                Vector2 size = max - min;
                return new Bounds(new Vector3(center.x, center.y, transform.position.z), new Vector3(size.x, size.y, 0f));
            }
        }

        /// <summary>The point on this collider nearest to position; position itself when it is inside.</summary>
        public Vector2 ClosestPoint(Vector2 position) => Geometry2D.ClosestPoint(GetShape(), position);

        /// <summary>
        /// Distance to another collider (negative when they overlap). Not valid, as in Unity, when either
        /// collider is missing or out of the simulation (disabled, inactive, or on a body not simulated).
        /// </summary>
        public ColliderDistance2D Distance(Collider2D collider)
        {
            if (collider == null || !Physics2D.InSimulation(this) || !Physics2D.InSimulation(collider))
            {
                return default;
            }
            float distance = Geometry2D.Distance(GetShape(), collider.GetShape(), out Vector2 pointA, out Vector2 pointB, out Vector2 normal);
            return new ColliderDistance2D(pointA, pointB, normal, distance);
        }

        /// <summary>
        /// Sweeps this collider's shape along direction for up to distance and fills results with the other
        /// colliders it would touch, nearest first (those already overlapping at distance 0). Itself and
        /// colliders on the same Rigidbody2D are skipped. Returns the number of results written.
        /// </summary>
        public int Cast(Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
        {
            if (results == null || results.Length == 0 || !Physics2D.InSimulation(this)) return 0;
            Vector2 unit = direction.normalized;
            float maxDistance = float.IsNaN(distance) || distance < 0f ? 0f : Math.Min(distance, Physics2D.MaxCastDistance);
            Shape2D shape = GetShape();
            Rigidbody2D ownBody = attachedRigidbody;

            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            foreach (Collider2D other in Physics2D.LiveColliders())
            {
                if (ReferenceEquals(other, this) || !contactFilter.Accepts(other)) continue;
                if (!ReferenceEquals(ownBody, null) && ReferenceEquals(other.attachedRigidbody, ownBody)) continue;
                if (Geometry2D.Sweep(shape, unit, maxDistance, other.GetShape(), out float hitDistance, out Vector2 point, out Vector2 normal))
                {
                    float fraction = maxDistance > 0f ? hitDistance / maxDistance : 0f;
                    hits.Add(new RaycastHit2D(other, point, normal, hitDistance, fraction));
                }
            }
            // List.Sort is not stable: ties go by creation order (instance ids grow with it), so runs repeat exactly.
            hits.Sort((x, y) =>
            {
                int byDistance = x.distance.CompareTo(y.distance);
                return byDistance != 0 ? byDistance : x.collider.instanceId.CompareTo(y.collider.instanceId);
            });
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        internal Matrix4x4 WorldMatrix => transform.localToWorldMatrix;

        /// <summary>The collider's shape in world space.</summary>
        internal virtual Shape2D GetShape() => new Shape2D(new[] { (Vector2)WorldMatrix.MultiplyPoint(m_Offset) }, 0f);
    }

    public sealed class CircleCollider2D : Collider2D
    {
        [SerializeField] private float m_Radius = 0.5f;

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        // The radius grows with the larger of the x and y scales.
        internal override Shape2D GetShape()
        {
            Vector3 scale = transform.lossyScale;
            float worldRadius = Math.Abs(m_Radius) * Math.Max(Math.Abs(scale.x), Math.Abs(scale.y));
            return new Shape2D(new[] { (Vector2)WorldMatrix.MultiplyPoint(offset) }, worldRadius);
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        [SerializeField] private Vector2 m_Size = Vector2.one;

        public Vector2 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        // The four corners taken through the transform: an oriented box (a parallelogram under skew).
        internal override Shape2D GetShape()
        {
            Matrix4x4 m = WorldMatrix;
            Vector2 o = offset;
            float hx = Math.Abs(m_Size.x) * 0.5f;
            float hy = Math.Abs(m_Size.y) * 0.5f;
            return new Shape2D(new Vector2[]
            {
                m.MultiplyPoint(new Vector3(o.x - hx, o.y - hy, 0f)),
                m.MultiplyPoint(new Vector3(o.x + hx, o.y - hy, 0f)),
                m.MultiplyPoint(new Vector3(o.x + hx, o.y + hy, 0f)),
                m.MultiplyPoint(new Vector3(o.x - hx, o.y + hy, 0f)),
            }, 0f);
        }
    }

    public sealed class CapsuleCollider2D : Collider2D
    {
        [SerializeField] private Vector2 m_Size = new Vector2(0.5f, 1f);
        [SerializeField] private CapsuleDirection2D m_Direction = CapsuleDirection2D.Vertical;

        public Vector2 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        public CapsuleDirection2D direction
        {
            get => m_Direction;
            set => m_Direction = value;
        }

        // A segment along the capsule's direction with the radius of half its width; a circle when the
        // capsule is no longer than it is wide.
        internal override Shape2D GetShape()
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            float width = Math.Abs(m_Size.x * scale.x);
            float height = Math.Abs(m_Size.y * scale.y);
            Vector2 center = WorldMatrix.MultiplyPoint(offset);
            bool vertical = m_Direction == CapsuleDirection2D.Vertical;
            float radius = (vertical ? width : height) * 0.5f;
            float halfSegment = Math.Max(0f, (vertical ? height : width) * 0.5f - radius);
            if (halfSegment <= 0f)
            {
                return new Shape2D(new[] { center }, radius);
            }
            Vector2 axis = ((Vector2)(t.rotation * (vertical ? Vector3.up : Vector3.right))).normalized;
            return new Shape2D(new[] { center - axis * halfSegment, center + axis * halfSegment }, radius);
        }
    }
}
