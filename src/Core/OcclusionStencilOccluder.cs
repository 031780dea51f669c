using UnityEngine;
using UnityEngine.Rendering;

namespace TopDown.Core
{
    /// <summary>
    /// Area occluder for the stencil occluded outline. Writes Ref 2 on the depth-only pass for
    /// every SpriteRenderer down its hierarchy, so the hierarchy's own silhouette is excluded
    /// (a tree or car doesn't outline itself). The character draws later in the opaque queue,
    /// passes the stencil test where it's behind the occluder, and draws its outline.
    /// Bounded to the occluder's own area, so characters later than the occluder in Y-sort
    /// order stay unaffected. Remove the component to remove the outline from this object.
    /// </summary>
    public class OcclusionStencilOccluder : MonoBehaviour
    {
        private const string StencilShaderName = "TopDown/SpriteStencilWrite";

        [Tooltip("Child renderers whose name contains any of these words keep their material (ground shadows shouldn't trigger the outline; glow/fill overlays use special shaders, e.g. the rune pillar progress bar).")]
        [SerializeField] private string[] skipNamesContaining = { "shadow", "glow", "fill" };
        [SerializeField] private bool includeInactiveRenderers = true;

        private static Material sharedOccluderMaterial;

        /// <summary>
        /// Statics survive between play sessions when domain reload is disabled, so clearing here
        /// forces a fresh shader lookup instead of reusing the previous session's material.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            sharedOccluderMaterial = null;
        }

        private void Awake()
        {
            Material occluderMaterial = GetOccluderMaterial();
            if (occluderMaterial == null)
            {
                // Without the shader, every renderer keeps its own material and this object
                // triggers no outline.
                return;
            }

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(includeInactiveRenderers);
            foreach (SpriteRenderer spriteRenderer in renderers)
            {
                // Matching is a case-insensitive substring test, so "TreeShadow" is skipped by the
                // token "shadow".
                if (spriteRenderer == null || ShouldSkip(spriteRenderer.name))
                {
                    continue;
                }

                // The previous material is not kept.
                spriteRenderer.sharedMaterial = occluderMaterial;
            }
        }

        private bool ShouldSkip(string rendererName)
        {
            // A null list skips nothing, so every renderer gets the occluder material.
            if (skipNamesContaining == null)
            {
                return false;
            }

            for (int index = 0; index < skipNamesContaining.Length; index++)
            {
                string token = skipNamesContaining[index];
                // Null or empty tokens are ignored, since an empty token would match every name.
                if (!string.IsNullOrEmpty(token) && rendererName.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static Material GetOccluderMaterial()
        {
            if (sharedOccluderMaterial != null)
            {
                return sharedOccluderMaterial;
            }

            Shader shader = Shader.Find(StencilShaderName);
            if (shader == null)
            {
                Debug.LogWarning($"{nameof(OcclusionStencilOccluder)}: shader '{StencilShaderName}' not found.");
                return null;
            }

            // A single material is shared by every occluder, so any property set on it affects all
            // of them.
            sharedOccluderMaterial = new Material(shader);
            sharedOccluderMaterial.SetFloat("_StencilRef", 2f);
            return sharedOccluderMaterial;
        }
    }
}
