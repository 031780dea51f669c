/*
 * Implements a trigger-based shuriken. It flies straight at a fixed speed, spins its visual and
 * keeps a shadow child at a fixed world offset. It destroys itself after a timed lifetime or on
 * contact with a collider in its hittable layers. Launch sets the direction, layers and velocity
 * and restarts the lifetime timer; Deflect reuses Launch, so a parried shuriken flies back with
 * new layers and a fresh lifetime. A contact is resolved in priority order: player perfect parry,
 * shadow duelist parry, finisher death effect when the hit is lethal, swordsman block, then plain
 * damage. Parries keep the projectile alive; every other handled contact destroys it.
 */
using TopDown.Core;
using TopDown.Enemies;
using UnityEngine;

namespace TopDown.Combat
{
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(Collider2D))]
    public class ShurikenProjectile : MonoBehaviour, IParryableProjectile
    {
        /// <summary>
        /// Layer bitmask of what the shuriken may touch; replaced on every Launch.
        /// </summary>
        [SerializeField] private LayerMask hittableLayers;
        [SerializeField] private float speed = 14f;
        [SerializeField] private float lifeSeconds = 1.5f;
        [SerializeField] private GameObject impactVfxPrefab;
        [SerializeField] private float impactVfxLifetime = 0.25f;

        [SerializeField] private bool emitFeedbackOnHit = true;
        [SerializeField] private float hitStopDuration = 0.015f;
        [SerializeField] private float hitStopTimeScale = 0.12f;
        [SerializeField] private float shakeDuration = 0.05f;
        [SerializeField] private float shakeMagnitude = 0.045f;

        [SerializeField] private bool keepShadowWorldOffset = true;
        [SerializeField] private Vector2 shadowWorldOffset = new Vector2(0f, -0.174f);
        [SerializeField] private bool keepShadowRotationUpright = true;
        [SerializeField] private Transform shadowTransform;
        [Header("Visual Rotation")]
        [SerializeField] private bool alignToTravelDirection = true;
        [SerializeField] private bool spinWhileFlying = true;
        [SerializeField] private float spinDegreesPerSecond = 720f;
        [SerializeField] private Transform spinTransform;

        private Rigidbody2D cachedRigidbody2D;
        private bool hasLaunched;
        /// <summary>
        /// Used as the hit direction when there is no rigidbody, and reversed when a parry has no
        /// usable offset.
        /// </summary>
        private Vector2 travelDirection = Vector2.down;
        private Coroutine lifetimeCoroutine;

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("ShurikenProjectile requires a Rigidbody2D.", this);
            }

            if (TryGetComponent(out Collider2D projectileCollider))
            {
                // Forced to be a trigger so contacts arrive through OnTriggerEnter2D and the
                // shuriken is never physically stopped.
                projectileCollider.isTrigger = true;
            }

            if (shadowTransform == null && transform.childCount > 0)
            {
                // When no shadow is assigned, the first child is treated as the shadow.
                shadowTransform = transform.GetChild(0);
            }

            if (spinTransform == null)
            {
                spinTransform = transform;
            }
        }

        public void Launch(Vector2 direction, LayerMask layerMask)
        {
            hittableLayers = layerMask;
            Vector2 normalizedDirection = direction.normalized;

            // normalized returns zero for a zero vector, so the shuriken falls back to flying
            // down.
            if (Mathf.Approximately(normalizedDirection.sqrMagnitude, 0f))
            {
                normalizedDirection = Vector2.down;
            }

            hasLaunched = true;
            travelDirection = normalizedDirection;

            if (cachedRigidbody2D != null)
            {
                // For example, speed 14 along (0.6, 0.8) gives a velocity of (8.4, 11.2).
                cachedRigidbody2D.linearVelocity = normalizedDirection * speed;
            }

            if (alignToTravelDirection)
            {
                // Points local X along the travel direction; any spin in LateUpdate then starts
                // from this angle.
                transform.right = normalizedDirection;
            }

            UpdateShadowTransform();
            // Restarting means a relaunched shuriken gets the full lifeSeconds again.
            StartLifetimeTimer();
        }

        public void Deflect(Vector2 direction, LayerMask newHittableLayers)
        {
            Launch(direction, newHittableLayers);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!hasLaunched)
            {
                return;
            }

            // Bit test on the layer number: layer 8 checks bit 256, and contacts on layers outside
            // the mask are ignored.
            if ((hittableLayers.value & (1 << other.gameObject.layer)) == 0)
            {
                return;
            }

            // Parry branches return without destroying, because the shuriken has already been
            // relaunched.
            if (TryParryWithPlayer(other))
            {
                SpawnImpactVfx(other);
                EmitFeedback();
                return;
            }
            else if (TryParryWithShadowDuelist(other))
            {
                SpawnImpactVfx(other);
                EmitFeedback();
                return;
            }
            else if (other.TryGetComponent(out IDamageable damageable))
            {
                ShurikenFinisherDeathEffect finisherEffect = GetShurikenFinisherEffect(other);
                bool canPlayFinisher = finisherEffect != null && WillHitKillTarget(damageable);
                // The raw velocity is passed unnormalized; TryPlay normalizes it itself.
                Vector2 hitDirection = cachedRigidbody2D != null ? cachedRigidbody2D.linearVelocity : travelDirection;

                // damageable.TakeHit is passed as the callback, so damage waits until the
                // knockback and VFX are done. If TryPlay refuses, handling falls through to block
                // and plain damage.
                if (canPlayFinisher && finisherEffect.TryPlay(other, hitDirection, transform.position, damageable.TakeHit))
                {
                    SpawnImpactVfx(other);
                    EmitFeedback();
                    Destroy(gameObject);
                    return;
                }

                // An invulnerable swordsman is never treated as lethal, so it reaches this block
                // check instead of the finisher.
                if (TryBlockWithSwordsman(other, damageable))
                {
                    SpawnImpactVfx(other);
                    EmitFeedback();
                    Destroy(gameObject);
                    return;
                }

                // OneHitHealth receives the hit direction; other damageables use the parameterless
                // TakeHit.
                if (damageable is OneHitHealth oneHitHealth)
                {
                    oneHitHealth.TakeHit(hitDirection);
                }
                else
                {
                    damageable.TakeHit();
                }
                SpawnImpactVfx(other);
                EmitFeedback();
            }

            // Also reached for a collider in the mask with no IDamageable, which destroys the
            // shuriken without VFX or feedback.
            Destroy(gameObject);
        }

        private bool TryParryWithPlayer(Collider2D other)
        {
            PlayerParry playerParry = other.GetComponentInParent<PlayerParry>();

            if (playerParry == null || !playerParry.IsPerfectParryWindowActive)
            {
                return false;
            }

            playerParry.ApplySuccessfulParryKnockback(transform.position);
            // The shuriken is sent away from the player's centre: at (2,1) with the player at
            // (1,1), it flies along +X.
            Vector2 deflectedDirection = (Vector2)(transform.position - other.transform.position);

            if (Mathf.Approximately(deflectedDirection.sqrMagnitude, 0f))
            {
                deflectedDirection = -travelDirection;
            }

            Deflect(deflectedDirection.normalized, playerParry.DeflectedProjectileHitLayers);
            return true;
        }

        private bool TryParryWithShadowDuelist(Collider2D other)
        {
            EnemyShadowDuelist shadowDuelist = other.GetComponentInParent<EnemyShadowDuelist>();

            if (shadowDuelist == null)
            {
                return false;
            }

            Vector2 impactPoint = other.ClosestPoint(transform.position);
            // The result is whatever the duelist reports; a false lets handling continue to the
            // damage checks.
            return shadowDuelist.TryParryIncomingProjectile(this, impactPoint);
        }

        /// <summary>
        /// Looks for a swordsman on the damageable itself, then on the collider's attached
        /// rigidbody, then on any parent. The first one found that is not vulnerable absorbs the
        /// hit.
        /// </summary>
        private static bool TryBlockWithSwordsman(Collider2D other, IDamageable damageable)
        {
            if (damageable is EnemySwordsmanDuelist attachedSwordsman && !attachedSwordsman.IsVulnerable)
            {
                attachedSwordsman.BlockProjectileHit();
                return true;
            }

            Rigidbody2D body = other.attachedRigidbody;

            if (body != null &&
                body.TryGetComponent(out EnemySwordsmanDuelist bodySwordsman) &&
                !bodySwordsman.IsVulnerable)
            {
                bodySwordsman.BlockProjectileHit();
                return true;
            }

            EnemySwordsmanDuelist parentSwordsman = other.GetComponentInParent<EnemySwordsmanDuelist>();

            if (parentSwordsman == null || parentSwordsman.IsVulnerable)
            {
                return false;
            }

            parentSwordsman.BlockProjectileHit();
            return true;
        }

        /// <summary>
        /// Runs after movement, so the spin and the shadow follow the final position each frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!hasLaunched)
            {
                return;
            }

            UpdateVisualRotation();
            UpdateShadowTransform();
        }

        private void StartLifetimeTimer()
        {
            // Stopping first prevents a relaunch from leaving two timers that would both destroy
            // the object.
            StopLifetimeTimer();
            lifetimeCoroutine = StartCoroutine(LifetimeRoutine());
        }

        private System.Collections.IEnumerator LifetimeRoutine()
        {
            yield return new WaitForSeconds(lifeSeconds);
            Destroy(gameObject);
        }

        private void StopLifetimeTimer()
        {
            if (lifetimeCoroutine == null)
            {
                return;
            }

            StopCoroutine(lifetimeCoroutine);
            lifetimeCoroutine = null;
        }

        private void OnDisable()
        {
            StopLifetimeTimer();
        }

        private void OnDestroy()
        {
            StopLifetimeTimer();
        }

        private void SpawnImpactVfx(Collider2D other)
        {
            if (impactVfxPrefab == null)
            {
                return;
            }

            // The impact effect spawns at the point on the other collider nearest the shuriken's
            // centre.
            Vector2 impactPoint = other.ClosestPoint(transform.position);
            GameObject impactVfx = Instantiate(impactVfxPrefab, impactPoint, Quaternion.identity);
            Destroy(impactVfx, impactVfxLifetime);
        }

        private void EmitFeedback()
        {
            if (!emitFeedbackOnHit)
            {
                return;
            }

            CombatImpactFeedback.Raise(
                ShakeAction.EnemyShurikenHit,
                new CombatImpactFeedback.Request(
                    hitStopDuration,
                    hitStopTimeScale,
                    shakeDuration,
                    shakeMagnitude));
        }

        private void UpdateShadowTransform()
        {
            if (shadowTransform == null || !keepShadowWorldOffset)
            {
                return;
            }

            // Set in world space, so the shadow stays offset below the shuriken even while the
            // parent rotates. The rotation reset also undoes any spin inherited when the root
            // spins.
            shadowTransform.position = transform.position + (Vector3)shadowWorldOffset;

            if (keepShadowRotationUpright)
            {
                shadowTransform.rotation = Quaternion.identity;
            }
        }

        private void UpdateVisualRotation()
        {
            if (!spinWhileFlying || spinTransform == null || Mathf.Approximately(spinDegreesPerSecond, 0f))
            {
                return;
            }

            // At 720°/s and 60 fps this turns the visual 12° per frame about local Z.
            spinTransform.Rotate(0f, 0f, spinDegreesPerSecond * Time.deltaTime, Space.Self);
        }

        /// <summary>
        /// Uses the same lookup order as the swordsman check: the collider, then the attached
        /// rigidbody, then the parents.
        /// </summary>
        private static ShurikenFinisherDeathEffect GetShurikenFinisherEffect(Collider2D other)
        {
            if (other.TryGetComponent(out ShurikenFinisherDeathEffect colliderEffect))
            {
                return colliderEffect;
            }

            Rigidbody2D body = other.attachedRigidbody;

            if (body != null && body.TryGetComponent(out ShurikenFinisherDeathEffect bodyEffect))
            {
                return bodyEffect;
            }

            return other.GetComponentInParent<ShurikenFinisherDeathEffect>();
        }

        private static bool WillHitKillTarget(IDamageable damageable)
        {
            // Decides lethality per type, and the first matching case wins. Unlisted damageable
            // types return false, so they always take normal damage instead of the finisher.
            return damageable switch
            {
                OneHitHealth oneHitHealth => !oneHitHealth.IsDead,
                EnemySwordsmanDuelist swordsman => swordsman.IsVulnerable,
                EnemyTurretShooter turret => turret.CanBeDestroyedByHit,
                EnemyHealth enemyHealth => enemyHealth.CanReceiveDamageNow && enemyHealth.WillDieFromNextHit,
                _ => false
            };
        }
    }
}
