/*
 * Makes a short-lived circular area on the ground that damages enemies inside it at a fixed
 * interval. Spawn creates the GameObject, clamps the settings and attaches either a VFX prefab or
 * a pulsing glow built in code. Update then counts down the duration, animates the glow and runs a
 * damage tick whenever the interval has passed. Each tick finds enemy colliders in the circle and
 * hits each living EnemyHealth once, even if it has several colliders.
 */
using System.Collections.Generic;
using TopDown.Enemies;
using UnityEngine;

namespace TopDown.Combat
{
    public class BurningGroundPatch : MonoBehaviour
    {
        public static BurningGroundPatch Spawn(
            Vector2 position,
            float radius,
            float duration,
            float tickInterval,
            int damagePerTick,
            LayerMask enemyLayers,
            GameObject vfxPrefab)
        {
            var go = new GameObject("Burning Ground");
            go.transform.position = position;

            var patch = go.AddComponent<BurningGroundPatch>();
            // Floors on radius, duration, interval and damage keep a patch from being invisible,
            // instant, ticking every frame or doing no damage.
            patch.radius = Mathf.Max(0.1f, radius);
            patch.duration = Mathf.Max(0.25f, duration);
            patch.tickInterval = Mathf.Max(0.1f, tickInterval);
            patch.damagePerTick = Mathf.Max(1, damagePerTick);
            patch.enemyLayers = enemyLayers;

            if (vfxPrefab != null)
            {
                var vfx = Object.Instantiate(vfxPrefab, go.transform);
                vfx.transform.localPosition = Vector3.zero;
            }
            else
            {
                // The glow is built only when there is no VFX prefab, so a patch never has both.
                patch.CreateFallbackGlow();
            }

            return patch;
        }

        private float radius = 0.9f;
        private float duration = 3f;
        private float tickInterval = 0.5f;
        private int damagePerTick = 1;
        private LayerMask enemyLayers;
        private float elapsed;
        /// <summary>
        /// Starts at 0, so the first Update deals damage at once. For example, with a 3 s duration
        /// and a 0.5 s interval, the patch ticks about six times.
        /// </summary>
        private float nextTickTime;
        private SpriteRenderer fallbackGlow;
        /// <summary>
        /// Instance IDs of enemies already hit in the current tick. It is cleared at the start of
        /// every tick.
        /// </summary>
        private readonly HashSet<int> damagedThisTick = new HashSet<int>();
        /// <summary>
        /// Shared by all patches and filled again on each query. Colliders beyond the 16th in range
        /// are not returned in that tick.
        /// </summary>
        private static readonly Collider2D[] OverlapResults = new Collider2D[16];
        /// <summary>
        /// Built once and reused by every patch's glow.
        /// </summary>
        private static Sprite cachedCircleSprite;

        private void Update()
        {
            elapsed += Time.deltaTime;
            if (elapsed >= duration)
            {
                Destroy(gameObject);
                return;
            }

            if (fallbackGlow != null)
            {
                // The glow fades linearly to 0 over the duration. The pulse swings between 0.85
                // and 1.15, so the alpha peaks at about 0.46 at the start.
                float fadeOut = 1f - (elapsed / duration);
                float pulse = 0.85f + Mathf.PingPong(Time.time * 6f, 0.3f);
                var c = fallbackGlow.color;
                c.a = 0.4f * fadeOut * pulse;
                fallbackGlow.color = c;
            }

            if (Time.time < nextTickTime) return;
            // The next tick is scheduled from the current time rather than added to the old one,
            // so a slow frame pushes back the ticks after it.
            nextTickTime = Time.time + tickInterval;

            DamageTick();
        }

        private void DamageTick()
        {
            damagedThisTick.Clear();

            int count = Physics2D.OverlapCircleNonAlloc(
                transform.position, radius, OverlapResults, enemyLayers);

            for (int i = 0; i < count; i++)
            {
                var col = OverlapResults[i];
                if (col == null) continue;

                // Looks for EnemyHealth from the collider up through its parents, so child
                // colliders still reach the enemy's health.
                var health = col.GetComponentInParent<EnemyHealth>();
                if (health == null || health.IsDead) continue;

                int id = health.transform.GetInstanceID();
                // HashSet.Add returns false for an ID already seen, which stops an enemy with
                // several colliders from taking damage more than once per tick.
                if (!damagedThisTick.Add(id)) continue;

                health.ApplyDamage(damagePerTick);
            }
        }

        private void CreateFallbackGlow()
        {
            var glowGo = new GameObject("Glow");
            glowGo.transform.SetParent(transform, false);
            // The soft circle sprite is one world unit wide, so scaling it by twice the radius
            // makes it cover the damage circle.
            glowGo.transform.localScale = Vector3.one * (radius * 2f);

            fallbackGlow = glowGo.AddComponent<SpriteRenderer>();
            fallbackGlow.sprite = CreateSoftCircleSprite();
            fallbackGlow.color = new Color(1f, 0.45f, 0.1f, 0.4f);
            fallbackGlow.sortingOrder = 4;
        }

        private static Sprite CreateSoftCircleSprite()
        {
            if (cachedCircleSprite != null) return cachedCircleSprite;

            const int resolution = 32;
            var tex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;

            float half = resolution * 0.5f - 0.5f;
            for (int y = 0; y < resolution; y++)
            {
                for (int x = 0; x < resolution; x++)
                {
                    // Alpha is 1 at the centre and 0 at the edge. Squaring it makes it drop off
                    // faster, which gives a soft glow.
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(half, half)) / half;
                    float alpha = Mathf.Clamp01(1f - dist);
                    alpha *= alpha;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            cachedCircleSprite = Sprite.Create(tex, new Rect(0, 0, resolution, resolution),
                new Vector2(0.5f, 0.5f), resolution);
            return cachedCircleSprite;
        }

        /// <summary>
        /// Shows the damage radius in the editor when the patch is selected.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.4f, 0.1f, 0.6f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
