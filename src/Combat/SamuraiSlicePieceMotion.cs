/*
 * Moves a single slice piece from its spawn pose toward an offset pose over a set duration with
 * SmoothStep easing, while either driving a dissolve shader value or fading the renderer's alpha.
 * Initialize captures the start pose, so it must run after the object is positioned; Update does
 * nothing until it has run. The object schedules its own destruction, and OnDestroy frees the
 * runtime sprite, texture and materials given to Initialize.
 */
using UnityEngine;

namespace TopDown.Combat
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class SamuraiSlicePieceMotion : MonoBehaviour
    {
        private SpriteRenderer spriteRenderer;
        private Sprite generatedSprite;
        private Texture2D generatedTexture;
        private Material burnMaterial;
        private Material ownedMaterial;
        private Vector3 startPosition;
        private Vector3 targetPosition;
        private Quaternion startRotation;
        private Quaternion targetRotation;
        private Color startColor;
        private float duration = 0.7f;
        private float elapsed;
        private bool isInitialized;
        private bool fadeOut = true;
        private bool isBurning;

        // Cached shader property id (used when a kill uses the burn-away dissolve).
        private static readonly int DissolveAmountId = Shader.PropertyToID("_DissolveAmount");

        private void Awake()
        {
            TryGetComponent(out spriteRenderer);
        }

        public void Initialize(
            Vector3 moveOffset,
            float rotationDegrees,
            float lifetime,
            bool shouldFadeOut,
            Sprite runtimeSprite,
            Texture2D runtimeTexture = null,
            Material burnMaterialInstance = null,
            Material ownedMaterialInstance = null)
        {
            // Looks the renderer up again if Awake has not cached one.
            if (spriteRenderer == null)
            {
                TryGetComponent(out spriteRenderer);
            }

            generatedSprite = runtimeSprite;
            generatedTexture = runtimeTexture;
            burnMaterial = burnMaterialInstance;
            ownedMaterial = ownedMaterialInstance;
            isBurning = burnMaterial != null;
            // At least 0.01 seconds, so elapsed / duration in Update never divides by zero or a
            // negative.
            duration = Mathf.Max(0.01f, lifetime);
            fadeOut = shouldFadeOut;
            startPosition = transform.position;
            // moveOffset is added in world space, and rotationDegrees turns about Z relative to
            // the starting rotation.
            targetPosition = startPosition + moveOffset;
            startRotation = transform.rotation;
            targetRotation = startRotation * Quaternion.Euler(0f, 0f, rotationDegrees);
            startColor = spriteRenderer != null ? spriteRenderer.color : Color.white;
            elapsed = 0f;
            isInitialized = true;

            // Destruction is scheduled 0.05 seconds past the animation's end.
            Destroy(gameObject, duration + 0.05f);
        }

        private void Update()
        {
            if (!isInitialized)
            {
                return;
            }

            elapsed += Time.deltaTime;
            float normalizedTime = Mathf.Clamp01(elapsed / duration);
            float easedTime = Mathf.SmoothStep(0f, 1f, normalizedTime);
            transform.position = Vector3.Lerp(startPosition, targetPosition, easedTime);
            transform.rotation = Quaternion.Slerp(startRotation, targetRotation, easedTime);

            // The dissolve follows the linear normalized time, while position, rotation and fade
            // use the eased value.
            if (isBurning)
            {
                burnMaterial.SetFloat(DissolveAmountId, normalizedTime);
            }
            else if (fadeOut && spriteRenderer != null)
            {
                // Alpha runs from the value captured in Initialize down to 0, so any colour change
                // made to the renderer after Initialize is overwritten each frame.
                Color color = startColor;
                color.a = Mathf.Lerp(startColor.a, 0f, easedTime);
                spriteRenderer.color = color;
            }
        }

        /// <summary>
        /// Destroys each runtime object handed to Initialize that is still set.
        /// </summary>
        private void OnDestroy()
        {
            if (generatedSprite != null)
            {
                Destroy(generatedSprite);
            }

            if (generatedTexture != null)
            {
                Destroy(generatedTexture);
            }

            if (burnMaterial != null)
            {
                Destroy(burnMaterial);
            }

            // Avoid double-freeing the already-destroyed burn material.
            if (ownedMaterial != null && ownedMaterial != burnMaterial)
            {
                Destroy(ownedMaterial);
            }
        }
    }
}
