/*
 * Outlines a character sprite only where stencil occluders cover it. Awake finds the body
 * SpriteRenderer, optionally swaps its material for a shared one writing stencil ref 1, then
 * builds a child renderer with its own outline material; if no body is found or the outline shader
 * is missing, the component disables itself. Each LateUpdate copies sprite, flip and visibility
 * from the body to the child so the outline follows animation. OnDestroy removes the child object
 * and its material instance.
 */
using UnityEngine;

namespace TopDown.Core
{
    /// <summary>
    /// Outlines this object's visible sprite only where an OcclusionStencilOccluder hides it.
    /// A child copy of the sprite is drawn slightly larger in the outline color with the
    /// occluded-material shader, which passes (colored edge + cutout silhouette) where an
    /// occluder has already written stencil ref 2 during the depth-only pass, and discards
    /// itself elsewhere (body draws first and writes stencil ref 1 to protect its own edge).
    /// Remove the component to remove the outline entirely.
    /// </summary>
    public class OccludedOutline : MonoBehaviour
    {
        /// <summary>
        /// Resolved with Shader.Find at runtime; the stencil shader is the same one
        /// OcclusionStencilOccluder uses, but with ref 1 instead of 2.
        /// </summary>
        private const string CharacterStencilShaderName = "TopDown/SpriteStencilWrite";
        private const string OutlineShaderName = "TopDown/SpriteOccludedOutline";
        /// <summary>
        /// Matched as a substring of the body's shader name to detect bodies whose own shader
        /// already writes the stencil.
        /// </summary>
        private const string PaletteSwapShaderKeyword = "PaletteSwap";

        [SerializeField] private Color outlineColor = Color.white;
        [Range(0f, 1f)]
        [SerializeField] private float alphaCutoff = 0.1f;
        [Tooltip("Outline thickness in texels of the sprite (1 = one pixel-art pixel).")]
        [SerializeField] private float outlineTexels = 1f;
        [Tooltip("Sorting order of the outline copy. Must be above every prop (props Y-sort around ~10000).")]
        [SerializeField] private int outlineSortingOrder = 30000;
        [Tooltip("Swap the body material to one that writes stencil Ref 1 so the visible body rejects the outline. Palette-swap bodies already write it from their own shader.")]
        [SerializeField] private bool markBodyAsStencilSource = true;
        [Tooltip("Character body renderer. Auto-resolved from this object (or children) when empty.")]
        [SerializeField] private SpriteRenderer bodyRenderer;

        /// <summary>
        /// One material shared by every body that uses this component, created on first need;
        /// ResetStatics clears it so it is recreated when the domain is not reloaded between play
        /// sessions.
        /// </summary>
        private static Material sharedCharacterStencilMaterial;
        private SpriteRenderer outlineRenderer;
        /// <summary>
        /// Per-instance material, so SetOutlineColor affects only this outline; OnDestroy frees it.
        /// </summary>
        private Material outlineMaterial;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            sharedCharacterStencilMaterial = null;
        }

        private void Awake()
        {
            // Checks this object first, then falls back to the first SpriteRenderer found in its
            // hierarchy.
            if (bodyRenderer == null && !TryGetComponent(out bodyRenderer))
            {
                bodyRenderer = GetComponentInChildren<SpriteRenderer>();
            }

            if (bodyRenderer == null)
            {
                // With no body there is nothing to copy, so LateUpdate is turned off.
                enabled = false;
                return;
            }

            if (markBodyAsStencilSource)
            {
                ApplyBodyStencilMaterial();
            }

            CreateOutlineRenderer();
        }

        private void OnDestroy()
        {
            if (outlineMaterial != null)
            {
                Destroy(outlineMaterial);
                outlineMaterial = null;
            }

            if (outlineRenderer != null)
            {
                Destroy(outlineRenderer.gameObject);
                outlineRenderer = null;
            }
        }

        private void ApplyBodyStencilMaterial()
        {
            Material existing = bodyRenderer.sharedMaterial;
            // Palette-swap shaders already write Ref 1; other shaders get the stencil source too.
            if (existing != null && existing.shader != null && existing.shader.name.Contains(PaletteSwapShaderKeyword))
            {
                return;
            }

            if (sharedCharacterStencilMaterial == null)
            {
                Shader shader = Shader.Find(CharacterStencilShaderName);
                if (shader == null)
                {
                    Debug.LogWarning($"{nameof(OccludedOutline)}: shader '{CharacterStencilShaderName}' not found.", this);
                    return;
                }

                sharedCharacterStencilMaterial = new Material(shader);
                // Ref 1 marks the body's own pixels so the outline pass rejects them.
                sharedCharacterStencilMaterial.SetFloat("_StencilRef", 1f);
            }

            // Replaces whatever non-palette-swap material the body had.
            bodyRenderer.sharedMaterial = sharedCharacterStencilMaterial;
        }

        private void CreateOutlineRenderer()
        {
            Shader shader = Shader.Find(OutlineShaderName);
            if (shader == null)
            {
                Debug.LogWarning($"{nameof(OccludedOutline)}: shader '{OutlineShaderName}' not found.", this);
                enabled = false;
                return;
            }

            outlineMaterial = new Material(shader);
            outlineMaterial.SetColor("_OutlineColor", outlineColor);
            outlineMaterial.SetFloat("_AlphaCutoff", alphaCutoff);
            // The 0.01 floor keeps a zero or negative thickness from reaching the shader.
            outlineMaterial.SetFloat("_OutlineTexels", Mathf.Max(0.01f, outlineTexels));

            var outlineObject = new GameObject("Occlusion Outline");
            // Identity local transform under the body, so the copy follows its position, rotation
            // and scale.
            outlineObject.transform.SetParent(bodyRenderer.transform, false);
            outlineObject.transform.localPosition = Vector3.zero;
            outlineObject.transform.localRotation = Quaternion.identity;
            outlineObject.transform.localScale = Vector3.one;

            outlineRenderer = outlineObject.AddComponent<SpriteRenderer>();
            outlineRenderer.sharedMaterial = outlineMaterial;
            outlineRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
            // Copies the body's sorting layer but uses a fixed order, so the copy draws above
            // props in that layer.
            outlineRenderer.sortingOrder = outlineSortingOrder;
            SyncWithBody();
        }

        private void LateUpdate()
        {
            SyncWithBody();
        }

        private void SyncWithBody()
        {
            if (outlineRenderer == null || bodyRenderer == null)
            {
                return;
            }

            // Hidden whenever the body is hidden or has no sprite.
            outlineRenderer.enabled = bodyRenderer.enabled && bodyRenderer.sprite != null;
            outlineRenderer.sprite = bodyRenderer.sprite;
            outlineRenderer.flipX = bodyRenderer.flipX;
            outlineRenderer.flipY = bodyRenderer.flipY;
        }

        /// <summary>
        /// Stores the color and pushes it to the live material if one exists; before Awake only the
        /// stored value changes, and CreateOutlineRenderer applies it later.
        /// </summary>
        public void SetOutlineColor(Color color)
        {
            outlineColor = color;
            if (outlineMaterial != null)
            {
                outlineMaterial.SetColor("_OutlineColor", color);
            }
        }
    }
}
