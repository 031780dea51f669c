/*
 * Keeps a world-space bar's fill width and color in step with the character's health. Awake picks
 * the health source and builds the bar children. OnEnable subscribes to that source's events and
 * pulls the current fraction, and each event stores a new 0..1 fraction and rescales the fill.
 * LateUpdate re-applies the offset, decides visibility from the fraction and the time of the last
 * change, and copies the body's sorting so the bar stays above it.
 */
using TopDown.Core;
using TopDown.Enemies;
using UnityEngine;

namespace TopDown.UI
{
    /// <summary>
    /// World-space health bar drawn above a character. No canvas and no
    /// runtime-generated sprite: the bar is two flat-colored sprites scaled
    /// with transform.localScale (a border behind a fill anchored on its
    /// left edge), so it covers enemies, the player and bosses uniformly.
    ///
    /// Bind to the body's EnemyHealth or OneHitHealth. Attach to the
    /// character root (the one with the transform whose flip the sprite
    /// follows); the bar only copies the root's sorting renderer.
    /// </summary>
    public class OverheadHealthBar : MonoBehaviour
    {
        [Header("Layout")]
        [Tooltip("Offset from the character pivot to the center of the bar.")]
        [SerializeField] private Vector2 offset = new(0f, 1.05f);
        [Tooltip("Bar size in world units (width x height).")]
        [SerializeField] private Vector2 barSize = new(0.7f, 0.09f);
        [Tooltip("Border around the fill, in world units.")]
        [SerializeField] private float borderThickness = 0.03f;

        [Header("Colors")]
        [SerializeField] private Color backgroundColor = new(0.05f, 0.05f, 0.07f, 0.85f);
        [SerializeField] private Color fillColor = new(0.85f, 0.15f, 0.15f, 1f);
        [Tooltip("Fill color when health drops below the low threshold.")]
        [SerializeField] private Color lowFillColor = new(1f, 0.55f, 0.1f, 1f);
        [SerializeField, Range(0f, 1f)] private float lowHealthThreshold = 0.34f;

        [Header("Visibility")]
        [Tooltip("Hide the bar while at full health.")]
        [SerializeField] private bool hideWhenFull = true;
        [Tooltip("Seconds the bar stays visible after a change. 0 = stays visible while damaged.")]
        [SerializeField] private float autoHideSeconds;

        [Header("Sorting")]
        [Tooltip("Renderer whose sorting the bar follows (auto-found when empty).")]
        [SerializeField] private SpriteRenderer bodyRenderer;
        [Tooltip("Sorting steps above the body so the bar draws over the character and nearby foliage.")]
        [SerializeField] private int sortingOrderBonus = 30;

        /// <summary>
        /// Every bar shares these sprites, created once by EnsureSprites; both cover the same white
        /// pixel, one pivoted at its center and one at its left edge.
        /// </summary>
        private static Sprite centerSprite;
        private static Sprite leftPivotSprite;

        private Transform barRoot;
        private SpriteRenderer backgroundRenderer;
        private SpriteRenderer fillRenderer;
        private EnemyHealth enemyHealth;
        private OneHitHealth oneHitHealth;
        /// <summary>
        /// Health as a 0..1 fraction; it starts full, so with hideWhenFull set, a bar with no bound
        /// health stays hidden.
        /// </summary>
        private float currentFraction = 1f;
        /// <summary>
        /// Negative infinity makes the time since the last change infinite, so with autoHideSeconds
        /// above 0 the bar stays hidden until the first health change.
        /// </summary>
        private float lastChangeTime = float.NegativeInfinity;

        private void Awake()
        {
            // Only one source is bound: OneHitHealth is checked only when no EnemyHealth is
            // present.
            TryGetComponent(out enemyHealth);
            if (enemyHealth == null)
            {
                TryGetComponent(out oneHitHealth);
            }

            if (bodyRenderer == null)
            {
                TryGetComponent(out bodyRenderer);
            }

            // Built in Awake, which runs before OnEnable, so the renderers exist when OnEnable
            // first updates the visual.
            BuildBar();
        }

        private void OnEnable()
        {
            if (enemyHealth != null)
            {
                enemyHealth.HealthChanged += OnEnemyHealthChanged;
                enemyHealth.Died += OnEnemyDied;
            }

            if (oneHitHealth != null)
            {
                oneHitHealth.LivesChanged += OnLivesChanged;
            }

            // Pulls the current value, because changes made while disabled raised no events here.
            RefreshFraction();
            UpdateVisual();
        }

        private void OnDisable()
        {
            if (enemyHealth != null)
            {
                enemyHealth.HealthChanged -= OnEnemyHealthChanged;
                enemyHealth.Died -= OnEnemyDied;
            }

            if (oneHitHealth != null)
            {
                oneHitHealth.LivesChanged -= OnLivesChanged;
            }
        }

        private void LateUpdate()
        {
            if (barRoot == null)
            {
                return;
            }

            // Re-applied every frame so offset edits take effect at runtime. Visibility is also
            // rechecked here because auto-hide depends on elapsed time, not on events.
            barRoot.localPosition = offset;
            UpdateVisibility();
            UpdateSorting();
        }

        private void OnEnemyHealthChanged(EnemyHealth _, int current, int max)
        {
            // For example, 3 of 4 gives 0.75, while a max of 0 or less gives 0 instead of dividing
            // by zero.
            currentFraction = max > 0 ? Mathf.Clamp01(current / (float)max) : 0f;
            lastChangeTime = Time.time;
            UpdateVisual();
        }

        private void OnEnemyDied(EnemyHealth _)
        {
            // Death empties the bar but leaves lastChangeTime as it was, so the auto-hide timer
            // does not restart.
            currentFraction = 0f;
            UpdateVisual();
        }

        private void OnLivesChanged(OneHitHealth _, int current, int max)
        {
            currentFraction = max > 0 ? Mathf.Clamp01(current / (float)max) : 0f;
            lastChangeTime = Time.time;
            UpdateVisual();
        }

        private void RefreshFraction()
        {
            if (enemyHealth != null)
            {
                currentFraction = enemyHealth.NormalizedHealth;
            }
            else if (oneHitHealth != null)
            {
                currentFraction = oneHitHealth.MaxLives > 0
                    ? Mathf.Clamp01(oneHitHealth.CurrentLives / (float)oneHitHealth.MaxLives)
                    : 0f;
            }
        }

        // ------------------------------------------------------------------
        // Scene construction
        // ------------------------------------------------------------------

        private void BuildBar()
        {
            EnsureSprites();

            barRoot = new GameObject("Overhead Health Bar").transform;
            barRoot.SetParent(transform, false);
            barRoot.localPosition = offset;

            var background = new GameObject("Background");
            background.transform.SetParent(barRoot, false);
            backgroundRenderer = background.AddComponent<SpriteRenderer>();
            backgroundRenderer.sprite = centerSprite;
            backgroundRenderer.color = backgroundColor;
            // The sprite is one world unit at one pixel per unit, so local scale equals size: the
            // defaults give 0.7 + 2 * 0.03 = 0.76 by 0.09 + 2 * 0.03 = 0.15.
            backgroundRenderer.transform.localScale = new Vector3(
                barSize.x + borderThickness * 2f,
                barSize.y + borderThickness * 2f,
                1f);

            var fill = new GameObject("Fill");
            fill.transform.SetParent(barRoot, false);
            // Left pivot so scaling X anchors the fill on the bar's left edge.
            fill.transform.localPosition = new Vector3(-barSize.x * 0.5f, 0f, 0f);
            fillRenderer = fill.AddComponent<SpriteRenderer>();
            fillRenderer.sprite = leftPivotSprite;
            fillRenderer.color = fillColor;
            fillRenderer.transform.localScale = new Vector3(barSize.x, barSize.y, 1f);
        }

        private void UpdateVisual()
        {
            if (fillRenderer == null)
            {
                return;
            }

            // Width scales from the left edge; for example, 0.75 of 0.7 gives 0.525.
            fillRenderer.transform.localScale = new Vector3(barSize.x * currentFraction, barSize.y, 1f);
            // The low color applies at or below the threshold: with the default 0.34, one life of
            // three (0.333) already uses it.
            fillRenderer.color = currentFraction <= lowHealthThreshold ? lowFillColor : fillColor;
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            if (barRoot == null)
            {
                return;
            }

            // Any fraction from 0.999 up counts as full for hiding.
            var shouldShow = !hideWhenFull || currentFraction < 0.999f;
            if (shouldShow && autoHideSeconds > 0f && Time.time - lastChangeTime > autoHideSeconds)
            {
                shouldShow = false;
            }

            // Toggles only when the state differs, so SetActive is not called every frame.
            if (barRoot.gameObject.activeSelf != shouldShow)
            {
                barRoot.gameObject.SetActive(shouldShow);
            }
        }

        private void UpdateSorting()
        {
            if (bodyRenderer == null || backgroundRenderer == null || fillRenderer == null)
            {
                return;
            }

            backgroundRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
            backgroundRenderer.sortingOrder = bodyRenderer.sortingOrder + sortingOrderBonus;
            fillRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
            // The fill sits one order above the background so it draws over the border.
            fillRenderer.sortingOrder = bodyRenderer.sortingOrder + sortingOrderBonus + 1;
        }

        private static void EnsureSprites()
        {
            if (centerSprite != null && leftPivotSprite != null)
            {
                return;
            }

            // A single white pixel, so each renderer's color alone sets the tint; point filtering
            // and clamping keep the edges hard.
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixel(0, 0, Color.white);
            texture.Apply(false, false);

            centerSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
            leftPivotSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0f, 0.5f), 1f);
        }
    }
}
