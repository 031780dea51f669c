/*
 * Spawns and manages the player's sword-slash hitbox from animation events.
 * AnimationEvent_SpawnSlashHitbox lets each PlayerCombat attack through once and clears any
 * earlier hitbox. It then plays the swing sound and optional dust and creates a SlashHitbox in
 * front of the player. It subscribes to the hitbox's Parried and Clashed events and opens its
 * damage window. A coroutine closes the window after hitboxActiveWindow seconds, and the instance
 * is destroyed after instanceLifetime. AnimationEvent_EndSlashHitbox, disabling or destroying the
 * component ends both early. The parry and clash callbacks push the player back through
 * PlayerController.
 */
using System.Collections;
using UnityEngine;
using TopDown.Audio;

namespace TopDown.Combat
{
    // Driven by Animation Events on the player's sword-slash clip. Creates a
    // SlashHitbox aimed along PlayerCombat's current attack direction.
    public class PlayerAttackAnimationEvents : MonoBehaviour
    {
        [SerializeField]
        private PlayerCombat playerCombat;

        [SerializeField]
        private SlashHitbox slashHitboxPrefab;

        [SerializeField]
        private Transform spawnPoint;

        [SerializeField]
        private LayerMask enemyLayers;

        [Header("Audio")]
        [SerializeField]
        private AudioCue swordSwingCue;

        [SerializeField]
        private float spawnDistance = 0.8f;

        /// <summary>
        /// With the defaults, the window closes at 0.08 s and the object is destroyed at 0.3 s. If
        /// the window were longer, the routine would find the hitbox already destroyed and skip
        /// EndWindow.
        /// </summary>
        [SerializeField]
        private float hitboxActiveWindow = 0.08f;

        [SerializeField]
        private float instanceLifetime = 0.3f;

        // Attack-swing dust, spawned along the attack direction from the dust
        // spawn point.
        [Header("Attack Dust VFX")]
        [Tooltip("Random dust puff spawned when the player swings. Add several variants for variety.")]
        [SerializeField]
        private RandomOneShotVfx attackDust = new RandomOneShotVfx();

        [Tooltip("Where the dust spawns. Falls back to the hitbox spawn point, then this transform.")]
        [SerializeField]
        private Transform dustSpawnPoint;

        [Tooltip("Push the dust this far along the attack direction from the spawn point.")]
        [SerializeField]
        private float dustSpawnDistance = 0.35f;

        [Tooltip("Spawn dust automatically on the same frame the slash hitbox appears. Turn off if you drive it from a dedicated animation event instead.")]
        [SerializeField]
        private bool autoSpawnDustOnSlash = true;

        [Header("Parried Knockback")]
        [SerializeField]
        private bool knockbackOwnerWhenParried = true;

        [SerializeField]
        private float parriedKnockbackDistance = 0.26f;

        [SerializeField]
        private float parriedKnockbackDuration = 0.08f;

        [Header("Weapon Clash Knockback")]
        [SerializeField]
        private bool knockbackOwnerWhenClashed = true;

        [SerializeField]
        private float clashKnockbackDistance = 0.48f;

        [SerializeField]
        private float clashKnockbackDuration = 0.12f;

        private Coroutine closeWindowCoroutine;
        /// <summary>
        /// At most one hitbox is tracked, and it is the one whose events are subscribed, so it is
        /// unsubscribed before the reference is dropped.
        /// </summary>
        private SlashHitbox currentHitbox;
        private TopDown.Core.PlayerController playerController;
        /// <summary>
        /// -1 means no attack has been consumed yet. It is compared against
        /// PlayerCombat.LastAttackId to drop repeated events.
        /// </summary>
        private int lastConsumedAttackId = -1;

        private void Awake()
        {
            if (playerCombat == null)
            {
                TryGetComponent(out playerCombat);
            }

            // Without a PlayerController on this object, the parry and clash knockbacks are
            // skipped.
            TryGetComponent(out playerController);
        }

        private void OnDisable()
        {
            StopAndCleanupHitbox();
            // Reset the dedupe token so the first attack after re-enabling
            // is never dropped.
            lastConsumedAttackId = -1;
        }

        private void OnDestroy()
        {
            StopAndCleanupHitbox();
        }

        public void AnimationEvent_SpawnSlashHitbox()
        {
            if (slashHitboxPrefab == null)
            {
                return;
            }

            // Once-per-attack guard: a duplicate or stale dispatch of an
            // already-handled attack is dropped here.
            if (TryConsumeCurrentAttackEvent() == false)
            {
                return;
            }

            // Ends and destroys any hitbox left from an earlier swing, so two never overlap and
            // old subscriptions are removed.
            StopAndCleanupHitbox();

            // Direction of the current attack.
            Vector2 direction = playerCombat != null ? playerCombat.LastAttackDirection : Vector2.down;
            // A zero direction falls back to down. Otherwise normalizing keeps spawnDistance in
            // world units: origin (0,0), direction (0,-2) and distance 0.8 give (0,-0.8).
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }
            else
            {
                direction.Normalize();
            }

            Vector3 origin = spawnPoint != null ? spawnPoint.position : transform.position;
            Vector3 spawnPosition = origin + (Vector3)(direction * spawnDistance);

            GameAudio.PlaySfx(swordSwingCue, spawnPosition);

            if (autoSpawnDustOnSlash)
            {
                SpawnAttackDust(direction);
            }

            // Turns the hitbox's local +X onto the attack direction; down (0,-1) gives -90 degrees
            // and right gives 0.
            float zRotation = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            Quaternion hitboxRotation = Quaternion.Euler(0f, 0f, zRotation);

            currentHitbox = Instantiate(slashHitboxPrefab, spawnPosition, hitboxRotation);
            currentHitbox.Parried += OnSlashParried;
            currentHitbox.Clashed += OnSlashClashed;
            // The subscriptions are added before BeginWindow, so they are in place as soon as the
            // window opens.
            currentHitbox.BeginWindow(enemyLayers, direction, WeaponClashTeam.Player, transform.root);

            closeWindowCoroutine = StartCoroutine(CloseWindowRoutine(currentHitbox));
            // Destruction is scheduled separately from the window close, so the object outlives
            // its active window.
            Destroy(currentHitbox.gameObject, instanceLifetime);
        }

        // Guards against duplicate/stale events within one attack. Returns true
        // only the first time a given AttackId is presented while the attack is
        // active; a repeat of the same id (clip boundary re-firing, a
        // double-wired event) is rejected. A fresh id from the next attack is
        // allowed through.
        private bool TryConsumeCurrentAttackEvent()
        {
            if (playerCombat == null)
            {
                // Without a PlayerCombat there is no attack id, so every event passes.
                return true;
            }

            if (playerCombat.IsAttackActive == false)
            {
                // Events that arrive after the attack has ended are dropped, even for an id not
                // yet consumed.
                return false;
            }

            int attackId = playerCombat.LastAttackId;

            if (attackId == lastConsumedAttackId)
            {
                return false;
            }

            lastConsumedAttackId = attackId;
            return true;
        }

        public void AnimationEvent_EndSlashHitbox()
        {
            StopAndCleanupHitbox();
        }

        // Animation Event entry point for spawning the attack dust as its own
        // event on the sword-slash clip, separate from the slash hitbox.
        public void AnimationEvent_SpawnAttackDust()
        {
            // Unlike the slash event, this entry has no attack-id guard, so each dispatch spawns
            // dust.
            Vector2 direction = playerCombat != null ? playerCombat.LastAttackDirection : Vector2.down;
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }
            else
            {
                direction.Normalize();
            }

            SpawnAttackDust(direction);
        }

        private void SpawnAttackDust(Vector2 direction)
        {
            // With no variants configured, no dust is spawned.
            if (attackDust.HasVariants == false)
            {
                return;
            }

            Vector3 origin = dustSpawnPoint != null
                ? dustSpawnPoint.position
                : (spawnPoint != null ? spawnPoint.position : transform.position);
            // Dust sits dustSpawnDistance along the unit direction: origin (1,1), direction right
            // and 0.35 give (1.35,1).
            Vector3 dustPosition = origin + (Vector3)(direction * dustSpawnDistance);

            attackDust.Play(dustPosition, direction);
        }

        private IEnumerator CloseWindowRoutine(SlashHitbox hitbox)
        {
            yield return new WaitForSeconds(hitboxActiveWindow);

            if (hitbox != null)
            {
                // Unsubscribes when the window closes, so a parry or clash reported later no
                // longer knocks the player back, though the object lives until its scheduled
                // destroy.
                hitbox.Parried -= OnSlashParried;
                hitbox.Clashed -= OnSlashClashed;
                hitbox.EndWindow();
            }

            closeWindowCoroutine = null;

            // Clears the reference only while it still points at this hitbox.
            if (currentHitbox == hitbox)
            {
                currentHitbox = null;
            }
        }

        private void StopAndCleanupHitbox()
        {
            if (closeWindowCoroutine != null)
            {
                StopCoroutine(closeWindowCoroutine);
                closeWindowCoroutine = null;
            }

            if (currentHitbox != null)
            {
                currentHitbox.Parried -= OnSlashParried;
                currentHitbox.Clashed -= OnSlashClashed;
                currentHitbox.EndWindow();
                // Destroyed immediately, ahead of the delayed Destroy scheduled at spawn.
                Destroy(currentHitbox.gameObject);
                currentHitbox = null;
            }
        }

        private void OnSlashParried(Vector2 parryDirection)
        {
            if (knockbackOwnerWhenParried == false || playerController == null)
            {
                return;
            }

            // Pushes the player opposite the parry direction; a zero direction falls back to
            // backing away from where the player faces.
            Vector2 knockbackDirection = Mathf.Approximately(parryDirection.sqrMagnitude, 0f)
                ? -playerController.FacingDirection
                : -parryDirection.normalized;

            playerController.ApplyKnockback(
                knockbackDirection,
                parriedKnockbackDistance,
                parriedKnockbackDuration);
        }

        private void OnSlashClashed(Vector2 knockbackDirection)
        {
            if (knockbackOwnerWhenClashed == false || playerController == null)
            {
                return;
            }

            // Unlike the parry handler, this uses the clash direction as given, not negated. Only
            // a zero vector falls back to the reverse of facing.
            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f))
            {
                knockbackDirection = -playerController.FacingDirection;
            }

            playerController.ApplyKnockback(
                knockbackDirection.normalized,
                clashKnockbackDistance,
                clashKnockbackDuration);
        }
    }
}
