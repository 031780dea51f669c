/*
 * Keeps a right-aligned text showing the run score from ScoreTracker, formatted through the
 * localization key gameover.score. The score arrives two ways: through the static ScoreChanged
 * event, and through a per-frame poll of ScoreTracker.Instance that redraws only when the value
 * differs from the last one shown. The canvas is built in Start and parented under this object,
 * and Refresh ignores scores until then.
 */
using TopDown.Loc;
using TopDown.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Single-line soul score counter placed at the top-right of the gameplay HUD,
    /// directly under the Souls counter. Shows the current run score in real time.
    /// </summary>
    public class ScoreHud : MonoBehaviour
    {
        [Header("Layout")]
        [Tooltip("Offset from the top-right corner of the screen. Souls counter sits top-right too; place this just below it.")]
        [SerializeField] private Vector2 position = new Vector2(-18f, -48f);
        [SerializeField] private Vector2 size = new Vector2(260f, 26f);

        [Header("Style")]
        [SerializeField] private Color color = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private float fontSize = 18f;
        [SerializeField] private TMP_FontAsset font;

        private TMP_Text _text;

        private void OnEnable()
        {
            // Static event: the handler stays registered until OnDisable removes it.
            ScoreTracker.ScoreChanged += OnScoreChanged;
        }

        private void OnDisable()
        {
            ScoreTracker.ScoreChanged -= OnScoreChanged;
        }

        /// <summary>
        /// Holds the last score written to the text. It is only set once the text exists, so until
        /// then the poll keeps retrying.
        /// </summary>
        private int _lastScore = -1;

        private void Start()
        {
            BuildUi();
            // Shows 0 when no tracker instance exists.
            Refresh(ScoreTracker.Instance != null ? ScoreTracker.Instance.Score : 0);
        }

        private void Update()
        {
            var current = ScoreTracker.Instance != null ? ScoreTracker.Instance.Score : 0;
            // The poll catches changes that raise no event, and does nothing while the value is
            // unchanged.
            if (current != _lastScore)
            {
                Refresh(current);
            }
        }

        private void OnScoreChanged(int newScore)
        {
            Refresh(newScore);
        }

        private void Refresh(int score)
        {
            if (_text == null) return;
            _lastScore = score;
            _text.text = Localization.Format("gameover.score", score);
        }

        private void BuildUi()
        {
            var canvasGO = new GameObject("Score HUD Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGO.transform.SetParent(transform, false);
            var canvas = canvasGO.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 50 draws this canvas over any overlay canvases with a lower sorting order.
            canvas.sortingOrder = 50;
            var scaler = canvasGO.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            var go = new GameObject("ScoreLabel", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(canvas.transform, false);
            _text = go.GetComponent<TextMeshProUGUI>();
            if (font != null) _text.font = font;
            _text.fontSize = fontSize;
            _text.color = color;
            _text.alignment = TextAlignmentOptions.Right;
            _text.raycastTarget = false;

            var rectTransform = _text.rectTransform;
            rectTransform.anchorMin = new Vector2(1f, 1f);
            rectTransform.anchorMax = new Vector2(1f, 1f);
            rectTransform.pivot = new Vector2(1f, 1f);
            // Anchor and pivot sit at the top-right, so the default (-18, -48) moves the box 18
            // units left and 48 down from that corner.
            rectTransform.anchoredPosition = position;
            rectTransform.sizeDelta = size;
        }
    }
}
