/*
 * Drives a miniboss on top of EnemyHealth: health is split into three phases, each with its own
 * tint plus move speed, attack cooldown and tell multipliers pushed to the duelist, and a periodic
 * dash slash is added once the unlock phase is reached. Phase changes come from the HealthChanged
 * event, and Died removes the runtime boss bar. The dash loop is a coroutine started in OnEnable:
 * wait the cooldown, find the tagged player, lock the duelist's own actions, play a blinking
 * backstep windup, then lunge with the melee hitbox active and release the lock. OnDisable
 * unsubscribes, stops the loop and undoes any lock, hitbox or tint left mid-dash.
 */
using System.Collections;
using TMPro;
using TopDown.Combat;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Enemies
{
    /// <summary>
    /// Ensures an EnemyHealth on the same object, which Awake picks up when the field is unset.
    /// </summary>
    [RequireComponent(typeof(EnemyHealth))]
    public class EnemyMinibossRonin : MonoBehaviour
    {
        [SerializeField] private EnemyHealth health;
        [SerializeField] private EnemySwordsmanDuelist duelist;
        [SerializeField] private EnemyParryableMeleeAttack meleeAttack;
        [SerializeField] private Rigidbody2D cachedRigidbody2D;
        [SerializeField] private SpriteRenderer visualRenderer;
        [SerializeField] private string displayName = "Ashen Ronin";
        [SerializeField] private string playerTag = "Player";

        [Header("Boss Bar")]
        [SerializeField] private bool createRuntimeBossBar = true;
        [SerializeField] private TMP_FontAsset bossBarFont;
        [SerializeField] private Color bossBarFillColor = new Color(0.9f, 0.15f, 0.08f, 1f);

        [Header("Phases")]
        [SerializeField, Range(0.05f, 0.95f)] private float phaseTwoHealthPercent = 0.66f;
        [SerializeField, Range(0.05f, 0.95f)] private float phaseThreeHealthPercent = 0.33f;
        [SerializeField] private Color phaseOneColor = Color.white;
        [SerializeField] private Color phaseTwoColor = new Color(1f, 0.78f, 0.48f, 1f);
        [SerializeField] private Color phaseThreeColor = new Color(1f, 0.38f, 0.32f, 1f);
        [SerializeField] private GameObject phaseChangeVfxPrefab;
        [SerializeField] private float phaseChangeVfxLifetime = 0.8f;

        [Header("Phase Tuning")]
        [SerializeField] private float phaseOneMoveSpeedMultiplier = 1f;
        [SerializeField] private float phaseOneAttackCooldownMultiplier = 1f;
        [SerializeField] private float phaseOneTellDurationMultiplier = 1f;
        [SerializeField] private float phaseTwoMoveSpeedMultiplier = 1.15f;
        [SerializeField] private float phaseTwoAttackCooldownMultiplier = 0.85f;
        [SerializeField] private float phaseTwoTellDurationMultiplier = 0.9f;
        [SerializeField] private float phaseThreeMoveSpeedMultiplier = 1.28f;
        [SerializeField] private float phaseThreeAttackCooldownMultiplier = 0.7f;
        [SerializeField] private float phaseThreeTellDurationMultiplier = 0.78f;

        [Header("Dash Slash")]
        [SerializeField] private bool enableDashSlash = true;
        /// <summary>
        /// Compared with currentPhase after a floor of 1, so values of 1 or less allow dashing from
        /// the start.
        /// </summary>
        [SerializeField] private int dashUnlockPhase = 2;
        [SerializeField] private float dashCooldown = 4.5f;
        [SerializeField] private float dashTellDuration = 0.38f;
        [SerializeField] private float dashDuration = 0.18f;
        [SerializeField] private float dashDistance = 1.65f;
        /// <summary>
        /// Counted from the start of the lunge; only the part beyond dashDuration adds a wait after
        /// the movement ends.
        /// </summary>
        [SerializeField] private float dashHitboxDuration = 0.26f;
        [SerializeField] private GameObject dashTellVfxPrefab;
        [SerializeField] private float dashTellVfxLifetime = 0.5f;
        [SerializeField] private Color dashWindupFlashColor = new Color(1f, 0.85f, 0.15f, 1f);
        [SerializeField] private float dashWindupBlinkInterval = 0.07f;
        [SerializeField] private float dashWindupBackstepDistance = 0.18f;
        [SerializeField] private float dashTellShakeDuration = 0.12f;
        [SerializeField] private float dashTellShakeMagnitude = 0.06f;

        private BossHealthBar bossHealthBar;
        private Transform targetTransform;
        private Coroutine dashRoutine;
        /// <summary>
        /// Colour the windup blinks against and restores to. ApplyPhase also updates it, so a phase
        /// change mid-windup leaves the new phase tint afterwards. The flag below limits restores
        /// to times when the windup captured it.
        /// </summary>
        private Color dashWindupBaseColor;
        private bool hasDashWindupBaseColor;
        /// <summary>
        /// Starts at 1 and is set again by Start through ApplyPhase.
        /// </summary>
        private int currentPhase = 1;

        /// <summary>
        /// Fills only unset references from this object, and finds the melee attack among children
        /// including inactive ones, so inspector assignments take priority.
        /// </summary>
        private void Awake()
        {
            if (health == null)
            {
                TryGetComponent(out health);
            }

            if (duelist == null)
            {
                TryGetComponent(out duelist);
            }

            if (meleeAttack == null)
            {
                meleeAttack = GetComponentInChildren<EnemyParryableMeleeAttack>(true);
            }

            if (cachedRigidbody2D == null)
            {
                TryGetComponent(out cachedRigidbody2D);
            }

            if (visualRenderer == null)
            {
                TryGetComponent(out visualRenderer);
            }
        }

        /// <summary>
        /// Subscriptions pair with OnDisable. The null check keeps a single dash loop, and
        /// OnDisable clears the handle so a re-enable starts a fresh one.
        /// </summary>
        private void OnEnable()
        {
            if (health != null)
            {
                health.HealthChanged += OnHealthChanged;
                health.Died += OnDied;
            }

            if (dashRoutine == null)
            {
                dashRoutine = StartCoroutine(DashSlashRoutine());
            }
        }

        /// <summary>
        /// Runs after OnEnable and applies phase one without feedback, so the tint and duelist
        /// tuning start at phase-one values; it then builds the boss bar if enabled.
        /// </summary>
        private void Start()
        {
            ApplyPhase(1, false);
            if (createRuntimeBossBar && health != null)
            {
                bossHealthBar = BossHealthBar.CreateRuntime(health, displayName, bossBarFont, bossBarFillColor);
            }
        }

        /// <summary>
        /// A disable mid-dash would otherwise leave the duelist locked, the hitbox active and the
        /// sprite flash-tinted, because the stopped coroutine never reaches its own cleanup.
        /// </summary>
        private void OnDisable()
        {
            if (health != null)
            {
                health.HealthChanged -= OnHealthChanged;
                health.Died -= OnDied;
            }

            if (dashRoutine != null)
            {
                StopCoroutine(dashRoutine);
                dashRoutine = null;
            }

            duelist?.SetExternalActionLock(false);
            meleeAttack?.EndAttack();
            RestoreDashWindupColor();
        }

        /// <summary>
        /// Recomputes the phase on every health change and reapplies only on a difference, so
        /// feedback plays once per transition. Example with 6 max health and default thresholds: 4
        /// left is 0.667, phase one; 3 is 0.5, phase two; 2 is 0.333, still phase two because it is
        /// above 0.33; 1 is phase three. A large hit can go from one straight to three.
        /// </summary>
        private void OnHealthChanged(EnemyHealth changedHealth, int currentHealth, int maxHealth)
        {
            var nextPhase = GetPhase(changedHealth.NormalizedHealth);
            if (nextPhase != currentPhase)
            {
                ApplyPhase(nextPhase, true);
            }
        }

        private void OnDied(EnemyHealth deadEnemy)
        {
            if (bossHealthBar != null)
            {
                // Destroys the whole root of the boss bar hierarchy, not only its component.
                Destroy(bossHealthBar.transform.root.gameObject);
            }
        }

        /// <summary>
        /// Thresholds are inclusive: health exactly at a threshold already counts as the later
        /// phase.
        /// </summary>
        private int GetPhase(float healthPercent)
        {
            if (healthPercent <= phaseThreeHealthPercent)
            {
                return 3;
            }

            if (healthPercent <= phaseTwoHealthPercent)
            {
                return 2;
            }

            return 1;
        }

        private void ApplyPhase(int phase, bool playFeedback)
        {
            // Clamped so only the three configured tints and tunings are ever used.
            currentPhase = Mathf.Clamp(phase, 1, 3);

            if (visualRenderer != null)
            {
                visualRenderer.color = currentPhase switch
                {
                    2 => phaseTwoColor,
                    3 => phaseThreeColor,
                    _ => phaseOneColor
                };
                // Recorded so a windup in progress returns to the new phase tint rather than the
                // old one.
                dashWindupBaseColor = visualRenderer.color;
            }

            if (duelist != null)
            {
                switch (currentPhase)
                {
                    case 2:
                        duelist.ApplyPhaseTuning(
                            phaseTwoMoveSpeedMultiplier,
                            phaseTwoAttackCooldownMultiplier,
                            phaseTwoTellDurationMultiplier);
                        break;
                    case 3:
                        duelist.ApplyPhaseTuning(
                            phaseThreeMoveSpeedMultiplier,
                            phaseThreeAttackCooldownMultiplier,
                            phaseThreeTellDurationMultiplier);
                        break;
                    default:
                        duelist.ApplyPhaseTuning(
                            phaseOneMoveSpeedMultiplier,
                            phaseOneAttackCooldownMultiplier,
                            phaseOneTellDurationMultiplier);
                        break;
                }
            }

            if (playFeedback)
            {
                SpawnPhaseChangeVfx();
            }
        }

        private void SpawnPhaseChangeVfx()
        {
            if (phaseChangeVfxPrefab == null)
            {
                return;
            }

            SpawnAttachedVfx(phaseChangeVfxPrefab, phaseChangeVfxLifetime);
        }

        /// <summary>
        /// Each cycle waits the full cooldown first, so the first dash comes no sooner than
        /// dashCooldown after enabling. The loop ends once health reports death; with no health
        /// component it keeps cycling while CanUseDashSlash stays false.
        /// </summary>
        private IEnumerator DashSlashRoutine()
        {
            while (health == null || !health.IsDead)
            {
                yield return new WaitForSeconds(dashCooldown);

                if (!CanUseDashSlash())
                {
                    continue;
                }

                EnsureTargetReference();
                if (targetTransform == null)
                {
                    continue;
                }

                // Direction is fixed before the windup, so the lunge keeps it even if the player
                // moves during the tell.
                var dashDirection = GetDirectionToTarget();
                // Blocks the duelist's own actions through windup and lunge; each path below
                // releases it, either on the next failed check or at the end of PerformDashSlash.
                duelist?.SetExternalActionLock(true);
                yield return DashWindupRoutine(dashDirection);

                // Checked again because the windup takes time: the boss may have died, been
                // disabled or lost its target, and the lunge needs the rigidbody.
                if (!CanUseDashSlash() || targetTransform == null || cachedRigidbody2D == null)
                {
                    duelist?.SetExternalActionLock(false);
                    continue;
                }

                yield return PerformDashSlash(dashDirection);
            }
        }

        /// <summary>
        /// True only when the dash is enabled, the phase is at or past the unlock phase (floored at
        /// 1), a health component exists and is not dead, and this component is active and enabled.
        /// </summary>
        private bool CanUseDashSlash()
        {
            return enableDashSlash
                   && currentPhase >= Mathf.Max(1, dashUnlockPhase)
                   && health != null
                   && !health.IsDead
                   && isActiveAndEnabled;
        }

        /// <summary>
        /// Plays tell VFX and shake, then for dashTellDuration alternates flash and base colour
        /// every blink interval while easing back opposite the dash direction.
        /// </summary>
        private IEnumerator DashWindupRoutine(Vector2 dashDirection)
        {
            SpawnDashTellVfx();
            CombatImpactFeedback.Raise(ShakeAction.MinibossDashTell, new CombatImpactFeedback.Request(
                0f, 1f, dashTellShakeDuration, dashTellShakeMagnitude, 0f, 0f, default(Color)));

            // Both floors stop a division by zero and make elapsed always advance, so the loop
            // ends.
            var duration = Mathf.Max(0.01f, dashTellDuration);
            var elapsed = 0f;
            var blinkInterval = Mathf.Max(0.01f, dashWindupBlinkInterval);
            var startPosition = cachedRigidbody2D != null ? cachedRigidbody2D.position : (Vector2)transform.position;
            var backstepPosition = startPosition - (dashDirection * Mathf.Max(0f, dashWindupBackstepDistance));

            if (visualRenderer != null)
            {
                dashWindupBaseColor = visualRenderer.color;
                hasDashWindupBaseColor = true;
            }

            var showFlash = true;
            // Example with 0.38 s and 0.07 s: the loop runs at elapsed 0, 0.07 … 0.35, six steps
            // over about 0.42 s; the last sample is about 0.92 progress, about 98% of the backstep
            // after SmoothStep.
            while (elapsed < duration)
            {
                if (cachedRigidbody2D != null && dashWindupBackstepDistance > 0f)
                {
                    var progress = Mathf.Clamp01(elapsed / duration);
                    // SmoothStep eases the backstep in and out; MovePosition moves the body
                    // through physics rather than setting the transform.
                    cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, backstepPosition, Mathf.SmoothStep(0f, 1f, progress)));
                }

                if (visualRenderer != null)
                {
                    visualRenderer.color = showFlash ? dashWindupFlashColor : dashWindupBaseColor;
                    showFlash = !showFlash;
                }

                yield return new WaitForSeconds(blinkInterval);
                elapsed += blinkInterval;
            }

            // After an odd number of toggles the sprite would still show the flash colour, so the
            // base colour is put back here.
            RestoreDashWindupColor();
        }

        /// <summary>
        /// Relies on cachedRigidbody2D, which the caller checks. Moves in a straight line from the
        /// start to start plus direction times dashDistance, one physics step at a time, with the
        /// hitbox active, then keeps the hitbox on until dashHitboxDuration before ending it and
        /// releasing the lock.
        /// </summary>
        private IEnumerator PerformDashSlash(Vector2 direction)
        {
            var startPosition = cachedRigidbody2D.position;
            // A zero direction would give no movement, so the dash goes right instead.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.right;
            }

            meleeAttack?.BeginAttack();

            var elapsed = 0f;
            var duration = Mathf.Max(0.01f, dashDuration);
            var endPosition = startPosition + (direction * Mathf.Max(0f, dashDistance));

            // Example: 0.18 s with a 0.02 s fixed step gives 9 steps of about 0.18 units over 1.65
            // units; the clamp makes the last step land exactly on the end point.
            while (elapsed < duration)
            {
                elapsed += Time.fixedDeltaTime;
                var progress = Mathf.Clamp01(elapsed / duration);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, progress));
                yield return new WaitForFixedUpdate();
            }

            // With the defaults, the hitbox stays on 0.08 s after the body stops.
            if (dashHitboxDuration > dashDuration)
            {
                yield return new WaitForSeconds(dashHitboxDuration - dashDuration);
            }

            meleeAttack?.EndAttack();
            duelist?.SetExternalActionLock(false);
        }

        /// <summary>
        /// Falls back to the right when no target is cached, or when the target sits on the boss
        /// and normalizing gives a zero vector.
        /// </summary>
        private Vector2 GetDirectionToTarget()
        {
            if (targetTransform == null)
            {
                return Vector2.right;
            }

            var direction = ((Vector2)targetTransform.position - (Vector2)transform.position).normalized;
            return Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.right : direction;
        }

        private void RestoreDashWindupColor()
        {
            if (!hasDashWindupBaseColor || visualRenderer == null)
            {
                return;
            }

            visualRenderer.color = dashWindupBaseColor;
            hasDashWindupBaseColor = false;
        }

        /// <summary>
        /// Searches by tag only when no target is cached; a destroyed target compares equal to null
        /// in Unity, so a later search finds its replacement.
        /// </summary>
        private void EnsureTargetReference()
        {
            if (targetTransform != null)
            {
                return;
            }

            var player = GameObject.FindGameObjectWithTag(playerTag);
            if (player != null)
            {
                targetTransform = player.transform;
            }
        }

        private void SpawnDashTellVfx()
        {
            // Falls back to the phase-change prefab when no dedicated tell prefab is set.
            var prefab = dashTellVfxPrefab != null ? dashTellVfxPrefab : phaseChangeVfxPrefab;
            if (prefab == null)
            {
                return;
            }

            SpawnAttachedVfx(prefab, dashTellVfxLifetime);
        }

        /// <summary>
        /// Instantiates at the boss and passes this transform, a zero offset and the lifetime to a
        /// FollowTransformLifetime on the instance, adding that component when the prefab lacks
        /// one.
        /// </summary>
        private void SpawnAttachedVfx(GameObject prefab, float lifetime)
        {
            if (prefab == null)
            {
                return;
            }

            var spawned = Instantiate(prefab, transform.position, Quaternion.identity);
            if (!spawned.TryGetComponent(out FollowTransformLifetime follow))
            {
                follow = spawned.AddComponent<FollowTransformLifetime>();
            }

            follow.Initialize(transform, Vector3.zero, lifetime, false);
        }
    }
}
