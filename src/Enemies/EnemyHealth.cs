/*
 * Tracks an enemy's hit points and turns each accepted hit into damage, feedback and, at zero, a
 * death sequence. Incoming hits pass through gates in order: a weapon-clash guard, a shadow
 * duelist's block, and an optional swordsman vulnerability check that can hand the hit to the
 * swordsman component instead. Accepted damage lowers health and raises HealthChanged. It then
 * either plays hit feedback (blood, ground decals, VFX, sound, sprite blink) or runs Die, which
 * raises Died, reports the kill, drops a soul pickup and destroys or deactivates the object. The
 * last hit direction is shared by all feedback and may be rewritten by the blood effect.
 */
using System;
using System.Collections;
using TopDown.Audio;
using TopDown.Core;
using TopDown.Combat;
using TopDown.Progression;
using UnityEngine;

namespace TopDown.Enemies
{
    /// <summary>
    /// Exposes three damage paths: TakeHit with every gate and the swordsman hand-off, ApplyDamage
    /// with the gates but no hand-off, and ApplyCounterDamage with only the dead and amount checks.
    /// </summary>
    public class EnemyHealth : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Read through MaxHealth, which floors it at 1, so a zero or negative inspector value
        /// still gives a one-hit enemy.
        /// </summary>
        [SerializeField] private int maxHealth = 6;
        [SerializeField] private DeathBehaviour deathBehaviour = DeathBehaviour.Destroy;
        [SerializeField] private float hitVfxLifetime = 0.4f;
        [SerializeField] private float deathVfxLifetime = 1.25f;
        /// <summary>
        /// When true and a swordsman component is present, damage is refused unless that component
        /// reports itself vulnerable, and TakeHit forwards refused hits to it.
        /// </summary>
        [SerializeField] private bool requireSwordsmanVulnerableState = false;

        [Header("Blood VFX (randomized)")]
        [Tooltip("Random blood splat played when the enemy is hit (survives). Add several variants for variety.")]
        [SerializeField] private RandomOneShotVfx bloodOnHit = new RandomOneShotVfx();
        [Tooltip("Random blood burst played when the enemy dies.")]
        [SerializeField] private RandomOneShotVfx bloodOnDeath = new RandomOneShotVfx();
        [SerializeField] private GameObject hitVfxPrefab;
        [SerializeField] private GameObject deathVfxPrefab;
        [SerializeField] private Vector3 bloodSpawnOffset;
        [SerializeField] private bool flashOnHit = true;
        [SerializeField] private SpriteRenderer damageFlashRenderer;
        [SerializeField] private Color damageFlashColor = new Color(1f, 0.25f, 0.18f, 1f);
        [SerializeField] private float damageFlashDuration = 0.16f;
        [SerializeField] private int damageFlashBlinkCount = 2;

        [Header("Audio")]
        [SerializeField] private AudioCue hitCue;
        [SerializeField] private AudioCue deathCue;

        [Header("Soul Drop")]
        [Tooltip("Soul orb dropped at the body on death, one per kill. Leave empty for no drop.")]
        [SerializeField] private SoulPickup soulPickupPrefab;
        [SerializeField, Min(1)] private int soulExperienceValue = 1;
        [SerializeField, Min(0)] private int soulCurrencyValue = 1;

        [Header("Ground Blood Decals")]
        [SerializeField] private bool spawnGroundBloodOnHit = true;
        [SerializeField] private bool spawnGroundBloodOnDeath = true;
        [SerializeField] private GameObject groundBloodDecalPrefab;
        [Tooltip("Optional pool of stain prefabs picked at random (pools, streaks, droplets). Falls back to the single prefab above when empty.")]
        [SerializeField] private GameObject[] groundBloodDecalVariants;
        [SerializeField] private Vector3 groundBloodSpawnOffset;
        [SerializeField, Range(0f, 1f)] private float groundBloodHitChance = 0.75f;
        [SerializeField, Range(0f, 1f)] private float groundBloodDeathChance = 1f;
        [SerializeField] private float groundBloodMinScale = 0.65f;
        [SerializeField] private float groundBloodMaxScale = 1.25f;
        [SerializeField] private float groundBloodMinLifetime = 12f;
        [SerializeField] private float groundBloodMaxLifetime = 20f;
        [SerializeField] private float groundBloodFadeDuration = 3f;
        [SerializeField] private int maxActiveGroundBloodDecals = 40;
        [SerializeField] private int groundBloodSortingOrder = 5;
        [SerializeField] private Color groundBloodColor = new Color(0.55f, 0f, 0f, 0.82f);
        [Tooltip("Color the stain 'dries' into over the first part of its life (dark, brownish red).")]
        [SerializeField] private Color groundBloodDriedColor = new Color(0.32f, 0.04f, 0.03f, 0.85f);
        [Tooltip("Fraction of the visible lifetime spent transitioning from fresh to dried color.")]
        [SerializeField, Range(0f, 1f)] private float groundBloodDryFraction = 0.35f;

        [Header("Ground Blood Spray")]
        [Tooltip("Extra small droplets flung along the hit direction (min..max picked per splash). Set both to 0 to disable.")]
        [SerializeField] private int groundBloodMinDroplets = 2;
        [SerializeField] private int groundBloodMaxDroplets = 4;
        [SerializeField] private float groundBloodSprayDistanceMin = 0.25f;
        [SerializeField] private float groundBloodSprayDistanceMax = 1.1f;
        [Tooltip("Angular cone (degrees) of the spray around the hit direction.")]
        [SerializeField] private float groundBloodSpraySpreadDegrees = 55f;
        [Tooltip("Droplet size relative to the main stain.")]
        [SerializeField] private float groundBloodDropletScale = 0.45f;
        [Tooltip("Farthest droplets land up to this many seconds later, as if flying through the air.")]
        [SerializeField] private float groundBloodDropletStaggerSeconds = 0.12f;

        /// <summary>
        /// Optional sibling components cached in Awake; a null gate means its check is skipped.
        /// </summary>
        private EnemySwordsmanDuelist swordsmanGate;
        private EnemyShadowDuelist shadowGate;
        private Coroutine damageFlashRoutine;
        /// <summary>
        /// Colour captured when a blink starts; the flag below marks it valid, so restore code
        /// never writes a colour that was not captured.
        /// </summary>
        private Color damageFlashOriginalColor;
        private bool hasDamageFlashOriginalColor;
        private int currentHealth;
        private bool isDead;
        /// <summary>
        /// Set by the directional overloads and overwritten through each blood effect's out
        /// parameter, so the ground decal spawned right after uses the blood effect's direction.
        /// </summary>
        private Vector2 lastHitDirection;

        public event Action<EnemyHealth> Died;
        public event Action<EnemyHealth, int, int> HealthChanged;
        public int CurrentHealth => currentHealth;
        public int MaxHealth => Mathf.Max(1, maxHealth);
        public Vector2 LastHitDirection => lastHitDirection;
        public bool IsDead => isDead;
        public bool CanReceiveDamageNow => CanReceiveDamage();
        /// <summary>
        /// Example: 4 of 6 gives 0.667; the miniboss phase logic reads this value.
        /// </summary>
        public float NormalizedHealth => Mathf.Clamp01((float)currentHealth / MaxHealth);
        /// <summary>
        /// True at one point left, matching the single point TakeHit deals.
        /// </summary>
        public bool WillDieFromNextHit => !isDead && currentHealth <= 1;

        private enum DeathBehaviour
        {
            Destroy,
            Disable
        }

        private void Awake()
        {
            currentHealth = MaxHealth;
            TryGetComponent(out swordsmanGate);
            TryGetComponent(out shadowGate);

            // Falls back to a SpriteRenderer on the same object; with none, PlayHitFeedback skips
            // the blink.
            if (damageFlashRenderer == null)
            {
                TryGetComponent(out damageFlashRenderer);
            }
        }

        /// <summary>
        /// A stopped coroutine never reaches its own restore step, so the captured colour is put
        /// back here; otherwise a disabled enemy could stay tinted.
        /// </summary>
        private void OnDisable()
        {
            if (damageFlashRoutine != null)
            {
                StopCoroutine(damageFlashRoutine);
                damageFlashRoutine = null;
            }

            if (hasDamageFlashOriginalColor && damageFlashRenderer != null)
            {
                damageFlashRenderer.color = damageFlashOriginalColor;
                hasDamageFlashOriginalColor = false;
            }
        }

        /// <summary>
        /// Records the direction first so blood and decals from this hit use it.
        /// </summary>
        public void TakeHit(Vector2 hitDirection)
        {
            lastHitDirection = hitDirection;
            TakeHit();
        }

        public void TakeHit()
        {
            // A protected or shadow-blocked enemy drops the hit silently, with no hand-off and no
            // event.
            if (WeaponClashGuard.IsProtected(transform))
            {
                return;
            }

            if (shadowGate != null && shadowGate.IsBlockingIncomingDamage)
            {
                return;
            }

            // Reached only when the shadow gate is not blocking, so a refusal here means the
            // swordsman requirement is on and the swordsman is not vulnerable; the hit goes to
            // that component and nothing is subtracted.
            if (!CanReceiveDamageNow && swordsmanGate != null)
            {
                swordsmanGate.TakeHit();
                return;
            }

            ApplyDamage(1);
        }

        /// <summary>
        /// Deals one point through ApplyDamage, so the clash guard and CanReceiveDamage checks
        /// still apply; returns whether damage landed.
        /// </summary>
        public bool TakeHitFromSwordsmanVulnerability()
        {
            return ApplyDamage(1);
        }

        public bool ApplyCounterDamage(int amount, Vector2 hitDirection)
        {
            lastHitDirection = hitDirection;
            return ApplyCounterDamage(amount);
        }

        /// <summary>
        /// Skips the clash guard, shadow block and vulnerability requirement that ApplyDamage
        /// enforces; returns true whenever damage was applied.
        /// </summary>
        public bool ApplyCounterDamage(int amount)
        {
            if (isDead || amount <= 0)
            {
                return false;
            }

            currentHealth = Mathf.Max(0, currentHealth - amount);
            HealthChanged?.Invoke(this, currentHealth, MaxHealth);

            if (currentHealth <= 0)
            {
                Die();
            }
            else
            {
                PlayHitFeedback();
            }

            return true;
        }

        /// <summary>
        /// Returns false without changing anything when the enemy is dead, the amount is not
        /// positive, the clash guard protects it, or CanReceiveDamage refuses.
        /// </summary>
        public bool ApplyDamage(int amount)
        {
            if (isDead || amount <= 0 || WeaponClashGuard.IsProtected(transform) || !CanReceiveDamage())
            {
                return false;
            }

            // Clamped at zero so overkill reports 0; e.g. 2 health minus 5 gives 0, fires
            // HealthChanged with 0, then calls Die.
            currentHealth = Mathf.Max(0, currentHealth - amount);
            // Fires before Die or hit feedback, so listeners see the new value even on the killing
            // blow while the object is still active.
            HealthChanged?.Invoke(this, currentHealth, MaxHealth);

            if (currentHealth <= 0)
            {
                Die();
            }
            else
            {
                PlayHitFeedback();
            }

            return true;
        }

        /// <summary>
        /// Shadow blocking always refuses; otherwise damage is refused only when the requirement is
        /// on, a swordsman component exists and it is not vulnerable.
        /// </summary>
        private bool CanReceiveDamage()
        {
            if (shadowGate != null && shadowGate.IsBlockingIncomingDamage)
            {
                return false;
            }

            return !requireSwordsmanVulnerableState || swordsmanGate == null || swordsmanGate.IsVulnerable;
        }

        private void Die()
        {
            if (isDead)
            {
                return;
            }

            // Set before any effect or event, so a damage call made from a Died listener returns
            // early instead of running the death twice.
            isDead = true;
            // The out argument lets the blood effect replace lastHitDirection, which the ground
            // decal on the next line then uses.
            bloodOnDeath.Play(transform.position + bloodSpawnOffset, lastHitDirection, out lastHitDirection);
            SpawnGroundBloodDecal(true);
            // Raised before the object is disabled or destroyed, so listeners can still read this
            // component and its transform.
            Died?.Invoke(this);
            ScoreTracker.ReportKill();
            if (soulPickupPrefab != null)
            {
                Instantiate(soulPickupPrefab, transform.position, Quaternion.identity).Configure(soulExperienceValue, soulCurrencyValue);
            }
            SpawnVfx(deathVfxPrefab, deathVfxLifetime);
            GameAudio.PlaySfx(deathCue, transform.position);

            // Disable keeps the object and triggers OnDisable on its components; Destroy takes
            // effect at the end of the frame.
            if (deathBehaviour == DeathBehaviour.Disable)
            {
                gameObject.SetActive(false);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void PlayHitFeedback()
        {
            bloodOnHit.Play(transform.position + bloodSpawnOffset, lastHitDirection, out lastHitDirection);
            SpawnGroundBloodDecal(false);
            SpawnVfx(hitVfxPrefab, hitVfxLifetime);
            GameAudio.PlaySfx(hitCue, transform.position);

            // Blink skipped when turned off, without a renderer, or with a non-positive duration.
            if (!flashOnHit || damageFlashRenderer == null || damageFlashDuration <= 0f)
            {
                return;
            }

            // The running blink is stopped and the captured colour put back first, so the new
            // routine captures the real sprite colour, not the flash tint.
            if (damageFlashRoutine != null)
            {
                StopCoroutine(damageFlashRoutine);

                if (hasDamageFlashOriginalColor)
                {
                    damageFlashRenderer.color = damageFlashOriginalColor;
                }
            }

            damageFlashRoutine = StartCoroutine(DamageFlashRoutine());
        }

        private void SpawnGroundBloodDecal(bool isDeath)
        {
            if (isDeath && !spawnGroundBloodOnDeath)
            {
                return;
            }

            if (!isDeath && !spawnGroundBloodOnHit)
            {
                return;
            }

            // Chance and droplet bounds depend on whether this is a death: deaths add one to the
            // minimum and two to the maximum, so the defaults 2..4 become 3..6 droplets.
            var request = new BloodGroundDecalSpawner.Request
            {
                DecalPrefab = groundBloodDecalPrefab,
                DecalVariants = groundBloodDecalVariants,
                Position = transform.position + groundBloodSpawnOffset,
                Direction = lastHitDirection,
                Chance = isDeath ? groundBloodDeathChance : groundBloodHitChance,
                MinScale = groundBloodMinScale,
                MaxScale = groundBloodMaxScale,
                MinLifetime = groundBloodMinLifetime,
                MaxLifetime = groundBloodMaxLifetime,
                FadeDuration = groundBloodFadeDuration,
                MaxActiveDecals = maxActiveGroundBloodDecals,
                SortingOrder = groundBloodSortingOrder,
                Color = groundBloodColor,
                DriedColor = groundBloodDriedColor,
                DryFraction = groundBloodDryFraction,
                MinDroplets = isDeath ? groundBloodMinDroplets + 1 : groundBloodMinDroplets,
                MaxDroplets = isDeath ? groundBloodMaxDroplets + 2 : groundBloodMaxDroplets,
                SprayDistanceMin = groundBloodSprayDistanceMin,
                SprayDistanceMax = groundBloodSprayDistanceMax,
                SpraySpreadDegrees = groundBloodSpraySpreadDegrees,
                DropletScaleMultiplier = groundBloodDropletScale,
                DropletMaxStaggerSeconds = groundBloodDropletStaggerSeconds
            };

            BloodGroundDecalSpawner.Spawn(request);
        }

        /// <summary>
        /// Alternates flash and captured colour so the whole blink takes damageFlashDuration.
        /// </summary>
        private IEnumerator DamageFlashRoutine()
        {
            damageFlashOriginalColor = damageFlashRenderer.color;
            hasDamageFlashOriginalColor = true;

            // At least one blink. Example: 0.16 s with 2 blinks gives 0.04 s per step: tinted,
            // restored, tinted, restored.
            var blinkCount = Mathf.Max(1, damageFlashBlinkCount);
            var blinkStepDuration = damageFlashDuration / (blinkCount * 2f);

            for (var i = 0; i < blinkCount; i++)
            {
                damageFlashRenderer.color = damageFlashColor;
                yield return new WaitForSeconds(blinkStepDuration);
                damageFlashRenderer.color = damageFlashOriginalColor;
                yield return new WaitForSeconds(blinkStepDuration);
            }

            // The final restore and cleared flag mark the blink finished, so OnDisable and
            // PlayHitFeedback skip their own restore.
            damageFlashRenderer.color = damageFlashOriginalColor;
            hasDamageFlashOriginalColor = false;
            damageFlashRoutine = null;
        }

        /// <summary>
        /// Spawns an unparented effect at the enemy's position and destroys it after lifetime
        /// seconds, so it outlives a destroyed enemy.
        /// </summary>
        private void SpawnVfx(GameObject prefab, float lifetime)
        {
            if (prefab == null)
            {
                return;
            }

            var spawned = Instantiate(prefab, transform.position, Quaternion.identity);
            Destroy(spawned, lifetime);
        }
    }
}
