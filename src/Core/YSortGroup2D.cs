/*
 * Gives a whole group of child sprites a draw order based on the Y position of one anchor. The
 * children keep their original order relative to each other. Initialize collects the child
 * SpriteRenderers once, sorts them by their starting layer and order, and gives each an index
 * offset. ApplySorting moves every child onto one target layer and sets each order to a base taken
 * from the anchor's Y plus that offset. The update mode chooses between reapplying every
 * LateUpdate, only when the anchor moves, or only when ApplySorting is called from outside.
 */
using UnityEngine;

namespace TopDown.Core
{
    public class YSortGroup2D : MonoBehaviour
    {
        private enum UpdateMode
        {
            LateUpdate,
            /// <summary>
            /// Reapplies only after the anchor has moved at least 0.001 units.
            /// </summary>
            WhenMoved,
            /// <summary>
            /// The component never reapplies by itself after Awake and OnEnable, so other code has
            /// to call ApplySorting.
            /// </summary>
            Manual
        }

        [SerializeField]
        [Tooltip("Transform whose Y drives sorting. Defaults to this object's transform (place it at the base of the prop).")]
        private Transform sortingAnchor;

        [SerializeField]
        [Tooltip("Added to the anchor Y before computing the order. Use to fine-tune the ground contact point.")]
        private float anchorYOffset;

        [SerializeField]
        private int orderScale = 100;

        [SerializeField]
        private int orderOffset = 10000;

        [SerializeField]
        [Tooltip("All child sprites are moved onto this sorting layer so they interleave with characters.")]
        private string targetSortingLayer = "Default";

        [SerializeField]
        private bool includeInactiveRenderers = true;

        [SerializeField]
        private UpdateMode updateMode = UpdateMode.LateUpdate;

        private SpriteRenderer[] sortedRenderers;
        /// <summary>
        /// Each child's offset from the base order, which is its index in the stable sorted list.
        /// </summary>
        private int[] relativeOrders;
        private int targetLayerId;
        private Vector3 lastAnchorPosition;
        private bool hasLastAnchorPosition;
        /// <summary>
        /// Stays false when no renderers were found, so each later ApplySorting searches the
        /// children again.
        /// </summary>
        private bool initialized;

        private void Awake()
        {
            Initialize();
            ApplySorting(force: true);
        }

        private void OnEnable()
        {
            ApplySorting(force: true);
        }

        private void LateUpdate()
        {
            if (updateMode == UpdateMode.Manual)
            {
                return;
            }

            ApplySorting(force: updateMode == UpdateMode.LateUpdate);
        }

        private void OnValidate()
        {
            // Forces a rebuild so that changes made in the inspector to the layer or the renderer
            // options take effect right away.
            initialized = false;
            Initialize();
            ApplySorting(force: true);
        }

        private void Initialize()
        {
            if (initialized)
            {
                return;
            }

            targetLayerId = SortingLayer.NameToID(targetSortingLayer);

            // The child list is fixed after this runs, and sprites added later are not sorted
            // unless Initialize runs again.
            SpriteRenderer[] all = GetComponentsInChildren<SpriteRenderer>(includeInactiveRenderers);

            // Keep the authoring draw order between child sprites (OrderBy is stable).
            System.Collections.Generic.List<SpriteRenderer> ordered =
                new System.Collections.Generic.List<SpriteRenderer>(System.Linq.Enumerable.OrderBy(all, EffectiveKey));
            sortedRenderers = ordered.ToArray();

            relativeOrders = new int[sortedRenderers.Length];
            for (int i = 0; i < sortedRenderers.Length; i++)
            {
                relativeOrders[i] = i;
            }

            initialized = sortedRenderers.Length > 0;
        }

        // Effective draw key (sorting layer major, order minor) so ordering is
        // preserved even after every child is moved onto the same target layer.
        private static long EffectiveKey(SpriteRenderer renderer)
        {
            // A destroyed renderer sorts first and is skipped when sorting is applied.
            if (renderer == null)
            {
                return long.MinValue;
            }

            int layerValue = SortingLayer.GetLayerValueFromID(renderer.sortingLayerID);
            // For example, layer value 2 with order 5 gives 2000005. Orders must stay within about
            // ±1,000,000 for the layer to remain the main key.
            return (long)layerValue * 1000000L + renderer.sortingOrder;
        }

        public void ApplySorting(bool force = false)
        {
            if (!initialized)
            {
                Initialize();
            }

            if (sortedRenderers == null || sortedRenderers.Length == 0)
            {
                return;
            }

            Vector3 anchorPosition = sortingAnchor != null ? sortingAnchor.position : transform.position;

            // Skips the work when the anchor has moved less than 0.001 units since the last apply,
            // unless force is set.
            if (!force && hasLastAnchorPosition && (anchorPosition - lastAnchorPosition).sqrMagnitude < 0.000001f)
            {
                return;
            }

            // Lower world positions (smaller Y) get larger orders and therefore
            // draw in front. orderOffset keeps the values clear of other objects.
            int baseOrder = orderOffset - Mathf.RoundToInt((anchorPosition.y + anchorYOffset) * orderScale);

            for (int i = 0; i < sortedRenderers.Length; i++)
            {
                SpriteRenderer renderer = sortedRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                renderer.sortingLayerID = targetLayerId;
                renderer.sortingOrder = baseOrder + relativeOrders[i];
            }

            // Stored only after a successful apply, so WhenMoved compares against the last
            // position that was actually used.
            lastAnchorPosition = anchorPosition;
            hasLastAnchorPosition = true;
        }
    }
}
