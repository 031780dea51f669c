/*
 * Pauses play to offer the player a choice of upgrade cards whenever a qualifying wave clear or a
 * level-up event arrives. Both events only increment a pending count; TryStartNextReward starts
 * one RewardRoutine at a time. That routine draws weighted cards from the pool, freezes time,
 * builds a throwaway overlay canvas and polls keyboard, pad and mouse every frame until a card is
 * confirmed. The pick is passed to PlayerUpgrades and counted in appliedStacks; then the canvas is
 * destroyed, time is restored and the next pending reward, if any, starts. appliedStacks drives
 * stack caps, synergy gates and the level suffix on cards, so it must be updated before the next
 * draw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TopDown.Core;
using TMPro;
using TopDown.Loc;
using TopDown.Spawning;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDown.Progression
{
    // Reinforcement loop: every N cleared waves (or level-ups) the action
    // pauses, cards are drawn from a weighted pool and the player picks one
    // with A/D + Enter (or mouse / pad). The chosen effect is applied to the
    // player through PlayerUpgrades and the game resumes.
    //
    // Fully data-driven: add or tweak cards in the inspector without touching code.
    public class UpgradeRewardController : MonoBehaviour
    {
        /// <summary>
        /// One card entry in the pool. The getters clamp the raw serialized values (Weight to at
        /// least 0, MaxStacks to at least 1, RequiredStacks to at least 0), so a bad inspector
        /// value cannot give a negative draw weight or a cap of zero stacks.
        /// </summary>
        [Serializable]
        public class UpgradeDefinition
        {
            [SerializeField] private string title = "Mejora";
            [SerializeField, TextArea] private string description = string.Empty;
            [SerializeField] private UpgradeType type = UpgradeType.MoveSpeed;
            [SerializeField] private float magnitude = 1f;
            [SerializeField, Min(0f)] private float weight = 1f;
            [SerializeField, Min(1)] private int maxStacks = 3;
            [SerializeField] private Color accentColor = new Color(0.45f, 0.75f, 1f, 1f);

            /// <summary>
            /// A requiredStacks of 0 disables the gate, and IsAvailable then ignores requiredType
            /// entirely.
            /// </summary>
            [Header("Synergy Gate (optional)")]
            [Tooltip("Only offer this card once the player has taken the required card enough times. " +
                     "Leave requiredStacks at 0 for no prerequisite.")]
            [SerializeField] private UpgradeType requiredType = UpgradeType.MoveSpeed;
            [SerializeField, Min(0)] private int requiredStacks;
            [Tooltip("Evolution cards get an EVO tag on their title and a stronger visual accent.")]
            [SerializeField] private bool isEvolution;

            public string Title => title;
            public string Description => description;
            public UpgradeType Type => type;
            public float Magnitude => magnitude;
            public float Weight => Mathf.Max(0f, weight);
            public int MaxStacks => Mathf.Max(1, maxStacks);
            public Color AccentColor => accentColor;
            public UpgradeType RequiredType => requiredType;
            public int RequiredStacks => Mathf.Max(0, requiredStacks);
            public bool IsEvolution => isEvolution;

            public UpgradeDefinition()
            {
            }

            /// <summary>
            /// Builds an ungated card. Values are stored as given and only clamped when read
            /// through the properties.
            /// </summary>
            public UpgradeDefinition(string title, string description, UpgradeType type, float magnitude, float weight, int maxStacks, Color accentColor)
            {
                this.title = title;
                this.description = description;
                this.type = type;
                this.magnitude = magnitude;
                this.weight = weight;
                this.maxStacks = maxStacks;
                this.accentColor = accentColor;
            }

            /// <summary>
            /// Sets the prerequisite on this same instance and returns it, so a gate can be chained
            /// onto the constructor inside an Add call, as BuildDefaultPool does. A negative stacks
            /// value becomes 0, which means no gate.
            /// </summary>
            public UpgradeDefinition WithGate(UpgradeType required, int stacks, bool evolution = false)
            {
                requiredType = required;
                requiredStacks = Mathf.Max(0, stacks);
                isEvolution = evolution;
                return this;
            }
        }

        [Header("Flow")]
        [SerializeField] private bool rewardOnWaveCleared = true;
        [SerializeField] private bool rewardOnLevelUp = true;
        /// <summary>
        /// Only wave numbers that are multiples of this value grant a reward; 1 rewards every wave.
        /// </summary>
        [SerializeField, Min(1)] private int rewardEveryNWaves = 1;
        /// <summary>
        /// Upper bound on cards shown; fewer appear when fewer cards pass IsAvailable.
        /// </summary>
        [SerializeField, Min(1)] private int choicesPerReward = 3;

        [Header("References")]
        [SerializeField] private WaveSpawner waveSpawner;
        [SerializeField] private PlayerUpgrades playerUpgrades;
        /// <summary>
        /// Optional; it is only read to hide the Heal card when lives are full.
        /// </summary>
        [SerializeField] private OneHitHealth playerHealth;
        [SerializeField] private PlayerExperience playerExperience;

        [Header("Card Pool")]
        [SerializeField] private List<UpgradeDefinition> upgradePool = new List<UpgradeDefinition>();

        [Header("UI Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private Color titleColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private Color cardBackgroundColor = new Color(0.08f, 0.09f, 0.13f, 0.96f);
        [SerializeField] private Color cardSelectedColor = new Color(0.16f, 0.2f, 0.3f, 1f);
        [SerializeField] private Color overlayColor = new Color(0f, 0f, 0f, 0.72f);

        /// <summary>
        /// Stacks taken so far per upgrade type, counted by this controller alone. IsAvailable
        /// compares it against MaxStacks and synergy gates, and BuildUi uses it for the level
        /// suffix.
        /// </summary>
        private readonly Dictionary<UpgradeType, int> appliedStacks = new Dictionary<UpgradeType, int>();
        /// <summary>
        /// Cards drawn for the reward currently on screen; their order matches cardViews and
        /// selectedIndex.
        /// </summary>
        private readonly List<UpgradeDefinition> rolledOptions = new List<UpgradeDefinition>();
        /// <summary>
        /// Card visuals in the same order as rolledOptions, rebuilt by BuildUi and emptied by
        /// Teardown.
        /// </summary>
        private readonly List<CardView> cardViews = new List<CardView>();

        private Canvas canvas;
        private GameObject uiRoot;
        private Coroutine rewardRoutine;
        /// <summary>
        /// Rewards requested while another one is on screen; TryStartNextReward drains them one at
        /// a time.
        /// </summary>
        private int pendingRewards;
        private int selectedIndex;
        /// <summary>
        /// Stays -1 while the player is still choosing. HandleSelectionInput sets it to the chosen
        /// index, which ends the wait loop in RewardRoutine.
        /// </summary>
        private int confirmedIndex = -1;
        private bool isShowing;
        /// <summary>
        /// Unscaled time before which the analog stick is ignored, so holding it steps once per
        /// 0.25 s instead of once per frame.
        /// </summary>
        private float stickReArmTime;
        /// <summary>
        /// Cursor position from the previous frame, used to tell a moving cursor from a resting
        /// one.
        /// </summary>
        private Vector2 lastMousePosition;
        /// <summary>
        /// Physics step captured in Awake and written back each time play resumes.
        /// </summary>
        private float baseFixedDeltaTime = 0.02f;

        /// <summary>
        /// Per-card references that RefreshCardVisuals restyles every frame.
        /// </summary>
        private class CardView
        {
            public Image background;
            public RectTransform rect;
            public Color accent;
        }

        /// <summary>
        /// Captures the physics step before any reward can change time. The pool is filled from
        /// code only when the inspector list is empty.
        /// </summary>
        private void Awake()
        {
            baseFixedDeltaTime = Time.fixedDeltaTime;

            if (upgradePool == null || upgradePool.Count == 0)
            {
                BuildDefaultPool();
            }
        }

        /// <summary>
        /// References are resolved before subscribing, because the event sources may come from a
        /// scene lookup rather than from the inspector.
        /// </summary>
        private void OnEnable()
        {
            EnsureReferences();

            if (waveSpawner != null)
            {
                waveSpawner.WaveCleared += OnWaveCleared;
            }

            if (playerExperience != null)
            {
                playerExperience.LeveledUp += OnLeveledUp;
            }
        }

        /// <summary>
        /// Unsubscribes from the same objects OnEnable subscribed to. If the component is disabled
        /// while a choice is open, the overlay is destroyed and the time scale and physics step are
        /// restored, so the game is not left frozen.
        /// </summary>
        private void OnDisable()
        {
            if (waveSpawner != null)
            {
                waveSpawner.WaveCleared -= OnWaveCleared;
            }

            if (playerExperience != null)
            {
                playerExperience.LeveledUp -= OnLeveledUp;
            }

            if (isShowing)
            {
                Teardown();
                Time.timeScale = 1f;
                Time.fixedDeltaTime = baseFixedDeltaTime;
                isShowing = false;
                rewardRoutine = null;
            }
        }

        /// <summary>
        /// Fills only missing references: the spawner through a scene-wide search, and the three
        /// player components from the object tagged Player. Anything not found stays null, and
        /// callers check for that.
        /// </summary>
        private void EnsureReferences()
        {
            if (waveSpawner == null)
            {
                waveSpawner = FindAnyObjectByType<WaveSpawner>();
            }

            if (playerUpgrades == null || playerHealth == null || playerExperience == null)
            {
                GameObject playerObject = GameObject.FindGameObjectWithTag("Player");

                if (playerObject != null)
                {
                    if (playerUpgrades == null)
                    {
                        playerUpgrades = playerObject.GetComponent<PlayerUpgrades>();
                    }

                    if (playerHealth == null)
                    {
                        playerHealth = playerObject.GetComponent<OneHitHealth>();
                    }

                    if (playerExperience == null)
                    {
                        playerExperience = playerObject.GetComponent<PlayerExperience>();
                    }
                }
            }
        }

        /// <summary>
        /// With rewardEveryNWaves = 3, wave 6 gives 6 % 3 = 0 and grants a reward, while wave 7
        /// gives 1 and is skipped. The Max keeps the divisor at least 1.
        /// </summary>
        private void OnWaveCleared(int wave)
        {
            if (!rewardOnWaveCleared)
            {
                return;
            }

            if (wave % Mathf.Max(1, rewardEveryNWaves) != 0)
            {
                return;
            }

            RequestReward();
        }

        /// <summary>
        /// Every level-up counts, whatever the level reached; the wave interval does not apply
        /// here.
        /// </summary>
        private void OnLeveledUp(PlayerExperience source, int newLevel)
        {
            if (!rewardOnLevelUp)
            {
                return;
            }

            RequestReward();
        }

        /// <summary>
        /// Without PlayerUpgrades there is nothing to apply a card to, so the request is dropped
        /// rather than queued. Otherwise it is queued, so two level-ups in the same frame give two
        /// choices in turn instead of overlapping screens.
        /// </summary>
        private void RequestReward()
        {
            EnsureReferences();

            if (playerUpgrades == null)
            {
                return;
            }

            pendingRewards++;
            TryStartNextReward();
        }

        /// <summary>
        /// Starts at most one routine. While isShowing is true, the request stays in pendingRewards
        /// until the running routine finishes and calls back here.
        /// </summary>
        private void TryStartNextReward()
        {
            if (isShowing || pendingRewards <= 0)
            {
                return;
            }

            pendingRewards--;
            rewardRoutine = StartCoroutine(RewardRoutine());
        }

        private IEnumerator RewardRoutine()
        {
            // isShowing is set before the draw, so a request arriving while this routine runs is
            // queued instead of starting a second routine.
            isShowing = true;
            RollOptions();

            // When every card is capped, gated or weightless, the reward ends without pausing.
            // Other queued rewards are not started from here; they wait for the next request.
            if (rolledOptions.Count == 0)
            {
                isShowing = false;
                yield break;
            }

            // A zero time scale stops gameplay, but the coroutine still resumes every frame
            // because yield return null does not depend on scaled time.
            Time.timeScale = 0f;
            BuildUi();

            selectedIndex = 0;
            confirmedIndex = -1;
            stickReArmTime = 0f;

            // The time scale is forced back to 0 each frame in case something else changes it
            // while the choice is open.
            while (confirmedIndex < 0)
            {
                if (Time.timeScale != 0f)
                {
                    Time.timeScale = 0f;
                }

                HandleSelectionInput();
                RefreshCardVisuals();
                yield return null;
            }

            UpgradeDefinition chosen = rolledOptions[Mathf.Clamp(confirmedIndex, 0, rolledOptions.Count - 1)];
            // PlayerUpgrades decides what the magnitude means for each type; this controller only
            // passes the value through.
            playerUpgrades.Apply(chosen.Type, chosen.Magnitude);
            // The local stack count must grow before the next draw, so that caps and gates take
            // this pick into account.
            appliedStacks[chosen.Type] = GetStacks(chosen.Type) + 1;

            Teardown();

            Time.timeScale = 1f;
            Time.fixedDeltaTime = baseFixedDeltaTime;
            isShowing = false;
            rewardRoutine = null;

            // Picks up any rewards that were queued while this one was on screen.
            TryStartNextReward();
        }

        private int GetStacks(UpgradeType type)
        {
            return appliedStacks.TryGetValue(type, out int stacks) ? stacks : 0;
        }

        /// <summary>
        /// A card is offered only if its own stack cap is not reached, its prerequisite stacks are
        /// met and, for Heal, the player is below max lives. Heal is not filtered when no health
        /// component was found.
        /// </summary>
        private bool IsAvailable(UpgradeDefinition definition)
        {
            if (GetStacks(definition.Type) >= definition.MaxStacks)
            {
                return false;
            }

            // Synergy gate: e.g. CounterChain only appears after the player already has DodgeWindow.
            if (definition.RequiredStacks > 0 && GetStacks(definition.RequiredType) < definition.RequiredStacks)
            {
                return false;
            }

            if (definition.Type == UpgradeType.Heal && playerHealth != null && playerHealth.CurrentLives >= playerHealth.MaxLives)
            {
                // Hide the heal card when the player is already at full health.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Weighted draw without replacement. Each pass rolls in [0, totalWeight] and walks the
        /// list adding weights until the roll is covered. The card hit is moved from available to
        /// rolledOptions and its weight is subtracted, so no card appears twice in one reward.
        /// </summary>
        private void RollOptions()
        {
            rolledOptions.Clear();

            var available = new List<UpgradeDefinition>();
            float totalWeight = 0f;

            foreach (UpgradeDefinition definition in upgradePool)
            {
                if (definition == null || definition.Weight <= 0f || !IsAvailable(definition))
                {
                    continue;
                }

                available.Add(definition);
                totalWeight += definition.Weight;
            }

            int count = Mathf.Min(choicesPerReward, available.Count);

            for (int i = 0; i < count; i++)
            {
                // Example: weights 1, 0.9 and 1 give a total of 2.9. A roll of 1.5 passes 1, then
                // stops at 1.9 and picks the second card; after that the total is 2.0 and the list
                // holds the other two.
                float roll = UnityEngine.Random.Range(0f, totalWeight);
                float accumulated = 0f;

                for (int index = 0; index < available.Count; index++)
                {
                    accumulated += available[index].Weight;

                    // The last-index test makes sure a card is picked even if float rounding
                    // leaves the roll just above the final running sum.
                    if (roll <= accumulated || index == available.Count - 1)
                    {
                        UpgradeDefinition chosen = available[index];
                        rolledOptions.Add(chosen);
                        totalWeight -= chosen.Weight;
                        available.RemoveAt(index);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Merges one frame of keyboard, gamepad and mouse input into left, right and confirm
        /// flags, then moves selectedIndex or confirms it.
        /// </summary>
        private void HandleSelectionInput()
        {
            int count = rolledOptions.Count;

            if (count == 0)
            {
                return;
            }

            bool left = false;
            bool right = false;
            bool confirm = false;

            Keyboard keyboard = Keyboard.current;

            if (keyboard != null)
            {
                left |= keyboard.aKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame;
                right |= keyboard.dKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame;
                confirm |= keyboard.spaceKey.wasPressedThisFrame
                           || keyboard.enterKey.wasPressedThisFrame
                           || keyboard.numpadEnterKey.wasPressedThisFrame;
            }

            Gamepad gamepad = Gamepad.current;

            if (gamepad != null)
            {
                left |= gamepad.dpad.left.wasPressedThisFrame;
                right |= gamepad.dpad.right.wasPressedThisFrame;
                confirm |= gamepad.buttonNorth.wasPressedThisFrame;

                // The stick is read as a level, not a press. The 0.5 dead zone and the 0.25 s
                // re-arm turn a held tilt into repeated single steps, and unscaledTime is used
                // because scaled time is frozen.
                float stickX = gamepad.leftStick.ReadValue().x;

                if (Time.unscaledTime >= stickReArmTime && Mathf.Abs(stickX) > 0.5f)
                {
                    if (stickX < 0f)
                    {
                        left = true;
                    }
                    else
                    {
                        right = true;
                    }

                    stickReArmTime = Time.unscaledTime + 0.25f;
                }
            }

            Mouse mouse = Mouse.current;

            if (mouse != null)
            {
                Vector2 mousePosition = mouse.position.ReadValue();
                // A resting cursor leaves the keyboard or pad selection alone.
                bool mouseUsed = mousePosition != lastMousePosition || mouse.leftButton.wasPressedThisFrame;
                lastMousePosition = mousePosition;

                // Cards are hit-tested by their rects because every created image has
                // raycastTarget off. The two-argument test assumes no camera, which matches the
                // screen-space overlay canvas, and the highlight scale counts toward the card's
                // screen area.
                for (int i = 0; i < cardViews.Count; i++)
                {
                    if (mouseUsed
                        && cardViews[i].rect != null
                        && RectTransformUtility.RectangleContainsScreenPoint(cardViews[i].rect, mousePosition))
                    {
                        selectedIndex = i;

                        if (mouse.leftButton.wasPressedThisFrame)
                        {
                            confirm = true;
                        }
                    }
                }
            }

            // Mouse selection is applied first, so a key pressed in the same frame moves on from
            // the hovered card. With 3 cards, left from 0 gives (0 - 1 + 3) % 3 = 2 and right from
            // 2 gives 0. Left wins when both directions are pressed.
            if (left)
            {
                selectedIndex = (selectedIndex - 1 + count) % count;
            }
            else if (right)
            {
                selectedIndex = (selectedIndex + 1) % count;
            }

            // Confirm takes the index after any move made in this same frame.
            if (confirm)
            {
                confirmedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Highlights only the card at selectedIndex, by color and a 6% scale-up, and resets the
        /// others; calling it every frame is what moves the highlight.
        /// </summary>
        private void RefreshCardVisuals()
        {
            for (int i = 0; i < cardViews.Count; i++)
            {
                CardView view = cardViews[i];
                bool isSelected = i == selectedIndex;

                if (view.background != null)
                {
                    view.background.color = isSelected ? cardSelectedColor : cardBackgroundColor;
                }

                if (view.rect != null)
                {
                    view.rect.localScale = Vector3.one * (isSelected ? 1.06f : 1f);
                }
            }
        }

        // ---------------------------------------------------------------- UI

        private void BuildUi()
        {
            // Builds the whole overlay from code under one root, so Teardown can remove it with a
            // single Destroy. Sorting order 1000 draws it above overlay canvases with a lower
            // order.
            uiRoot = new GameObject(
                "Upgrade Reward UI",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));

            canvas = uiRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;

            // Layout numbers below are in units of the 640x360 reference; a match of 0.5 blends
            // width and height scaling.
            CanvasScaler scaler = uiRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            Image overlay = CreateImage("Overlay", uiRoot.transform, overlayColor);
            RectTransform overlayRect = overlay.rectTransform;
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;

            TextMeshProUGUI title = CreateText(
                "Title",
                uiRoot.transform,
                Localization.Get("reward.title"),
                26f,
                titleColor,
                TextAlignmentOptions.Center);

            RectTransform titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0.5f, 1f);
            titleRect.anchorMax = new Vector2(0.5f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -34f);
            titleRect.sizeDelta = new Vector2(560f, 44f);

            cardViews.Clear();

            const float cardWidth = 168f;
            const float cardHeight = 224f;
            const float spacing = 22f;

            // Cards are centered as one row. With 3 cards the row is 3 * 168 + 2 * 22 = 548 wide,
            // startX is -274 + 84 = -190, and the centers fall at -190, 0 and 190. A single card
            // sits at 0.
            int count = rolledOptions.Count;
            float totalWidth = count * cardWidth + (count - 1) * spacing;
            float startX = -totalWidth * 0.5f + cardWidth * 0.5f;

            for (int i = 0; i < count; i++)
            {
                UpgradeDefinition definition = rolledOptions[i];

                Image background = CreateImage($"Card_{i}", uiRoot.transform, cardBackgroundColor);
                RectTransform cardRect = background.rectTransform;
                cardRect.anchorMin = new Vector2(0.5f, 0.5f);
                cardRect.anchorMax = new Vector2(0.5f, 0.5f);
                cardRect.pivot = new Vector2(0.5f, 0.5f);
                cardRect.sizeDelta = new Vector2(cardWidth, cardHeight);
                cardRect.anchoredPosition = new Vector2(startX + i * (cardWidth + spacing), -6f);

                // A stripe across the card's top edge in its accent color, 12 units tall on
                // evolution cards and 8 on others.
                Image accent = CreateImage("Accent", cardRect, definition.AccentColor);
                RectTransform accentRect = accent.rectTransform;
                accentRect.anchorMin = new Vector2(0f, 1f);
                accentRect.anchorMax = new Vector2(1f, 1f);
                accentRect.pivot = new Vector2(0.5f, 1f);
                accentRect.sizeDelta = new Vector2(0f, definition.IsEvolution ? 12f : 8f);
                accentRect.anchoredPosition = Vector2.zero;

                // Evolution cards get a bottom accent strip and an EVO badge.
                if (definition.IsEvolution)
                {
                    Image accentBottom = CreateImage("AccentBottom", cardRect, definition.AccentColor);
                    RectTransform accentBottomRect = accentBottom.rectTransform;
                    accentBottomRect.anchorMin = new Vector2(0f, 0f);
                    accentBottomRect.anchorMax = new Vector2(1f, 0f);
                    accentBottomRect.pivot = new Vector2(0.5f, 0f);
                    accentBottomRect.sizeDelta = new Vector2(0f, 12f);
                    accentBottomRect.anchoredPosition = Vector2.zero;

                    // Falls back to literal text when the localization key is absent.
                    TextMeshProUGUI evoBadge = CreateText(
                        "EvoBadge",
                        cardRect,
                        Localization.Has("card.evo") ? Localization.Get("card.evo") : "EVO",
                        11f,
                        definition.AccentColor,
                        TextAlignmentOptions.Center);

                    RectTransform evoRect = evoBadge.rectTransform;
                    evoRect.anchorMin = new Vector2(0f, 0f);
                    evoRect.anchorMax = new Vector2(1f, 0f);
                    evoRect.pivot = new Vector2(0.5f, 0f);
                    evoRect.anchoredPosition = new Vector2(0f, 14f);
                    evoRect.sizeDelta = new Vector2(0f, 16f);
                }

                // A card already taken shows the level it would reach: with 2 stacks the suffix is
                // formatted with 3. Cards not yet taken get no suffix.
                int stacksBefore = GetStacks(definition.Type);
                string levelSuffix = stacksBefore > 0 ? Localization.Format("card.level_suffix", stacksBefore + 1) : string.Empty;

                TextMeshProUGUI cardTitle = CreateText(
                    "CardTitle",
                    cardRect,
                    LocalizedTitle(definition) + levelSuffix,
                    17f,
                    definition.AccentColor,
                    TextAlignmentOptions.Center);

                RectTransform cardTitleRect = cardTitle.rectTransform;
                cardTitleRect.anchorMin = new Vector2(0f, 1f);
                cardTitleRect.anchorMax = new Vector2(1f, 1f);
                cardTitleRect.pivot = new Vector2(0.5f, 1f);
                cardTitleRect.anchoredPosition = new Vector2(0f, -22f);
                cardTitleRect.sizeDelta = new Vector2(-16f, 50f);

                TextMeshProUGUI cardDescription = CreateText(
                    "CardDesc",
                    cardRect,
                    LocalizedDescription(definition),
                    14f,
                    Color.white,
                    TextAlignmentOptions.Center);

                // Stretches the description over the card, inset 12 on each side, 16 at the bottom
                // and 74 at the top to clear the title.
                RectTransform descRect = cardDescription.rectTransform;
                descRect.anchorMin = new Vector2(0f, 0f);
                descRect.anchorMax = new Vector2(1f, 1f);
                descRect.pivot = new Vector2(0.5f, 0.5f);
                descRect.offsetMin = new Vector2(12f, 16f);
                descRect.offsetMax = new Vector2(-12f, -74f);

                cardViews.Add(new CardView
                {
                    background = background,
                    rect = cardRect,
                    accent = definition.AccentColor
                });
            }

            TextMeshProUGUI hint = CreateText(
                "Hint",
                uiRoot.transform,
                Localization.Get("reward.hint"),
                13f,
                new Color(1f, 1f, 1f, 0.7f),
                TextAlignmentOptions.Center);

            RectTransform hintRect = hint.rectTransform;
            hintRect.anchorMin = new Vector2(0.5f, 0f);
            hintRect.anchorMax = new Vector2(0.5f, 0f);
            hintRect.pivot = new Vector2(0.5f, 0f);
            hintRect.anchoredPosition = new Vector2(0f, 26f);
            hintRect.sizeDelta = new Vector2(600f, 28f);

            // Styles the new cards once using the current selectedIndex; the wait loop restyles
            // them every frame after that.
            RefreshCardVisuals();
        }

        /// <summary>
        /// The view list is emptied along with the root, so no stale card references remain for
        /// RefreshCardVisuals.
        /// </summary>
        private void Teardown()
        {
            cardViews.Clear();

            if (uiRoot != null)
            {
                Destroy(uiRoot);
                uiRoot = null;
            }
        }

        /// <summary>
        /// Images are created with raycastTarget off, so they neither block nor receive UI pointer
        /// events; hovering relies on the rect tests in HandleSelectionInput.
        /// </summary>
        private Image CreateImage(string name, Transform parent, Color color)
        {
            GameObject imageObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(parent, false);

            Image image = imageObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;

            return image;
        }

        /// <summary>
        /// The inspector font is applied only when set; otherwise the component keeps its default
        /// font.
        /// </summary>
        private TextMeshProUGUI CreateText(string name, Transform parent, string content, float size, Color color, TextAlignmentOptions alignment)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();

            if (font != null)
            {
                text.font = font;
            }

            text.text = content;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.enableWordWrapping = true;
            text.raycastTarget = false;

            return text;
        }

        /// <summary>
        /// Looks up a key built from the enum name, such as upgrade.MoveSpeed.title, and falls back
        /// to the inspector title when that key is missing.
        /// </summary>
        private static string LocalizedTitle(UpgradeDefinition definition)
        {
            string key = $"upgrade.{definition.Type}.title";
            return Localization.Has(key) ? Localization.Get(key) : definition.Title;
        }

        /// <summary>
        /// Fills the localized text with the card's magnitude in a form suited to its type. When
        /// the key is missing, the inspector description is returned as is, without formatting.
        /// </summary>
        private static string LocalizedDescription(UpgradeDefinition definition)
        {
            string key = $"upgrade.{definition.Type}.desc";

            if (!Localization.Has(key))
            {
                return definition.Description;
            }

            switch (definition.Type)
            {
                case UpgradeType.MoveSpeed:
                case UpgradeType.SoulMagnet:
                case UpgradeType.Determination:
                    // Fractions are shown as percentages: 0.12 becomes 12.
                    return Localization.Format(key, Mathf.RoundToInt(definition.Magnitude * 100f));
                case UpgradeType.ParryWindow:
                case UpgradeType.DodgeWindow:
                case UpgradeType.DodgeCooldown:
                case UpgradeType.SlowMoMaster:
                    // Seconds are printed with up to two decimals in the invariant culture, so the
                    // separator is always a dot: 0.03 stays 0.03 and 0.50 becomes 0.5.
                    return Localization.Format(key, definition.Magnitude.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                case UpgradeType.CounterChain:
                case UpgradeType.ParryRiposte:
                    // Whole counts are rounded and never drop below 1, so 0.4 still shows 1.
                    return Localization.Format(key, Mathf.Max(1, Mathf.RoundToInt(definition.Magnitude)));
                default:
                    // Other types use the key's text with no value inserted.
                    return Localization.Get(key);
            }
        }

        // ------------------------------------------------------------ Pool

        private void BuildDefaultPool()
        {
            // Default cards used when the inspector pool is empty. After the type, the constructor
            // arguments are magnitude, weight and max stacks. Heal's cap of 99 leaves it limited
            // mostly by the full-health check in IsAvailable.
            upgradePool = new List<UpgradeDefinition>
            {
                new UpgradeDefinition(
                    "Vida Extra",
                    "Aumenta tu vida maxima en 1 y curate.",
                    UpgradeType.ExtraLife,
                    1f, 1f, 5,
                    new Color(0.40f, 0.90f, 0.45f, 1f)),
                new UpgradeDefinition(
                    "Curacion",
                    "Recupera 1 vida.",
                    UpgradeType.Heal,
                    1f, 0.9f, 99,
                    new Color(0.55f, 0.95f, 0.6f, 1f)),
                new UpgradeDefinition(
                    "Pies Ligeros",
                    "+12% de velocidad de movimiento.",
                    UpgradeType.MoveSpeed,
                    0.12f, 1f, 5,
                    new Color(0.45f, 0.85f, 1f, 1f)),
                new UpgradeDefinition(
                    "Reflejos de Acero",
                    "+0.03s de ventana de parry perfecto.",
                    UpgradeType.ParryWindow,
                    0.03f, 1f, 4,
                    new Color(0.50f, 0.70f, 1f, 1f)),
                new UpgradeDefinition(
                    "Premonicion",
                    "+0.03s de ventana de esquiva perfecta (counter).",
                    UpgradeType.DodgeWindow,
                    0.03f, 1f, 4,
                    new Color(0.78f, 0.55f, 1f, 1f)),
                new UpgradeDefinition(
                    "Viento Veloz",
                    "-0.08s de enfriamiento de esquiva.",
                    UpgradeType.DodgeCooldown,
                    0.08f, 1f, 3,
                    new Color(0.45f, 0.95f, 0.9f, 1f)),
                new UpgradeDefinition(
                    "Iman de Almas",
                    "+60% de radio de recogida de almas.",
                    UpgradeType.SoulMagnet,
                    0.6f, 1f, 3,
                    new Color(0.55f, 1f, 0.8f, 1f)),
                new UpgradeDefinition(
                    "Determinacion",
                    "Conservas el 50% del combo al ser golpeado.",
                    UpgradeType.Determination,
                    0.5f, 0.8f, 1,
                    new Color(1f, 0.85f, 0.3f, 1f))
            };

            // Synergy cards: they can only be drawn once their
            // prerequisite upgrade has been taken (appliedStacks >= RequiredStacks).
            upgradePool.Add(new UpgradeDefinition(
                "Suelo Ardiente",
                "Los counter kills dejan una zona en llamas que quema a los enemigos.",
                UpgradeType.CounterBurningGround,
                1f, 0.9f, 1,
                new Color(1f, 0.45f, 0.15f, 1f)).WithGate(UpgradeType.DodgeWindow, 1));

            // Can be drawn only after two ParryWindow picks.
            upgradePool.Add(new UpgradeDefinition(
                "Riposte",
                "El parry perfecto devuelve {0} de danio al atacante.",
                UpgradeType.ParryRiposte,
                1f, 0.9f, 2,
                new Color(0.55f, 0.75f, 1f, 1f)).WithGate(UpgradeType.ParryWindow, 2));

            // Evolution card gated on two DodgeWindow picks; it is also the prerequisite for the
            // card below, forming a chain.
            upgradePool.Add(new UpgradeDefinition(
                "Counter en Cadena",
                "Tu counter encadena a {0} enemigo extra.",
                UpgradeType.CounterChain,
                1f, 0.85f, 2,
                new Color(1f, 0.6f, 0.9f, 1f)).WithGate(UpgradeType.DodgeWindow, 2, true));

            // Reachable only after CounterChain, which itself needs DodgeWindow twice, so with
            // this pool it cannot appear before at least three earlier picks.
            upgradePool.Add(new UpgradeDefinition(
                "Tiempo Bruja",
                "+{0}s de slow-mo al hacer un counter.",
                UpgradeType.SlowMoMaster,
                0.12f, 0.8f, 2,
                new Color(0.8f, 0.5f, 1f, 1f)).WithGate(UpgradeType.CounterChain, 1, true));
        }
    }
}
