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
            session.Feed("1.8"); // 62.5 s: two a burst in the second minute
            Assert.Equal(2, Enemies.Length);
            session.Feed("26");
            Assert.Equal(24, Enemies.Length); // the alive cap

            EnemyHealth[] normal = Enemies;
            session.Feed("1.5"); // 90 s
            Assert.True(arena.HasActiveMiniboss);
            Assert.Equal(25, Enemies.Length);
            Kill(normal);
            session.Feed("20");
            Assert.Equal(12, Enemies.Length); // the cap while a miniboss lives

            Kill(Enemies);
            session.Feed("24"); // 134.5 s: the miniboss came once
            Assert.False(arena.HasActiveMiniboss);
            session.Feed("1");
            Assert.True(arena.HasActiveMiniboss); // the shadow duelist

            Assert.False(arena.IsArenaComplete);
            string end = session.Feed("45");
            Assert.True(arena.IsArenaComplete);
            Assert.Contains("Timed arena complete.", end);
            Kill(Enemies);
            session.Feed("5");
            Assert.Empty(Enemies);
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

        private static void Kill(IEnumerable<EnemyHealth> enemies)
        {
            foreach (EnemyHealth enemy in enemies.ToArray())
            {
                enemy.ApplyCounterDamage(enemy.MaxHealth);
            }
        }
    }
}
