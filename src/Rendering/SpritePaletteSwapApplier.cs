using UnityEngine;

namespace TopDown.Rendering
{
    /// <summary>
    /// Per-instance hue replacement override.
    /// Lets each enemy copy of the same prefab pick its own palette swap (a blue
    /// source replaced with red, another with green, etc.) using a single shared
    /// material and a <see cref="MaterialPropertyBlock"/>, so adding new colors
    /// doesn't multiply material assets in the project.
    ///
    /// Requirements:
    /// <list type="bullet">
    /// <item>The object has a <c>SpriteRenderer</c> using a shader that reads the
    /// hue replacement properties (<c>_SourceHue</c>, <c>_TargetHue</c>, ...).</item>
    /// </list>
    ///
    /// Edit parameters here in the editor to see live changes (the script runs
    /// in edit mode via <c>OnValidate</c>). Different enemies on the same prefab
    /// each get their own property block, so changing one doesn't bleed to the
    /// others.
    /// </summary>
    public class SpritePaletteSwapApplier : MonoBehaviour
    {
        /// <summary>
        /// IDs are cached once per type. The strings must match the shader's property names
        /// exactly, or the values never reach the shader.
        /// </summary>
        private static readonly int SourceHueId            = Shader.PropertyToID("_SourceHue");
        private static readonly int SourceHueRangeId       = Shader.PropertyToID("_SourceHueRange");
        private static readonly int TargetHueId            = Shader.PropertyToID("_TargetHue");
        private static readonly int HueFalloffId           = Shader.PropertyToID("_HueFalloff");
        private static readonly int MinSaturationId        = Shader.PropertyToID("_MinSaturation");
        private static readonly int TargetSatGainId        = Shader.PropertyToID("_TargetSatGain");
        private static readonly int TargetValGainId        = Shader.PropertyToID("_TargetValGain");

        [Header("Source (the color you want to replace)")]
        [Tooltip("Hue in 0..1 (0.66 = blue, 0.0 = red, 0.33 = green, 0.08 = orange).")]
        [SerializeField, Range(0f, 1f)] private float sourceHue = 0.66f;
        /// <summary>
        /// With the defaults (0.66, 0.10) the replaced window spans about 0.56 to 0.76.
        /// </summary>
        [Tooltip("Half-width of the hue window to replace. Larger = catches more hues around the source.")]
        [SerializeField, Range(0f, 0.5f)] private float sourceHueRange = 0.10f;

        [Header("Target (the replacement hue)")]
        [SerializeField, Range(0f, 1f)] private float targetHue = 0f;
        [Tooltip("Edge softness so the swap doesn't show a hard seam on anti-aliased outlines.")]
        [SerializeField, Range(0f, 0.5f)] private float hueFalloff = 0.04f;

        [Header("Filter")]
        [Tooltip("Saturation below this is ignored, so greys/white/black stay untouched.")]
        [SerializeField, Range(0f, 1f)] private float minSaturation = 0.3f;

        [Header("Target intensity (optional)")]
        [Tooltip("Multiplies the replaced color's saturation. >1 makes the new hue more vivid. 1 = keep original.")]
        [SerializeField, Range(0f, 3f)] private float targetSaturationGain = 1f;
        [Tooltip("Multiplies the replaced color's brightness. >1 lifts dark source colors (e.g. dark navy -> bright red). 1 = keep original.")]
        [SerializeField, Range(0f, 3f)] private float targetValueGain = 1f;

        private MaterialPropertyBlock block;
        private SpriteRenderer spriteRenderer;

        private void Awake()
        {
            // Without a SpriteRenderer the block is never created, so every later Apply call does
            // nothing.
            if (!TryGetComponent(out spriteRenderer))
            {
                Debug.LogWarning($"[{nameof(SpritePaletteSwapApplier)}] No SpriteRenderer on {gameObject.name}.", this);
                return;
            }

            block = new MaterialPropertyBlock();
            Apply();
        }

        public void Apply()
        {
            // Apply is public and may be called before Awake or after Awake found no renderer; in
            // both cases it silently writes nothing.
            if (spriteRenderer == null || block == null)
            {
                return;
            }

            // Reads the renderer's current block first, because SetPropertyBlock replaces the
            // whole block and would otherwise drop properties that other code set on this
            // renderer.
            spriteRenderer.GetPropertyBlock(block);
            block.SetFloat(SourceHueId, sourceHue);
            block.SetFloat(SourceHueRangeId, sourceHueRange);
            block.SetFloat(TargetHueId, targetHue);
            block.SetFloat(HueFalloffId, hueFalloff);
            block.SetFloat(MinSaturationId, minSaturation);
            block.SetFloat(TargetSatGainId, targetSaturationGain);
            block.SetFloat(TargetValGainId, targetValueGain);
            spriteRenderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// During play, inspector edits are not pushed automatically; call Apply to see them.
        /// </summary>
        private void OnValidate()
        {
            // Inspector edits don't go through Awake, so refresh the block here.
            // Only done outside play mode.
            if (Application.isPlaying)
            {
                return;
            }

            if (!TryGetComponent(out spriteRenderer))
            {
                return;
            }

            // Awake does not run in edit mode, so the block is created lazily here.
            if (block == null) block = new MaterialPropertyBlock();
            Apply();
        }
    }
}
