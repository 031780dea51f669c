/*
 * Configure sets up the stump once: it clamps and stores the drip settings and creates a single
 * stain child that uses the shared blob sprite. After that, LateUpdate places the stain from the
 * body renderer each frame and counts down the drip timer. Each time the timer runs out, it spawns
 * a tinted droplet object and hands it to BloodTrailDroplet. Until Configure has run there is no
 * stain, so nothing happens.
 */
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Enemies
{
    // Crippled enemy's stump: a dark blood stain drawn over the shoulder of the missing arm (mirrored with
    // the body's facing and sorted just above it) and, while the enemy lives, a blood droplet dripped from
    // it every interval. Added by EnemyDismemberment when the arm comes off.
    public class ArmStumpBleed : MonoBehaviour
    {
        /// <summary>
        /// Built lazily on first use and shared by every stump and droplet, so the texture is made
        /// only once.
        /// </summary>
        private static Sprite sharedBlobSprite;

        private SpriteRenderer bodyRenderer;
        private SpriteRenderer stainRenderer;
        private Vector2 stainOffset;
        private float stainRotation;
        private Color dripColor;
        private float dripInterval = 0.35f;
        private float dripTimer;

        public void Configure(SpriteRenderer body, Vector2 stainOffset, float stainRotation, Color stainColor, float stainScale, Color dripColor, float dripInterval)
        {
            bodyRenderer = body;
            this.stainOffset = stainOffset;
            this.stainRotation = stainRotation;
            this.dripColor = dripColor;
            // The 0.05 s floor caps dripping at 20 per second. The timer starts full, so the first
            // drip comes one interval after Configure.
            this.dripInterval = Mathf.Max(0.05f, dripInterval);
            dripTimer = this.dripInterval;

            // Calling Configure again reuses the existing stain and only updates its colour, scale
            // and placement.
            if (stainRenderer == null)
            {
                var stainObject = new GameObject("Stump Stain");
                stainObject.transform.SetParent(transform, false);
                stainRenderer = stainObject.AddComponent<SpriteRenderer>();
                stainRenderer.sprite = GetBlobSprite();
            }

            stainRenderer.color = stainColor;
            stainRenderer.transform.localScale = Vector3.one * Mathf.Max(0.01f, stainScale);
            UpdateStain();
        }

        private void LateUpdate()
        {
            // LateUpdate does nothing until Configure has created the stain.
            if (stainRenderer == null)
            {
                return;
            }

            UpdateStain();

            dripTimer -= Time.deltaTime;
            if (dripTimer > 0f)
            {
                return;
            }

            // Adding the interval instead of resetting carries any overshoot forward. For example,
            // with an interval of 0.35 and a timer at -0.02, the next drip is 0.33 s away. At most
            // one drip spawns per frame.
            dripTimer += dripInterval;
            SpawnDrip();
        }

        // Follows the body every frame: its facing, its sorting (which Y-sorting changes as it moves) and its visibility.
        private void UpdateStain()
        {
            bool facingLeft = bodyRenderer != null && bodyRenderer.flipX;
            Transform stainTransform = stainRenderer.transform;
            // The position is set in world space and the x offset is mirrored. For example, an
            // offset of (0.2, 0.1) becomes (-0.2, 0.1) when the body faces left.
            stainTransform.position = transform.position + new Vector3(facingLeft ? -stainOffset.x : stainOffset.x, stainOffset.y, 0f);
            stainTransform.rotation = Quaternion.Euler(0f, 0f, facingLeft ? -stainRotation : stainRotation);
            stainRenderer.flipX = facingLeft;

            // If there is no body renderer, the stain keeps its last visibility and sorting.
            if (bodyRenderer != null)
            {
                stainRenderer.enabled = bodyRenderer.enabled;
                stainRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
                stainRenderer.sortingOrder = bodyRenderer.sortingOrder + 1;
            }
        }

        private void SpawnDrip()
        {
            var dropletObject = new GameObject("Stump Blood Drip");
            // The droplet starts within 0.04 units of the stain's centre.
            dropletObject.transform.position = stainRenderer.transform.position + (Vector3)(Random.insideUnitCircle * 0.04f);
            dropletObject.transform.localScale = Vector3.one * Random.Range(0.3f, 0.5f);

            SpriteRenderer dropletRenderer = dropletObject.AddComponent<SpriteRenderer>();
            dropletRenderer.sprite = GetBlobSprite();
            dropletRenderer.color = dripColor;
            dropletRenderer.sortingLayerID = stainRenderer.sortingLayerID;
            // This puts the droplet one order above the stain, and so two above the body.
            dropletRenderer.sortingOrder = stainRenderer.sortingOrder + 1;

            BloodTrailDroplet droplet = dropletObject.AddComponent<BloodTrailDroplet>();
            droplet.Configure(Random.Range(0.35f, 0.6f), Vector2.down * Random.Range(0.3f, 0.7f));
        }

        // Soft round blob, white so each renderer tints it; 8 px at 32 px per unit is about a quarter tile.
        private static Sprite GetBlobSprite()
        {
            if (sharedBlobSprite != null)
            {
                return sharedBlobSprite;
            }

            var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };

            Vector2 center = new Vector2(3.5f, 3.5f);
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    // Distance is measured in units of the 4-pixel radius. Alpha is full up to two
                    // thirds of the radius and fades to zero at the edge. The corner pixel (0, 0)
                    // is about 1.24 radii out, so it is transparent.
                    float distance = (new Vector2(x, y) - center).magnitude / 4f;
                    Color pixel = Color.white;
                    pixel.a = Mathf.Clamp01((1f - distance) * 3f);
                    texture.SetPixel(x, y, pixel);
                }
            }

            texture.Apply(false, false);
            // With a centred pivot at 32 pixels per unit, the 8-pixel blob is 0.25 units wide.
            sharedBlobSprite = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 32f);
            return sharedBlobSprite;
        }
    }
}
