/*
 * Leaves a trail of fading copies behind a SpriteRenderer while emission is on. At a fixed
 * interval SpriteAfterImage copies the source's current sprite, flips, material, sorting and world
 * transform into a new unparented GameObject. Each copy carries an AfterImageGhost that fades its
 * alpha to zero and then destroys itself. New ghosts are paced by scaled time, while fading runs
 * on unscaled time.
 */
using UnityEngine;
namespace TopDown.Combat
{
    /// <summary>Spawns fading ghost copies of a sprite-based visual while emitting. No prefab needed — ghosts are created at runtime.</summary>
    public class SpriteAfterImage : MonoBehaviour
    {
        [Tooltip("Seconds between ghost snapshots while emitting.")]
        [SerializeField] private float spawnInterval = 0.045f;

        [Tooltip("How long each ghost takes to fade out.")]
        [SerializeField] private float fadeDuration = 0.32f;

        [Tooltip("Tint applied to ghosts. Alpha is the starting opacity.")]
        [SerializeField] private Color tint = new Color(0.55f, 0.35f, 1f, 0.65f);

        [Tooltip("Render ghosts behind the live sprite (negative) or in front (positive).")]
        [SerializeField] private int sortingOrderOffset = -1;

        [SerializeField] private SpriteRenderer source;

        private bool isEmitting;
        private float spawnTimer;

        public bool IsEmitting => isEmitting;

        private void Awake()
        {
            // Falls back to a SpriteRenderer on this object, then to one in the children; if none
            // is found, Update and SpawnGhost do nothing.
            if (source == null && !TryGetComponent(out source))
                source = GetComponentInChildren<SpriteRenderer>();
        }

        public void SetEmitting(bool emitting)
        {
            // Only the off-to-on transition spawns a ghost at once and restarts the timer, so
            // calling SetEmitting(true) every frame does not add extra ghosts.
            if (emitting && !isEmitting)
            {
                spawnTimer = 0f;
                SpawnGhost();
            }
            isEmitting = emitting;
        }

        private void Update()
        {
            if (!isEmitting || source == null)
                return;

            spawnTimer += Time.deltaTime;
            if (spawnTimer >= Mathf.Max(0.01f, spawnInterval))
            {
                // The timer is reset rather than reduced, so at most one ghost spawns per frame
                // and spare time is dropped: with a 0.045 s interval and 0.016 s frames, a ghost
                // appears every third frame, about 0.048 s apart.
                spawnTimer = 0f;
                SpawnGhost();
            }
        }

        private void SpawnGhost()
        {
            if (source == null || source.sprite == null)
                return;

            // The ghost has no parent, so it stays where the sprite was instead of following it.
            var go = new GameObject(source.gameObject.name + "_AfterImage");
            Transform t = go.transform;
            // Clone world transform regardless of hierarchy depth / flips.
            t.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            t.localScale = source.transform.lossyScale;

            SpriteRenderer copy = go.AddComponent<SpriteRenderer>();
            copy.sprite = source.sprite;
            copy.flipX = source.flipX;
            copy.flipY = source.flipY;
            copy.sharedMaterial = source.sharedMaterial;
            copy.sortingLayerID = source.sortingLayerID;
            copy.sortingOrder = source.sortingOrder + sortingOrderOffset;
            copy.color = tint;

            AfterImageGhost fade = go.AddComponent<AfterImageGhost>();
            fade.Initialize(tint, Mathf.Max(0.02f, fadeDuration));
        }
    }

    [RequireComponent(typeof(SpriteRenderer))]
    public class AfterImageGhost : MonoBehaviour
    {
        private SpriteRenderer ghostRenderer;
        private Color startColor;
        private float duration;
        private float elapsed;

        public void Initialize(Color color, float fadeDuration)
        {
            TryGetComponent(out ghostRenderer);
            startColor = color;
            duration = Mathf.Max(0.02f, fadeDuration);
            elapsed = 0f;
        }

        private void Update()
        {
            if (ghostRenderer == null)
            {
                Destroy(gameObject);
                return;
            }

            elapsed += Time.unscaledDeltaTime;
            // Example: a tint alpha of 0.65 and a 0.32 s duration give alpha 0.325 after 0.16 s,
            // and the ghost is destroyed once 0.32 s have passed.
            float progress = Mathf.Clamp01(elapsed / duration);
            Color c = startColor;
            c.a = Mathf.Lerp(startColor.a, 0f, progress);
            ghostRenderer.color = c;

            if (progress >= 1f)
                Destroy(gameObject);
        }
    }
}
