using UnityEngine;

namespace TopDown.Combat
{
    // Drives one severed body part as a fake "thrown in the air":
    //   * Flight: the part travels across the ground while a separate height
    //     value rises and falls under gravity (two-variable separation — the
    //     only way to get a real arc in a top-down game). Its pixels are drawn
    //     at ground position + height, so it visibly sails over the battlefield.
    //   * Landing: it hits the floor, may bounce once on a hard landing, then rests.
    //   * While flying it drips blood behind it (a visible trail), and once
    //     resting it fades out and destroys itself.
    // Depth ordering (drawn above/below other world sprites) is recomputed
    // every frame from the ground position, relative to the part's own spawn
    // position as a baseline.
    public class DismemberedPart : MonoBehaviour
    {
        // 1 world unit = 100 sorting order steps.
        private const int SortingOrderScale = 100;

        // Trail droplets stop spawning once the part is basically back down —
        // keeps landed parts tidy instead of carpeting the floor.
        private const float TrailMinHeight = 0.04f;

        /// <summary>
        /// Created lazily on first use and shared by every part and droplet, never per instance.
        /// </summary>
        private static Sprite sharedDropletSprite;

        private SpriteRenderer partRenderer;
        private int baseSortingOrder;
        /// <summary>
        /// Sorting offsets are measured from this spawn Y, so a part keeps its original order until
        /// it moves.
        /// </summary>
        private float baseGroundY;

        private Vector2 groundPosition;
        private Vector2 planarVelocity;
        private float height;
        private float verticalVelocity;
        private float gravity = 14f;
        private float spinDegreesPerSecond;

        private bool landed;
        private float restSeconds = 9f;
        private float fadeSeconds = 2f;
        private Color trailColor = new Color(0.62f, 0.05f, 0.06f, 0.95f);
        private float trailInterval = 0.035f;
        private float trailTimer;
        private int bouncesLeft = 1;
        private float restTimer;
        private Color restingColor = Color.white;

        public void Initialize(
            Vector2 launchDirection,
            float launchSpeed,
            float upwardSpeed,
            float startHeight,
            float gravityStrength,
            float spinSpeedDegrees,
            Color bloodTrailColor,
            float bloodTrailInterval,
            float restLifetimeSeconds,
            float fadeDurationSeconds)
        {
            TryGetComponent(out partRenderer);

            groundPosition = transform.position;
            baseSortingOrder = partRenderer != null ? partRenderer.sortingOrder : 0;
            baseGroundY = groundPosition.y;

            // A zero direction would leave the part with no planar motion, so it gets a random
            // heading instead.
            planarVelocity = (launchDirection.sqrMagnitude > 0.0001f
                ? launchDirection.normalized
                : Random.insideUnitCircle.normalized) * launchSpeed;
            height = Mathf.Max(0f, startHeight);
            verticalVelocity = upwardSpeed;

            // Floors keep the physics finite. Zero gravity with upward speed would never land. An
            // interval near zero would spawn unbounded droplets per frame. A zero fade would
            // divide by zero when fading.
            this.gravity = Mathf.Max(0.1f, gravityStrength);
            // Random spin sign, so parts from the same hit don't all turn the same way.
            spinDegreesPerSecond = spinSpeedDegrees * (Random.value < 0.5f ? -1f : 1f);
            trailColor = bloodTrailColor;
            trailInterval = Mathf.Max(0.01f, bloodTrailInterval);
            restSeconds = Mathf.Max(0.5f, restLifetimeSeconds);
            fadeSeconds = Mathf.Max(0.05f, fadeDurationSeconds);

            if (partRenderer != null)
            {
                restingColor = partRenderer.color;
            }

            // Places the part at its lifted height before the first rendered frame.
            ApplyPose();
        }

        private void Update()
        {
            if (landed)
            {
                UpdateResting();
            }
            else
            {
                UpdateFlight();
            }
        }

        private void UpdateFlight()
        {
            float dt = Time.deltaTime;

            groundPosition += planarVelocity * dt;
            // Velocity is updated before height, so gravity already acts on this frame's step.
            verticalVelocity -= gravity * dt;
            height += verticalVelocity * dt;

            transform.Rotate(0f, 0f, spinDegreesPerSecond * dt);

            trailTimer += dt;
            // Catches up on long frames. With dt 0.1 and interval 0.035 this spawns two droplets
            // and keeps 0.03. The timer is consumed even below TrailMinHeight, so no burst follows
            // later.
            while (trailTimer >= trailInterval)
            {
                trailTimer -= trailInterval;
                if (height > TrailMinHeight)
                {
                    SpawnTrailDroplet(splash: false);
                }
            }

            // Requires descending, so a part launched from height 0 with upward speed is not
            // treated as landed.
            if (height <= 0f && verticalVelocity < 0f)
            {
                height = 0f;
                // Bounce only while a bounce is left, and only on a
                // hard-enough landing.
                if (bouncesLeft > 0 && Mathf.Abs(verticalVelocity) > 1.2f)
                {
                    bouncesLeft--;
                    // Rebounds with 38% of impact speed: landing at -5 bounces up at 1.9. Planar
                    // speed and spin drop to 45%.
                    verticalVelocity = -verticalVelocity * 0.38f;
                    planarVelocity *= 0.45f;
                    spinDegreesPerSecond *= 0.45f;
                    SpawnLandingSplash(dropletCount: 3);
                }
                else
                {
                    landed = true;
                    verticalVelocity = 0f;
                    planarVelocity = Vector2.zero;
                    SpawnLandingSplash(dropletCount: 5);
                }
            }

            ApplyPose();
        }

        private void UpdateResting()
        {
            restTimer += Time.deltaTime;

            // Full opacity for restSeconds, then a linear fade. With rest 9 and fade 2, alpha is
            // half at 10 seconds and the part is destroyed at 11.
            if (restTimer <= restSeconds)
            {
                return;
            }

            float fadeProgress = (restTimer - restSeconds) / fadeSeconds;
            if (fadeProgress >= 1f)
            {
                Destroy(gameObject);
                return;
            }

            if (partRenderer != null)
            {
                Color faded = restingColor;
                // Fades from the color captured in Initialize, not the current color, so the fade
                // stays linear.
                faded.a = restingColor.a * (1f - fadeProgress);
                partRenderer.color = faded;
            }
        }

        // Per-frame pose: ground position + height for on-screen placement,
        // sorting order recomputed against the part's true ground Y (as if
        // its height never existed) so flying parts sort where they land.
        private void ApplyPose()
        {
            transform.position = new Vector3(groundPosition.x, groundPosition.y + height, 0f);

            if (partRenderer != null)
            {
                // Higher ground Y means lower order, so the part is drawn behind. Moving 0.5 units
                // up lowers the order by 50.
                partRenderer.sortingOrder = baseSortingOrder - Mathf.RoundToInt((groundPosition.y - baseGroundY) * SortingOrderScale);
            }
        }

        private void SpawnTrailDroplet(bool splash)
        {
            Vector2 jitter = Random.insideUnitCircle * 0.06f;
            // Uses the drawn position, height included, so the trail follows the visible sprite
            // rather than its shadow spot.
            Vector2 spawnPosition = (Vector2)transform.position + jitter;

            var dropletObject = new GameObject("Blood Trail Droplet");
            dropletObject.transform.position = spawnPosition;
            dropletObject.transform.localScale = Vector3.one * Random.Range(0.7f, 1.5f);

            var dropletRenderer = dropletObject.AddComponent<SpriteRenderer>();
            dropletRenderer.sprite = GetDropletSprite();
            dropletRenderer.color = trailColor;
            if (partRenderer != null)
            {
                dropletRenderer.sortingLayerID = partRenderer.sortingLayerID;
                // One above the part at spawn time. The droplet never re-sorts afterwards.
                dropletRenderer.sortingOrder = partRenderer.sortingOrder + 1;
            }

            var droplet = dropletObject.AddComponent<BloodTrailDroplet>();
            droplet.Configure(
                splash ? Random.Range(0.45f, 0.8f) : Random.Range(0.2f, 0.4f),
                splash ? Random.insideUnitCircle * 1.4f : Vector2.down * Random.Range(0.4f, 1.2f));
        }

        private void SpawnLandingSplash(int dropletCount)
        {
            for (int i = 0; i < dropletCount; i++)
            {
                SpawnTrailDroplet(splash: true);
            }
        }

        // Tiny white blob shared by every trail droplet; the per-instance
        // color comes from the SpriteRenderer, so one cached sprite renders
        // every blood tint.
        private static Sprite GetDropletSprite()
        {
            if (sharedDropletSprite != null)
            {
                return sharedDropletSprite;
            }

            // Point filtering keeps the 4x4 blob hard-edged when scaled.
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };

            Vector2 center = new Vector2(1.5f, 1.5f);
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    Vector2 offset = new Vector2(x, y) - center;
                    // Radius squared limit is 2.25 + 0.6 = 2.85. Corners at offset (1.5, 1.5) give
                    // 4.5 and stay clear. Edge pixels at (1.5, 0.5) give 2.5 and are filled. That
                    // is 12 of 16 pixels.
                    bool filled = offset.sqrMagnitude <= (center.x * center.x) + 0.6f;
                    texture.SetPixel(x, y, filled ? Color.white : Color.clear);
                }
            }

            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            // 32 pixels per unit makes the blob 0.125 world units before droplet scaling.
            sharedDropletSprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 32f);
            return sharedDropletSprite;
        }
    }

    // One droplet in the trail a severed part leaves behind: drifts, shrinks
    // and fades out over its own short lifetime, then destroys itself.
    // Separate from FollowTransformLifetime because droplets must NOT follow
    // the part — they move on their own from where they were spawned.
    public class BloodTrailDroplet : MonoBehaviour
    {
        private SpriteRenderer dropletRenderer;
        private Vector3 initialScale;
        private Color initialColor;
        private float lifetime = 0.3f;
        private Vector2 drift;
        private float elapsed;

        public void Configure(float lifetimeSeconds, Vector2 driftVelocity)
        {
            // Floor avoids dividing by zero in Update.
            lifetime = Mathf.Max(0.05f, lifetimeSeconds);
            drift = driftVelocity;

            // Captures scale and color as they are now, so the caller must set both before calling
            // Configure.
            TryGetComponent(out dropletRenderer);
            initialScale = transform.localScale;
            if (dropletRenderer != null)
            {
                initialColor = dropletRenderer.color;
            }
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / lifetime;

            if (progress >= 1f)
            {
                Destroy(gameObject);
                return;
            }

            transform.position += (Vector3)(drift * Time.deltaTime);
            // Shrinks linearly to 35% of the starting scale at end of life.
            transform.localScale = initialScale * (1f - (progress * 0.65f));

            if (dropletRenderer != null)
            {
                Color faded = initialColor;
                // Quadratic fade: alpha is still 75% at half life and drops fast near the end.
                faded.a = initialColor.a * (1f - (progress * progress));
                dropletRenderer.color = faded;
            }
        }
    }
}
