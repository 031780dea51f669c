/*
 * Plays a one-time death sequence on a target hit by a lethal shuriken. It first turns off the
 * listed behaviours and colliders, then slides the target a short distance along the hit
 * direction. After that it can hide the sprite, spawns a timed VFX instance and finally calls the
 * caller's callback. TryPlay accepts only the first request and starts FinisherRoutine, which runs
 * these steps in order. The slide moves the transform or uses Rigidbody2D.MovePosition, depending
 * on whether Awake found a rigidbody. OnDisable stops a running sequence, so the remaining steps
 * do not run.
 */
using System;
using System.Collections;
using UnityEngine;

namespace TopDown.Combat
{
    public class ShurikenFinisherDeathEffect : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField] private GameObject finisherVfxPrefab;
        [SerializeField] private float vfxLifetime = 1.25f;
        [SerializeField] private bool spawnAtHitPoint = true;
        [SerializeField] private bool alignVfxToProjectileDirection = true;
        [SerializeField] private bool hideRendererOnPlay;
        [SerializeField] private Rigidbody2D targetRigidbody;
        [SerializeField] private MonoBehaviour[] behavioursToDisable;
        [SerializeField] private Collider2D[] collidersToDisable;
        [SerializeField] private bool disableCollidersDuringEffect = true;
        [SerializeField] private float preVfxKnockbackDistance = 0.45f;
        [SerializeField] private float preVfxKnockbackDuration = 0.12f;

        /// <summary>
        /// Set by the first accepted TryPlay and not cleared anywhere here, so each component plays
        /// the sequence at most once.
        /// </summary>
        private bool hasPlayed;
        /// <summary>
        /// Kept so OnDisable can stop the sequence; cleared when the routine reaches its end.
        /// </summary>
        private Coroutine finisherRoutine;

        private void Awake()
        {
            if (targetRenderer == null)
            {
                TryGetComponent(out targetRenderer);
            }

            if (targetRigidbody == null)
            {
                TryGetComponent(out targetRigidbody);
            }

            // An empty inspector array falls back to every Collider2D on this object and its
            // children, so the lock covers the whole hierarchy.
            if (collidersToDisable == null || collidersToDisable.Length == 0)
            {
                collidersToDisable = GetComponentsInChildren<Collider2D>();
            }
        }

        public bool TryPlay(Collider2D hitCollider, Vector2 projectileDirection, Vector3 projectilePosition)
        {
            return TryPlay(hitCollider, projectileDirection, projectilePosition, null);
        }

        /// <summary>
        /// Returns false when already played, so the caller can fall back to its normal hit
        /// handling.
        /// </summary>
        public bool TryPlay(Collider2D hitCollider, Vector2 projectileDirection, Vector3 projectilePosition, Action onFinished)
        {
            if (hasPlayed)
            {
                return false;
            }

            hasPlayed = true;
            // A zero vector normalizes to zero, which would give no knockback and no rotation, so
            // Vector2.right is used instead.
            Vector2 direction = Mathf.Approximately(projectileDirection.sqrMagnitude, 0f)
                ? Vector2.right
                : projectileDirection.normalized;
            // With a hit collider, the VFX appears at the point on it nearest the projectile;
            // otherwise it appears at this object's own position.
            Vector3 spawnPosition = spawnAtHitPoint && hitCollider != null
                ? hitCollider.ClosestPoint(projectilePosition)
                : transform.position;

            finisherRoutine = StartCoroutine(FinisherRoutine(direction, spawnPosition, onFinished));
            return true;
        }

        /// <summary>
        /// The lock comes first so the target cannot act or be hit during the slide. The callback
        /// comes last, so any damage it applies lands after the VFX has spawned.
        /// </summary>
        private IEnumerator FinisherRoutine(Vector2 projectileDirection, Vector3 spawnPosition, Action onFinished)
        {
            SetFinisherLockState(true);
            yield return KnockbackRoutine(projectileDirection);

            if (hideRendererOnPlay && targetRenderer != null)
            {
                targetRenderer.enabled = false;
            }

            SpawnFinisherVfx(spawnPosition, projectileDirection);
            // Null when the first TryPlay overload was used.
            onFinished?.Invoke();
            finisherRoutine = null;
        }

        private IEnumerator KnockbackRoutine(Vector2 direction)
        {
            // Skipping on a zero duration also avoids dividing by zero in the progress
            // calculations below.
            if (Mathf.Approximately(preVfxKnockbackDistance, 0f) ||
                Mathf.Approximately(preVfxKnockbackDuration, 0f))
            {
                yield break;
            }

            // Without a rigidbody the transform is eased frame by frame; at 60 fps a 0.12 s
            // duration takes about 8 frames to cover 0.45 units.
            if (targetRigidbody == null)
            {
                Vector3 startPosition = transform.position;
                Vector3 endPosition = startPosition + (Vector3)(direction * preVfxKnockbackDistance);
                float elapsed = 0f;

                while (elapsed < preVfxKnockbackDuration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / preVfxKnockbackDuration);
                    transform.position = Vector3.Lerp(startPosition, endPosition, Mathf.SmoothStep(0f, 1f, t));
                    yield return null;
                }

                // With a negative duration the loop never runs, and this line makes the whole move
                // at once.
                transform.position = endPosition;
                yield break;
            }

            // Existing velocity is cleared so it does not carry the body away from the path set by
            // MovePosition.
            targetRigidbody.linearVelocity = Vector2.zero;
            Vector2 rigidbodyStart = targetRigidbody.position;
            Vector2 rigidbodyEnd = rigidbodyStart + direction * preVfxKnockbackDistance;
            float fixedElapsed = 0f;

            // The slide advances in physics steps; with a 0.02 s fixed step and a 0.12 s duration
            // that is 6 MovePosition calls.
            while (fixedElapsed < preVfxKnockbackDuration)
            {
                fixedElapsed += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(fixedElapsed / preVfxKnockbackDuration);
                targetRigidbody.MovePosition(Vector2.Lerp(rigidbodyStart, rigidbodyEnd, Mathf.SmoothStep(0f, 1f, t)));
                yield return new WaitForFixedUpdate();
            }

            targetRigidbody.MovePosition(rigidbodyEnd);
        }

        /// <summary>
        /// Passing true disables and false re-enables; null entries are skipped. Behaviours are
        /// always toggled, while colliders are toggled only when disableCollidersDuringEffect is
        /// set.
        /// </summary>
        private void SetFinisherLockState(bool locked)
        {
            if (behavioursToDisable != null)
            {
                for (int i = 0; i < behavioursToDisable.Length; i++)
                {
                    if (behavioursToDisable[i] != null)
                    {
                        behavioursToDisable[i].enabled = !locked;
                    }
                }
            }

            if (!disableCollidersDuringEffect || collidersToDisable == null)
            {
                return;
            }

            for (int i = 0; i < collidersToDisable.Length; i++)
            {
                if (collidersToDisable[i] != null)
                {
                    collidersToDisable[i].enabled = !locked;
                }
            }
        }

        private void SpawnFinisherVfx(Vector3 spawnPosition, Vector2 projectileDirection)
        {
            if (finisherVfxPrefab == null)
            {
                return;
            }

            Quaternion spawnRotation = GetSpawnRotation(projectileDirection);
            GameObject vfx = Instantiate(finisherVfxPrefab, spawnPosition, spawnRotation);
            // The spawned instance is destroyed automatically after vfxLifetime seconds.
            Destroy(vfx, vfxLifetime);
        }

        private Quaternion GetSpawnRotation(Vector2 projectileDirection)
        {
            if (!alignVfxToProjectileDirection || Mathf.Approximately(projectileDirection.sqrMagnitude, 0f))
            {
                return Quaternion.identity;
            }

            // Gives the angle around Z: direction (0,1) gives 90°, and (-1,0) gives 180°.
            float angleDegrees = Mathf.Atan2(projectileDirection.y, projectileDirection.x) * Mathf.Rad2Deg;
            return Quaternion.Euler(0f, 0f, angleDegrees);
        }

        /// <summary>
        /// Stopping here means the hide, VFX and callback steps that have not yet run are skipped.
        /// </summary>
        private void OnDisable()
        {
            if (finisherRoutine != null)
            {
                StopCoroutine(finisherRoutine);
                finisherRoutine = null;
            }
        }
    }
}
