/*
 * Turns an enemy's desired movement direction into a steered one that bends around nearby
 * obstacles. When the enemy has barely moved for a while, it also adds a sideways nudge to help it
 * break free. Each call to GetAdjustedDirection normalizes the input and advances the stuck timer
 * from the distance moved since the previous call. It then adds push-away and slide-along vectors
 * from colliders found in a circle probed ahead of the enemy, and returns a unit vector. The stuck
 * timer advances by Time.fixedDeltaTime per call, so the method is meant to run once per physics
 * step.
 */
using UnityEngine;

namespace TopDown.Enemies
{
    [DisallowMultipleComponent]
    public class EnemyObstacleAvoidance2D : MonoBehaviour
    {
        /// <summary>
        /// Size of the reusable overlap buffer; colliders beyond the first 12 the probe finds are
        /// not considered in that step.
        /// </summary>
        private const int MaxObstacleHits = 12;

        [Header("Detection")]
        [SerializeField] private LayerMask obstacleLayers;
        [SerializeField] private float detectionRadius = 0.65f;
        /// <summary>
        /// How far ahead along the desired direction the probe circle is centred; negative values
        /// are treated as zero.
        /// </summary>
        [SerializeField] private float lookAheadDistance = 0.35f;
        [SerializeField] private bool ignoreTriggerColliders = true;

        [Header("Steering")]
        [SerializeField] private float avoidanceWeight = 1.15f;
        /// <summary>
        /// Strength of the sideways slide around each obstacle, relative to the straight push away
        /// from it.
        /// </summary>
        [SerializeField] private float sideStepWeight = 0.45f;

        [Header("Stuck Assist")]
        [SerializeField] private float stuckCheckDuration = 0.45f;
        /// <summary>
        /// Movement per call at or below this distance counts as standing still for the stuck
        /// timer.
        /// </summary>
        [SerializeField] private float stuckMovementEpsilon = 0.01f;
        [SerializeField] private float stuckNudgeWeight = 0.8f;

        [Header("Debug Gizmos")]
        [SerializeField] private bool drawGizmos = true;
        [SerializeField] private Color detectionGizmoColor = new Color(1f, 0.7f, 0.15f, 0.45f);
        [SerializeField] private Color avoidanceGizmoColor = new Color(0.2f, 0.9f, 1f, 0.75f);

        private readonly Collider2D[] obstacleHits = new Collider2D[MaxObstacleHits];
        private Collider2D[] ownColliders;
        private Vector2 lastDesiredDirection = Vector2.down;
        private Vector2 lastPosition;
        private Vector2 lastAdjustedDirection = Vector2.down;
        private float stuckTimer;
        /// <summary>
        /// Side the stuck nudge points to; it flips each time the enemy newly becomes stuck, so
        /// repeated stalls try alternating sides.
        /// </summary>
        private int stuckSideSign = 1;
        private bool hasLastPosition;
        private bool wasStuck;

        private void Awake()
        {
            // Cached so the probe can skip the enemy's own colliders, which the overlap query
            // would otherwise return.
            ownColliders = GetComponents<Collider2D>();
        }

        public Vector2 GetAdjustedDirection(Vector2 desiredDirection, Vector2 currentPosition)
        {
            // A zero request resets stuck tracking, so idle time never counts toward being stuck.
            if (Mathf.Approximately(desiredDirection.sqrMagnitude, 0f))
            {
                ClearStuckState(currentPosition);
                return Vector2.zero;
            }

            float desiredMagnitude = desiredDirection.magnitude;
            Vector2 normalizedDesiredDirection = desiredDirection / desiredMagnitude;
            lastDesiredDirection = normalizedDesiredDirection;

            UpdateStuckState(currentPosition);

            Vector2 avoidanceVector = GetAvoidanceVector(currentPosition, normalizedDesiredDirection);
            // The avoidance sum is not normalized and grows with the number and closeness of
            // obstacles, so it can outweigh the unit desired direction; the result is renormalized
            // below.
            Vector2 adjustedDirection = normalizedDesiredDirection + avoidanceVector * avoidanceWeight;

            if (wasStuck)
            {
                // Perpendicular to the desired direction: rotated 90 degrees counter-clockwise, or
                // clockwise when stuckSideSign is -1.
                Vector2 sideDirection = new Vector2(-normalizedDesiredDirection.y, normalizedDesiredDirection.x) * stuckSideSign;
                adjustedDirection += sideDirection * stuckNudgeWeight;
            }

            // If the pushes exactly cancel the desired direction, fall back to moving straight
            // rather than returning a zero vector.
            if (Mathf.Approximately(adjustedDirection.sqrMagnitude, 0f))
            {
                lastAdjustedDirection = normalizedDesiredDirection;
                return normalizedDesiredDirection;
            }

            lastAdjustedDirection = adjustedDirection.normalized;
            return lastAdjustedDirection;
        }

        private Vector2 GetAvoidanceVector(Vector2 currentPosition, Vector2 desiredDirection)
        {
            // With no obstacle layers or a non-positive radius there is nothing to probe.
            if (obstacleLayers.value == 0 || detectionRadius <= 0f)
            {
                return Vector2.zero;
            }

            Vector2 probePosition = currentPosition + desiredDirection * Mathf.Max(0f, lookAheadDistance);
            int hitCount = Physics2D.OverlapCircleNonAlloc(
                probePosition,
                detectionRadius,
                obstacleHits,
                obstacleLayers);

            Vector2 avoidance = Vector2.zero;

            for (int i = 0; i < hitCount; i++)
            {
                Collider2D obstacle = obstacleHits[i];

                if (obstacle == null || ShouldIgnoreObstacle(obstacle))
                {
                    continue;
                }

                // Distance is measured from the enemy, not from the probe centre, so an obstacle
                // caught by the forward probe can lie beyond detectionRadius and then contributes
                // nothing.
                Vector2 closestPoint = obstacle.ClosestPoint(currentPosition);
                Vector2 awayFromObstacle = currentPosition - closestPoint;

                // ClosestPoint gives the position itself when it lies inside the collider; the
                // bounds centre, then a sideways vector, serve as fallbacks.
                if (Mathf.Approximately(awayFromObstacle.sqrMagnitude, 0f))
                {
                    awayFromObstacle = currentPosition - (Vector2)obstacle.bounds.center;
                }

                if (Mathf.Approximately(awayFromObstacle.sqrMagnitude, 0f))
                {
                    awayFromObstacle = new Vector2(-desiredDirection.y, desiredDirection.x);
                }

                float distance = Mathf.Max(0.001f, awayFromObstacle.magnitude);
                // Linear falloff from 1 at contact to 0 at detectionRadius or beyond: with the
                // default radius 0.65, an obstacle 0.325 away gets weight 0.5.
                float proximityWeight = 1f - Mathf.Clamp01(distance / Mathf.Max(0.001f, detectionRadius));
                Vector2 directionAwayFromObstacle = awayFromObstacle / distance;
                Vector2 sideDirection = new Vector2(-directionAwayFromObstacle.y, directionAwayFromObstacle.x);

                // Choose the tangent that points along the desired direction, so the enemy slides
                // past the obstacle instead of turning back.
                if (Vector2.Dot(sideDirection, desiredDirection) < 0f)
                {
                    sideDirection = -sideDirection;
                }

                avoidance += (directionAwayFromObstacle + sideDirection * sideStepWeight) * proximityWeight;
            }

            return avoidance;
        }

        private bool ShouldIgnoreObstacle(Collider2D obstacle)
        {
            if (ignoreTriggerColliders && obstacle.isTrigger)
            {
                return true;
            }

            // If Awake has not run yet, only the trigger rule applies.
            if (ownColliders == null)
            {
                return false;
            }

            for (int i = 0; i < ownColliders.Length; i++)
            {
                if (ownColliders[i] == obstacle)
                {
                    return true;
                }
            }

            return false;
        }

        private void UpdateStuckState(Vector2 currentPosition)
        {
            if (!hasLastPosition)
            {
                ClearStuckState(currentPosition);
                return;
            }

            float movedDistance = Vector2.Distance(currentPosition, lastPosition);
            // Still time accumulates and movement drains it twice as fast. With a 0.02 s fixed
            // step and the default 0.45 s threshold, about 23 consecutive still calls mark the
            // enemy stuck.
            if (movedDistance <= stuckMovementEpsilon)
            {
                stuckTimer += Time.fixedDeltaTime;
            }
            else
            {
                stuckTimer = Mathf.Max(0f, stuckTimer - Time.fixedDeltaTime * 2f);
            }

            lastPosition = currentPosition;

            bool isStuck = stuckTimer >= stuckCheckDuration;

            // The nudge side flips only on the transition into being stuck, not on every step
            // while it lasts.
            if (isStuck && !wasStuck)
            {
                stuckSideSign *= -1;
            }

            wasStuck = isStuck;
        }

        private void ClearStuckState(Vector2 currentPosition)
        {
            lastPosition = currentPosition;
            stuckTimer = 0f;
            hasLastPosition = true;
            wasStuck = false;
        }

        /// <summary>
        /// Draws the probe from the current transform using the last desired direction, so it shows
        /// the most recent call rather than live input.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (!drawGizmos)
            {
                return;
            }

            Vector2 origin = transform.position;
            Vector2 probePosition = origin + lastDesiredDirection * Mathf.Max(0f, lookAheadDistance);

            Gizmos.color = detectionGizmoColor;
            Gizmos.DrawWireSphere(probePosition, detectionRadius);
            Gizmos.DrawLine(origin, probePosition);

            Gizmos.color = avoidanceGizmoColor;
            Gizmos.DrawLine(origin, origin + lastAdjustedDirection);
        }
    }
}
