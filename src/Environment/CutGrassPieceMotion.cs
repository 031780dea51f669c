/*
 * Moves one sprite fragment in two eased phases, then destroys it. In the first phase it rises and
 * slides out along a direction. In the second it drops while spinning and, optionally, fading.
 * Update does nothing until Initialize runs, and Initialize records the current position, rotation
 * and color as the starting state.
 */
using UnityEngine;

namespace TopDown.Environment
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class CutGrassPieceMotion : MonoBehaviour
    {
        private float hangDuration = 0.12f;
        private float fallDuration = 0.45f;
        private bool fadeOut = true;

        private SpriteRenderer spriteRenderer;
        private Vector3 startPosition;
        private Vector3 hangPosition;
        private Vector3 endPosition;
        private Quaternion startRotation;
        private Quaternion endRotation;
        private Color startColor;
        private float elapsed;
        private bool isInitialized;

        private void Awake()
        {
            TryGetComponent(out spriteRenderer);
        }

        public void Initialize(
            Vector2 slashDirection,
            float launchDistance,
            float liftHeight,
            float fallDistance,
            float spinDegrees,
            float newHangDuration,
            float newFallDuration,
            bool shouldFadeOut)
        {
            if (spriteRenderer == null)
            {
                TryGetComponent(out spriteRenderer);
            }

            // A zero-length slash direction falls back to straight up, so the piece still moves
            // out instead of only rising.
            Vector2 safeDirection = Mathf.Approximately(slashDirection.sqrMagnitude, 0f)
                ? Vector2.up
                : slashDirection.normalized;

            startPosition = transform.position;
            hangPosition = startPosition + (Vector3)(safeDirection * launchDistance) + Vector3.up * liftHeight;
            endPosition = hangPosition + Vector3.down * fallDistance;
            startRotation = transform.rotation;
            // The spin sign is positive unless x is below -0.01. A slash toward the left therefore
            // spins the piece the opposite way, while a vertical slash spins the same way as a
            // slash to the right.
            endRotation = startRotation * Quaternion.Euler(0f, 0f, spinDegrees * Mathf.Sign(safeDirection.x + 0.01f));
            startColor = spriteRenderer != null ? spriteRenderer.color : Color.white;
            // A floor of 0.01 keeps the phase-progress divisions in Update from dividing by zero.
            hangDuration = Mathf.Max(0.01f, newHangDuration);
            fallDuration = Mathf.Max(0.01f, newFallDuration);
            fadeOut = shouldFadeOut;
            elapsed = 0f;
            isInitialized = true;

            // With the defaults, removal comes at 0.12 + 0.45 + 0.05 = 0.62 s, just after the fall
            // has finished.
            Destroy(gameObject, hangDuration + fallDuration + 0.05f);
        }

        private void Update()
        {
            if (!isInitialized)
            {
                return;
            }

            elapsed += Time.deltaTime;
            // During the first phase only position changes; rotation and alpha stay at their start
            // values until the fall begins.
            if (elapsed <= hangDuration)
            {
                float hangT = Mathf.Clamp01(elapsed / hangDuration);
                transform.position = Vector3.Lerp(startPosition, hangPosition, Mathf.SmoothStep(0f, 1f, hangT));
                return;
            }

            float fallT = Mathf.Clamp01((elapsed - hangDuration) / fallDuration);
            float eased = Mathf.SmoothStep(0f, 1f, fallT);
            transform.position = Vector3.Lerp(hangPosition, endPosition, eased);
            transform.rotation = Quaternion.Slerp(startRotation, endRotation, eased);

            if (fadeOut && spriteRenderer != null)
            {
                Color color = startColor;
                // The fade uses the same eased fall value, so alpha reaches zero exactly when the
                // piece lands, while RGB keeps the captured start color.
                color.a = Mathf.Lerp(startColor.a, 0f, eased);
                spriteRenderer.color = color;
            }
        }
    }
}
