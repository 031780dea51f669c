/*
 * Turns player input into a short dash slash and a shuriken throw, and keeps a crosshair and guide
 * line pointing along the aim stick. OnEnable hooks the slash and shuriken callbacks and enables
 * the aim action, which Update then polls each frame to refresh hasAimInput and
 * currentAimDirection. Both attack handlers check their cooldown, then ask the action gate, or
 * without one the controller's movement lock, before acting, and pick their direction from the aim
 * or else the controller's facing. The slash runs a coroutine that locks movement and facing,
 * moves the rigidbody over fixed steps, waits a recovery time and then releases everything.
 * StopSlashRoutine does the same release early when the component is disabled or destroyed, or
 * when the gate requests a cancel for a parry or hitstun.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using TopDown.Core;
using TopDown.Audio;

namespace TopDown.Combat
{
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(PlayerController))]
    public class PlayerCombat : MonoBehaviour
    {
        /// <summary>
        /// Offset places the crosshair crosshairRadius away from the player along the aim;
        /// PivotRotate keeps it on the player and only rotates it.
        /// </summary>
        private enum CrosshairMode
        {
            Offset,
            PivotRotate
        }

        /// <summary>
        /// Cardinal keeps the dominant axis, EightWay rounds to the nearest 45 degrees, and Free
        /// keeps the normalized raw direction.
        /// </summary>
        private enum DirectionSnapMode
        {
            Cardinal,
            EightWay,
            Free
        }

        [Header("Input")]
        [SerializeField] private InputActionReference slashAction;
        [SerializeField] private InputActionReference shurikenAction;
        [SerializeField] private InputActionReference aimAction;
        /// <summary>
        /// If left empty, Awake looks for one on the same GameObject; with none, the attack
        /// handlers only refuse while the controller reports movement locked.
        /// </summary>
        [SerializeField] private PlayerActionGate actionGate;

        [Header("Dash Slash")]
        [SerializeField] private float dashDistance = 1.25f;
        [SerializeField] private float dashDuration = 0.06f;
        /// <summary>
        /// Seconds after the dash during which movement stays locked and the Attack action stays
        /// open.
        /// </summary>
        [SerializeField] private float postDashRecovery = 0.08f;
        /// <summary>
        /// Counted from the start of the dash, so with the defaults the next slash is allowed 0.2 s
        /// after the last one began, a little after its dash and recovery end.
        /// </summary>
        [SerializeField] private float slashCooldown = 0.2f;
        [SerializeField] private DirectionSnapMode slashDirectionSnapMode = DirectionSnapMode.EightWay;
        [SerializeField] private bool lockFacingDuringSlash = true;

        [Header("Shuriken")]
        [SerializeField] private ShurikenProjectile shurikenPrefab;
        [SerializeField] private Transform shurikenSpawnPoint;
        [SerializeField] private float shurikenCooldown = 0.15f;
        [SerializeField] private LayerMask shurikenHitLayers;
        [SerializeField] private AudioCue shurikenThrowCue;

        [Header("Aim & Crosshair")]
        [SerializeField] private Transform crosshairTransform;
        [SerializeField] private LineRenderer aimGuideLine;
        [SerializeField] private CrosshairMode crosshairMode = CrosshairMode.Offset;
        [SerializeField] private float crosshairRadius = 1.7f;
        [SerializeField] private float crosshairRotationOffsetDegrees = 0f;
        [SerializeField] private bool smoothCrosshairRotation = true;
        [SerializeField] private float crosshairRotationSmoothTime = 0.05f;
        [SerializeField] private float crosshairMaxDegreesPerSecond = 1080f;
        /// <summary>
        /// Stick magnitudes below this count as no aim; the check uses &gt;=, so a magnitude of
        /// exactly 0.2 still counts.
        /// </summary>
        [SerializeField] private float aimDeadZone = 0.2f;
        [SerializeField] private bool hideCrosshairWithoutAim = true;
        [SerializeField] private bool hideAimGuideWithoutAim = true;

        private Rigidbody2D cachedRigidbody2D;
        private PlayerController playerController;
        /// <summary>
        /// Non-null while a dash slash runs; it blocks a new slash and backs IsAttackActive.
        /// </summary>
        private Coroutine slashRoutine;
        private float nextSlashTime;
        private float nextShurikenTime;
        private bool hasAimInput;
        /// <summary>
        /// Alternates each slash so LastAttackVariant runs 0, 1, 0, 1 and so on.
        /// </summary>
        private bool nextAttackUsesSecondary;
        private Vector2 currentAimDirection = Vector2.down;
        private Vector2 lastAttackDirection = Vector2.down;
        private int lastAttackVariant;
        private int lastAttackId;
        /// <summary>
        /// Angle and angular velocity kept between frames for SmoothDampAngle.
        /// </summary>
        private float currentCrosshairAngle;
        private float crosshairAngleVelocity;
        /// <summary>
        /// Set only when this component pushed a facing lock, so each push gets exactly one pop.
        /// </summary>
        private bool slashFacingLockActive;
        /// <summary>
        /// Each component of a unit vector at 45 degrees, the square root of 0.5.
        /// </summary>
        private const float DiagonalDirection = 0.70710677f;

        /// <summary>
        /// Raised only for slashes, with the snapped direction and variant, before the dash
        /// coroutine starts.
        /// </summary>
        public event Action<Vector2, int> AttackStarted;

        public Vector2 CurrentAimDirection => currentAimDirection;
        public bool HasAimInput => hasAimInput;
        public Vector2 LastAttackDirection => lastAttackDirection;
        public int LastAttackVariant => lastAttackVariant;
        public int LastAttackId => lastAttackId;
        /// <summary>
        /// Stays true through the recovery wait, because the routine clears slashRoutine last;
        /// shuriken throws never set it.
        /// </summary>
        public bool IsAttackActive => slashRoutine != null;

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("PlayerCombat requires a Rigidbody2D.", this);
            }

            if (!TryGetComponent(out playerController))
            {
                Debug.LogError("PlayerCombat requires a PlayerController.", this);
            }

            if (actionGate == null)
            {
                TryGetComponent(out actionGate);
            }

            if (aimGuideLine != null)
            {
                // The guide needs two points: the player position and the tip.
                aimGuideLine.positionCount = 2;
            }

            if (crosshairTransform != null)
            {
                // Seeds the smoothing from the crosshair's current rotation so the first smoothed
                // frame does not swing from zero.
                currentCrosshairAngle = crosshairTransform.eulerAngles.z;
            }
        }

        private void OnEnable()
        {
            BindAction(slashAction, OnSlashPerformed);
            BindAction(shurikenAction, OnShurikenPerformed);
            // Aim gets no callback; RefreshAimAndCrosshair reads its value each frame.
            ToggleAction(aimAction, true);

            if (actionGate != null)
            {
                actionGate.CancelRequested += OnActionCancelRequested;
            }
        }

        private void OnDisable()
        {
            if (actionGate != null)
            {
                actionGate.CancelRequested -= OnActionCancelRequested;
            }

            UnbindAction(slashAction, OnSlashPerformed);
            UnbindAction(shurikenAction, OnShurikenPerformed);
            ToggleAction(aimAction, false);
            // Releases the movement lock, facing lock and Attack gate, whose release steps at the
            // end of the coroutine no longer run once it is stopped.
            StopSlashRoutine();

            if (aimGuideLine != null)
            {
                aimGuideLine.enabled = false;
            }

            // Clears leftover angular velocity so re-enabling does not carry an old spin.
            crosshairAngleVelocity = 0f;
        }

        private void OnDestroy()
        {
            StopSlashRoutine();
        }

        private void Update()
        {
            RefreshAimAndCrosshair();
        }

        private void OnSlashPerformed(InputAction.CallbackContext _)
        {
            // Both the cooldown and a running dash block a new slash.
            if (Time.time < nextSlashTime || slashRoutine != null)
            {
                return;
            }

            if (actionGate != null)
            {
                // A successful TryStartAction holds the Attack action until the routine finishes
                // or StopSlashRoutine ends it.
                if (!actionGate.TryStartAction(PlayerActionGate.PlayerAction.Attack))
                {
                    return;
                }
            }
            else if (playerController != null && playerController.IsMovementLocked)
            {
                return;
            }

            // The direction is fixed here, before any lock, from the aim stick or else the
            // controller's facing.
            Vector2 slashDirection = GetSlashDirection();
            lastAttackId++;
            lastAttackDirection = slashDirection;
            lastAttackVariant = nextAttackUsesSecondary ? 1 : 0;
            nextAttackUsesSecondary = !nextAttackUsesSecondary;

            if (lockFacingDuringSlash && playerController != null)
            {
                // Facing stays on the slash direction until ReleaseSlashFacingLock pops it.
                playerController.PushFacingLock(slashDirection);
                slashFacingLockActive = true;
            }

            AttackStarted?.Invoke(lastAttackDirection, lastAttackVariant);
            slashRoutine = StartCoroutine(DashSlashRoutine(slashDirection));
        }

        private void OnShurikenPerformed(InputAction.CallbackContext _)
        {
            // A missing prefab returns before the gate is asked, so no action is claimed.
            if (Time.time < nextShurikenTime || shurikenPrefab == null)
            {
                return;
            }

            if (actionGate != null)
            {
                if (!actionGate.TryStartAction(PlayerActionGate.PlayerAction.Shuriken))
                {
                    return;
                }
            }
            else if (playerController != null && playerController.IsMovementLocked)
            {
                return;
            }

            // The throw uses the raw aim or facing direction, not snapped like the slash.
            nextShurikenTime = Time.time + shurikenCooldown;
            Vector2 throwDirection = GetAttackDirection();
            Transform spawn = shurikenSpawnPoint != null ? shurikenSpawnPoint : transform;

            ShurikenProjectile projectile = Instantiate(shurikenPrefab, spawn.position, Quaternion.identity);
            projectile.Launch(throwDirection, shurikenHitLayers);
            GameAudio.PlaySfx(shurikenThrowCue, spawn.position);

            // The throw is instant, so the Shuriken action is ended in the same call that started
            // it.
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Shuriken);
        }

        private IEnumerator DashSlashRoutine(Vector2 direction)
        {
            // StartCoroutine runs up to the first yield at once, so the cooldown and movement lock
            // are in place before OnSlashPerformed returns.
            nextSlashTime = Time.time + slashCooldown;

            if (playerController != null)
            {
                playerController.SetMovementLocked(true);
            }

            // A zero vector falls back to down; otherwise the vector is made unit length so
            // dashDistance is the true travel.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }
            else
            {
                direction.Normalize();
            }

            // Start and end are fixed at the dash start, and each step lerps between them, so the
            // total travel is always dashDistance.
            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + direction * dashDistance;
            float elapsed = 0f;

            // elapsed grows by one fixed step per physics tick; with a 0.02 s step and 0.06 s
            // duration, t goes roughly 0.33, 0.67, 1, and Clamp01 holds t at 1 if float rounding
            // adds a step.
            while (elapsed < dashDuration)
            {
                elapsed += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(elapsed / dashDuration);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, t));
                yield return new WaitForFixedUpdate();
            }

            // Ensures the final position is exactly the end point.
            cachedRigidbody2D.MovePosition(endPosition);

            // WaitForSeconds uses scaled time, so time scale stretches or shortens the recovery.
            yield return new WaitForSeconds(postDashRecovery);

            if (playerController != null)
            {
                playerController.SetMovementLocked(false);
            }

            ReleaseSlashFacingLock();
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Attack);
            // Cleared last so IsAttackActive stays true until every lock is released.
            slashRoutine = null;
        }

        /// <summary>
        /// Can be called when no dash is running; it still unlocks movement and ends the Attack
        /// action.
        /// </summary>
        private void StopSlashRoutine()
        {
            if (slashRoutine != null)
            {
                StopCoroutine(slashRoutine);
                slashRoutine = null;
            }

            if (playerController != null)
            {
                playerController.SetMovementLocked(false);
            }

            ReleaseSlashFacingLock();
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Attack);
        }

        /// <summary>
        /// Only Parry and Hitstun interrupt a slash; other requested actions are ignored here.
        /// </summary>
        private void OnActionCancelRequested(PlayerActionGate.PlayerAction requestedAction)
        {
            switch (requestedAction)
            {
                case PlayerActionGate.PlayerAction.Parry:
                case PlayerActionGate.PlayerAction.Hitstun:
                    StopSlashRoutine();
                    break;
            }
        }

        /// <summary>
        /// Aim state is updated even without a crosshair, because attack direction reads it.
        /// </summary>
        private void RefreshAimAndCrosshair()
        {
            if (aimAction == null)
            {
                hasAimInput = false;
                return;
            }

            Vector2 aimValue = aimAction.action.ReadValue<Vector2>();
            // Below the dead zone currentAimDirection keeps its last value, but attacks use the
            // facing because hasAimInput is false.
            if (aimValue.magnitude >= aimDeadZone)
            {
                hasAimInput = true;
                currentAimDirection = aimValue.normalized;
            }
            else
            {
                hasAimInput = false;
            }

            if (crosshairTransform == null)
            {
                return;
            }

            // Without aim the crosshair follows the same fallback the attacks use.
            Vector2 crosshairDirection = hasAimInput ? currentAimDirection : GetFallbackDirection();
            bool shouldShowCrosshair = hasAimInput || !hideCrosshairWithoutAim;
            bool wasVisible = crosshairTransform.gameObject.activeSelf;

            if (crosshairTransform.gameObject.activeSelf != shouldShowCrosshair)
            {
                crosshairTransform.gameObject.SetActive(shouldShowCrosshair);
            }

            // On reappearing, the crosshair snaps straight to the target angle instead of sweeping
            // from a stale one.
            bool becameVisible = !wasVisible && shouldShowCrosshair;
            UpdateCrosshairTransform(crosshairDirection, becameVisible);
            UpdateAimGuide(crosshairDirection, hasAimInput || !hideAimGuideWithoutAim);
        }

        /// <summary>
        /// Enables the action, then adds the callback; UnbindAction removes the same method, which
        /// matches by target and method.
        /// </summary>
        private static void BindAction(InputActionReference actionReference, Action<InputAction.CallbackContext> callback)
        {
            if (actionReference == null)
            {
                return;
            }

            actionReference.action.Enable();
            actionReference.action.performed += callback;
        }

        private static void UnbindAction(InputActionReference actionReference, Action<InputAction.CallbackContext> callback)
        {
            if (actionReference == null)
            {
                return;
            }

            actionReference.action.performed -= callback;
            actionReference.action.Disable();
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

        private Vector2 GetAttackDirection()
        {
            if (hasAimInput)
            {
                return currentAimDirection;
            }

            return GetFallbackDirection();
        }

        /// <summary>
        /// Order is the controller's normalized facing, then the last aim direction, which starts
        /// as down.
        /// </summary>
        private Vector2 GetFallbackDirection()
        {
            if (playerController == null)
            {
                return currentAimDirection;
            }

            Vector2 facing = playerController.FacingDirection;
            if (!Mathf.Approximately(facing.sqrMagnitude, 0f))
            {
                return facing.normalized;
            }

            return currentAimDirection;
        }

        private Vector2 GetSlashDirection()
        {
            Vector2 rawDirection = GetAttackDirection();

            switch (slashDirectionSnapMode)
            {
                case DirectionSnapMode.Cardinal:
                    return SnapToCardinal(rawDirection);
                case DirectionSnapMode.EightWay:
                    return SnapToEightWay(rawDirection);
                default:
                    return Mathf.Approximately(rawDirection.sqrMagnitude, 0f) ? Vector2.down : rawDirection.normalized;
            }
        }

        /// <summary>
        /// Ties go horizontal, and Mathf.Sign returns 1 for 0: (0.6, 0.6) gives (1, 0), and (-0.3,
        /// 0.8) gives (0, 1).
        /// </summary>
        private static Vector2 SnapToCardinal(Vector2 direction)
        {
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return Vector2.down;
            }

            if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
            {
                return new Vector2(Mathf.Sign(direction.x), 0f);
            }

            return new Vector2(0f, Mathf.Sign(direction.y));
        }

        /// <summary>
        /// The angle is moved into 0 to 360, divided by 45 and rounded, and % 8 folds 360 back to
        /// 0: (0.9, -0.3) is about -18.4 degrees, so 341.6, 7.59, rounded to 8, giving index 0 and
        /// right.
        /// </summary>
        private static Vector2 SnapToEightWay(Vector2 direction)
        {
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return Vector2.down;
            }

            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

            if (angle < 0f)
            {
                angle += 360f;
            }

            int snapped = Mathf.RoundToInt(angle / 45f) % 8;
            return snapped switch
            {
                0 => Vector2.right,
                1 => new Vector2(DiagonalDirection, DiagonalDirection),
                2 => Vector2.up,
                3 => new Vector2(-DiagonalDirection, DiagonalDirection),
                4 => Vector2.left,
                5 => new Vector2(-DiagonalDirection, -DiagonalDirection),
                6 => Vector2.down,
                _ => new Vector2(DiagonalDirection, -DiagonalDirection)
            };
        }

        private void UpdateAimGuide(Vector2 direction, bool shouldShow)
        {
            if (aimGuideLine == null)
            {
                return;
            }

            if (aimGuideLine.enabled != shouldShow)
            {
                aimGuideLine.enabled = shouldShow;
            }

            if (!shouldShow)
            {
                return;
            }

            Vector3 origin = transform.position;
            // The tip lies crosshairRadius along the direction, the same point the Offset
            // crosshair uses.
            Vector3 offset = (Vector3)(direction.normalized * crosshairRadius);

            aimGuideLine.SetPosition(0, origin);
            aimGuideLine.SetPosition(1, origin + offset);
        }

        private void UpdateCrosshairTransform(Vector2 direction, bool forceSnapRotation)
        {
            if (crosshairTransform == null)
            {
                return;
            }

            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }

            // Pointing up with no offset gives 90 degrees; the offset lets the sprite's drawn
            // orientation line up with the aim.
            float targetAngle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + crosshairRotationOffsetDegrees;
            float angle = GetSmoothedCrosshairAngle(targetAngle, forceSnapRotation);

            // Both modes use the same rotation; only the position differs.
            if (crosshairMode == CrosshairMode.PivotRotate)
            {
                crosshairTransform.position = transform.position;
                crosshairTransform.rotation = Quaternion.Euler(0f, 0f, angle);
            }
            else
            {
                crosshairTransform.position = transform.position + (Vector3)(direction.normalized * crosshairRadius);
                crosshairTransform.rotation = Quaternion.Euler(0f, 0f, angle);
            }
        }

        private float GetSmoothedCrosshairAngle(float targetAngle, bool forceSnap)
        {
            // Snapping also zeroes the velocity so later smoothing starts from rest.
            if (!smoothCrosshairRotation || forceSnap)
            {
                crosshairAngleVelocity = 0f;
                currentCrosshairAngle = targetAngle;
                return currentCrosshairAngle;
            }

            // A zero smooth time would make SmoothDampAngle meaningless, so the angle snaps
            // instead.
            if (Mathf.Approximately(crosshairRotationSmoothTime, 0f))
            {
                crosshairAngleVelocity = 0f;
                currentCrosshairAngle = targetAngle;
                return currentCrosshairAngle;
            }

            // SmoothDampAngle takes the shortest way around the 360-degree wrap, capped at
            // crosshairMaxDegreesPerSecond.
            currentCrosshairAngle = Mathf.SmoothDampAngle(
                currentCrosshairAngle,
                targetAngle,
                ref crosshairAngleVelocity,
                crosshairRotationSmoothTime,
                crosshairMaxDegreesPerSecond,
                Time.deltaTime);

            return currentCrosshairAngle;
        }

        private void ReleaseSlashFacingLock()
        {
            // Pops only a lock this component pushed, so calling it repeatedly is harmless.
            if (!slashFacingLockActive || playerController == null)
            {
                return;
            }

            playerController.PopFacingLock();
            slashFacingLockActive = false;
        }
    }
}
