using UnityEngine;

namespace TopDown.Core
{
    /// <summary>
    /// Publishes this object's 2D collider world bounds to <see cref="PlayArea"/> so enemies and the
    /// player stay inside the designated room. Use an axis-aligned (no rotation) 2D collider.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayAreaBounds : MonoBehaviour
    {
        [Tooltip("Collider whose world bounds define the play area. Defaults to the collider on this object.")]
        [SerializeField] private Collider2D boundsCollider;

        private void Awake()
        {
            if (boundsCollider == null)
            {
                // Falls back to a Collider2D on this object. If there is none, Publish does
                // nothing.
                TryGetComponent(out boundsCollider);
            }
        }

        private void OnEnable()
        {
            Publish();
        }

        /// <summary>
        /// Publishes again on Start. SetBounds overwrites the previous rectangle, so repeated calls
        /// are harmless.
        /// </summary>
        private void Start()
        {
            Publish();
        }

        private void Publish()
        {
            if (boundsCollider == null)
            {
                return;
            }

            // Bounds reflects current transform; for a static level collider this is stable.
            PlayArea.SetBounds(boundsCollider.bounds);
        }
    }
}
