/*
 * Shows the player's lives as a "label: current/max" line on a screen-space overlay canvas it
 * builds itself. The line is redrawn whenever the bound OneHitHealth reports a lives change or
 * death. The health reference falls back to a component on this object in Awake, and events are
 * subscribed in OnEnable. The text is built in Start before the first refresh, so events arriving
 * before Start are ignored. The canvas sits at the scene root and is destroyed together with this
 * component.
 */
using TopDown.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    public class PlayerLivesHud : MonoBehaviour
    {
        [SerializeField] private OneHitHealth health;
        /// <summary>
        /// livesText is only assigned when the runtime HUD is built, so with this off Refresh
        /// always returns early.
        /// </summary>
        [SerializeField] private bool createRuntimeHud = true;
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private string label = "Vidas";
        [SerializeField] private Vector2 anchoredPosition = new Vector2(16f, -16f);
        [SerializeField] private Color textColor = Color.white;
        [SerializeField] private Color warningColor = new Color(1f, 0.35f, 0.25f, 1f);

        private TMP_Text livesText;
        private GameObject runtimeHudRoot;

        private void Awake()
        {
            if (health == null)
            {
                TryGetComponent(out health);
            }
        }

        private void OnEnable()
        {
            if (health != null)
            {
                health.LivesChanged += OnLivesChanged;
                health.Died += OnDied;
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

        private void OnDisable()
        {
            if (health != null)
            {
                health.LivesChanged -= OnLivesChanged;
                health.Died -= OnDied;
            }
        }

        private void OnDestroy()
        {
            if (runtimeHudRoot != null)
            {
                Destroy(runtimeHudRoot);
            }
        }

        private void CreateRuntimeHud()
        {
            // Guards against building a second canvas.
            if (runtimeHudRoot != null)
            {
                return;
            }

            // Not parented to this object, which is why OnDestroy removes it explicitly.
            runtimeHudRoot = new GameObject("Player Lives HUD", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas canvas = runtimeHudRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            CanvasScaler scaler = runtimeHudRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            var textObject = new GameObject("Lives Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(runtimeHudRoot.transform, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = new Vector2(180f, 28f);

            livesText = textObject.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                livesText.font = font;
            }

            livesText.fontSize = 16f;
            livesText.alignment = TextAlignmentOptions.Left;
        }

        private void OnLivesChanged(OneHitHealth _, int __, int ___)
        {
            Refresh();
        }

        private void OnDied(OneHitHealth _)
        {
            Refresh();
        }

        private void Refresh()
        {
            if (livesText == null || health == null)
            {
                return;
            }

            livesText.text = $"{label}: {health.CurrentLives}/{health.MaxLives}";
            // Uses warningColor at one life or fewer, zero included; with the default label,
            // "Vidas: 1/3" already takes it.
            livesText.color = health.CurrentLives <= 1 ? warningColor : textColor;
        }
    }
}
