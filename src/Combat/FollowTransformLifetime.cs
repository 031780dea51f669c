using UnityEngine;

namespace TopDown.Combat
{
    // Keeps a spawned effect (slash VFX, impact burst) glued to its target
    // until its own lifetime elapses or the target is gone, then destroys
    // itself. A plain world-space script (transform.position =
    // target.position + offset) that works regardless of what the parent is.
    public class FollowTransformLifetime : MonoBehaviour
    {
        [SerializeField]
        private Transform target;

        [SerializeField]
        private Vector3 offset;

        [SerializeField]
        private bool followRotation;

        [SerializeField]
        private float lifetime = 0.8f;

        private float destroyAtTime;

        public void Initialize(Transform followTarget, Vector3 followOffset, float duration, bool shouldFollowRotation = false)
        {
            target = followTarget;
            offset = followOffset;
            followRotation = shouldFollowRotation;
            // Floor keeps the effect alive for at least one hundredth of a second.
            lifetime = Mathf.Max(0.01f, duration);
            destroyAtTime = Time.time + lifetime;
            // Snaps to the target at once, so the first rendered frame is not at the spawn point.
            FollowTarget();
        }

        private void Awake()
        {
            // Deadline for instances never initialized by code. Initialize replaces it.
            destroyAtTime = Time.time + Mathf.Max(0.01f, lifetime);
        }

        private void LateUpdate()
        {
            // LateUpdate runs after the target's own movement this frame. A destroyed target ends
            // the effect immediately.
            if (Time.time >= destroyAtTime || target == null)
            {
                Destroy(gameObject);
                return;
            }

            FollowTarget();
        }

        private void FollowTarget()
        {
            if (target == null)
            {
                return;
            }

            transform.position = target.position + offset;

            if (followRotation)
            {
                transform.rotation = target.rotation;
            }
        }
    }
}
