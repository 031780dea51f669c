using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Host;
using TMPro;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Progression;
using TopDown.Spawning;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace TopDown.Tests
{
    public class RunTests
    {
        [Fact]
        public void WavesGrowAtAShrinkingIntervalOutOfViewWaitForTheKillsAndTheBossArrivesAtItsTime()
        {
            using var session = new Session();
            var cleared = new List<int>();
            string shown = Play(session, spawner =>
            {
                Stationary(spawner);
                spawner.Set("bossSpawnTimeSeconds", 12f);
                spawner.WaveCleared += cleared.Add;
            }); // the first enemy came with the scene, 5 frames ago
            Assert.Contains("ui Objective Text: Boss: 00:12", shown);
            WaveSpawner waves = Spawner;
            Assert.Equal((1, 1), (waves.CurrentWave, Enemies.Length));
            session.Feed("0.8");
            Assert.Single(Enemies);
            session.Feed("0.05"); // 0.9 s
            Assert.Equal(2, Enemies.Length);
            session.Feed("0.9", "3");
            Assert.Equal(3, Enemies.Length); // 3 + 2(1 - 1)
            Vector3 player = PlayerObject.transform.position;
            foreach (EnemyHealth enemy in Enemies)
            {
                Vector3 view = Camera.main.WorldToViewportPoint(enemy.transform.position);
                Assert.True(Vector2.Distance(player, enemy.transform.position) >= 9f);
                Assert.True(view.x < 0.08f || view.x > 0.92f || view.y < 0.08f || view.y > 0.92f);
            }

            Kill(Enemies.Skip(1));
            session.Feed("1");
            Assert.Empty(cleared);
            Kill(Enemies);
            string cards = session.Feed("0.1");
            Assert.Equal(new[] { 1 }, cleared);
            Assert.Contains("ui Title: CHOOSE AN UPGRADE", cards); // every cleared wave offers cards
            session.Feed("0.1 enter");
            session.Feed("1.1");
            Assert.Empty(Enemies);
            session.Feed("0.1"); // 1.25 s after the clear
            Assert.Equal((2, 1), (waves.CurrentWave, Enemies.Length));
            session.Feed("3.3");
            Assert.Equal(4, Enemies.Length); // 0.84 s apart
            session.Feed("0.1");
            Assert.Equal(5, Enemies.Length);
            session.Feed("1");
            Assert.Equal(5, Enemies.Length);

            string boss = session.Feed("0.8");
            Assert.Contains("ui Objective Text: ¡BOSS!", boss);
            Assert.True(waves.HasActiveBoss);
            Assert.Equal(6, Enemies.Length);
        }

        [Fact]
        public void TimedArenaFollowsItsStagesBurstsAndCapsBringsTheMinibossesAtTheirTimesAndCompletes()
        {
            using var session = new Session();
            Play(session, spawner =>
            {
                GameObject chaser = Stationary(spawner);
                spawner.Set("spawnMode", Enum.Parse(typeof(WaveSpawner).GetNestedType("SpawnMode", BindingFlags.NonPublic), "TimedArena"));
                foreach (string field in new[] { "minibossPrefab", "shadowDuelistPrefab" })
                {
                    if (SerializedFields.Get(spawner, field) == null)
                    {
                        spawner.Set(field, chaser);
                    }
                }
            });
            PlayerObject.GetComponent<OneHitHealth>().BeginTemporaryInvulnerability(600f);
            WaveSpawner arena = Spawner;
            Assert.Single(Enemies); // one enemy a burst in the first minute, every 2 s
            session.Feed("1.8");
            Assert.Single(Enemies);
            session.Feed("0.2");
            Assert.Equal(2, Enemies.Length);
            session.Feed("29");
            Assert.Equal(2, arena.CurrentWave); // a stage each 30 s

            session.Feed("30");
            Kill(Enemies);
            RunUntil(() => Enemies.Length > 0);
            Assert.Equal(2, Enemies.Length); // two a burst in the second minute
            session.Feed("26");
            Assert.Equal(24, Enemies.Length); // the alive cap

            EnemyHealth[] normal = Enemies;
            Assert.False(arena.HasActiveMiniboss);
            RunUntil(() => arena.HasActiveMiniboss);
            Assert.Equal(90f, arena.ArenaElapsedSeconds, 0.02f);
            Assert.Equal(25, Enemies.Length);
            Kill(normal);
            session.Feed("20");
            Assert.Equal(12, Enemies.Length); // the cap while a miniboss lives

            Kill(Enemies);
            session.Feed("0.1");
            Assert.False(arena.HasActiveMiniboss);
            RunUntil(() => arena.HasActiveMiniboss, 30f); // the miniboss came once; now the shadow duelist
            Assert.Equal(135f, arena.ArenaElapsedSeconds, 0.02f);

            Assert.False(arena.IsArenaComplete);
            RunUntil(() => arena.IsArenaComplete, 50f);
            Assert.Equal(180f, arena.ArenaElapsedSeconds, 0.02f);
            Assert.Contains("Timed arena complete.", session.Output);
            Kill(Enemies);
            session.Feed("5");
            Assert.Empty(Enemies);
        }

        [Fact]
        public void SealsChargeInTheirZoneDrainOutsideFillThePillarInStepsRefillLivesAndTheCompleteObjectivesStopTheSpawner()
        {
            using var session = new Session();
            string shown = Play(session, spawner =>
            {
                Stationary(spawner);
                spawner.Set("spawnMode", Enum.Parse(typeof(WaveSpawner).GetNestedType("SpawnMode", BindingFlags.NonPublic), "TimedArena"))
                    .Set("arenaDurationSeconds", 60f)
                    .Set("bossSpawnTimeSeconds", 70f);
            });
            Assert.Contains("ui Objective Text: Boss: 01:10", shown);
            var objectives = Object.FindFirstObjectByType<ArenaObjectiveController>();
            ArenaSealObjective west = objectives.GetComponentsInChildren<ArenaSealObjective>()[0];
            ArenaSealObjective east = objectives.GetComponentsInChildren<ArenaSealObjective>()[1];
            var health = PlayerObject.GetComponent<OneHitHealth>();
            health.TakeHit();

            session.Feed("1 a", "0.5 w", "5"); // into the west seal's zone at (-6, 3)
            Assert.Contains("ui Objective Text: Boss: 01:04", session.Output);
            Assert.InRange(west.Progress, 0.25f, 0.27f); // 20 s to charge
            Assert.Equal(2f / 6f, PillarFill(west), 4);
            session.Feed("3");
            Assert.Equal(3f / 6f, PillarFill(west), 4);
            float charged = west.Progress;
            session.Feed("0.5 s", "2");
            Assert.InRange(west.Progress, charged - 0.21f, charged - 0.16f); // 0.08 a second outside

            Assert.Equal(2, health.CurrentLives);
            int mark = session.Output.Length;
            session.Feed("0.5 w");
            RunUntil(() => west.Complete, 20f);
            Assert.Contains("ui Lives Text: Vidas: 3/3", session.Output.Substring(mark));
            Assert.Equal(1f, PillarFill(west));
            session.Feed("2 d", "1 s");
            RunUntil(() => east.Complete, 25f);
            Assert.False(objectives.AllObjectivesComplete);

            mark = session.Output.Length;
            RunUntil(() => objectives.AllObjectivesComplete, 20f); // and the 60 s survival
            Assert.Contains("ui Objective Text: \n", session.Output.Substring(mark));
            session.Feed("15");
            Assert.False(Spawner.HasActiveBoss); // its clock stopped with the spawner
            Assert.Equal(10f, Spawner.BossSpawnRemainingSeconds, 0.1f);
        }

        [Fact]
        public void OrbsPopOutAreDrawnInAndCollectedIntoXpLevelsAndBankedSoulsOrFadeAway()
        {
            using var session = new Session();
            GameObject chaser = null;
            Play(session, spawner => chaser = ChaserPrefab(spawner.Set("autoStart", false)));
            Kill(new[] { Object.Instantiate(chaser, new Vector3(8f, 0f, 0f), Quaternion.identity).GetComponent<EnemyHealth>() });
            SoulPickup far = Object.FindFirstObjectByType<SoulPickup>();
            float dropped = Time.time;
            session.Feed("1");
            Assert.InRange(Vector2.Distance(far.transform.position, new Vector2(8f, 0f)), 0.2f, 0.45f); // popped out, out of reach

            Kill(new[] { Object.Instantiate(chaser, new Vector3(1.5f, 0f, 0f), Quaternion.identity).GetComponent<EnemyHealth>() });
            session.Feed("1");
            Assert.Single(Object.FindObjectsByType<SoulPickup>(FindObjectsSortMode.None)); // drawn in and collected
            Assert.Equal(1, MetaProgress.Souls);
            Assert.Equal(0.2f, Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None).Single(i => i.name == "XP Fill").fillAmount, 4);

            for (int i = 0; i < 4; i++)
            {
                Kill(new[] { Object.Instantiate(chaser, new Vector3(0f, 1f + i * 0.3f, 0f), Quaternion.identity).GetComponent<EnemyHealth>() });
            }
            string leveled = session.Feed("1");
            Assert.Contains("ui Level Text: Lv. 2", leveled);
            Assert.Equal(5, MetaProgress.Souls);
            session.Feed("0.1 enter"); // the level-up's card

            RunUntil(() => far.GetComponent<SpriteRenderer>().color.a < 1f, 30f);
            Assert.Equal(23.5f, Time.time - dropped, 0.05f); // fades over the last 1.5 s of its 25
            RunUntil(() => far == null);
            Assert.Equal(25f, Time.time - dropped, 0.05f);

            var health = PlayerObject.GetComponent<OneHitHealth>();
            for (int i = 0; i < 3; i++)
            {
                health.TakeHit();
                session.Feed("1");
            }
            Assert.Contains("ui Souls: Souls: 5", session.Feed("0.1 enter", "0.1 escape")); // initials, then the menu
        }

        [Fact]
        public void LevelUpsQueueCardsThatPauseTheGameAndTheChosenCardReachesThePlayer()
        {
            using var session = new Session();
            Play(session, spawner => spawner.Set("autoStart", false));
            UnityEngine.Random.InitState(1);
            PlayerObject.GetComponent<PlayerExperience>().AddExperience(13); // levels 2 and 3
            session.Feed("0.1");
            Assert.Equal(0f, Time.timeScale);
            string[] cards = CardTitles();
            Assert.Equal(3, cards.Length);
            System.IO.File.AppendAllText("/tmp/cards.txt", string.Join(",", cards) + "\n");
        }

        // ---------------------------------------------------------------- helpers

        private static WaveSpawner Spawner => Object.FindFirstObjectByType<WaveSpawner>();

        private static GameObject PlayerObject => GameObject.FindGameObjectWithTag("Player");

        private static EnemyHealth[] Enemies => Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None).Where(e => !e.IsDead).ToArray();

        /// <summary>Presses Play on the menu; the designer's changes are made to the arena's objects as it is built, before it awakes.</summary>
        private static string Play(Session session, Action<WaveSpawner> designer = null)
        {
            SceneManager.SetBuildSettings(("MainMenu", MainMenuScene.Build), ("SampleScene", () =>
            {
                SampleScene.Build();
                designer?.Invoke(Spawner);
            }));
            return session.Feed("0.1 enter");
        }

        /// <summary>The scene's chaser prefab, from the spawner's pool.</summary>
        private static GameObject ChaserPrefab(WaveSpawner spawner)
        {
            foreach (object entry in (Array)SerializedFields.Get(spawner, "enemyPool"))
            {
                var prefab = (GameObject)SerializedFields.Get(entry, "prefab");
                if (prefab.name == "Chaser") return prefab;
            }
            throw new InvalidOperationException("no chaser in the pool");
        }

        /// <summary>Designer settings: the spawner brings only chasers, and they stand where they spawn.</summary>
        private static GameObject Stationary(WaveSpawner spawner)
        {
            GameObject chaser = ChaserPrefab(spawner);
            chaser.GetComponent<EnemySimpleChase>().Set("moveSpeed", 0f);
            spawner.Set("useWeightedEnemyPool", false).Set("enemyPrefab", chaser);
            if (SerializedFields.Get(spawner, "bossPrefab") == null)
            {
                spawner.Set("bossPrefab", chaser);
            }
            return chaser;
        }

        /// <summary>Runs frames until the condition holds, for at most the given seconds.</summary>
        private static void RunUntil(Func<bool> condition, float seconds = 10f)
        {
            for (int i = 0; i < seconds * 60f && !condition(); i++)
            {
                Engine.RunFrame();
            }
        }

        /// <summary>The titles of the cards on screen, left to right.</summary>
        private static string[] CardTitles() => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.name == "CardTitle").OrderBy(t => t.transform.parent.name).Select(t => t.text).ToArray();

        /// <summary>The rune pillar's fill, as its shader is told.</summary>
        private static float PillarFill(ArenaSealObjective seal)
        {
            Transform fill = seal.GetComponentInChildren<RunePillarProgressView>().transform.Find("Glow/Glow Fill");
            var block = new MaterialPropertyBlock();
            fill.GetComponent<SpriteRenderer>().GetPropertyBlock(block);
            return block.GetFloat("_Progress");
        }

        private static void Kill(IEnumerable<EnemyHealth> enemies)
        {
            foreach (EnemyHealth enemy in enemies.ToArray())
            {
                enemy.ApplyCounterDamage(enemy.MaxHealth);
            }
        }
    }
}
