/*
 * Moves an enemy toward the player, or toward targetOverride, on each physics step through
 * Rigidbody2D.MovePosition. It can optionally steer through EnemyObstacleAvoidance2D and clamp its
 * position into the play area. Any collision or trigger contact with an object on playerLayers
 * that carries an IDamageable deals one hit.
 */
using UnityEngine;
using TopDown.Core;

namespace TopDown.Enemies
{
    [RequireComponent(typeof(Rigidbody2D))]
    public class EnemySimpleChase : MonoBehaviour
    {
        [SerializeField] private float moveSpeed = 3.5f;
        [SerializeField] private float stoppingDistance = 0.05f;
        [SerializeField] private LayerMask playerLayers;
        [Tooltip("Clamp movement to the arena play area (kinematic bodies ignore the static walls).")]
        [SerializeField] private bool clampToPlayArea = true;
        [SerializeField] private float playAreaInset = 0.5f;
        [SerializeField] private Transform targetOverride;

        private Rigidbody2D cachedRigidbody2D;
        private EnemyObstacleAvoidance2D obstacleAvoidance;
        private Transform targetTransform;

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("EnemySimpleChase requires a Rigidbody2D.", this);
            }

            TryGetComponent(out obstacleAvoidance);
        }

        private void Start()
        {
            // Without an override, the target is the object tagged Player; if none exists yet,
            // FixedUpdate retries the lookup on each step.
            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private void FixedUpdate()
        {
            if (targetTransform == null)
            {
                targetTransform = FindPlayerTransform();
                if (targetTransform == null)
                {
                    return;
                }
            }

            var currentPosition = cachedRigidbody2D.position;
            var targetPosition = (Vector2)targetTransform.position;
            var toTarget = targetPosition - currentPosition;

            // Comparing squared lengths avoids a square root; the default threshold of 0.05
            // becomes 0.0025.
            if (toTarget.sqrMagnitude <= stoppingDistance * stoppingDistance)
            {
                return;
            }

            // The avoidance component receives the raw offset, and its returned direction is used
            // as is, so that vector's length scales the step.
            var direction = obstacleAvoidance != null
                ? obstacleAvoidance.GetAdjustedDirection(toTarget, currentPosition)
                : toTarget.normalized;

            // At speed 3.5 and a 0.02 s fixed step, the enemy moves 0.07 units per step.
            var step = direction * (moveSpeed * Time.fixedDeltaTime);
            var nextPosition = currentPosition + step;

            if (clampToPlayArea)
            {
                nextPosition = PlayArea.Clamp(nextPosition, playAreaInset);
            }

            cachedRigidbody2D.MovePosition(nextPosition);
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            TryDamageTarget(collision.collider);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryDamageTarget(other);
        }

        private void TryDamageTarget(Collider2D other)
        {
            // Layer 8, for example, tests bit 256 of the mask; contacts on layers outside the mask
            // are ignored.
            if ((playerLayers.value & (1 << other.gameObject.layer)) == 0)
            {
                return;
            }

            if (other.TryGetComponent(out IDamageable damageable))
            {
                damageable.TakeHit();
            }
        }

        private static Transform FindPlayerTransform()
        {
            var playerObject = GameObject.FindGameObjectWithTag("Player");
            return playerObject != null ? playerObject.transform : null;
        }
    }
}
