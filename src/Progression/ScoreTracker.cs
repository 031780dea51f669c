/*
 * Keeps the scene's run score and a kill combo that multiplies points, exposing both through a
 * static Instance and static events for the UI. Kills arrive through ReportKill, Update counts the
 * combo window down, and a hit on the tagged player's OneHitHealth shrinks the combo through
 * OnPlayerHit. Once FinalizeScore runs, kills, hits and the timer are all ignored, so the returned
 * score stays fixed.
 */
using System;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Progression
{
    /// <summary>
    /// Run score with a kill combo (one per scene). Each enemy kill adds points times the combo multiplier,
    /// which grows with the kills in the combo. The combo runs out after a few seconds without a kill, and a hit
    /// on the player breaks it, keeping only the share granted by the Determination upgrade.
    /// </summary>
    public class ScoreTracker : MonoBehaviour
    {
        [Header("Score")]
        [SerializeField, Min(1)] private int pointsPerKill = 10;

        [Header("Combo")]
        [Tooltip("Seconds without a kill before the combo runs out.")]
        [SerializeField, Min(0.1f)] private float comboWindowSeconds = 3f;
        [Tooltip("Kills in the combo needed for each +1 to the multiplier.")]
        [SerializeField, Min(1)] private int killsPerMultiplierStep = 5;
        /// <summary>
        /// Upper bound on the multiplier, however long the combo runs.
        /// </summary>
        [SerializeField, Min(1)] private int maxMultiplier = 8;

        [Header("Targeting")]
        [SerializeField] private string playerTag = "Player";

        private OneHitHealth playerHealth;
        private int score;
        private int comboKills;
        private float comboTimer;
        /// <summary>
        /// Set by FinalizeScore and never cleared on this instance.
        /// </summary>
        private bool isFinalized;

        public static ScoreTracker Instance { get; private set; }

        public static event Action<int> ScoreChanged;
        public static event Action<int, int, bool> ComboChanged;

        public int Score => score;
        public int ComboKills => comboKills;
        public float ComboTimeRemaining01 => comboKills > 0 ? Mathf.Clamp01(comboTimer / comboWindowSeconds) : 0f;
        /// <summary>
        /// Integer division steps the multiplier: with 5 kills per step, 0 to 4 kills give x1, 5 to
        /// 9 give x2, and so on up to maxMultiplier.
        /// </summary>
        private int Multiplier => Mathf.Min(maxMultiplier, 1 + comboKills / killsPerMultiplierStep);

        /// <summary>Reports an enemy kill to the scene's tracker, if there is one.</summary>
        public static void ReportKill()
        {
            if (Instance != null)
            {
                Instance.AddKill();
            }
        }

        /// <summary>Ends the run's scoring and returns the final score; later calls return the same value.</summary>
        public static int FinalizeScore()
        {
            if (Instance == null)
            {
                return 0;
            }

            Instance.isFinalized = true;
            return Instance.score;
        }

        private void Awake()
        {
            // A second tracker removes only its own component; its OnDestroy then leaves Instance
            // alone because Instance is not it.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
        }

        private void OnEnable()
        {
            // OnEnable can run before the player exists, so Start tries again; the guard in
            // HookPlayer keeps the handler from being added twice.
            HookPlayer();
        }

        private void Start()
        {
            HookPlayer();
        }

        private void OnDisable()
        {
            // Unsubscribing and clearing the reference lets a later OnEnable hook the player
            // afresh.
            if (playerHealth != null)
            {
                playerHealth.HitTaken -= OnPlayerHit;
                playerHealth = null;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            if (comboKills <= 0 || isFinalized)
            {
                return;
            }

            comboTimer -= Time.deltaTime;
            if (comboTimer <= 0f)
            {
                SetCombo(0, false);
            }
        }

        private void HookPlayer()
        {
            if (playerHealth != null || string.IsNullOrEmpty(playerTag))
            {
                return;
            }

            GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);
            // When the tag matches nothing or the object has no OneHitHealth, no hook is made and
            // playerHealth stays null, so a later call can retry.
            if (playerObject == null || !playerObject.TryGetComponent(out playerHealth))
            {
                return;
            }

            playerHealth.HitTaken += OnPlayerHit;
        }

        private void AddKill()
        {
            if (isFinalized)
            {
                return;
            }

            // Every kill refills the window to its full length.
            comboTimer = comboWindowSeconds;
            // The combo grows before points are counted, so the kill that reaches a step already
            // earns the higher multiplier: going from 4 to 5 kills at 10 points adds 10 x 2 = 20.
            SetCombo(comboKills + 1, true);
            score += pointsPerKill * Multiplier;
            ScoreChanged?.Invoke(score);
        }

        private void OnPlayerHit(OneHitHealth health)
        {
            if (comboKills <= 0 || isFinalized)
            {
                return;
            }

            // Without PlayerUpgrades on the player the share is 0 and the combo resets; with a
            // share of 0.5, 7 kills become floor(3.5) = 3.
            float keptShare = health.TryGetComponent(out PlayerUpgrades upgrades) ? upgrades.ComboKeptOnHit : 0f;
            SetCombo(Mathf.FloorToInt(comboKills * keptShare), false);
        }

        private void SetCombo(int kills, bool grew)
        {
            // Negative counts clamp to 0; listeners receive the kill count, the multiplier that
            // results from it and whether the change was a gain.
            comboKills = Mathf.Max(0, kills);
            ComboChanged?.Invoke(comboKills, Multiplier, grew);
        }
    }
}
