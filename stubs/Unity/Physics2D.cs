// Stand-in for the Unity engine: Physics2D queries, the physics step with trigger/collision messages, and the query result types.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Physics2D
    {
        public const int AllLayers = ~0;

        /// <summary>Stand-in limit for casts of unbounded distance.</summary>
        internal const float MaxCastDistance = 100000f;

        /// <summary>Whether the layer-mask queries (OverlapCircle*, with an int mask) return trigger colliders.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        // Every collider and body in creation order; destroyed ones are dropped at each step.
        internal static readonly List<Collider2D> colliders = new List<Collider2D>();
        internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        private static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        private static List<Contact> contacts = new List<Contact>();

        // ---- queries ----

        /// <summary>The first collider (in creation order) overlapping the circle, or null.</summary>
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = AllLayers)
        {
            Shape2D circle = Circle(point, radius);
            foreach (Collider2D c in LiveColliders())
            {
                if (MaskAccepts(c, layerMask) && Geometry2D.Overlaps(c.GetShape(), circle)) return c;
            }
            return null;
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results)
        {
            Shape2D circle = Circle(point, radius);
            return Collect(results, c => contactFilter.Accepts(c) && Geometry2D.Overlaps(c.GetShape(), circle));
        }

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = AllLayers)
        {
            Shape2D circle = Circle(point, radius);
            return Collect(results, c => MaskAccepts(c, layerMask) && Geometry2D.Overlaps(c.GetShape(), circle));
        }

        /// <summary>The colliders (other than itself) that overlap the given collider; none when it is out of the simulation.</summary>
        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, Collider2D[] results)
        {
            if (collider == null || !InSimulation(collider)) return 0;
            Shape2D shape = collider.GetShape();
            return Collect(results, c => !ReferenceEquals(c, collider) && contactFilter.Accepts(c) && Geometry2D.Overlaps(c.GetShape(), shape));
        }

        /// <summary>Stops (or restores) contacts and their messages between the two colliders. Queries are not affected.</summary>
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            (int, int) key = Key(collider1, collider2);
            if (ignore) ignoredPairs.Add(key);
            else ignoredPairs.Remove(key);
        }

        private static Shape2D Circle(Vector2 point, float radius) => new Shape2D(new[] { point }, radius);

        private static bool MaskAccepts(Collider2D c, int layerMask) =>
            (layerMask & (1 << c.gameObject.layer)) != 0 && (queriesHitTriggers || !c.isTrigger);

        private static int Collect(Collider2D[] results, Func<Collider2D, bool> accepts)
        {
            if (results == null) return 0;
            int count = 0;
            foreach (Collider2D c in LiveColliders())
            {
                if (count >= results.Length) break;
                if (accepts(c)) results[count++] = c;
            }
            return count;
        }

        // ---- registry ----

        internal static void Register(Collider2D collider) => colliders.Add(collider);

        internal static void Register(Rigidbody2D body) => bodies.Add(body);

        /// <summary>
        /// Whether a collider takes part in physics: not destroyed, enabled, on a GameObject active in the
        /// hierarchy (prefab templates are not), and not on a Rigidbody2D that is not simulated.
        /// </summary>
        internal static bool InSimulation(Collider2D c)
        {
            if (ReferenceEquals(c, null) || c.destroyed || !c.enabled) return false;
            GameObject go = c.gameObject;
            if (ReferenceEquals(go, null) || go.destroyed || !go.activeInHierarchy) return false;
            Rigidbody2D body = c.attachedRigidbody;
            return ReferenceEquals(body, null) || body.simulated;
        }

        internal static List<Collider2D> LiveColliders()
        {
            List<Collider2D> live = new List<Collider2D>();
            foreach (Collider2D c in colliders)
            {
                if (InSimulation(c)) live.Add(c);
            }
            return live;
        }

        private static (int, int) Key(Collider2D a, Collider2D b)
        {
            int x = a.instanceId, y = b.instanceId;
            return x < y ? (x, y) : (y, x);
        }

        private static bool IsGone(Object o) => ReferenceEquals(o, null) || o.destroyed || (o is Component c && (ReferenceEquals(c.gameObject, null) || c.gameObject.destroyed));

        internal static void Clear()
        {
            colliders.Clear();
            bodies.Clear();
            ignoredPairs.Clear();
            contacts = new List<Contact>();
            queriesHitTriggers = true;
        }

        private static void Purge()
        {
            HashSet<int> gone = new HashSet<int>();
            colliders.RemoveAll(c =>
            {
                if (!IsGone(c)) return false;
                gone.Add(c.instanceId);
                return true;
            });
            bodies.RemoveAll(IsGone);
            if (gone.Count > 0) ignoredPairs.RemoveWhere(k => gone.Contains(k.Item1) || gone.Contains(k.Item2));
        }

        // ---- the physics step ----

        private sealed class Contact
        {
            internal (int, int) key;
            internal Collider2D a, b;
            internal Rigidbody2D bodyA, bodyB;
            internal bool trigger;
        }

        internal static void Step()
        {
            Purge();
            float deltaTime = Time.fixedDeltaTime;
            foreach (Rigidbody2D body in bodies.ToArray()) body.Advance(deltaTime);
            UpdateContacts();
        }

        // Unity's pairing rule: triggers need a non-static Rigidbody2D on at least one side; solid colliders
        // need a Dynamic one (a Kinematic body only touches Dynamic ones).
        // DESIGN.md's rule: a pair touches when at least one of the two has a Rigidbody2D.
        private static bool CanTouch(Rigidbody2D a, Rigidbody2D b, bool trigger) => !ReferenceEquals(a, null) || !ReferenceEquals(b, null);

        private static void UpdateContacts()
        {
            List<Collider2D> live = LiveColliders();
            int n = live.Count;
            Rigidbody2D[] liveBodies = new Rigidbody2D[n];
            Shape2D[] shapes = new Shape2D[n];
            Vector2[] mins = new Vector2[n], maxs = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                liveBodies[i] = live[i].attachedRigidbody;
                shapes[i] = live[i].GetShape();
                shapes[i].GetAabb(out mins[i], out maxs[i]);
            }

            List<Contact> next = new List<Contact>();
            Dictionary<(int, int), Contact> nextByKey = new Dictionary<(int, int), Contact>();
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    Rigidbody2D bodyA = liveBodies[i], bodyB = liveBodies[j];
                    if (!ReferenceEquals(bodyA, null) && ReferenceEquals(bodyA, bodyB)) continue;
                    bool trigger = live[i].isTrigger || live[j].isTrigger;
                    if (!CanTouch(bodyA, bodyB, trigger)) continue;
                    if (maxs[i].x < mins[j].x - Geometry2D.OverlapTolerance || maxs[j].x < mins[i].x - Geometry2D.OverlapTolerance
                        || maxs[i].y < mins[j].y - Geometry2D.OverlapTolerance || maxs[j].y < mins[i].y - Geometry2D.OverlapTolerance) continue;
                    (int, int) key = Key(live[i], live[j]);
                    if (ignoredPairs.Contains(key) || !Geometry2D.Overlaps(shapes[i], shapes[j])) continue;
                    Contact contact = new Contact { key = key, a = live[i], b = live[j], bodyA = bodyA, bodyB = bodyB, trigger = trigger };
                    next.Add(contact);
                    nextByKey[key] = contact;
                }
            }

            List<Contact> previous = contacts;
            Dictionary<(int, int), Contact> previousByKey = new Dictionary<(int, int), Contact>();
            foreach (Contact c in previous) previousByKey[c.key] = c;
            contacts = next;

            foreach (Contact old in previous)
            {
                if (!nextByKey.TryGetValue(old.key, out Contact now) || now.trigger != old.trigger)
                {
                    Dispatch(old, old.trigger ? "OnTriggerExit2D" : "OnCollisionExit2D");
                }
            }
            foreach (Contact now in next)
            {
                bool kept = previousByKey.TryGetValue(now.key, out Contact old) && old.trigger == now.trigger;
                if (now.trigger) Dispatch(now, kept ? "OnTriggerStay2D" : "OnTriggerEnter2D");
                else Dispatch(now, kept ? "OnCollisionStay2D" : "OnCollisionEnter2D");
            }
        }

        // Each side hears about the other: the scripts on its collider's GameObject and, when different, on
        // its Rigidbody2D's GameObject. Disabled scripts hear too (as in Unity); destroyed ones and inactive
        // GameObjects do not.
        private static void Dispatch(Contact contact, string message)
        {
            object forA = contact.trigger ? (object)contact.b : new Collision2D(contact.b, contact.a, contact.bodyB, contact.bodyA);
            object forB = contact.trigger ? (object)contact.a : new Collision2D(contact.a, contact.b, contact.bodyA, contact.bodyB);
            SendToSide(contact.a, contact.bodyA, message, forA);
            SendToSide(contact.b, contact.bodyB, message, forB);
        }

        private static void SendToSide(Collider2D self, Rigidbody2D body, string message, object argument)
        {
            GameObject own = self.gameObject;
            Deliver(own, message, argument);
            GameObject bodyObject = ReferenceEquals(body, null) ? null : body.gameObject;
            if (!ReferenceEquals(bodyObject, null) && !ReferenceEquals(bodyObject, own)) Deliver(bodyObject, message, argument);
        }

        private static void Deliver(GameObject go, string message, object argument)
        {
            if (ReferenceEquals(go, null) || go.destroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour behaviour && !behaviour.destroyed) Engine.Send(behaviour, message, argument);
            }
        }
    }

    /// <summary>Which colliders a query returns: by layer mask (when useLayerMask) and whether triggers count.</summary>
    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        /// <summary>Kept as set; the stand-in does not filter by depth.</summary>
        public bool useDepth;
        public LayerMask layerMask;

        internal bool Accepts(Collider2D c) =>
            (useTriggers || !c.isTrigger) && (!useLayerMask || (layerMask.value & (1 << c.gameObject.layer)) != 0);
    }

    public struct RaycastHit2D
    {
        private readonly Collider2D m_Collider;
        private readonly Vector2 m_Point;
        private readonly Vector2 m_Normal;
        private readonly float m_Distance;
        private readonly float m_Fraction;

        internal RaycastHit2D(Collider2D collider, Vector2 point, Vector2 normal, float distance, float fraction)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
            m_Fraction = fraction;
        }

        public Collider2D collider => m_Collider;
        public Vector2 point => m_Point;
        /// <summary>The hit surface's normal, pointing back towards the cast shape.</summary>
        public Vector2 normal => m_Normal;
        public float distance => m_Distance;
        /// <summary>distance as a fraction of the cast's distance.</summary>
        public float fraction => m_Fraction;
        public Rigidbody2D rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        /// <summary>The hit Rigidbody2D's transform, or the collider's when it has no body.</summary>
        public Transform transform
        {
            get
            {
                Rigidbody2D body = rigidbody;
                if (body != null) return body.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }

        public static implicit operator bool(RaycastHit2D hit) => hit.m_Collider != null;
    }

    /// <summary>The result of Collider2D.Distance: negative distance when overlapped; normal points from pointA towards pointB.</summary>
    public struct ColliderDistance2D
    {
        private readonly Vector2 m_PointA;
        private readonly Vector2 m_PointB;
        private readonly Vector2 m_Normal;
        private readonly float m_Distance;

        internal ColliderDistance2D(Vector2 pointA, Vector2 pointB, Vector2 normal, float distance)
        {
            m_PointA = pointA;
            m_PointB = pointB;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Vector2 pointA => m_PointA;
        public Vector2 pointB => m_PointB;
        public Vector2 normal => m_Normal;
        public float distance => m_Distance;
        public bool isOverlapped => m_Distance < 0f;
    }

    /// <summary>What OnCollision*2D receives: collider is the other one, otherCollider the receiver's own.</summary>
    public class Collision2D
    {
        internal Collision2D(Collider2D collider, Collider2D otherCollider, Rigidbody2D rigidbody, Rigidbody2D otherRigidbody)
        {
            this.collider = collider;
            this.otherCollider = otherCollider;
            this.rigidbody = rigidbody;
            this.otherRigidbody = otherRigidbody;
            Vector2 theirs = ReferenceEquals(rigidbody, null) ? Vector2.zero : rigidbody.linearVelocity;
            Vector2 ours = ReferenceEquals(otherRigidbody, null) ? Vector2.zero : otherRigidbody.linearVelocity;
            relativeVelocity = theirs - ours;
        }

        public Collider2D collider { get; }
        public Collider2D otherCollider { get; }
        public Rigidbody2D rigidbody { get; }
        public Rigidbody2D otherRigidbody { get; }
        /// <summary>The other body's velocity minus this one's.</summary>
        public Vector2 relativeVelocity { get; }
        /// <summary>The other Rigidbody2D's GameObject, or the other collider's when it has no body.</summary>
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider != null ? collider.gameObject : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
    }
}
