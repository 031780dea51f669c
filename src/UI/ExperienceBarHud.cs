/*
 * Draws a full-width experience bar with a level label across the top of the screen and animates
 * its fill toward the player's normalized XP. Awake finds a PlayerExperience if none is assigned,
 * so that OnEnable, which runs after Awake, can subscribe to its ExperienceChanged and LeveledUp
 * events. Each event calls Refresh, which stores the target fill and rewrites the label. Update
 * then moves the displayed fill toward that target at a fixed rate. The canvas, a generated sprite
 * and its texture are created at runtime and destroyed explicitly in OnDestroy.
 */
using TopDown.Progression;
using TopDown.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    public class ExperienceBarHud : MonoBehaviour
    {
        [SerializeField] private PlayerExperience experience;
        [SerializeField] private TMP_FontAsset font;
        /// <summary>
        /// When false, no bar is built; Refresh still tracks the target fill, but Update returns
        /// early because fillImage stays null.
        /// </summary>
        [SerializeField] private bool createRuntimeHud = true;
        [SerializeField] private string levelLabel = "Nv.";

        [Header("Layout (Vampire Survivors style: full-width top bar)")]
        [Tooltip("Horizontal margin (in reference px) from each screen edge.")]
        [SerializeField] private float horizontalMargin = 18f;
        [Tooltip("Distance from the top of the screen to the bar.")]
        [SerializeField] private float topOffset = 8f;
        [Tooltip("Bar thickness in reference px.")]
        [SerializeField] private float barHeight = 16f;

        [Header("Fill animation")]
        [Tooltip("How fast the fill chases the real XP value (fill-fraction per second). Higher = snappier.")]
        [SerializeField, Min(0.1f)] private float fillLerpSpeed = 4f;
        [Tooltip("On level-up, drain the bar back to empty so it visibly refills, like Vampire Survivors.")]
        [SerializeField] private bool resetFillOnLevelUp = true;

        [Header("Colors")]
        [SerializeField] private Color backgroundColor = new Color(0.05f, 0.06f, 0.09f, 0.85f);
        [SerializeField] private Color fillColor = new Color(0.40f, 0.85f, 1f, 1f);
        [SerializeField] private Color levelTextColor = new Color(1f, 0.96f, 0.85f, 1f);

        private Image fillImage;
        private TMP_Text levelText;
        private GameObject runtimeHudRoot;
        /// <summary>
        /// Latest NormalizedXp from Refresh; the value the bar chases.
        /// </summary>
        private float targetFill;
        /// <summary>
        /// Value actually shown, moved toward targetFill each frame and forced to 0 on level-up
        /// when enabled.
        /// </summary>
        private float displayedFill;
        private Sprite generatedSprite;

        private void Awake()
        {
            if (experience == null)
            {
                // Runs in Awake, before OnEnable, so an instance found here is the one that gets
                // subscribed.
                experience = FindFirstObjectByType<PlayerExperience>();
            }
        }

        private void OnEnable()
        {
            if (experience != null)
            {
                experience.ExperienceChanged += OnExperienceChanged;
                experience.LeveledUp += OnLeveledUp;
            }
        }

        private void OnDisable()
        {
            if (experience != null)
            {
                experience.ExperienceChanged -= OnExperienceChanged;
                experience.LeveledUp -= OnLeveledUp;
            }
        }

        private void Start()
        {
            if (createRuntimeHud)
            {
                CreateRuntimeHud();
            }

            Refresh();
        }

        private void OnDestroy()
        {
            if (runtimeHudRoot != null)
            {
                // The HUD canvas is created as a root object rather than a child, so it would
                // outlive this component without this call.
                Destroy(runtimeHudRoot);
            }

            if (generatedSprite != null)
            {
                if (generatedSprite.texture != null)
                {
                    // Runtime-created textures and sprites are separate assets that are not freed
                    // with the GameObject, so each is destroyed on its own.
                    Destroy(generatedSprite.texture);
                }
                Destroy(generatedSprite);
            }
        }

        private void CreateRuntimeHud()
        {
            // Prevents building a second canvas if called again.
            if (runtimeHudRoot != null)
            {
                return;
            }

            runtimeHudRoot = new GameObject(
                "Experience HUD",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));

            Canvas canvas = runtimeHudRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            CanvasScaler scaler = runtimeHudRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            // Full-width strip across the top, Vampire Survivors style.
            Image background = CreateImage("XP Background", runtimeHudRoot.transform, backgroundColor);
            RectTransform backgroundRect = background.rectTransform;
            backgroundRect.anchorMin = new Vector2(0f, 1f);
            backgroundRect.anchorMax = new Vector2(1f, 1f);
            backgroundRect.pivot = new Vector2(0.5f, 1f);
            // Spans the width minus the margin on each side, from topOffset to topOffset +
            // barHeight below the top: with defaults, 18 units in and 8 to 24 units down, 16 tall.
            backgroundRect.offsetMin = new Vector2(horizontalMargin, -(topOffset + barHeight));
            backgroundRect.offsetMax = new Vector2(-horizontalMargin, -topOffset);

            fillImage = CreateImage("XP Fill", background.transform, fillColor);
            RectTransform fillRect = fillImage.rectTransform;
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.pivot = new Vector2(0f, 0.5f);
            // The 2-unit inset leaves a rim of background visible around the fill.
            fillRect.offsetMin = new Vector2(2f, 2f);
            fillRect.offsetMax = new Vector2(-2f, -2f);
            // The Filled image type needs a sprite; a white one lets fillColor show unchanged.
            fillImage.sprite = GetSolidSprite();
            fillImage.type = Image.Type.Filled;
            fillImage.fillMethod = Image.FillMethod.Horizontal;
            fillImage.fillOrigin = (int)Image.OriginHorizontal.Left;
            // Starts empty so the first Refresh animates up from zero.
            fillImage.fillAmount = 0f;

            GameObject levelTextObject = new GameObject("Level Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            levelTextObject.transform.SetParent(background.transform, false);
            RectTransform levelRect = levelTextObject.GetComponent<RectTransform>();
            levelRect.anchorMin = Vector2.zero;
            levelRect.anchorMax = Vector2.one;
            levelRect.pivot = new Vector2(0.5f, 0.5f);
            levelRect.offsetMin = Vector2.zero;
            levelRect.offsetMax = Vector2.zero;

            levelText = levelTextObject.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                levelText.font = font;
            }
            levelText.fontSize = 12f;
            levelText.color = levelTextColor;
            levelText.alignment = TextAlignmentOptions.Center;
            levelText.enableWordWrapping = false;
        }

        private void Update()
        {
            if (fillImage == null) { return; }

            // Linear approach: at speed 4, a change from 0 to 1 takes 0.25 s of unscaled time, so
            // it still moves while the game is paused.
            displayedFill = Mathf.MoveTowards(displayedFill, targetFill, fillLerpSpeed * Time.unscaledDeltaTime);
            fillImage.fillAmount = displayedFill;
        }

        private Sprite GetSolidSprite()
        {
            // Cached so repeated calls share one texture and sprite, which OnDestroy then
            // releases.
            if (generatedSprite != null)
            {
                return generatedSprite;
            }

            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.name = "XP Fill Solid";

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

        private Image CreateImage(string objectName, Transform parent, Color color)
        {
            GameObject imageObject = new GameObject(objectName, typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(parent, false);

            Image image = imageObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private void OnExperienceChanged(PlayerExperience _)
        {
            Refresh();
        }

        private void OnLeveledUp(PlayerExperience _, int __)
        {
            // Drain back to empty so the bar visibly refills, VS-style.
            if (resetFillOnLevelUp)
            {
                // With targetFill then refreshed, the bar visibly climbs from zero to the XP
                // carried into the new level instead of sliding back.
                displayedFill = 0f;
                if (fillImage != null)
                {
                    fillImage.fillAmount = 0f;
                }
            }

            Refresh();
        }

        private void Refresh()
        {
            if (experience == null)
            {
                return;
            }

            targetFill = experience.NormalizedXp;
            if (levelText != null)
            {
                // A localized "hud.level" string wins over the serialized label; with "Nv." at
                // level 3 the text reads "Nv. 3".
                string prefix = Localization.Has("hud.level") ? Localization.Get("hud.level") : levelLabel;
                levelText.text = $"{prefix} {experience.Level}";
            }
        }
    }
}
