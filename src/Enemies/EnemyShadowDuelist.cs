/*
 * Runs one duelist enemy. A coroutine brain wakes every decisionInterval seconds and, when idle,
 * starts a single action coroutine: a parry, dodge, special, slash or shuriken throw. FixedUpdate
 * moves the body toward a preferred distance, with strafing and spacing, whenever no action or
 * stun is running. Health changes set the phase (1–3), and the phase unlocks dodge, parry,
 * projectiles and specials and picks the sprite tint. Incoming hits arrive through the public
 * parry and stagger calls and the hitbox events. Each of these cancels the running action and
 * starts a reactive parry, a vulnerable stun or a clash knockback. In group mode a squad
 * coordinator sets the active-fighter role and the formation slots.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using TopDown.Audio;
using TopDown.Combat;
using TopDown.Core;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Enemies
{
    [RequireComponent(typeof(EnemyHealth))]
    [RequireComponent(typeof(Rigidbody2D))]
    public class EnemyShadowDuelist : MonoBehaviour, IMovementStateProvider, IDodgeCounterTarget
    {
        /// <summary>
        /// Measure and Pressure are written only by FixedUpdate through GetPassiveState. Evade,
        /// CommitAttack, Vulnerable and PhaseShift are written by the action, stun and phase code.
        /// IsCounterableAttack and the reactive parry checks read CommitAttack.
        /// </summary>
        private enum ShadowState { Measure, Pressure, Evade, CommitAttack, Recover, Vulnerable, PhaseShift }

        [Header("Identity")]
        [SerializeField] private string displayName = "Shadow Duelist";
        [SerializeField] private string playerTag = "Player";
        [Header("Squad Mode")]
        [SerializeField] private bool groupModeEnabled;
        /// <summary>
        /// Read by squad code; the flag is only checked in OnEnable, OnDisable and OnDied, so
        /// changing it while enabled leaves registration unchanged.
        /// </summary>
        public bool GroupModeEnabled => groupModeEnabled;
        /// <summary>
        /// A missing EnemyHealth counts as not alive, so such a duelist is skipped by ally
        /// separation and cannot claim engagement.
        /// </summary>
        public bool IsAlive => health != null && !health.IsDead;
        /// <summary>
        /// Outside group mode every duelist reports itself as the active fighter; inside it the
        /// coordinator-driven isSquadActiveFighter decides.
        /// </summary>
        public bool IsSquadActiveFighter => !groupModeEnabled || isSquadActiveFighter;
        /// <summary>
        /// In group mode this distance and waitingPreferredDistance replace preferredDistance, each
        /// floored at 0.1 by GetCurrentPreferredDistance.
        /// </summary>
        [SerializeField] private float activePreferredDistance = 0.9f;
        [SerializeField] private float waitingPreferredDistance = 1.5f;
        /// <summary>
        /// The four waitingCan flags are consulted only while IsWaitingForSquadTurn is true; an
        /// active fighter or a solo duelist ignores them.
        /// </summary>
        [SerializeField] private bool waitingCanAttack;
        [SerializeField] private bool waitingCanParry = true;
        [SerializeField] private bool waitingCanDodge = true;
        [SerializeField] private bool waitingCanThrowProjectile;
        /// <summary>
        /// Replaces strafeWeight for waiting members; it only matters when no formation slot
        /// movement is in use.
        /// </summary>
        [SerializeField] private float waitingStrafeWeight = 0.85f;
        [SerializeField] private float waitingMovementSpeedMultiplier = 0.9f;
        /// <summary>
        /// The formation fields are passed to the coordinator to place the slot point, which
        /// TryGetFormationSlotMovement then approaches with arrival slowdown and jitter.
        /// </summary>
        [SerializeField] private bool useSquadFormationSlots = true;
        [SerializeField] private float formationSlotArriveDistance = 0.12f;
        [SerializeField] private float formationSlotWeight = 1.25f;
        [SerializeField] private float formationFirstLineDistance = 1.5f;
        [SerializeField] private float formationSecondLineDistanceStep = 0.7f;
        [SerializeField] private bool formationOrbitEnabled = true;
        [SerializeField] private float formationOrbitAngleDegrees = 18f;
        [SerializeField] private float formationOrbitCycleDuration = 6f;
        [SerializeField] private float formationJitterRadius = 0.12f;
        [SerializeField] private float formationJitterSpeed = 1.15f;
        [SerializeField] private float formationArriveSlowdownDistance = 0.5f;
        /// <summary>
        /// Claim and release distances form a hysteresis band in UpdateSquadEngagementClaim, so the
        /// claim does not flicker at a single threshold.
        /// </summary>
        [SerializeField] private float squadEngagementClaimDistance = 1.25f;
        [SerializeField] private float squadEngagementReleaseDistance = 2.25f;
        [Header("Ally Separation")]
        [SerializeField] private float allySeparationRadius = 0.7f;
        [SerializeField] private float allySeparationWeight = 0.75f;
        [Header("Player Priority Spacing")]
        [SerializeField] private bool usePlayerPrioritySpacing = true;
        [SerializeField] private float playerPersonalSpaceRadius = 0.68f;
        [SerializeField] private float playerHardAvoidRadius = 0.34f;
        [SerializeField] private float playerSeparationWeight = 1.35f;
        [SerializeField] private float waitingPlayerSeparationWeight = 1.9f;
        [Header("References")]
        [SerializeField] private EnemyHealth health;
        [SerializeField] private Rigidbody2D cachedRigidbody2D;
        [SerializeField] private Collider2D hurtboxCollider;
        [SerializeField] private SpriteRenderer visualRenderer;
        [SerializeField] private Animator animator;
        [Header("Boss Bar")]
        [SerializeField] private bool createRuntimeBossBar = true;
        [SerializeField] private Transform slashSpawnPoint;
        [SerializeField] private Transform projectileSpawnPoint;
        [SerializeField] private TMP_FontAsset bossBarFont;
        [SerializeField] private Color bossBarFillColor = new Color(0.42f, 0.08f, 0.88f, 1f);
        [Tooltip("Optional motion afterimage emitted while performing special attacks.")]
        [SerializeField] private SpriteAfterImage specialAttackAfterImage;
        [SerializeField] private GameObject phaseChangeVfxPrefab;
        [Header("Phase Thresholds")]
        [SerializeField, Range(0.05f, 0.95f)] private float phaseTwoHealthPercent = 0.66f;
        [SerializeField, Range(0.05f, 0.95f)] private float phaseThreeHealthPercent = 0.33f;
        [SerializeField] private Color phaseOneColor = new Color(0.35f, 0.28f, 0.48f, 1f);
        [SerializeField] private Color phaseTwoColor = new Color(0.55f, 0.36f, 0.9f, 1f);
        [SerializeField] private Color phaseThreeColor = new Color(0.9f, 0.28f, 1f, 1f);
        [SerializeField] private float phaseChangeVfxLifetime = 0.8f;
        [Header("Player-Like Slash")]
        [SerializeField] private SlashHitbox slashHitboxPrefab;
        [SerializeField] private LayerMask playerLayers;
        [SerializeField] private LayerMask parryableMeleeLayer;
        [SerializeField] private GameObject slashTellVfxPrefab;
        [Header("Audio (Player-Like)")]
        [SerializeField] private AudioCue swingCue;
        [SerializeField] private AudioCue blockStanceCue;
        [SerializeField] private AudioCue parryCue;
        [SerializeField] private AudioCue dodgeCue;
        [SerializeField] private AudioCue shurikenThrowCue;
        [Header("Movement")]
        [SerializeField] private float moveSpeed = 2.15f;
        [SerializeField] private float runSpeedMultiplier = 1.3f;
        [SerializeField] private float runSpeedStartDistance = 1.6f;
        [SerializeField] private float fullRunSpeedDistance = 3.4f;
        [SerializeField] private float preferredDistance = 1.25f;
        [SerializeField] private float distanceTolerance = 0.25f;
        [SerializeField] private float strafeWeight = 0.52f;
        [SerializeField] private float sideSwitchCooldown = 0.8f;
        [SerializeField] private float decisionInterval = 0.14f;
        [SerializeField] private float slashSpawnDistance = 0.1f;
        /// <summary>
        /// hitboxActiveWindow ends damage through CloseHitboxRoutine, while hitboxInstanceLifetime
        /// is the later Destroy time of the hitbox object.
        /// </summary>
        [SerializeField] private float hitboxActiveWindow = 0.08f;
        [SerializeField] private float hitboxInstanceLifetime = 0.3f;
        [SerializeField] private float slashRange = 1.15f;
        [SerializeField] private float slashCooldown = 0.95f;
        [SerializeField] private float slashTellDuration = 0.22f;
        [SerializeField] private float slashDashDistance = 0.5f;
        [SerializeField] private float slashDashDuration = 0.06f;
        [SerializeField] private float postSlashRecovery = 0.16f;
        /// <summary>
        /// Time after the Attack trigger at which FallbackSlashHitboxRoutine spawns the slash if no
        /// animation event has done so yet.
        /// </summary>
        [SerializeField] private float fallbackHitboxSpawnDelay = 0.14f;
        [SerializeField] private float slashTellVfxLifetime = 0.45f;
        [Header("Dodge Roll")]
        [SerializeField] private int dodgeUnlockPhase = 1;
        [SerializeField] private float dodgeCooldown = 2.7f;
        [SerializeField] private float dodgeDistance = 1.5f;
        [SerializeField] private float dodgeDuration = 0.25f;
        [SerializeField] private float postDodgeRecovery = 0.08f;
        /// <summary>
        /// Multiplies the cached box or capsule size, or the circle radius, while a dodge runs;
        /// offsets stay at their cached values.
        /// </summary>
        [SerializeField] private float hurtboxScaleDuringDodge = 0.55f;
        [SerializeField] private Color dodgeFlashColor = new Color(0.58f, 0.48f, 1f, 1f);
        [SerializeField] private float dodgeVfxLifetime = 0.35f;
        [SerializeField] private GameObject dodgeVfxPrefab;
        [Header("Parry")]
        [SerializeField] private int parryUnlockPhase = 2;
        [SerializeField] private float parryCooldown = 3f;
        [SerializeField] private float parryDuration = 0.24f;
        [SerializeField] private float parryRadius = 0.55f;
        [SerializeField] private LayerMask incomingProjectileLayers;
        [SerializeField] private LayerMask incomingMeleeLayers;
        /// <summary>
        /// Extra time after a parry window during which IsBlockingIncomingDamage stays true,
        /// through ExtendParryDamageBlock.
        /// </summary>
        [SerializeField] private float parryDamageBlockGrace = 0.08f;
        [SerializeField] private bool enableReactiveParry = true;
        /// <summary>
        /// Rolled once per incoming slash or projectile that passes every other CanReactiveParry
        /// check.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float reactiveParryChance = 0.42f;
        [SerializeField] private bool allowReactiveParryWhileMeasuring = true;
        [SerializeField] private float reactiveParryRecovery = 0.18f;
        [SerializeField] private GameObject parryVfxPrefab;
        [SerializeField] private float parryVfxLifetime = 0.35f;
        [SerializeField] private float selfKnockbackOnParryDistance = 0.16f;
        [SerializeField] private float selfKnockbackOnParryDuration = 0.06f;
        [SerializeField] private float parriedKnockbackDistance = 0.38f;
        [SerializeField] private float parriedKnockbackDuration = 0.12f;
        [Header("Shuriken")]
        [SerializeField] private int projectileUnlockPhase = 3;
        [SerializeField] private float projectileCooldown = 4.8f;
        [SerializeField] private float projectilePreferredRange = 2.6f;
        [SerializeField] private float projectileTellDuration = 0.28f;
        [SerializeField] private float projectileRecovery = 0.16f;
        [SerializeField] private ShurikenProjectile projectilePrefab;
        [SerializeField] private float projectileTellVfxLifetime = 0.4f;
        [SerializeField] private GameObject projectileTellVfxPrefab;
        [Header("Special Attacks")]
        [SerializeField] private SpecialAttackKind enabledSpecials = SpecialAttackKind.None;
        [SerializeField] private int specialUnlockPhase = 2;
        [SerializeField] private float specialAttackCooldown = 6f;
        [SerializeField, Range(0f, 1f)] private float specialAttackChance = 0.5f;
        [SerializeField] private float perilousRange = 3.2f;
        [SerializeField] private float perilousTellDuration = 0.5f;
        [SerializeField] private Color perilousTellColor = new Color(1f, 0.2f, 0.15f, 1f);
        [SerializeField] private float perilousTellVfxLifetime = 0.6f;
        [SerializeField] private int perilousTellPulseCount = 1;
        [SerializeField] private float perilousTellPulseInterval = 0.16f;
        [SerializeField] private float perilousBackstepDistance = 0.22f;
        [SerializeField] private float perilousTellShakeMagnitude = 0.07f;
        [SerializeField] private float perilousDashDistance = 2.6f;
        [SerializeField] private float perilousDashDuration = 0.12f;
        [SerializeField] private float perilousHitboxActiveWindow = 0.16f;
        [SerializeField] private float perilousRecovery = 0.3f;
        [Header("Special: Perilous Lunge (Unblockable)")]
        [SerializeField] private EnemyUnblockableHitbox perilousLungeHitboxPrefab;
        [SerializeField] private GameObject perilousTellVfxPrefab;
        [Header("Special: Iaido Dash-Through")]
        [SerializeField] private float iaidoRange = 3.5f;
        [SerializeField] private float iaidoTellDuration = 0.45f;
        [SerializeField] private Color iaidoTellColor = new Color(1f, 0.95f, 0.6f, 1f);
        [SerializeField] private float iaidoTellVfxLifetime = 0.55f;
        [SerializeField] private int iaidoTellPulseCount = 2;
        [SerializeField] private float iaidoTellPulseInterval = 0.18f;
        [SerializeField] private float iaidoBackstepDistance = 0.12f;
        [SerializeField] private float iaidoTellShakeMagnitude = 0.06f;
        [SerializeField] private float iaidoDashDuration = 0.1f;
        [Tooltip("Constant dash speed (units/sec). Far dashes take longer instead of getting faster, so they stay dodgeable and the hitbox can't tunnel past the player.")]
        [SerializeField] private float iaidoDashSpeed = 22f;
        [Tooltip("Upper clamp for the dash duration so very long dashes don't feel sluggish.")]
        [SerializeField] private float iaidoMaxDashDuration = 0.32f;
        /// <summary>
        /// Added to the current target distance so the Iaido dash ends past the player, then
        /// clamped by iaidoMaxDashDistance.
        /// </summary>
        [SerializeField] private float iaidoBehindOffset = 0.9f;
        [SerializeField] private float iaidoMaxDashDistance = 4.5f;
        [SerializeField] private float iaidoHitboxActiveWindow = 0.14f;
        [SerializeField] private float iaidoRecovery = 0.28f;
        [SerializeField, Range(0f, 1f)] private float iaidoRechargeChance = 0.5f;
        /// <summary>
        /// Floored at 1; after each dash a recharge roll decides whether another telegraphed dash
        /// follows, up to this count.
        /// </summary>
        [SerializeField] private int iaidoMaxChainDashes = 2;
        [SerializeField] private float iaidoRechargeDelay = 0.35f;
        [SerializeField] private GameObject iaidoTellVfxPrefab;
        [Tooltip("Freeze the animator on the blade-out pose while the dash slides through, for a held quick-draw (iaido) look.")]
        [SerializeField] private bool iaidoHoldFrameDuringDash = true;
        [Tooltip("EXACT frame control: jump the slash to a precise point of the clip and freeze there, instead of timing the freeze with the delay below. More consistent across framerates.")]
        [SerializeField] private bool iaidoHoldUseExactFrame = true;
        [Tooltip("Which point of the slash clip to hold (0 = first frame, 1 = last frame). This is THE knob to pick the frozen pose. Only used when 'Hold Use Exact Frame' is on.")]
        [SerializeField, Range(0f, 1f)] private float iaidoHoldNormalizedTime = 0.45f;
        [Tooltip("Animator layer the slash plays on. On the shared controller the attacks live on the 'Actions' layer (index 1).")]
        [SerializeField] private int iaidoHoldAnimatorLayer = 1;
        [Tooltip("Fallback (when 'Hold Use Exact Frame' is off): delay after the slash starts before freezing, so the held pose is the blade-out frame and not the wind-up.")]
        [SerializeField] private float iaidoHoldFrameDelay = 0.06f;
        [Tooltip("Keeps the enemy inside the arena by clamping both its chase movement and dash attacks (e.g. Iaido) to the play area, inset by the value below. Needed because the kinematic body ignores the static perimeter walls.")]
        [SerializeField] private bool clampDashToPlayArea = true;
        [Tooltip("How many world units to inset from the arena walls (roughly the body radius) when clamping movement.")]
        [SerializeField] private float dashPlayAreaInset = 0.5f;
        [Header("Special: Flurry")]
        [SerializeField] private float flurryRange = 1.3f;
        [SerializeField] private int flurryHitCount = 3;
        [SerializeField] private int flurryTellPulseCount = 3;
        [SerializeField] private float flurryTellPulseInterval = 0.08f;
        [SerializeField] private float flurryTellDuration = 0.26f;
        [SerializeField] private float flurryHitInterval = 0.22f;
        [SerializeField] private float flurryStepDistance = 0.35f;
        [SerializeField] private float flurryStepDuration = 0.07f;
        [SerializeField] private float flurryHitboxActiveWindow = 0.1f;
        [SerializeField] private float flurryRecovery = 0.24f;
        [SerializeField] private GameObject flurryTellVfxPrefab;
        [Header("Special: Shuriken Volley")]
        [SerializeField] private int volleyProjectileCount = 3;
        [SerializeField] private bool volleySequential = true;
        [SerializeField] private float volleyShotInterval = 0.18f;
        [SerializeField] private float volleySpreadDegrees = 24f;
        [SerializeField] private float volleyRange = 3f;
        [SerializeField] private float volleyTellDuration = 0.3f;
        [SerializeField] private float volleyRecovery = 0.3f;
        [Header("Vulnerable Feedback")]
        [SerializeField] private float vulnerableDuration = 0.8f;
        [SerializeField] private Color vulnerableFlashColor = new Color(0.95f, 0.82f, 1f, 1f);
        [SerializeField] private float vulnerableFlashInterval = 0.07f;
        [SerializeField] private float vulnerableVfxLifetime = 0.55f;
        [SerializeField] private GameObject vulnerableVfxPrefab;
        [Header("Damage Knockback")]
        [SerializeField] private float damageKnockbackDistance = 0.18f;
        [SerializeField] private float damageKnockbackDuration = 0.07f;
        [SerializeField] private float vulnerableDamageKnockbackDistance = 0.32f;
        [SerializeField] private float vulnerableDamageKnockbackDuration = 0.1f;
        [Header("Weapon Clash")]
        [SerializeField] private float clashKnockbackDistance = 0.46f;
        [SerializeField] private float clashKnockbackDuration = 0.12f;
        [Header("Animator Parameters")]
        [SerializeField] private string moveXParameter = "MoveX";
        [SerializeField] private string moveYParameter = "MoveY";
        [SerializeField] private string speedParameter = "Speed";
        [SerializeField] private string movingParameter = "IsMoving";
        [SerializeField] private string runningParameter = "IsRunning";
        [SerializeField] private string attackTriggerParameter = "Attack";
        [SerializeField] private string attackVariantParameter = "AttackVariant";
        [SerializeField] private string evadeTriggerParameter = "Evade";
        [SerializeField] private string parryTriggerParameter = "Parry";
        [SerializeField] private string deathTriggerParameter = "Death";
        [SerializeField] private float speedDampTime = 0.08f;
        /// <summary>
        /// Hashes of the parameters the animator controller really has, filled once in Awake; the
        /// SetAnimator helpers skip any hash missing from it.
        /// </summary>
        private readonly HashSet<int> animatorParameterHashes = new HashSet<int>();
        /// <summary>
        /// Shared buffer for both parry overlap queries; overlaps beyond 24 colliders are not
        /// reported in a single query.
        /// </summary>
        private readonly Collider2D[] overlapResults = new Collider2D[24];

        private BossHealthBar bossHealthBar;
        private EnemyObstacleAvoidance2D obstacleAvoidance;
        private Transform targetTransform;
        /// <summary>
        /// The brain runs for the whole enabled lifetime, while actionRoutine holds at most one
        /// action at a time; every action clears it and isBusy when it finishes.
        /// </summary>
        private Coroutine brainRoutine;
        private Coroutine actionRoutine;
        private Coroutine hitboxCloseRoutine;
        /// <summary>
        /// A non-null value means the stun is running; both the brain and FixedUpdate treat it as a
        /// lock.
        /// </summary>
        private Coroutine vulnerableRoutine;
        private Coroutine damageKnockbackRoutine;
        private SlashHitbox currentHitbox;
        private Vector2 lastFacingDirection = Vector2.down;
        private Vector2 lastAttackDirection = Vector2.down;
        private Vector2 originalHurtboxSize;
        private Vector2 originalHurtboxOffset;
        private float originalHurtboxRadius;
        private int currentPhase = 1;
        /// <summary>
        /// Toggles between 0 and 1 before normal slashes and each flurry hit so the animator
        /// alternates swings; lunge and Iaido reuse the current value.
        /// </summary>
        private int attackVariant;
        /// <summary>
        /// Sign of the strafe and dodge side offset, +1 or -1, flipped at random in
        /// GetMovementDirection.
        /// </summary>
        private int preferredSideSign = 1;
        private Coroutine tellPulseRoutine;
        private Collider2D bodyCollider;
        /// <summary>
        /// Remembers the exact collider pair passed to IgnoreCollision so EndIaidoPassThrough can
        /// restore that same pair.
        /// </summary>
        private Collider2D iaidoIgnoredPlayerCollider;
        private bool iaidoIgnoringPlayerCollision;
        private readonly List<SpecialAttackKind> specialCandidates = new List<SpecialAttackKind>(4);
        /// <summary>
        /// Guards the animator freeze so the pre-freeze speed is cached once and restored once.
        /// </summary>
        private bool iaidoAnimationHeld;
        private float cachedAnimatorSpeedBeforeHold = 1f;
        private bool isSquadActiveFighter = true;
        private float nextSlashTime;
        private float nextDodgeTime;
        private float nextParryTime;
        private float nextProjectileTime;
        private float nextSpecialTime;
        private float nextSideSwitchTime;
        /// <summary>
        /// A Time.time deadline; it is only raised by ExtendParryDamageBlock and reset to 0 by
        /// StopAllRoutinesAndHitboxes.
        /// </summary>
        private float parryDamageBlockUntil;
        /// <summary>
        /// Random per-instance offset in radians so squad members jitter out of step with each
        /// other.
        /// </summary>
        private float formationJitterPhase;
        private ShadowState shadowState = ShadowState.Measure;
        private bool isBusy;
        private bool isActivelyMoving;
        /// <summary>
        /// Makes sure the animation event and the fallback timer spawn only one slash per
        /// SlashRoutine; reset at the start of each slash.
        /// </summary>
        private bool hitboxSpawnedThisAttack;
        private bool hasSquadFormationSlot;
        private Vector2 squadFormationSlotDirection = Vector2.zero;
        private bool hasClaimedSquadEngagement;
        private bool isParryWindowActive;
        private bool isReactiveParrying;
        private EnemyUnblockableHitbox currentUnblockableHitbox;
        private Coroutine slashFallbackRoutine;
        /// <summary>
        /// Starts at 1 and only ever shrinks through ApplyCrippleSpeedMultiplier; it scales
        /// FixedUpdate movement but not dashes or knockbacks.
        /// </summary>
        private float crippleSpeedMultiplier = 1f;
        private int squadFormationRingIndex;
        private int moveXHash;
        private int moveYHash;
        private int speedHash;
        private int movingHash;
        private int runningHash;
        private int attackTriggerHash;
        private int attackVariantHash;
        private int evadeTriggerHash;
        private int parryTriggerHash;
        private int deathTriggerHash;

        public bool HasSquadFormationSlot => hasSquadFormationSlot;
        /// <summary>
        /// True during an active parry window or until the grace deadline has passed.
        /// </summary>
        public bool IsBlockingIncomingDamage => isParryWindowActive || Time.time < parryDamageBlockUntil;
        /// <summary>
        /// CommitAttack is also set by ParryRoutine, ProjectileRoutine and ReactiveParryRoutine, so
        /// this stays true through those actions, not only through slashes.
        /// </summary>
        public bool IsCounterableAttack => isBusy && shadowState == ShadowState.CommitAttack && health != null && !health.IsDead;
        public bool HasClaimedSquadEngagement
        {
            get
            {
                // Reading this property recomputes the claim, so each read can change the stored
                // state.
                UpdateSquadEngagementClaim();
                return hasClaimedSquadEngagement;
            }
        }


        /// <summary>
        /// Fills unassigned references from components on this GameObject and then caches the data
        /// later code relies on. The hurtbox defaults must be cached before any dodge resizes the
        /// collider.
        /// </summary>
        private void Awake()
        {
            if (health == null)
            {
                TryGetComponent(out health);
            }

            if (cachedRigidbody2D == null)
            {
                TryGetComponent(out cachedRigidbody2D);
            }

            if (hurtboxCollider == null)
            {
                TryGetComponent(out hurtboxCollider);
            }

            if (visualRenderer == null)
            {
                TryGetComponent(out visualRenderer);
            }

            if (specialAttackAfterImage == null)
            {
                TryGetComponent(out specialAttackAfterImage);
            }

            if (animator == null)
            {
                TryGetComponent(out animator);
            }

            if (slashSpawnPoint == null)
            {
                // The slash spawn point falls back to this transform, and the projectile point
                // falls back to the slash point, so both are non-null afterwards unless destroyed.
                slashSpawnPoint = transform;
            }

            if (projectileSpawnPoint == null)
            {
                projectileSpawnPoint = slashSpawnPoint;
            }

            TryGetComponent(out obstacleAvoidance);
            // The first non-trigger collider anywhere in this hierarchy; Iaido pass-through
            // ignores collisions between it and the player.
            bodyCollider = GetSolidColliderOn(transform);

            CacheHurtboxDefaults();
            CacheAnimatorParameters();
            // Random start angle in radians for the formation jitter cycle.
            formationJitterPhase = Random.Range(0f, Mathf.PI * 2f);
        }

        /// <summary>
        /// Subscribes to health events and starts the brain. The null check stops a second brain,
        /// and StopAllRoutinesAndHitboxes clears the handle, so re-enabling starts a fresh one.
        /// </summary>
        private void OnEnable()
        {
            if (health != null)
            {
                health.HealthChanged += OnHealthChanged;
                health.Died += OnDied;
            }

            if (groupModeEnabled)
            {
                EnemyShadowDuelistSquadCoordinator.Register(this);
            }

            if (brainRoutine == null)
            {
                brainRoutine = StartCoroutine(BrainRoutine());
            }
        }

        private void Start()
        {
            // Sets phase 1 with no VFX or shake so the sprite starts in the phase-one colour.
            ApplyPhase(1, false);

            if (createRuntimeBossBar && health != null)
            {
                bossHealthBar = BossHealthBar.CreateRuntime(health, displayName, bossBarFont, bossBarFillColor);
            }
        }

        /// <summary>
        /// Unsubscribes and tears down every coroutine, hitbox, collision ignore, hurtbox change
        /// and tint, so a disabled duelist leaves no active hitboxes or shrunk colliders behind.
        /// </summary>
        private void OnDisable()
        {
            if (health != null)
            {
                health.HealthChanged -= OnHealthChanged;
                health.Died -= OnDied;
            }

            if (groupModeEnabled)
            {
                EnemyShadowDuelistSquadCoordinator.Unregister(this);
            }

            StopAllRoutinesAndHitboxes();
            StopDamageKnockback();
            RestoreHurtbox();
            RestoreVisualColor();
        }

        /// <summary>
        /// Repeats the disable teardown; each step is safe to run twice because every helper checks
        /// its own handle or flag first.
        /// </summary>
        private void OnDestroy()
        {
            StopAllRoutinesAndHitboxes();
            StopDamageKnockback();
            RestoreHurtbox();
            RestoreVisualColor();
        }

        private IEnumerator BrainRoutine()
        {
            // Built once and reused; decisionInterval is read only here, floored at 0.02 s, so
            // later changes to it have no effect on a running brain.
            WaitForSeconds wait = new WaitForSeconds(Mathf.Max(0.02f, decisionInterval));

            // The loop ends once the duelist dies; with EnemyHealth missing it runs until the
            // component is disabled.
            while (health == null || !health.IsDead)
            {
                EnsureTargetReference();

                // Waits without deciding until a player-tagged object is found and a Rigidbody2D
                // exists.
                if (targetTransform == null || cachedRigidbody2D == null)
                {
                    yield return wait;
                    continue;
                }

                if (groupModeEnabled)
                {
                    EnemyShadowDuelistSquadCoordinator.RefreshFormationIfNeeded(this);
                }

                // Decisions only start while no action or stun is running, so at most one action
                // coroutine exists at a time.
                if (!isBusy && vulnerableRoutine == null)
                {
                    TryStartDecisionAction();
                }

                yield return wait;
            }
        }
        public bool IsActivelyMoving
        {
            get { return isActivelyMoving; }
        }

        /// <summary>
        /// Effects compound: two calls with 0.5 leave the multiplier at 0.25. Each factor is
        /// clamped to 0.1–1, and nothing in this class raises the value back up.
        /// </summary>
        public void ApplyCrippleSpeedMultiplier(float multiplier)
        {
            crippleSpeedMultiplier *= Mathf.Clamp(multiplier, 0.1f, 1f);
        }

        private void FixedUpdate()
        {
            // Any action, stun, missing target or death stops passive movement and reports not
            // moving; action coroutines move the body themselves.
            if (isBusy || vulnerableRoutine != null || targetTransform == null || cachedRigidbody2D == null || health == null || health.IsDead)
            {
                isActivelyMoving = false;
                UpdateMovementAnimation(false, 0f, false);
                return;
            }

            // The passive state is recomputed every physics step, which overwrites any state left
            // by a finished action.
            shadowState = GetPassiveState();
            float distance = GetTargetDistance();
            Vector2 movementDirection = GetMovementDirection();
            // Only the Pressure state (too far away) runs, and only running gets the
            // distance-based speed boost.
            bool isRunning = shadowState == ShadowState.Pressure;
            float distanceSpeedMultiplier = GetDistanceSpeedMultiplier(distance, isRunning);

            if (IsWaitingForSquadTurn())
            {
                distanceSpeedMultiplier *= Mathf.Max(0f, waitingMovementSpeedMultiplier);
            }

            // With defaults and no cripple, a pressure run at 2.5 units gives 2.15 × 1.15 ≈ 2.47
            // units per second; a waiting squad member is scaled by a further 0.9.
            float currentMoveSpeed = moveSpeed * distanceSpeedMultiplier * crippleSpeedMultiplier;

            if (obstacleAvoidance != null)
            {
                // The optional avoidance component may bend the desired direction around obstacles
                // before the length clamp.
                movementDirection = obstacleAvoidance.GetAdjustedDirection(movementDirection, cachedRigidbody2D.position);
            }

            if (!Mathf.Approximately(movementDirection.sqrMagnitude, 0f))
            {
                // Summed steering can exceed length 1, so it is clamped. Shorter vectors keep
                // their length, which lets formation arrival and spacing slow the body down.
                movementDirection = Vector2.ClampMagnitude(movementDirection, 1f);
                Vector2 nextPosition = cachedRigidbody2D.position + movementDirection * (currentMoveSpeed * Time.fixedDeltaTime);
                if (clampDashToPlayArea)
                {
                    // The body is kinematic-style moved by MovePosition, so the play-area clamp is
                    // what keeps chase movement inside the arena.
                    nextPosition = PlayArea.Clamp(nextPosition, dashPlayAreaInset);
                }
                cachedRigidbody2D.MovePosition(nextPosition);
                isActivelyMoving = true;
                // The animator receives the 0–1 run factor when running and a fixed 0.55 when
                // walking or strafing.
                UpdateMovementAnimation(true, isRunning ? Mathf.Clamp01(distanceSpeedMultiplier) : 0.55f, isRunning);
            }
            else
            {
                isActivelyMoving = false;
                UpdateMovementAnimation(false, 0f, false);
            }

            // The sprite keeps facing the player even while strafing or backing off.
            UpdateFacing(GetDirectionToTarget());
        }

        /// <summary>
        /// Priority order: parry, dodge, special, slash, then projectile. The first action whose
        /// checks pass is started. Because each Should check rolls Random only when reached, a
        /// higher-priority action that passes its cooldown and range checks consumes its roll
        /// first.
        /// </summary>
        private void TryStartDecisionAction()
        {
            float distance = GetTargetDistance();

            if (CanUseParryAction() && ShouldParry(distance))
            {
                actionRoutine = StartCoroutine(ParryRoutine());
                return;
            }

            if (CanUseDodgeAction() && ShouldDodge(distance))
            {
                actionRoutine = StartCoroutine(DodgeRoutine());
                return;
            }

            SpecialAttackKind special;

            if (CanUseAttackAction() && ShouldUseSpecial(distance, out special))
            {
                actionRoutine = StartCoroutine(SpecialAttackRoutine(special));
                return;
            }

            if (CanUseAttackAction() && ShouldSlash(distance))
            {
                actionRoutine = StartCoroutine(SlashRoutine(false));
                return;
            }

            if (CanUseProjectileAction() && ShouldThrowProjectile(distance))
            {
                actionRoutine = StartCoroutine(ProjectileRoutine());
            }
        }

        /// <summary>
        /// Pressure only beyond preferred distance plus tolerance; inside that band and when too
        /// close the state is Measure.
        /// </summary>
        private ShadowState GetPassiveState()
        {
            float distance = GetTargetDistance();
            float currentPreferredDistance = GetCurrentPreferredDistance();

            if (distance > currentPreferredDistance + distanceTolerance)
            {
                return ShadowState.Pressure;
            }

            return ShadowState.Measure;
        }

        /// <summary>
        /// Builds an unnormalised steering sum. The radial part comes from either the formation
        /// slot or a step toward or away from the player; strafe applies only without a slot; ally
        /// separation and player spacing are always added last.
        /// </summary>
        private Vector2 GetMovementDirection()
        {
            if (targetTransform == null)
            {
                return Vector2.zero;
            }

            Vector2 directionToTarget = GetDirectionToTarget();
            float distance = GetTargetDistance();
            float currentPreferredDistance = GetCurrentPreferredDistance();
            Vector2 movement = Vector2.zero;
            // Only waiting squad members with slots enabled and a coordinator point get formation
            // movement; everyone else falls back to distance keeping.
            bool usedFormationSlot = TryGetFormationSlotMovement(out Vector2 formationMovement);

            if (usedFormationSlot)
            {
                movement += formationMovement * formationSlotWeight;
            }
            else if (distance > currentPreferredDistance + distanceTolerance)
            {
                movement += directionToTarget;
            }
            else if (distance < currentPreferredDistance - distanceTolerance)
            {
                movement -= directionToTarget;
            }

            // Evaluated every physics step, so once the cooldown allows it the side flips with an
            // 8% chance per step, usually within a few fixed steps.
            if (Time.time >= nextSideSwitchTime && Random.value < 0.08f)
            {
                preferredSideSign *= -1;
                nextSideSwitchTime = Time.time + sideSwitchCooldown;
            }

            if (!usedFormationSlot)
            {
                // Rotates the direction to the target by 90 degrees counterclockwise, then applies
                // the side sign, giving a circling motion around the player.
                Vector2 strafeDirection = new Vector2(-directionToTarget.y, directionToTarget.x) * preferredSideSign;
                movement += strafeDirection * GetCurrentStrafeWeight();
            }
            movement += GetAllySeparationVector() * allySeparationWeight;
            // Player spacing runs last so it can cancel any approach that the earlier terms added.
            movement = ApplyPlayerPrioritySpacing(movement);

            return movement;
        }

        /// <summary>
        /// Inside the personal-space radius it removes the part of the movement that points at the
        /// player and adds an outward push. With radius 0.68, hard radius 0.34 and weight 1.35, a
        /// distance of 0.17 gives soft 0.75 and hard 0.5, so the push is 0.75 × 1.35 ≈ 1.01.
        /// </summary>
        private Vector2 ApplyPlayerPrioritySpacing(Vector2 movement)
        {
            if (!usePlayerPrioritySpacing || targetTransform == null || playerPersonalSpaceRadius <= 0f)
            {
                return movement;
            }

            Vector2 selfPosition = transform.position;
            Vector2 fromPlayerToSelf = selfPosition - (Vector2)targetTransform.position;
            float playerDistance = fromPlayerToSelf.magnitude;

            if (playerDistance >= playerPersonalSpaceRadius)
            {
                return movement;
            }

            // Exact overlap with the player has no direction, so the push falls back to behind the
            // facing, then to the left.
            if (Mathf.Approximately(fromPlayerToSelf.sqrMagnitude, 0f))
            {
                fromPlayerToSelf = -lastFacingDirection;
            }

            if (Mathf.Approximately(fromPlayerToSelf.sqrMagnitude, 0f))
            {
                fromPlayerToSelf = Vector2.left;
            }

            Vector2 awayFromPlayer = fromPlayerToSelf.normalized;
            Vector2 towardPlayer = -awayFromPlayer;
            float towardPlayerAmount = Vector2.Dot(movement, towardPlayer);

            // Only an approaching component is removed; sideways and outward movement is kept.
            if (towardPlayerAmount > 0f)
            {
                movement -= towardPlayer * towardPlayerAmount;
            }

            float softPenetration = 1f - Mathf.Clamp01(playerDistance / playerPersonalSpaceRadius);
            float hardPenetration = playerHardAvoidRadius > 0f
                ? 1f - Mathf.Clamp01(playerDistance / playerHardAvoidRadius)
                : 0f;
            // Waiting squad members use the stronger waiting weight so they clear space for the
            // active fighter.
            float separationWeight = IsWaitingForSquadTurn()
                ? waitingPlayerSeparationWeight
                : playerSeparationWeight;

            return movement + awayFromPlayer * (separationWeight * Mathf.Max(softPenetration, hardPenetration));
        }

        /// <summary>
        /// Returns true whenever a slot point exists, even at arrival with zero movement, which
        /// also stops the caller from adding strafe and radial steps.
        /// </summary>
        private bool TryGetFormationSlotMovement(out Vector2 movement)
        {
            movement = Vector2.zero;

            if (!useSquadFormationSlots || !IsWaitingForSquadTurn())
            {
                return false;
            }

            if (!EnemyShadowDuelistSquadCoordinator.TryGetFormationPoint(
                this,
                formationFirstLineDistance,
                formationSecondLineDistanceStep,
                formationOrbitEnabled,
                formationOrbitAngleDegrees,
                formationOrbitCycleDuration,
                out Vector2 formationPoint))
            {
                return false;
            }

            // Jitter is added to the target point, not the movement, so arrival still settles
            // inside the wobble.
            formationPoint += GetFormationJitterOffset(formationPoint);

            Vector2 toFormationPoint = formationPoint - (Vector2)transform.position;
            float distanceToPoint = toFormationPoint.magnitude;

            // Inside the arrive distance the movement stays zero, so the duelist holds position.
            if (distanceToPoint <= Mathf.Max(0.01f, formationSlotArriveDistance))
            {
                return true;
            }

            // Speed ramps linearly from 0 at the arrive distance to 1 at the slowdown distance.
            // With 0.12 and 0.5, a point 0.31 away gives a scale of 0.5.
            float slowdownDistance = Mathf.Max(formationSlotArriveDistance + 0.01f, formationArriveSlowdownDistance);
            float speedScale = Mathf.InverseLerp(formationSlotArriveDistance, slowdownDistance, distanceToPoint);
            movement = toFormationPoint.normalized * Mathf.Clamp01(speedScale);
            return true;
        }

        /// <summary>
        /// Offsets the slot point along two axes: tangentially by the full jitter radius on a
        /// cosine, and radially by 45% of it on a sine at 0.73 times the rate. With radius 0.12
        /// that is ±0.12 sideways and ±0.054 in depth, an uneven looping path.
        /// </summary>
        private Vector2 GetFormationJitterOffset(Vector2 formationPoint)
        {
            if (formationJitterRadius <= 0f || formationJitterSpeed <= 0f)
            {
                return Vector2.zero;
            }

            // The radial axis points from the player to the slot; it falls back to the stored slot
            // direction, then to the right, when that has no length.
            Vector2 fromTarget = targetTransform != null
                ? formationPoint - (Vector2)targetTransform.position
                : squadFormationSlotDirection;

            if (Mathf.Approximately(fromTarget.sqrMagnitude, 0f))
            {
                fromTarget = squadFormationSlotDirection;
            }

            fromTarget = Mathf.Approximately(fromTarget.sqrMagnitude, 0f)
                ? Vector2.right
                : fromTarget.normalized;

            Vector2 radialAxis = fromTarget;
            Vector2 tangentialAxis = new Vector2(-radialAxis.y, radialAxis.x);
            float cycle = Time.time * formationJitterSpeed + formationJitterPhase;

            Vector2 chordOffset = radialAxis * (Mathf.Sin(cycle * 0.73f) * formationJitterRadius * 0.45f);
            Vector2 arcOffset = tangentialAxis * (Mathf.Cos(cycle) * formationJitterRadius);
            return chordOffset + arcOffset;
        }

        /// <summary>
        /// Sums outward pushes from living registered allies inside the radius. With radius 0.7, an
        /// ally 0.35 away adds a push of length 0.5 pointing directly away from it.
        /// </summary>
        private Vector2 GetAllySeparationVector()
        {
            if (!groupModeEnabled || allySeparationRadius <= 0f)
            {
                return Vector2.zero;
            }

            IReadOnlyList<EnemyShadowDuelist> allies = EnemyShadowDuelistSquadCoordinator.RegisteredDuelists;
            Vector2 separation = Vector2.zero;
            Vector2 selfPosition = transform.position;
            float radiusSqr = allySeparationRadius * allySeparationRadius;

            for (int i = 0; i < allies.Count; i++)
            {
                EnemyShadowDuelist ally = allies[i];

                if (ally == null || ally == this || !ally.IsAlive)
                {
                    continue;
                }

                Vector2 fromAlly = selfPosition - (Vector2)ally.transform.position;
                float distanceSqr = fromAlly.sqrMagnitude;

                if (distanceSqr > radiusSqr)
                {
                    continue;
                }

                // Two duelists at the same spot get a push perpendicular to the current facing,
                // because the difference vector has no direction.
                if (Mathf.Approximately(distanceSqr, 0f))
                {
                    fromAlly = new Vector2(-lastFacingDirection.y, lastFacingDirection.x);
                    distanceSqr = fromAlly.sqrMagnitude;
                }

                float distance = Mathf.Sqrt(distanceSqr);
                float proximity = 1f - Mathf.Clamp01(distance / allySeparationRadius);
                separation += fromAlly.normalized * proximity;
            }

            return separation;
        }

        /// <summary>
        /// Scales speed from 1 at runSpeedStartDistance up to runSpeedMultiplier at
        /// fullRunSpeedDistance. With defaults 1.6, 3.4 and 1.3, a distance of 2.5 gives alpha 0.5
        /// and a multiplier of 1.15.
        /// </summary>
        private float GetDistanceSpeedMultiplier(float distance, bool isRunning)
        {
            if (!isRunning)
            {
                return 1f;
            }

            // Keeps the full-run distance at least 0.01 above the start so InverseLerp never sees
            // an empty range.
            float fullRunDistance = Mathf.Max(runSpeedStartDistance + 0.01f, fullRunSpeedDistance);
            float distanceAlpha = Mathf.InverseLerp(runSpeedStartDistance, fullRunDistance, distance);
            return Mathf.Lerp(1f, Mathf.Max(1f, runSpeedMultiplier), distanceAlpha);
        }

        private float GetCurrentPreferredDistance()
        {
            if (!groupModeEnabled)
            {
                return preferredDistance;
            }

            return isSquadActiveFighter
                ? Mathf.Max(0.1f, activePreferredDistance)
                : Mathf.Max(0.1f, waitingPreferredDistance);
        }

        private float GetCurrentStrafeWeight()
        {
            return IsWaitingForSquadTurn() ? waitingStrafeWeight : strafeWeight;
        }

        /// <summary>
        /// Solo duelists never wait; in group mode a non-active member waits until SetSquadRole
        /// makes it active.
        /// </summary>
        private bool IsWaitingForSquadTurn()
        {
            return groupModeEnabled && !isSquadActiveFighter;
        }

        private bool CanUseAttackAction()
        {
            return !IsWaitingForSquadTurn() || waitingCanAttack;
        }

        private bool CanUseParryAction()
        {
            return !IsWaitingForSquadTurn() || waitingCanParry;
        }

        private bool CanUseDodgeAction()
        {
            return !IsWaitingForSquadTurn() || waitingCanDodge;
        }

        private bool CanUseProjectileAction()
        {
            return !IsWaitingForSquadTurn() || waitingCanThrowProjectile;
        }

        private bool ShouldSlash(float distance)
        {
            return Time.time >= nextSlashTime && distance <= slashRange;
        }

        /// <summary>
        /// With a preferred distance of 1.25 the player must be closer than 0.9375 units, and then
        /// a 65% roll decides.
        /// </summary>
        private bool ShouldDodge(float distance)
        {
            return currentPhase >= dodgeUnlockPhase
                && Time.time >= nextDodgeTime
                && distance < GetCurrentPreferredDistance() * 0.75f
                && Random.value < 0.65f;
        }

        /// <summary>
        /// With parryRadius 0.55 this triggers within 0.8 units, after the cooldown, on a 28% roll.
        /// </summary>
        private bool ShouldParry(float distance)
        {
            return currentPhase >= parryUnlockPhase
                && Time.time >= nextParryTime
                && distance <= parryRadius + 0.25f
                && Random.value < 0.28f;
        }

        /// <summary>
        /// Only ever pushes the block deadline later, so overlapping parries cannot shorten an
        /// earlier, longer block.
        /// </summary>
        private void ExtendParryDamageBlock(float duration)
        {
            parryDamageBlockUntil = Mathf.Max(parryDamageBlockUntil, Time.time + Mathf.Max(0f, duration));
        }

        /// <summary>
        /// Entry point for an incoming slash that reaches this duelist. If CanReactiveParry allows
        /// it, the slash is parried, any current action is cancelled, and a ReactiveParryRoutine
        /// takes over. Returns false and changes nothing otherwise.
        /// </summary>
        public bool TryParryIncomingSlash(SlashHitbox incomingHitbox, Vector2 slashDirection, Vector2 hitPoint)
        {
            if (!CanReactiveParry(incomingHitbox))
            {
                return false;
            }

            // Set before the cancel so a second hit during the same frame is refused by
            // CanReactiveParry.
            isReactiveParrying = true;
            incomingHitbox.Parry(slashDirection);
            if (actionRoutine != null)
            {
                // Stopping the action skips its own remaining steps, so the afterimage, held
                // animation frame and parry window are reset here by hand.
                StopCoroutine(actionRoutine);
                actionRoutine = null;
                isParryWindowActive = false;
            }
            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();
            ExtendParryDamageBlock(reactiveParryRecovery + parryDamageBlockGrace);
            actionRoutine = StartCoroutine(ReactiveParryRoutine(hitPoint));
            return true;
        }

        /// <summary>
        /// Same flow as the slash entry point, but the projectile is deflected back toward the
        /// player on playerLayers.
        /// </summary>
        public bool TryParryIncomingProjectile(ShurikenProjectile projectile, Vector2 hitPoint)
        {
            if (!CanReactiveParryProjectile(projectile))
            {
                return false;
            }

            isReactiveParrying = true;
            projectile.Deflect(GetDirectionToTarget(), playerLayers);
            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
                isParryWindowActive = false;
            }
            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();
            ExtendParryDamageBlock(reactiveParryRecovery + parryDamageBlockGrace);
            actionRoutine = StartCoroutine(ReactiveParryRoutine(hitPoint));
            return true;
        }

        /// <summary>
        /// Ordered checks: death or a disallowed squad role always refuse; an open parry window
        /// always accepts, skipping cooldown and chance; otherwise the phase, cooldown, stun, busy
        /// state and an ongoing reactive parry are tested before the chance roll.
        /// </summary>
        private bool CanReactiveParry(SlashHitbox incomingHitbox)
        {
            if (incomingHitbox == null || health == null || health.IsDead)
            {
                return false;
            }

            if (!CanUseParryAction())
            {
                return false;
            }

            // During ParryRoutine or ReactiveParryRoutine every further slash is parried, with no
            // roll and no cooldown.
            if (isParryWindowActive)
            {
                return true;
            }

            if (!enableReactiveParry)
            {
                return false;
            }

            if (currentPhase < parryUnlockPhase || Time.time < nextParryTime || vulnerableRoutine != null)
            {
                return false;
            }

            if (isBusy && !allowReactiveParryWhileMeasuring)
            {
                return false;
            }

            // While an action runs, a reactive parry is only allowed if the state is still Measure
            // or Pressure.
            if (isBusy && shadowState != ShadowState.Measure && shadowState != ShadowState.Pressure)
            {
                return false;
            }

            if (isReactiveParrying)
            {
                return false;
            }

            return Random.value <= reactiveParryChance;
        }

        /// <summary>
        /// Same gating as the slash check, without the allowReactiveParryWhileMeasuring test.
        /// </summary>
        private bool CanReactiveParryProjectile(ShurikenProjectile projectile)
        {
            if (projectile == null || health == null || health.IsDead)
            {
                return false;
            }

            if (!CanUseParryAction())
            {
                return false;
            }

            if (isParryWindowActive)
            {
                return true;
            }

            if (!enableReactiveParry)
            {
                return false;
            }

            if (currentPhase < parryUnlockPhase || Time.time < nextParryTime || vulnerableRoutine != null)
            {
                return false;
            }

            if (isBusy && shadowState != ShadowState.Measure && shadowState != ShadowState.Pressure)
            {
                return false;
            }

            if (isReactiveParrying)
            {
                return false;
            }

            return Random.value <= reactiveParryChance;
        }

        /// <summary>
        /// Runs as the action after a reactive parry. It starts the parry cooldown and opens a
        /// parry window for reactiveParryRecovery, with a minimum of 0.01 s. Afterwards the block
        /// lasts the grace period longer.
        /// </summary>
        private IEnumerator ReactiveParryRoutine(Vector2 hitPoint)
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            nextParryTime = Time.time + parryCooldown;
            // An open window makes CanReactiveParry accept every follow-up hit during the
            // recovery.
            isParryWindowActive = true;
            ExtendParryDamageBlock(reactiveParryRecovery + parryDamageBlockGrace);
            UpdateFacing(GetDirectionToTarget());
            TriggerAnimator(parryTriggerHash);
            SpawnVfx(parryVfxPrefab, hitPoint, parryVfxLifetime);
            GameAudio.PlaySfx(parryCue, transform.position);
            ApplySelfKnockbackFrom(hitPoint);
            // Raises a shake for the reactive parry through the shared feedback channel; the
            // request values go to CombatImpactFeedback unchanged.
            CombatImpactFeedback.Raise(ShakeAction.EnemyReactiveParry, new CombatImpactFeedback.Request(0.015f, 0.25f, 0.08f, 0.055f));
            yield return new WaitForSeconds(Mathf.Max(0.01f, reactiveParryRecovery));
            isParryWindowActive = false;
            ExtendParryDamageBlock(parryDamageBlockGrace);
            isReactiveParrying = false;
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// Needs the phase unlock, a prefab, the cooldown, a distance of at least
        /// projectilePreferredRange (2.6 by default), and a 45% roll.
        /// </summary>
        private bool ShouldThrowProjectile(float distance)
        {
            return currentPhase >= projectileUnlockPhase
                && projectilePrefab != null
                && Time.time >= nextProjectileTime
                && distance >= projectilePreferredRange
                && Random.value < 0.45f;
        }

        /// <summary>
        /// A normal slash: tell flash, swing trigger, a short dash, then recovery. The hitbox comes
        /// from the animation event or the fallback timer. With defaults the tell takes about 0.24
        /// s, the dash 0.06 s and recovery 0.16 s, and the 0.14 s fallback fires during the
        /// recovery.
        /// </summary>
        private IEnumerator SlashRoutine(bool forceLongDash)
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            hitboxSpawnedThisAttack = false;
            // The cooldown starts when the slash commits, so the 0.95 s includes the tell and
            // recovery time.
            nextSlashTime = Time.time + slashCooldown;
            lastAttackDirection = GetDirectionToTarget();
            UpdateFacing(lastAttackDirection);
            SpawnAttachedVfx(slashTellVfxPrefab, transform, slashTellVfxLifetime);
            yield return FlashForDuration(slashTellDuration, GetTellColor());
            attackVariant = 1 - attackVariant;
            SetAnimatorInteger(attackVariantHash, attackVariant);
            TriggerAnimator(attackTriggerHash);
            // Started with the trigger so it measures time from the swing start, running alongside
            // the dash.
            slashFallbackRoutine = StartCoroutine(FallbackSlashHitboxRoutine());
            // A true argument gives a dash 1.8 times longer, 0.9 units with the default 0.5.
            float dashDistance = forceLongDash ? slashDashDistance * 1.8f : slashDashDistance;
            yield return MoveOverTime(lastAttackDirection, dashDistance, slashDashDuration);
            yield return new WaitForSeconds(postSlashRecovery);

            // Closes and destroys the hitbox and cancels a fallback timer that has not fired, so
            // nothing from this slash outlives it.
            StopAndCleanupHitbox();
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// Makes sure a slash hits even if the clip has no spawn event; the flag in
        /// SpawnSlashHitbox stops a double spawn.
        /// </summary>
        private IEnumerator FallbackSlashHitboxRoutine()
        {
            yield return new WaitForSeconds(Mathf.Max(0.01f, fallbackHitboxSpawnDelay));

            if (!hitboxSpawnedThisAttack)
            {
                SpawnSlashHitbox();
            }
        }

        /// <summary>
        /// Public so animation clip events can call it by name at the swing frame.
        /// </summary>
        public void AnimationEvent_SpawnSlashHitbox()
        {
            SpawnSlashHitbox();
        }

        public void AnimationEvent_EndSlashHitbox()
        {
            StopAndCleanupHitbox();
        }

        /// <summary>
        /// Spawns at most one slash per SlashRoutine. It places the hitbox slashSpawnDistance in
        /// front of the spawn point, rotated to the attack angle, and puts it on the first layer of
        /// parryableMeleeLayer. It subscribes to parry and clash, opens its damage window, and
        /// schedules the window close and the object destruction.
        /// </summary>
        private void SpawnSlashHitbox()
        {
            if (slashHitboxPrefab == null || hitboxSpawnedThisAttack)
            {
                return;
            }

            // Clears any leftover hitbox and the pending fallback timer before the flag is set.
            StopAndCleanupHitbox();
            hitboxSpawnedThisAttack = true;
            // A zero attack direction falls back to down so the rotation and offset stay defined.
            Vector2 attackDirection = Mathf.Approximately(lastAttackDirection.sqrMagnitude, 0f)
                ? Vector2.down
                : lastAttackDirection.normalized;
            Vector3 origin = slashSpawnPoint != null ? slashSpawnPoint.position : transform.position;
            Vector3 spawnPosition = origin + (Vector3)(attackDirection * slashSpawnDistance);
            GameAudio.PlaySfx(swingCue, spawnPosition);
            Quaternion rotation = Quaternion.Euler(
                0f,
                0f,
                Mathf.Atan2(attackDirection.y, attackDirection.x) * Mathf.Rad2Deg);

            currentHitbox = Instantiate(
                slashHitboxPrefab,
                spawnPosition,
                rotation);
            // Uses the lowest layer set in the mask; an empty mask keeps the prefab layer.
            currentHitbox.gameObject.layer = GetLayerFromMask(parryableMeleeLayer, currentHitbox.gameObject.layer);
            currentHitbox.Parried += OnSlashParried;
            currentHitbox.Clashed += OnSlashClashed;
            currentHitbox.BeginWindow(playerLayers, attackDirection, WeaponClashTeam.Enemy, transform.root);
            hitboxCloseRoutine = StartCoroutine(CloseHitboxRoutine(currentHitbox, hitboxActiveWindow));
            // Outlives the damage window. With defaults the hitbox deals damage for 0.08 s and the
            // object is destroyed at 0.3 s.
            Destroy(currentHitbox.gameObject, hitboxInstanceLifetime);
        }

        /// <summary>
        /// Ends the damage window after the delay and unsubscribes, leaving the object for its
        /// Destroy timer. currentHitbox is cleared only if no newer hitbox has replaced it.
        /// </summary>
        private IEnumerator CloseHitboxRoutine(SlashHitbox hitbox, float activeWindow)
        {
            yield return new WaitForSeconds(Mathf.Max(0.01f, activeWindow));

            if (hitbox != null)
            {
                hitbox.EndWindow();
                hitbox.Parried -= OnSlashParried;
                hitbox.Clashed -= OnSlashClashed;
            }

            if (currentHitbox == hitbox)
            {
                currentHitbox = null;
            }

            hitboxCloseRoutine = null;
        }

        /// <summary>
        /// Public counter hook. It cancels every attack piece, including the unblockable hitbox,
        /// the Iaido collision ignore, the tell pulses and the frozen animation. Then it starts the
        /// vulnerable stun pushed along hitDirection. Dead duelists are ignored.
        /// </summary>
        public void StaggerFromCounter(Vector2 hitDirection)
        {
            if (health == null || health.IsDead)
            {
                return;
            }

            StopAndCleanupHitbox();
            CleanupUnblockableHitbox(currentUnblockableHitbox);
            EndIaidoPassThrough();
            StopTellPulse();
            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();

            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
                isParryWindowActive = false;
                isReactiveParrying = false;
            }

            isBusy = false;
            EnterVulnerableState(hitDirection);
        }

        /// <summary>
        /// Raised by this duelist's own slash hitbox when the player parries it. It cancels the
        /// attack and stuns the duelist, pushed opposite the parry direction.
        /// </summary>
        private void OnSlashParried(Vector2 parryDirection)
        {
            StopAndCleanupHitbox();
            EndIaidoPassThrough();
            StopTellPulse();
            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();

            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
            }

            isBusy = false;
            EnterVulnerableState(parryDirection);
        }

        /// <summary>
        /// Raised when blades clash. It cancels the attack like a parry, but only knocks back and
        /// does not stun, so the brain may decide again on its next tick.
        /// </summary>
        private void OnSlashClashed(Vector2 knockbackDirection)
        {
            StopAndCleanupHitbox();
            EndIaidoPassThrough();
            StopTellPulse();
            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();

            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
            }

            isBusy = false;
            ApplyWeaponClashKnockback(knockbackDirection);
        }

        /// <summary>
        /// Dodge roll: the hurtbox is shrunk for the move and its recovery, the sprite is tinted,
        /// and the body moves dodgeDistance over dodgeDuration. With defaults that is 1.5 units in
        /// 0.25 s, followed by 0.08 s before the hurtbox is restored.
        /// </summary>
        private IEnumerator DodgeRoutine()
        {
            isBusy = true;
            shadowState = ShadowState.Evade;
            nextDodgeTime = Time.time + dodgeCooldown;
            TriggerAnimator(evadeTriggerHash);
            SpawnVfx(dodgeVfxPrefab, transform.position, dodgeVfxLifetime);
            GameAudio.PlaySfx(dodgeCue, transform.position);
            SetDodgeHurtboxState(true);
            Vector2 dodgeDirection = GetDodgeDirection();
            UpdateFacing(dodgeDirection);

            if (visualRenderer != null)
            {
                visualRenderer.color = dodgeFlashColor;
            }

            yield return MoveOverTime(dodgeDirection, dodgeDistance, dodgeDuration);
            // The tint is cleared at the end of the movement, while the hurtbox stays small until
            // after the recovery.
            RestoreVisualColor();

            yield return new WaitForSeconds(postDodgeRecovery);
            SetDodgeHurtboxState(false);
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// Active parry stance. For parryDuration it checks every frame for projectiles and melee
        /// hitboxes inside parryRadius and deflects or parries each one. The damage block lasts the
        /// stance plus the grace period.
        /// </summary>
        private IEnumerator ParryRoutine()
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            nextParryTime = Time.time + parryCooldown;
            UpdateFacing(GetDirectionToTarget());
            TriggerAnimator(parryTriggerHash);
            GameAudio.PlaySfx(blockStanceCue, transform.position);
            SpawnVfx(parryVfxPrefab, transform.position, parryVfxLifetime);

            float elapsed = 0f;
            isParryWindowActive = true;
            ExtendParryDamageBlock(parryDuration + parryDamageBlockGrace);

            // Time is counted in frame deltas, so the overlap checks run once per rendered frame
            // rather than per physics step.
            while (elapsed < parryDuration)
            {
                elapsed += Time.deltaTime;
                TryDeflectProjectiles();
                TryParryMeleeAttacks();
                yield return null;
            }

            isParryWindowActive = false;
            ExtendParryDamageBlock(parryDamageBlockGrace);
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// Every parryable projectile in range is deflected toward the player, and each one adds
        /// its own grace, animation trigger, self knockback, VFX and sound.
        /// </summary>
        private void TryDeflectProjectiles()
        {
            int count = Physics2D.OverlapCircleNonAlloc((Vector2)transform.position, parryRadius, overlapResults, incomingProjectileLayers);

            for (int i = 0; i < count; i++)
            {
                Collider2D hitCollider = overlapResults[i];

                if (hitCollider == null || !TryGetParryableProjectile(hitCollider, out IParryableProjectile projectile))
                {
                    continue;
                }

                projectile.Deflect(GetDirectionToTarget(), playerLayers);
                TriggerAnimator(parryTriggerHash);
                ExtendParryDamageBlock(parryDamageBlockGrace);
                ApplySelfKnockbackFrom(hitCollider.transform.position);
                SpawnVfx(parryVfxPrefab, transform.position, parryVfxLifetime);
                GameAudio.PlaySfx(parryCue, transform.position);
            }
        }

        /// <summary>
        /// Parries melee hitboxes overlapping the parry circle, skipping any collider in this
        /// duelist's own hierarchy so its own slash is never parried.
        /// </summary>
        private void TryParryMeleeAttacks()
        {
            int count = Physics2D.OverlapCircleNonAlloc((Vector2)transform.position, parryRadius, overlapResults, incomingMeleeLayers);

            for (int i = 0; i < count; i++)
            {
                Collider2D hitCollider = overlapResults[i];

                if (hitCollider == null || hitCollider.transform.root == transform.root)
                {
                    continue;
                }

                if (!TryGetParryableAttack(hitCollider, out IParryableAttack attack))
                {
                    continue;
                }

                // The parry direction points from this body to the attacker's collider; a zero
                // offset falls back to the direction toward the player.
                Vector2 attackDirection = ((Vector2)hitCollider.transform.position - cachedRigidbody2D.position).normalized;
                attack.Parry(Mathf.Approximately(attackDirection.sqrMagnitude, 0f) ? GetDirectionToTarget() : attackDirection);
                TriggerAnimator(parryTriggerHash);
                ExtendParryDamageBlock(parryDamageBlockGrace);
                ApplySelfKnockbackFrom(hitCollider.transform.position);
                SpawnVfx(parryVfxPrefab, transform.position, parryVfxLifetime);
                GameAudio.PlaySfx(parryCue, transform.position);
            }
        }

        /// <summary>
        /// Single shuriken: tell flash, then a throw aimed at the player's position at release time
        /// rather than at the start of the tell.
        /// </summary>
        private IEnumerator ProjectileRoutine()
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            nextProjectileTime = Time.time + projectileCooldown;
            UpdateFacing(GetDirectionToTarget());
            SpawnAttachedVfx(projectileTellVfxPrefab, transform, projectileTellVfxLifetime);
            yield return FlashForDuration(projectileTellDuration, GetTellColor());

            Transform spawnTransform = projectileSpawnPoint != null ? projectileSpawnPoint : transform;
            ShurikenProjectile projectile = Instantiate(projectilePrefab, spawnTransform.position, Quaternion.identity);
            projectile.Launch(GetDirectionToTarget(), playerLayers);
            GameAudio.PlaySfx(shurikenThrowCue, spawnTransform.position);

            yield return new WaitForSeconds(projectileRecovery);
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// Bit flags so enabledSpecials can enable any mix in the inspector; PickSpecial tests each
        /// bit with IsSpecialEnabled.
        /// </summary>
        [System.Flags]
        private enum SpecialAttackKind
        {
            None = 0,
            PerilousLunge = 1 << 0,
            IaidoDashThrough = 1 << 1,
            Flurry = 1 << 2,
            ShurikenVolley = 1 << 3
        }

        private bool IsSpecialEnabled(SpecialAttackKind kind)
        {
            return (enabledSpecials & kind) != 0;
        }

        /// <summary>
        /// The cooldown and chance are checked before range. If no special fits the distance,
        /// nothing starts, the special cooldown does not begin, and the slash check runs next.
        /// </summary>
        private bool ShouldUseSpecial(float distance, out SpecialAttackKind kind)
        {
            kind = SpecialAttackKind.None;

            if (enabledSpecials == SpecialAttackKind.None
                || currentPhase < specialUnlockPhase
                || Time.time < nextSpecialTime
                || Random.value > specialAttackChance)
            {
                return false;
            }

            kind = PickSpecial(distance);
            return kind != SpecialAttackKind.None;
        }

        /// <summary>
        /// Collects every enabled special whose prefab exists and whose range fits, then picks one
        /// uniformly. At 1.2 units with all enabled, lunge (≤3.2), Iaido (≤3.5) and flurry (≤1.3)
        /// each have a one-in-three chance; the volley needs 3 units or more.
        /// </summary>
        private SpecialAttackKind PickSpecial(float distance)
        {
            specialCandidates.Clear();

            if (IsSpecialEnabled(SpecialAttackKind.PerilousLunge)
                && perilousLungeHitboxPrefab != null
                && distance <= perilousRange)
            {
                specialCandidates.Add(SpecialAttackKind.PerilousLunge);
            }

            if (IsSpecialEnabled(SpecialAttackKind.IaidoDashThrough)
                && slashHitboxPrefab != null
                && distance <= iaidoRange)
            {
                specialCandidates.Add(SpecialAttackKind.IaidoDashThrough);
            }

            if (IsSpecialEnabled(SpecialAttackKind.Flurry)
                && slashHitboxPrefab != null
                && distance <= flurryRange)
            {
                specialCandidates.Add(SpecialAttackKind.Flurry);
            }

            if (IsSpecialEnabled(SpecialAttackKind.ShurikenVolley)
                && projectilePrefab != null
                && distance >= volleyRange)
            {
                specialCandidates.Add(SpecialAttackKind.ShurikenVolley);
            }

            return specialCandidates.Count == 0
                ? SpecialAttackKind.None
                : specialCandidates[Random.Range(0, specialCandidates.Count)];
        }

        /// <summary>
        /// Wraps the chosen special. It starts the special cooldown and turns on the afterimage,
        /// and when the special finishes the finally block turns the afterimage off and releases
        /// any held animation frame.
        /// </summary>
        private IEnumerator SpecialAttackRoutine(SpecialAttackKind kind)
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            nextSpecialTime = Time.time + specialAttackCooldown;
            specialAttackAfterImage?.SetEmitting(true);

            try
            {
                switch (kind)
                {
                    case SpecialAttackKind.PerilousLunge:
                        yield return PerilousLungeRoutine();
                        break;
                    case SpecialAttackKind.IaidoDashThrough:
                        yield return IaidoDashThroughRoutine();
                        break;
                    case SpecialAttackKind.Flurry:
                        yield return FlurryRoutine();
                        break;
                    case SpecialAttackKind.ShurikenVolley:
                        yield return ShurikenVolleyRoutine();
                        break;
                }
            }
            finally
            {
                specialAttackAfterImage?.SetEmitting(false);
                ReleaseIaidoAnimationFrame();
            }

            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// Unblockable lunge: tell pulses and a windup backstep, re-aim, then a dash of
        /// perilousDashDistance carrying the hitbox. The hitbox stays active at the end point for
        /// perilousHitboxActiveWindow before it is removed.
        /// </summary>
        private IEnumerator PerilousLungeRoutine()
        {
            lastAttackDirection = GetDirectionToTarget();
            UpdateFacing(lastAttackDirection);
            StartTellPulse(perilousTellVfxPrefab, perilousTellPulseCount, perilousTellPulseInterval, perilousTellVfxLifetime);
            yield return WindupTell(perilousTellDuration, perilousTellColor, perilousBackstepDistance, perilousTellShakeMagnitude);

            // Aim is taken again after the windup so the lunge follows where the player moved
            // during the tell.
            Vector2 dashDirection = GetDirectionToTarget();
            lastAttackDirection = dashDirection;
            UpdateFacing(dashDirection);
            SetAnimatorInteger(attackVariantHash, attackVariant);
            TriggerAnimator(attackTriggerHash);

            EnemyUnblockableHitbox hitbox = SpawnUnblockableHitbox(dashDirection);
            Transform hitboxTransform = hitbox != null ? hitbox.transform : null;
            // The hitbox is moved with the body at slashSpawnDistance ahead, so it sweeps the
            // whole dash path.
            yield return SweepDash(dashDirection, perilousDashDistance, perilousDashDuration, hitboxTransform, dashDirection * slashSpawnDistance);

            if (hitbox != null)
            {
                yield return new WaitForSeconds(Mathf.Max(0f, perilousHitboxActiveWindow));
                CleanupUnblockableHitbox(hitbox);
            }

            yield return new WaitForSeconds(Mathf.Max(0f, perilousRecovery));
        }

        /// <summary>
        /// Dash-through attack, repeated up to iaidoMaxChainDashes times. Each pass re-tells,
        /// re-aims, passes through the player with collision ignored, and then rolls
        /// iaidoRechargeChance to continue. With the defaults of 2 and 0.5, half of the attacks get
        /// a second dash.
        /// </summary>
        private IEnumerator IaidoDashThroughRoutine()
        {
            int dashes = 0;
            int maxDashes = Mathf.Max(1, iaidoMaxChainDashes);

            while (true)
            {
                lastAttackDirection = GetDirectionToTarget();
                UpdateFacing(lastAttackDirection);
                StartTellPulse(iaidoTellVfxPrefab, iaidoTellPulseCount, iaidoTellPulseInterval, iaidoTellVfxLifetime);
                yield return WindupTell(iaidoTellDuration, iaidoTellColor, iaidoBackstepDistance, iaidoTellShakeMagnitude);

                Vector2 dashDirection = GetDirectionToTarget();
                lastAttackDirection = dashDirection;
                UpdateFacing(dashDirection);

                // Example: with the player 2 units away the dash is 2.9 units long, taking 2.9 /
                // 22 ≈ 0.13 s. The hitbox window is then max(0.14, 0.19) = 0.19 s, and the object
                // lives 0.29 s.
                float dashDistance = ComputeIaidoDashDistance();
                float dashDuration = ComputeIaidoDashDuration(dashDistance);
                float hitboxWindow = Mathf.Max(iaidoHitboxActiveWindow, dashDuration + 0.06f);

                SetAnimatorInteger(attackVariantHash, attackVariant);
                TriggerAnimator(attackTriggerHash);

                // Collision with the player is turned off before moving so the body can pass
                // through instead of being blocked.
                BeginIaidoPassThrough();
                if (iaidoHoldFrameDuringDash)
                {
                    if (iaidoHoldUseExactFrame && animator != null)
                    {
                        // Waits for the animator transition, for up to six frames, before
                        // freezing, so the hitbox spawns slightly after the trigger.
                        yield return FreezeIaidoOnExactFrame();
                    }
                    else
                    {
                        if (iaidoHoldFrameDelay > 0f)
                        {
                            yield return new WaitForSeconds(iaidoHoldFrameDelay);
                        }

                        HoldIaidoAnimationFrame();
                    }
                }
                SpawnMeleeHitbox(dashDirection, hitboxWindow, hitboxWindow + 0.1f);

                Transform hitboxTransform = currentHitbox != null ? currentHitbox.transform : null;
                yield return SweepDash(dashDirection, dashDistance, dashDuration, hitboxTransform, dashDirection * slashSpawnDistance);

                // The release order undoes the hold, restores player collision, and then removes
                // the hitbox before the recovery wait.
                ReleaseIaidoAnimationFrame();
                EndIaidoPassThrough();
                StopAndCleanupHitbox();

                dashes++;
                yield return new WaitForSeconds(Mathf.Max(0f, iaidoRecovery));

                if (dashes >= maxDashes || Random.value > iaidoRechargeChance)
                {
                    yield break;
                }

                yield return new WaitForSeconds(Mathf.Max(0f, iaidoRechargeDelay));
            }
        }

        /// <summary>
        /// With no target GetTargetDistance gives float.MaxValue, which the clamp reduces to
        /// iaidoMaxDashDistance. The result always lies between 0.1 and that maximum.
        /// </summary>
        private float ComputeIaidoDashDistance()
        {
            float target = GetTargetDistance();

            if (float.IsInfinity(target) || float.IsNaN(target))
            {
                target = iaidoMaxDashDistance;
            }

            return Mathf.Clamp(target + iaidoBehindOffset, 0.1f, iaidoMaxDashDistance);
        }

        /// <summary>
        /// Duration is distance over constant speed, kept between the base and max durations. For
        /// example 4.5 units at 22 gives 0.2 s, and 1 unit gives 0.045 s, raised to 0.1. A speed of
        /// 0.01 or less falls back to the base duration.
        /// </summary>
        private float ComputeIaidoDashDuration(float dashDistance)
        {
            float baseDuration = Mathf.Max(0.02f, iaidoDashDuration);
            if (iaidoDashSpeed <= 0.01f)
            {
                return baseDuration;
            }

            float maxDuration = Mathf.Max(baseDuration, iaidoMaxDashDuration);
            return Mathf.Clamp(dashDistance / iaidoDashSpeed, baseDuration, maxDuration);
        }

        /// <summary>
        /// Flurry: one tell, then flurryHitCount swings. Each swing re-aims, alternates the
        /// animation variant, replaces the previous hitbox, and steps forward. The final step is
        /// 1.4 times longer, so the defaults move 0.35 + 0.35 + 0.49 = 1.19 units.
        /// </summary>
        private IEnumerator FlurryRoutine()
        {
            lastAttackDirection = GetDirectionToTarget();
            UpdateFacing(lastAttackDirection);
            // Falls back to the slash tell prefab, and always uses the slash tell lifetime.
            StartTellPulse(flurryTellVfxPrefab != null ? flurryTellVfxPrefab : slashTellVfxPrefab, flurryTellPulseCount, flurryTellPulseInterval, slashTellVfxLifetime);
            yield return FlashForDuration(flurryTellDuration, GetTellColor());

            int hits = Mathf.Max(1, flurryHitCount);

            for (int i = 0; i < hits; i++)
            {
                Vector2 direction = GetDirectionToTarget();
                lastAttackDirection = direction;
                UpdateFacing(direction);
                attackVariant = 1 - attackVariant;
                SetAnimatorInteger(attackVariantHash, attackVariant);
                TriggerAnimator(attackTriggerHash);

                SpawnMeleeHitbox(direction, flurryHitboxActiveWindow, flurryHitboxActiveWindow + 0.12f);

                bool isLast = i == hits - 1;
                float stepDistance = isLast ? flurryStepDistance * 1.4f : flurryStepDistance;
                yield return MoveOverTime(direction, stepDistance, flurryStepDuration);

                if (!isLast)
                {
                    // Subtracts the step time so swings start about flurryHitInterval apart: 0.22
                    // − 0.07 = 0.15 s of waiting after each 0.07 s step.
                    yield return new WaitForSeconds(Mathf.Max(0f, flurryHitInterval - flurryStepDuration));
                }
            }

            // Removes the last swing's hitbox before recovery; earlier ones were replaced by each
            // new SpawnMeleeHitbox call.
            StopAndCleanupHitbox();
            yield return new WaitForSeconds(Mathf.Max(0f, flurryRecovery));
        }

        /// <summary>
        /// Shuriken volley: one tell, then either aimed shots in sequence with a sound each, or one
        /// fan thrown at once with a single sound.
        /// </summary>
        private IEnumerator ShurikenVolleyRoutine()
        {
            UpdateFacing(GetDirectionToTarget());
            SpawnAttachedVfx(projectileTellVfxPrefab, transform, projectileTellVfxLifetime);
            yield return FlashForDuration(volleyTellDuration, GetTellColor());

            if (projectilePrefab != null)
            {
                int count = Mathf.Max(1, volleyProjectileCount);

                if (volleySequential)
                {
                    for (int i = 0; i < count; i++)
                    {
                        Vector2 aimDirection = GetDirectionToTarget();
                        UpdateFacing(aimDirection);
                        SpawnShuriken(aimDirection);
                        GameAudio.PlaySfx(shurikenThrowCue, ProjectileSpawnPosition());

                        if (i < count - 1)
                        {
                            yield return new WaitForSeconds(Mathf.Max(0f, volleyShotInterval));
                        }
                    }
                }
                else
                {
                    Vector2 baseDirection = GetDirectionToTarget();
                    float baseAngle = Mathf.Atan2(baseDirection.y, baseDirection.x) * Mathf.Rad2Deg;
                    // Spreads the shots evenly across the arc centred on the player. With 3 shots
                    // and 24 degrees the step is 12, giving base − 12, base and base + 12; a
                    // single shot goes straight at the base angle.
                    float startAngle = baseAngle - volleySpreadDegrees * 0.5f;
                    float step = count > 1 ? volleySpreadDegrees / (count - 1) : 0f;

                    for (int i = 0; i < count; i++)
                    {
                        float angleDegrees = count == 1 ? baseAngle : startAngle + step * i;
                        float angleRadians = angleDegrees * Mathf.Deg2Rad;
                        SpawnShuriken(new Vector2(Mathf.Cos(angleRadians), Mathf.Sin(angleRadians)));
                    }

                    GameAudio.PlaySfx(shurikenThrowCue, ProjectileSpawnPosition());
                }

            }

            yield return new WaitForSeconds(Mathf.Max(0f, volleyRecovery));
        }

        private Vector3 ProjectileSpawnPosition()
        {
            return projectileSpawnPoint != null ? projectileSpawnPoint.position : transform.position;
        }

        /// <summary>
        /// A zero direction is replaced by down so Launch always receives a unit vector.
        /// </summary>
        private void SpawnShuriken(Vector2 direction)
        {
            if (projectilePrefab == null)
            {
                return;
            }

            Vector2 safeDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            ShurikenProjectile projectile = Instantiate(projectilePrefab, ProjectileSpawnPosition(), Quaternion.identity);
            projectile.Launch(safeDirection, playerLayers);
        }

        /// <summary>
        /// Telegraph before a special: the tint alternates every 0.06 s while the body eases
        /// backward with SmoothStep, and one screen shake covers the whole tell. A 0.5 s tell runs
        /// 9 steps, taking about 0.54 s.
        /// </summary>
        private IEnumerator WindupTell(float duration, Color tellColor, float backstepDistance, float shakeMagnitude)
        {
            float safeDuration = Mathf.Max(0.01f, duration);
            Vector2 startPosition = cachedRigidbody2D != null
                ? cachedRigidbody2D.position
                : (Vector2)transform.position;
            Vector2 backstepPosition = startPosition - GetDirectionToTarget() * Mathf.Max(0f, backstepDistance);
            float elapsed = 0f;
            bool showFlash = true;

            if (shakeMagnitude > 0f)
            {
                CombatImpactFeedback.Raise(ShakeAction.EnemySpecialTell, new CombatImpactFeedback.Request(0f, 1f, safeDuration, shakeMagnitude));
            }

            while (elapsed < safeDuration)
            {
                if (cachedRigidbody2D != null && backstepDistance > 0f)
                {
                    float progress = Mathf.Clamp01(elapsed / safeDuration);
                    // Each step sets the position from the start point, so the backstep never
                    // accumulates drift.
                    cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, backstepPosition, Mathf.SmoothStep(0f, 1f, progress)));
                }

                if (visualRenderer != null)
                {
                    visualRenderer.color = showFlash ? tellColor : GetPhaseColor();
                }

                showFlash = !showFlash;
                elapsed += 0.06f;
                yield return new WaitForSeconds(0.06f);
            }

            RestoreVisualColor();
        }

        /// <summary>
        /// Moves the body in a straight line over the given time in fixed steps, moving the hitbox
        /// along with it. The end point is clamped to the play area, so a dash toward a wall stops
        /// short. For example a 0.12 s dash with a 0.02 s fixed step takes 6 steps.
        /// </summary>
        private IEnumerator SweepDash(Vector2 direction, float distance, float duration, Transform hitboxTransform, Vector2 hitboxOffset)
        {
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }

            direction.Normalize();
            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + direction * distance;

            if (clampDashToPlayArea)
            {
                endPosition = PlayArea.Clamp(endPosition, dashPlayAreaInset);
            }
            float elapsed = 0f;
            float safeDuration = Mathf.Max(0.01f, duration);

            while (elapsed < safeDuration)
            {
                elapsed += Time.fixedDeltaTime;
                float progress = Mathf.Clamp01(elapsed / safeDuration);
                Vector2 position = Vector2.Lerp(startPosition, endPosition, progress);
                cachedRigidbody2D.MovePosition(position);

                if (hitboxTransform != null)
                {
                    hitboxTransform.position = position + hitboxOffset;
                }

                UpdateMovementAnimation(true, 1f, true);
                yield return new WaitForFixedUpdate();
            }

            // A final move to the exact end point covers any rounding in the last step.
            cachedRigidbody2D.MovePosition(endPosition);

            if (hitboxTransform != null)
            {
                hitboxTransform.position = endPosition + hitboxOffset;
            }
        }

        /// <summary>
        /// Generic melee hitbox for specials. It is built the same way as SpawnSlashHitbox, but it
        /// has no one-per-attack flag, always replaces the current hitbox, and takes the window and
        /// lifetime from the caller.
        /// </summary>
        private void SpawnMeleeHitbox(Vector2 direction, float activeWindow, float lifetime)
        {
            if (slashHitboxPrefab == null)
            {
                return;
            }

            StopAndCleanupHitbox();

            Vector2 attackDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            Vector3 origin = slashSpawnPoint != null ? slashSpawnPoint.position : transform.position;
            Vector3 spawnPosition = origin + (Vector3)(attackDirection * slashSpawnDistance);
            GameAudio.PlaySfx(swingCue, spawnPosition);
            Quaternion rotation = Quaternion.Euler(
                0f,
                0f,
                Mathf.Atan2(attackDirection.y, attackDirection.x) * Mathf.Rad2Deg);

            currentHitbox = Instantiate(slashHitboxPrefab, spawnPosition, rotation);
            currentHitbox.gameObject.layer = GetLayerFromMask(parryableMeleeLayer, currentHitbox.gameObject.layer);
            currentHitbox.Parried += OnSlashParried;
            currentHitbox.Clashed += OnSlashClashed;
            currentHitbox.BeginWindow(playerLayers, attackDirection, WeaponClashTeam.Enemy, transform.root);
            hitboxCloseRoutine = StartCoroutine(CloseHitboxRoutine(currentHitbox, activeWindow));
            Destroy(currentHitbox.gameObject, lifetime);
        }

        /// <summary>
        /// The lunge hitbox is not put on the parryable layer and no parry or clash handlers are
        /// attached. It is stored in currentUnblockableHitbox so a stagger or teardown can remove
        /// it.
        /// </summary>
        private EnemyUnblockableHitbox SpawnUnblockableHitbox(Vector2 direction)
        {
            if (perilousLungeHitboxPrefab == null)
            {
                return null;
            }

            Vector2 attackDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            Vector3 origin = slashSpawnPoint != null ? slashSpawnPoint.position : transform.position;
            Vector3 spawnPosition = origin + (Vector3)(attackDirection * slashSpawnDistance);
            GameAudio.PlaySfx(swingCue, spawnPosition);
            Quaternion rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(attackDirection.y, attackDirection.x) * Mathf.Rad2Deg);
            EnemyUnblockableHitbox hitbox = Instantiate(perilousLungeHitboxPrefab, spawnPosition, rotation);
            hitbox.BeginWindow(playerLayers, attackDirection);
            currentUnblockableHitbox = hitbox;
            return hitbox;
        }

        private void CleanupUnblockableHitbox(EnemyUnblockableHitbox hitbox)
        {
            if (hitbox == null)
            {
                return;
            }

            hitbox.EndWindow();
            Destroy(hitbox.gameObject);
        }

        /// <summary>
        /// Keeps at most one pulse sequence: any running one is stopped first, even when the new
        /// prefab is missing.
        /// </summary>
        private void StartTellPulse(GameObject prefab, int pulseCount, float pulseInterval, float lifetime)
        {
            StopTellPulse();

            if (prefab == null)
            {
                return;
            }

            tellPulseRoutine = StartCoroutine(PulseAttachedVfxRoutine(prefab, pulseCount, pulseInterval, lifetime));
        }

        private void StopTellPulse()
        {
            if (tellPulseRoutine != null)
            {
                StopCoroutine(tellPulseRoutine);
                tellPulseRoutine = null;
            }
        }

        /// <summary>
        /// Spawns the pulses with the interval between them and no wait after the last; there is
        /// always at least one pulse.
        /// </summary>
        private IEnumerator PulseAttachedVfxRoutine(GameObject prefab, int pulseCount, float pulseInterval, float lifetime)
        {
            int pulses = Mathf.Max(1, pulseCount);

            for (int i = 0; i < pulses; i++)
            {
                SpawnAttachedVfx(prefab, transform, lifetime);

                if (i < pulses - 1)
                {
                    yield return new WaitForSeconds(Mathf.Max(0.01f, pulseInterval));
                }
            }

            tellPulseRoutine = null;
        }

        /// <summary>
        /// The early return keeps this to one ignored collider pair, which EndIaidoPassThrough can
        /// undo.
        /// </summary>
        private void BeginIaidoPassThrough()
        {
            if (iaidoIgnoringPlayerCollision || bodyCollider == null || targetTransform == null)
            {
                return;
            }

            // Find a solid player collider regardless of which child the root Collider2D lives on.
            Collider2D playerCollider = GetSolidColliderOn(targetTransform);

            if (playerCollider == null)
            {
                return;
            }

            Physics2D.IgnoreCollision(bodyCollider, playerCollider, true);
            iaidoIgnoredPlayerCollider = playerCollider;
            iaidoIgnoringPlayerCollision = true;
        }

        private void EndIaidoPassThrough()
        {
            if (!iaidoIgnoringPlayerCollision)
            {
                return;
            }

            if (bodyCollider != null && iaidoIgnoredPlayerCollider != null)
            {
                Physics2D.IgnoreCollision(bodyCollider, iaidoIgnoredPlayerCollider, false);
            }

            iaidoIgnoredPlayerCollider = null;
            iaidoIgnoringPlayerCollision = false;
        }

        private IEnumerator FreezeIaidoOnExactFrame()
        {
            if (animator == null)
            {
                yield break;
            }

            // Clamps the inspector layer index to the layers the controller really has.
            int layer = Mathf.Clamp(iaidoHoldAnimatorLayer, 0, Mathf.Max(0, animator.layerCount - 1));

            // Let the slash state actually take over first: a bare Play from Idle gets overridden
            // by the next Update unless we wait out the transition.
            int guard = 0;
            while (animator.IsInTransition(layer) && guard < 6)
            {
                guard++;
                yield return null;
            }

            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
            // Restarts the current state at the chosen normalized time, and Update(0) applies that
            // pose at once, before the speed is set to zero.
            animator.Play(state.fullPathHash, layer, Mathf.Clamp01(iaidoHoldNormalizedTime));
            animator.Update(0f);
            HoldIaidoAnimationFrame();
        }

        /// <summary>
        /// Freezes the animator by setting its speed to 0. The early return stops a second hold
        /// from caching the frozen speed of 0 as the value to restore.
        /// </summary>
        private void HoldIaidoAnimationFrame()
        {
            if (animator == null || iaidoAnimationHeld)
            {
                return;
            }

            cachedAnimatorSpeedBeforeHold = animator.speed;
            animator.speed = 0f;
            iaidoAnimationHeld = true;
        }

        private void ReleaseIaidoAnimationFrame()
        {
            if (animator == null || !iaidoAnimationHeld)
            {
                return;
            }

            // A cached speed of about 0 is replaced by 1 so the animator cannot stay frozen after
            // release.
            animator.speed = cachedAnimatorSpeedBeforeHold <= 0.0001f ? 1f : cachedAnimatorSpeedBeforeHold;
            iaidoAnimationHeld = false;
        }

        /// <summary>
        /// Returns the first non-trigger collider among the root and its children, or else the
        /// first collider of any kind, or null when there are none.
        /// </summary>
        private static Collider2D GetSolidColliderOn(Transform root)
        {
            if (root == null)
            {
                return null;
            }

            Collider2D[] colliders = root.GetComponentsInChildren<Collider2D>();

            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && !colliders[i].isTrigger)
                {
                    return colliders[i];
                }
            }

            return colliders.Length > 0 ? colliders[0] : null;
        }

        /// <summary>
        /// Linear move in fixed steps without play-area clamping. It is used for slash dashes,
        /// dodges, flurry steps and every knockback. For example 1.5 units in 0.25 s moves 0.12
        /// units per 0.02 s step.
        /// </summary>
        private IEnumerator MoveOverTime(Vector2 direction, float distance, float duration)
        {
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }

            direction.Normalize();
            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + direction * distance;
            float elapsed = 0f;
            float safeDuration = Mathf.Max(0.01f, duration);

            while (elapsed < safeDuration)
            {
                elapsed += Time.fixedDeltaTime;
                float progress = Mathf.Clamp01(elapsed / safeDuration);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, progress));
                UpdateMovementAnimation(true, 1f, true);
                yield return new WaitForFixedUpdate();
            }

            cachedRigidbody2D.MovePosition(endPosition);
        }

        /// <summary>
        /// Restarts the stun if one is running. The knockback is pushed opposite the parry
        /// direction, or away from the player when that direction is zero.
        /// </summary>
        private void EnterVulnerableState(Vector2 parryDirection)
        {
            if (vulnerableRoutine != null)
            {
                StopCoroutine(vulnerableRoutine);
            }

            Vector2 knockbackDirection = Mathf.Approximately(parryDirection.sqrMagnitude, 0f)
                ? -GetDirectionToTarget()
                : -parryDirection.normalized;
            vulnerableRoutine = StartCoroutine(VulnerableRoutine(knockbackDirection));
        }

        /// <summary>
        /// Stun: a knockback move, then flashing for vulnerableDuration, with the brain and
        /// FixedUpdate locked out the whole time. With defaults the flash loop runs 12 steps of
        /// 0.07 s, about 0.84 s, after the 0.12 s knockback.
        /// </summary>
        private IEnumerator VulnerableRoutine(Vector2 knockbackDirection)
        {
            shadowState = ShadowState.Vulnerable;
            SpawnAttachedVfx(vulnerableVfxPrefab, transform, vulnerableVfxLifetime);
            CombatImpactFeedback.Raise(ShakeAction.EnemyParriedVulnerable, new CombatImpactFeedback.Request(0.02f, 0.2f, 0.08f, 0.06f));

            yield return MoveOverTime(knockbackDirection, parriedKnockbackDistance, parriedKnockbackDuration);

            float elapsed = 0f;
            float interval = Mathf.Max(0.01f, vulnerableFlashInterval);
            bool showFlash = true;

            while (elapsed < vulnerableDuration)
            {
                if (visualRenderer != null)
                {
                    visualRenderer.color = showFlash ? vulnerableFlashColor : GetPhaseColor();
                }

                showFlash = !showFlash;
                elapsed += interval;
                yield return new WaitForSeconds(interval);
            }

            RestoreVisualColor();
            vulnerableRoutine = null;
        }

        /// <summary>
        /// Short recoil away from each parried source. The coroutine is not stored, so
        /// StopDamageKnockback does not stop it and several can run together.
        /// </summary>
        private void ApplySelfKnockbackFrom(Vector3 sourcePosition)
        {
            if (Mathf.Approximately(selfKnockbackOnParryDistance, 0f) || Mathf.Approximately(selfKnockbackOnParryDuration, 0f))
            {
                return;
            }

            Vector2 awayDirection = (Vector2)(transform.position - sourcePosition);

            if (Mathf.Approximately(awayDirection.sqrMagnitude, 0f))
            {
                awayDirection = -lastFacingDirection;
            }

            StartCoroutine(MoveOverTime(awayDirection.normalized, selfKnockbackOnParryDistance, selfKnockbackOnParryDuration));
        }

        /// <summary>
        /// Runs on every health change. A stunned duelist is pushed farther and longer; the push
        /// points away from the player, and any earlier knockback is cancelled first.
        /// </summary>
        private void ApplyDamageKnockbackFromTarget()
        {
            if (cachedRigidbody2D == null || health == null || health.IsDead)
            {
                return;
            }

            bool isVulnerable = vulnerableRoutine != null || shadowState == ShadowState.Vulnerable;
            float knockbackDistance = isVulnerable ? vulnerableDamageKnockbackDistance : damageKnockbackDistance;
            float knockbackDuration = isVulnerable ? vulnerableDamageKnockbackDuration : damageKnockbackDuration;

            if (Mathf.Approximately(knockbackDistance, 0f) || Mathf.Approximately(knockbackDuration, 0f))
            {
                return;
            }

            Vector2 awayDirection = targetTransform != null
                ? (Vector2)(transform.position - targetTransform.position)
                : -lastFacingDirection;

            if (Mathf.Approximately(awayDirection.sqrMagnitude, 0f))
            {
                awayDirection = -lastFacingDirection;
            }

            StopDamageKnockback();
            damageKnockbackRoutine = StartCoroutine(DamageKnockbackRoutine(awayDirection.normalized, knockbackDistance, knockbackDuration));
        }

        private void ApplyWeaponClashKnockback(Vector2 knockbackDirection)
        {
            if (cachedRigidbody2D == null || health == null || health.IsDead)
            {
                return;
            }

            if (Mathf.Approximately(clashKnockbackDistance, 0f) || Mathf.Approximately(clashKnockbackDuration, 0f))
            {
                return;
            }

            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f))
            {
                knockbackDirection = -lastFacingDirection;
            }

            StopDamageKnockback();
            damageKnockbackRoutine = StartCoroutine(
                DamageKnockbackRoutine(
                    knockbackDirection.normalized,
                    clashKnockbackDistance,
                    clashKnockbackDuration));
        }

        private IEnumerator DamageKnockbackRoutine(Vector2 direction, float distance, float duration)
        {
            yield return MoveOverTime(direction, distance, duration);
            damageKnockbackRoutine = null;
        }

        private void StopDamageKnockback()
        {
            if (damageKnockbackRoutine == null)
            {
                return;
            }

            StopCoroutine(damageKnockbackRoutine);
            damageKnockbackRoutine = null;
        }

        /// <summary>
        /// Alternates the flash colour and the phase colour every 0.06 s, then restores the tint; a
        /// 0.22 s tell runs 4 steps, about 0.24 s. With no renderer or a non-positive duration it
        /// just waits, for at least 0.01 s.
        /// </summary>
        private IEnumerator FlashForDuration(float duration, Color flashColor)
        {
            if (visualRenderer == null || duration <= 0f)
            {
                yield return new WaitForSeconds(Mathf.Max(0.01f, duration));
                yield break;
            }

            float elapsed = 0f;
            float interval = 0.06f;
            bool showFlash = true;

            while (elapsed < duration)
            {
                visualRenderer.color = showFlash ? flashColor : GetPhaseColor();
                showFlash = !showFlash;
                elapsed += interval;
                yield return new WaitForSeconds(interval);
            }

            RestoreVisualColor();
        }

        /// <summary>
        /// Every health event applies damage knockback, then recomputes the phase from current
        /// health. The phase can therefore also rise back up if health goes up.
        /// </summary>
        private void OnHealthChanged(EnemyHealth changedHealth, int _, int __)
        {
            ApplyDamageKnockbackFromTarget();
            int newPhase = GetPhase(changedHealth.NormalizedHealth);

            if (newPhase != currentPhase)
            {
                ApplyPhase(newPhase, true);
            }
        }

        /// <summary>
        /// Tells the coordinator first, then stops every routine and hitbox, restores the hurtbox
        /// and plays the death trigger.
        /// </summary>
        private void OnDied(EnemyHealth _)
        {
            if (groupModeEnabled)
            {
                EnemyShadowDuelistSquadCoordinator.NotifyDied(this);
            }

            StopAllRoutinesAndHitboxes();
            StopDamageKnockback();
            RestoreHurtbox();
            TriggerAnimator(deathTriggerHash);

            if (bossHealthBar != null)
            {
                Destroy(bossHealthBar.transform.root.gameObject);
            }
        }

        /// <summary>
        /// With the defaults of 0.66 and 0.33, health at 0.5 gives phase 2 and 0.3 gives phase 3; a
        /// value exactly at a threshold counts as the higher phase.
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
            // PhaseShift only lasts until the next FixedUpdate or action sets a new state; the
            // value is clamped to the three colours and unlock levels.
            shadowState = ShadowState.PhaseShift;
            currentPhase = Mathf.Clamp(phase, 1, 3);
            RestoreVisualColor();

            if (playFeedback)
            {
                SpawnAttachedVfx(phaseChangeVfxPrefab, transform, phaseChangeVfxLifetime);
                CombatImpactFeedback.Raise(ShakeAction.EnemyPhaseChange, new CombatImpactFeedback.Request(0.02f, 0.35f, 0.1f, 0.07f));
            }
        }

        /// <summary>
        /// Mixes 72% away from the player with 28% to the preferred side, then renormalizes, giving
        /// a diagonal roll away.
        /// </summary>
        private Vector2 GetDodgeDirection()
        {
            Vector2 awayDirection = (Vector2)(transform.position - targetTransform.position);

            if (Mathf.Approximately(awayDirection.sqrMagnitude, 0f))
            {
                awayDirection = -lastFacingDirection;
            }

            Vector2 sideDirection = new Vector2(-awayDirection.y, awayDirection.x).normalized * preferredSideSign;
            return (awayDirection.normalized * 0.72f + sideDirection * 0.28f).normalized;
        }

        private Vector2 GetDirectionToTarget()
        {
            if (targetTransform == null)
            {
                return lastFacingDirection;
            }

            // A zero direction, when the two positions match, falls back to the last facing so
            // callers always get a usable direction.
            Vector2 direction = ((Vector2)targetTransform.position - cachedRigidbody2D.position).normalized;
            return Mathf.Approximately(direction.sqrMagnitude, 0f) ? lastFacingDirection : direction;
        }

        /// <summary>
        /// No target gives float.MaxValue, which fails every range check for slash, parry and
        /// dodge.
        /// </summary>
        private float GetTargetDistance()
        {
            return targetTransform == null ? float.MaxValue : Vector2.Distance(cachedRigidbody2D.position, targetTransform.position);
        }

        public bool TryGetTargetPosition(out Vector2 targetPosition)
        {
            EnsureTargetReference();

            if (targetTransform == null)
            {
                targetPosition = Vector2.zero;
                return false;
            }

            targetPosition = targetTransform.position;
            return true;
        }

        /// <summary>
        /// Dropping to a waiting role also drops the engagement claim at once.
        /// </summary>
        public void SetSquadRole(bool activeFighter)
        {
            isSquadActiveFighter = activeFighter;

            if (!activeFighter)
            {
                hasClaimedSquadEngagement = false;
            }
        }

        /// <summary>
        /// Recomputes the claim. It is never held outside group mode, by a waiting member or by a
        /// dead one, and always held during actions, stuns, live hitboxes and parry windows.
        /// Otherwise it is gained within the claim distance and lost beyond the release distance.
        /// With defaults the claim distance is max(0.9 + 0.25, 1.25) = 1.25 and the release
        /// distance is 2.25.
        /// </summary>
        private void UpdateSquadEngagementClaim()
        {
            if (!groupModeEnabled || !isSquadActiveFighter || !IsAlive)
            {
                hasClaimedSquadEngagement = false;
                return;
            }

            if (isBusy || vulnerableRoutine != null || currentHitbox != null || isParryWindowActive)
            {
                hasClaimedSquadEngagement = true;
                return;
            }

            EnsureTargetReference();

            if (targetTransform == null || cachedRigidbody2D == null)
            {
                hasClaimedSquadEngagement = false;
                return;
            }

            float distance = GetTargetDistance();
            float claimDistance = Mathf.Max(activePreferredDistance + distanceTolerance, squadEngagementClaimDistance);

            if (!hasClaimedSquadEngagement && distance <= claimDistance)
            {
                hasClaimedSquadEngagement = true;
                return;
            }

            float releaseDistance = Mathf.Max(claimDistance + 0.1f, squadEngagementReleaseDistance);
            if (hasClaimedSquadEngagement && distance > releaseDistance)
            {
                hasClaimedSquadEngagement = false;
            }
        }

        /// <summary>
        /// A zero direction clears the slot instead of storing it; the ring index is floored at 0.
        /// </summary>
        public void SetSquadFormationSlot(Vector2 slotDirection, int ringIndex)
        {
            if (Mathf.Approximately(slotDirection.sqrMagnitude, 0f))
            {
                ClearSquadFormationSlot();
                return;
            }

            hasSquadFormationSlot = true;
            squadFormationSlotDirection = slotDirection.normalized;
            squadFormationRingIndex = Mathf.Max(0, ringIndex);
        }

        public void ClearSquadFormationSlot()
        {
            hasSquadFormationSlot = false;
            squadFormationSlotDirection = Vector2.zero;
            squadFormationRingIndex = 0;
        }

        public bool TryGetSquadFormationSlot(out Vector2 slotDirection, out int ringIndex)
        {
            slotDirection = squadFormationSlotDirection;
            ringIndex = squadFormationRingIndex;
            return hasSquadFormationSlot;
        }

        /// <summary>
        /// Searches by tag only while the reference is null; a destroyed target compares equal to
        /// null in Unity, so a new search follows.
        /// </summary>
        private void EnsureTargetReference()
        {
            if (targetTransform != null)
            {
                return;
            }

            GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);

            if (playerObject != null)
            {
                targetTransform = playerObject.transform;
            }
        }

        /// <summary>
        /// Keeps the last non-zero facing, so a zero input still refreshes the animator with the
        /// previous direction.
        /// </summary>
        private void UpdateFacing(Vector2 direction)
        {
            if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                lastFacingDirection = direction.normalized;
            }

            SetAnimatorFloat(moveXHash, lastFacingDirection.x);
            SetAnimatorFloat(moveYHash, lastFacingDirection.y);
        }

        private void UpdateMovementAnimation(bool isMoving, float normalizedSpeed, bool isRunning)
        {
            SetAnimatorBool(movingHash, isMoving);
            SetAnimatorBool(runningHash, isMoving && isRunning);

            if (animator != null && HasAnimatorParameter(speedHash))
            {
                // Speed is damped toward the target value over speedDampTime, while the running
                // flag needs moving to be true as well.
                animator.SetFloat(speedHash, normalizedSpeed, speedDampTime, Time.deltaTime);
            }
        }

        /// <summary>
        /// Scales the cached size or radius and resets the cached offset for box, capsule and
        /// circle hurtboxes; other collider types are left unchanged.
        /// </summary>
        private void SetDodgeHurtboxState(bool enabled)
        {
            if (hurtboxCollider == null)
            {
                return;
            }

            if (hurtboxCollider is BoxCollider2D box)
            {
                box.size = enabled ? originalHurtboxSize * hurtboxScaleDuringDodge : originalHurtboxSize;
                box.offset = originalHurtboxOffset;
                return;
            }

            if (hurtboxCollider is CapsuleCollider2D capsule)
            {
                capsule.size = enabled ? originalHurtboxSize * hurtboxScaleDuringDodge : originalHurtboxSize;
                capsule.offset = originalHurtboxOffset;
                return;
            }

            if (hurtboxCollider is CircleCollider2D circle)
            {
                circle.radius = enabled ? originalHurtboxRadius * hurtboxScaleDuringDodge : originalHurtboxRadius;
                circle.offset = originalHurtboxOffset;
            }
        }

        private void RestoreHurtbox()
        {
            SetDodgeHurtboxState(false);
        }

        /// <summary>
        /// Must run before any dodge; without cached values the first restore would set the size or
        /// radius to zero.
        /// </summary>
        private void CacheHurtboxDefaults()
        {
            if (hurtboxCollider is BoxCollider2D box)
            {
                originalHurtboxSize = box.size;
                originalHurtboxOffset = box.offset;
                return;
            }

            if (hurtboxCollider is CapsuleCollider2D capsule)
            {
                originalHurtboxSize = capsule.size;
                originalHurtboxOffset = capsule.offset;
                return;
            }

            if (hurtboxCollider is CircleCollider2D circle)
            {
                originalHurtboxRadius = circle.radius;
                originalHurtboxOffset = circle.offset;
            }
        }

        private void RestoreVisualColor()
        {
            if (visualRenderer != null)
            {
                visualRenderer.color = GetPhaseColor();
            }
        }

        private Color GetPhaseColor()
        {
            switch (currentPhase)
            {
                case 2:
                    return phaseTwoColor;
                case 3:
                    return phaseThreeColor;
                default:
                    return phaseOneColor;
            }
        }

        private Color GetTellColor()
        {
            // Phase three uses its own colour for tells; earlier phases reuse the vulnerable flash
            // colour.
            return currentPhase == 3 ? phaseThreeColor : vulnerableFlashColor;
        }

        private void SpawnVfx(GameObject prefab, Vector3 position, float lifetime)
        {
            if (prefab == null)
            {
                return;
            }

            GameObject spawnedVfx = Instantiate(prefab, position, Quaternion.identity);
            Destroy(spawnedVfx, lifetime);
        }

        /// <summary>
        /// The lifetime goes to FollowTransformLifetime instead of a Destroy call here; the
        /// component is added when the prefab lacks one.
        /// </summary>
        private void SpawnAttachedVfx(GameObject prefab, Transform followTransform, float lifetime)
        {
            if (prefab == null || followTransform == null)
            {
                return;
            }

            GameObject spawnedVfx = Instantiate(prefab, followTransform.position, Quaternion.identity);

            if (!spawnedVfx.TryGetComponent(out FollowTransformLifetime followLifetime))
            {
                followLifetime = spawnedVfx.AddComponent<FollowTransformLifetime>();
            }

            followLifetime.Initialize(followTransform, Vector3.zero, lifetime, false);
        }

        /// <summary>
        /// Unsubscribes before destroying so a late parry or clash event cannot reach this duelist.
        /// It also cancels a pending slash fallback so it cannot spawn a hitbox afterwards.
        /// </summary>
        private void StopAndCleanupHitbox()
        {
            if (hitboxCloseRoutine != null)
            {
                StopCoroutine(hitboxCloseRoutine);
                hitboxCloseRoutine = null;
            }

            if (currentHitbox != null)
            {
                currentHitbox.Parried -= OnSlashParried;
                currentHitbox.Clashed -= OnSlashClashed;
                currentHitbox.EndWindow();
                Destroy(currentHitbox.gameObject);
                currentHitbox = null;
            }

            if (slashFallbackRoutine != null)
            {
                StopCoroutine(slashFallbackRoutine);
                slashFallbackRoutine = null;
            }
        }

        /// <summary>
        /// Full teardown, including the brain; clearing brainRoutine lets OnEnable start a new
        /// brain. It also zeroes the parry block deadline.
        /// </summary>
        private void StopAllRoutinesAndHitboxes()
        {
            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();

            if (brainRoutine != null)
            {
                StopCoroutine(brainRoutine);
                brainRoutine = null;
            }

            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
            }

            if (vulnerableRoutine != null)
            {
                StopCoroutine(vulnerableRoutine);
                vulnerableRoutine = null;
            }

            StopAndCleanupHitbox();
            CleanupUnblockableHitbox(currentUnblockableHitbox);
            EndIaidoPassThrough();
            StopTellPulse();
            isBusy = false;
            isParryWindowActive = false;
            parryDamageBlockUntil = 0f;
            isReactiveParrying = false;
        }

        private void TriggerAnimator(int triggerHash)
        {
            if (animator != null && HasAnimatorParameter(triggerHash))
            {
                animator.SetTrigger(triggerHash);
            }
        }

        private void SetAnimatorFloat(int parameterHash, float value)
        {
            if (animator != null && HasAnimatorParameter(parameterHash))
            {
                animator.SetFloat(parameterHash, value);
            }
        }

        private void SetAnimatorInteger(int parameterHash, int value)
        {
            if (animator != null && HasAnimatorParameter(parameterHash))
            {
                animator.SetInteger(parameterHash, value);
            }
        }

        private void SetAnimatorBool(int parameterHash, bool value)
        {
            if (animator != null && HasAnimatorParameter(parameterHash))
            {
                animator.SetBool(parameterHash, value);
            }
        }

        /// <summary>
        /// Blank parameter names hash to −1 and are always skipped. Other hashes must be in the set
        /// read from the controller in Awake.
        /// </summary>
        private bool HasAnimatorParameter(int parameterHash)
        {
            return parameterHash != -1 && animatorParameterHashes.Contains(parameterHash);
        }

        private void CacheAnimatorParameters()
        {
            moveXHash = StringToHashOrNegative(moveXParameter);
            moveYHash = StringToHashOrNegative(moveYParameter);
            speedHash = StringToHashOrNegative(speedParameter);
            movingHash = StringToHashOrNegative(movingParameter);
            runningHash = StringToHashOrNegative(runningParameter);
            attackTriggerHash = StringToHashOrNegative(attackTriggerParameter);
            attackVariantHash = StringToHashOrNegative(attackVariantParameter);
            evadeTriggerHash = StringToHashOrNegative(evadeTriggerParameter);
            parryTriggerHash = StringToHashOrNegative(parryTriggerParameter);
            deathTriggerHash = StringToHashOrNegative(deathTriggerParameter);

            animatorParameterHashes.Clear();

            if (animator == null)
            {
                return;
            }

            AnimatorControllerParameter[] parameters = animator.parameters;

            for (int i = 0; i < parameters.Length; i++)
            {
                animatorParameterHashes.Add(parameters[i].nameHash);
            }
        }

        private static int StringToHashOrNegative(string parameterName)
        {
            return string.IsNullOrWhiteSpace(parameterName) ? -1 : Animator.StringToHash(parameterName);
        }

        /// <summary>
        /// Returns the lowest layer set in the mask, or the fallback when the mask is empty; a mask
        /// with layers 8 and 9 gives 8.
        /// </summary>
        private static int GetLayerFromMask(LayerMask layerMask, int fallbackLayer)
        {
            int mask = layerMask.value;

            if (mask == 0)
            {
                return fallbackLayer;
            }

            for (int i = 0; i < 32; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    return i;
                }
            }

            return fallbackLayer;
        }

        /// <summary>
        /// Looks on the collider, then on its attached Rigidbody2D, then up its parents, so
        /// projectiles with colliders on child objects are still found.
        /// </summary>
        private static bool TryGetParryableProjectile(Collider2D hitCollider, out IParryableProjectile projectile)
        {
            if (hitCollider.TryGetComponent(out projectile))
            {
                return true;
            }

            Rigidbody2D attachedBody = hitCollider.attachedRigidbody;

            if (attachedBody != null && attachedBody.TryGetComponent(out projectile))
            {
                return true;
            }

            projectile = hitCollider.GetComponentInParent<IParryableProjectile>();
            return projectile != null;
        }

        private static bool TryGetParryableAttack(Collider2D hitCollider, out IParryableAttack attack)
        {
            if (hitCollider.TryGetComponent(out attack))
            {
                return true;
            }

            Rigidbody2D attachedBody = hitCollider.attachedRigidbody;

            if (attachedBody != null && attachedBody.TryGetComponent(out attack))
            {
                return true;
            }

            attack = hitCollider.GetComponentInParent<IParryableAttack>();
            return attack != null;
        }

    }
}
