/*
 * Drives enemy spawning in one of two modes. The Waves loop spawns a growing batch each wave and
 * waits until every one of them is dead. The TimedArena loop spawns bursts on a shrinking cooldown
 * under a live-enemy cap, while elapsed time raises the stage and triggers one-shot minibosses.
 * Both modes choose a prefab through SelectEnemyPrefabForWave and a position through
 * ChooseSpawnPoint, and both add every spawned object to aliveEnemies, which is pruned of
 * destroyed entries before it is counted. A separate run clock in Update spawns the boss
 * independently of either loop, and StartSpawning must run before any of this happens.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Spawning
{
    /// <summary>
    /// Works from serialized configuration plus a small amount of runtime state that StartSpawning
    /// resets and StopSpawning freezes.
    /// </summary>
    public class WaveSpawner : MonoBehaviour
    {
        /// <summary>
        /// One entry in the weighted spawn table. Keep each enemy script smart:
        /// the spawner chooses the prefab and wave constraints, while the enemy
        /// prefab still owns movement, attacks, drops, and sprite behavior.
        /// </summary>
        [System.Serializable]
        private class EnemySpawnDefinition
        {
            /// <summary>
            /// Key for per-wave spawn counts, so two definitions with the same id share one
            /// maxSpawnsPerWave budget; a blank id becomes "Enemy" through the Id property.
            /// </summary>
            [SerializeField] private string id = "Enemy";
            [SerializeField] private GameObject prefab;
            /// <summary>
            /// Values below 1 are treated as 1 by both IsAvailable and GetWeight, so an entry with
            /// unlockWave 0 is available from the first wave.
            /// </summary>
            [SerializeField] private int unlockWave = 1;
            [SerializeField] private float baseWeight = 1f;
            /// <summary>
            /// Added once for every wave after the unlock wave; a negative value can shrink the
            /// weight over time, but GetWeight clamps it at zero.
            /// </summary>
            [SerializeField] private float weightGainPerWave = 0f;
            /// <summary>
            /// A negative value means unlimited, and 0 means the entry is never picked, because any
            /// count, including none, is at least 0.
            /// </summary>
            [SerializeField] private int maxSpawnsPerWave = -1;

            public GameObject Prefab => prefab;
            public string Id => string.IsNullOrWhiteSpace(id) ? "Enemy" : id;

            public bool IsAvailable(int wave)
            {
                if (prefab == null)
                {
                    return false;
                }

                // Wave (or arena stage) numbers start at 1, so the clamp keeps unlockWave 0 or
                // below equivalent to unlockWave 1.
                return wave >= Mathf.Max(1, unlockWave);
            }

            public float GetWeight(int wave)
            {
                // Example: with unlockWave 3, baseWeight 1, weightGainPerWave 0.5 and wave 6,
                // phasesSinceUnlock is 3, so the weight is 1 + 1.5 = 2.5. Waves before the unlock
                // give 0 phases rather than a negative count.
                int phasesSinceUnlock = Mathf.Max(0, wave - Mathf.Max(1, unlockWave));
                return Mathf.Max(0f, baseWeight + (weightGainPerWave * phasesSinceUnlock));
            }

            public bool ReachedWaveLimit(Dictionary<string, int> waveSpawnCounts)
            {
                if (maxSpawnsPerWave < 0)
                {
                    return false;
                }

                // An id that has not spawned yet this wave counts as 0.
                return (waveSpawnCounts.TryGetValue(Id, out int spawned) ? spawned : 0) >= maxSpawnsPerWave;
            }
        }

        /// <summary>
        /// Chosen once, when WaveLoopRoutine starts; changing it later does not switch a running
        /// loop.
        /// </summary>
        private enum SpawnMode
        {
            Waves,
            TimedArena
        }

        [SerializeField] private GameObject enemyPrefab;
        [SerializeField] private bool useWeightedEnemyPool = true;
        /// <summary>
        /// Read only while useWeightedEnemyPool is set; when nothing in it qualifies, spawning
        /// falls back to enemyPrefab.
        /// </summary>
        [SerializeField] private EnemySpawnDefinition[] enemyPool;
        [SerializeField] private Transform[] spawnPoints;
        [SerializeField] private Transform playerTransform;
        [SerializeField] private Camera gameplayCamera;
        /// <summary>
        /// A mask of zero turns the occupancy check off entirely, whatever avoidOccupiedSpawnPoints
        /// says.
        /// </summary>
        [SerializeField] private LayerMask spawnBlockLayers;
        [SerializeField] private bool autoStart = true;
        [SerializeField] private SpawnMode spawnMode = SpawnMode.Waves;

        [Header("Difficulty Scaling")]
        [SerializeField] private int baseEnemiesPerWave = 3;
        [SerializeField] private int additionalEnemiesPerWave = 2;
        [SerializeField] private float baseSpawnInterval = 0.9f;
        /// <summary>
        /// Example: with base 0.9 and reduction 0.06, wave 4 waits 0.72 s between spawns, and from
        /// wave 13 on the raw value drops below 0.2 and the minimum takes over.
        /// </summary>
        [SerializeField] private float spawnIntervalReductionPerWave = 0.06f;
        [SerializeField] private float minimumSpawnInterval = 0.2f;
        [SerializeField] private float delayBetweenWaves = 1.25f;
        /// <summary>
        /// Used as-is only when autoScaleDistanceFromPlayer is off, or as one side of a Max when
        /// the camera size is unusable.
        /// </summary>
        [SerializeField] private float minimumDistanceFromPlayer = 2f;

        [Header("Spawn Distance Auto-Scale")]
        [Tooltip("If enabled, overrides minimumDistanceFromPlayer at runtime with a value derived from the camera's orthographic size, so enemies never spawn inside the visible view.")]
        [SerializeField] private bool autoScaleDistanceFromPlayer = true;
        [Tooltip("Multiplier on the camera's orthographic size used to compute the effective minimum distance from the player. 1.5x means 'just outside the vertical view'.")]
        [SerializeField] private float autoScaleFactor = 1.5f;
        [Tooltip("Floor for the auto-scaled minimum distance, so very small cameras still keep a sensible buffer.")]
        [SerializeField] private float autoScaleMinDistance = 6f;

        [Header("Spawn Safety")]
        [SerializeField] private bool preferSpawnPointsOutsideCamera = true;
        [SerializeField] private float cameraViewportPadding = 0.08f;
        [SerializeField] private bool avoidOccupiedSpawnPoints = true;
        [SerializeField] private float spawnPointOccupancyRadius = 0.35f;
        [Tooltip("Never reuse the same spawn point on two consecutive spawns, as long as another valid point exists.")]
        [SerializeField] private bool avoidConsecutiveSameSpawnPoint = true;

        [Header("Timed Arena")]
        [SerializeField] private float arenaDurationSeconds = 180f;
        [SerializeField] private float arenaStageDurationSeconds = 30f;
        /// <summary>
        /// Counts everything in aliveEnemies, minibosses and the boss included, so a live miniboss
        /// takes up one of these slots.
        /// </summary>
        [SerializeField] private int maxAliveEnemies = 24;
        [SerializeField] private int baseArenaSpawnBurst = 1;
        [SerializeField] private int additionalArenaSpawnBurstPerMinute = 1;
        [SerializeField] private int maxArenaSpawnBurst = 4;
        [SerializeField] private float baseArenaSpawnInterval = 2f;
        [SerializeField] private float arenaSpawnIntervalReductionPerMinute = 0.25f;
        [SerializeField] private float minimumArenaSpawnInterval = 0.55f;
        /// <summary>
        /// Measured on the arena clock, which stops advancing when the arena duration ends, so a
        /// time past arenaDurationSeconds is never reached.
        /// </summary>
        [SerializeField] private float minibossSpawnTimeSeconds = 90f;
        [SerializeField] private bool spawnMinibossOnce = true;
        [SerializeField] private bool reduceNormalSpawnsWhileMinibossAlive = true;
        [SerializeField] private int maxAliveEnemiesWhileMinibossAlive = 12;
        /// <summary>
        /// The shadow duelist also waits until no regular miniboss is alive, so this time is a
        /// minimum rather than an exact moment.
        /// </summary>
        [SerializeField] private float shadowDuelistSpawnTimeSeconds = 135f;
        [SerializeField] private bool spawnShadowDuelistOnce = true;

        [Header("Miniboss")]
        [SerializeField] private GameObject minibossPrefab;
        [SerializeField] private Transform minibossSpawnPointOverride;

        [Header("Shadow Duelist Miniboss")]
        [SerializeField] private GameObject shadowDuelistPrefab;
        [SerializeField] private Transform shadowDuelistSpawnPointOverride;

        [Header("Timed Boss")]
        [Tooltip("Boss spawned once when the run reaches Boss Spawn Time (default 5 minutes). Uses its own clock, so it also fires past the arena duration.")]
        [SerializeField] private GameObject bossPrefab;
        [SerializeField] private Transform bossSpawnPointOverride;
        [SerializeField] private float bossSpawnTimeSeconds = 300f;

        /// <summary>
        /// Holds regular enemies, minibosses and the boss together. Destroyed objects stay in the
        /// list until something prunes it with RemoveAll.
        /// </summary>
        private readonly List<GameObject> aliveEnemies = new();
        /// <summary>
        /// Keyed by EnemySpawnDefinition.Id. Cleared at the start of each wave in Waves mode, and
        /// whenever the stage number changes in TimedArena mode.
        /// </summary>
        private readonly Dictionary<string, int> waveSpawnCounts = new();
        /// <summary>
        /// Scratch list that TrySelectWeightedEnemyPrefab clears and refills on every pick.
        /// </summary>
        private readonly List<EnemySpawnDefinition> availableEnemies = new();
        /// <summary>
        /// Non-null while a loop is running; StartSpawning uses it as its guard against starting a
        /// second loop.
        /// </summary>
        private Coroutine waveRoutine;
        private int currentWave;
        /// <summary>
        /// Advanced only inside TimedArenaRoutine, so it stays at 0 in Waves mode.
        /// </summary>
        private float arenaElapsedSeconds;
        // Independent clock for the boss timer — keeps counting past the
        // arena duration so a boss can still fire on an already-cleared run.
        private float runElapsedSeconds;
        /// <summary>
        /// Gates the boss clock in Update, and is set independently of waveRoutine, so the boss
        /// timer keeps running after a timed arena finishes on its own.
        /// </summary>
        private bool isSpawningActive;
        private bool isArenaComplete;
        private bool hasSpawnedMiniboss;
        private bool hasSpawnedShadowDuelist;
        private bool hasSpawnedBoss;
        private GameObject activeMiniboss;
        private GameObject activeShadowDuelist;
        private GameObject activeBoss;
        /// <summary>
        /// Remembered even when there is no player reference, so the consecutive-point rule applies
        /// to the next call that does measure distances.
        /// </summary>
        private Transform lastChosenSpawnPoint;

        /// <summary>
        /// Raised once per completed wave after every enemy from that wave is
        /// dead. The number is the wave that just finished (1, 2, 3, ...).
        /// </summary>
        public event System.Action<int> WaveCleared;

        public int CurrentWave => currentWave;
        public float ArenaElapsedSeconds => arenaElapsedSeconds;
        public float ArenaDurationSeconds => arenaDurationSeconds;
        public bool IsArenaComplete => isArenaComplete;
        /// <summary>
        /// Relies on Unity's overloaded null check, so a destroyed miniboss or boss counts as
        /// inactive even before its reference is cleared.
        /// </summary>
        public bool HasActiveMiniboss => activeMiniboss != null || activeShadowDuelist != null || activeBoss != null;
        public bool HasActiveBoss => activeBoss != null;
        public bool IsBossScheduled => bossPrefab != null && !hasSpawnedBoss;
        /// <summary>
        /// Example: with a spawn time of 300 s and 120 s of run time, this reports 180; once the
        /// boss has spawned, or if no boss prefab is set, it reports 0.
        /// </summary>
        public float BossSpawnRemainingSeconds => IsBossScheduled
            ? Mathf.Max(0f, bossSpawnTimeSeconds - runElapsedSeconds)
            : 0f;

        private void OnEnable()
        {
            if (autoStart)
            {
                StartSpawning();
            }
        }

        private void OnDisable()
        {
            // Disabling the component stops the coroutine, so re-enabling it with autoStart set
            // starts a fresh run through StartSpawning.
            StopSpawning();
        }

        private void OnDestroy()
        {
            StopSpawning();
        }

        public void StartSpawning()
        {
            // Prevents a second loop. Calling this again while a loop runs does not reset any
            // timer or flag.
            if (waveRoutine != null)
            {
                return;
            }

            // Resets both clocks and all one-shot miniboss and boss flags, so a restart can spawn
            // them again.
            arenaElapsedSeconds = 0f;
            runElapsedSeconds = 0f;
            isSpawningActive = true;
            isArenaComplete = false;
            hasSpawnedMiniboss = false;
            hasSpawnedShadowDuelist = false;
            hasSpawnedBoss = false;
            activeMiniboss = null;
            activeShadowDuelist = null;
            activeBoss = null;
            waveRoutine = StartCoroutine(WaveLoopRoutine());
        }

        public void StopSpawning()
        {
            // Cleared before the early return, so the boss clock in Update stops even when the
            // arena loop has already finished and nulled waveRoutine.
            isSpawningActive = false;
            if (waveRoutine == null)
            {
                return;
            }

            StopCoroutine(waveRoutine);
            waveRoutine = null;
        }

        private void Update()
        {
            if (!isSpawningActive)
            {
                return;
            }

            // Advanced every frame while spawning is active, independent of the arena clock, which
            // stops once the arena duration is reached.
            runElapsedSeconds += Time.deltaTime;
            TrySpawnBoss(runElapsedSeconds);
        }

        // Boss uses its own clock so it fires whenever the run reaches its
        // configured spawn time, even past the arena duration — long after
        // the normal "you've cleared the arena" cutoff.
        private void TrySpawnBoss(float elapsedSeconds)
        {
            if (bossPrefab == null || hasSpawnedBoss || elapsedSeconds < bossSpawnTimeSeconds)
            {
                return;
            }

            Transform spawnPoint = bossSpawnPointOverride != null
                ? bossSpawnPointOverride
                : ChooseSpawnPoint();

            // hasSpawnedBoss stays false here, so the boss is retried on the next frame until a
            // spawn point is found.
            if (spawnPoint == null)
            {
                return;
            }

            activeBoss = Instantiate(bossPrefab, spawnPoint.position, Quaternion.identity);
            // Added to aliveEnemies so it blocks wave completion and takes an arena cap slot like
            // any other enemy.
            aliveEnemies.Add(activeBoss);
            hasSpawnedBoss = true;
        }

        private IEnumerator WaveLoopRoutine()
        {
            if (spawnMode == SpawnMode.TimedArena)
            {
                // Runs the arena routine to completion inside this coroutine. Clearing waveRoutine
                // afterwards lets StartSpawning begin a new run.
                yield return TimedArenaRoutine();
                waveRoutine = null;
                yield break;
            }

            while (true)
            {
                EnsurePlayerReference();
                EnsureCameraReference();
                currentWave++;
                waveSpawnCounts.Clear();
                // Example: with base 3 and 2 extra per wave, wave 1 spawns 3 enemies and wave 4
                // spawns 3 + 3 × 2 = 9.
                int enemiesToSpawn = baseEnemiesPerWave + ((currentWave - 1) * additionalEnemiesPerWave);
                float spawnInterval = Mathf.Max(minimumSpawnInterval, baseSpawnInterval - ((currentWave - 1) * spawnIntervalReductionPerWave));

                // Wave size grows over time by spawning extra enemies each round.
                for (int i = 0; i < enemiesToSpawn; i++)
                {
                    SpawnEnemyForWave(currentWave);
                    // The wait also follows the last spawn, so the cleared check begins one
                    // interval after the final enemy appears.
                    yield return new WaitForSeconds(spawnInterval);
                }

                // Polled once per frame; the wave ends only when every tracked object, minibosses
                // and the boss included, has been destroyed.
                while (HasLivingEnemies())
                {
                    yield return null;
                }

                // Fire this after the full wave is cleared so difficulty keeps
                // climbing even when players rush enemies.
                WaveCleared?.Invoke(currentWave);
                yield return new WaitForSeconds(delayBetweenWaves);
            }
        }

        /// <summary>
        /// Continuous open-arena spawning. Difficulty is driven by elapsed time:
        /// each burst can add more enemies and shorten the gap between bursts.
        /// The wave number is still used as a stage index for enemy weights, so
        /// later arena advances add the bosses/elite enemies while earlier
        /// enemies keep remaining in the mix.
        /// </summary>
        private IEnumerator TimedArenaRoutine()
        {
            EnsurePlayerReference();
            EnsureCameraReference();

            // Starting at 0 makes the first burst spawn on the first iteration, without waiting
            // for an interval.
            float spawnCooldown = 0f;
            int lastArenaStage = 0;
            // A duration of zero or less makes the arena endless.
            while (arenaDurationSeconds <= 0f || arenaElapsedSeconds < arenaDurationSeconds)
            {
                // Incremented before use, so each iteration sees the time including the current
                // frame.
                arenaElapsedSeconds += Time.deltaTime;
                currentWave = GetArenaStage(arenaElapsedSeconds);
                if (currentWave != lastArenaStage)
                {
                    // Per-wave caps in the pool apply per stage here, so each new stage starts
                    // with fresh counts.
                    waveSpawnCounts.Clear();
                    lastArenaStage = currentWave;
                }

                // Miniboss uses its own elapsed-time trigger, but it still counts as a live cap slot.
                TrySpawnMiniboss(arenaElapsedSeconds);
                TrySpawnShadowDuelist(arenaElapsedSeconds);

                spawnCooldown -= Time.deltaTime;
                if (spawnCooldown <= 0f)
                {
                    SpawnArenaBurst(arenaElapsedSeconds);
                    // The cooldown is reset even when the burst spawned nothing because the cap
                    // was full, so a full arena retries only after a full interval.
                    spawnCooldown = GetArenaSpawnInterval(arenaElapsedSeconds);
                }

                yield return null;
            }

            // isSpawningActive stays true after this, so Update keeps running the boss clock.
            isArenaComplete = true;
            Debug.Log("Timed arena complete.", this);
        }

        private void SpawnArenaBurst(float elapsedSeconds)
        {
            // Prunes destroyed enemies first so the free-slot count reflects only live objects.
            aliveEnemies.RemoveAll(enemy => enemy == null);
            if (activeMiniboss == null)
            {
                // Unity's == reports a destroyed object as null, so this swaps a destroyed
                // reference for a real null.
                activeMiniboss = null;
            }

            if (activeShadowDuelist == null)
            {
                activeShadowDuelist = null;
            }

            // The limit drops while any miniboss or the boss is alive; see
            // GetCurrentMaxAliveEnemies.
            int spawnableSlots = GetCurrentMaxAliveEnemies() - aliveEnemies.Count;
            if (spawnableSlots <= 0)
            {
                return;
            }

            int minutes = Mathf.FloorToInt(elapsedSeconds / 60f);
            // Example: at 150 s, minutes is 2, so the burst is 1 + 2 × 1 = 3. That is within the
            // clamp of 1 to 4, and it is then trimmed to the number of free slots.
            int burst = baseArenaSpawnBurst + (minutes * additionalArenaSpawnBurstPerMinute);
            // The lower bound of 1 keeps a burst from being zero or negative even if the
            // configured values are.
            burst = Mathf.Clamp(burst, 1, maxArenaSpawnBurst);
            burst = Mathf.Min(burst, spawnableSlots);

            for (int i = 0; i < burst; i++)
            {
                SpawnEnemyForWave(currentWave);
            }
        }

        private int GetCurrentMaxAliveEnemies()
        {
            if (!reduceNormalSpawnsWhileMinibossAlive || !HasActiveMiniboss)
            {
                return maxAliveEnemies;
            }

            // Example: with a normal cap of 24 and a miniboss cap of 12, the limit is 12. A
            // miniboss cap larger than the normal cap never raises the limit, and the result never
            // drops below 1.
            return Mathf.Max(1, Mathf.Min(maxAliveEnemies, maxAliveEnemiesWhileMinibossAlive));
        }

        private void TrySpawnMiniboss(float elapsedSeconds)
        {
            if (minibossPrefab == null || elapsedSeconds < minibossSpawnTimeSeconds)
            {
                return;
            }

            if (spawnMinibossOnce && hasSpawnedMiniboss)
            {
                return;
            }

            // With spawnMinibossOnce off, this check means a new miniboss appears only after the
            // previous one is gone.
            if (activeMiniboss != null)
            {
                return;
            }

            Transform spawnPoint = minibossSpawnPointOverride != null
                ? minibossSpawnPointOverride
                : ChooseSpawnPoint();

            if (spawnPoint == null)
            {
                return;
            }

            activeMiniboss = Instantiate(minibossPrefab, spawnPoint.position, Quaternion.identity);
            aliveEnemies.Add(activeMiniboss);
            // Set only after a successful instantiate, so a missing spawn point makes the next
            // frame try again.
            hasSpawnedMiniboss = true;
        }

        private void TrySpawnShadowDuelist(float elapsedSeconds)
        {
            if (shadowDuelistPrefab == null || elapsedSeconds < shadowDuelistSpawnTimeSeconds)
            {
                return;
            }

            if (spawnShadowDuelistOnce && hasSpawnedShadowDuelist)
            {
                return;
            }

            // Also waits while the regular miniboss is alive, so the two minibosses do not overlap
            // through this path.
            if (activeShadowDuelist != null || activeMiniboss != null)
            {
                return;
            }

            Transform spawnPoint = shadowDuelistSpawnPointOverride != null
                ? shadowDuelistSpawnPointOverride
                : ChooseSpawnPoint();

            if (spawnPoint == null)
            {
                return;
            }

            activeShadowDuelist = Instantiate(shadowDuelistPrefab, spawnPoint.position, Quaternion.identity);
            aliveEnemies.Add(activeShadowDuelist);
            hasSpawnedShadowDuelist = true;
        }

        private int GetArenaStage(float elapsedSeconds)
        {
            if (arenaStageDurationSeconds <= 0f)
            {
                // A non-positive stage length keeps the arena at stage 1 forever, so later pool
                // entries with higher unlock waves never appear.
                return 1;
            }

            // Example: with 30 s stages, 65 s elapsed gives floor(2.17) + 1 = stage 3.
            return Mathf.Max(1, Mathf.FloorToInt(elapsedSeconds / arenaStageDurationSeconds) + 1);
        }

        private float GetArenaSpawnInterval(float elapsedSeconds)
        {
            float minutes = elapsedSeconds / 60f;
            // Example: at 150 s (2.5 minutes), the interval is 2 − 0.25 × 2.5 = 1.375 s, and after
            // about 5.8 minutes it bottoms out at 0.55 s.
            return Mathf.Max(
                minimumArenaSpawnInterval,
                baseArenaSpawnInterval - (arenaSpawnIntervalReductionPerMinute * minutes));
        }

        private void SpawnEnemyForWave(int wave)
        {
            // Checked before prefab selection, so no per-wave count is registered when there is
            // nowhere to spawn.
            if (spawnPoints == null || spawnPoints.Length == 0)
            {
                return;
            }

            GameObject chosenEnemyPrefab = SelectEnemyPrefabForWave(wave);
            if (chosenEnemyPrefab == null)
            {
                // This happens only when the weighted pick fails and enemyPrefab is unassigned.
                return;
            }

            Transform spawnPoint = ChooseSpawnPoint();
            if (spawnPoint == null)
            {
                return;
            }

            // Tracked in aliveEnemies so the Waves loop can wait for it and the arena cap can
            // count it.
            GameObject spawned = Instantiate(chosenEnemyPrefab, spawnPoint.position, Quaternion.identity);
            aliveEnemies.Add(spawned);
        }

        /// <summary>
        /// Picks an enemy prefab by wave. If a weighted enemy pool is assigned,
        /// that pool owns the mix; otherwise falls back to the plain single
        /// <see cref="enemyPrefab"/> so an unconfigured pool never breaks spawning.
        /// </summary>
        private GameObject SelectEnemyPrefabForWave(int wave)
        {
            // With the pool disabled, or with no qualifying entry, the plain enemyPrefab is used.
            if (useWeightedEnemyPool && TrySelectWeightedEnemyPrefab(wave, out GameObject weightedPrefab))
            {
                return weightedPrefab;
            }

            return enemyPrefab;
        }

        /// <summary>
        /// Picks one available enemy, constrained by per-wave count limits.
        /// Definitions that reached <c>maxSpawnsPerWave</c> this round or have
        /// zero weight are skipped; if nothing is left, this returns false so
        /// the caller can fall back to the plain enemy prefab.
        /// </summary>
        private bool TrySelectWeightedEnemyPrefab(int wave, out GameObject prefab)
        {
            prefab = null;
            // Cleared before the early return so stale entries from the previous pick never
            // survive.
            availableEnemies.Clear();

            if (enemyPool == null || enemyPool.Length == 0)
            {
                return false;
            }

            float totalWeight = 0f;
            foreach (EnemySpawnDefinition definition in enemyPool)
            {
                if (definition == null || !definition.IsAvailable(wave) || definition.ReachedWaveLimit(waveSpawnCounts))
                {
                    continue;
                }

                float weight = definition.GetWeight(wave);
                // Zero-weight entries are left out so they cannot be chosen at the boundary of the
                // pick.
                if (Mathf.Approximately(weight, 0f))
                {
                    continue;
                }

                totalWeight += weight;
                availableEnemies.Add(definition);
            }

            if (availableEnemies.Count == 0 || Mathf.Approximately(totalWeight, 0f))
            {
                return false;
            }

            // Random.Range with floats can return totalWeight itself, and the last-entry rule
            // below absorbs that case.
            float pick = Random.Range(0f, totalWeight);
            float runningWeight = 0f;
            for (int i = 0; i < availableEnemies.Count; i++)
            {
                EnemySpawnDefinition definition = availableEnemies[i];
                // Recomputes the same weight as the first pass, so the running totals line up with
                // totalWeight.
                runningWeight += definition.GetWeight(wave);
                // Example: with weights 2 and 3, a pick of 2.5 skips the first entry (2.5 > 2) and
                // takes the second (2.5 ≤ 5). The last entry is always taken, so float rounding
                // cannot fall through.
                if (pick > runningWeight && i < availableEnemies.Count - 1)
                {
                    continue;
                }

                prefab = definition.Prefab;
                // Counted at selection time, under the shared Id, so the next call's
                // ReachedWaveLimit sees it.
                RegisterWaveSpawn(definition.Id);
                return prefab != null;
            }

            return false;
        }

        private void RegisterWaveSpawn(string enemyId)
        {
            if (waveSpawnCounts.TryGetValue(enemyId, out int count))
            {
                waveSpawnCounts[enemyId] = count + 1;
                return;
            }

            waveSpawnCounts.Add(enemyId, 1);
        }

        private Transform ChooseSpawnPoint()
        {
            if (spawnPoints == null || spawnPoints.Length == 0)
            {
                return null;
            }

            if (playerTransform == null)
            {
                // Without a player, the pick is uniform and ignores the distance, camera,
                // occupancy and consecutive rules.
                return SetLastSpawnPoint(spawnPoints[Random.Range(0, spawnPoints.Length)]);
            }

            float minDist = GetEffectiveMinimumDistanceFromPlayer();

            // Roll a random offset each call so equally distant spawn points
            // do not tend to favor the lowest array index. Iterating from the
            // offset also makes the "best fallback" do the same, which keeps
            // possible spawn locations looking evenly distributed overall.
            int offset = Random.Range(0, spawnPoints.Length);

            Transform bestCandidate = null;
            float bestDist = float.MinValue;
            Transform fallbackCandidate = null;
            float fallbackDist = float.MinValue;
            // Holds the first fully safe point in scan order that is ruled out only because it was
            // the previous pick.
            Transform fallbackWhenConsecutiveOnly = null;

            for (int step = 0; step < spawnPoints.Length; step++)
            {
                int i = (offset + step) % spawnPoints.Length;
                Transform p = spawnPoints[i];
                if (p == null) continue;

                float d = Vector2.Distance(playerTransform.position, p.position);
                // The previous point is not skipped; it is only ranked behind the other
                // candidates.
                bool blockedByConsecutiveRule = avoidConsecutiveSameSpawnPoint && p == lastChosenSpawnPoint;

                // Tracks the farthest point that clears the minimum distance, even if it is
                // visible or occupied, so a spawn can still happen when no point is fully safe.
                if (d >= minDist)
                {
                    if (blockedByConsecutiveRule)
                    {
                        if (d > fallbackDist)
                        {
                            fallbackCandidate = p;
                            fallbackDist = d;
                        }
                    }
                    else if (d > bestDist)
                    {
                        bestCandidate = p;
                        bestDist = d;
                    }
                }

                // Prefer spawn points that are outside camera view and not occupied.
                if (IsSpawnPointSafe(p, d, minDist))
                {
                    if (blockedByConsecutiveRule)
                    {
                        if (fallbackWhenConsecutiveOnly == null) fallbackWhenConsecutiveOnly = p;
                    }
                    else
                    {
                        // The first fully safe point in the rotated order wins immediately, not
                        // the farthest one.
                        return SetLastSpawnPoint(p);
                    }
                }
            }

            // Fallback order: the farthest distance-valid point other than the previous one, then
            // a safe repeat of the previous point, then a distance-valid repeat. If every point is
            // closer than minDist, nothing qualifies and the result is null.
            if (bestCandidate != null) return SetLastSpawnPoint(bestCandidate);
            if (fallbackWhenConsecutiveOnly != null) return SetLastSpawnPoint(fallbackWhenConsecutiveOnly);
            return fallbackCandidate != null ? SetLastSpawnPoint(fallbackCandidate) : null;
        }

        private Transform SetLastSpawnPoint(Transform point)
        {
            lastChosenSpawnPoint = point;
            return point;
        }

        private bool IsSpawnPointSafe(Transform candidate, float distanceFromPlayer, float effectiveMinDistance)
        {
            if (distanceFromPlayer < effectiveMinDistance)
            {
                return false;
            }

            if (avoidOccupiedSpawnPoints && IsSpawnPointOccupied(candidate.position))
            {
                return false;
            }

            // With the camera preference off, distance and occupancy alone decide safety.
            return !preferSpawnPointsOutsideCamera || IsOutsideCameraView(candidate.position);
        }

        /// <summary>
        /// Returns the distance from the player that spawn points must clear.
        /// When auto-scaling is on, it is derived each call from the camera's
        /// orthographic size, so that a larger zoom (higher orthographicSize)
        /// can never accidentally move spawns into a now-wider visible area.
        /// <c>autoScaleMinDistance</c> acts as a floor in that case.
        /// </summary>
        private float GetEffectiveMinimumDistanceFromPlayer()
        {
            if (!autoScaleDistanceFromPlayer)
            {
                return minimumDistanceFromPlayer;
            }

            EnsureCameraReference();
            float orthoSize = gameplayCamera != null ? gameplayCamera.orthographicSize : 0f;
            if (orthoSize <= 0f)
            {
                // Without a camera or with a non-positive orthographic size, the larger of the
                // manual and floor distances is used.
                return Mathf.Max(minimumDistanceFromPlayer, autoScaleMinDistance);
            }

            // Example: an orthographic size of 5 gives 7.5, which beats the floor of 6; a size of
            // 3 gives 4.5, so the floor of 6 is used.
            return Mathf.Max(autoScaleMinDistance, orthoSize * autoScaleFactor);
        }

        private bool IsSpawnPointOccupied(Vector3 position)
        {
            if (spawnPointOccupancyRadius <= 0f || spawnBlockLayers.value == 0)
            {
                return false;
            }

            // Check whether another collider already sits near this spawn target.
            return Physics2D.OverlapCircle(position, spawnPointOccupancyRadius, spawnBlockLayers) != null;
        }

        private bool IsOutsideCameraView(Vector3 worldPosition)
        {
            EnsureCameraReference();
            if (gameplayCamera == null)
            {
                // With no camera, every point counts as outside the view, so only distance and
                // occupancy remain.
                return true;
            }

            // Convert world position to viewport space and treat the camera
            // border as off-limits through a small padding margin.
            Vector3 viewportPoint = gameplayCamera.WorldToViewportPoint(worldPosition);

            if (viewportPoint.z < 0f)
            {
                // A negative depth means the point is behind the camera, so it cannot be visible.
                return true;
            }

            float min = cameraViewportPadding;
            float max = 1f - cameraViewportPadding;

            // Example: with padding 0.08, viewport coordinates from 0.08 to 0.92 on both axes
            // count as visible, so a point just inside the screen edge is still rejected.
            return viewportPoint.x < min
                || viewportPoint.x > max
                || viewportPoint.y < min
                || viewportPoint.y > max;
        }

        private bool HasLivingEnemies()
        {
            // Destroyed enemies compare equal to null in Unity, so pruning them here is what lets
            // a wave finish.
            aliveEnemies.RemoveAll(enemy => enemy == null);
            return aliveEnemies.Count > 0;
        }

        private void EnsurePlayerReference()
        {
            if (playerTransform != null)
            {
                return;
            }

            // Looked up only while no player is cached; if nothing is tagged Player, the field
            // stays null and spawn points are picked at random.
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null)
            {
                // Cached lookup so repeated spawn checks do not run a scene search every spawn.
                playerTransform = player.transform;
            }
        }

        private void EnsureCameraReference()
        {
            if (gameplayCamera != null)
            {
                return;
            }

            // Camera.main returns null when no camera is tagged MainCamera, and callers then treat
            // every point as off-screen.
            gameplayCamera = Camera.main;
        }
    }
}
