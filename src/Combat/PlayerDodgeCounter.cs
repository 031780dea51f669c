/*
 * Turns a perfectly timed dodge into an automatic counterattack. A counter can start in two ways:
 * an enemy hit reported through TryInterceptWithCounter, or an enemy-team slash hitbox that Update
 * finds each frame inside a circle that can trail behind the roll. Either way, the dodge roll's
 * perfect-dodge window must be open and the cooldown must have passed. BeginCounter stamps the
 * cooldown, cuts the roll short and starts one coroutine. That coroutine locks movement and
 * facing, grants invulnerability, requests slow motion, moves the player to the far side of each
 * target in turn and runs timed area strikes there. Upgrade methods add chain targets, extra
 * slow-motion hold and burning ground on kills, and these persist across counters; isCountering,
 * the facing-lock flag and the routine handle are the shared state StopCounter unwinds on disable
 * or destroy.
 */
using System.Collections;
using System.Collections.Generic;
using TopDown.Audio;
using TopDown.Core;
using TopDown.Enemies;
using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Perfect-dodge counter: while the dodge roll's perfect-dodge window is active, an incoming enemy attack triggers
    /// a counter. Time slows, the player repositions to the far side of the attacker and performs finisher strikes that
    /// damage every enemy nearby, optionally chaining on to further enemies in range.
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    public class PlayerDodgeCounter : MonoBehaviour
    {
        /// <summary>
        /// Reference fields left empty in the Inspector are filled in Awake from components on this
        /// same GameObject. A null dodgeRoll stops CanStartCounter from ever passing, and a null
        /// body makes every target search return false.
        /// </summary>
        [Header("References")]
        [SerializeField] private PlayerDodgeRoll dodgeRoll;
        [SerializeField] private OneHitHealth health;
        [SerializeField] private PlayerController playerController;
        [SerializeField] private PlayerAnimationController animationController;
        [SerializeField] private Rigidbody2D body;

        [Header("Targeting")]
        [SerializeField] private LayerMask enemyLayers;
        /// <summary>
        /// Used both for the first target when a hit is intercepted and for each chained target
        /// around the player's current position. TryFindTarget also rejects a candidate whose
        /// damageable transform lies beyond this radius, even when one of its colliders reached
        /// inside it.
        /// </summary>
        [SerializeField] private float counterRange = 2.8f;

        [Header("Dodge Ghost (Bayonetta-style)")]
        [Tooltip("While the perfect-dodge window is active, an incoming enemy attack within this radius is countered, even if its hit would have missed your shrunken hurtbox.")]
        [SerializeField] private bool useGhostDetection = true;
        /// <summary>
        /// The circle scanned with this radius is centred on GhostCenter, not on the body, so with
        /// dragGhostBehind on it can sit partly behind the player.
        /// </summary>
        [SerializeField] private float ghostRadius = 1.4f;
        [Tooltip("Layers of incoming enemy ATTACK hitboxes (e.g. the enemy_melee layer). The counter only triggers when a real enemy attack is overlapping during the perfect-dodge window - not just by being near an enemy.")]
        [SerializeField] private LayerMask incomingAttackLayers;

        [Tooltip("Drag the ghost circle behind the player along the dodge direction, so it trails into the space you just vacated (where the dodged attack is). Makes catching attacks you roll away from more forgiving.")]
        [SerializeField] private bool dragGhostBehind = true;
        /// <summary>
        /// Example: rolling right from (0,0) with a trail of 0.6 puts the ghost centre at (-0.6,0).
        /// </summary>
        [Tooltip("How far behind the player (opposite the dodge direction) the ghost center trails.")]
        [SerializeField] private float ghostTrailDistance = 0.6f;

        [Header("Mikiri Mode")]
        [Tooltip("Sekiro-style: the counter only triggers if you dodge TOWARD the incoming attack (into it), not away from it.")]
        [SerializeField] private bool requireDodgeTowardAttack = false;
        /// <summary>
        /// Compared with the dot product of the normalized roll direction and the normalized
        /// direction to the attacker. Rolling right at an attacker up-right at 45 degrees gives
        /// about 0.71 and passes 0.35, while an attacker straight above gives 0 and fails.
        /// </summary>
        [Tooltip("How aligned the dodge must be with the direction to the attacker. 1 = exactly toward it, 0 = perpendicular allowed, -1 = any direction. ~0.25-0.5 feels like a Mikiri.")]
        [SerializeField, Range(-1f, 1f)] private float dodgeTowardAttackMinDot = 0.35f;

        [Header("Reposition")]
        [Tooltip("Instantly snap to the far side of the target (matches a fixed reposition animation). If false, dashes across over dashDuration.")]
        [SerializeField] private bool teleportReposition = true;
        /// <summary>
        /// Distance past the target's x position where the player lands. Only the horizontal side
        /// changes; the landing y is copied from the target.
        /// </summary>
        [SerializeField] private float behindOffset = 0.7f;
        /// <summary>
        /// Only used when teleportReposition is off; DashTo clamps it to at least 0.01 seconds.
        /// </summary>
        [SerializeField] private float dashDuration = 0.09f;

        /// <summary>
        /// strikeCount is clamped to at least 1 per target, so a zero setting still yields one
        /// strike.
        /// </summary>
        [Header("Finisher Strikes")]
        [SerializeField] private int strikeCount = 2;
        /// <summary>
        /// Clamped to at least 1 when applied. EnemyHealth receives it in one call; any other
        /// damageable gets that many separate TakeHit calls.
        /// </summary>
        [SerializeField] private int counterDamagePerStrike = 2;
        [Tooltip("Radius of each finisher slash. Damages the countered enemy and any others nearby.")]
        [SerializeField] private float strikeRadius = 1.1f;
        [Tooltip("Time between the two slashes. Set this close to the length of one Player_Special_Attack clip so each animation plays fully before the next strike triggers (e.g. ~0.30-0.40s).")]
        [SerializeField] private float strikeInterval = 0.33f;
        /// <summary>
        /// Restarted when the counter begins and again for each chained target, so chaining extends
        /// the protection past the first target's strikes.
        /// </summary>
        [SerializeField] private float invulnerabilityDuration = 0.7f;
        [Tooltip("Extra time after the last slash before locomotion control returns (lets the final clip finish).")]
        [SerializeField] private float recovery = 0.2f;

        [Header("Fire Finisher")]
        [Tooltip("Enemies killed by the counter dissolve/burn away (requires a burn material on their SamuraiSliceDeathEffect).")]
        [SerializeField] private bool burnSliceOnKill = true;
        /// <summary>
        /// These settings only take effect after EnableBurningGround has been called, and a patch
        /// only spawns where an EnemyHealth reports dead right after counter damage.
        /// </summary>
        [SerializeField] private float burningGroundRadius = 0.9f;
        [SerializeField] private float burningGroundDuration = 3f;
        [SerializeField] private float burningGroundTickInterval = 0.5f;
        /// <summary>
        /// Passed unchanged to BurningGroundPatch.Spawn together with enemyLayers, the same layers
        /// the strikes query.
        /// </summary>
        [SerializeField, Min(1f)] private int burningGroundDamagePerTick = 1;
        [Header("Burning Ground (upgrade card)")]
        [Tooltip("Optional VFX prefab placed on the burning patch (e.g. a fire loop). A soft glow is generated when empty.")]
        [SerializeField] private GameObject burningGroundVfxPrefab;

        /// <summary>
        /// Hit-stop, shake and flash are sent as one request after every individual strike, not
        /// once per counter.
        /// </summary>
        [Header("Impact Feedback")]
        [SerializeField] private float hitStopDuration = 0.06f;
        [SerializeField] private float hitStopTimeScale = 0.08f;
        [SerializeField] private float shakeDuration = 0.14f;
        [SerializeField] private float shakeMagnitude = 0.16f;
        [SerializeField] private Color screenFlashColor = new Color(0.85f, 0.95f, 1f, 1f);
        [SerializeField] private float screenFlashDuration = 0.12f;
        [SerializeField] private float screenFlashAlpha = 0.4f;
        [SerializeField] private GameObject counterSlashVfxPrefab;
        [SerializeField] private float counterSlashVfxLifetime = 0.4f;

        [Header("Counter Dust VFX")]
        [Tooltip("Random dust puff spawned when the counter fires (like the attack dust). Enable 'Mirror Horizontally For Left' on it so a left-facing counter mirrors instead of flipping upside-down.")]
        [SerializeField] private RandomOneShotVfx counterDust = new RandomOneShotVfx();
        [Tooltip("Drop the dust this far below the player's center so it lands at the feet and isn't hidden behind the body sprite (which sorts above it).")]
        [SerializeField] private float counterDustFeetOffset = 0.4f;
        /// <summary>
        /// Dust origin is body position + facing * counterDustDistance + down *
        /// counterDustFeetOffset. For example, facing left from (2,1) with distance 0.5 and offset
        /// 0.4 gives (1.5,0.6).
        /// </summary>
        [Tooltip("Offset the dust along the facing direction (toward the enemy). Negative values place it behind the player.")]
        [SerializeField] private float counterDustDistance = 0f;
        /// <summary>
        /// When false, the dust spawns once per target right after repositioning, so a chained
        /// counter still gets one puff per target.
        /// </summary>
        [Tooltip("Spawn the dust on every finisher strike instead of just once when the counter starts.")]
        [SerializeField] private bool counterDustPerStrike = false;

        [Header("Slow Motion (witch time)")]
        [Tooltip("Brief slow-motion burst when the counter triggers, for a dramatic Bayonetta-style punish.")]
        [SerializeField] private bool enableSlowMo = true;
        /// <summary>
        /// The hold actually requested is slowMoHold plus bonusSlowMoHold from upgrades, e.g. 0.16
        /// + 0.2 = 0.36 seconds; ease-in and ease-out are passed unchanged.
        /// </summary>
        [SerializeField, Range(0.05f, 1f)] private float slowMoTimeScale = 0.3f;
        [SerializeField] private float slowMoEaseIn = 0.04f;
        [SerializeField] private float slowMoHold = 0.16f;
        [SerializeField] private float slowMoEaseOut = 0.28f;

        [Header("Audio")]
        [Tooltip("Plays when the perfect-dodge counter triggers (catch / witch-time start).")]
        [SerializeField] private AudioCue counterCue;
        [Tooltip("Plays on each finisher slash during the counter. Leave empty to skip strike sounds.")]
        [SerializeField] private AudioCue counterStrikeCue;

        /// <summary>
        /// Measured from the moment a counter starts. Because isCountering also blocks a new start,
        /// this only matters when the counter finishes sooner than the cooldown.
        /// </summary>
        [Header("Cooldown")]
        [SerializeField] private float counterCooldown = 0.4f;

        /// <summary>
        /// Shared result buffer for every circle query here: ghost scan, first target, chain target
        /// and strike. Each query returns at most 16 colliders, and none of these loops calls
        /// another query while reading the buffer.
        /// </summary>
        private readonly Collider2D[] overlapResults = new Collider2D[16];
        /// <summary>
        /// Instance IDs of damageable transforms already damaged by the current strike. StrikeAoe
        /// clears it each time, so an enemy with several colliders takes damage once per strike but
        /// again on the next strike.
        /// </summary>
        private readonly HashSet<int> strikeHitRoots = new HashSet<int>();
        /// <summary>
        /// Root instance IDs of every enemy targeted in the current counter, including the first.
        /// TryFindChainTarget skips these so a chain never revisits an enemy; the set is cleared
        /// when each counter starts.
        /// </summary>
        private readonly HashSet<int> chainedTargetRoots = new HashSet<int>();
        /// <summary>
        /// Static scratch list shared by all instances for component lookups. Each lookup refills
        /// it before reading, and its result is consumed before another lookup runs.
        /// </summary>
        private static readonly List<IDamageable> damageableBuffer = new List<IDamageable>();
        /// <summary>
        /// Handle of the running CounterRoutine so StopCounter can cancel it; the routine sets it
        /// back to null itself when it ends normally.
        /// </summary>
        private Coroutine counterRoutine;
        /// <summary>
        /// True from the first line of CounterRoutine until the routine ends or StopCounter runs.
        /// CanStartCounter refuses any new counter while it is set.
        /// </summary>
        private bool isCountering;
        /// <summary>
        /// Whether this component currently has a facing lock pushed on the player controller, so
        /// each push is matched by exactly one pop.
        /// </summary>
        private bool facingLockActive;
        /// <summary>
        /// Time.time value before which no counter may start. Time.time is scaled, so slow motion
        /// also stretches the cooldown.
        /// </summary>
        private float nextCounterTime;
        /// <summary>
        /// Each point allows one more target after the first; upgrades only add to it and nothing
        /// here resets it.
        /// </summary>
        private int extraChainTargets;
        private float bonusSlowMoHold;
        private bool burningGroundEnabled;

        /// <summary>
        /// Negative amounts are ignored rather than subtracted, so chain targets can only grow. Two
        /// calls with 1 each give three targets per counter.
        /// </summary>
        public void AddChainTargets(int amount)
        {
            extraChainTargets += Mathf.Max(0, amount);
        }

        // Upgrade cards call to lengthen the witch-time slow-motion hold.
        public void AddSlowMoHold(float seconds)
        {
            // Negative values clamp to zero, so the hold can only grow; the total is read when
            // each counter starts.
            bonusSlowMoHold += Mathf.Max(0f, seconds);
        }

        /// <summary>
        /// Upgrade card: counter kills leave a damaging burning ground.
        /// </summary>
        public void EnableBurningGround()
        {
            // Nothing in this class clears the flag, so every later counter kill spawns a patch.
            burningGroundEnabled = true;
        }

        /// <summary>
        /// Stays true through the recovery wait after the last strike, until movement is unlocked
        /// again.
        /// </summary>
        public bool IsCountering => isCountering;

        // Expose the ghost detection volume to other systems.
        public float GhostRadius => ghostRadius;
        public bool GhostDetectionEnabled => useGhostDetection;
        public LayerMask IncomingAttackLayers => incomingAttackLayers;

        // World-space centre of the ghost detection volume: trails behind the player along the dodge direction when
        // drag-ghost is on.
        public Vector2 GhostCenter
        {
            get
            {
                // Falls back to the transform position when no Rigidbody2D is assigned.
                Vector2 position = body != null ? body.position : (Vector2)transform.position;
                if (!dragGhostBehind)
                {
                    return position;
                }

                Vector2 dragDirection = GetGhostDragDirection();
                // A near-zero drag direction (no roll, input or facing) leaves the centre on the
                // player instead of normalizing a zero vector.
                if (dragDirection.sqrMagnitude > 0.0001f)
                {
                    position -= dragDirection.normalized * ghostTrailDistance;
                }

                return position;
            }
        }

        // Direction the ghost trails opposite to: the dodge direction while rolling, otherwise the last facing / input.
        private Vector2 GetGhostDragDirection()
        {
            // Priority is the live roll direction, then movement input, then facing. The 0.0001
            // squared-magnitude threshold treats near-zero vectors as absent.
            if (dodgeRoll != null && dodgeRoll.IsDodging && dodgeRoll.DodgeDirection.sqrMagnitude > 0.0001f)
            {
                return dodgeRoll.DodgeDirection;
            }

            if (playerController != null)
            {
                if (playerController.MoveInput.sqrMagnitude > 0.0001f)
                {
                    return playerController.MoveInput;
                }

                if (playerController.FacingDirection.sqrMagnitude > 0.0001f)
                {
                    return playerController.FacingDirection;
                }
            }

            return Vector2.zero;
        }

        private void Awake()
        {
            // Only fills references that are still null, so Inspector assignments are kept. A
            // component missing from this object leaves the field null, and the guarded code paths
            // skip it.
            if (dodgeRoll == null)
            {
                TryGetComponent(out dodgeRoll);
            }

            if (health == null)
            {
                TryGetComponent(out health);
            }

            if (playerController == null)
            {
                TryGetComponent(out playerController);
            }

            if (animationController == null)
            {
                TryGetComponent(out animationController);
            }

            if (body == null)
            {
                TryGetComponent(out body);
            }
        }

        private void Update()
        {
            // Ghost detection: while the perfect-dodge window is active, catch an enemy attack overlapping the ghost
            // circle even if it would have missed the player's hurtbox.
            if (!useGhostDetection || !CanStartCounter())
            {
                return;
            }

            // StartCoroutine runs CounterRoutine up to its first yield before returning, so
            // isCountering is already true. The next frame's CanStartCounter therefore fails, and
            // the same attack cannot trigger twice.
            if (TryGhostDetect(out Transform targetTransform, out IDamageable targetDamageable, out Vector2 hitDirection))
            {
                BeginCounter(targetTransform, targetDamageable, hitDirection);
            }
        }

        private void OnDisable()
        {
            // Cancelling here also undoes the movement lock, facing lock and counter animation,
            // which the routine would otherwise only undo when it reaches its end.
            StopCounter();
        }

        private void OnDestroy()
        {
            StopCounter();
        }

        // Called when a hit lands on the player. Returns true if the counter fired and the hit was absorbed.
        public bool TryInterceptWithCounter(Vector2 hitDirection)
        {
            // Checks run in order: window and cooldown, then a target in range, then the optional
            // direction rule. Any failure returns false before any state is changed.
            if (!CanStartCounter())
            {
                return false;
            }

            if (!TryFindTarget(hitDirection, out Transform targetTransform, out IDamageable targetDamageable))
            {
                return false;
            }

            // Mikiri mode: only counter when you dodge INTO the attack.
            if (requireDodgeTowardAttack && !IsDodgingTowardAttack(targetTransform))
            {
                return false;
            }

            BeginCounter(targetTransform, targetDamageable, hitDirection);
            return true;
        }

        private bool CanStartCounter()
        {
            // All four conditions must hold: no counter running, cooldown elapsed, a dodge roll
            // present, and its perfect-dodge window open.
            return !isCountering && Time.time >= nextCounterTime && dodgeRoll != null && dodgeRoll.IsPerfectDodgeWindowActive;
        }

        private void BeginCounter(Transform targetTransform, IDamageable targetDamageable, Vector2 hitDirection)
        {
            // The cooldown is stamped before the roll is interrupted and the routine started, so
            // it counts from the counter's start.
            nextCounterTime = Time.time + counterCooldown;
            dodgeRoll.InterruptDodgeForCounter();
            counterRoutine = StartCoroutine(CounterRoutine(targetTransform, targetDamageable, hitDirection));
        }

        /// <summary>
        /// Scans the ghost circle for an incoming enemy SLASH (only enemy-team slashes, stamped with
        /// WeaponClashTeam.Enemy + a clashRoot) and picks the attacker nearest to the ghost centre.
        /// </summary>
        private bool TryGhostDetect(out Transform targetTransform, out IDamageable targetDamageable, out Vector2 hitDirection)
        {
            targetTransform = null;
            targetDamageable = null;
            hitDirection = Vector2.zero;

            if (body == null)
            {
                return false;
            }

            var center = GhostCenter;
            // Only incomingAttackLayers are queried, so enemy bodies are not found here, only
            // attack hitbox colliders.
            var count = Physics2D.OverlapCircleNonAlloc(center, ghostRadius, overlapResults, incomingAttackLayers);
            var best = float.PositiveInfinity;
            Transform bestRoot = null;

            for (var i = 0; i < count; i++)
            {
                var col = overlapResults[i];
                // Colliders under the player's own root are skipped first, then any collider
                // without an enemy-team SlashHitbox above it.
                if (col == null || col.transform.root == transform.root)
                {
                    continue;
                }

                // Only an enemy-team slash with a tracked clash root counts.
                var slash = col.GetComponentInParent<SlashHitbox>();
                if (slash == null || slash.ClashTeam != WeaponClashTeam.Enemy)
                {
                    continue;
                }

                // The attacker is the slash's ClashRoot, not the hitbox, so the distance and the
                // later target are measured from the attacker's root position.
                var root = slash.ClashRoot;
                if (root == null || root == transform.root)
                {
                    continue;
                }

                // Squared distances keep the same ordering without a square root. Several hitboxes
                // of one attacker compare equal, and the strict comparison keeps the first.
                var distance = ((Vector2)root.position - center).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    bestRoot = root;
                }
            }

            if (bestRoot == null)
            {
                return false;
            }

            // The attacker (root) must have an enabled damageable to count.
            if (!TryGetEnabledDamageableInHierarchy(bestRoot, out targetDamageable, out targetTransform))
            {
                return false;
            }

            // Mikiri mode: only counter when you dodge INTO the attack.
            if (requireDodgeTowardAttack && !IsDodgingTowardAttack(targetTransform))
            {
                targetTransform = null;
                targetDamageable = null;
                return false;
            }

            var diff = (Vector2)targetTransform.position - center;
            // Points from the attacker toward the ghost centre, the same sense an intercepted hit
            // carries. If the attacker sits on the centre, straight down is used. Example:
            // attacker at (2,0) and centre at (0,0) give (-1,0).
            hitDirection = diff.sqrMagnitude > 0.0001f ? -diff.normalized : Vector2.down;
            return true;
        }

        // True if the roll is moving toward the attacker (for Mikiri mode). Uses the roll's live direction toward the attacker.
        private bool IsDodgingTowardAttack(Transform attacker)
        {
            if (dodgeRoll == null || attacker == null)
            {
                return false;
            }

            var dodgeDirection = dodgeRoll.DodgeDirection;
            // Measured from the body's current position, so a roll that has already passed the
            // attacker fails the check.
            var toAttacker = (Vector2)attacker.position - body.position;
            if (dodgeDirection.sqrMagnitude <= 0.0001f || toAttacker.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            // The comparison is inclusive, so a dot exactly equal to the threshold passes.
            return Vector2.Dot(dodgeDirection.normalized, toAttacker.normalized) >= dodgeTowardAttackMinDot;
        }

        private IEnumerator CounterRoutine(Transform targetTransform, IDamageable targetDamageable, Vector2 hitDirection)
        {
            // Everything up to the first yield runs inside StartCoroutine. Invulnerability,
            // movement lock, the counter sound and slow motion are set up once, for the first
            // target.
            isCountering = true;
            health?.BeginTemporaryInvulnerability(invulnerabilityDuration);
            playerController?.SetMovementLocked(true);
            GameAudio.PlaySfx(counterCue, transform.position);
            // Slow motion is requested once per counter, even when chaining. WaitForSeconds below
            // uses scaled time, so strike intervals, chain pauses and recovery all stretch while
            // it lasts.
            TriggerSlowMo();

            // Only affects an EnemyShadowDuelist target; any other target is left as it is.
            FreezeTarget(targetTransform);

            // Chain targets: each successive enemy in range gets its own behind-position + finisher hit.
            chainedTargetRoots.Clear();
            // The first target's root is recorded so chaining cannot return to it. A null target
            // is allowed, and the positions are then derived from hitDirection.
            if (targetTransform != null)
            {
                chainedTargetRoots.Add(targetTransform.root.GetInstanceID());
            }
            Transform currentTarget = targetTransform;
            // Example: with two chain upgrades, totalTargets is 3. The loop stops early when no
            // fresh enemy is in range.
            var totalTargets = 1 + Mathf.Max(0, extraChainTargets);

            for (var chainIndex = 0; chainIndex < totalTargets; chainIndex++)
            {
                if (chainIndex > 0)
                {
                    // Find the next nearest non-killed enemy within range that hasn't been hit yet.
                    if (!TryFindChainTarget(out currentTarget))
                    {
                        break;
                    }

                    chainedTargetRoots.Add(currentTarget.root.GetInstanceID());
                    FreezeTarget(currentTarget);
                    // Invulnerability is restarted for each new target so it covers that target's
                    // strikes too.
                    health?.BeginTemporaryInvulnerability(invulnerabilityDuration);

                    // Brief pause between chained targets so the 2nd slash doesn't overlap the previous one.
                    yield return new WaitForSeconds(Mathf.Max(0f, strikeInterval * 0.5f));
                }

                // Without a target transform, the target position is taken one unit opposite
                // hitDirection, on the side the hit came from.
                var targetPosition = currentTarget != null ? (Vector2)currentTarget.position : body.position - hitDirection;
                // The player lands on the opposite horizontal side and faces back. From x 0 with
                // the target at x 2, sideSign is 1, so the player lands at x 2.7 at the target's
                // height and faces (-1,0). Equal x counts as the left side.
                var playerOnLeft = body.position.x <= targetPosition.x;
                var sideSign = playerOnLeft ? 1f : -1f;
                var behindPosition = new Vector2(targetPosition.x + (sideSign * behindOffset), targetPosition.y);
                var faceDir = new Vector2(-sideSign, 0f);

                // Re-target the in-flight counter pose to the new target's side.
                ReleaseFacingLock();
                if (playerController != null)
                {
                    playerController.PushFacingLock(faceDir);
                    facingLockActive = true;
                }

                if (teleportReposition)
                {
                    if (body != null)
                    {
                        // Setting Rigidbody2D.position moves the body instantly, without sweeping
                        // through the space between.
                        body.position = behindPosition;
                    }
                }
                else
                {
                    // Yielding the nested iterator runs DashTo to completion before any strike
                    // begins.
                    yield return DashTo(behindPosition);
                }

                if (!counterDustPerStrike)
                {
                    SpawnCounterDust(faceDir);
                }

                var strikes = Mathf.Max(1, strikeCount);
                for (var i = 0; i < strikes; i++)
                {
                    // Follows the target's position at each strike; without a target it stays at
                    // the landing point.
                    var strikePosition = currentTarget != null ? (Vector2)currentTarget.position : behindPosition;
                    animationController?.PlayCounterStrike(i, faceDir);
                    SpawnCounterVfx(strikePosition);
                    GameAudio.PlaySfx(counterStrikeCue, strikePosition);
                    if (counterDustPerStrike)
                    {
                        SpawnCounterDust(faceDir);
                    }

                    // Damage comes after the animation, VFX and sound calls for the same strike,
                    // and feedback is raised after the damage.
                    StrikeAoe(strikePosition, faceDir);
                    EmitFeedback();

                    // There is no wait after a target's final strike; the next chain pause or the
                    // recovery wait follows instead.
                    if (i < strikes - 1)
                    {
                        yield return new WaitForSeconds(Mathf.Max(0f, strikeInterval));
                    }
                }
            }

            // Recovery runs once, after the last target, not after each chained target.
            yield return new WaitForSeconds(Mathf.Max(0f, recovery));

            // End the counter pose and hand control back to the player.
            animationController?.EndCounterAnimation();
            ReleaseFacingLock();
            playerController?.SetMovementLocked(false);
            isCountering = false;
            counterRoutine = null;
        }

        // Find the nearest enemy within counterRange that hasn't been hit by this counter yet.
        private bool TryFindChainTarget(out Transform chainTarget)
        {
            chainTarget = null;
            if (body == null)
            {
                return false;
            }

            // Only colliders with an EnemyHealth in their parents count. Dead enemies and roots
            // already in chainedTargetRoots are skipped, and the nearest by squared distance to
            // the player wins.
            var count = Physics2D.OverlapCircleNonAlloc(body.position, counterRange, overlapResults, enemyLayers);
            var best = float.MaxValue;

            for (var i = 0; i < count; i++)
            {
                var col = overlapResults[i];
                if (col == null)
                {
                    continue;
                }

                var enemy = col.GetComponentInParent<EnemyHealth>();
                if (enemy == null || enemy.IsDead)
                {
                    continue;
                }

                if (chainedTargetRoots.Contains(enemy.transform.root.GetInstanceID()))
                {
                    continue;
                }

                var distance = ((Vector2)enemy.transform.position - body.position).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    chainTarget = enemy.transform;
                }
            }

            return chainTarget != null;
        }

        // Stagger the target if it is a shadow duelist.
        private void FreezeTarget(Transform targetTransform)
        {
            if (targetTransform == null)
            {
                return;
            }

            if (targetTransform.GetComponentInParent<EnemyShadowDuelist>() is EnemyShadowDuelist shadow)
            {
                // The direction passed points from the target toward the player; if the two
                // coincide, zero is passed.
                var dir = (Vector2)targetTransform.position - body.position;
                dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.zero;
                shadow.StaggerFromCounter(-dir);
            }
        }

        private IEnumerator DashTo(Vector2 targetPosition)
        {
            if (body == null)
            {
                yield break;
            }

            var startPosition = body.position;
            var elapsed = 0f;
            // Each step advances by the fixed timestep and waits for the next physics step. A 0.09
            // s dash with a 0.02 s step takes five steps, the last one clamped to t = 1.
            var safeDuration = Mathf.Max(0.01f, dashDuration);

            while (elapsed < safeDuration)
            {
                elapsed += Time.fixedDeltaTime;
                var t = Mathf.Clamp01(elapsed / safeDuration);
                body.MovePosition(Vector2.Lerp(startPosition, targetPosition, t));
                yield return new WaitForFixedUpdate();
            }

            // The final MovePosition makes the end point exact; like the others it applies on a
            // physics step.
            body.MovePosition(targetPosition);
        }

        // AoE counter swing: every enemy inside strikeRadius of the strike centre takes the counter damage once per
        // strike, so a parry finisher can shred multiple targets at once.
        private void StrikeAoe(Vector2 center, Vector2 faceDir)
        {
            if (body == null)
            {
                return;
            }

            strikeHitRoots.Clear();
            // The radius is clamped to at least 0.05, so a zero setting still queries a tiny
            // circle. The player's own colliders are skipped even if they sit on enemyLayers.
            var count = Physics2D.OverlapCircleNonAlloc(center, Mathf.Max(0.05f, strikeRadius), overlapResults, enemyLayers);
            for (var i = 0; i < count; i++)
            {
                var col = overlapResults[i];
                if (col == null || col.transform.root == transform.root)
                {
                    continue;
                }

                if (!TryGetDamageable(col, out var damageable, out var damageableTransform))
                {
                    continue;
                }

                // HashSet.Add returns false for a transform this strike has already damaged.
                if (!strikeHitRoots.Add(damageableTransform.GetInstanceID()))
                {
                    continue;
                }

                ApplyCounterDamageTo(damageable, damageableTransform);
            }
        }

        private void ApplyCounterDamageTo(IDamageable damageable, Transform damageableTransform)
        {
            var damage = Mathf.Max(1, counterDamagePerStrike);
            // Direction from the player to the enemy, or straight down when they overlap.
            var direction = (Vector2)damageableTransform.position - body.position;
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.down;

            if (damageable is EnemyHealth enemyHealth)
            {
                if (enemyHealth.TryGetComponent(out EnemyShadowDuelist shadow))
                {
                    shadow.StaggerFromCounter(direction);
                }

                // If this counter finisher is about to kill an enemy that can slice-dissolve, tell its dismemberment to skip
                // the cut so the kill plays the burn shader instead.
                if (burnSliceOnKill && !enemyHealth.IsDead && enemyHealth.CurrentHealth <= damage
                    && enemyHealth.TryGetComponent(out EnemyDismemberment pendingDismemberment))
                {
                    pendingDismemberment.SuppressNextDeath();
                }

                enemyHealth.ApplyCounterDamage(damage, direction);

                // IsDead is read after the damage, so an enemy at 2 health hit for 2 takes this
                // branch in the same strike.
                if (enemyHealth.IsDead)
                {
                    // Instant Witch-Time kill -> sword-slash dissolve/burn instead of the timed dismemberment.
                    PlayBurnSlice(damageableTransform, direction);

                    if (burningGroundEnabled)
                    {
                        BurningGroundPatch.Spawn(damageableTransform.position, burningGroundRadius,
                            burningGroundDuration, burningGroundTickInterval, burningGroundDamagePerTick,
                            enemyLayers, burningGroundVfxPrefab);
                    }
                }
            }
            else
            {
                // Other damageables take no amount, so each damage point becomes one TakeHit call;
                // the default of 2 makes two calls.
                for (var i = 0; i < damage; i++)
                {
                    damageable.TakeHit();
                }
            }
        }

        // Plays the slice burn/dissolve on a counter-killed enemy.
        private void PlayBurnSlice(Transform enemyTransform, Vector2 sliceDirection)
        {
            if (!burnSliceOnKill || enemyTransform == null)
            {
                return;
            }

            // Children are searched including inactive ones, so an effect object that starts
            // disabled is still found.
            if (enemyTransform.GetComponentInChildren<SamuraiSliceDeathEffect>(true) is SamuraiSliceDeathEffect sliceEffect)
            {
                sliceEffect.TryPlay(sliceDirection, true);
            }
        }

        private bool TryFindTarget(Vector2 hitDirection, out Transform targetTransform, out IDamageable targetDamageable)
        {
            targetTransform = null;
            targetDamageable = null;

            if (body == null)
            {
                return false;
            }

            var hitCenter = body.position;
            // A zero hit direction turns off the direction term, and targets are then picked by
            // distance alone.
            var normalizedHitDirection = Mathf.Approximately(hitDirection.sqrMagnitude, 0f) ? Vector2.zero : hitDirection.normalized;
            var count = Physics2D.OverlapCircleNonAlloc(hitCenter, counterRange, overlapResults, enemyLayers);
            var bestScore = float.NegativeInfinity;

            for (var i = 0; i < count; i++)
            {
                var col = overlapResults[i];
                if (col == null || col.transform.root == transform.root)
                {
                    continue;
                }

                if (!TryGetDamageable(col, out var damageable, out var damageableTransform))
                {
                    continue;
                }

                var toEnemy = (Vector2)damageableTransform.position - hitCenter;
                var distance = toEnemy.magnitude;
                if (distance > counterRange)
                {
                    continue;
                }

                // Favours enemies opposite the hit direction, where the hit came from, weighted
                // twice as much as distance. With hitDirection (1,0), an enemy at (-2,0) scores
                // 2·1 - 2 = 0 and one at (1,0) scores 2·(-1) - 1 = -3, so the farther one wins.
                var directionScore = normalizedHitDirection == Vector2.zero ? 0f : Vector2.Dot(toEnemy.normalized, -normalizedHitDirection);
                var score = (directionScore * 2f) - distance;
                // The strict comparison keeps the earlier collider on a tie.
                if (score <= bestScore)
                {
                    continue;
                }

                bestScore = score;
                targetTransform = damageableTransform;
                targetDamageable = damageable;
            }

            return targetDamageable != null;
        }

        private static bool TryGetEnabledDamageableInHierarchy(Transform root, out IDamageable damageable, out Transform damageableTransform)
        {
            damageable = null;
            damageableTransform = null;
            if (root == null)
            {
                return false;
            }

            // Inactive children are included in the search, but only active and enabled Behaviours
            // are accepted. A damageable that is not a Behaviour is accepted as is and reported at
            // the root transform.
            root.GetComponentsInChildren(true, damageableBuffer);
            for (var i = 0; i < damageableBuffer.Count; i++)
            {
                var candidate = damageableBuffer[i];
                if (candidate is Behaviour behaviour)
                {
                    if (behaviour.isActiveAndEnabled)
                    {
                        damageable = candidate;
                        damageableTransform = behaviour.transform;
                        return true;
                    }
                }
                else if (candidate != null)
                {
                    damageable = candidate;
                    damageableTransform = root;
                    return true;
                }
            }

            return false;
        }

        private static bool TryGetDamageable(Collider2D collider, out IDamageable damageable, out Transform damageableTransform)
        {
            damageable = null;
            damageableTransform = null;
            // Searches the collider's object and its ancestors with the same enabled rule, taking
            // the first match Unity returns. A non-Behaviour damageable is reported at the
            // collider's transform.
            collider.GetComponentsInParent(true, damageableBuffer);

            for (var i = 0; i < damageableBuffer.Count; i++)
            {
                var candidate = damageableBuffer[i];
                if (candidate is Behaviour behaviour)
                {
                    if (!behaviour.isActiveAndEnabled)
                    {
                        continue;
                    }

                    damageable = candidate;
                    damageableTransform = behaviour.transform;
                    return true;
                }

                if (candidate != null)
                {
                    damageable = candidate;
                    damageableTransform = collider.transform;
                    return true;
                }
            }

            return false;
        }

        private void SpawnCounterVfx(Vector2 position)
        {
            if (counterSlashVfxPrefab == null)
            {
                return;
            }

            var instance = Instantiate(counterSlashVfxPrefab, position, Quaternion.identity);
            Destroy(instance, counterSlashVfxLifetime);
        }

        // Dust puff on the counter finisher, mirrored to the current facing and dropped to the player's feet.
        private void SpawnCounterDust(Vector2 faceDir)
        {
            // Does nothing when the dust set has no variants or there is no body to place it from.
            if (!counterDust.HasVariants || body == null)
            {
                return;
            }

            var origin = body.position
                         + (faceDir * counterDustDistance)
                         + (Vector2.down * counterDustFeetOffset);
            counterDust.Play(origin, faceDir);
        }

        private void TriggerSlowMo()
        {
            if (!enableSlowMo)
            {
                return;
            }

            // The hold includes the upgrade bonus read at the moment the counter starts; later
            // upgrades only affect later counters.
            CombatImpactFeedback.RaiseSlowMo(ShakeAction.PlayerWitchTime,
                new CombatImpactFeedback.SlowMoRequest(slowMoTimeScale, slowMoEaseIn, slowMoHold + bonusSlowMoHold, slowMoEaseOut));
        }

        private void EmitFeedback()
        {
            // Raised once for every strike, so a two-strike counter sends two hit-stop and shake
            // requests per target.
            CombatImpactFeedback.Raise(ShakeAction.PlayerCounterKill,
                new CombatImpactFeedback.Request(hitStopDuration, hitStopTimeScale, shakeDuration, shakeMagnitude, screenFlashDuration, screenFlashAlpha, screenFlashColor));
        }

        private void StopCounter()
        {
            if (counterRoutine != null)
            {
                StopCoroutine(counterRoutine);
                counterRoutine = null;
            }

            ReleaseFacingLock();

            // Movement and animation are only restored if a counter was running, so calling this
            // while idle leaves the movement lock state untouched.
            if (isCountering)
            {
                animationController?.EndCounterAnimation();
                if (playerController != null)
                {
                    playerController.SetMovementLocked(false);
                }
            }

            isCountering = false;
        }

        private void ReleaseFacingLock()
        {
            // The guard makes repeated calls harmless: only a lock this component pushed is
            // popped, and only once.
            if (!facingLockActive || playerController == null)
            {
                return;
            }

            playerController.PopFacingLock();
            facingLockActive = false;
        }
    }
}
