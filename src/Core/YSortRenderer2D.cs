/*
 * Sets one sprite's sorting order from the Y position of an anchor, so lower objects draw in front
 * of higher ones. It can also keep a ground shadow sprite a fixed number of steps behind the main
 * sprite on the same layer. The target renderer defaults to one on this GameObject. The shadow, if
 * none is assigned, is looked up once among the children by name. The update modes work as in the
 * group sorter: every LateUpdate, only after the anchor moves, or only when ApplySorting is
 * called.
 */
using UnityEngine;

namespace TopDown.Core
{
    public class YSortRenderer2D : MonoBehaviour
    {
        private enum UpdateMode
        {
            LateUpdate,
            WhenMoved,
            Manual
        }

        [SerializeField]
        private SpriteRenderer targetRenderer;

        [SerializeField]
        private Transform sortingAnchor;

        [SerializeField]
        private float anchorYOffset;

        [SerializeField]
        private int orderScale = 100;

        /// <summary>
        /// Defaults to 0, so orders are negative for anchors above Y = 0.
        /// </summary>
        [SerializeField]
        private int orderOffset;

        [Header("Ground Shadow")]
        [Tooltip("Optional flat ground shadow kept glued just behind the main sprite, so foliage " +
                 "behind the character also sorts behind the shadow. Auto-found from a child whose name contains 'shadow' when left empty.")]
        [SerializeField]
        private SpriteRenderer shadowRenderer;

        [SerializeField]
        private bool autoFindShadowChild = true;

        [Tooltip("How many sorting steps the shadow sits behind the main sprite (negative = behind).")]
        [SerializeField]
        private int shadowRelativeOrder = -1;

        [SerializeField]
        private UpdateMode updateMode = UpdateMode.LateUpdate;

        private Vector3 lastAnchorPosition;
        private bool hasLastAnchorPosition;
        /// <summary>
        /// Makes the child search for a shadow run at most once, so a shadow child added later is
        /// not picked up automatically.
        /// </summary>
        private bool shadowSearched;

        private void Awake()
        {
            CacheRenderer();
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
            CacheRenderer();
            ApplySorting(force: true);
        }

        /// <summary>
        /// Swapping the target does not clear the shadow, so the new target keeps the existing
        /// shadow unless it is the same renderer.
        /// </summary>
        public void SetTargetRenderer(SpriteRenderer newTargetRenderer, bool applyImmediately = true)
        {
            targetRenderer = newTargetRenderer;

            if (applyImmediately)
            {
                ApplySorting(force: true);
            }
        }

        public void SetSortingAnchor(Transform newSortingAnchor, bool applyImmediately = true)
        {
            sortingAnchor = newSortingAnchor;
            // Clears the stored position so that the first WhenMoved apply after a change is never
            // skipped as "not moved".
            hasLastAnchorPosition = false;

            if (applyImmediately)
            {
                ApplySorting(force: true);
            }
        }

        public void ApplySorting(bool force = false)
        {
            // Called every time so that a target cleared in the inspector or destroyed falls back
            // to a SpriteRenderer on this GameObject.
            CacheRenderer();

            if (targetRenderer == null)
            {
                return;
            }

            Vector3 anchorPosition = sortingAnchor != null ? sortingAnchor.position : transform.position;

            if (!force && hasLastAnchorPosition && (anchorPosition - lastAnchorPosition).sqrMagnitude < 0.000001f)
            {
                return;
            }

            // For example, anchor Y −1.2 with scale 100 and offset 0 gives a base order of 120,
            // and a shadow order of 119 with the default −1.
            int baseOrder = orderOffset - Mathf.RoundToInt((anchorPosition.y + anchorYOffset) * orderScale);
            targetRenderer.sortingOrder = baseOrder;

            CacheShadow();

            if (shadowRenderer != null && shadowRenderer != targetRenderer)
            {
                // The shadow is moved onto the main sprite's layer so the relative order compares
                // within one layer. The check above stops the target from also being treated as
                // its own shadow.
                shadowRenderer.sortingLayerID = targetRenderer.sortingLayerID;
                shadowRenderer.sortingOrder = baseOrder + shadowRelativeOrder;
            }

            lastAnchorPosition = anchorPosition;
            hasLastAnchorPosition = true;
        }

        private void CacheRenderer()
        {
            if (targetRenderer == null)
            {
                TryGetComponent(out targetRenderer);
            }
        }

        // Locate a flat shadow child whose name carries the keyword.
        private void CacheShadow()
        {
            if (shadowRenderer != null || !autoFindShadowChild || shadowSearched)
            {
                return;
            }

            shadowSearched = true;

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);

            for (int i = 0; i < renderers.Length; i++)
            {
                SpriteRenderer candidate = renderers[i];
                // Skips the target and any renderer on this GameObject, so only child objects can
                // be chosen as the shadow.
                if (candidate == null || candidate == targetRenderer || candidate.gameObject == gameObject)
                {
                    continue;
                }

                // The name match ignores case and takes the first match in GetComponentsInChildren
                // order, including inactive children.
                if (candidate.name.ToLowerInvariant().Contains("shadow"))
                {
                    shadowRenderer = candidate;
                    break;
                }
            }
        }
    }
}
