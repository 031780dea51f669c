/*
 * Keeps one blood decal on the ground for a limited time and then removes it. Initialize sets the
 * timing and colours and starts one coroutine that runs in order: an optional hidden delay, a
 * colour shift from fresh to dried, a hold, and an alpha fade, after which the GameObject is
 * destroyed. Disabling or destroying the component stops that coroutine. If the renderer has no
 * sprite, every instance shares one soft round sprite that is built in code the first time it is
 * needed.
 */
using System.Collections;
using UnityEngine;

namespace TopDown.Combat
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class BloodGroundDecal : MonoBehaviour
    {
        /// <summary>
        /// Width and height in pixels of the fallback texture. It is also the sprite's
        /// pixels-per-unit, so the fallback sprite spans one world unit at scale 1.
        /// </summary>
        private const int FallbackTextureSize = 48;
        /// <summary>
        /// Shared by all decals and built once by GetFallbackSprite.
        /// </summary>
        private static Sprite fallbackSprite;

        [SerializeField]
        private SpriteRenderer spriteRenderer;

        [SerializeField]
        private float lifetimeSeconds = 16f;

        [SerializeField]
        private float fadeDurationSeconds = 3f;

        /// <summary>
        /// Handle to the running LifetimeRoutine, kept so that it can be stopped before a restart
        /// or on disable.
        /// </summary>
        private Coroutine lifetimeRoutine;
        private Color baseColor;
        private Color driedColor;
        /// <summary>
        /// Share of the visible time, from 0 to 1, spent blending from the fresh colour to the
        /// dried colour.
        /// </summary>
        private float dryFraction;
        private float appearDelaySeconds;

        private void Awake()
        {
            CacheRenderer();
            EnsureFallbackSprite();
            // Used only when Initialize never runs, because Initialize overwrites it.
            baseColor = spriteRenderer.color;
        }

        private void OnDisable()
        {
            StopLifetimeRoutine();
        }

        private void OnDestroy()
        {
            StopLifetimeRoutine();
        }

        public void Initialize(float lifetime, float fadeDuration, Color color, int sortingOrder)
        {
            // Passes the same colour as fresh and dried with a zero dry fraction, so the decal
            // never changes tint and only fades.
            Initialize(lifetime, fadeDuration, color, color, 0f, sortingOrder, 0f);
        }

        public void Initialize(
            float lifetime,
            float fadeDuration,
            Color freshColor,
            Color targetDriedColor,
            float dryOverLifeFraction,
            int sortingOrder,
            float appearDelay)
        {
            // Repeats Awake's setup because Awake does not run on an inactive instance, which
            // could leave the renderer and sprite unset here.
            CacheRenderer();
            EnsureFallbackSprite();

            // Lifetime is at least 0.1 s, and the fade cannot be longer than the lifetime, so
            // lifetime minus fade is never negative.
            lifetimeSeconds = Mathf.Max(0.1f, lifetime);
            fadeDurationSeconds = Mathf.Clamp(fadeDuration, 0f, lifetimeSeconds);
            baseColor = freshColor;
            driedColor = targetDriedColor;
            dryFraction = Mathf.Clamp01(dryOverLifeFraction);
            appearDelaySeconds = Mathf.Max(0f, appearDelay);

            spriteRenderer.color = freshColor;
            spriteRenderer.sortingOrder = sortingOrder;
            // A delayed decal starts hidden, and LifetimeRoutine turns it on once the delay has
            // passed.
            spriteRenderer.enabled = appearDelaySeconds <= 0f;

            // Stops any routine that is already running, so a second Initialize call restarts the
            // timeline instead of running two routines together.
            StopLifetimeRoutine();
            lifetimeRoutine = StartCoroutine(LifetimeRoutine());
        }

        private void CacheRenderer()
        {
            if (spriteRenderer == null)
            {
                TryGetComponent(out spriteRenderer);
            }
        }

        private void EnsureFallbackSprite()
        {
            if (spriteRenderer == null || spriteRenderer.sprite != null)
            {
                return;
            }

            spriteRenderer.sprite = GetFallbackSprite();
        }

        private IEnumerator LifetimeRoutine()
        {
            // The delay comes before the lifetime, so the object lives for delay plus lifetime in
            // total.
            if (appearDelaySeconds > 0f)
            {
                yield return new WaitForSeconds(appearDelaySeconds);
                spriteRenderer.enabled = true;
            }

            // Worked example: lifetime 16, fade 3, dry fraction 0.5 gives 13 s visible, 6.5 s
            // drying, 6.5 s held and a 3 s fade.
            float visibleDuration = Mathf.Max(0f, lifetimeSeconds - fadeDurationSeconds);
            float dryDuration = visibleDuration * dryFraction;
            // Keeps the last colour reached while drying, so the fade starts from that tint rather
            // than from the fresh colour.
            Color settledColor = baseColor;

            if (dryDuration > 0f)
            {
                float elapsedDrying = 0f;
                while (elapsedDrying < dryDuration)
                {
                    elapsedDrying += Time.deltaTime;
                    // Clamped because the last frame can push elapsed past dryDuration, and
                    // SmoothStep eases the colour change at both ends.
                    float dryProgress = Mathf.Clamp01(elapsedDrying / dryDuration);
                    settledColor = Color.Lerp(baseColor, driedColor, Mathf.SmoothStep(0f, 1f, dryProgress));
                    spriteRenderer.color = settledColor;
                    yield return null;
                }
            }

            float holdDuration = visibleDuration - dryDuration;
            if (holdDuration > 0f)
            {
                yield return new WaitForSeconds(holdDuration);
            }

            float elapsed = 0f;
            while (elapsed < fadeDurationSeconds)
            {
                elapsed += Time.deltaTime;
                // Only the alpha of the settled colour is scaled down, so the tint stays the same
                // while the decal disappears.
                float progress = fadeDurationSeconds <= 0f ? 1f : Mathf.Clamp01(elapsed / fadeDurationSeconds);
                Color color = settledColor;
                color.a *= 1f - progress;
                spriteRenderer.color = color;
                yield return null;
            }

            // Reached only when the routine finishes, which removes the whole decal object.
            Destroy(gameObject);
        }

        private void StopLifetimeRoutine()
        {
            if (lifetimeRoutine == null)
            {
                return;
            }

            StopCoroutine(lifetimeRoutine);
            lifetimeRoutine = null;
        }

        private static Sprite GetFallbackSprite()
        {
            if (fallbackSprite != null)
            {
                return fallbackSprite;
            }

            // Creates the shared fallback texture. Bilinear filtering and clamped edges soften the
            // blob outline.
            Texture2D texture = new Texture2D(FallbackTextureSize, FallbackTextureSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            // The centre sits between the two middle pixels (23.5 for size 48), so the blob is
            // symmetric.
            Vector2 center = new Vector2(FallbackTextureSize * 0.5f - 0.5f, FallbackTextureSize * 0.5f - 0.5f);

            for (int y = 0; y < FallbackTextureSize; y++)
            {
                for (int x = 0; x < FallbackTextureSize; x++)
                {
                    // Distance is normalised so that 1 means the texture edge.
                    float distance = Vector2.Distance(new Vector2(x, y), center) / (FallbackTextureSize * 0.5f);
                    // A small sine term of up to ±0.08 makes the outline uneven instead of a
                    // perfect circle.
                    float wobble = Mathf.Sin(x * 0.73f + y * 1.37f) * 0.08f;
                    // Pixels fully opaque out to a normalised distance of 0.55 and fully
                    // transparent beyond 0.83 (0.55 + 0.28), with a SmoothStep ramp in between.
                    float mask = 1f - Mathf.Clamp01((distance + wobble - 0.55f) / 0.28f);
                    float alpha = Mathf.SmoothStep(0f, 1f, mask);

                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            // Uploads the pixels set above to the GPU. Sprite.Create then uses the whole texture
            // with a centred pivot.
            texture.Apply();
            fallbackSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, FallbackTextureSize, FallbackTextureSize),
                new Vector2(0.5f, 0.5f),
                FallbackTextureSize);
            fallbackSprite.name = "Runtime Blood Ground Decal";

            return fallbackSprite;
        }
    }
}
