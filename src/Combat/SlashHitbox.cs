/*
 * Runs one melee slash's hit window: BeginWindow turns on a trigger collider, records the slash
 * direction, clash team and owner root, and clears the per-swing hit sets, and EndWindow turns it
 * off again. Contacts arrive from OnTriggerEnter2D and from a FixedUpdate cast back along the
 * distance moved since the last physics step, and both go through ProcessHit. ProcessHit tries, in
 * order, weapon clashes, parries, ISlashHittable targets and then damageables, and each target is
 * hit at most once per window. The static ActiveHitboxes list and WeaponClashGuard registration
 * are kept in step with the window. A clash ends both windows and raises Clashed with opposite
 * knockback directions, and a parry ends the window and raises Parried.
 */
using System;
using System.Collections.Generic;
using TopDown.Audio;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using UnityEngine;

namespace TopDown.Combat
{
    [RequireComponent(typeof(Collider2D), typeof(Rigidbody2D))]
    public class SlashHitbox : MonoBehaviour, IParryableAttack, IWeaponClashable
    {
        /// <summary>
        /// ProcessHit checks this mask before it deals damage. Every BeginWindow overwrites it, so
        /// the inspector value only matters until the first window. Clash checks run before the
        /// mask test, so weapons on other layers can still clash.
        /// </summary>
        [SerializeField]
        private LayerMask enemyLayers;

        [SerializeField]
        private GameObject impactVfxPrefab;

        /// <summary>
        /// Seconds after which each spawned impact effect is destroyed.
        /// </summary>
        [SerializeField]
        private float impactVfxLifetime = 0.35f;

        /// <summary>
        /// Gates only the hit feedback raised by EmitFeedback; the clash feedback further down is
        /// raised whatever this is set to.
        /// </summary>
        [SerializeField]
        private bool emitFeedbackOnHit = true;

        [SerializeField]
        private float hitStopDuration = 0.03f;

        [SerializeField]
        private float hitStopTimeScale = 0.08f;

        [SerializeField]
        private float shakeDuration = 0.08f;

        [SerializeField]
        private float shakeMagnitude = 0.08f;

        [Header("Weapon Clash")]
        [SerializeField]
        private bool enableWeaponClash = true;

        /// <summary>
        /// Used only by the two shorter BeginWindow overloads; the full overload takes the team as
        /// a parameter.
        /// </summary>
        [SerializeField]
        private WeaponClashTeam defaultClashTeam = WeaponClashTeam.Neutral;

        /// <summary>
        /// These clash values feed EmitWeaponClashFeedback only, and they are kept apart from the
        /// normal hit-stop and shake values above.
        /// </summary>
        [SerializeField]
        private float clashHitStopDuration = 0.035f;

        [SerializeField]
        private float clashHitStopTimeScale = 0.08f;

        [SerializeField]
        private float clashShakeDuration = 0.12f;

        [SerializeField]
        private float clashShakeMagnitude = 0.12f;

        [SerializeField]
        private Color clashScreenFlashColor = new Color(0.85f, 0.95f, 1f, 1f);

        [SerializeField]
        private float clashScreenFlashDuration = 0.13f;

        [SerializeField]
        private float clashScreenFlashAlpha = 0.55f;

        /// <summary>
        /// Distance passed to WeaponClashGuard.TryFindOpponent when looking for a registered
        /// opposing weapon near a damage contact.
        /// </summary>
        [SerializeField]
        private float registeredClashSearchDistance = 0.08f;

        [Header("Debug Gizmo")]
        [SerializeField]
        private bool drawHitboxGizmoInPlayMode = true;

        [SerializeField]
        private Color activeGizmoColor = new Color(1f, 0.2f, 0.1f, 0.35f);

        [SerializeField]
        private Color inactiveGizmoColor = new Color(1f, 0.9f, 0.1f, 0.12f);

        [Header("Audio")]
        [SerializeField]
        private AudioCue impactCue;

        [SerializeField]
        private AudioCue weaponClashCue;

        /// <summary>
        /// Three dedupe layers for one window: colliders already processed, resolved target
        /// components by id, and owner roots hit. The root set is also read by CanClashWith so that
        /// combo follow-ups don't clash. BeginWindow and EndWindow clear all three.
        /// </summary>
        private readonly HashSet<Collider2D> alreadyHit = new();
        private readonly HashSet<int> alreadyHitTargetIds = new();
        private readonly HashSet<int> alreadyHitRootIds = new();
        /// <summary>
        /// Fixed buffers keep the physics queries from allocating; overlaps beyond 12 and cast hits
        /// beyond 8 in one query are not reported.
        /// </summary>
        private readonly Collider2D[] clashOverlapResults = new Collider2D[12];
        private readonly RaycastHit2D[] sweepResults = new RaycastHit2D[8];
        private ContactFilter2D clashContactFilter;
        private ContactFilter2D damageSweepFilter;
        /// <summary>
        /// Always unit length, because BeginWindow normalizes it or falls back to Vector2.down.
        /// </summary>
        private Vector2 slashDirection = Vector2.down;
        private Vector2 lastSweepPosition;
        private bool hasSweepPosition;
        /// <summary>
        /// Per-step moves shorter than this skip the cast and rely on trigger callbacks alone.
        /// </summary>
        private const float MinSweepDistance = 0.02f;

        private Collider2D triggerCollider;
        private Rigidbody2D triggerRigidbody;
        private Transform clashRoot;
        private WeaponClashTeam clashTeam;
        private bool isActiveWindow;
        /// <summary>
        /// Once set, CanWeaponClash stays false until the next BeginWindow resets it; EndWindow
        /// leaves it alone.
        /// </summary>
        private bool hasResolvedClash;

        /// <summary>
        /// Shared by every instance; it holds the hitboxes between BeginWindow and EndWindow,
        /// disable or destroy.
        /// </summary>
        private static readonly List<SlashHitbox> activeHitboxes = new();

        public event Action<Vector2> Parried;
        public event Action<Vector2> Clashed;

        public bool CanWeaponClash => enableWeaponClash && isActiveWindow && !hasResolvedClash;

        public WeaponClashTeam ClashTeam => clashTeam;

        /// <summary>
        /// Falls back to the hierarchy root until a window has supplied an owner root.
        /// </summary>
        public Transform ClashRoot => clashRoot != null ? clashRoot : transform.root;

        public Collider2D ClashCollider => triggerCollider;

        public Vector2 ClashDirection => slashDirection;

        public bool IsActiveWindow => isActiveWindow;

        public static IReadOnlyList<SlashHitbox> ActiveHitboxes => activeHitboxes;

        /// <summary>
        /// Removes this hitbox from the shared registries so that a disabled hitbox is not left
        /// listed. isActiveWindow is not reset here.
        /// </summary>
        private void OnDisable()
        {
            activeHitboxes.Remove(this);
            WeaponClashGuard.Unregister(this);
        }

        private void OnDestroy()
        {
            activeHitboxes.Remove(this);
            WeaponClashGuard.Unregister(this);
        }

        /// <summary>
        /// Forces the collider to be a trigger and switches it off, so it reports overlaps only
        /// inside a window. Without a collider it logs and returns before the rigidbody setup, and
        /// the later null checks on triggerCollider make FixedUpdate and the overlap scan return
        /// early.
        /// </summary>
        private void Awake()
        {
            if (!TryGetComponent(out triggerCollider))
            {
                Debug.LogError("SlashHitbox requires a Collider2D.", this);
                return;
            }

            triggerCollider.isTrigger = true;
            triggerCollider.enabled = false;

            // RequireComponent normally provides the body; this adds one if it is missing anyway.
            if (!TryGetComponent(out triggerRigidbody))
            {
                triggerRigidbody = gameObject.AddComponent<Rigidbody2D>();
            }

            // Kinematic body gives us a reliable FixedUpdate-driven path for overlap processing.
            triggerRigidbody.bodyType = RigidbodyType2D.Kinematic;
            triggerRigidbody.gravityScale = 0f;
            triggerRigidbody.simulated = true;

            // No layer mask and triggers included, so the clash overlap scan can see weapon
            // colliders on any layer.
            clashContactFilter = new ContactFilter2D
            {
                useLayerMask = false,
                useDepth = false,
                useTriggers = true
            };
        }

        public void BeginWindow(LayerMask layerMask)
        {
            // With no direction given, the slash points along the local x axis.
            BeginWindow(layerMask, transform.right);
        }

        public void BeginWindow(LayerMask layerMask, Vector2 direction)
        {
            BeginWindow(layerMask, direction, defaultClashTeam, transform.root);
        }

        /// <summary>
        /// Zero-length directions become Vector2.down and the rest are normalized, so (3,4) is
        /// stored as (0.6,0.8). A null owner root falls back to the hierarchy root. The damage
        /// sweep filter is rebuilt from the new mask every window, and the Contains check keeps a
        /// repeated call without EndWindow from adding a duplicate list entry.
        /// </summary>
        public void BeginWindow(LayerMask layerMask, Vector2 direction, WeaponClashTeam team, Transform ownerRoot)
        {
            enemyLayers = layerMask;
            slashDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            clashTeam = team;
            clashRoot = ownerRoot != null ? ownerRoot : transform.root;
            alreadyHit.Clear();
            alreadyHitTargetIds.Clear();
            alreadyHitRootIds.Clear();
            hasResolvedClash = false;

            isActiveWindow = true;
            // Reset so that the first FixedUpdate only records a position, instead of sweeping
            // from a stale one left over from an earlier window.
            hasSweepPosition = false;
            damageSweepFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = enemyLayers,
                useTriggers = true,
                useDepth = false
            };

            if (triggerCollider != null)
            {
                triggerCollider.enabled = true;
            }

            if (!activeHitboxes.Contains(this))
            {
                activeHitboxes.Add(this);
            }

            WeaponClashGuard.Register(this);
        }

        /// <summary>
        /// Can be called while already inactive. hasResolvedClash is not cleared here, so a clashed
        /// hitbox cannot clash again before the next BeginWindow.
        /// </summary>
        public void EndWindow()
        {
            activeHitboxes.Remove(this);
            WeaponClashGuard.Unregister(this);
            isActiveWindow = false;
            alreadyHit.Clear();
            alreadyHitTargetIds.Clear();
            alreadyHitRootIds.Clear();

            if (triggerCollider != null)
            {
                triggerCollider.enabled = false;
            }
        }

        /// <summary>
        /// Ignored outside a window. The window is ended before Parried is raised, so listeners
        /// already see an inactive hitbox.
        /// </summary>
        public void Parry(Vector2 direction)
        {
            if (!isActiveWindow)
            {
                return;
            }

            EndWindow();
            Parried?.Invoke(direction);
        }

        /// <summary>
        /// Covers fast motion that could skip past targets between trigger callbacks. For example,
        /// with the last position at (0,0) and the current one at (0.3,0.4), the move is 0.5, so
        /// the collider is cast toward (-0.6,-0.8) for 0.5 units, back over the path it just
        /// crossed.
        /// </summary>
        private void FixedUpdate()
        {
            if (!isActiveWindow || triggerCollider == null || !triggerCollider.enabled)
            {
                hasSweepPosition = false;
                return;
            }

            var currentPos = (Vector2)transform.position;

            if (!hasSweepPosition)
            {
                lastSweepPosition = currentPos;
                hasSweepPosition = true;
                return;
            }

            var moveDelta = currentPos - lastSweepPosition;
            // Updated before the minimum-distance check, so tiny steps are dropped, not added up
            // into a later sweep.
            lastSweepPosition = currentPos;
            var moveDistance = moveDelta.magnitude;

            if (moveDistance < MinSweepDistance)
            {
                return;
            }

            // Sweep backward along the move path to cover the swept area
            var backwardDir = -moveDelta / moveDistance;
            // damageSweepFilter limits the cast to enemyLayers, so only potential damage targets
            // are reported here; clashes come through the other paths.
            var hitCount = triggerCollider.Cast(backwardDir, damageSweepFilter, sweepResults, moveDistance);
            for (var i = 0; i < hitCount; i++)
            {
                var hitCollider = sweepResults[i].collider;
                if (hitCollider != null)
                {
                    ProcessHit(hitCollider);
                }
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            ProcessHit(other);
        }

        /// <summary>
        /// The order of the checks sets the priority: clash beats parry, parry beats damage, and
        /// ISlashHittable beats IDamageable.
        /// </summary>
        private void ProcessHit(Collider2D other)
        {
            if (!isActiveWindow)
            {
                return;
            }

            // Point on the other collider nearest the hitbox pivot; it is used for effects, sounds
            // and OnSlashHit.
            var hitPoint = other.ClosestPoint(transform.position);

            // First checks whether the touched collider is itself a clashable weapon, then scans
            // everything currently overlapping, because a body contact may coincide with an
            // overlapping enemy blade.
            if (TryResolveWeaponClash(other, hitPoint))
            {
                return;
            }

            if (TryResolveCurrentWeaponClash(hitPoint))
            {
                return;
            }

            if ((enemyLayers.value & (1 << other.gameObject.layer)) == 0)
            {
                return;
            }

            // Before damage is dealt, asks the guard for an active opposing weapon belonging to
            // the touched root.
            if (TryResolveRegisteredWeaponClash(other.transform.root, hitPoint))
            {
                return;
            }

            // A collider reported by both the trigger and the sweep is processed only once for
            // damage.
            if (!alreadyHit.Add(other))
            {
                return;
            }

            // A player in the perfect parry window turns the hit into a parry, and Parry has
            // already ended this window.
            if (TryParryWithPlayer(other))
            {
                SpawnImpactVfx(hitPoint);
                EmitFeedback();
                return;
            }

            if (TryParryWithShadowDuelist(other, hitPoint))
            {
                SpawnImpactVfx(hitPoint);
                EmitFeedback();
                return;
            }

            if (TryGetSlashHittable(other, out var slashHittable))
            {
                // Several colliders on one target resolve to the same id, so the target takes a
                // single hit per window.
                var targetId = GetStableTargetId(slashHittable, other);
                if (!alreadyHitTargetIds.Add(targetId))
                {
                    return;
                }

                // Recording the root means CanClashWith will refuse a later clash with this
                // opponent's weapon during the same window.
                RememberHitRoot(other.transform.root);

                slashHittable.OnSlashHit(slashDirection, hitPoint);

                if (slashHittable.ShouldEmitSlashFeedback)
                {
                    SpawnImpactVfx(hitPoint);
                    EmitFeedback();
                    GameAudio.PlaySfx(impactCue, hitPoint);
                }

                return;
            }

            if (TryGetDamageable(other, out var damageable))
            {
                var targetId = GetStableTargetId(damageable, other);
                if (!alreadyHitTargetIds.Add(targetId))
                {
                    return;
                }

                RememberHitRoot(other.transform.root);

                // The kill prediction must be read before TakeHit, because the hit changes the
                // target's health state.
                var sliceEffect = GetSamuraiSliceEffect(other);
                var willHitKillTarget = sliceEffect != null && WillHitKillTarget(damageable);

                // The two concrete health types receive the slash direction, and any other
                // damageable gets the parameterless TakeHit.
                if (damageable is OneHitHealth oneHitHealth)
                {
                    oneHitHealth.TakeHit(slashDirection);
                }
                else if (damageable is EnemyHealth enemyHealth)
                {
                    enemyHealth.TakeHit(slashDirection);
                }
                else
                {
                    damageable.TakeHit();
                }

                if (willHitKillTarget)
                {
                    sliceEffect.TryPlay(slashDirection);
                }

                SpawnImpactVfx(hitPoint);
                EmitFeedback();
                GameAudio.PlaySfx(impactCue, hitPoint);
            }
        }

        /// <summary>
        /// Called by the opposing weapon after it resolves a clash. A zero knockback falls back to
        /// the reverse of this slash direction.
        /// </summary>
        public void ResolveWeaponClash(Vector2 knockbackDirection)
        {
            if (!CanWeaponClash)
            {
                return;
            }

            hasResolvedClash = true;
            EndWindow();
            Clashed?.Invoke(Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f) ? -slashDirection : knockbackDirection.normalized);
        }

        /// <summary>
        /// Succeeds only during the player's perfect parry window. The parry direction points from
        /// this hitbox toward the player, and coincident positions fall back to the slash
        /// direction.
        /// </summary>
        private bool TryParryWithPlayer(Collider2D other)
        {
            var playerParry = other.GetComponentInParent<PlayerParry>();
            if (playerParry == null || !playerParry.IsPerfectParryWindowActive)
            {
                return false;
            }

            var parryDirection = ((Vector2)other.transform.position - (Vector2)transform.position).normalized;
            if (Mathf.Approximately(parryDirection.sqrMagnitude, 0f))
            {
                parryDirection = slashDirection;
            }

            Parry(parryDirection);
            playerParry.ApplySuccessfulParryKnockback(transform.position);
            return true;
        }

        /// <summary>
        /// The duelist decides whether the slash is parried; if it is not, processing continues to
        /// normal damage.
        /// </summary>
        private bool TryParryWithShadowDuelist(Collider2D other, Vector2 hitPoint)
        {
            var shadowDuelist = other.GetComponentInParent<EnemyShadowDuelist>();
            return shadowDuelist != null && shadowDuelist.TryParryIncomingSlash(this, slashDirection, hitPoint);
        }

        private void SpawnImpactVfx(Vector2 spawnPosition)
        {
            if (impactVfxPrefab == null)
            {
                return;
            }

            var vfx = Instantiate(impactVfxPrefab, spawnPosition, Quaternion.identity);
            Destroy(vfx, impactVfxLifetime);
        }

        private void EmitFeedback()
        {
            if (!emitFeedbackOnHit)
            {
                return;
            }

            CombatImpactFeedback.Raise(ShakeAction.PlayerSliceHit, new CombatImpactFeedback.Request(
                hitStopDuration,
                hitStopTimeScale,
                shakeDuration,
                shakeMagnitude
            ));
        }

        /// <summary>
        /// Requires that this hitbox can still clash, that a clashable weapon is found on the
        /// collider, its rigidbody or its parents, and that CanClashWith accepts the pairing.
        /// </summary>
        private bool TryResolveWeaponClash(Collider2D other, Vector2 hitPoint)
        {
            if (!CanWeaponClash || !TryGetWeaponClashable(other, out var otherWeapon))
            {
                return false;
            }

            if (!CanClashWith(otherWeapon))
            {
                return false;
            }

            return ResolveWeaponClashAgainst(otherWeapon, hitPoint);
        }

        /// <summary>
        /// Checks again because it is also reached from the registered-clash path. This side is
        /// marked resolved first, then the roots are protected, this window ends, and the opponent
        /// gets the opposite knockback. For example, with this root at (2,0) and the other at
        /// (0,0), this side receives (1,0) and the opponent (-1,0).
        /// </summary>
        private bool ResolveWeaponClashAgainst(IWeaponClashable otherAttack, Vector2 hitPoint)
        {
            if (!CanWeaponClash || !CanClashWith(otherAttack))
            {
                return false;
            }

            hasResolvedClash = true;

            var knockbackDirection = GetClashKnockbackDirection(otherAttack);
            WeaponClashGuard.Protect(ClashRoot, otherAttack.ClashRoot);
            EndWindow();
            otherAttack.ResolveWeaponClash(-knockbackDirection);
            Clashed?.Invoke(knockbackDirection);

            SpawnImpactVfx(hitPoint);
            EmitWeaponClashFeedback();
            GameAudio.PlaySfx(weaponClashCue, hitPoint);
            return true;
        }

        private bool TryResolveRegisteredWeaponClash(Transform opponentRoot, Vector2 hitPoint)
        {
            if (!WeaponClashGuard.TryFindOpponent(this, opponentRoot, registeredClashSearchDistance, out var otherAttack))
            {
                return false;
            }

            return ResolveWeaponClashAgainst(otherAttack, hitPoint);
        }

        /// <summary>
        /// Covers clashes in which the weapon contact is not the collider that raised the callback.
        /// Effects still use the original contact point.
        /// </summary>
        private bool TryResolveCurrentWeaponClash(Vector2 hitPoint)
        {
            if (!CanWeaponClash || triggerCollider == null)
            {
                return false;
            }

            var overlapCount = Physics2D.OverlapCollider(triggerCollider, clashContactFilter, clashOverlapResults);
            for (var i = 0; i < overlapCount; i++)
            {
                var otherCollider = clashOverlapResults[i];
                if (otherCollider == null)
                {
                    continue;
                }

                if (TryResolveWeaponClash(otherCollider, hitPoint))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rejects a null opponent, itself, an opponent that can't clash, and weapons with the same
        /// owner root. It also rejects the pairing if either side already hit the other's root this
        /// window. After that, Neutral clashes with any team, and two equal non-Neutral teams do
        /// not clash.
        /// </summary>
        private bool CanClashWith(IWeaponClashable otherAttack)
        {
            if (otherAttack == null || ReferenceEquals(otherAttack, this) || !otherAttack.CanWeaponClash)
            {
                return false;
            }

            var otherRoot = otherAttack.ClashRoot;
            if (otherRoot != null && ClashRoot != null && otherRoot == ClashRoot)
            {
                return false;
            }

            // Allow combo attacks: if either weapon has already hit this target, skip clash
            if (HasAlreadyHitTargetRoot(otherRoot) || (otherAttack is SlashHitbox otherSlash && otherSlash.HasAlreadyHitTargetRoot(ClashRoot)))
            {
                return false;
            }

            // Neutral weapons always clash regardless of team.
            return clashTeam == WeaponClashTeam.Neutral
                   || otherAttack.ClashTeam == WeaponClashTeam.Neutral
                   || clashTeam != otherAttack.ClashTeam;
        }

        /// <summary>
        /// Pushes this side away from the opponent's root. If a root is missing or the roots
        /// coincide it uses the reverse of the slash, and Vector2.left is the last fallback.
        /// </summary>
        private Vector2 GetClashKnockbackDirection(IWeaponClashable otherAttack)
        {
            var otherRoot = otherAttack.ClashRoot;
            var direction = otherRoot != null && ClashRoot != null
                ? (Vector2)(ClashRoot.position - otherRoot.position)
                : -slashDirection;

            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = -slashDirection;
            }

            return Mathf.Approximately(direction.sqrMagnitude, 0f)
                ? Vector2.left
                : direction.normalized;
        }

        private void EmitWeaponClashFeedback()
        {
            CombatImpactFeedback.Raise(ShakeAction.WeaponClash, new CombatImpactFeedback.Request(
                clashHitStopDuration,
                clashHitStopTimeScale,
                clashShakeDuration,
                clashShakeMagnitude,
                clashScreenFlashDuration,
                clashScreenFlashAlpha,
                clashScreenFlashColor
            ));
        }

        /// <summary>
        /// Search order is the collider, then its attached rigidbody, then its parents; returns
        /// null when none has the effect.
        /// </summary>
        private static SamuraiSliceDeathEffect GetSamuraiSliceEffect(Collider2D other)
        {
            if (other.TryGetComponent<SamuraiSliceDeathEffect>(out var effect))
            {
                return effect;
            }

            var body = other.attachedRigidbody;
            if (body != null && body.TryGetComponent(out effect))
            {
                return effect;
            }

            return other.GetComponentInParent<SamuraiSliceDeathEffect>();
        }

        /// <summary>
        /// Uses the same collider, rigidbody, then parent search order as the other lookups.
        /// </summary>
        private static bool TryGetSlashHittable(Collider2D other, out ISlashHittable slashHittable)
        {
            if (other.TryGetComponent(out slashHittable))
            {
                return true;
            }

            var body = other.attachedRigidbody;
            if (body != null && body.TryGetComponent(out slashHittable))
            {
                return true;
            }

            slashHittable = other.GetComponentInParent<ISlashHittable>();
            return slashHittable != null;
        }

        private static bool TryGetWeaponClashable(Collider2D other, out IWeaponClashable weaponClashable)
        {
            if (other.TryGetComponent(out weaponClashable))
            {
                return true;
            }

            var body = other.attachedRigidbody;
            if (body != null && body.TryGetComponent(out weaponClashable))
            {
                return true;
            }

            weaponClashable = other.GetComponentInParent<IWeaponClashable>();
            return weaponClashable != null;
        }

        /// <summary>
        /// Concrete types are tried in a fixed priority, and each must be active and enabled; a
        /// disabled one is skipped so the search moves on. Any other active IDamageable is the last
        /// resort.
        /// </summary>
        private static bool TryGetDamageable(Collider2D other, out IDamageable damageable)
        {
            damageable = null;

            if (TryGetEnabledDamageable(other, out EnemyHealth enemyHealth))
            {
                damageable = enemyHealth;
                return true;
            }

            if (TryGetEnabledDamageable(other, out OneHitHealth oneHitHealth))
            {
                damageable = oneHitHealth;
                return true;
            }

            if (TryGetEnabledDamageable(other, out EnemySwordsmanDuelist swordsmanDuelist))
            {
                damageable = swordsmanDuelist;
                return true;
            }

            if (TryGetEnabledDamageable(other, out EnemyTurretShooter turretShooter))
            {
                damageable = turretShooter;
                return true;
            }

            return TryGetEnabledInterfaceDamageable(other, out damageable);
        }

        /// <summary>
        /// Unity objects use their instance id. Non-Unity targets fall back to the rigidbody root,
        /// then the collider root, then the object's hash code.
        /// </summary>
        private static int GetStableTargetId(object target, Collider2D fallbackCollider)
        {
            if (target is UnityEngine.Object unityObject)
            {
                return unityObject.GetInstanceID();
            }

            if (fallbackCollider != null && fallbackCollider.attachedRigidbody != null)
            {
                return fallbackCollider.attachedRigidbody.transform.root.GetInstanceID();
            }

            return fallbackCollider != null ? fallbackCollider.transform.root.GetInstanceID() : target.GetHashCode();
        }

        /// <summary>
        /// Normalizes to the hierarchy root, so passing any child transform of a target gives the
        /// same answer.
        /// </summary>
        public bool HasAlreadyHitTargetRoot(Transform targetRoot)
        {
            if (targetRoot == null)
            {
                return false;
            }

            return alreadyHitRootIds.Contains(targetRoot.root.GetInstanceID());
        }

        private void RememberHitRoot(Transform targetRoot)
        {
            if (targetRoot != null)
            {
                alreadyHitRootIds.Add(targetRoot.root.GetInstanceID());
            }
        }

        /// <summary>
        /// A disabled component on the collider does not end the search; the rigidbody and the
        /// parents are still checked.
        /// </summary>
        private static bool TryGetEnabledDamageable<T>(Collider2D other, out T damageable)
            where T : UnityEngine.Behaviour, IDamageable
        {
            if (other.TryGetComponent(out damageable) && damageable.isActiveAndEnabled)
            {
                return true;
            }

            var body = other.attachedRigidbody;
            if (body != null && body.TryGetComponent(out damageable) && damageable.isActiveAndEnabled)
            {
                return true;
            }

            damageable = other.GetComponentInParent<T>();
            return damageable != null && damageable.isActiveAndEnabled;
        }

        private static bool TryGetEnabledInterfaceDamageable(Collider2D other, out IDamageable damageable)
        {
            if (other.TryGetComponent(out damageable) && IsDamageableActive(damageable))
            {
                return true;
            }

            var body = other.attachedRigidbody;
            if (body != null && body.TryGetComponent(out damageable) && IsDamageableActive(damageable))
            {
                return true;
            }

            damageable = other.GetComponentInParent<IDamageable>();
            return damageable != null && IsDamageableActive(damageable);
        }

        /// <summary>
        /// Implementations that are not Behaviours count as active.
        /// </summary>
        private static bool IsDamageableActive(IDamageable damageable)
        {
            return damageable is not UnityEngine.Behaviour behaviour || behaviour.isActiveAndEnabled;
        }

        /// <summary>
        /// Each type uses its own death predicate. Unknown types return false, so no slice effect
        /// plays for them.
        /// </summary>
        private static bool WillHitKillTarget(IDamageable damageable)
        {
            return damageable switch
            {
                OneHitHealth oneHit => !oneHit.IsDead,
                EnemySwordsmanDuelist swordsman => swordsman.WillDieFromCurrentHit,
                EnemyHealth enemyHealth => enemyHealth.CanReceiveDamageNow && enemyHealth.WillDieFromNextHit,
                EnemyTurretShooter turret => turret.CanBeDestroyedByHit,
                _ => false
            };
        }

        /// <summary>
        /// Draws a filled pass and then an outline at 2.5 times the alpha, clamped to 1: active
        /// 0.35 becomes 0.875, and inactive 0.12 becomes 0.3.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (!drawHitboxGizmoInPlayMode || !Application.isPlaying)
            {
                return;
            }

            var colliderToDraw = triggerCollider;
            if (colliderToDraw == null && !TryGetComponent(out colliderToDraw))
            {
                return;
            }

            var gizmoColor = isActiveWindow ? activeGizmoColor : inactiveGizmoColor;
            Gizmos.color = gizmoColor;
            DrawColliderGizmo(colliderToDraw, true);

            gizmoColor.a = Mathf.Clamp01(gizmoColor.a * 2.5f);
            Gizmos.color = gizmoColor;
            DrawColliderGizmo(colliderToDraw, false);
        }

        private void DrawColliderGizmo(Collider2D colliderToDraw, bool filled)
        {
            switch (colliderToDraw)
            {
                case BoxCollider2D boxCollider:
                    DrawBoxColliderGizmo(boxCollider, filled);
                    break;
                case CircleCollider2D circleCollider:
                    DrawCircleColliderGizmo(circleCollider, filled);
                    break;
                default:
                    DrawBoundsGizmo(colliderToDraw, filled);
                    break;
            }
        }

        /// <summary>
        /// The local-to-world matrix applies the hitbox rotation and scale to the box, and the
        /// previous matrix is restored afterwards.
        /// </summary>
        private void DrawBoxColliderGizmo(BoxCollider2D boxCollider, bool filled)
        {
            var previousMatrix = Gizmos.matrix;
            Gizmos.matrix = transform.localToWorldMatrix;

            if (filled)
            {
                Gizmos.DrawCube(boxCollider.offset, boxCollider.size);
            }
            else
            {
                Gizmos.DrawWireCube(boxCollider.offset, boxCollider.size);
            }

            Gizmos.matrix = previousMatrix;
        }

        /// <summary>
        /// The radius is scaled by the larger of the x and y lossy scales.
        /// </summary>
        private void DrawCircleColliderGizmo(CircleCollider2D circleCollider, bool filled)
        {
            var center = transform.TransformPoint(circleCollider.offset);
            var radius = circleCollider.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.y);

            if (filled)
            {
                Gizmos.DrawSphere(center, radius);
            }
            else
            {
                Gizmos.DrawWireSphere(center, radius);
            }
        }

        /// <summary>
        /// Other shapes are shown as their world-space axis-aligned bounds.
        /// </summary>
        private static void DrawBoundsGizmo(Collider2D colliderToDraw, bool filled)
        {
            if (filled)
            {
                Gizmos.DrawCube(colliderToDraw.bounds.center, colliderToDraw.bounds.size);
            }
            else
            {
                Gizmos.DrawWireCube(colliderToDraw.bounds.center, colliderToDraw.bounds.size);
            }
        }
    }
}
