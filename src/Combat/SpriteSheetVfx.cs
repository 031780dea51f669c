using UnityEngine;
namespace TopDown.Combat
{
    /// <summary>
    /// Plays a sequence of sprite frames on a SpriteRenderer at a constant framerate,
    /// then destroys its own GameObject or returns it to the VFX pool. Can use unscaled time so it
    /// plays even while hit-stop is active.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public class SpriteSheetVfx : MonoBehaviour
    {
        [SerializeField] private Sprite[] frames;
        [SerializeField] private float framesPerSecond = 16f;
        [Tooltip("Play at real time so hit-stop / slow-motion doesn't freeze the splat. Leave off to make VFX respect slow-mo.")]
        [SerializeField] private bool useUnscaledTime = true;
        [Tooltip("Randomly mirror horizontally on spawn for cheap variety between instances.")]
        [SerializeField] private bool randomFlipX = true;
        [SerializeField] private bool loop;

        private SpriteRenderer spriteRenderer;
        private PooledVfxHandle poolHandle;
        private bool poolHandleResolved;
        private float frameTimer;
        private int frameIndex;
        private bool finished;

        private void Awake() => spriteRenderer = GetComponent<SpriteRenderer>();

        private void OnEnable()
        {
            frameIndex = 0;
            frameTimer = 0f;
            finished = false;
            if (randomFlipX && spriteRenderer != null)
                spriteRenderer.flipX = Random.value < 0.5f;
            if (spriteRenderer != null && frames != null && frames.Length > 0)
                spriteRenderer.sprite = frames[0];
            // poolHandle is resolved lazily on first finish — VfxPool.Spawn may add it
            // after the freshly instantiated object has already been enabled.
        }

        private void Update()
        {
            if (finished)
                return;

            // With no frames or no renderer there is nothing to animate, so the effect ends
            // immediately instead of lingering.
            if (frames == null || frames.Length == 0 || spriteRenderer == null)
            {
                Finish();
                return;
            }

            float fps = Mathf.Max(0.01f, framesPerSecond);
            float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            // frameTimer counts in frames. At 16 fps a 0.1 s frame adds 1.6, advances one frame
            // and keeps 0.6. A long hitch can skip several frames at once.
            frameTimer += dt * fps;

            int advance = Mathf.FloorToInt(frameTimer);
            if (advance <= 0)
                return;

            frameTimer -= advance;
            frameIndex += advance;

            if (frameIndex >= frames.Length)
            {
                if (loop)
                    frameIndex %= frames.Length;
                else
                {
                    // A non-looping sheet is left showing its last frame before being released.
                    spriteRenderer.sprite = frames[frames.Length - 1];
                    Finish();
                    return;
                }
            }

            spriteRenderer.sprite = frames[frameIndex];
        }

        private void Finish()
        {
            // Guard against a second Finish in the same lifetime despawning or destroying twice.
            if (finished)
                return;
            finished = true;
            // The handle lookup runs once and stays cached across pool reuses. OnEnable resets
            // finished, but not this flag.
            if (!poolHandleResolved)
            {
                TryGetComponent(out poolHandle);
                poolHandleResolved = true;
            }
            // Only instances created by VfxPool go back to a pool. Anything else is destroyed.
            if (poolHandle != null && poolHandle.IsPooled)
                VfxPool.Despawn(poolHandle);
            else
                Destroy(gameObject);
        }
    }
}
