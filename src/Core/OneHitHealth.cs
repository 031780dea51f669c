/*
 * Tracks whether this object has been hit, either dying on the first applied hit or counting down
 * a pool of lives. Both TakeHit overloads first drop the hit if the object is dead, invulnerable,
 * guarded by a weapon clash or turned into a dodge counter; the parry window is checked only by
 * TakeHit. A hit that gets through goes to ApplyHit, which applies the action lockout, parry
 * cancel, knockback and hit VFX. It then calls LoseLife or Die. Those methods share isDead,
 * isInvulnerable, lastHitDirection and three coroutine handles, which OnDisable and OnDestroy stop
 * and reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TopDown.Audio;
using TopDown.Combat;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDown.Core
{
    public class OneHitHealth : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// OneHit sends every applied hit straight to Die; Lives takes one life per hit and calls
        /// Die only when the count reaches zero.
        /// </summary>
        public enum HitMode
        {
            OneHit,
            Lives
        }

        /// <summary>
        /// Die reads this only after the death events, blood and audio have already run.
        /// </summary>
        public enum DeathBehaviour
        {
            Destroy,
            Disable,
            /// <summary>
            /// Waits reloadDelaySeconds, then reloads the active scene; disabling or destroying
            /// this object first stops that wait.
            /// </summary>
            ReloadScene
        }

        /// <summary>
        /// Raised right after isDead is set and before the death behaviour destroys or disables the
        /// object, so listeners still see it in the scene.
        /// </summary>
        public event Action<OneHitHealth> Died;
        /// <summary>
        /// Raised only in Lives mode, once per life lost, including the last one; in OneHit mode
        /// only Died fires.
        /// </summary>
        public event Action<OneHitHealth> HitTaken;
        /// <summary>
        /// Arguments are the sender, current lives and max lives; raised from Start, AddMaxLives,
        /// RestoreLives and LoseLife.
        /// </summary>
        public event Action<OneHitHealth, int, int> LivesChanged;

        [Header("Hit Mode")]
        [SerializeField] private HitMode hitMode = HitMode.OneHit;
        /// <summary>
        /// Read only through MaxLives, which treats zero or negative values as 1.
        /// </summary>
        [SerializeField] private int maxLives = 3;
        /// <summary>
        /// Used only after a life is lost and survived; zero or less skips the invulnerability.
        /// </summary>
        [SerializeField] private float postHitInvulnerabilitySeconds = 0.75f;
        [SerializeField] private bool flashOnLifeLost = true;

        [Header("Hit Feedback")]
        [SerializeField] private SpriteRenderer damageFlashRenderer;
        [SerializeField] private Color damageFlashColor = new Color(1f, 0.35f, 0.35f, 1f);
        [SerializeField] private float damageFlashDuration = 0.28f;
        /// <summary>
        /// Clamped to at least 1; damageFlashDuration is split into two equal steps per blink.
        /// </summary>
        [SerializeField] private int damageFlashBlinkCount = 3;
        [SerializeField] private GameObject hitVfxPrefab;
        [SerializeField] private Vector3 hitVfxSpawnOffset;
        [SerializeField] private float hitVfxLifetime = 0.45f;
        /// <summary>
        /// If either this value or the duration is approximately zero, ApplyHitKnockback does
        /// nothing.
        /// </summary>
        [SerializeField] private float hitKnockbackDistance = 0.35f;
        [SerializeField] private float hitKnockbackDuration = 0.08f;
        /// <summary>
        /// Applied on every hit that gets through, in both modes, before lives are counted.
        /// </summary>
        [SerializeField] private float hitActionLockoutSeconds = 0.24f;

        [Header("Hit Audio")]
        [SerializeField] private AudioCue hitCue;
        [SerializeField] private AudioCue deathCue;

        [Header("Hit Action Lockout")]
        [SerializeField] private PlayerActionGate actionGate;

        [Header("Perfect Dodge Counter")]
        [SerializeField] private PlayerDodgeCounter dodgeCounter;

        [Header("Death")]
        [SerializeField] private DeathBehaviour deathBehaviour = DeathBehaviour.Destroy;
        [SerializeField] private float reloadDelaySeconds = 0.5f;
        [SerializeField] private GameObject bloodVfxPrefab;
        [SerializeField] private Vector3 bloodSpawnOffset;
        [SerializeField] private float bloodVfxLifetime = 1.25f;
        [SerializeField] private bool randomizeBloodRotation = true;

        [Header("Blood VFX (randomized)")]
        [Tooltip("Random blood splat played when the player loses a life (survives). Add several variants for variety.")]
        [SerializeField] private RandomOneShotVfx bloodOnHit = new RandomOneShotVfx();
        [Tooltip("Random blood burst played when the player dies.")]
        [SerializeField] private RandomOneShotVfx bloodOnDeath = new RandomOneShotVfx();

        [Header("Ground Blood Decals")]
        [SerializeField] private bool spawnGroundBloodOnHit = true;
        [SerializeField] private bool spawnGroundBloodOnDeath = true;
        [SerializeField, Range(0f, 1f)] private float groundBloodHitChance = 0.75f;
        [SerializeField, Range(0f, 1f)] private float groundBloodDeathChance = 1f;
        [SerializeField] private GameObject groundBloodDecalPrefab;
        [Tooltip("Optional pool of stain prefabs picked at random (pools, streaks, droplets). Falls back to the single prefab above when empty.")]
        [SerializeField] private GameObject[] groundBloodDecalVariants;
        [SerializeField] private Vector3 groundBloodSpawnOffset;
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

        public bool IsDead => isDead;
        public bool IsInvulnerable => isInvulnerable;
        /// <summary>
        /// In OneHit mode this reports 1 while alive and 0 once dead, so the UI can treat both
        /// modes the same way.
        /// </summary>
        public int CurrentLives => hitMode == HitMode.Lives ? currentLives : isDead ? 0 : 1;
        public int MaxLives => hitMode == HitMode.Lives ? Mathf.Max(1, maxLives) : 1;

        /// <summary>
        /// Each handle is kept so that a restart can stop the running routine and OnDisable or
        /// OnDestroy can stop it as well.
        /// </summary>
        private Coroutine reloadCoroutine;
        private Coroutine invulnerabilityCoroutine;
        private Coroutine damageFlashCoroutine;
        private Color damageFlashOriginalColor;
        /// <summary>
        /// Set only while a flash holds a captured color, so a restore never writes a stale or
        /// unset color.
        /// </summary>
        private bool hasDamageFlashOriginalColor;
        private PlayerParry playerParry;
        private PlayerController playerController;
        private int currentLives;
        private bool isDead;
        private bool isInvulnerable;
        /// <summary>
        /// Set by ApplyHit, then replaced through the out argument of the blood VFX Play call; the
        /// ground decal reads that replaced value.
        /// </summary>
        private Vector2 lastHitDirection;

        private void Awake()
        {
            // Uses the clamped MaxLives, so the count always starts full and is at least 1; in
            // OneHit mode this is 1.
            currentLives = MaxLives;

            if (damageFlashRenderer == null)
            {
                TryGetComponent(out damageFlashRenderer);
            }

            TryGetComponent(out playerParry);
            TryGetComponent(out playerController);

            if (actionGate == null)
            {
                TryGetComponent(out actionGate);
            }

            if (dodgeCounter == null)
            {
                TryGetComponent(out dodgeCounter);
            }
        }

        private void Start()
        {
            // Raised in Start rather than Awake so that subscribers hooked up in Awake or OnEnable
            // receive the starting count.
            LivesChanged?.Invoke(this, CurrentLives, MaxLives);
        }

        /// <summary>
        /// A call in OneHit mode turns on Lives mode with one life, then adds the amount. For
        /// example, amount 2 while alive gives maxLives 3 and currentLives min(3, 1+2) = 3 when
        /// healing, or stays at 1 without healing.
        /// </summary>
        public void AddMaxLives(int amount, bool healAddedLives = true)
        {
            if (amount <= 0 || isDead)
            {
                return;
            }

            if (hitMode != HitMode.Lives)
            {
                hitMode = HitMode.Lives;
                maxLives = 1;
                currentLives = Mathf.Max(currentLives, 1);
            }

            // Max(1, …) keeps MaxLives valid even if maxLives was set to zero or below in the
            // inspector.
            maxLives = Mathf.Max(1, maxLives + amount);
            currentLives = healAddedLives
                ? Mathf.Min(MaxLives, currentLives + amount)
                : Mathf.Min(currentLives, MaxLives);

            LivesChanged?.Invoke(this, CurrentLives, MaxLives);
        }

        /// <summary>
        /// Has no effect in OneHit mode; the result is capped at MaxLives, so 2 of 3 lives plus 5
        /// gives 3.
        /// </summary>
        public void RestoreLives(int amount)
        {
            if (amount <= 0 || isDead || hitMode != HitMode.Lives)
            {
                return;
            }

            currentLives = Mathf.Min(MaxLives, currentLives + amount);
            LivesChanged?.Invoke(this, CurrentLives, MaxLives);
        }

        public void TakeHit()
        {
            // A zero direction makes knockback fall back to the opposite of the controller's
            // facing direction.
            TakeHit(Vector2.zero);
        }

        public void TakeHit(Vector2 hitDirection)
        {
            // Any protection drops the hit completely, with no lockout, VFX or life loss.
            if (isDead || isInvulnerable || IsProtectedByParry() || WeaponClashGuard.IsProtected(transform))
            {
                return;
            }

            // The dodge counter is asked only after the protection checks pass, so it fires only
            // on a hit that would otherwise land; a true result consumes the hit.
            if (TryConvertToCounter(hitDirection))
            {
                return;
            }

            ApplyHit(hitDirection);
        }

        public void TakeUnblockableHit(Vector2 hitDirection)
        {
            // Ignores the parry window; a weapon clash, invulnerability or a dodge counter still protects the player.
            if (isDead || isInvulnerable || WeaponClashGuard.IsProtected(transform))
            {
                return;
            }

            if (TryConvertToCounter(hitDirection))
            {
                return;
            }

            ApplyHit(hitDirection);
        }

        private bool TryConvertToCounter(Vector2 hitDirection)
        {
            // Returns false when no PlayerDodgeCounter is assigned or found, so the hit proceeds.
            return dodgeCounter != null && dodgeCounter.TryInterceptWithCounter(hitDirection);
        }

        /// <summary>
        /// Shares invulnerabilityCoroutine with post-hit invulnerability, so each call replaces
        /// whatever window is running. A 0.5 s call made with 2 s remaining ends the window after
        /// 0.5 s.
        /// </summary>
        public void BeginTemporaryInvulnerability(float duration)
        {
            if (isDead || duration <= 0f)
            {
                return;
            }

            if (invulnerabilityCoroutine != null)
            {
                StopCoroutine(invulnerabilityCoroutine);
            }

            invulnerabilityCoroutine = StartCoroutine(TemporaryInvulnerabilityRoutine(duration));
        }

        /// <summary>
        /// If this routine is stopped for a restart, the flag stays true until the new routine
        /// clears it; StopInvulnerabilityCoroutine clears it when stopping for good.
        /// </summary>
        private IEnumerator TemporaryInvulnerabilityRoutine(float duration)
        {
            isInvulnerable = true;
            yield return new WaitForSeconds(duration);
            isInvulnerable = false;
            invulnerabilityCoroutine = null;
        }

        private void ApplyHit(Vector2 hitDirection)
        {
            // Stored first so that the blood and ground-decal effects in LoseLife or Die can use
            // the hit direction.
            lastHitDirection = hitDirection;
            actionGate?.ApplyDamageLockout(hitActionLockoutSeconds);
            // Lockout, parry cancel, knockback and hit VFX run before the life check, so the
            // killing hit gets them too.
            playerParry?.CancelParryAfterDamage();
            ApplyHitKnockback(hitDirection);
            SpawnHitVfx();

            if (hitMode == HitMode.Lives)
            {
                LoseLife();
                return;
            }

            Die();
        }

        private bool IsProtectedByParry()
        {
            return playerParry != null && playerParry.IsPerfectParryWindowActive;
        }

        private void LoseLife()
        {
            // Clamped so extra hits can never push the count below zero.
            currentLives = Mathf.Max(0, currentLives - 1);
            HitTaken?.Invoke(this);
            // Raised before the death check, so listeners see 0 lives just before Died.
            LivesChanged?.Invoke(this, currentLives, MaxLives);

            // On the last life Die takes over, and the survivor-only effects (flash, hit cue,
            // invulnerability) are skipped.
            if (currentLives <= 0)
            {
                Die();
                return;
            }

            SpawnBloodVfx();
            // The out argument overwrites lastHitDirection before SpawnGroundBloodDecal reads it
            // on the next line.
            bloodOnHit.Play(transform.position + bloodSpawnOffset, lastHitDirection, out lastHitDirection);
            SpawnGroundBloodDecal(false);
            // Invulnerability starts only after a survived hit, which stops follow-up hits from
            // draining several lives at once.
            StartInvulnerability();

            PlayDamageFlash();
            GameAudio.PlaySfx(hitCue, transform.position);
        }

        private void Die()
        {
            // Set before any callback, so a TakeHit triggered by a Died listener returns early
            // instead of dying twice.
            isDead = true;
            Died?.Invoke(this);
            SpawnBloodVfx();
            bloodOnDeath.Play(transform.position + bloodSpawnOffset, lastHitDirection, out lastHitDirection);
            SpawnGroundBloodDecal(true);
            GameAudio.PlaySfx(deathCue, transform.position);

            switch (deathBehaviour)
            {
                case DeathBehaviour.Destroy:
                    Destroy(gameObject);
                    break;
                case DeathBehaviour.Disable:
                    // Deactivation fires OnDisable, which stops the invulnerability and flash
                    // routines and restores the sprite color.
                    gameObject.SetActive(false);
                    break;
                case DeathBehaviour.ReloadScene:
                    // Runs on this component, so the object has to stay active for the reload
                    // delay.
                    reloadCoroutine = StartCoroutine(ReloadSceneRoutine());
                    break;
            }
        }

        private void StartInvulnerability()
        {
            // Zero or negative post-hit duration leaves the player open to the next hit straight
            // away.
            if (postHitInvulnerabilitySeconds <= 0f)
            {
                return;
            }

            if (invulnerabilityCoroutine != null)
            {
                StopCoroutine(invulnerabilityCoroutine);
            }

            invulnerabilityCoroutine = StartCoroutine(InvulnerabilityRoutine());
        }

        private IEnumerator InvulnerabilityRoutine()
        {
            isInvulnerable = true;
            yield return new WaitForSeconds(postHitInvulnerabilitySeconds);
            isInvulnerable = false;
            invulnerabilityCoroutine = null;
        }

        private void PlayDamageFlash()
        {
            if (!flashOnLifeLost || damageFlashRenderer == null || damageFlashDuration <= 0f)
            {
                return;
            }

            // Restoring before the restart matters: otherwise the new routine would capture the
            // flash color as the original and leave the sprite tinted.
            if (damageFlashCoroutine != null)
            {
                StopCoroutine(damageFlashCoroutine);
                RestoreDamageFlashColor();
            }

            damageFlashCoroutine = StartCoroutine(DamageFlashRoutine());
        }

        private void ApplyHitKnockback(Vector2 hitDirection)
        {
            if (playerController == null || Mathf.Approximately(hitKnockbackDistance, 0f) || Mathf.Approximately(hitKnockbackDuration, 0f))
            {
                return;
            }

            // A zero hit direction becomes the opposite of the controller's facing direction; if
            // that is also zero, no knockback is applied.
            Vector2 resolvedDirection = hitDirection;
            if (Mathf.Approximately(resolvedDirection.sqrMagnitude, 0f))
            {
                resolvedDirection = -playerController.FacingDirection;
            }

            if (Mathf.Approximately(resolvedDirection.sqrMagnitude, 0f))
            {
                return;
            }

            // The direction is normalized, so only its angle matters; distance and duration come
            // from the serialized fields.
            playerController.ApplyKnockback(resolvedDirection.normalized, hitKnockbackDistance, hitKnockbackDuration);
        }

        private void SpawnHitVfx()
        {
            if (hitVfxPrefab == null)
            {
                return;
            }

            // Spawned unparented at a fixed offset with no rotation, and destroyed after
            // hitVfxLifetime.
            GameObject vfx = Instantiate(hitVfxPrefab, transform.position + hitVfxSpawnOffset, Quaternion.identity);
            Destroy(vfx, hitVfxLifetime);
        }

        private IEnumerator DamageFlashRoutine()
        {
            // Captured on each run, which is why PlayDamageFlash restores the color before
            // starting over.
            damageFlashOriginalColor = damageFlashRenderer.color;
            hasDamageFlashOriginalColor = true;
            int blinkCount = Mathf.Max(1, damageFlashBlinkCount);
            // With the defaults, 0.28 / (3 × 2) ≈ 0.047 s per step, so each blink is about 0.093
            // s.
            float blinkStepDuration = damageFlashDuration / (blinkCount * 2f);

            for (int i = 0; i < blinkCount; i++)
            {
                damageFlashRenderer.color = damageFlashColor;
                yield return new WaitForSeconds(blinkStepDuration);

                damageFlashRenderer.color = damageFlashOriginalColor;
                yield return new WaitForSeconds(blinkStepDuration);
            }

            // Clears hasDamageFlashOriginalColor, so later restores from OnDisable do nothing.
            RestoreDamageFlashColor();
            damageFlashCoroutine = null;
        }

        private IEnumerator ReloadSceneRoutine()
        {
            yield return new WaitForSeconds(reloadDelaySeconds);
            // Reloads by build index, so the current scene is loaded again.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        private void StopReloadCoroutine()
        {
            if (reloadCoroutine == null)
            {
                return;
            }

            StopCoroutine(reloadCoroutine);
            reloadCoroutine = null;
        }

        private void StopInvulnerabilityCoroutine()
        {
            if (invulnerabilityCoroutine == null)
            {
                return;
            }

            StopCoroutine(invulnerabilityCoroutine);
            invulnerabilityCoroutine = null;
            // Cleared here because the stopped routine never reaches its own reset of
            // isInvulnerable.
            isInvulnerable = false;
        }

        private void StopDamageFlashCoroutine()
        {
            if (damageFlashCoroutine != null)
            {
                StopCoroutine(damageFlashCoroutine);
                damageFlashCoroutine = null;
            }

            // Runs even when no flash is active; the flag check in RestoreDamageFlashColor makes
            // that a no-op.
            RestoreDamageFlashColor();
        }

        private void RestoreDamageFlashColor()
        {
            // Also skips when the renderer is gone, for example during teardown.
            if (!hasDamageFlashOriginalColor || damageFlashRenderer == null)
            {
                return;
            }

            damageFlashRenderer.color = damageFlashOriginalColor;
            hasDamageFlashOriginalColor = false;
        }

        private void SpawnBloodVfx()
        {
            if (bloodVfxPrefab == null)
            {
                return;
            }

            // A random angle around Z from 0 to 360 degrees, so repeated splats don't look the
            // same.
            Quaternion rotation = randomizeBloodRotation
                ? Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f))
                : Quaternion.identity;

            GameObject bloodVfx = Instantiate(bloodVfxPrefab, transform.position + bloodSpawnOffset, rotation);
            Destroy(bloodVfx, bloodVfxLifetime);
        }

        private void SpawnGroundBloodDecal(bool isDeath)
        {
            // The two flags pick per case whether a decal is requested at all; the chance passed
            // below also depends on isDeath.
            if (isDeath && !spawnGroundBloodOnDeath)
            {
                return;
            }

            if (!isDeath && !spawnGroundBloodOnHit)
            {
                return;
            }

            // Every setting is forwarded to the static spawner, along with the hit direction
            // updated by the blood VFX call.
            BloodGroundDecalSpawner.Spawn(new BloodGroundDecalSpawner.Request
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
            });
        }

        /// <summary>
        /// Stops every routine so that a disabled object neither reloads the scene nor stays
        /// invulnerable or tinted.
        /// </summary>
        private void OnDisable()
        {
            StopReloadCoroutine();
            StopInvulnerabilityCoroutine();
            StopDamageFlashCoroutine();
        }

        /// <summary>
        /// Unity calls OnDisable before OnDestroy on an enabled object, so these calls usually find
        /// null handles and a cleared flag, and return without doing anything.
        /// </summary>
        private void OnDestroy()
        {
            StopReloadCoroutine();
            StopInvulnerabilityCoroutine();
            StopDamageFlashCoroutine();
        }
    }
}
