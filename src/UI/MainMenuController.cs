/*
 * Builds a full-screen menu entirely in code at Start and drives it by polling mouse, keyboard and
 * gamepad each frame. The menu has a canvas, a background, a title, a souls counter, a centered
 * button stack and a separate language button. Each view (Main, Shop, Scores) clears the shared
 * entries list, refills it with label, action and enabled delegates, and recreates the buttons.
 * RefreshVisuals then re-reads those delegates every frame, so text and colours follow language,
 * souls and purchase changes without a rebuild. BuildUi must run before any Show method, because
 * RebuildButtons and ShowLeaderboard use the container and canvas it creates.
 */
using System;
using System.Collections.Generic;
using TopDown.Loc;
using TopDown.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Main menu built in code at scene start, with Main, Shop and Scores views.
    /// Buttons are in plain Unity UGUI; style and layout are SerializeField-driven.
    /// Set <see cref="gameSceneName"/> to make Play load a different scene.
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// Picks which entries are built and which layout fields RebuildButtons uses. The Shop view
        /// also swaps the title text, the Scores view shows the leaderboard, and Cancel only acts
        /// outside Main.
        /// </summary>
        private enum View { Main, Shop, Scores }

        [Header("Title")]
        [Tooltip("Game title shown on the menu. Left untranslated by default (proper noun).")]
        [SerializeField] private string gameTitle = "RONIN SURVIVORS";

        [Header("Scenes")]
        [SerializeField] private string gameSceneName = "SampleScene";

        [Header("Shop: Extra Life")]
        [SerializeField, Min(1)] private int extraLifeBaseCost = 25;
        [SerializeField, Min(0)] private int extraLifeCostIncrement = 20;
        /// <summary>
        /// Once MetaProgress.ExtraLivesPurchased reaches this value, the shop label switches to its
        /// max text and BuyExtraLife does nothing.
        /// </summary>
        [SerializeField, Min(1)] private int extraLifeMaxPurchases = 10;

        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private Color backgroundColor = new Color(0.04f, 0.05f, 0.08f, 1f);
        [SerializeField] private Color titleColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private Color accentColor = new Color(0.45f, 0.85f, 1f, 1f);
        [SerializeField] private Color buttonColor = new Color(0.10f, 0.12f, 0.17f, 0.96f);
        [SerializeField] private Color buttonSelectedColor = new Color(0.20f, 0.45f, 0.70f, 1f);
        [SerializeField] private Color buttonDisabledColor = new Color(0.08f, 0.08f, 0.10f, 0.9f);
        [SerializeField] private Color textColor = Color.white;

        [Header("Layout - Title")]
        [Tooltip("Title offset from the top-center of the screen (x right, y down is negative).")]
        [SerializeField] private Vector2 titlePosition = new Vector2(0f, -50f);
        [SerializeField] private Vector2 titleSize = new Vector2(560f, 70f);
        [SerializeField] private float titleFontSize = 40f;

        [Header("Layout - Souls Counter")]
        [Tooltip("Souls counter offset from the top-right corner.")]
        [SerializeField] private Vector2 soulsPosition = new Vector2(-18f, -16f);
        [SerializeField] private float soulsFontSize = 18f;

        [Header("Layout - Buttons")]
        [Tooltip("Center of the button stack, offset from the screen center. Used for the Main view.")]
        [SerializeField] private Vector2 buttonsCenter = new Vector2(0f, -10f);
        [SerializeField] private Vector2 buttonSize = new Vector2(320f, 46f);
        [SerializeField] private float buttonSpacing = 12f;
        [SerializeField] private float buttonFontSize = 20f;
        [Tooltip("First entry sits at the top of the stack when enabled; otherwise at the bottom.")]
        [SerializeField] private bool firstEntryOnTop = true;

        [Header("Layout - Shop Buttons (optional, falls back to Main)")]
        [Tooltip("Center of the button stack in the Shop view. If non-zero, overrides 'buttonsCenter'.")]
        [SerializeField] private Vector2 shopButtonsCenter = new Vector2(0f, -10f);
        [SerializeField] private Vector2 shopButtonSize = new Vector2(320f, 46f);
        [SerializeField] private float shopButtonSpacing = 12f;
        [SerializeField] private float shopButtonFontSize = 20f;
        [Tooltip("If true, Shop uses its own layout fields above. If false, Shop reuses the Main layout.")]
        [SerializeField] private bool useShopLayout = true;

        [Header("Layout - Language Button (separate, bottom-right)")]
        [Tooltip("Offset of the language button from the bottom-right corner (x left, y up).")]
        [SerializeField] private Vector2 languageButtonOffset = new Vector2(-18f, 18f);
        [Tooltip("Size of the language button. Make Y larger so the localized label fits comfortably.")]
        [SerializeField] private Vector2 languageButtonSize = new Vector2(220f, 56f);
        [SerializeField] private float languageButtonFontSize = 18f;

        [Header("Leaderboard Panel")]
        [SerializeField] private Vector2 leaderboardSize = new Vector2(560f, 320f);
        [SerializeField] private Vector2 leaderboardPosition = new Vector2(0f, -10f);
        [Tooltip("Position of the 'HIGH SCORES' title inside the leaderboard panel, anchored at the panel's top-center. y is downward from the top edge (negative = down).")]
        [SerializeField] private Vector2 leaderboardTitlePosition = new Vector2(0f, -8f);
        [Tooltip("Position of the RANK/NAME/SCORE column header row, anchored at the panel's top-center. y is downward from the top edge (negative = down).")]
        [SerializeField] private Vector2 leaderboardHeaderRowPosition = new Vector2(0f, -40f);
        [Tooltip("Vertical offset of the body (the rows list) from the panel's top edge. Increase to push rows further down.")]
        [SerializeField] private float leaderboardBodyTopOffset = 60f;
        [Tooltip("Column widths as fractions of the panel width. x=RANK, y=NAME, z=SCORE. They should sum to ~1.0.")]
        [SerializeField] private Vector3 leaderboardColumnWidths = new Vector3(0.18f, 0.40f, 0.42f);
        [SerializeField] private Color leaderboardRowColor = new Color(0.10f, 0.12f, 0.17f, 0.6f);
        [SerializeField] private Color leaderboardHighlightColor = new Color(1f, 0.85f, 0.30f, 1f);

        /// <summary>
        /// Entries of the current view, in button order, and the index space for selectedIndex. The
        /// language entry is kept out of it, so keyboard and gamepad navigation never land on that
        /// button.
        /// </summary>
        private readonly List<MenuEntry> entries = new List<MenuEntry>();
        private View view = View.Main;
        private Canvas canvas;
        private RectTransform buttonContainer;
        private TMP_Text soulsText;
        private TMP_Text headerText;
        /// <summary>
        /// Shared by mouse hover, stick/arrow navigation and Submit. RebuildButtons resets it to 0
        /// on every view change.
        /// </summary>
        private int selectedIndex;
        /// <summary>
        /// Countdown in unscaled seconds. A vertical input moves the selection only once this has
        /// reached zero or below.
        /// </summary>
        private float navReArmTime;
        private MenuEntry languageEntry;
        private RectTransform languageButtonRect;
        private Image languageButtonBackground;
        private TMP_Text languageButtonText;
        private LeaderboardPanel leaderboardPanel;
        /// <summary>
        /// Size and position the current panel was built with. OnValidate compares them against the
        /// inspector values to decide whether the panel must be recreated.
        /// </summary>
        private Vector2 _lastLeaderboardSize;
        private Vector2 _lastLeaderboardPosition;

        /// <summary>
        /// Repeat interval while a direction is held. It is also set after each rebuild, so a
        /// direction still held from the previous view does not move the new selection at once.
        /// </summary>
        private const float NavReArmDelay = 0.18f;
        /// <summary>
        /// Combined vertical input must exceed this magnitude to count as a move. Anything at or
        /// below it counts as released.
        /// </summary>
        private const float StickThreshold = 0.5f;

        /// <summary>
        /// Subscribes to a static event. The matching removal in OnDisable stops a disabled or
        /// destroyed menu from being called back.
        /// </summary>
        private void OnEnable()
        {
            MetaProgress.SoulsChanged += OnSoulsChanged;
        }

        private void OnDisable()
        {
            MetaProgress.SoulsChanged -= OnSoulsChanged;
        }

        private void OnValidate()
        {
            // SerializeField edits in the inspector don't go through Awake/Start, so the buttons
            // and labels built at startup would keep the old layout if we changed layout values
            // in the inspector while the menu was already built. Rebuild the visible bits here so
            // tweaks are reflected immediately.
            if (!Application.isPlaying) return;
            // Before Start has run BuildUi there is nothing to rebuild. Rebuilding also resets the
            // selection to the first entry.
            if (buttonContainer != null && entries.Count > 0)
            {
                RebuildButtons();
            }
            if (leaderboardPanel != null)
            {
                // Always refresh the editable text positions on inspector edits: this lets
                // designers drag the three leaderboard header labels into place without
                // restarting Play, which a panel-level size/position change wouldn't cover.
                leaderboardPanel.SetTitlePosition(leaderboardTitlePosition);
                leaderboardPanel.SetHeaderRowPosition(leaderboardHeaderRowPosition);
                leaderboardPanel.SetColumnWidths(leaderboardColumnWidths);

                // The panel itself anchors once at construction, so a position/size change
                // still needs a rebuild for the new bounds to take effect.
                if (_lastLeaderboardSize != leaderboardSize
                    || _lastLeaderboardPosition != leaderboardPosition)
                {
                    // Nulling the field makes ShowLeaderboard build a fresh panel. If the Scores
                    // view isn't open, that happens on the next visit to it.
                    leaderboardPanel.Destroy();
                    leaderboardPanel = null;
                    if (view == View.Scores)
                    {
                        ShowLeaderboard();
                    }
                }
            }
        }

        private void Start()
        {
            // BuildUi creates the canvas and button container that ShowMain's RebuildButtons
            // needs, so the two calls must stay in this order.
            BuildUi();
            ShowMain();
        }

        private void Update()
        {
            // Mouse hover is applied first, then keyboard and gamepad may move the selection, and
            // visuals are refreshed last so the colours reflect both.
            HandleMouse();
            HandleNavigation();
            RefreshVisuals();
        }

        /// <summary>
        /// Canvas scaling uses a 640x360 reference with a 0.5 width/height match, so every layout
        /// value in the inspector is in reference pixels. On a 1280x720 screen both ratios are 2,
        /// giving a scale factor of 2.
        /// </summary>
        private void BuildUi()
        {
            GameObject canvasObject = new GameObject(
                "Main Menu Canvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            // Every image and text here has raycastTarget off, so clicks never reach a UGUI event
            // system. HandleMouse hit-tests rectangles itself instead.
            Image background = CreateImage("Background", canvas.transform, backgroundColor);
            Stretch(background.rectTransform);

            headerText = CreateText("Title", canvas.transform, gameTitle, titleFontSize, titleColor, TextAlignmentOptions.Center);
            RectTransform titleRect = headerText.rectTransform;
            // Anchor and pivot at the top-centre, so titlePosition is measured down from the top
            // edge; the default y of -50 moves the title 50 reference pixels below it.
            titleRect.anchorMin = new Vector2(0.5f, 1f);
            titleRect.anchorMax = new Vector2(0.5f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = titlePosition;
            titleRect.sizeDelta = titleSize;

            // Starts empty; RefreshVisuals fills in the localized souls count on the first frame
            // and on each souls change. Anchored top-right with a fixed 260x26 box.
            soulsText = CreateText("Souls", canvas.transform, string.Empty, soulsFontSize, accentColor, TextAlignmentOptions.Right);
            RectTransform souls = soulsText.rectTransform;
            souls.anchorMin = new Vector2(1f, 1f);
            souls.anchorMax = new Vector2(1f, 1f);
            souls.pivot = new Vector2(1f, 1f);
            souls.anchoredPosition = soulsPosition;
            souls.sizeDelta = new Vector2(260f, 26f);

            GameObject buttonsObject = new GameObject("Buttons", typeof(RectTransform));
            buttonsObject.transform.SetParent(canvas.transform, false);
            buttonContainer = buttonsObject.GetComponent<RectTransform>();
            // Buttons are placed relative to this container's centre. Their positions are not
            // limited to its 240-pixel height.
            buttonContainer.anchorMin = new Vector2(0.5f, 0.5f);
            buttonContainer.anchorMax = new Vector2(0.5f, 0.5f);
            buttonContainer.pivot = new Vector2(0.5f, 0.5f);
            buttonContainer.anchoredPosition = buttonsCenter;
            buttonContainer.sizeDelta = new Vector2(buttonSize.x, 240f);

            BuildLanguageButton();
        }

        /// <summary>
        /// Anchor and pivot at the bottom-right, so the default offset (-18, 18) places the button
        /// 18 pixels left of and above that corner. The entry gets Rect, Background and Text so
        /// HandleMouse and RefreshVisuals can use it. It has no Enabled delegate, so it is always
        /// active.
        /// </summary>
        private void BuildLanguageButton()
        {
            languageEntry = new MenuEntry
            {
                Label = LanguageLabel,
                Action = CycleLanguage
            };

            languageButtonBackground = CreateImage("LanguageButton", canvas.transform, buttonColor);
            languageButtonRect = languageButtonBackground.rectTransform;
            languageButtonRect.anchorMin = new Vector2(1f, 0f);
            languageButtonRect.anchorMax = new Vector2(1f, 0f);
            languageButtonRect.pivot = new Vector2(1f, 0f);
            languageButtonRect.anchoredPosition = languageButtonOffset;
            languageButtonRect.sizeDelta = languageButtonSize;

            languageButtonText = CreateText("LanguageLabel", languageButtonRect,
                languageEntry.Label(), languageButtonFontSize, textColor, TextAlignmentOptions.Center);
            Stretch(languageButtonText.rectTransform);

            languageEntry.Rect = languageButtonRect;
            languageEntry.Background = languageButtonBackground;
            languageEntry.Text = languageButtonText;
        }

        private void ShowMain()
        {
            view = View.Main;
            entries.Clear();
            // Labels are lambdas, not fixed strings, so RefreshVisuals picks up a language change
            // without rebuilding the buttons. Entries must be filled before RebuildButtons runs.
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.play"), Action = StartGame });
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.shop"), Action = ShowShop });
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.scores"), Action = ShowScores });
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.quit"), Action = QuitGame });
            RebuildButtons();
            HideLeaderboard();
        }

        private void ShowShop()
        {
            view = View.Shop;
            entries.Clear();
            entries.Add(new MenuEntry
            {
                Label = ExtraLifeLabel,
                Action = BuyExtraLife,
                Enabled = CanBuyExtraLife
            });
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.back"), Action = ShowMain });
            RebuildButtons();
            HideLeaderboard();
        }

        private void ShowScores()
        {
            view = View.Scores;
            entries.Clear();
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.back"), Action = ShowMain });
            RebuildButtons();
            ShowLeaderboard();
        }

        private void ShowLeaderboard()
        {
            // The panel is created once and kept between visits; HideLeaderboard only deactivates
            // it. Refresh is called here with 0, and RefreshVisuals repeats the same call every
            // frame while the Scores view is open.
            if (leaderboardPanel == null)
            {
                leaderboardPanel = new LeaderboardPanel(
                    canvas.transform, font, leaderboardSize, leaderboardPosition,
                    accentColor, leaderboardRowColor, leaderboardHighlightColor, textColor,
                    headerFontSize: 18f, rowFontSize: 22f,
                    titlePosition: leaderboardTitlePosition,
                    headerRowPosition: leaderboardHeaderRowPosition,
                    bodyTopOffset: leaderboardBodyTopOffset,
                    columnWidths: leaderboardColumnWidths);
                _lastLeaderboardSize = leaderboardSize;
                _lastLeaderboardPosition = leaderboardPosition;
            }
            leaderboardPanel.SetActive(true);
            leaderboardPanel.Refresh(0);
        }

        private void HideLeaderboard()
        {
            // Null-conditional because the panel only exists after the first Scores visit, and
            // OnValidate may have discarded it.
            leaderboardPanel?.SetActive(false);
        }

        /// <summary>
        /// Old buttons are destroyed and new ones are laid out symmetrically around the container
        /// centre. With 4 entries, height 46 and spacing 12: stride = 58 and firstOffset = 3 * 58 *
        /// 0.5 = 87. With firstEntryOnTop, the rows sit at y = 87, 29, -29, -87. The two-entry Shop
        /// gives 29 and -29.
        /// </summary>
        private void RebuildButtons()
        {
            for (int i = buttonContainer.childCount - 1; i >= 0; i--)
            {
                Destroy(buttonContainer.GetChild(i).gameObject);
            }

            // Pick the layout for the current view. Shop can override with its own fields.
            Vector2 layoutCenter = (view == View.Shop && useShopLayout) ? shopButtonsCenter : buttonsCenter;
            Vector2 layoutButtonSize = (view == View.Shop && useShopLayout) ? shopButtonSize : buttonSize;
            float layoutSpacing = (view == View.Shop && useShopLayout) ? shopButtonSpacing : buttonSpacing;
            float layoutFontSize = (view == View.Shop && useShopLayout) ? shopButtonFontSize : buttonFontSize;

            buttonContainer.anchoredPosition = layoutCenter;
            // Clamps the row height to at least 1 so a zero or negative size can't collapse or
            // invert the stride.
            float rowHeight = Mathf.Max(1f, layoutButtonSize.y);
            float stride = rowHeight + layoutSpacing;
            int count = entries.Count;
            float firstOffset = (count - 1) * stride * 0.5f;
            float dir = firstEntryOnTop ? -1f : 1f;
            for (int i = 0; i < count; i++)
            {
                MenuEntry entry = entries[i];
                Image bg = CreateImage($"Button_{i}", buttonContainer, buttonColor);
                RectTransform rect = bg.rectTransform;
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(layoutButtonSize.x, rowHeight);
                rect.anchoredPosition = new Vector2(0f, firstOffset + dir * i * stride);

                TMP_Text label = CreateText($"Label_{i}", rect, entry.Label(), layoutFontSize,
                    textColor, TextAlignmentOptions.Center);
                Stretch(label.rectTransform);

                // Stores the created objects on the entry so hit-testing and per-frame recolouring
                // can find them.
                entry.Rect = rect;
                entry.Background = bg;
                entry.Text = label;
            }

            selectedIndex = 0;
            // Re-arms the repeat timer so input that switched views is not applied again to the
            // new list.
            navReArmTime = NavReArmDelay;
            RefreshVisuals();
        }

        private void HandleNavigation()
        {
            // Uses unscaled time so navigation still works when Time.timeScale is 0.
            navReArmTime -= Time.unscaledDeltaTime;
            float vertical = ReadVertical();
            if (Mathf.Abs(vertical) > StickThreshold)
            {
                // Holding down with 4 entries moves 0 to 1 at once, then to 2, 3 and back to 0 at
                // 0.18-second steps. Negative input (down) means the next index.
                if (navReArmTime <= 0f)
                {
                    Move(vertical < 0f ? 1 : -1);
                    navReArmTime = NavReArmDelay;
                }
            }
            else
            {
                // Releasing the input clears any remaining wait, so the next deliberate press
                // moves immediately. Only a held direction is rate-limited.
                navReArmTime = Mathf.Min(navReArmTime, 0f);
            }

            if (SubmitPressed())
            {
                // The activated action may switch views, which rebuilds entries and resets
                // selectedIndex within this same call.
                Activate(selectedIndex);
            }

            if (CancelPressed() && view != View.Main)
            {
                ShowMain();
            }

            // Keyboard shortcut for cycling languages.
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.lKey.wasPressedThisFrame)
            {
                CycleLanguage();
            }

            // Gamepad right shoulder also cycles, matching keyboard behaviour for non-mouse players.
            Gamepad gamepad = Gamepad.current;
            if (gamepad != null && gamepad.rightShoulder.wasPressedThisFrame)
            {
                CycleLanguage();
            }
        }

        /// <summary>
        /// Screen-point tests pass a null camera, which suits the Screen Space Overlay canvas.
        /// Hovering a button selects it every frame the pointer rests there, overriding keyboard
        /// navigation. The loop stops at the first entry containing the point.
        /// </summary>
        private void HandleMouse()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }

            Vector2 mousePos = mouse.position.ReadValue();
            for (int i = 0; i < entries.Count; i++)
            {
                RectTransform rect = entries[i].Rect;
                if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, mousePos, null))
                {
                    selectedIndex = i;
                    if (mouse.leftButton.wasPressedThisFrame)
                    {
                        Activate(i);
                    }
                    break;
                }
            }

            // The language button isn't part of the entry stack; check it
            // directly so clicking it cycles languages.
            if (languageButtonRect != null &&
                RectTransformUtility.RectangleContainsScreenPoint(languageButtonRect, mousePos, null))
            {
                if (mouse.leftButton.wasPressedThisFrame && languageEntry != null)
                {
                    languageEntry.Action?.Invoke();
                }
            }
        }

        /// <summary>
        /// Adding Count before the modulo keeps the index non-negative when moving up from the top.
        /// With 4 entries, index 0 and delta -1 gives (0 - 1 + 4) % 4 = 3.
        /// </summary>
        private void Move(int delta)
        {
            if (entries.Count == 0)
            {
                return;
            }
            selectedIndex = (selectedIndex + delta + entries.Count) % entries.Count;
        }

        /// <summary>
        /// Out-of-range indices and disabled entries are ignored silently. An entry without an
        /// Enabled delegate always counts as enabled.
        /// </summary>
        private void Activate(int index)
        {
            if (index < 0 || index >= entries.Count)
            {
                return;
            }
            MenuEntry entry = entries[index];
            if (entry.Enabled != null && !entry.Enabled())
            {
                return;
            }
            entry.Action?.Invoke();
        }

        /// <summary>
        /// Sums keyboard, stick and d-pad input, then clamps the total to -1..1, with up as
        /// positive. Opposite keys cancel each other. W held with the stick at -0.3 gives 0.7,
        /// which passes the threshold and moves up.
        /// </summary>
        private float ReadVertical()
        {
            float vertical = 0f;

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.upArrowKey.isPressed || keyboard.wKey.isPressed) vertical += 1f;
                if (keyboard.downArrowKey.isPressed || keyboard.sKey.isPressed) vertical -= 1f;
            }

            Gamepad gamepad = Gamepad.current;
            if (gamepad != null)
            {
                vertical += gamepad.leftStick.y.ReadValue();
                if (gamepad.dpad.up.isPressed) vertical += 1f;
                if (gamepad.dpad.down.isPressed) vertical -= 1f;
            }

            return Mathf.Clamp(vertical, -1f, 1f);
        }

        /// <summary>
        /// Submit is Enter, Space or numpad Enter on the keyboard, or the south face button on a
        /// gamepad, counted only on the frame it is pressed.
        /// </summary>
        private bool SubmitPressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.enterKey.wasPressedThisFrame ||
                    keyboard.spaceKey.wasPressedThisFrame ||
                    keyboard.numpadEnterKey.wasPressedThisFrame)
                {
                    return true;
                }
            }

            Gamepad gamepad = Gamepad.current;
            return gamepad != null && gamepad.buttonSouth.wasPressedThisFrame;
        }

        /// <summary>
        /// Cancel is Escape or the gamepad east face button.
        /// </summary>
        private bool CancelPressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                return true;
            }

            Gamepad gamepad = Gamepad.current;
            return gamepad != null && gamepad.buttonEast.wasPressedThisFrame;
        }

        private void StartGame()
        {
            // Always resume at full speed; leaving the game scene with stale Time.timeScale would freeze it on next load.
            Time.timeScale = 1f;
            // Loading by name needs the scene to be listed in the build settings.
            SceneManager.LoadScene(gameSceneName);
        }

        private void QuitGame()
        {
            // Application.Quit has no effect when running inside the editor.
            Application.Quit();
        }

        private int ExtraLifeCost()
        {
            return extraLifeBaseCost + MetaProgress.ExtraLivesPurchased * extraLifeCostIncrement;
        }

        private bool ExtraLifeMaxed()
        {
            // Compares against the inspector cap, so lowering the cap below the saved purchase
            // count also counts as maxed.
            return MetaProgress.ExtraLivesPurchased >= extraLifeMaxPurchases;
        }

        private bool CanBuyExtraLife()
        {
            // Needs both an open slot and enough souls for the current price. Shared by the
            // button's Enabled check.
            return !ExtraLifeMaxed() && MetaProgress.Souls >= ExtraLifeCost();
        }

        private string ExtraLifeLabel()
        {
            if (ExtraLifeMaxed())
            {
                // The max text is formatted with the cap, while the normal text gets the current
                // price and the number already bought, in that argument order.
                return Localization.Format("shop.extra_life_max", extraLifeMaxPurchases);
            }
            return Localization.Format("shop.extra_life", ExtraLifeCost(), MetaProgress.ExtraLivesPurchased);
        }

        private string LanguageLabel()
        {
            // Shows the current language by its native name, so the button stays readable
            // whichever language is active.
            return Localization.Format("menu.language", Localization.NativeName(Localization.Current));
        }

        private void CycleLanguage()
        {
            // Labels pick up the new language on the next RefreshVisuals.
            Localization.CycleLanguage();
        }

        private void BuyExtraLife()
        {
            // Repeats the max check so the action stays guarded even if it is called without going
            // through Activate.
            if (ExtraLifeMaxed())
            {
                return;
            }

            // TrySpendSouls decides whether the price can be paid, and the purchase count only
            // goes up when it succeeds. The explicit refresh updates the price label right away.
            if (MetaProgress.TrySpendSouls(ExtraLifeCost()))
            {
                MetaProgress.IncrementExtraLives();
                RefreshVisuals();
            }
        }

        /// <summary>
        /// Keeps the counter and the shop's enabled state current when souls change elsewhere.
        /// </summary>
        private void OnSoulsChanged()
        {
            RefreshVisuals();
        }

        /// <summary>
        /// Runs every frame and after changes, re-evaluating each Label and Enabled delegate.
        /// Colour priority is disabled, then selected, then normal, so a disabled entry that is
        /// selected still shows the disabled colour. Disabled text keeps its RGB at 0.45 alpha. The
        /// language button always uses the normal colour.
        /// </summary>
        private void RefreshVisuals()
        {
            if (soulsText != null)
            {
                soulsText.text = Localization.Format("menu.souls", MetaProgress.Souls);
            }

            // Title follows the active view so the shop shows its own header instead of the game name.
            if (headerText != null)
            {
                headerText.text = view == View.Shop
                    ? Localization.Get("menu.shop_title")
                    : gameTitle;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                MenuEntry entry = entries[i];
                if (entry.Background == null)
                {
                    continue;
                }

                bool enabled = entry.Enabled == null || entry.Enabled();
                bool selected = i == selectedIndex;
                entry.Background.color = !enabled ? buttonDisabledColor
                    : selected ? buttonSelectedColor
                    : buttonColor;

                if (entry.Text != null)
                {
                    entry.Text.text = entry.Label();
                    entry.Text.color = enabled
                        ? textColor
                        : new Color(textColor.r, textColor.g, textColor.b, 0.45f);
                }
            }

            if (languageButtonBackground != null)
            {
                languageButtonBackground.color = buttonColor;
            }

            if (languageButtonText != null && languageEntry != null)
            {
                languageButtonText.text = languageEntry.Label();
                languageButtonText.color = textColor;
            }

            if (leaderboardPanel != null && view == View.Scores)
            {
                leaderboardPanel.Refresh(0);
            }
        }

        /// <summary>
        /// Images are created without raycast targets because HandleMouse does its own hit-testing.
        /// </summary>
        private Image CreateImage(string objectName, Transform parent, Color color)
        {
            GameObject go = new GameObject(objectName, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Falls back to the TextMeshPro default font when none is assigned. Text never blocks
        /// pointer raycasts.
        /// </summary>
        private TMP_Text CreateText(string objectName, Transform parent, string content,
            float size, Color color, TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }
            text.text = content;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Fills the parent rect exactly: full anchors and zero offsets.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// One menu button. Label, Action and Enabled are set when the entry is created; Rect,
        /// Background and Text are filled in by RebuildButtons or BuildLanguageButton. A null
        /// Enabled means always enabled.
        /// </summary>
        private sealed class MenuEntry
        {
            public Func<string> Label;
            public Action Action;
            public Func<bool> Enabled;
            public RectTransform Rect;
            public Image Background;
            public TMP_Text Text;
        }
    }
}
