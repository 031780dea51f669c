// Stand-in for the Unity engine: Rigidbody2D, moved by the physics step (no forces, no gravity, no collision response).
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    /// <summary>
    /// A 2D body. Each physics step a simulated, non-static body goes to its pending MovePosition target, or
    /// else moves by linearVelocity (and turns by angularVelocity unless freezeRotation), writing its
    /// transform. Gravity is zero (a top-down game) and bodies pass through each other.
    /// </summary>
    public sealed class Rigidbody2D : Component
    {
        [SerializeField] private RigidbodyType2D m_BodyType = RigidbodyType2D.Dynamic;
        [SerializeField] private bool m_Simulated = true;
        [SerializeField] private float m_GravityScale = 1f;
        [SerializeField] private bool m_FreezeRotation;
        [NonSerialized] private Vector2 velocity;
        [NonSerialized] private float angularSpeed;
        [NonSerialized] private bool hasPendingMove;
        [NonSerialized] private Vector2 pendingMove;

        public Rigidbody2D()
        {
            Physics2D.Register(this);
        }

        /// <summary>The body's position: its transform's x and y. Setting it moves the transform now (a teleport: a pending MovePosition is dropped).</summary>
        public Vector2 position
        {
            get => transform.position;
            set
            {
                hasPendingMove = false;
                Transform t = transform;
                t.position = new Vector3(value.x, value.y, t.position.z);
            }
        }

        /// <summary>The body's angle in degrees about z. Setting it turns the transform now.</summary>
        public float rotation
        {
            get => transform.eulerAngles.z;
            set
            {
                Transform t = transform;
                Vector3 euler = t.eulerAngles;
                t.rotation = Quaternion.Euler(euler.x, euler.y, value);
            }
        }

        public Vector2 linearVelocity
        {
            get => velocity;
            set => velocity = value;
        }

        /// <summary>Degrees per second.</summary>
        public float angularVelocity
        {
            get => angularSpeed;
            set => angularSpeed = value;
        }

        public RigidbodyType2D bodyType
        {
            get => m_BodyType;
            set
            {
                m_BodyType = value;
                if (value == RigidbodyType2D.Static)
                {
                    velocity = Vector2.zero;
                    angularSpeed = 0f;
                }
            }
        }

        /// <summary>When false the body and its colliders are out of the simulation: no moves, queries or contacts.</summary>
        public bool simulated
        {
            get => m_Simulated;
            set => m_Simulated = value;
        }

        /// <summary>Kept as set; gravity is zero here, so it has no effect.</summary>
        public float gravityScale
        {
            get => m_GravityScale;
            set => m_GravityScale = value;
        }

        public bool freezeRotation
        {
            get => m_FreezeRotation;
            set => m_FreezeRotation = value;
        }

        /// <summary>Moves the body to position at the next physics step (the last call before it wins).</summary>
        public void MovePosition(Vector2 position)
        {
            pendingMove = position;
            hasPendingMove = true;
        }

        internal void Advance(float deltaTime)
        {
            GameObject go = gameObject;
            bool moves = !destroyed && !ReferenceEquals(go, null) && go.activeInHierarchy
                && m_Simulated && m_BodyType != RigidbodyType2D.Static;
            if (!moves)
            {
                hasPendingMove = false;
                return;
            }
            if (hasPendingMove)
            {
                hasPendingMove = false;
                transform.position = new Vector3(pendingMove.x, pendingMove.y, transform.position.z);
            }
            else if (velocity.x != 0f || velocity.y != 0f)
            {
                position = position + velocity * deltaTime;
            }
            if (angularSpeed != 0f && !m_FreezeRotation)
            {
                rotation = rotation + angularSpeed * deltaTime;
            }
        }
    }
}
