/*
 * Drives the end-of-run screen: when the assigned player health raises Died, it waits 0.6
 * real-time seconds, pauses the game by zeroing Time.timeScale, builds an overlay canvas entirely
 * in code and shows the finalized score. If HighScoreStore reports that the score qualifies,
 * Update routes keyboard and gamepad input to a three-letter initials editor. Confirming that
 * entry submits it and switches to the leaderboard; a score that does not qualify goes straight to
 * the leaderboard. From the leaderboard, input either reloads the active scene or loads the main
 * menu scene, restoring the time scale first. A private phase value gates all per-frame input, and
 * all timing uses unscaled time because the game stays paused while the screen is up.
 */
using System.Collections;
using TMPro;
using TopDown.Core;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Listens for the player's OneHitHealth.Died, then takes over the
    /// screen with a game-over panel:
    ///   1) Initials entry — three slots, classic top-arcade flow.
    ///      Keyboard: A-Z letters, Backspace, Enter to confirm.
    ///      Gamepad:  Left/Right to switch slot, Up/Down to cycle letter,
    ///                North (Y) to confirm.
    ///   2) Submit final score + initials to HighScoreStore.
    ///   3) Show leaderboard listing and a Restart prompt.
    /// </summary>
    public class GameOverController : MonoBehaviour
    {
        [Header("Wiring")]
        [SerializeField] private OneHitHealth playerHealth;

        [Header("Scenes")]
        [SerializeField] private string mainMenuSceneName = "MainMenu";

        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private Color backgroundColor = new Color(0.02f, 0.02f, 0.05f, 0.92f);
        [SerializeField] private Color titleColor = new Color(1f, 0.32f, 0.28f, 1f);
        [SerializeField] private Color scoreColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private Color slotColor = new Color(0.10f, 0.12f, 0.17f, 1f);
        [SerializeField] private Color slotSelectedColor = new Color(0.95f, 0.78f, 0.25f, 1f);
        [SerializeField] private Color textColor = Color.white;
        [SerializeField] private Color hintColor = new Color(0.7f, 0.75f, 0.85f, 1f);
        [SerializeField] private Color rowColor = new Color(0.08f, 0.09f, 0.13f, 0.5f);
        [SerializeField] private Color highlightColor = new Color(1f, 0.85f, 0.3f, 1f);

        [Header("Layout")]
        [SerializeField] private Vector2 panelSize = new Vector2(560f, 360f);
        [SerializeField] private float titleFontSize = 36f;
        [SerializeField] private float scoreFontSize = 24f;
        [SerializeField] private float slotSize = 64f;
        [SerializeField] private float slotSpacing = 16f;
        [SerializeField] private float slotFontSize = 38f;
        [SerializeField] private float hintFontSize = 16f;
        [SerializeField] private float leaderboardFontSize = 18f;
        [SerializeField] private float leaderboardHeaderSize = 20f;

        [Header("Layout - Panel Texts (positions anchored at top-center of the panel; y is downward)")]
        [Tooltip("'GAME OVER' title position from the panel's top edge.")]
        [SerializeField] private Vector2 titlePosition = new Vector2(0f, -18f);
        [Tooltip("'SCORE: N' label position from the panel's top edge.")]
        [SerializeField] private Vector2 scorePosition = new Vector2(0f, -76f);
        [Tooltip("'NEW HIGH SCORE!' label position from the panel's top edge.")]
        [SerializeField] private Vector2 newHighPosition = new Vector2(0f, -116f);
        [Tooltip("Bottom hint text position from the panel's bottom edge. y is upward from the bottom edge (positive = up).")]
        [SerializeField] private Vector2 hintPosition = new Vector2(0f, 20f);

        [Tooltip("Position of the 'HIGH SCORES' title inside the leaderboard panel, anchored at the panel's top-center. y is downward from the top edge (negative = down).")]
        [SerializeField] private Vector2 leaderboardTitlePosition = new Vector2(0f, -8f);
        [Tooltip("Position of the RANK/NAME/SCORE column header row inside the leaderboard, anchored at the leaderboard's top-center. y is downward.")]
        [SerializeField] private Vector2 leaderboardHeaderRowPosition = new Vector2(0f, -40f);

        [Tooltip("Vertical offset of the body (rows list) from the leaderboard's top edge.")]
        [SerializeField] private float leaderboardBodyTopOffset = 60f;

        [Tooltip("Column widths as fractions of the leaderboard width. x=RANK, y=NAME, z=SCORE. Sum should be ~1.0.")]
        [SerializeField] private Vector3 leaderboardColumnWidths = new Vector3(0.18f, 0.40f, 0.42f);

        /// <summary>
        /// AwaitingDeath and Done make Update ignore all input; Initials and Leaderboard select
        /// which handler runs each frame.
        /// </summary>
        private enum Phase { AwaitingDeath, Initials, Leaderboard, Done }

        private Phase _phase = Phase.AwaitingDeath;
        private Canvas _canvas;
        private GameObject _panel;
        /// <summary>
        /// Three fixed slots indexed by _selectedSlot and filled by BuildUi, so UpdateSlotVisuals
        /// needs the UI to exist first.
        /// </summary>
        private readonly Image[] _slotBackgrounds = new Image[3];
        private readonly TMP_Text[] _slotTexts = new TMP_Text[3];
        /// <summary>
        /// Letters are only ever written from Alphabet, and they are reset to AAA each time the
        /// initials phase starts.
        /// </summary>
        private readonly char[] _initials = { 'A', 'A', 'A' };
        private TMP_Text _titleText;
        private TMP_Text _scoreText;
        private TMP_Text _newHighText;
        private TMP_Text _hintText;
        private LeaderboardPanel _leaderboard;

        /// <summary>
        /// Slot index from 0 to 2; MoveSlot wraps around, while AdvanceSlot and RetreatSlot stop at
        /// the ends.
        /// </summary>
        private int _selectedSlot;
        /// <summary>
        /// Rank returned by HighScoreStore.Submit and handed to LeaderboardPanel.Refresh.
        /// </summary>
        private int _achievedRank;

        // simple cooldown for stick nav so it doesn't fire
        // every frame the stick is held
        private float _navReArmTime;
        private float _letterReArmTime;
        /// <summary>
        /// Seconds between repeated slot moves while the left stick is held past StickThreshold, so
        /// holding it right moves about one slot every 0.16 s.
        /// </summary>
        private const float NavReArmDelay    = 0.16f;
        private const float LetterReArmDelay = 0.11f;
        /// <summary>
        /// Absolute horizontal stick deflection that counts as a press.
        /// </summary>
        private const float StickThreshold   = 0.5f;

        /// <summary>
        /// The order defines cycling, so index 25 'Z' wraps to index 0 'A'; GetAlphaKey uses the
        /// same indices.
        /// </summary>
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        private void OnEnable()
        {
            // Guarded because the inspector field may be empty; the matching unsubscribe in
            // OnDisable stops a disabled controller from reacting to Died.
            if (playerHealth != null)
                playerHealth.Died += OnPlayerDied;
        }

        private void OnDisable()
        {
            if (playerHealth != null)
                playerHealth.Died -= OnPlayerDied;
        }

        private void OnValidate()
        {
            // when the user drags a position field in the inspector during play,
            // reapply the layout to the live UI immediately. The UI doesn't
            // exist at edit time, so guard on whether one exists.
            if (!Application.isPlaying || _titleText == null) return;
            RepositionTexts();
        }

        /// <summary>
        /// Reapplies only anchored positions and the leaderboard's title, header and column
        /// settings to texts that already exist; sizes, fonts and colors are not reapplied. Each
        /// target is null-checked because only BuildUi creates them.
        /// </summary>
        private void RepositionTexts()
        {
            if (_titleText != null)
            {
                _titleText.rectTransform.anchoredPosition =
                    new Vector2(titlePosition.x, titlePosition.y);
            }
            if (_scoreText != null)
            {
                _scoreText.rectTransform.anchoredPosition = scorePosition;
            }
            if (_newHighText != null)
            {
                _newHighText.rectTransform.anchoredPosition = newHighPosition;
            }
            if (_hintText != null)
            {
                _hintText.rectTransform.anchoredPosition = hintPosition;
            }
            if (_leaderboard != null)
            {
                _leaderboard.SetTitlePosition(leaderboardTitlePosition);
                _leaderboard.SetHeaderRowPosition(leaderboardHeaderRowPosition);
                _leaderboard.SetColumnWidths(leaderboardColumnWidths);
            }
        }

        private void Update()
        {
            // Nothing is built before death, and after Restart or GoToMenu the phase is Done, so
            // presses during the scene load do nothing.
            if (_phase == Phase.AwaitingDeath || _phase == Phase.Done)
                return;

            // Unscaled time is needed because Show sets timeScale to 0; the scaled delta would be
            // zero and the stick cooldown would never expire.
            _navReArmTime -= Time.unscaledDeltaTime;
            _letterReArmTime -= Time.unscaledDeltaTime;

            if (_phase == Phase.Initials)
            {
                HandleInitialsInput();
            }
            else if (_phase == Phase.Leaderboard)
            {
                HandleLeaderboardInput();
            }
        }

        // ----------------------------------------------------------- flow --

        private void OnPlayerDied(OneHitHealth _)
        {
            // Each Died event starts its own coroutine; on a repeat event BuildUi returns early,
            // but Show still resets the texts and phase.
            StartCoroutine(ShowAfterDelay(0.6f));
        }

        private IEnumerator ShowAfterDelay(float delay)
        {
            // wait so the death animation gets a beat to land before we
            // freeze the screen behind the panel
            yield return new WaitForSecondsRealtime(delay);
            Show();
        }

        private void Show()
        {
            // The game is paused before the UI is built, so everything on this screen runs on
            // unscaled time.
            Time.timeScale = 0f;
            BuildUi();

            // The finalized score decides which phase follows: a qualifying score goes to initials
            // entry and any other goes straight to the leaderboard.
            int score = ScoreTracker.FinalizeScore();
            bool qualifies = HighScoreStore.Qualifies(score);

            _titleText.text = Localization.Get("gameover.title");
            _scoreText.text = Localization.Format("gameover.score", score);
            _newHighText.gameObject.SetActive(qualifies);
            _newHighText.text = Localization.Get("gameover.new_high");

            _phase = qualifies ? Phase.Initials : Phase.Leaderboard;
            if (qualifies)
            {
                _initialsGroup.gameObject.SetActive(true);
                _hintText.text = Localization.Get("gameover.enter_hint");
                _leaderboard.SetActive(false);
                ResetInitials();
                UpdateSlotVisuals();
            }
            else
            {
                _initialsGroup.gameObject.SetActive(false);
                _hintText.text = Localization.Get("gameover.restart");
                _leaderboard.SetActive(true);
                // Here 0 is passed as the rank, whereas ConfirmInitials passes the rank returned
                // by Submit.
                _leaderboard.Refresh(0);
            }
        }

        /// <summary>
        /// BuildUi sets this to the row holding the three slots, and it is toggled between phases.
        /// </summary>
        private GameObject _initialsGroup;

        // --------------------------------------------------------------- ui --

        private void BuildUi()
        {
            // The canvas is built once per controller instance and reused if Show runs again;
            // layout fields changed later reach the texts only through RepositionTexts.
            if (_canvas != null) return;

            var canvasGo = new GameObject("GameOver Canvas", typeof(Canvas), typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);
            _canvas = canvasGo.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sorting order draws this overlay above overlay canvases with lower values.
            _canvas.sortingOrder = 100;

            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against a 640x360 reference with width and height weighted equally, so the
            // sizes in these layout fields stay proportional across resolutions.
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            var fullscreenBg = NewImage(_canvas.transform, "Background", backgroundColor);
            // A full-screen tinted image sits behind the panel and hides the frozen game view.
            Stretch(fullscreenBg.rectTransform);

            _panel = new GameObject("Panel", typeof(RectTransform));
            _panel.transform.SetParent(_canvas.transform, false);
            var prt = _panel.GetComponent<RectTransform>();
            prt.anchorMin = new Vector2(0.5f, 0.5f);
            prt.anchorMax = new Vector2(0.5f, 0.5f);
            prt.pivot = new Vector2(0.5f, 0.5f);
            prt.anchoredPosition = Vector2.zero;
            prt.sizeDelta = panelSize;

            _titleText = NewText(prt, "Title", "", titleFontSize, titleColor, TextAlignmentOptions.Center);
            // PositionAtTop pins the title to the panel's top edge with a height of 1.4 times its
            // font size (36 gives 50.4 by default). Only x is then overwritten, so titlePosition.x
            // applies while y comes from yFromTop.
            PositionAtTop(_titleText.rectTransform, panelSize, titlePosition.y,
                new Vector2(panelSize.x, titleFontSize * 1.4f));
            _titleText.rectTransform.anchoredPosition = new Vector2(
                titlePosition.x,
                _titleText.rectTransform.anchoredPosition.y);

            _scoreText = NewText(prt, "Score", "", scoreFontSize, scoreColor, TextAlignmentOptions.Center);
            // Same top-center anchoring as PositionAtTop, set inline, so scorePosition.y is
            // measured down from the panel's top edge.
            _scoreText.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            _scoreText.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _scoreText.rectTransform.pivot = new Vector2(0.5f, 1f);
            _scoreText.rectTransform.anchoredPosition = scorePosition;
            _scoreText.rectTransform.sizeDelta = new Vector2(panelSize.x, scoreFontSize * 1.4f);

            _newHighText = NewText(prt, "NewHigh", "", scoreFontSize, highlightColor, TextAlignmentOptions.Center);
            _newHighText.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            _newHighText.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _newHighText.rectTransform.pivot = new Vector2(0.5f, 1f);
            _newHighText.rectTransform.anchoredPosition = newHighPosition;
            _newHighText.rectTransform.sizeDelta = new Vector2(panelSize.x, scoreFontSize * 1.4f);
            // Hidden until Show decides whether the score qualifies.
            _newHighText.gameObject.SetActive(false);

            // initials slot row — center-middle of the panel
            var initialsRoot = new GameObject("Initials", typeof(RectTransform));
            initialsRoot.transform.SetParent(prt, false);
            _initialsGroup = initialsRoot;
            var irt = initialsRoot.GetComponent<RectTransform>();
            irt.anchorMin = new Vector2(0.5f, 0.5f);
            irt.anchorMax = new Vector2(0.5f, 0.5f);
            irt.pivot = new Vector2(0.5f, 0.5f);
            // Raised 20 units above the panel center.
            irt.anchoredPosition = new Vector2(0f, 20f);
            irt.sizeDelta = new Vector2(slotSize * 3f + slotSpacing * 2f, slotSize + 20f);

            for (int i = 0; i < 3; i++)
            {
                var bg = NewImage(irt, $"Slot_{i}", slotColor);
                var bgRt = bg.rectTransform;
                bgRt.anchorMin = new Vector2(0.5f, 0.5f);
                bgRt.anchorMax = new Vector2(0.5f, 0.5f);
                bgRt.pivot = new Vector2(0.5f, 0.5f);
                bgRt.sizeDelta = new Vector2(slotSize, slotSize);
                // Slot i sits (i - 1) steps from the center; with slotSize 64 and spacing 16 the x
                // values are -80, 0 and 80, matching the row width of 3*64 + 2*16 = 224.
                float x = (i - 1) * (slotSize + slotSpacing);
                bgRt.anchoredPosition = new Vector2(x, 0f);
                _slotBackgrounds[i] = bg;

                var t = NewText(bgRt, $"Letter_{i}", "A", slotFontSize, textColor, TextAlignmentOptions.Center);
                // The letter text fills its slot, so centered alignment puts it in the middle of
                // the square.
                Stretch(t.rectTransform);
                _slotTexts[i] = t;
            }

            // hint pinned to the bottom of the panel
            _hintText = NewText(prt, "Hint", "", hintFontSize, hintColor, TextAlignmentOptions.Center);
            _hintText.rectTransform.anchorMin = new Vector2(0.5f, 0f);
            _hintText.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            _hintText.rectTransform.pivot = new Vector2(0.5f, 0f);
            // Anchored at the bottom center with the pivot at the bottom, so hintPosition.y is
            // measured upward from the panel's bottom edge.
            _hintText.rectTransform.anchoredPosition = hintPosition;
            _hintText.rectTransform.sizeDelta = new Vector2(panelSize.x, hintFontSize * 1.6f);

            // The leaderboard takes 95% by 62% of the panel, which is 532 by 223.2 with the
            // default 560 by 360, and is offset 10 units down. It starts hidden and shares the
            // panel with the initials row.
            _leaderboard = new LeaderboardPanel(prt, font,
                new Vector2(panelSize.x * 0.95f, panelSize.y * 0.62f),
                new Vector2(0f, -10f), titleColor, rowColor, highlightColor, scoreColor,
                leaderboardFontSize, leaderboardHeaderSize,
                leaderboardTitlePosition, leaderboardHeaderRowPosition, leaderboardBodyTopOffset,
                leaderboardColumnWidths);
            _leaderboard.SetActive(false);
        }

        // -------------------------------------------------------- initials --

        private void HandleInitialsInput()
        {
            // Keyboard input is checked before gamepad input, and every branch returns after
            // acting, so at most one action runs per frame.
            var kb = Keyboard.current;
            var gp = Gamepad.current;

            // keyboard letter input — snap to whatever key was pressed
            if (kb != null)
            {
                // Typing a letter writes it into the selected slot and advances; a letter typed in
                // the third slot confirms immediately, so typing K, A, T submits "KAT".
                for (int i = 0; i < Alphabet.Length; i++)
                {
                    var key = GetAlphaKey(i);
                    if (key != null && kb[key.Value].wasPressedThisFrame)
                    {
                        _initials[_selectedSlot] = Alphabet[i];
                        UpdateSlotVisuals();
                        AdvanceSlot();
                        return;
                    }
                }

                // Backspace only moves back a slot and leaves that slot's letter as it was.
                if (kb.backspaceKey.wasPressedThisFrame)
                {
                    RetreatSlot();
                    return;
                }
                if (kb.leftArrowKey.wasPressedThisFrame)
                {
                    MoveSlot(-1);
                    return;
                }
                if (kb.rightArrowKey.wasPressedThisFrame)
                {
                    MoveSlot(1);
                    return;
                }
                if (kb.upArrowKey.wasPressedThisFrame)
                {
                    CycleLetter(+1);
                    return;
                }
                if (kb.downArrowKey.wasPressedThisFrame)
                {
                    CycleLetter(-1);
                    return;
                }
                // Enter, Space or keypad Enter confirm whatever letters are shown, even if fewer
                // than three were typed.
                if (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame
                    || kb.numpadEnterKey.wasPressedThisFrame)
                {
                    ConfirmInitials();
                    return;
                }
            }

            // gamepad letter input
            if (gp != null)
            {
                // Read before the d-pad checks but used only by the cooldown-gated stick
                // navigation below; the vertical stick axis is not read.
                float stickX = gp.leftStick.x.ReadValue();
                if (gp.dpad.left.wasPressedThisFrame)
                {
                    MoveSlot(-1);
                    return;
                }
                if (gp.dpad.right.wasPressedThisFrame)
                {
                    MoveSlot(1);
                    return;
                }
                if (gp.dpad.up.wasPressedThisFrame)
                {
                    CycleLetter(+1);
                    return;
                }
                if (gp.dpad.down.wasPressedThisFrame)
                {
                    CycleLetter(-1);
                    return;
                }

                // analog stick treated as held key with cooldown
                if (_navReArmTime <= 0f)
                {
                    // Once the cooldown has run out, a deflection past ±0.5 moves one slot and
                    // re-arms it for 0.16 s; a stick inside the dead zone re-arms nothing, so the
                    // next push acts at once.
                    if (stickX <= -StickThreshold) { MoveSlot(-1); _navReArmTime = NavReArmDelay; return; }
                    if (stickX >=  StickThreshold) { MoveSlot(+1); _navReArmTime = NavReArmDelay; return; }
                }

                if (gp.buttonNorth.wasPressedThisFrame)
                {
                    ConfirmInitials();
                }
            }
        }

        private void CycleLetter(int delta)
        {
            // IndexOf falls back to 0 for a character outside Alphabet, and adding Alphabet.Length
            // before the modulo keeps the result non-negative: 'A' (0) with delta -1 gives (0 - 1
            // + 26) % 26 = 25, which is 'Z'.
            int idx = Alphabet.IndexOf(_initials[_selectedSlot]);
            if (idx < 0) idx = 0;
            idx = (idx + delta + Alphabet.Length) % Alphabet.Length;
            _initials[_selectedSlot] = Alphabet[idx];
            UpdateSlotVisuals();
        }

        private void MoveSlot(int delta)
        {
            // Wraps in both directions: from slot 0, delta -1 gives (0 - 1 + 3) % 3 = 2.
            _selectedSlot = (_selectedSlot + delta + 3) % 3;
            UpdateSlotVisuals();
        }

        private void AdvanceSlot()
        {
            // Unlike MoveSlot this never wraps; advancing past the last slot submits the entry.
            if (_selectedSlot < 2)
            {
                _selectedSlot++;
                UpdateSlotVisuals();
            }
            else
            {
                ConfirmInitials();
            }
        }

        private void RetreatSlot()
        {
            // At slot 0 nothing changes.
            if (_selectedSlot > 0)
            {
                _selectedSlot--;
                UpdateSlotVisuals();
            }
        }

        private void ConfirmInitials()
        {
            // The score is read from ScoreTracker.FinalizeScore again at submit time, and the
            // value Submit returns becomes the rank the leaderboard refreshes with.
            int finalScore = ScoreTracker.FinalizeScore();
            _achievedRank = HighScoreStore.Submit(new string(_initials), finalScore);

            _initialsGroup.SetActive(false);
            _leaderboard.SetActive(true);
            _leaderboard.Refresh(_achievedRank);
            _hintText.text = Localization.Get("gameover.restart");
            // The phase changes last, so input goes to HandleLeaderboardInput from the next frame
            // on; the confirming press was read with wasPressedThisFrame and does not also count
            // as a restart.
            _phase = Phase.Leaderboard;
        }

        private void ResetInitials()
        {
            // Called from Show before UpdateSlotVisuals, so every qualifying run starts at AAA
            // with the first slot selected.
            _initials[0] = 'A';
            _initials[1] = 'A';
            _initials[2] = 'A';
            _selectedSlot = 0;
        }

        private void UpdateSlotVisuals()
        {
            for (int i = 0; i < 3; i++)
            {
                // Only the selected slot gets the highlight color; the others revert to slotColor.
                _slotBackgrounds[i].color = i == _selectedSlot ? slotSelectedColor : slotColor;
                _slotTexts[i].text = _initials[i].ToString();
            }
        }

        /// <summary>
        /// Enter, Space, keypad Enter, R and gamepad North restart; Escape and gamepad East load
        /// the main menu instead.
        /// </summary>
        private void HandleLeaderboardInput()
        {
            var kb = Keyboard.current;
            var gp = Gamepad.current;

            if (kb != null)
            {
                if (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame
                    || kb.numpadEnterKey.wasPressedThisFrame || kb.rKey.wasPressedThisFrame)
                {
                    Restart();
                    return;
                }
                if (kb.escapeKey.wasPressedThisFrame)
                {
                    GoToMenu();
                    return;
                }
            }

            if (gp != null)
            {
                if (gp.buttonNorth.wasPressedThisFrame)
                {
                    Restart();
                    return;
                }
                if (gp.buttonEast.wasPressedThisFrame)
                {
                    GoToMenu();
                    return;
                }
            }
        }

        private void Restart()
        {
            // The phase becomes Done first so Update ignores input while the scene loads, and
            // timeScale is restored because it is global and persists across scene loads.
            _phase = Phase.Done;
            Time.timeScale = 1f;
            // Reloads the current scene by its build index, starting the run over.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        private void GoToMenu()
        {
            _phase = Phase.Done;
            Time.timeScale = 1f;
            SceneManager.LoadScene(mainMenuSceneName);
        }

        /// <summary>
        /// Maps an Alphabet index to the matching Input System key, so index i and Alphabet[i] name
        /// the same letter; indices outside 0 to 25 give null, which HandleInitialsInput skips.
        /// </summary>
        private static Key? GetAlphaKey(int index)
        {
            switch (index)
            {
                case 0: return Key.A;
                case 1: return Key.B;
                case 2: return Key.C;
                case 3: return Key.D;
                case 4: return Key.E;
                case 5: return Key.F;
                case 6: return Key.G;
                case 7: return Key.H;
                case 8: return Key.I;
                case 9: return Key.J;
                case 10: return Key.K;
                case 11: return Key.L;
                case 12: return Key.M;
                case 13: return Key.N;
                case 14: return Key.O;
                case 15: return Key.P;
                case 16: return Key.Q;
                case 17: return Key.R;
                case 18: return Key.S;
                case 19: return Key.T;
                case 20: return Key.U;
                case 21: return Key.V;
                case 22: return Key.W;
                case 23: return Key.X;
                case 24: return Key.Y;
                case 25: return Key.Z;
                default: return null;
            }
        }

        /// <summary>
        /// Raycasting is disabled on every image and text created here, so the GraphicRaycaster
        /// ignores them for pointer events.
        /// </summary>
        private Image NewImage(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        private TMP_Text NewText(Transform parent, string name, string content, float size,
            Color color, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var tmp = go.GetComponent<TextMeshProUGUI>();
            // With no font assigned, the component's own default font stays.
            if (font != null) tmp.font = font;
            tmp.text = content;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.raycastTarget = false;
            return tmp;
        }

        // anchor to top-center and offset down — for texts pinned to the top
        // of their parent rect
        private static void PositionAtTop(RectTransform rect, Vector2 panelSize, float yFromTop, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // With the pivot on the top edge, yFromTop is the distance from the parent's top to
            // the text's top, and negative values move the text down.
            rect.anchoredPosition = new Vector2(0f, yFromTop);
            rect.sizeDelta = size;
        }

        private static void Stretch(RectTransform rect)
        {
            // Anchors spanning 0 to 1 with zero offsets make the rect exactly fill its parent at
            // any size.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
