using TopDown.Core;
using UnityEngine;
namespace TopDown.Audio
{
    /// <summary>
    /// Data-driven footsteps for any moving actor:
    /// <list type="bullet">
    /// <item><description><see cref="FootstepTrigger.DistanceTravelled"/> (default) — a footstep
    /// fires per <see cref="stepDistance"/> of world movement, detected by transform
    /// displacement each frame. If the actor is not moving, nothing fires.</description></item>
    /// <item><description><see cref="FootstepTrigger.AnimationEvent"/> — fires when the
    /// animation calls <see cref="AnimationEvent_Footstep"/>, still gated on actual movement
    /// so a stray event can't play a step while standing still.</description></item>
    /// </list>
    /// Alternating clip variants per actor keeps consecutive steps from reading as
    /// an obviously identical repeated sample.
    /// </summary>
    public class FootstepAudio : MonoBehaviour
    {
        private enum FootstepTrigger
        {
            DistanceTravelled,
            AnimationEvent
        }

        [SerializeField] private AudioCue footstepCue;
        [SerializeField] private FootstepTrigger trigger = FootstepTrigger.DistanceTravelled;
        [Min(0.05f)]
        [SerializeField] private float stepDistance = 0.55f;
        [Min(0f)]
        [SerializeField] private float minMoveSpeed = 0.4f;
        [SerializeField] private Transform footPosition;
        [SerializeField] private bool attenuateByListenerDistance;
        [SerializeField] private bool suppressWhileMovementLocked = true;

        [Header("Per-emitter tuning")]
        [Range(0.1f, 3f)]
        [SerializeField] private float pitchMultiplier = 1f;
        [Min(0f)]
        [SerializeField] private float fullVolumeDistance = 2.5f;
        [Min(0f)]
        [SerializeField] private float silenceDistance = 13f;

        private PlayerController playerController;
        private IMovementStateProvider movementProvider;
        private Transform listenerTransform;
        private Vector2 lastPosition;
        private float distanceAccumulator;
        private float currentSpeed;
        private int footIndex;
        private bool hasLastPosition;

        /// <summary>When true, no footsteps accumulate or play until cleared.</summary>
        public bool Suppressed { get; set; }

        private void Awake()
        {
            // The movement provider is optional. Without one, the measured speed against
            // minMoveSpeed decides whether the actor is moving.
            TryGetComponent(out movementProvider);
            // The controller is looked up only if the flag is set at Awake, so changing the flag
            // later has no effect on locking.
            if (suppressWhileMovementLocked)
                TryGetComponent(out playerController);
        }

        private void OnEnable()
        {
            // Prime on enable so the first frame doesn't compute a spurious displacement
            // from a stale stored position and fire an immediate extra footstep.
            lastPosition = transform.position;
            distanceAccumulator = 0f;
            currentSpeed = 0f;
            footIndex = 0;
            hasLastPosition = true;
        }

        private void OnDisable()
        {
            hasLastPosition = false;
            distanceAccumulator = 0f;
            currentSpeed = 0f;
        }

        private void Update()
        {
            Vector2 currentPosition = transform.position;
            if (!hasLastPosition)
            {
                lastPosition = currentPosition;
                hasLastPosition = true;
                return;
            }

            Vector2 delta = currentPosition - lastPosition;
            lastPosition = currentPosition;
            float dt = Time.deltaTime;
            float distance = delta.magnitude;
            // Speed is measured before the trigger check so that animation-event mode can also
            // fall back to the minMoveSpeed gate.
            currentSpeed = dt > 0f ? distance / dt : 0f;

            if (trigger != FootstepTrigger.DistanceTravelled)
                return;

            // Resetting while paused (dt of zero) or standing still stops leftover distance from
            // firing a step as soon as movement resumes.
            if (dt <= 0f || !IsMovingNow())
            {
                distanceAccumulator = 0f;
                return;
            }

            distanceAccumulator += distance;
            if (distanceAccumulator < stepDistance)
                return;

            // Only the remainder is kept, so one long frame plays at most one step. With
            // stepDistance 0.55 and an accumulator of 1.2, one step plays and 0.1 carries over.
            distanceAccumulator %= stepDistance;
            PlayStep();
        }

        /// <summary>
        /// Animation event hook used when <see cref="FootstepTrigger.AnimationEvent"/>
        /// is selected. A no-op in <see cref="FootstepTrigger.DistanceTravelled"/> mode.
        /// Only plays a step while the actor is actually moving.
        /// </summary>
        public void AnimationEvent_Footstep()
        {
            if (trigger != FootstepTrigger.AnimationEvent)
                return;
            if (!IsMovingNow())
                return;
            PlayStep();
        }

        private bool IsMovingNow()
        {
            if (Suppressed || IsMovementLocked())
                return false;
            if (movementProvider != null)
                return movementProvider.IsActivelyMoving;
            return currentSpeed >= minMoveSpeed;
        }

        private void PlayStep()
        {
            Vector3 position = footPosition != null ? footPosition.position : transform.position;
            int variantIndex = footIndex;
            // XOR alternates the variant index between 0 and 1. It flips even when the step below
            // is skipped as too quiet.
            footIndex ^= 1;
            float distanceScale = GetDistanceVolumeScale(position);
            // Steps scaled to 1% volume or less are dropped rather than played near-silently.
            if (distanceScale <= 0.01f)
                return;
            GameAudio.PlaySfx(footstepCue, position, variantIndex, distanceScale, pitchMultiplier);
        }

        private float GetDistanceVolumeScale(Vector3 sourcePosition)
        {
            if (!attenuateByListenerDistance)
                return 1f;

            Transform listener = GetListenerTransform();
            if (listener == null)
                return 1f;

            // Ordering the two distances lets reversed inspector values still work.
            float minimum = Mathf.Min(fullVolumeDistance, silenceDistance);
            float maximum = Mathf.Max(fullVolumeDistance, silenceDistance);
            // Equal distances would make the divisor below zero.
            if (Mathf.Approximately(maximum, minimum))
                return 1f;

            float distance = Vector2.Distance(sourcePosition, listener.position);
            // Volume falls linearly from full to silent. With 2.5 and 13, a distance of 7.75 gives
            // (13 - 7.75) / 10.5 = 0.5. Closer than 2.5 clamps to 1, and beyond 13 clamps to 0.
            return Mathf.Clamp01((maximum - distance) / (maximum - minimum));
        }

        private Transform GetListenerTransform()
        {
            if (listenerTransform != null)
                return listenerTransform;

            // The scene search runs only while no listener is cached. A destroyed listener
            // compares equal to null, which triggers a new search.
            AudioListener listener = FindAnyObjectByType<AudioListener>();
            if (listener != null)
                listenerTransform = listener.transform;
            return listenerTransform;
        }

        private bool IsMovementLocked()
        {
            return playerController != null && playerController.IsMovementLocked;
        }
    }
}
