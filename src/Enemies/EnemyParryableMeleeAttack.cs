/*
 * Drives an enemy's sword hitbox: a trigger collider enabled only between BeginAttack and
 * EndAttack that, while active, hits a player on the configured layers. On each qualifying trigger
 * entry it first looks for an overlapping opposing weapon and resolves a clash, then checks for a
 * perfect parry, and only otherwise deals damage. The attack ends after any of these. A clash ends
 * both attacks and can shove the owner's Rigidbody2D back over several physics steps. The hitbox
 * registers with WeaponClashGuard while active and unregisters when the attack ends or the
 * component is disabled or destroyed.
 */
using System.Collections;
using TopDown.Audio;
using TopDown.Core;
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Enemies
{
    [RequireComponent(typeof(Collider2D))]
    public class EnemyParryableMeleeAttack : MonoBehaviour, IParryableAttack, IWeaponClashable
    {
        [Header("Weapon Clash")]
        [SerializeField] private bool enableWeaponClash = true;
        [SerializeField] private bool knockbackOwnerWhenClashed = true;
        /// <summary>
        /// World units the owner is pushed on a clash; a distance or duration of zero skips the
        /// push.
        /// </summary>
        [SerializeField] private float clashKnockbackDistance = 0.42f;
        [SerializeField] private float clashKnockbackDuration = 0.12f;

        [SerializeField] private EnemySwordsmanDuelist owner;
        [SerializeField] private LayerMask playerLayers;
        [SerializeField] private AudioCue weaponClashCue;

        private Collider2D attackCollider;
        private ContactFilter2D clashContactFilter;
        /// <summary>
        /// Reusable buffer for the clash overlap query; only the first 12 overlaps are checked.
        /// </summary>
        private readonly Collider2D[] clashOverlapResults = new Collider2D[12];
        private Rigidbody2D ownerRigidbody;
        private Coroutine clashKnockbackRoutine;

        private bool isActive;

        /// <summary>
        /// True only while an attack is live, so a finished or parried swing can no longer clash.
        /// </summary>
        public bool CanWeaponClash => enableWeaponClash && isActive;
        public WeaponClashTeam ClashTeam => WeaponClashTeam.Enemy;
        public Transform ClashRoot => owner != null ? owner.transform.root : transform.root;
        public Collider2D ClashCollider => attackCollider;
        /// <summary>
        /// Facing of the hitbox; its negation is the fallback knockback direction.
        /// </summary>
        public Vector2 ClashDirection => transform.right;

        private void Awake()
        {
            if (!TryGetComponent(out attackCollider))
            {
                Debug.LogError("EnemyParryableMeleeAttack requires a Collider2D.", this);
                return;
            }

            // Forced to a trigger so hits arrive through OnTriggerEnter2D, and kept off until
            // BeginAttack.
            attackCollider.isTrigger = true;
            attackCollider.enabled = false;

            if (owner == null)
            {
                owner = GetComponentInParent<EnemySwordsmanDuelist>();
            }

            // Found by searching the hierarchy rather than taken from owner, so knockback moves
            // the first Rigidbody2D found from this object upward.
            ownerRigidbody = GetComponentInParent<Rigidbody2D>();

            // No layer mask, and triggers included, because opposing weapon hitboxes are
            // themselves triggers on any layer.
            clashContactFilter = new ContactFilter2D
            {
                useLayerMask = false,
                useDepth = false,
                useTriggers = true
            };
        }

        private void OnDisable()
        {
            // Unregistering here as well as in EndAttack covers a hitbox switched off mid-swing;
            // stopping the knockback ends any push in progress.
            WeaponClashGuard.Unregister(this);
            StopClashKnockback();
        }

        private void OnDestroy()
        {
            WeaponClashGuard.Unregister(this);
            StopClashKnockback();
        }

        public void BeginAttack()
        {
            isActive = true;

            if (attackCollider != null)
            {
                attackCollider.enabled = true;
            }

            WeaponClashGuard.Register(this);
        }

        public void EndAttack()
        {
            WeaponClashGuard.Unregister(this);
            isActive = false;

            if (attackCollider != null)
            {
                attackCollider.enabled = false;
            }
        }

        public void Parry(Vector2 direction)
        {
            // A parry counts only during an active swing; EndAttack runs before the owner is
            // notified, so the hitbox cannot hit again.
            if (!isActive)
            {
                return;
            }

            EndAttack();
            owner?.OnAttackParried(direction);
        }

        public void ResolveWeaponClash(Vector2 knockbackDirection)
        {
            if (!CanWeaponClash)
            {
                return;
            }

            // Ending first makes CanWeaponClash false, so the opposing side's reciprocal call
            // cannot resolve this clash a second time.
            EndAttack();

            if (!knockbackOwnerWhenClashed || ownerRigidbody == null || Mathf.Approximately(clashKnockbackDistance, 0f) || Mathf.Approximately(clashKnockbackDuration, 0f))
            {
                return;
            }

            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f))
            {
                knockbackDirection = -ClashDirection;
            }

            // Restart rather than stack pushes, since two routines would both drive MovePosition.
            StopClashKnockback();
            clashKnockbackRoutine = StartCoroutine(ClashKnockbackRoutine(knockbackDirection.normalized));
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!isActive)
            {
                return;
            }

            // Layer test: the bit for other's layer must be set in playerLayers.
            if (((1 << other.gameObject.layer) & playerLayers.value) == 0)
            {
                return;
            }

            // A clash takes priority over parry and damage, so a player whose weapon meets the
            // blade is neither hit nor treated as parrying.
            if (TryResolveCurrentWeaponClash())
            {
                return;
            }

            PlayerParry parry = other.GetComponentInParent<PlayerParry>();

            if (parry != null && parry.IsPerfectParryWindowActive)
            {
                // Points from the hitbox to the player, falling back to +x when the two positions
                // coincide.
                Vector2 direction = ((Vector2)other.transform.position - (Vector2)transform.position).normalized;
                if (Mathf.Approximately(direction.sqrMagnitude, 0f))
                {
                    direction = Vector2.right;
                }

                // Parry ends the attack before the player's knockback and riposte run.
                Parry(direction);
                parry.ApplySuccessfulParryKnockback(transform.position);
                parry.TryRiposte(attackCollider, parry.transform.position);
                return;
            }

            if (!other.TryGetComponent(out IDamageable damageable))
            {
                return;
            }

            Vector2 hitDirection = ((Vector2)other.transform.position - (Vector2)transform.position).normalized;

            if (Mathf.Approximately(hitDirection.sqrMagnitude, 0f))
            {
                hitDirection = Vector2.right;
            }

            // OneHitHealth receives the hit direction; other IDamageable types get only the plain
            // hit.
            if (damageable is OneHitHealth oneHitHealth)
            {
                oneHitHealth.TakeHit(hitDirection);
            }
            else
            {
                damageable.TakeHit();
            }
            // One hit per swing: the hitbox switches off after dealing damage.
            EndAttack();
        }

        private bool TryResolveCurrentWeaponClash()
        {
            if (!CanWeaponClash || attackCollider == null)
            {
                return false;
            }

            // Queries everything touching the hitbox right now, because this trigger event came
            // from the player and a clashing weapon may already be overlapping.
            int hitCount = Physics2D.OverlapCollider(attackCollider, clashContactFilter, clashOverlapResults);

            for (int i = 0; i < hitCount; i++)
            {
                Collider2D hitCollider = clashOverlapResults[i];

                if (hitCollider == null || !TryGetWeaponClashable(hitCollider, out IWeaponClashable otherAttack) || !CanClashWith(otherAttack))
                {
                    continue;
                }

                Vector2 knockbackDirection = GetClashKnockbackDirection(otherAttack);
                // Both roots are passed to the guard for 0.08 s before either side's clash is
                // resolved.
                WeaponClashGuard.Protect(ClashRoot, otherAttack.ClashRoot, 0.08f);
                ResolveWeaponClash(knockbackDirection);
                // Opposite directions push the two owners apart.
                otherAttack.ResolveWeaponClash(-knockbackDirection);
                CombatImpactFeedback.Raise(ShakeAction.WeaponClash, new CombatImpactFeedback.Request(
                    0.035f,
                    0.08f,
                    0.12f,
                    0.12f,
                    0.13f,
                    0.55f,
                    new Color(0.85f, 0.95f, 1f, 1f)));
                GameAudio.PlaySfx(weaponClashCue, transform.position);
                return true;
            }

            return false;
        }

        private bool CanClashWith(IWeaponClashable otherAttack)
        {
            // Rejects itself, inactive weapons, and other parts of the same character.
            if (otherAttack == null || ReferenceEquals(otherAttack, this) || !otherAttack.CanWeaponClash)
            {
                return false;
            }

            Transform otherRoot = otherAttack.ClashRoot;

            if (otherRoot != null && ClashRoot != null && otherRoot == ClashRoot)
            {
                return false;
            }

            // A player slash that has already hit this enemy's root cannot also clash with it.
            if (otherAttack is SlashHitbox otherSlash && otherSlash.HasAlreadyHitTargetRoot(ClashRoot))
            {
                return false;
            }

            // Because this team is fixed to Enemy, this accepts any weapon whose team is not
            // Enemy.
            return otherAttack.ClashTeam == WeaponClashTeam.Neutral || otherAttack.ClashTeam != ClashTeam;
        }

        private Vector2 GetClashKnockbackDirection(IWeaponClashable otherAttack)
        {
            Transform otherRoot = otherAttack.ClashRoot;
            // Points from the other root to this root. With this root at (2, 0) and the other at
            // (0, 0) it gives (1, 0), pushing this owner toward +x and the other toward -x.
            Vector2 direction = otherRoot != null && ClashRoot != null
                ? (Vector2)(ClashRoot.position - otherRoot.position)
                : -ClashDirection;

            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = -ClashDirection;
            }

            // Vector2.left is the last fallback when the facing vector is also zero.
            return Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.left : direction.normalized;
        }

        /// <summary>
        /// Searches the collider, then its attached Rigidbody2D, then up the hierarchy, so the
        /// clash component can sit on the weapon, its body, or a parent.
        /// </summary>
        private static bool TryGetWeaponClashable(Collider2D hitCollider, out IWeaponClashable weaponClashable)
        {
            if (hitCollider.TryGetComponent(out weaponClashable))
            {
                return true;
            }

            Rigidbody2D attachedRigidbody = hitCollider.attachedRigidbody;

            if (attachedRigidbody != null && attachedRigidbody.TryGetComponent(out weaponClashable))
            {
                return true;
            }

            weaponClashable = hitCollider.GetComponentInParent<IWeaponClashable>();
            return weaponClashable != null;
        }

        private IEnumerator ClashKnockbackRoutine(Vector2 direction)
        {
            Vector2 startPosition = ownerRigidbody.position;
            Vector2 endPosition = startPosition + direction * clashKnockbackDistance;
            float elapsed = 0f;
            // The 0.01 s floor keeps the division below finite.
            float safeDuration = Mathf.Max(0.01f, clashKnockbackDuration);

            while (elapsed < safeDuration)
            {
                // Advances one fixed step per loop. With 0.12 s and a 0.02 s step, the push spans
                // six physics steps, eased by SmoothStep.
                elapsed += Time.fixedDeltaTime;
                float amount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / safeDuration));
                ownerRigidbody.MovePosition(Vector2.Lerp(startPosition, endPosition, amount));
                yield return new WaitForFixedUpdate();
            }

            // Final move to endPosition, then the handle is cleared so StopClashKnockback sees no
            // running routine.
            ownerRigidbody.MovePosition(endPosition);
            clashKnockbackRoutine = null;
        }

        private void StopClashKnockback()
        {
            if (clashKnockbackRoutine == null)
            {
                return;
            }

            StopCoroutine(clashKnockbackRoutine);
            clashKnockbackRoutine = null;
        }
    }
}
