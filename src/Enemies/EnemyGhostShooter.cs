/*
 * Drives a hovering ranged enemy that holds a distance band around a target, circles it, and fires
 * a projectile after a short visual tell. Update handles target lookup, facing, the hover bob and
 * shot starts. FixedUpdate moves the Rigidbody2D using the radial and strafe directions. A shot
 * begins in TryStartShoot, which sets the cooldown and starts FireRoutine. FireRoutine tints the
 * tell renderer, spawns the tell effect, waits, restores the color and fires. The fireRoutine
 * handle blocks overlapping shots, and StopFireRoutine clears it when the component is disabled or
 * destroyed.
 */
using System.Collections;
using UnityEngine;
using TopDown.Combat;

namespace TopDown.Enemies
{
    [RequireComponent(typeof(Rigidbody2D))]
    public class EnemyGhostShooter : MonoBehaviour
    {
        [Header("Targeting")]
        [SerializeField] private Transform targetOverride;
        /// <summary>
        /// An empty or whitespace tag disables the lookup, so only targetOverride can supply a
        /// target.
        /// </summary>
        [SerializeField] private string playerTag = "Player";

        /// <summary>
        /// The ghost closes in beyond the maximum distance, backs off inside the minimum, and only
        /// strafes between the two.
        /// </summary>
        [SerializeField] private float minimumOrbitDistance = 3.5f;
        [SerializeField] private float maximumOrbitDistance = 5.5f;
        [SerializeField] private float moveSpeed = 2.8f;
        /// <summary>
        /// This is the weight of the sideways strafe against the unit radial push before the sum is
        /// normalized.
        /// </summary>
        [SerializeField] private float orbitStrength = 0.65f;
        [SerializeField] private float strafeDirectionChangeInterval = 1.4f;
        /// <summary>
        /// Checked both when the tell starts and again when the projectile fires.
        /// </summary>
        [SerializeField] private float shootRange = 6f;

        [Header("Hover")]
        [SerializeField] private Transform hoverVisual;
        [SerializeField] private float hoverAmplitude = 0.08f;
        [SerializeField] private float hoverFrequency = 1.8f;

        [Header("Facing")]
        [SerializeField] private SpriteRenderer facingRenderer;
        [SerializeField] private bool flipWhenTargetIsLeft = true;

        [Header("Shooting")]
        [SerializeField] private ShurikenProjectile projectilePrefab;
        [SerializeField] private Transform projectileSpawnPoint;
        [SerializeField] private LayerMask projectileHitLayers;
        [SerializeField] private float shotCooldown = 1.1f;
        [SerializeField] private float randomShotJitter = 0.15f;

        /// <summary>
        /// If left empty, this falls back to this object's SpriteRenderer, which also becomes the
        /// default facing renderer.
        /// </summary>
        [SerializeField] private SpriteRenderer tellRenderer;
        [Header("Shoot Tell")]
        [SerializeField] private float tellDuration = 0.25f;
        [SerializeField] private Color tellColor = new Color(0.35f, 0.9f, 1f, 1f);
        [SerializeField] private bool restoreOriginalColorAfterTell = true;
        [SerializeField] private GameObject tellVfxPrefab;
        [SerializeField] private Transform tellVfxSpawnPoint;
        [SerializeField] private float tellVfxLifetime = 0.5f;
        [SerializeField] private bool alignTellVfxToTarget = true;

        private Color originalTellColor = Color.white;

        private Rigidbody2D cachedRigidbody2D;
        private EnemyObstacleAvoidance2D obstacleAvoidance;
        private Transform targetTransform;
        private Vector3 hoverBaseLocalPosition;
        /// <summary>
        /// While this is non-null, TryStartShoot starts no new shot.
        /// </summary>
        private Coroutine fireRoutine;
        private float hoverPhase;
        private float nextShotTime;
        private float nextStrafeSwitchTime;
        /// <summary>
        /// +1 strafes counter-clockwise around the target and -1 clockwise.
        /// </summary>
        private float strafeSign = 1f;
        private bool hasOriginalTellColor;

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("EnemyGhostShooter requires a Rigidbody2D.", this);
            }

            TryGetComponent(out obstacleAvoidance);

            if (hoverVisual != null)
            {
                hoverBaseLocalPosition = hoverVisual.localPosition;
            }

            if (tellRenderer == null)
            {
                TryGetComponent(out tellRenderer);
            }

            // Facing falls back first to the tell renderer and only then to this object's
            // renderer, so the order of these checks matters.
            if (facingRenderer == null)
            {
                facingRenderer = tellRenderer;
            }

            if (facingRenderer == null)
            {
                TryGetComponent(out facingRenderer);
            }

            if (tellRenderer != null)
            {
                // The color is captured once, here. The tell restores this value, not whatever the
                // color is just before the tell.
                originalTellColor = tellRenderer.color;
                hasOriginalTellColor = true;
            }

            // A random phase keeps several ghosts from bobbing in step.
            hoverPhase = Random.Range(0f, Mathf.PI * 2f);
            nextStrafeSwitchTime = Time.time + strafeDirectionChangeInterval;
        }

        private void Start()
        {
            // If no target is found here, EnsureTargetReference retries every frame.
            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private void Update()
        {
            EnsureTargetReference();
            UpdateFacing();
            UpdateHover();
            TryStartShoot();
        }

        private void FixedUpdate()
        {
            if (cachedRigidbody2D == null || targetTransform == null)
            {
                return;
            }

            Vector2 currentPosition = cachedRigidbody2D.position;
            Vector2 targetPosition = targetTransform.position;
            Vector2 toTarget = targetPosition - currentPosition;
            float distance = toTarget.magnitude;
            // A target exactly on top gives a zero direction, which avoids dividing by a zero
            // distance.
            Vector2 toTargetDirection = Mathf.Approximately(distance, 0f) ? Vector2.zero : toTarget / distance;

            if (Time.time >= nextStrafeSwitchTime)
            {
                // This is a fresh coin flip, so the strafe keeps the same side half the time.
                strafeSign = Random.value < 0.5f ? -1f : 1f;
                nextStrafeSwitchTime = Time.time + strafeDirectionChangeInterval;
            }

            Vector2 radialDirection = GetRadialMovementDirection(toTargetDirection, distance);
            Vector2 strafeDirection = GetStrafeDirection(toTargetDirection);
            // Outside the band, the radial part has length 1 and the strafe 0.65, so the heading
            // bends about 33 degrees off the direct line. Inside the band, the radial part is zero
            // and the ghost circles.
            Vector2 combinedDirection = radialDirection + strafeDirection * orbitStrength;

            // A zero sum, such as a target exactly on top, skips the move for this step.
            if (!Mathf.Approximately(combinedDirection.sqrMagnitude, 0f))
            {
                combinedDirection = obstacleAvoidance != null ? obstacleAvoidance.GetAdjustedDirection(combinedDirection, currentPosition) : combinedDirection;
                // The avoidance result is normalized, so the speed stays at moveSpeed. At 2.8 with
                // a 0.02 s fixed step, that is 0.056 units per step.
                combinedDirection.Normalize();
                Vector2 nextPosition = currentPosition + combinedDirection * (moveSpeed * Time.fixedDeltaTime);
                cachedRigidbody2D.MovePosition(nextPosition);
            }
        }

        private Vector2 GetRadialMovementDirection(Vector2 toTargetDirection, float distance)
        {
            float safeMinimum = Mathf.Max(0.05f, minimumOrbitDistance);
            // The clamps keep the band at least 0.05 wide. A minimum of 6 with a maximum of 5.5
            // becomes 6 to 6.05.
            float safeMaximum = Mathf.Max(safeMinimum + 0.05f, maximumOrbitDistance);

            if (distance > safeMaximum)
            {
                return toTargetDirection;
            }

            if (distance < safeMinimum)
            {
                return -toTargetDirection;
            }

            return Vector2.zero;
        }

        private Vector2 GetStrafeDirection(Vector2 toTargetDirection)
        {
            if (Mathf.Approximately(toTargetDirection.sqrMagnitude, 0f))
            {
                return Vector2.zero;
            }

            // Rotating (x, y) to (-y, x) turns the target direction 90 degrees counter-clockwise.
            Vector2 perpendicular = new Vector2(-toTargetDirection.y, toTargetDirection.x);
            return perpendicular * strafeSign;
        }

        private void TryStartShoot()
        {
            if (projectilePrefab == null || targetTransform == null || fireRoutine != null)
            {
                return;
            }

            if (Time.time < nextShotTime)
            {
                return;
            }

            Vector2 origin = projectileSpawnPoint != null ? (Vector2)projectileSpawnPoint.position : (Vector2)transform.position;
            float distanceToTarget = ((Vector2)targetTransform.position - origin).magnitude;
            if (distanceToTarget > shootRange)
            {
                return;
            }

            // The cooldown is charged when the tell starts, so the tell time counts within it.
            // Defaults give 0.95 to 1.25 s between tell starts.
            float nextCooldown = Mathf.Max(0.05f, shotCooldown + Random.Range(-randomShotJitter, randomShotJitter));
            nextShotTime = Time.time + nextCooldown;
            fireRoutine = StartCoroutine(FireRoutine());
        }

        /// <summary>
        /// With a non-positive tellDuration there is no tint, no effect and no wait, and the shot
        /// goes out at once.
        /// </summary>
        private IEnumerator FireRoutine()
        {
            if (tellDuration > 0f)
            {
                ApplyTellVisual(true);
                SpawnTellVfx();
                yield return new WaitForSeconds(tellDuration);
                ApplyTellVisual(false);
            }

            FireProjectile();
            fireRoutine = null;
        }

        private void FireProjectile()
        {
            if (projectilePrefab == null || targetTransform == null)
            {
                return;
            }

            Vector2 origin = projectileSpawnPoint != null ? (Vector2)projectileSpawnPoint.position : (Vector2)transform.position;
            Vector2 toTarget = (Vector2)targetTransform.position - origin;
            // The range is re-checked because the target may have moved during the tell. If it is
            // out of range, the shot is dropped, and the cooldown is already spent.
            if (toTarget.magnitude > shootRange)
            {
                return;
            }

            // A target exactly at the origin still gets a shot, aimed straight down.
            Vector2 shootDirection = Mathf.Approximately(toTarget.sqrMagnitude, 0f) ? Vector2.down : toTarget.normalized;
            ShurikenProjectile projectile = Instantiate(projectilePrefab, origin, Quaternion.identity);
            projectile.Launch(shootDirection, projectileHitLayers);
        }

        private void UpdateHover()
        {
            if (hoverVisual == null)
            {
                return;
            }

            // The sine is driven in radians per second. The default frequency of 1.8 gives a bob
            // period of about 3.5 s, with 0.08 units up and down.
            float verticalOffset = Mathf.Sin((Time.time + hoverPhase) * hoverFrequency) * hoverAmplitude;
            hoverVisual.localPosition = hoverBaseLocalPosition + Vector3.up * verticalOffset;
        }

        private void UpdateFacing()
        {
            if (facingRenderer == null || targetTransform == null)
            {
                return;
            }

            bool targetIsLeft = targetTransform.position.x < transform.position.x;
            // Turning flipWhenTargetIsLeft off inverts the rule, which suits art drawn facing
            // left.
            facingRenderer.flipX = flipWhenTargetIsLeft ? targetIsLeft : !targetIsLeft;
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

            // The spawn point falls back from the tell point to the projectile point, then to this
            // transform.
            Transform spawnTransform = tellVfxSpawnPoint != null ? tellVfxSpawnPoint : projectileSpawnPoint;
            Vector3 spawnPosition = spawnTransform != null ? spawnTransform.position : transform.position;
            Quaternion rotation = GetTellVfxRotation(spawnPosition);
            GameObject vfx = Instantiate(tellVfxPrefab, spawnPosition, rotation);
            Destroy(vfx, tellVfxLifetime);
        }

        private Quaternion GetTellVfxRotation(Vector3 spawnPosition)
        {
            if (!alignTellVfxToTarget || targetTransform == null)
            {
                return Quaternion.identity;
            }

            Vector2 directionToTarget = (Vector2)targetTransform.position - (Vector2)spawnPosition;
            if (Mathf.Approximately(directionToTarget.sqrMagnitude, 0f))
            {
                return Quaternion.identity;
            }

            // The angle turns the effect's local +X axis toward the target. A target straight
            // above gives 90 degrees.
            float angle = Mathf.Atan2(directionToTarget.y, directionToTarget.x) * Mathf.Rad2Deg;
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
            if (string.IsNullOrWhiteSpace(playerTag))
            {
                return null;
            }

            // If no object with the tag is found, this returns null and EnsureTargetReference
            // keeps searching on later frames.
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
            // Cancelling mid-tell drops the pending shot and restores the color. The cooldown set
            // in TryStartShoot stays in effect.
            ApplyTellVisual(false);
        }

        private void OnDisable()
        {
            // Stopping here ensures a disable during a tell leaves neither the tint nor a stale
            // handle behind.
            StopFireRoutine();
        }

        private void OnDestroy()
        {
            StopFireRoutine();
        }
    }
}
