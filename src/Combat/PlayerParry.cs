/*
 * Runs the player's parry. A parry input starts a block coroutine when the cooldown has passed, no
 * block is running, and the action gate allows it (or, with no gate, movement is not locked).
 * During the early perfect window, each frame overlaps a circle around the parry origin twice:
 * once to deflect parryable projectiles and once to parry parryable melee attacks. A set of
 * instance IDs ensures each target is handled at most once per block. Each success raises a screen
 * flash, sound, self-knockback and VFX, and a melee success also tries riposte damage.
 * StopParryRoutine is the shared early exit for disable, destroy and CancelParryAfterDamage.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using TopDown.Core;
using TopDown.Audio;

namespace TopDown.Combat
{
    [RequireComponent(typeof(PlayerController))]
    public class PlayerParry : MonoBehaviour
    {
        [Header("Input")]
        [SerializeField] private InputActionReference parryAction;
        [SerializeField] private PlayerActionGate actionGate;

        [Header("Parry Timing")]
        [SerializeField] private float blockDuration = 0.24f;
        [SerializeField] private float perfectParryWindow = 0.10f;
        /// <summary>
        /// Counted from the block's start, so with the defaults a new parry is possible 0.06 s
        /// after a full 0.24 s block ends.
        /// </summary>
        [SerializeField] private float parryCooldown = 0.30f;
        /// <summary>
        /// Minimum wait imposed by CancelParryAfterDamage. It can extend the normal cooldown but
        /// never shortens it.
        /// </summary>
        [SerializeField] private float postDamageParryLockout = 0.12f;
        [SerializeField] private bool lockFacingDuringParry = true;

        [Header("Parry Detection")]
        [SerializeField] private Transform parryOrigin;
        [SerializeField] private float parryRadius = 1.0f;
        /// <summary>
        /// Baked into the contact filters by ConfigureContactFilters, which OnValidate reruns after
        /// inspector edits.
        /// </summary>
        [SerializeField] private LayerMask projectileLayers;
        [SerializeField] private LayerMask meleeAttackLayers;
        /// <summary>
        /// Handed to each deflected projectile's Deflect call.
        /// </summary>
        [SerializeField] private LayerMask deflectedProjectileHitLayers;

        [Header("Parry Feedback")]
        [SerializeField] private GameObject parryVfxPrefab;
        [SerializeField] private Vector3 parryVfxOffset;
        [SerializeField] private float parryVfxLifetime = 0.35f;
        [SerializeField] private bool screenFlashOnSuccessfulParry = true;
        [SerializeField] private Color screenFlashColor = new Color(0.75f, 0.95f, 1f, 1f);
        [SerializeField] private float screenFlashAlpha = 0.45f;
        [SerializeField] private float screenFlashDuration = 0.12f;

        [SerializeField] private AudioCue blockStanceCue;
        [SerializeField] private AudioCue parryCue;

        [Header("Parry Knockback")]
        [SerializeField] private bool knockbackSelfOnSuccessfulParry = true;
        /// <summary>
        /// Distance and time passed to PlayerController.ApplyKnockback, pushing the player away
        /// from each parried target.
        /// </summary>
        [SerializeField] private float selfKnockbackDistance = 0.18f;
        [SerializeField] private float selfKnockbackDuration = 0.06f;

        [Header("Debug")]
        [SerializeField] private bool drawParryGizmo = true;

        private PlayerController playerController;
        private PlayerCombat playerCombat;
        private PlayerAnimationController playerAnimationController;
        private ContactFilter2D projectileContactFilter;
        private ContactFilter2D meleeAttackContactFilter;
        /// <summary>
        /// Shared by both overlap queries. At most 24 colliders are read per query, and any further
        /// colliders that frame are not seen.
        /// </summary>
        private readonly Collider2D[] overlapResults = new Collider2D[24];
        /// <summary>
        /// Instance IDs of targets already handled in the current block, shared by projectiles and
        /// melee attacks. Cleared when each block starts and on an early stop.
        /// </summary>
        private readonly HashSet<int> handledParryTargetIds = new HashSet<int>();
        private Coroutine parryRoutine;
        private float nextParryTime;
        /// <summary>
        /// Set by OnParryStarted and then every frame by ParryRoutine. Read by
        /// IsPerfectParryWindowActive and by the gizmo.
        /// </summary>
        private bool isPerfectWindowActive;
        /// <summary>
        /// Records that this component pushed a facing lock, so ReleaseParryFacingLock pops only
        /// after a push made here and at most once per push.
        /// </summary>
        private bool parryFacingLockActive;

        public bool IsBlocking => parryRoutine != null;
        public bool IsPerfectParryWindowActive => isPerfectWindowActive;
        public LayerMask DeflectedProjectileHitLayers => deflectedProjectileHitLayers;

        /// <summary>Buff: extends the perfect-parry window.</summary>
        public void AddPerfectParryWindowBonus(float seconds)
        {
            if (seconds <= 0f)
                return;

            // Non-positive amounts are ignored and the result is floored at 0.01 s. ParryRoutine
            // reads the window every frame, so a bonus also lengthens a block already running.
            perfectParryWindow = Mathf.Max(0.01f, perfectParryWindow + seconds);
        }

        /// <summary>
        /// Zero means riposte is off; TryRiposte does nothing until EnableRiposte raises it.
        /// </summary>
        private int riposteDamage;

        /// <summary>
        /// Buff: enables riposte - a perfect parry that hits an enemy melee attack also damages it for <paramref name="damage"/>.
        /// Multiple stacks sum together.
        /// </summary>
        public void EnableRiposte(int damage)
        {
            // Each call adds at least 1, so EnableRiposte(3) followed by EnableRiposte(0) leaves 4
            // damage.
            riposteDamage += Mathf.Max(1, damage);
        }

        private void Awake()
        {
            if (!TryGetComponent(out playerController))
                Debug.LogError("PlayerParry requires a PlayerController.", this);

            TryGetComponent(out playerCombat);
            TryGetComponent(out playerAnimationController);

            if (actionGate == null)
                TryGetComponent(out actionGate);

            // Builds both filters from the serialized layer masks before any overlap query runs.
            ConfigureContactFilters();
        }

        private void OnEnable()
        {
            if (parryAction == null)
                return;

            parryAction.action.Enable();
            parryAction.action.started += OnParryStarted;
        }

        private void OnDisable()
        {
            if (parryAction != null)
            {
                parryAction.action.started -= OnParryStarted;
                parryAction.action.Disable();
            }

            // StopParryRoutine returns at once when no block is running, so disabling while idle
            // leaves the gate untouched.
            StopParryRoutine();
        }

        private void OnDestroy()
        {
            StopParryRoutine();
        }

        private void OnValidate()
        {
            ConfigureContactFilters();
        }

        private void OnParryStarted(InputAction.CallbackContext context)
        {
            // One block at a time: presses during the cooldown or an active block are dropped.
            if (Time.time < nextParryTime || parryRoutine != null)
                return;

            if (actionGate != null)
            {
                if (!actionGate.TryStartAction(PlayerActionGate.PlayerAction.Parry))
                    return;
            }
            else
            {
                if (playerController != null && playerController.IsMovementLocked)
                    return;
            }

            // Facing is locked to the aim direction when there is aim input, otherwise to the
            // current facing. Unlike the dodge, movement is not locked.
            if (lockFacingDuringParry && playerController != null)
            {
                playerController.PushFacingLock(GetCurrentParryFacingDirection());
                parryFacingLockActive = true;
            }

            if (playerAnimationController != null)
                playerAnimationController.TriggerParryAnimation();

            GameAudio.PlaySfx(blockStanceCue, transform.position);

            // The coroutine body runs up to its first yield inside StartCoroutine, so the first
            // target check happens within this same call.
            isPerfectWindowActive = true;
            parryRoutine = StartCoroutine(ParryRoutine());
        }

        /// <summary>
        /// Keeps whichever ready time is later. If damage lands 0.05 s into a block, the cooldown
        /// ends 0.30 s after the start and the lockout 0.17 s after it, so 0.30 stays. This also
        /// applies when no block is running.
        /// </summary>
        public void CancelParryAfterDamage()
        {
            nextParryTime = Mathf.Max(nextParryTime, Time.time + Mathf.Max(0f, postDamageParryLockout));
            StopParryRoutine();
        }

        private IEnumerator ParryRoutine()
        {
            // Cooldown and the handled set reset per block, so a target parried in one block can
            // be parried again in the next.
            nextParryTime = Time.time + parryCooldown;
            handledParryTargetIds.Clear();

            float elapsed = 0f;

            // Timing is frame-based: at 60 fps with the defaults, about six frames fall inside the
            // 0.10 s window and roughly eight more finish the 0.24 s block.
            while (elapsed < blockDuration)
            {
                elapsed += Time.deltaTime;
                // elapsed grows before the test, so the very first check already counts one
                // frame's time.
                isPerfectWindowActive = elapsed <= perfectParryWindow;

                if (isPerfectWindowActive)
                {
                    TryDeflectProjectiles();
                    TryParryMeleeAttacks();
                }

                yield return null;
            }

            // Normal completion leaves the handled set as it is; the next block clears it on
            // start.
            isPerfectWindowActive = false;
            ReleaseParryFacingLock();

            if (actionGate != null)
                actionGate.EndAction(PlayerActionGate.PlayerAction.Parry);

            parryRoutine = null;
        }

        private void TryDeflectProjectiles()
        {
            // The parry origin transform is optional; without it the player's own position is
            // used.
            Vector2 origin = parryOrigin != null ? (Vector2)parryOrigin.position : (Vector2)transform.position;
            int hitCount = Physics2D.OverlapCircle(origin, parryRadius, projectileContactFilter, overlapResults);

            for (int i = 0; i < hitCount; i++)
            {
                Collider2D hitCollider = overlapResults[i];

                if (hitCollider == null)
                    continue;

                if (!TryGetParryableProjectile(hitCollider, out IParryableProjectile projectile, out int projectileId))
                    continue;

                // Add returns false for an ID already handled, so several colliders that resolve
                // to the same ID are handled once.
                if (!handledParryTargetIds.Add(projectileId))
                    continue;

                // Feedback runs once per deflected projectile, so two deflections in one frame
                // give two flashes, two sounds and two knockbacks.
                projectile.Deflect(GetDeflectDirection(origin, hitCollider.transform.position), deflectedProjectileHitLayers);
                ApplySuccessfulParryKnockback(hitCollider.transform.position);
                SpawnParryVfx(origin);
            }
        }

        /// <summary>
        /// Mirrors TryDeflectProjectiles for melee attacks and then tries a riposte. It refills
        /// overlapResults after the projectile loop has finished reading it.
        /// </summary>
        private void TryParryMeleeAttacks()
        {
            Vector2 origin = parryOrigin != null ? (Vector2)parryOrigin.position : (Vector2)transform.position;
            int hitCount = Physics2D.OverlapCircle(origin, parryRadius, meleeAttackContactFilter, overlapResults);

            for (int i = 0; i < hitCount; i++)
            {
                Collider2D hitCollider = overlapResults[i];

                if (hitCollider == null)
                    continue;

                if (!TryGetParryableAttack(hitCollider, out IParryableAttack parryableAttack, out int attackId))
                    continue;

                if (!handledParryTargetIds.Add(attackId))
                    continue;

                parryableAttack.Parry(GetDeflectDirection(origin, hitCollider.transform.position));
                ApplySuccessfulParryKnockback(hitCollider.transform.position);
                SpawnParryVfx(origin);
                TryRiposte(hitCollider, origin);
            }
        }

        /// <summary>
        /// If the player has riposte enabled, damages the attacker that was just parried.
        /// The attacker is identified by resolving the parried attack's collider to its owning EnemyHealth.
        /// </summary>
        public void TryRiposte(Collider2D parriedAttackCollider, Vector2 origin)
        {
            // The attacker is the nearest EnemyHealth on the collider's object or its parents, and
            // dead attackers are skipped.
            if (riposteDamage <= 0 || parriedAttackCollider == null)
                return;

            TopDown.Enemies.EnemyHealth attacker = parriedAttackCollider.GetComponentInParent<TopDown.Enemies.EnemyHealth>();

            if (attacker == null || attacker.IsDead)
                return;

            Vector2 knockbackDirection = (Vector2)attacker.transform.position - origin;
            // Points from the parry origin to the attacker, and falls back to right when the two
            // are within 0.01 units of each other.
            knockbackDirection = knockbackDirection.sqrMagnitude > 0.0001f ? knockbackDirection.normalized : Vector2.right;

            attacker.ApplyCounterDamage(riposteDamage, knockbackDirection);
        }

        public void ApplySuccessfulParryKnockback(Vector3 sourcePosition)
        {
            // Flash and sound play for every successful parry, even when self-knockback is
            // switched off.
            EmitSuccessfulParryScreenFlash();
            GameAudio.PlaySfx(parryCue, transform.position);

            if (!knockbackSelfOnSuccessfulParry || playerController == null)
                return;

            Vector2 knockbackDirection = (Vector2)(transform.position - sourcePosition);

            // When the player stands on the source, the push goes opposite the current parry
            // facing instead.
            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f))
                knockbackDirection = -GetCurrentParryFacingDirection();

            playerController.ApplyKnockback(
                knockbackDirection.normalized,
                selfKnockbackDistance,
                selfKnockbackDuration);
        }

        private void EmitSuccessfulParryScreenFlash()
        {
            // Skipped when the flash is disabled or when either its alpha or its duration is not
            // positive.
            if (!screenFlashOnSuccessfulParry || screenFlashAlpha <= 0f || screenFlashDuration <= 0f)
                return;

            CombatImpactFeedback.Raise(
                ShakeAction.PlayerPerfectParry,
                new CombatImpactFeedback.Request(
                    0f,
                    1f,
                    0f,
                    0f,
                    screenFlashDuration,
                    screenFlashAlpha,
                    screenFlashColor));
        }

        private void ConfigureContactFilters()
        {
            // useTriggers is set so the overlap also finds trigger colliders.
            projectileContactFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = projectileLayers,
                useDepth = false,
                useTriggers = true
            };

            meleeAttackContactFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = meleeAttackLayers,
                useDepth = false,
                useTriggers = true
            };
        }

        /// <summary>
        /// Sends the target along the player's aim when there is aim input, otherwise along facing.
        /// Only without both does it use the line from the parry origin to the target, and up is
        /// the last resort when that line has zero length.
        /// </summary>
        private Vector2 GetDeflectDirection(Vector2 origin, Vector3 projectilePosition)
        {
            if (playerCombat != null && playerCombat.HasAimInput)
            {
                Vector2 aimDirection = playerCombat.CurrentAimDirection;

                if (!Mathf.Approximately(aimDirection.sqrMagnitude, 0f))
                    return aimDirection.normalized;
            }

            if (playerController != null)
            {
                Vector2 facingDirection = playerController.FacingDirection;

                if (!Mathf.Approximately(facingDirection.sqrMagnitude, 0f))
                    return facingDirection.normalized;
            }

            Vector2 fallbackDirection = (Vector2)projectilePosition - origin;
            return Mathf.Approximately(fallbackDirection.sqrMagnitude, 0f)
                ? Vector2.up
                : fallbackDirection.normalized;
        }

        /// <summary>
        /// Spawned at the parry origin plus the offset, not at the target, and destroyed after
        /// parryVfxLifetime seconds.
        /// </summary>
        private void SpawnParryVfx(Vector3 spawnPosition)
        {
            if (parryVfxPrefab == null)
                return;

            GameObject vfxInstance = Instantiate(parryVfxPrefab, spawnPosition + parryVfxOffset, Quaternion.identity);
            Destroy(vfxInstance, parryVfxLifetime);
        }

        /// <summary>
        /// Same aim-then-facing order as GetDeflectDirection, but falls back to down.
        /// </summary>
        private Vector2 GetCurrentParryFacingDirection()
        {
            if (playerCombat != null && playerCombat.HasAimInput)
            {
                Vector2 aimDirection = playerCombat.CurrentAimDirection;

                if (!Mathf.Approximately(aimDirection.sqrMagnitude, 0f))
                    return aimDirection.normalized;
            }

            if (playerController == null)
                return Vector2.down;

            Vector2 facingDirection = playerController.FacingDirection;

            if (Mathf.Approximately(facingDirection.sqrMagnitude, 0f))
                return Vector2.down;

            return facingDirection.normalized;
        }

        /// <summary>
        /// Searches the collider's own object, then its attached rigidbody's object, then its
        /// parents. The ID comes from the object where the projectile was found, except in the
        /// parent case, which uses the root object's ID, so parent-found targets under one root
        /// count as one.
        /// </summary>
        private static bool TryGetParryableProjectile(
            Collider2D hitCollider,
            out IParryableProjectile projectile,
            out int projectileId)
        {
            projectile = null;
            projectileId = 0;

            if (hitCollider.TryGetComponent(out IParryableProjectile hitColliderProjectile))
            {
                projectile = hitColliderProjectile;
                projectileId = hitCollider.gameObject.GetInstanceID();
                return true;
            }

            Rigidbody2D attachedRigidbody = hitCollider.attachedRigidbody;

            if (attachedRigidbody != null &&
                attachedRigidbody.TryGetComponent(out IParryableProjectile attachedRigidbodyProjectile))
            {
                projectile = attachedRigidbodyProjectile;
                projectileId = attachedRigidbody.gameObject.GetInstanceID();
                return true;
            }

            IParryableProjectile parentProjectile = hitCollider.GetComponentInParent<IParryableProjectile>();
            if (parentProjectile == null)
                return false;

            projectile = parentProjectile;
            projectileId = hitCollider.transform.root.gameObject.GetInstanceID();
            return true;
        }

        /// <summary>
        /// Same lookup order and ID rules as TryGetParryableProjectile, applied to melee attacks.
        /// </summary>
        private static bool TryGetParryableAttack(
            Collider2D hitCollider,
            out IParryableAttack parryableAttack,
            out int attackId)
        {
            parryableAttack = null;
            attackId = 0;

            if (hitCollider.TryGetComponent(out IParryableAttack hitColliderAttack))
            {
                parryableAttack = hitColliderAttack;
                attackId = hitCollider.gameObject.GetInstanceID();
                return true;
            }

            Rigidbody2D attachedRigidbody = hitCollider.attachedRigidbody;

            if (attachedRigidbody != null &&
                attachedRigidbody.TryGetComponent(out IParryableAttack attachedRigidbodyAttack))
            {
                parryableAttack = attachedRigidbodyAttack;
                attackId = attachedRigidbody.gameObject.GetInstanceID();
                return true;
            }

            IParryableAttack parentAttack = hitCollider.GetComponentInParent<IParryableAttack>();
            if (parentAttack == null)
                return false;

            parryableAttack = parentAttack;
            attackId = hitCollider.transform.root.gameObject.GetInstanceID();
            return true;
        }

        /// <summary>
        /// Stopping the coroutine skips its own end steps, so they are repeated here, and the
        /// handled set is cleared as well.
        /// </summary>
        private void StopParryRoutine()
        {
            if (parryRoutine == null)
                return;

            StopCoroutine(parryRoutine);
            parryRoutine = null;
            isPerfectWindowActive = false;
            handledParryTargetIds.Clear();
            ReleaseParryFacingLock();

            if (actionGate != null)
                actionGate.EndAction(PlayerActionGate.PlayerAction.Parry);
        }

        private void ReleaseParryFacingLock()
        {
            if (!parryFacingLockActive || playerController == null)
                return;

            playerController.PopFacingLock();
            parryFacingLockActive = false;
        }

        private void OnDrawGizmosSelected()
        {
            if (!drawParryGizmo)
                return;

            // Cyan while the perfect window is open, grey otherwise, drawn at the same center the
            // overlap queries use.
            Gizmos.color = isPerfectWindowActive ? Color.cyan : Color.gray;
            Vector3 center = parryOrigin != null ? parryOrigin.position : transform.position;
            Gizmos.DrawWireSphere(center, parryRadius);
        }
    }
}
