/*
 * A stationary enemy locates a target, either the override or the object with the player tag, and
 * turns toward it each frame. When the target is in range and the cooldown has passed, it runs one
 * coroutine that shows a tell and then launches a ShurikenProjectile. Update allows only one
 * coroutine at a time through fireRoutine, and FireRoutine sets the next shot time before its tell
 * wait. Being hit removes the turret unless it is marked indestructible. Disabling or destroying
 * it cancels a pending shot and restores the tell color.
 */
using System.Collections;
using TopDown.Combat;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Enemies
{
    public class EnemyTurretShooter : MonoBehaviour, IDamageable
    {
        [Header("Targeting")]
        [SerializeField] private Transform targetOverride;
        [SerializeField] private string playerTag = "Player";
        /// <summary>
        /// Distance is measured in 2D from the turret's pivot, not from the spawn point. It is
        /// checked only when a shot starts, so a target leaving range during the tell is still
        /// fired at.
        /// </summary>
        [SerializeField] private float shootRange = 8f;
        [SerializeField] private bool rotateTowardsTarget = true;
        /// <summary>
        /// The offset is added only to the turret's own rotation; the tell VFX rotation ignores it.
        /// </summary>
        [SerializeField] private float rotationOffsetDegrees;

        [Header("Shooting")]
        [SerializeField] private ShurikenProjectile projectilePrefab;
        [SerializeField] private Transform projectileSpawnPoint;
        /// <summary>
        /// The cooldown counts from the start of the tell: with 1.35 s and a 0.2 s tell, the next
        /// tell can start 1.15 s after the shot.
        /// </summary>
        [SerializeField] private float shotCooldown = 1.35f;
        [SerializeField] private float tellDuration = 0.2f;
        [SerializeField] private LayerMask projectileHitLayers;

        [Header("Tell Visual")]
        [SerializeField] private SpriteRenderer tellRenderer;
        [SerializeField] private Color tellColor = new(1f, 0.4f, 0.4f, 1f);
        [SerializeField] private bool restoreOriginalColorAfterTell = true;
        [SerializeField] private GameObject tellVfxPrefab;
        [SerializeField] private Transform tellVfxSpawnPoint;
        [SerializeField] private float tellVfxLifetime = 0.5f;
        [SerializeField] private bool alignTellVfxToTarget = true;

        [Header("Durability")]
        [SerializeField] private bool indestructible;
        [SerializeField] private bool disableInsteadOfDestroyOnHit;

        [Header("Death Feedback")]
        [SerializeField] private GameObject deathVfxPrefab;
        [SerializeField] private float deathVfxLifetime = 1.25f;

        private Transform targetTransform;
        private Coroutine fireRoutine;
        private float nextShotTime;
        /// <summary>
        /// The color is captured once in Awake, so restoring it overwrites any color set on the
        /// renderer later.
        /// </summary>
        private Color originalTellColor = Color.white;
        private bool hasOriginalTellColor;

        public bool CanBeDestroyedByHit => !indestructible;

        private void Awake()
        {
            if (tellRenderer == null)
            {
                // Falls back to a SpriteRenderer on the same object; without one, the tell only
                // spawns VFX.
                TryGetComponent(out tellRenderer);
            }

            if (tellRenderer != null)
            {
                originalTellColor = tellRenderer.color;
                hasOriginalTellColor = true;
            }
        }

        private void Start()
        {
            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private void Update()
        {
            // While no target is known, the search repeats every frame, so a player that appears
            // later is still picked up.
            EnsureTargetReference();
            UpdateRotation();

            if (fireRoutine != null || Time.time < nextShotTime || targetTransform == null)
            {
                return;
            }

            float distanceToTarget = Vector2.Distance(transform.position, targetTransform.position);
            if (distanceToTarget <= shootRange)
            {
                // Keeping the handle makes Update skip new shots and lets StopFireRoutine cancel
                // this one.
                fireRoutine = StartCoroutine(FireRoutine());
            }
        }

        public void TakeHit()
        {
            if (indestructible)
            {
                return;
            }

            SpawnDeathVfx();

            if (disableInsteadOfDestroyOnHit)
            {
                // Deactivation triggers OnDisable, which cancels any pending shot.
                gameObject.SetActive(false);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void SpawnDeathVfx()
        {
            if (deathVfxPrefab == null)
            {
                return;
            }

            GameObject deathVfx = Instantiate(deathVfxPrefab, transform.position, Quaternion.identity);
            Destroy(deathVfx, deathVfxLifetime);
        }

        private IEnumerator FireRoutine()
        {
            // The next shot time is set before the tell wait, so the cooldown overlaps the tell.
            nextShotTime = Time.time + shotCooldown;

            if (tellDuration > 0f)
            {
                ApplyTellVisual(true);
                SpawnTellVfx();
                // WaitForSeconds uses scaled time, so a zero time scale holds the turret mid-tell.
                yield return new WaitForSeconds(tellDuration);
            }

            // The aim is taken from the target's position after the tell, not from where it stood
            // when the tell began.
            FireProjectile();
            ApplyTellVisual(false);
            fireRoutine = null;
        }

        private void FireProjectile()
        {
            if (projectilePrefab == null)
            {
                return;
            }

            Vector2 spawnOrigin = projectileSpawnPoint != null
                ? (Vector2)projectileSpawnPoint.position
                : (Vector2)transform.position;

            Vector2 direction = GetCurrentTargetDirection(spawnOrigin);
            // A zero direction, from a missing target or a target on the spawn point, fires
            // straight down.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }
            else
            {
                direction.Normalize();
            }

            ShurikenProjectile projectile = Instantiate(projectilePrefab, spawnOrigin, Quaternion.identity);
            projectile.Launch(direction, projectileHitLayers);
        }

        private void UpdateRotation()
        {
            if (!rotateTowardsTarget || targetTransform == null)
            {
                return;
            }

            Vector2 direction = GetCurrentTargetDirection(transform.position);
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return;
            }

            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + rotationOffsetDegrees;
            transform.rotation = Quaternion.Euler(0f, 0f, angle);
        }

        private Vector2 GetCurrentTargetDirection(Vector2 origin)
        {
            if (targetTransform == null)
            {
                return Vector2.zero;
            }

            return (Vector2)targetTransform.position - origin;
        }

        private void ApplyTellVisual(bool enabled)
        {
            if (tellRenderer == null)
            {
                return;
            }

            if (enabled)
            {
                tellRenderer.color = tellColor;
            }
            else if (restoreOriginalColorAfterTell && hasOriginalTellColor)
            {
                tellRenderer.color = originalTellColor;
            }
        }

        private void SpawnTellVfx()
        {
            if (tellVfxPrefab == null)
            {
                return;
            }

            // The VFX spawns at the tell point, falling back to the projectile spawn point and
            // then to the turret itself.
            Transform spawnTransform = tellVfxSpawnPoint != null ? tellVfxSpawnPoint : projectileSpawnPoint;
            Vector3 spawnPosition = spawnTransform != null ? spawnTransform.position : transform.position;
            GameObject vfx = Instantiate(
                tellVfxPrefab,
                spawnPosition,
                GetTellVfxRotation(spawnPosition));

            // A lifetime of zero or below leaves the VFX instance alive.
            if (tellVfxLifetime > 0f)
            {
                Destroy(vfx, tellVfxLifetime);
            }
        }

        private Quaternion GetTellVfxRotation(Vector3 spawnPosition)
        {
            if (!alignTellVfxToTarget || targetTransform == null)
            {
                return Quaternion.identity;
            }

            Vector2 direction = GetCurrentTargetDirection(spawnPosition);
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return Quaternion.identity;
            }

            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            return Quaternion.Euler(0f, 0f, angle);
        }

        private void EnsureTargetReference()
        {
            if (targetTransform != null)
            {
                return;
            }

            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private Transform FindPlayerTransform()
        {
            // A blank tag returns null without searching the scene.
            if (string.IsNullOrWhiteSpace(playerTag))
            {
                return null;
            }

            GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);
            return playerObject != null ? playerObject.transform : null;
        }

        private void StopFireRoutine()
        {
            if (fireRoutine == null)
            {
                return;
            }

            StopCoroutine(fireRoutine);
            fireRoutine = null;
            // Cancelling mid-tell would otherwise leave the renderer stuck in the tell color.
            ApplyTellVisual(false);
        }

        private void OnDisable()
        {
            StopFireRoutine();
        }

        private void OnDestroy()
        {
            StopFireRoutine();
        }
    }
}
