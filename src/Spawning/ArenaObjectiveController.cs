/*
 * Tracks two arena goals each frame: a survival timer, and a set of seals the player charges by
 * standing inside them. When both are met it latches a completion flag and can stop the wave
 * spawner. Update first re-resolves missing references, then advances survival, then charges or
 * drains each unfinished seal, then checks completion. Once the flag latches, only the HUD keeps
 * updating. Survival time comes from the WaveSpawner when one is found and falls back to time
 * since level load. The HUD is either an assigned TMP_Text or an overlay canvas built in Awake,
 * filled from the toggled lines.
 */
using TopDown.Core;
using TMPro;
using UnityEngine;

namespace TopDown.Spawning
{
    public class ArenaObjectiveController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private WaveSpawner waveSpawner;
        [SerializeField] private Transform playerTransform;
        [SerializeField] private TMP_Text objectiveText;
        [SerializeField] private ArenaSealObjective[] sealObjectives;
        [SerializeField] private TMP_FontAsset runtimeHudFont;

        [Header("Survival Objective")]
        [SerializeField] private float survivalDurationSeconds = 180f;

        [Header("Seal Objective")]
        [SerializeField] private float sealChargeDurationSeconds = 20f;
        [SerializeField] private float sealDrainPerSecond = 0.08f;
        /// <summary>
        /// Bit mask of the layers whose objects can charge seals; the default 1 &lt;&lt; 3 = 8
        /// selects only layer 3.
        /// </summary>
        [SerializeField] private LayerMask playerLayers = 1 << 3;

        [Header("Completion")]
        [SerializeField] private bool stopSpawnerWhenComplete = true;

        [Header("Seal Reward")]
        [Tooltip("Refill the player's lives to the maximum every time an arena seal is fully charged.")]
        [SerializeField] private bool refillLivesOnSealComplete = true;

        [Header("Runtime HUD")]
        [SerializeField] private bool createRuntimeHud = true;
        [Header("Runtime HUD Lines")]
        [Tooltip("Show the 'Sobrevive: MM:SS' line. The objective still runs in the background when hidden.")]
        [SerializeField] private bool showSurvivalLine = false;
        [Tooltip("Show the 'Sellos: X/Y' line. The seals still charge when hidden.")]
        [SerializeField] private bool showSealsLine = false;
        [Tooltip("Show the boss countdown / ¡BOSS! line.")]
        [SerializeField] private bool showBossLine = true;
        [SerializeField] private float runtimeHudFontSize = 16f;
        [SerializeField] private Color runtimeHudTextColor = Color.white;

        /// <summary>
        /// These flags are recomputed each frame and read by the public properties.
        /// allObjectivesComplete only goes from false to true, and once set, Update stops touching
        /// the other two.
        /// </summary>
        private bool survivalComplete;
        private bool allSealsComplete;
        private bool allObjectivesComplete;

        public bool SurvivalComplete => survivalComplete;
        public bool SealComplete => allSealsComplete;
        public bool AllObjectivesComplete => allObjectivesComplete;
        /// <summary>
        /// Averages over all seal slots, with null slots counted as zero, and is recomputed on each
        /// read.
        /// </summary>
        public float SealProgress01 => GetAverageSealProgress();

        private void Awake()
        {
            // References are resolved before the HUD is considered, and the HUD is only created
            // when no text was assigned.
            CacheReferences();
            if (objectiveText == null && createRuntimeHud)
            {
                objectiveText = CreateRuntimeHud();
            }
        }

        private void Update()
        {
            // Runs every frame so that a spawner, a Player-tagged object or child seals that
            // appear later are picked up; each lookup only runs while its field is still empty.
            CacheReferences();
            if (!allObjectivesComplete)
            {
                UpdateSurvivalObjective();
                UpdateSealObjectives();
                TryCompleteAllObjectives();
            }

            UpdateHud();
        }

        private void CacheReferences()
        {
            if (waveSpawner == null)
            {
                waveSpawner = FindFirstObjectByType<WaveSpawner>();
            }

            if (playerTransform == null)
            {
                GameObject player = GameObject.FindGameObjectWithTag("Player");
                if (player != null)
                {
                    playerTransform = player.transform;
                }
            }

            if (sealObjectives == null || sealObjectives.Length == 0)
            {
                // Includes inactive children; if none exist the array stays empty and the lookup
                // repeats on the next frame.
                sealObjectives = GetComponentsInChildren<ArenaSealObjective>(true);
            }
        }

        private void UpdateSurvivalObjective()
        {
            // A spawner duration of 0 or less falls back to survivalDurationSeconds; with no
            // spawner and the default 180, survival completes 180 s after level load.
            float elapsedSeconds = waveSpawner != null ? waveSpawner.ArenaElapsedSeconds : Time.timeSinceLevelLoad;
            float targetSeconds = survivalDurationSeconds;
            if (waveSpawner != null && waveSpawner.ArenaDurationSeconds > 0f)
            {
                targetSeconds = waveSpawner.ArenaDurationSeconds;
            }

            // Recomputed each frame rather than latched; a spawner reporting its arena complete
            // also counts.
            survivalComplete = elapsedSeconds >= targetSeconds || (waveSpawner != null && waveSpawner.IsArenaComplete);
        }

        private void UpdateSealObjectives()
        {
            if (sealObjectives == null || sealObjectives.Length == 0)
            {
                // With no seals the seal goal can never be met, so the arena never completes.
                allSealsComplete = false;
                return;
            }

            allSealsComplete = true;
            for (int i = 0; i < sealObjectives.Length; i++)
            {
                ArenaSealObjective seal = sealObjectives[i];
                if (seal == null)
                {
                    // A missing entry blocks completion for as long as it stays null.
                    allSealsComplete = false;
                    continue;
                }

                if (!seal.Complete)
                {
                    bool charging = IsPlayerChargingSeal(seal);
                    // Charge rate is 1 / duration per second: at 20 s, each second inside adds
                    // 0.05 and each second outside removes 0.08. Max(0.01) keeps a zero or
                    // negative duration from dividing by zero.
                    float delta = charging ? Time.deltaTime / Mathf.Max(0.01f, sealChargeDurationSeconds) : -sealDrainPerSecond * Time.deltaTime;
                    seal.AddProgress(delta);
                    seal.SetChargingVisual(charging);

                    // Complete is checked both before and after AddProgress, so the reward fires
                    // only in the frame a seal crosses into completion, not on every frame it
                    // stays complete.
                    if (seal.Complete)
                    {
                        OnSealCompleted();
                    }
                }
                else
                {
                    // Finished seals stop draining and show no charging visual.
                    seal.SetChargingVisual(false);
                }

                allSealsComplete &= seal.Complete;
            }
        }

        private void OnSealCompleted()
        {
            if (!refillLivesOnSealComplete || playerTransform == null)
            {
                return;
            }

            // The refill uses MaxLives from the player's OneHitHealth; a player without that
            // component gets nothing.
            if (playerTransform.TryGetComponent(out OneHitHealth playerHealth))
            {
                playerHealth.RestoreLives(playerHealth.MaxLives);
            }
        }

        private bool IsPlayerChargingSeal(ArenaSealObjective seal)
        {
            if (playerTransform == null)
            {
                return false;
            }

            // Turns the player's layer index into its bit; layer 3 gives 8, which matches the
            // default mask.
            int playerLayerMask = 1 << playerTransform.gameObject.layer;
            return (playerLayerMask & playerLayers.value) != 0 && seal.Contains(playerTransform.position);
        }

        private void TryCompleteAllObjectives()
        {
            if (!survivalComplete || !allSealsComplete)
            {
                return;
            }

            // Latched: from now on Update skips objective work, so StopSpawning is called at most
            // once from here.
            allObjectivesComplete = true;
            if (stopSpawnerWhenComplete && waveSpawner != null)
            {
                waveSpawner.StopSpawning();
            }
        }

        private void UpdateHud()
        {
            if (objectiveText == null)
            {
                return;
            }

            // Repeats the elapsed and target resolution from UpdateSurvivalObjective, so the
            // countdown stays right even after objective updates stop.
            float elapsedSeconds = waveSpawner != null ? waveSpawner.ArenaElapsedSeconds : Time.timeSinceLevelLoad;
            float targetSeconds = waveSpawner != null && waveSpawner.ArenaDurationSeconds > 0f ? waveSpawner.ArenaDurationSeconds : survivalDurationSeconds;
            // Clamped so the countdown stops at 00:00 instead of going negative.
            float remainingSeconds = Mathf.Max(0f, targetSeconds - elapsedSeconds);

            if (allObjectivesComplete)
            {
                // With both objective lines hidden, the completed state clears the text, boss line
                // included.
                objectiveText.text = (showSurvivalLine || showSealsLine) ? "Objetivos completos" : string.Empty;
                return;
            }

            // HUD is filtered through individual toggles: even when neither survival nor
            // seals are shown, the underlying objective logic still runs in Update().
            string text = string.Empty;
            if (showSurvivalLine)
            {
                text += $"Sobrevive: {FormatTime(remainingSeconds)} {(survivalComplete ? "[OK]" : string.Empty)}\n";
            }
            if (showSealsLine)
            {
                text += $"Sellos: {GetCompletedSealCount()}/{GetSealCount()} - {Mathf.RoundToInt(GetAverageSealProgress() * 100f)}%\n";
            }
            if (showBossLine)
            {
                text += GetBossCountdownLine();
            }
            // Each line ends in a newline, and trimming removes the last one so no blank line
            // trails.
            objectiveText.text = text.TrimEnd('\n');
        }

        private string GetBossCountdownLine()
        {
            // With no boss scheduled, the line shows ¡BOSS! only while a boss is active; otherwise
            // it is empty and adds nothing.
            if (waveSpawner == null || !waveSpawner.IsBossScheduled)
            {
                return waveSpawner != null && waveSpawner.HasActiveBoss
                    ? "¡BOSS!"
                    : string.Empty;
            }

            return $"Boss: {FormatTime(waveSpawner.BossSpawnRemainingSeconds)}";
        }

        private int GetSealCount()
        {
            return sealObjectives == null ? 0 : sealObjectives.Length;
        }

        private int GetCompletedSealCount()
        {
            if (sealObjectives == null)
            {
                return 0;
            }

            int completed = 0;
            for (int i = 0; i < sealObjectives.Length; i++)
            {
                if (sealObjectives[i] != null && sealObjectives[i].Complete)
                {
                    completed++;
                }
            }

            return completed;
        }

        private float GetAverageSealProgress()
        {
            if (sealObjectives == null || sealObjectives.Length == 0)
            {
                return 0f;
            }

            float sum = 0f;
            for (int i = 0; i < sealObjectives.Length; i++)
            {
                sum += sealObjectives[i] != null ? sealObjectives[i].Progress : 0f;
            }

            // Null slots add 0 but still count in the divisor: progresses of 1 and 0.5 plus a null
            // give 1.5 / 3 = 0.5, shown as 50%.
            return sum / sealObjectives.Length;
        }

        private static string FormatTime(float seconds)
        {
            // Rounds up so the display reaches 00:00 only at zero: 59.2 s becomes 60 and shows
            // 01:00, and 0.1 s shows 00:01.
            int wholeSeconds = Mathf.CeilToInt(seconds);
            int minutes = wholeSeconds / 60;
            int remainingSeconds = wholeSeconds % 60;
            return $"{minutes:00}:{remainingSeconds:00}";
        }

        private TMP_Text CreateRuntimeHud()
        {
            // The canvas is created at the scene root, not under this object. Scaling to a 640x360
            // reference with a 0.5 width/height match keeps text size steady across resolutions.
            GameObject canvasObject = new GameObject("Arena Objective HUD", typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler), typeof(UnityEngine.UI.GraphicRaycaster));
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            var scaler = canvasObject.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject textObject = new GameObject("Objective Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(canvasObject.transform, false);

            RectTransform rectTransform = textObject.GetComponent<RectTransform>();
            rectTransform.anchorMin = new Vector2(0f, 1f);
            rectTransform.anchorMax = new Vector2(0f, 1f);
            rectTransform.pivot = new Vector2(0f, 1f);
            // Anchored and pivoted at the top-left corner, then moved 12 units right and down
            // inside a 360x84 box.
            rectTransform.anchoredPosition = new Vector2(12f, -12f);
            rectTransform.sizeDelta = new Vector2(360f, 84f);

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            if (runtimeHudFont != null)
            {
                text.font = runtimeHudFont;
            }

            text.fontSize = runtimeHudFontSize;
            text.color = runtimeHudTextColor;
            text.alignment = TextAlignmentOptions.TopLeft;
            // Not a raycast target, so the text never takes clicks meant for other UI.
            text.raycastTarget = false;
            return text;
        }
    }
}
