/*
 * Runs a timed dodge roll for the player. A dodge input starts a coroutine only when the cooldown
 * has passed, no roll is running, and the action gate allows it (or, with no gate, movement is not
 * locked). The coroutine locks movement and facing and shrinks the hurtbox. It then slides the
 * rigidbody a fixed distance over physics steps, waits a short recovery, and undoes each change. A
 * non-null dodgeRoutine marks a roll in progress, and both IsDodging and the perfect-dodge window
 * read it. StopDodgeRoutine holds the shared undo used on disable, on destroy, by counter
 * interrupts and on parry or hitstun cancel requests.
 */
using System.Collections;
using TopDown.Core;
using TopDown.Audio;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.Combat
{
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(PlayerController))]
    public class PlayerDodgeRoll : MonoBehaviour
    {
        [Header("Input")]
        [SerializeField] private InputActionReference dodgeAction;
        [SerializeField] private PlayerActionGate actionGate;

        [Header("Roll Motion")]
        [SerializeField] private float dodgeDistance = 1.8f;
        [SerializeField] private float dodgeDuration = 0.12f;
        /// <summary>
        /// Read once at the start of each roll, so a ReduceDodgeCooldown buff applies from the next
        /// roll. The cooldown counts from the roll's start: with the defaults it ends 0.24 s after
        /// the 0.16 s roll (0.12 s of motion plus 0.04 s of recovery) finishes.
        /// </summary>
        [SerializeField] private float dodgeCooldown = 0.40f;
        /// <summary>
        /// Extra wait after the motion ends, during which movement stays locked and the hurtbox
        /// stays shrunk.
        /// </summary>
        [SerializeField] private float postDodgeRecovery = 0.04f;
        [SerializeField] private bool lockFacingDuringDodge = true;

        [Header("Audio")]
        [SerializeField] private AudioCue dodgeCue;

        [Header("Perfect Dodge")]
        [Tooltip("Window from the start of the roll during which an incoming hit is negated and converted into a counter.")]
        [SerializeField] private float perfectDodgeWindowDuration = 0.12f;

        [Header("Hurtbox Scaling")]
        [SerializeField] private Collider2D hurtboxCollider;
        /// <summary>
        /// Multiplies the size (box, capsule) or radius (circle) cached in Awake. For example, a 1
        /// x 2 box becomes 0.55 x 1.1 during a roll.
        /// </summary>
        [SerializeField] private float hurtboxScaleDuringDodge = 0.55f;
        /// <summary>
        /// When false, the offset stays at its cached value during a roll. When true,
        /// hurtboxOffsetDuringDodge replaces it until the roll ends.
        /// </summary>
        [SerializeField] private bool useCustomHurtboxOffsetDuringDodge;
        [SerializeField] private Vector2 hurtboxOffsetDuringDodge;

        private Rigidbody2D cachedRigidbody2D;
        private PlayerController playerController;
        private PlayerAnimationController playerAnimationController;
        /// <summary>
        /// Holds the running roll. DodgeRoutine clears it when it completes normally, and
        /// StopDodgeRoutine clears it when a roll is cut short.
        /// </summary>
        private Coroutine dodgeRoutine;
        /// <summary>
        /// Time.time at which the next roll may start. It is set when a roll begins, so the
        /// cooldown covers the roll itself.
        /// </summary>
        private float nextDodgeTime;
        /// <summary>
        /// Time.time at which the perfect-dodge window closes. InterruptDodgeForCounter sets it to
        /// 0 to close the window at once.
        /// </summary>
        private float perfectDodgeWindowEnd;
        /// <summary>
        /// Records that this component pushed a facing lock, so ReleaseDodgeFacingLock pops only
        /// after a push made here and at most once per push.
        /// </summary>
        private bool dodgeFacingLockActive;

        private Vector2 currentDodgeDirection = Vector2.down;

        /// <summary>
        /// Chosen once in CacheHurtboxDefaults. SetDodgeHurtboxState casts the collider by this
        /// value, so only box, capsule and circle colliders are resized.
        /// </summary>
        private enum HurtboxType
        {
            Unsupported,
            Box,
            Capsule,
            Circle
        }

        private HurtboxType hurtboxType = HurtboxType.Unsupported;
        /// <summary>
        /// Size, radius and offset captured in Awake. Restoring returns the collider to these
        /// values, so any change made to it after Awake is overwritten when a roll ends.
        /// </summary>
        private Vector2 originalSize;
        private float originalRadius;
        private Vector2 originalOffset;

        /// <summary>True while a dodge roll is active and the early invulnerability window (the start of the roll) is open.</summary>
        public bool IsPerfectDodgeWindowActive
        {
            // Needs both a running roll and the time check, so a finished or interrupted roll
            // reports false even if perfectDodgeWindowEnd is still ahead.
            get { return dodgeRoutine != null && Time.time <= perfectDodgeWindowEnd; }
        }

        /// <summary>The player's hurtbox collider. May be null.</summary>
        public Collider2D HurtboxCollider
        {
            get { return hurtboxCollider; }
        }

        /// <summary>True while a dodge roll is in progress; used by the perfect-dodge counter to act mid-roll.</summary>
        public bool IsDodging
        {
            get { return dodgeRoutine != null; }
        }

        /// <summary>The direction the current roll (or the last one) was performed in.</summary>
        public Vector2 DodgeDirection
        {
            get { return currentDodgeDirection; }
        }

        /// <summary>Buff: extends the perfect-dodge invulnerability window.</summary>
        public void AddPerfectDodgeWindowBonus(float seconds)
        {
            // Non-positive amounts are ignored and the total is floored at 0.01 s. The new length
            // applies from the next roll, since DodgeRoutine reads it when a roll starts.
            if (seconds <= 0f)
                return;

            perfectDodgeWindowDuration = Mathf.Max(0.01f, perfectDodgeWindowDuration + seconds);
        }

        /// <summary>Buff: shortens the roll cooldown (lower means more frequent rolls).</summary>
        public void ReduceDodgeCooldown(float seconds)
        {
            if (seconds <= 0f)
                return;

            // Floored at 0.05 s: with the default 0.40, a reduction of 0.5 gives 0.05 rather than
            // a negative cooldown.
            dodgeCooldown = Mathf.Max(0.05f, dodgeCooldown - seconds);
        }

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
                Debug.LogError("PlayerDodgeRoll requires a Rigidbody2D.", this);

            if (!TryGetComponent(out playerController))
                Debug.LogError("PlayerDodgeRoll requires a PlayerController.", this);

            // A gate assigned in the inspector takes priority; otherwise one on the same object is
            // used. With neither, the movement lock alone decides whether a roll may start.
            if (actionGate == null)
                TryGetComponent(out actionGate);

            TryGetComponent(out playerAnimationController);

            if (hurtboxCollider == null)
                TryGetComponent(out hurtboxCollider);

            // Runs after the hurtbox lookup so the cached defaults come from the collider actually
            // used.
            CacheHurtboxDefaults();
        }

        private void OnEnable()
        {
            // With no dodge action assigned, neither the input nor the gate's cancel event is
            // subscribed.
            if (dodgeAction == null)
                return;

            dodgeAction.action.Enable();
            dodgeAction.action.performed += OnDodgePerformed;

            if (actionGate != null)
                actionGate.CancelRequested += OnActionCancelRequested;
        }

        private void OnDisable()
        {
            if (actionGate != null)
                actionGate.CancelRequested -= OnActionCancelRequested;

            if (dodgeAction != null)
            {
                dodgeAction.action.performed -= OnDodgePerformed;
                dodgeAction.action.Disable();
            }

            // Its undo steps also run when no roll is active, so disabling unlocks movement and
            // ends the gate's Dodge action either way.
            StopDodgeRoutine();
        }

        private void OnDestroy()
        {
            StopDodgeRoutine();
        }

        private void OnDodgePerformed(InputAction.CallbackContext context)
        {
            // One roll at a time: input that arrives during the cooldown or an active roll is
            // dropped, not queued.
            if (Time.time < nextDodgeTime || dodgeRoutine != null)
                return;

            if (actionGate != null)
            {
                // TryStartAction both checks and claims the Dodge action. DodgeRoutine or
                // StopDodgeRoutine later releases it with EndAction.
                if (!actionGate.TryStartAction(PlayerActionGate.PlayerAction.Dodge))
                    return;
            }
            else
            {
                if (playerController != null && playerController.IsMovementLocked)
                    return;
            }

            dodgeRoutine = StartCoroutine(DodgeRoutine());
        }

        private IEnumerator DodgeRoutine()
        {
            // Stamped first, so the cooldown and the perfect window both count from the moment the
            // input was accepted.
            nextDodgeTime = Time.time + dodgeCooldown;
            perfectDodgeWindowEnd = Time.time + Mathf.Max(0f, perfectDodgeWindowDuration);
            playerController.SetMovementLocked(true);
            GameAudio.PlaySfx(dodgeCue, transform.position);

            // Chosen once, so the roll keeps this direction even if input changes mid-roll.
            Vector2 direction = GetRollDirection();
            currentDodgeDirection = direction;

            if (lockFacingDuringDodge)
            {
                playerController.PushFacingLock(direction);
                dodgeFacingLockActive = true;
            }

            if (playerAnimationController != null)
                playerAnimationController.TriggerEvadeAnimation();

            SetDodgeHurtboxState(true);

            // Each step sets a point on this fixed line instead of adding velocity, so the
            // distance covered does not depend on the step size.
            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + (direction * dodgeDistance);
            float elapsed = 0f;

            // Advances in fixed-timestep units and waits for each physics step. With a 0.02 s step
            // and the defaults, t goes 1/6, 2/6 and so on up to 1, moving about 0.3 units per
            // step.
            while (elapsed < dodgeDuration)
            {
                elapsed += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(elapsed / dodgeDuration);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, t));
                yield return new WaitForFixedUpdate();
            }

            // Snap to the final roll-travel position once the dodge motion completes.
            cachedRigidbody2D.MovePosition(endPosition);

            // Movement and the shrunken hurtbox stay in place through this recovery before being
            // restored.
            yield return new WaitForSeconds(postDodgeRecovery);

            SetDodgeHurtboxState(false);
            playerController.SetMovementLocked(false);
            ReleaseDodgeFacingLock();

            if (actionGate != null)
                actionGate.EndAction(PlayerActionGate.PlayerAction.Dodge);

            // Cleared last, so IsDodging stays true until every restore step above has run.
            dodgeRoutine = null;
        }

        /// <summary>
        /// Prefers move input, then facing, then down, each normalized so the roll covers the full
        /// dodgeDistance in any direction. For example, input (1, 1) becomes about (0.707, 0.707).
        /// </summary>
        private Vector2 GetRollDirection()
        {
            Vector2 moveInput = playerController.MoveInput;

            if (!Mathf.Approximately(moveInput.sqrMagnitude, 0f))
                return moveInput.normalized;

            Vector2 facingDirection = playerController.FacingDirection;

            if (Mathf.Approximately(facingDirection.sqrMagnitude, 0f))
                return Vector2.down;

            return facingDirection.normalized;
        }

        private void CacheHurtboxDefaults()
        {
            if (hurtboxCollider == null)
            {
                hurtboxType = HurtboxType.Unsupported;
                return;
            }

            switch (hurtboxCollider)
            {
                case BoxCollider2D box:
                    hurtboxType = HurtboxType.Box;
                    originalSize = box.size;
                    originalOffset = box.offset;
                    break;

                case CapsuleCollider2D capsule:
                    hurtboxType = HurtboxType.Capsule;
                    originalSize = capsule.size;
                    originalOffset = capsule.offset;
                    break;

                case CircleCollider2D circle:
                    hurtboxType = HurtboxType.Circle;
                    originalRadius = circle.radius;
                    originalOffset = circle.offset;
                    break;

                default:
                    hurtboxType = HurtboxType.Unsupported;
                    break;
            }
        }

        private void SetDodgeHurtboxState(bool enabled)
        {
            if (hurtboxCollider == null || hurtboxType == HurtboxType.Unsupported)
                return;

            // The custom offset is used only when entering the dodge state; restoring always uses
            // the cached offset.
            Vector2 targetOffset =
                enabled && useCustomHurtboxOffsetDuringDodge
                    ? hurtboxOffsetDuringDodge
                    : originalOffset;

            switch (hurtboxType)
            {
                case HurtboxType.Box:
                {
                    BoxCollider2D box = (BoxCollider2D)hurtboxCollider;
                    box.size = enabled ? originalSize * hurtboxScaleDuringDodge : originalSize;
                    box.offset = targetOffset;
                    break;
                }

                case HurtboxType.Capsule:
                {
                    CapsuleCollider2D capsule = (CapsuleCollider2D)hurtboxCollider;
                    capsule.size = enabled ? originalSize * hurtboxScaleDuringDodge : originalSize;
                    capsule.offset = targetOffset;
                    break;
                }

                case HurtboxType.Circle:
                {
                    CircleCollider2D circle = (CircleCollider2D)hurtboxCollider;
                    circle.radius = enabled ? originalRadius * hurtboxScaleDuringDodge : originalRadius;
                    circle.offset = targetOffset;
                    break;
                }
            }
        }

        /// <summary>
        /// Ends a roll early for a counter. Zeroing the window end makes IsPerfectDodgeWindowActive
        /// false at once, and StopDodgeRoutine restores hurtbox, movement, facing and the gate.
        /// </summary>
        public void InterruptDodgeForCounter()
        {
            perfectDodgeWindowEnd = 0f;
            StopDodgeRoutine();
        }

        private void StopDodgeRoutine()
        {
            if (dodgeRoutine != null)
            {
                // Stopping the coroutine skips its own restore steps, so the steps below repeat
                // them.
                StopCoroutine(dodgeRoutine);
                dodgeRoutine = null;
            }

            SetDodgeHurtboxState(false);

            if (playerController != null)
                playerController.SetMovementLocked(false);

            ReleaseDodgeFacingLock();

            if (actionGate != null)
                actionGate.EndAction(PlayerActionGate.PlayerAction.Dodge);
        }

        private void OnActionCancelRequested(PlayerActionGate.PlayerAction requestedAction)
        {
            // Only a parry or hitstun request cancels a roll; any other requested action leaves it
            // running.
            if (requestedAction == PlayerActionGate.PlayerAction.Parry ||
                requestedAction == PlayerActionGate.PlayerAction.Hitstun)
            {
                StopDodgeRoutine();
            }
        }

        private void ReleaseDodgeFacingLock()
        {
            // The flag guard means a repeat call, or a call when facing was never locked, pops
            // nothing.
            if (!dodgeFacingLockActive || playerController == null)
                return;

            playerController.PopFacingLock();
            dodgeFacingLockActive = false;
        }
    }
}
