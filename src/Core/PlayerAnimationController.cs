/*
 * Drives the player's Animator from movement, facing and combat events. Each Update copies the
 * controller's facing into MoveX/MoveY and sets the speed, moving and running parameters, taken
 * either from input or from Rigidbody velocity. Attack, counter, evade, parry and death calls set
 * animator triggers through parameter hashes cached once in Awake. An attack or counter holds the
 * last facing for a short time so the strike's direction is not overwritten by input. Counter
 * strikes use a Counter trigger when the Animator has one, and otherwise play named states
 * directly and restore the previous state when the counter ends.
 */
using System.Collections.Generic;
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Core
{
    [RequireComponent(typeof(Animator))]
    [RequireComponent(typeof(PlayerController))]
    public class PlayerAnimationController : MonoBehaviour
    {
        /// <summary>
        /// When true, moving and speed values come from stick input and the run flag; when false,
        /// they come from the Rigidbody's velocity compared with the controller's top speed.
        /// </summary>
        [SerializeField] private bool useInputForMovementState = true;
        /// <summary>
        /// Input magnitudes below this count as standing still, so small stick drift does not start
        /// the walk animation.
        /// </summary>
        [SerializeField] private float movementInputThreshold = 0.05f;
        /// <summary>
        /// Speed value sent for a full walk; partial stick input scales it down and running always
        /// sends 1.
        /// </summary>
        [SerializeField] private float walkSpeedAnimatorValue = 0.55f;

        [Header("Attack Direction Lock")]
        [SerializeField] private bool lockDirectionDuringAttack = true;
        /// <summary>
        /// Seconds after an attack or counter during which UpdateDirection keeps re-sending the
        /// strike direction instead of the controller's facing. Negative values are treated as
        /// zero.
        /// </summary>
        [SerializeField] private float attackDirectionLockDuration = 0.55f;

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

        [Header("Counter / Special Attack States")]
        [Tooltip("Trigger that drives the counter blend-tree states in the Actions layer (mirrors the Attack trigger). " +
                 "When present, the counter is played via this trigger + AttackVariant, exactly like normal attacks.")]
        [SerializeField] private string counterTriggerParameter = "Counter";
        [Tooltip("FALLBACK ONLY: layer that holds the special-attack states if the Counter trigger is not wired (Base Layer = 0).")]
        [SerializeField] private int counterLayerIndex = 0;
        [Tooltip("FALLBACK ONLY state name prefix; final names are e.g. Player_Special_Attack1_E / _W and Attack2_E / _W.")]
        [SerializeField] private string counterStatePrefix = "Player_Special_Attack";
        [Tooltip("FALLBACK ONLY locomotion state to return to after the counter if the pre-counter state can't be restored.")]
        [SerializeField] private string counterReturnStateName = "Idle_BT";

        [SerializeField] private PlayerCombat playerCombat;
        [SerializeField] private Rigidbody2D velocitySource;

        /// <summary>
        /// Hash of the Counter trigger, or -1 when its name is blank.
        /// </summary>
        private int counterTriggerHash;

        /// <summary>
        /// Full-path hash of the state that was playing when a direct-play counter began;
        /// EndCounterAnimation plays it again so locomotion picks up where it was.
        /// </summary>
        private int counterReturnStateHash;
        private bool hasCounterReturnState;
        /// <summary>
        /// True only while a counter started through the direct-play path; it tells
        /// EndCounterAnimation whether there is a forced state to leave.
        /// </summary>
        private bool usedCounterPlayFallback;

        private Animator cachedAnimator;
        private PlayerController playerController;
        /// <summary>
        /// Normalized facing sent to MoveX/MoveY. It starts facing down and keeps its old value
        /// whenever a new direction is zero-length.
        /// </summary>
        private Vector2 lastDirection = Vector2.down;

        /// <summary>
        /// Time.time at which the attack direction lock ends; the lock only applies while
        /// lockDirectionDuringAttack is set.
        /// </summary>
        private float directionLockUntilTime;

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
        /// <summary>
        /// Hashes of the parameters that actually exist on the Animator, filled once in Awake and
        /// used to check for the Counter and Death triggers before setting them.
        /// </summary>
        private readonly HashSet<int> animatorParameterHashes = new HashSet<int>();

        private void Awake()
        {
            if (!TryGetComponent(out cachedAnimator))
            {
                Debug.LogError("PlayerAnimationController requires an Animator.", this);
            }

            if (!TryGetComponent(out playerController))
            {
                Debug.LogError("PlayerAnimationController requires a PlayerController.", this);
            }

            // Velocity is needed only when movement states come from physics; it stays null if
            // there is no Rigidbody2D, and speed then reads as 0.
            if (velocitySource == null)
            {
                TryGetComponent(out velocitySource);
            }

            CacheHashes();
        }

        private void OnEnable()
        {
            // The combat component is looked up here rather than in Awake. Subscribing in OnEnable
            // and unsubscribing in OnDisable keeps exactly one handler attached across
            // disable/enable cycles.
            if (playerCombat == null)
            {
                TryGetComponent(out playerCombat);
            }

            if (playerCombat != null)
            {
                playerCombat.AttackStarted += OnAttackStarted;
            }
        }

        private void OnDisable()
        {
            if (playerCombat != null)
            {
                playerCombat.AttackStarted -= OnAttackStarted;
            }
        }

        private void Update()
        {
            if (cachedAnimator == null || playerController == null)
            {
                return;
            }

            // Direction is set before movement values, so the animator gets a facing and a speed
            // from the same frame.
            UpdateDirection();
            UpdateMovementStates();
        }

        /// <summary>
        /// Triggers the evade/dodge-roll animation on demand.
        /// </summary>
        public void TriggerEvadeAnimation()
        {
            if (cachedAnimator == null || evadeTriggerHash == -1)
            {
                return;
            }

            cachedAnimator.SetTrigger(evadeTriggerHash);
        }

        /// <summary>
        /// Emit an attack animation event.
        /// </summary>
        public void TriggerAttackAnimation(Vector2 direction, int attackVariant)
        {
            OnAttackStarted(direction, attackVariant);
        }

        /// <summary>
        /// Plays a counter / special-attack strike.
        /// PREFERRED (wired): sets AttackVariant = 0/1 and pulses the Counter trigger, exactly like Attack1/Attack2.
        /// FALLBACK (trigger not wired): force-plays Player_Special_AttackN_E/_W on the configured layer.
        /// </summary>
        public void PlayCounterStrike(int strikeIndex, Vector2 faceDir)
        {
            if (cachedAnimator == null)
            {
                return;
            }

            // A zero faceDir keeps the current facing and does not start the lock. A non-zero one
            // is pushed right away so the counter state starts facing the right way.
            if (!Mathf.Approximately(faceDir.sqrMagnitude, 0f))
            {
                lastDirection = faceDir.normalized;
                directionLockUntilTime = Time.time + Mathf.Max(0f, attackDirectionLockDuration);
                PushDirectionToAnimator();
            }

            // Negative indices are treated as 0 and the result alternates between two variants:
            // index 0 gives 0, 1 gives 1, 2 gives 0 again, 3 gives 1.
            int strikeVariant = Mathf.Max(0, strikeIndex) % 2;

            if (HasAnimatorParameter(counterTriggerHash))
            {
                usedCounterPlayFallback = false;
                // The variant is written before the trigger so the transition the trigger starts
                // reads the new AttackVariant.
                if (attackVariantHash != -1)
                {
                    cachedAnimator.SetInteger(attackVariantHash, strikeVariant);
                }
                cachedAnimator.SetTrigger(counterTriggerHash);
            }
            else
            {
                usedCounterPlayFallback = true;

                // Only the first strike of a sequence (index 0 or below) records the state to
                // return to, so later strikes do not save a counter state as the return point.
                if (strikeIndex <= 0)
                {
                    counterReturnStateHash = cachedAnimator.GetCurrentAnimatorStateInfo(counterLayerIndex).fullPathHash;
                    hasCounterReturnState = true;
                }

                // A facing with x of exactly zero, such as straight up or down, picks the E state.
                string side = faceDir.x < 0f ? "W" : "E";
                // Variant 0 becomes suffix 1 and variant 1 becomes suffix 2; for example
                // strikeIndex 3 facing left plays the prefix followed by "2_W".
                string stateName = $"{counterStatePrefix}{strikeVariant + 1}_{side}";
                cachedAnimator.Play(stateName, counterLayerIndex, 0f);
            }
        }

        /// <summary>
        /// Releases the special-attack animation (fallback path only - drives states directly rather than via trigger).
        /// When the counter is driven by the Counter trigger there is no fallback state to leave, so this is a no-op.
        /// </summary>
        public void EndCounterAnimation()
        {
            // The trigger path leaves all state changes to the Animator, so there is nothing to
            // undo unless the direct-play path ran.
            if (cachedAnimator == null || !usedCounterPlayFallback)
            {
                return;
            }

            // A hash of 0 is treated as no saved state; in that case the configured return state
            // name is played instead, when it is set.
            if (hasCounterReturnState && counterReturnStateHash != 0)
            {
                cachedAnimator.Play(counterReturnStateHash, counterLayerIndex, 0f);
            }
            else if (!string.IsNullOrEmpty(counterReturnStateName))
            {
                cachedAnimator.Play(counterReturnStateName, counterLayerIndex, 0f);
            }

            // Both flags are reset so a later call, or a trigger-based counter, does not reuse
            // this return state.
            hasCounterReturnState = false;
            usedCounterPlayFallback = false;
        }

        /// <summary>
        /// Emit a parry animation event.
        /// </summary>
        public void TriggerParryAnimation()
        {
            if (cachedAnimator == null || parryTriggerHash == -1)
            {
                return;
            }

            cachedAnimator.SetTrigger(parryTriggerHash);
        }

        /// <summary>
        /// Emit a death animation event.
        /// Called by PlayerDeathHandler on player death.
        /// </summary>
        public void TriggerDeathAnimation()
        {
            // Only checking -1 is not enough here: the trigger is set only when the Animator
            // actually has a Death parameter.
            if (cachedAnimator == null || !HasAnimatorParameter(deathTriggerHash))
            {
                return;
            }

            cachedAnimator.SetTrigger(deathTriggerHash);
        }

        /// <summary>
        /// Handles both the combat component's AttackStarted event and TriggerAttackAnimation. A
        /// zero direction keeps the previous facing, yet the lock timer and triggers still fire.
        /// </summary>
        private void OnAttackStarted(Vector2 direction, int attackVariant)
        {
            if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                lastDirection = direction.normalized;
                PushDirectionToAnimator();
            }

            // The lock timer is only reset while locking is enabled, so turning the option off
            // lets facing follow the controller on the next Update.
            if (lockDirectionDuringAttack)
            {
                directionLockUntilTime = Time.time + Mathf.Max(0f, attackDirectionLockDuration);
            }

            if (cachedAnimator != null && attackVariantHash != -1)
            {
                cachedAnimator.SetInteger(attackVariantHash, attackVariant);
            }

            if (cachedAnimator != null && attackTriggerHash != -1)
            {
                cachedAnimator.SetTrigger(attackTriggerHash);
            }
        }

        /// <summary>
        /// Runs every frame. While the lock is active it re-sends the stored strike direction, so
        /// the controller's facing is ignored until directionLockUntilTime passes.
        /// </summary>
        private void UpdateDirection()
        {
            if (lockDirectionDuringAttack && Time.time < directionLockUntilTime)
            {
                PushDirectionToAnimator();
                return;
            }

            // A zero-length controller facing keeps the previous direction, so the character never
            // loses its facing.
            Vector2 facingDirection = playerController.FacingDirection;
            if (!Mathf.Approximately(facingDirection.sqrMagnitude, 0f))
            {
                lastDirection = facingDirection.normalized;
            }

            PushDirectionToAnimator();
        }

        /// <summary>
        /// Parameters with blank names (hash -1) are skipped, so a controller without MoveX or
        /// MoveY does not get writes to unknown parameters.
        /// </summary>
        private void PushDirectionToAnimator()
        {
            if (moveXHash != -1)
            {
                cachedAnimator.SetFloat(moveXHash, lastDirection.x);
            }

            if (moveYHash != -1)
            {
                cachedAnimator.SetFloat(moveYHash, lastDirection.y);
            }
        }

        /// <summary>
        /// Works out a 0–1 speed value and a moving flag, then writes Speed (damped), IsMoving and
        /// IsRunning.
        /// </summary>
        private void UpdateMovementStates()
        {
            float normalizedSpeed;
            bool isMoving;

            if (useInputForMovementState)
            {
                float inputMagnitude = playerController.MoveInput.magnitude;
                // Input still counts as not moving while the controller's movement is locked, so
                // locked players show idle even while holding the stick.
                isMoving = inputMagnitude >= movementInputThreshold && !playerController.IsMovementLocked;
                // For example, input 0.6 while walking gives 0.55 × 0.6 = 0.33; holding run gives
                // 1 whatever the stick magnitude.
                normalizedSpeed = !isMoving
                    ? 0f
                    : playerController.IsRunning
                        ? 1f
                        : walkSpeedAnimatorValue * Mathf.Clamp01(inputMagnitude);
            }
            else
            {
                // Physics path: with the default 6 move speed and 1.45 multiplier the maximum is
                // 8.7, so a velocity of 4.35 gives a value of 0.5.
                float rawSpeed = velocitySource != null ? velocitySource.linearVelocity.magnitude : 0f;
                float maxSpeed = playerController.CurrentMaxSpeed;
                // A top speed of zero would divide by zero, so it maps to 0 instead.
                normalizedSpeed = Mathf.Approximately(maxSpeed, 0f)
                    ? 0f
                    : Mathf.Clamp01(rawSpeed / maxSpeed);

                // Any non-zero velocity, including knockback or other pushes, counts as moving in
                // this path.
                isMoving = !Mathf.Approximately(rawSpeed, 0f);
            }

            if (speedHash != -1)
            {
                // The damped overload moves Speed toward the target over about speedDampTime
                // seconds each frame instead of jumping, which smooths walk/run blends.
                cachedAnimator.SetFloat(speedHash, normalizedSpeed, speedDampTime, Time.deltaTime);
            }

            if (movingHash != -1)
            {
                cachedAnimator.SetBool(movingHash, isMoving);
            }

            if (runningHash != -1)
            {
                // Running requires moving too, so holding run while standing still keeps IsRunning
                // false.
                cachedAnimator.SetBool(runningHash, isMoving && playerController.IsRunning);
            }
        }

        /// <summary>
        /// Turns each configured name into a hash once so per-frame writes avoid string lookups. A
        /// blank name becomes -1, which every caller treats as "parameter not used".
        /// </summary>
        private void CacheHashes()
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
            counterTriggerHash = StringToHashOrNegative(counterTriggerParameter);
            // Must run after the Animator is fetched in Awake; with no Animator the set stays
            // empty and every HasAnimatorParameter check fails.
            CacheAnimatorParameters();
        }

        /// <summary>
        /// True only for a non-blank name whose hash appears among the Animator's parameters.
        /// </summary>
        private bool HasAnimatorParameter(int parameterHash)
        {
            return parameterHash != -1 && animatorParameterHashes.Contains(parameterHash);
        }

        private void CacheAnimatorParameters()
        {
            animatorParameterHashes.Clear();
            if (cachedAnimator == null)
            {
                return;
            }

            AnimatorControllerParameter[] parameters = cachedAnimator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                animatorParameterHashes.Add(parameters[i].nameHash);
            }
        }

        private static int StringToHashOrNegative(string parameterName)
        {
            // Blank or whitespace names return the -1 sentinel rather than the hash of an empty
            // string.
            return string.IsNullOrWhiteSpace(parameterName) ? -1 : Animator.StringToHash(parameterName);
        }
    }
}
