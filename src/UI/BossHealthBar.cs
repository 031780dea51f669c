/*
 * Builds a boss health bar entirely in code and keeps its fill in step with an EnemyHealth's
 * HealthChanged event. CreateRuntime makes the overlay canvas root, then Build lays out
 * background, fill and name, and Bind subscribes and sets the first fill value; Build must come
 * first because Bind writes to the fill image. The bar owns a generated texture and sprite, which
 * OnDestroy releases together with the event subscription.
 */
using TMPro;
using TopDown.Enemies;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Screen-wide boss bar at the bottom of the HUD: the boss's name over a fill that follows its health.
    /// Built at runtime on its own canvas root; the boss destroys that root when it dies, and the bar
    /// removes itself if the boss disappears first.
    /// </summary>
    public class BossHealthBar : MonoBehaviour
    {
        [Header("Layout")]
        [SerializeField] private Vector2 barSize = new Vector2(320f, 8f);
        [Tooltip("Distance from the bottom of the screen to the bar.")]
        [SerializeField] private float bottomOffset = 18f;
        [SerializeField] private float nameFontSize = 12f;

        [Header("Colors")]
        [SerializeField] private Color backgroundColor = new Color(0.05f, 0.06f, 0.09f, 0.85f);
        [SerializeField] private Color nameColor = new Color(1f, 0.96f, 0.85f, 1f);

        private EnemyHealth health;
        private Image fillImage;
        /// <summary>
        /// Kept so OnDestroy can release this runtime-made sprite and its texture.
        /// </summary>
        private Sprite generatedSprite;

        public static BossHealthBar CreateRuntime(EnemyHealth health, string displayName, TMP_FontAsset font, Color fill)
        {
            var root = new GameObject("Boss Health Bar", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));

            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a lower sorting order draw beneath the bar.
            canvas.sortingOrder = 40;

            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            // Sizes are in units of a 640x360 reference screen and scale with the real resolution;
            // a match of 0.5 weighs width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            BossHealthBar bar = root.AddComponent<BossHealthBar>();
            bar.Build(displayName, font, fill);
            bar.Bind(health);
            return bar;
        }

        private void Update()
        {
            // The boss went away without dying (despawned or scene cleanup): take the bar down with it.
            if (health == null)
            {
                // The component sits on the canvas root, so destroying its GameObject removes the
                // whole bar.
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // Unity's null check treats a destroyed boss as null, so the handler is removed only
            // while the boss still exists.
            if (health != null)
            {
                health.HealthChanged -= OnHealthChanged;
            }

            if (generatedSprite != null)
            {
                // Both were created at runtime rather than loaded as assets, so nothing else frees
                // them.
                Destroy(generatedSprite.texture);
                Destroy(generatedSprite);
            }
        }

        private void Build(string displayName, TMP_FontAsset font, Color fill)
        {
            Image background = CreateImage("Boss Bar Background", transform, backgroundColor);
            RectTransform backgroundRect = background.rectTransform;
            backgroundRect.anchorMin = new Vector2(0.5f, 0f);
            backgroundRect.anchorMax = new Vector2(0.5f, 0f);
            backgroundRect.pivot = new Vector2(0.5f, 0f);
            // Anchored and pivoted at the bottom centre, the bar's lower edge sits bottomOffset
            // units above the bottom of the screen.
            backgroundRect.anchoredPosition = new Vector2(0f, bottomOffset);
            backgroundRect.sizeDelta = barSize;

            fillImage = CreateImage("Boss Bar Fill", background.transform, fill);
            RectTransform fillRect = fillImage.rectTransform;
            // The fill stretches over the background minus a 1-unit inset on every side, leaving a
            // thin border in the background colour.
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(1f, 1f);
            fillRect.offsetMax = new Vector2(-1f, -1f);
            // Filled mode crops a sprite, so a solid white one is generated and the image colour
            // tints it to the fill colour.
            fillImage.sprite = CreateSolidSprite();
            fillImage.type = Image.Type.Filled;
            fillImage.fillMethod = Image.FillMethod.Horizontal;
            fillImage.fillOrigin = (int)Image.OriginHorizontal.Left;
            fillImage.fillAmount = 1f;

            var nameObject = new GameObject("Boss Name", typeof(RectTransform), typeof(TextMeshProUGUI));
            nameObject.transform.SetParent(background.transform, false);
            RectTransform nameRect = nameObject.GetComponent<RectTransform>();
            nameRect.anchorMin = new Vector2(0f, 1f);
            nameRect.anchorMax = new Vector2(1f, 1f);
            nameRect.pivot = new Vector2(0.5f, 0f);
            // Spans the background's top edge with its pivot at the bottom, so the name sits 2
            // units above the bar in a box nameFontSize + 6 tall.
            nameRect.anchoredPosition = new Vector2(0f, 2f);
            nameRect.sizeDelta = new Vector2(0f, nameFontSize + 6f);

            TMP_Text nameText = nameObject.GetComponent<TextMeshProUGUI>();
            // Without a font asset the text keeps its default TMP font.
            if (font != null)
            {
                nameText.font = font;
            }

            nameText.fontSize = nameFontSize;
            nameText.color = nameColor;
            nameText.alignment = TextAlignmentOptions.Center;
            nameText.enableWordWrapping = false;
            nameText.text = displayName;
        }

        private void Bind(EnemyHealth boss)
        {
            health = boss;
            // With no boss the fill stays full, and Update removes the bar on the next frame.
            if (health == null)
            {
                return;
            }

            health.HealthChanged += OnHealthChanged;
            // Read at once so a boss that is already hurt starts with the right fill.
            fillImage.fillAmount = health.NormalizedHealth;
        }

        private void OnHealthChanged(EnemyHealth changedHealth, int currentHealth, int maxHealth)
        {
            // Uses the normalized value from the health component instead of the event's counts.
            fillImage.fillAmount = changedHealth.NormalizedHealth;
        }

        private Sprite CreateSolidSprite()
        {
            // A 4x4 texture without mipmaps; clamp wrapping keeps sampling at the edges from
            // wrapping around.
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.name = "Boss Bar Solid";

            Color32[] pixels = new Color32[4 * 4];
            for (int index = 0; index < pixels.Length; index++)
            {
                pixels[index] = new Color32(255, 255, 255, 255);
            }

            texture.SetPixels32(pixels);
            texture.Apply();

            generatedSprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            return generatedSprite;
        }

        private static Image CreateImage(string objectName, Transform parent, Color color)
        {
            GameObject imageObject = new GameObject(objectName, typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(parent, false);

            Image image = imageObject.GetComponent<Image>();
            image.color = color;
            // Off, so the bar never blocks pointer input to UI beneath it.
            image.raycastTarget = false;
            return image;
        }
    }
}
