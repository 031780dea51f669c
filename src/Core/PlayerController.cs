/*
 * Reads move and run input and moves the player's Rigidbody2D with MovePosition in FixedUpdate.
 * Facing follows non-zero input unless a counted facing lock holds it. Other components can lock
 * movement, push and pop facing locks, scale base speed, or start a timed knockback coroutine that
 * takes over movement until it finishes. Its read-only properties expose input, facing, lock and
 * speed state for animation and other callers.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.Core
{
    [RequireComponent(typeof(Rigidbody2D))]
    public class PlayerController : MonoBehaviour, IMovementStateProvider
    {
        [SerializeField] private float moveSpeed = 6f;
        [SerializeField] private float runSpeedMultiplier = 1.45f;
        [SerializeField] private InputActionReference moveAction;
        [SerializeField] private InputActionReference runAction;

        private Rigidbody2D cachedRigidbody2D;
        private Vector2 moveInput;
        private Vector2 facingDirection = Vector2.down;
        /// <summary>
        /// Direction held while facingLockCount is above zero; Update copies it into
        /// facingDirection every frame.
        /// </summary>
        private Vector2 lockedFacingDirection = Vector2.down;
        private bool isMovementLocked;
        private bool runPressed;
        /// <summary>
        /// Nested lock counter: each PushFacingLock needs its own PopFacingLock, and facing only
        /// follows input again when the count is back to zero.
        /// </summary>
        private int facingLockCount;
        private bool isKnockbackActive;
        private Coroutine knockbackRoutine;

        public Vector2 FacingDirection => facingDirection;
        public bool IsMovementLocked => isMovementLocked;
        public bool IsFacingLocked => facingLockCount > 0;
        public Vector2 MoveInput => moveInput;
        public bool IsMoving => !Mathf.Approximately(moveInput.sqrMagnitude, 0f);
        public bool IsActivelyMoving => IsMoving && !isMovementLocked && !isKnockbackActive;
        public bool IsRunning => IsMoving && runPressed;
        /// <summary>
        /// Always the running top speed (base × run multiplier), even while walking, so it suits
        /// normalizing velocity into 0–1.
        /// </summary>
        public float CurrentMaxSpeed => moveSpeed * runSpeedMultiplier;

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("PlayerController requires a Rigidbody2D.", this);
            }
        }

        private void OnEnable()
        {
            ToggleAction(moveAction, true);
            ToggleAction(runAction, true);
        }

        private void OnDisable()
        {
            ToggleAction(moveAction, false);
            ToggleAction(runAction, false);

            // Input, facing locks and knockback are reset so that enabling the component again
            // starts with no leftover state.
            moveInput = Vector2.zero;
            runPressed = false;
            ClearFacingLocks();
            StopKnockbackRoutine();
        }

        private void OnDestroy()
        {
            StopKnockbackRoutine();
        }

        private void Update()
        {
            if (moveAction == null)
            {
                moveInput = Vector2.zero;
                return;
            }

            Vector2 rawInput = moveAction.action.ReadValue<Vector2>();
            // Clamping keeps diagonal keyboard input at length 1, so diagonals are not faster than
            // straight moves.
            moveInput = Vector2.ClampMagnitude(rawInput, 1f);
            runPressed = runAction != null && runAction.action.IsPressed();

            // While locked, facing is rewritten from the locked direction each frame, but input is
            // still read above.
            if (IsFacingLocked)
            {
                facingDirection = lockedFacingDirection;
                return;
            }

            if (!Mathf.Approximately(moveInput.sqrMagnitude, 0f))
            {
                facingDirection = moveInput.normalized;
            }
        }

        private void FixedUpdate()
        {
            if (cachedRigidbody2D == null || isMovementLocked || isKnockbackActive)
            {
                return;
            }

            // Displacement per physics step is input × speed × step; for example full input at 6
            // units/s with a 0.02 s step moves 0.12 units, or about 0.174 while running.
            float speedMultiplier = IsRunning ? runSpeedMultiplier : 1f;
            Vector2 displacement = moveInput * (moveSpeed * speedMultiplier * Time.fixedDeltaTime);
            cachedRigidbody2D.MovePosition(cachedRigidbody2D.position + displacement);
        }

        /// <summary>
        /// Permanently adds a percentage to base walk speed (runtime buff/debuff).
        /// Negative percent (e.g. -0.15) reduces speed. Effect persists until scene reload.
        /// </summary>
        public void AddMoveSpeedPercent(float percent)
        {
            if (Mathf.Approximately(percent, 0f))
            {
                return;
            }

            // The change multiplies the current speed, so repeated buffs compound: 6 with -0.15
            // becomes 5.1. Speed never drops below 0.1.
            moveSpeed = Mathf.Max(0.1f, moveSpeed * (1f + percent));
        }

        public void SetMovementLocked(bool locked)
        {
            // Clearing input here only lasts until the next Update reads the action again;
            // FixedUpdate's lock check is what stops motion.
            isMovementLocked = locked;

            if (isMovementLocked)
            {
                moveInput = Vector2.zero;
                runPressed = false;
            }
        }

        /// <summary>
        /// Every call raises the count, even with a zero direction. A zero direction on the first
        /// lock freezes the current facing, while a zero direction on a nested lock keeps the
        /// earlier locked direction.
        /// </summary>
        public void PushFacingLock(Vector2 direction)
        {
            facingLockCount++;

            if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                lockedFacingDirection = direction.normalized;
                facingDirection = lockedFacingDirection;
            }
            else if (facingLockCount == 1)
            {
                lockedFacingDirection = facingDirection;
            }
        }

        public void PopFacingLock()
        {
            // Extra pops are ignored, so the count never goes negative.
            if (facingLockCount <= 0)
            {
                return;
            }

            facingLockCount--;
        }

        /// <summary>
        /// Drops all locks at once regardless of how many pushes happened, and saves the current
        /// facing as the next default locked direction.
        /// </summary>
        public void ClearFacingLocks()
        {
            facingLockCount = 0;
            if (!Mathf.Approximately(facingDirection.sqrMagnitude, 0f))
            {
                lockedFacingDirection = facingDirection;
            }
        }

        public void ApplyKnockback(Vector2 direction, float distance, float duration)
        {
            if (cachedRigidbody2D == null)
            {
                return;
            }

            // A zero direction, distance or duration does nothing; negative distance or duration
            // is made positive below.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f) || Mathf.Approximately(distance, 0f) || Mathf.Approximately(duration, 0f))
            {
                return;
            }

            // A new knockback replaces any running one and starts from the current position, not
            // the old end point.
            StopKnockbackRoutine();
            knockbackRoutine = StartCoroutine(KnockbackRoutine(direction.normalized, Mathf.Abs(distance), Mathf.Abs(duration)));
        }

        /// <summary>
        /// Eases from start to end with SmoothStep over physics steps. For example, duration 0.2
        /// with a 0.02 fixed step takes 10 steps. FixedUpdate's own movement is suspended until it
        /// ends.
        /// </summary>
        private System.Collections.IEnumerator KnockbackRoutine(Vector2 direction, float distance, float duration)
        {
            isKnockbackActive = true;
            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + (direction * distance);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                float easedT = Mathf.SmoothStep(0f, 1f, t);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, easedT));
                yield return new WaitForFixedUpdate();
            }

            // Snaps to the exact end point in case the last eased step fell short.
            cachedRigidbody2D.MovePosition(endPosition);
            isKnockbackActive = false;
            knockbackRoutine = null;
        }

        /// <summary>
        /// Stopping mid-way leaves the body wherever the last step put it and clears the knockback
        /// flag, so normal movement resumes.
        /// </summary>
        private void StopKnockbackRoutine()
        {
            if (knockbackRoutine == null)
            {
                return;
            }

            StopCoroutine(knockbackRoutine);
            knockbackRoutine = null;
            isKnockbackActive = false;
        }

        private static void ToggleAction(InputActionReference actionReference, bool enabled)
        {
            if (actionReference == null)
            {
                return;
            }

            if (enabled)
            {
                actionReference.action.Enable();
            }
            else
            {
                actionReference.action.Disable();
            }
        }
    }
}
