/*
 * Shows the current kill combo as a multiplier label, a kill count and a shrinking decay bar on an
 * overlay canvas that the component builds for itself in Start. Changes arrive through the static
 * ScoreTracker.ComboChanged event, which updates the texts and starts either a scale pulse or a
 * red break flash. Update also polls ScoreTracker.Instance each frame for the kill count and the
 * remaining combo time. It uses those values to show or hide the cluster, drive the bar and ease
 * the pulse back. OnEnable subscribes before Start builds the UI, so an event can arrive while the
 * text references are still null.
 */
using TopDown.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    public class ComboHud : MonoBehaviour
    {
        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;

        /// <summary>
        /// Colors and font sizes are read once when the UI is built; ApplyLayout reapplies only the
        /// font sizes, not these colors.
        /// </summary>
        [SerializeField] private Color multiplierColor = new Color(1f, 0.85f, 0.3f, 1f);
        [SerializeField] private Color killsColor = new Color(1f, 1f, 1f, 0.75f);
        [SerializeField] private Color decayBarColor = new Color(1f, 0.85f, 0.3f, 0.9f);
        [SerializeField] private Color decayBarBackColor = new Color(0f, 0f, 0f, 0.45f);
        [SerializeField] private Color comboBreakFlashColor = new Color(1f, 0.25f, 0.2f, 1f);
        [SerializeField] private float multiplierFontSize = 26f;
        [SerializeField] private float killsFontSize = 12f;

        [Header("Layout")]
        [Tooltip("Offset from the top-right corner (sits below the score line).")]
        [SerializeField] private Vector2 position = new Vector2(-18f, -74f);
        [SerializeField] private Vector2 size = new Vector2(120f, 42f);
        [SerializeField] private float decayBarHeight = 3f;

        [Header("Feel")]
        [SerializeField] private float growPulseScale = 1.25f;
        [SerializeField] private float pulseReturnSpeed = 6f;
        [SerializeField] private float breakFlashSeconds = 0.4f;

        private RectTransform rootRect;
        private TMP_Text multiplierText;
        private TMP_Text killsText;
        private Image decayFill;
        private CanvasGroup group;
        /// <summary>
        /// Uniform scale of the whole cluster; a combo gain raises it above 1 and Update walks it
        /// back down to 1.
        /// </summary>
        private float currentScale = 1f;
        /// <summary>
        /// Unscaled-time deadline for the red break flash; while Time.unscaledTime is below it, the
        /// cluster stays visible even with zero kills.
        /// </summary>
        private float breakFlashUntil;
        /// <summary>
        /// Multiplier from the previous event, used to tell a multiplier step-up from an ordinary
        /// extra kill.
        /// </summary>
        private int lastMultiplier = 1;

        private void OnEnable()
        {
            ScoreTracker.ComboChanged += OnComboChanged;
        }

        private void OnDisable()
        {
            ScoreTracker.ComboChanged -= OnComboChanged;
        }

        private void Start()
        {
            BuildUi();
            // Starts with "x1" and an empty kill count, hidden by zero alpha until a combo begins.
            RefreshTexts(0, 1);
            group.alpha = 0f;
        }

        private void Update()
        {
            // Skips everything if Start has not yet built the UI.
            if (rootRect == null) { return; }

            ScoreTracker tracker = ScoreTracker.Instance;
            int kills = tracker != null ? tracker.ComboKills : 0;
            // Unscaled time keeps the flash and pulse running while Time.timeScale is 0.
            bool flashing = Time.unscaledTime < breakFlashUntil;
            // Visible while a combo is live or during the break flash after a reset, otherwise
            // fully transparent.
            group.alpha = kills > 0 || flashing ? 1f : 0f;

            if (decayFill != null && tracker != null)
            {
                decayFill.fillAmount = tracker.ComboTimeRemaining01;
            }

            // Linear return at pulseReturnSpeed per second: from 1.4375 at speed 6 it reaches 1 in
            // about 0.073 s.
            currentScale = Mathf.MoveTowards(currentScale, 1f, pulseReturnSpeed * Time.unscaledDeltaTime);
            rootRect.localScale = Vector3.one * currentScale;

            if (multiplierText != null)
            {
                multiplierText.color = flashing ? comboBreakFlashColor : multiplierColor;
            }
        }

        private void OnValidate()
        {
            // Only in play mode and after BuildUi, so inspector edits to layout fields apply live
            // without touching objects that don't exist yet.
            if (!Application.isPlaying || rootRect == null) { return; }
            ApplyLayout();
        }

        private void OnComboChanged(int kills, int multiplier, bool grew)
        {
            // Guards against events that fire between OnEnable and Start, before the texts exist.
            if (multiplierText == null) { return; }

            RefreshTexts(kills, multiplier);

            if (grew)
            {
                // A step up in multiplier gets a larger pulse: with growPulseScale 1.25 that is
                // 1.4375; a kill that leaves the multiplier unchanged gets 1.25.
                currentScale = multiplier > lastMultiplier ? growPulseScale * 1.15f : growPulseScale;
            }
            else if (kills == 0)
            {
                // A non-growing change down to zero kills counts as a combo break and opens the
                // flash window.
                breakFlashUntil = Time.unscaledTime + breakFlashSeconds;
            }

            // Recorded on every event, including resets, so the next comparison uses the latest
            // multiplier.
            lastMultiplier = multiplier;
        }

        private void RefreshTexts(int kills, int multiplier)
        {
            multiplierText.text = $"x{multiplier}";
            // An empty kill label avoids showing "0" once the combo has ended.
            killsText.text = kills > 0 ? kills.ToString() : string.Empty;
        }

        private void BuildUi()
        {
            GameObject canvasObject = new GameObject(
                "Combo HUD Canvas",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            // Parented to this object with worldPositionStays false, so the canvas goes away with
            // it.
            canvasObject.transform.SetParent(transform, false);

            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 50 draws this canvas above overlay canvases with a lower order.
            canvas.sortingOrder = 50;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // UI is laid out in a 640x360 reference space; match 0.5 blends width and height
            // scaling equally.
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject rootObject = new GameObject("Combo", typeof(RectTransform), typeof(CanvasGroup));
            rootObject.transform.SetParent(canvas.transform, false);
            rootRect = (RectTransform)rootObject.transform;
            group = rootObject.GetComponent<CanvasGroup>();

            // ×multiplier, right-aligned — the first element players read
            GameObject multObject = new GameObject("Multiplier", typeof(RectTransform), typeof(TextMeshProUGUI));
            multObject.transform.SetParent(rootRect, false);
            multiplierText = multObject.GetComponent<TextMeshProUGUI>();
            ConfigureText(multiplierText, multiplierFontSize, multiplierColor, TextAlignmentOptions.Right);

            // kill count, small, left of the multiplier
            GameObject killsObject = new GameObject("Kills", typeof(RectTransform), typeof(TextMeshProUGUI));
            killsObject.transform.SetParent(rootRect, false);
            killsText = killsObject.GetComponent<TextMeshProUGUI>();
            ConfigureText(killsText, killsFontSize, killsColor, TextAlignmentOptions.Right);

            // decay bar at the bottom of the cluster
            GameObject backObject = new GameObject("DecayBack", typeof(RectTransform), typeof(Image));
            backObject.transform.SetParent(rootRect, false);
            Image decayBack = backObject.GetComponent<Image>();
            decayBack.color = decayBarBackColor;
            decayBack.raycastTarget = false;

            GameObject fillObject = new GameObject("DecayFill", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(backObject.transform, false);
            decayFill = fillObject.GetComponent<Image>();
            decayFill.color = decayBarColor;
            decayFill.raycastTarget = false;
            // A Filled image needs a sprite to fill; a white one lets the Image color tint it
            // exactly.
            decayFill.sprite = CreateWhiteSprite();
            decayFill.type = Image.Type.Filled;
            decayFill.fillMethod = Image.FillMethod.Horizontal;
            // Anchored on the right, so as fillAmount falls the bar shrinks toward the right edge.
            decayFill.fillOrigin = (int)Image.OriginHorizontal.Right;

            ApplyLayout();
        }

        private void ApplyLayout()
        {
            rootRect.anchorMin = new Vector2(1f, 1f);
            rootRect.anchorMax = new Vector2(1f, 1f);
            rootRect.pivot = new Vector2(1f, 1f);
            rootRect.anchoredPosition = position;
            rootRect.sizeDelta = size;

            RectTransform multRect = multiplierText.rectTransform;
            multRect.anchorMin = new Vector2(0f, 0f);
            multRect.anchorMax = new Vector2(1f, 1f);
            // Lifts the text above the decay bar: with height 3 the bottom edge sits 5 units up.
            multRect.offsetMin = new Vector2(0f, decayBarHeight + 2f);
            multRect.offsetMax = new Vector2(0f, 0f);
            multiplierText.fontSize = multiplierFontSize;

            RectTransform killsRect = killsText.rectTransform;
            killsRect.anchorMin = new Vector2(0f, 0f);
            killsRect.anchorMax = new Vector2(1f, 1f);
            killsRect.offsetMin = new Vector2(0f, decayBarHeight + 2f);
            // Ends the kill label's right edge short of the multiplier: with size 26 that is 41.6
            // units in from the cluster's right side.
            killsRect.offsetMax = new Vector2(-(multiplierFontSize * 1.6f), 0f);
            killsText.fontSize = killsFontSize;

            // The decay bar shrinks with the countdown (filled from the right).
            RectTransform barRect = (RectTransform)decayFill.transform.parent;
            barRect.anchorMin = new Vector2(0f, 0f);
            barRect.anchorMax = new Vector2(1f, 0f);
            // Bottom-center pivot with height-only sizeDelta keeps the bar a full-width strip
            // along the cluster's bottom edge.
            barRect.pivot = new Vector2(0.5f, 0f);
            barRect.anchoredPosition = Vector2.zero;
            barRect.sizeDelta = new Vector2(0f, decayBarHeight);

            RectTransform fillRect = decayFill.rectTransform;
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
        }

        private void ConfigureText(TMP_Text text, float fontSizeValue, Color color, TextAlignmentOptions alignment)
        {
            if (font != null)
            {
                text.font = font;
            }
            text.fontSize = fontSizeValue;
            text.color = color;
            text.alignment = alignment;
            text.raycastTarget = false;
        }

        private static Sprite CreateWhiteSprite()
        {
            // A 1x1 RGBA texture without mipmaps, point-filtered so the single pixel is never
            // blended.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.SetPixel(0, 0, Color.white);
            texture.Apply(false, false);
            return Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
        }
    }
}
