/*
 * Shows a progress value on a pillar's glow sprite by tinting the glow with emptyColor and
 * layering a generated overlay sprite above it, whose shader receives progress, colour, edge
 * softness and the sprite's vertical UV range through a property block. SetProgress clamps the
 * value and reruns each lazy setup step (finding the glow renderer, capturing its base pose,
 * creating the overlay and its material) before applying it, so it also works when called before
 * Awake. The overlay copies the glow's sprite and sorting settings on each update and draws one
 * sorting order above it.
 */
using UnityEngine;

namespace TopDown.Spawning
{
    public class RunePillarProgressView : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer glowRenderer;
        [SerializeField] private Transform glowTransform;
        [SerializeField] private bool quantizeProgress = true;
        /// <summary>
        /// Number of discrete fill levels when quantizeProgress is on; OnValidate keeps it at 1 or
        /// more.
        /// </summary>
        [SerializeField] private int progressSteps = 6;
        [SerializeField] private Color emptyColor = new Color(0.08f, 0.1f, 0.12f, 0.85f);
        [SerializeField] private Color activeColor = new Color(0f, 0.85f, 1f, 1f);
        [SerializeField] private Shader progressFillShader;
        [SerializeField] [Range(0.001f, 0.25f)] private float fillSoftness = 0.02f;
        [SerializeField] private bool disableOriginalGlowColorAnimation = true;

        private const string FillRendererName = "Glow Fill";
        /// <summary>
        /// IDs cached once for the property names written in ApplyProgress and SetSpriteUvRange.
        /// </summary>
        private static readonly int ProgressProperty = Shader.PropertyToID("_Progress");
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        private static readonly int FillSoftnessProperty = Shader.PropertyToID("_FillSoftness");
        private static readonly int FillUvBottomProperty = Shader.PropertyToID("_FillUvBottom");
        private static readonly int FillUvTopProperty = Shader.PropertyToID("_FillUvTop");

        private SpriteRenderer fillRenderer;
        private Material fillMaterial;
        private MaterialPropertyBlock fillPropertyBlock;
        private Vector3 baseGlowLocalPosition;
        private Vector3 baseGlowLocalScale = Vector3.one;
        /// <summary>
        /// Set once the glow's local position and scale are captured; ApplyProgress does nothing
        /// until then.
        /// </summary>
        private bool hasBasePose;
        private float currentProgress;

        private void Awake()
        {
            CacheGlowRenderer();
            CacheBasePose();
            EnsureFillRenderer();
            ApplyProgress();
        }

        private void OnValidate()
        {
            progressSteps = Mathf.Max(1, progressSteps);
            CacheGlowRenderer();
        }

        private void OnDestroy()
        {
            if (fillMaterial != null)
            {
                Destroy(fillMaterial);
            }
        }

        public void SetProgress(float progress)
        {
            // Clamped so quantization and the shader input stay within 0..1.
            currentProgress = Mathf.Clamp01(progress);
            // Each setup step returns early or reuses what it already found, so repeating them
            // here covers calls that arrive before Awake.
            CacheGlowRenderer();
            CacheBasePose();
            EnsureFillRenderer();
            ApplyProgress();
        }

        private void CacheGlowRenderer()
        {
            if (glowRenderer == null)
            {
                // Picks the first SpriteRenderer in the hierarchy, inactive ones included, whose
                // GameObject name contains "Glow"; with none found, the later steps are skipped.
                SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);

                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i].gameObject.name.Contains("Glow"))
                    {
                        glowRenderer = renderers[i];
                        break;
                    }
                }
            }

            if (glowRenderer != null && glowTransform == null)
            {
                glowTransform = glowRenderer.transform;
            }

            // Runs on every call, so a matching component on the glow object is turned off again
            // each time progress is applied.
            if (disableOriginalGlowColorAnimation && glowRenderer != null)
            {
                DisableGlowColorAnimation();
            }
        }

        private void DisableGlowColorAnimation()
        {
            MonoBehaviour[] behaviours = glowRenderer.GetComponents<MonoBehaviour>();

            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];

                // Matched by type name string, so any MonoBehaviour with that class name on the
                // glow object is disabled.
                if (behaviour != null && behaviour.GetType().Name == "SpriteColorAnimation")
                {
                    behaviour.enabled = false;
                }
            }
        }

        private void CacheBasePose()
        {
            // The pose is captured only once; ApplyProgress restores these values, undoing later
            // moves or rescales of the glow transform.
            if (hasBasePose || glowTransform == null)
            {
                return;
            }

            baseGlowLocalPosition = glowTransform.localPosition;
            baseGlowLocalScale = glowTransform.localScale;
            hasBasePose = true;
        }

        private void EnsureFillRenderer()
        {
            if (glowRenderer == null || glowTransform == null)
            {
                return;
            }

            if (fillRenderer == null)
            {
                // Reuses an existing child with the overlay name before creating one, so repeated
                // calls or an overlay saved in the hierarchy add no duplicates.
                Transform fillTransform = glowTransform.Find(FillRendererName);

                if (fillTransform != null)
                {
                    fillRenderer = fillTransform.GetComponent<SpriteRenderer>();
                }
            }

            if (fillRenderer == null)
            {
                GameObject fillObject = new GameObject(FillRendererName);
                fillObject.transform.SetParent(glowTransform, false);
                fillObject.transform.localPosition = Vector3.zero;
                fillObject.transform.localRotation = Quaternion.identity;
                fillObject.transform.localScale = Vector3.one;
                fillRenderer = fillObject.AddComponent<SpriteRenderer>();
            }

            // Copied on every call so sprite or sorting changes on the glow carry over to the
            // overlay.
            CopyGlowRendererSettings();
            EnsureFillMaterial();
        }

        private void CopyGlowRendererSettings()
        {
            fillRenderer.sprite = glowRenderer.sprite;
            fillRenderer.flipX = glowRenderer.flipX;
            fillRenderer.flipY = glowRenderer.flipY;
            fillRenderer.drawMode = glowRenderer.drawMode;
            fillRenderer.size = glowRenderer.size;
            fillRenderer.maskInteraction = glowRenderer.maskInteraction;
            fillRenderer.spriteSortPoint = glowRenderer.spriteSortPoint;
            fillRenderer.sortingLayerID = glowRenderer.sortingLayerID;
            // One sorting order above the glow so the overlay draws on top of it.
            fillRenderer.sortingOrder = glowRenderer.sortingOrder + 1;
            fillRenderer.enabled = true;
        }

        private void EnsureFillMaterial()
        {
            if (fillMaterial != null)
            {
                return;
            }

            // Shader is chosen in order: the assigned field, a shader found by name, then
            // Sprites/Default.
            Shader shader = progressFillShader != null
                ? progressFillShader
                : Shader.Find("TopDown/Rune Progress Sprite");

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            // Created once and owned by this component; OnDestroy destroys it.
            fillMaterial = new Material(shader)
            {
                name = "Runtime Rune Progress Fill"
            };
            fillRenderer.sharedMaterial = fillMaterial;
        }

        private void ApplyProgress()
        {
            if (glowRenderer == null || glowTransform == null || !hasBasePose)
            {
                return;
            }

            float visibleProgress = GetVisibleProgress();

            glowTransform.localPosition = baseGlowLocalPosition;
            glowTransform.localScale = baseGlowLocalScale;

            glowRenderer.enabled = true;
            glowRenderer.color = emptyColor;

            if (fillRenderer == null)
            {
                return;
            }

            // The overlay is hidden entirely at zero visible progress.
            fillRenderer.enabled = visibleProgress > 0f;
            fillRenderer.color = activeColor;

            if (fillPropertyBlock == null)
            {
                fillPropertyBlock = new MaterialPropertyBlock();
            }

            // Reading the existing block first keeps any other per-renderer properties already set
            // on the overlay.
            fillRenderer.GetPropertyBlock(fillPropertyBlock);
            fillPropertyBlock.SetFloat(ProgressProperty, visibleProgress);
            fillPropertyBlock.SetColor(ColorProperty, activeColor);
            fillPropertyBlock.SetFloat(FillSoftnessProperty, fillSoftness);
            SetSpriteUvRange(fillPropertyBlock);
            fillRenderer.SetPropertyBlock(fillPropertyBlock);
        }

        private float GetVisibleProgress()
        {
            if (!quantizeProgress)
            {
                return currentProgress;
            }

            // Rounds up so any positive progress lights at least one step. Example: with 6 steps,
            // 0.2 gives ceil(1.2) = 2, shown as 0.333; exactly 0 stays 0 and 1 stays 1.
            return currentProgress <= 0f
                ? 0f
                : Mathf.Ceil(currentProgress * progressSteps) / progressSteps;
        }

        private void SetSpriteUvRange(MaterialPropertyBlock propertyBlock)
        {
            Sprite sprite = glowRenderer.sprite;

            if (sprite == null || sprite.texture == null)
            {
                // Without a sprite or texture the full 0..1 range is passed.
                propertyBlock.SetFloat(FillUvBottomProperty, 0f);
                propertyBlock.SetFloat(FillUvTopProperty, 1f);
                return;
            }

            // Match the base sprite UV slice using the source texture height.
            int textureHeight = sprite.texture.height;
            Rect uv = sprite.textureRect;
            // Example: a sprite rect from y 64 to 128 in a texture 256 pixels high passes 0.25 and
            // 0.5, so the fill spans only the sprite's own slice of the texture.
            propertyBlock.SetFloat(FillUvBottomProperty, uv.yMin / textureHeight);
            propertyBlock.SetFloat(FillUvTopProperty, uv.yMax / textureHeight);
        }
    }
}
