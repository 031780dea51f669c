/*
 * Plays whole runs of the arena scene and checks what they print and leave in the scene. Play
 * registers builders for the menu and the arena, lets a designer callback adjust the spawner while
 * the arena is built, and presses enter on the menu; other tests use an Arena, which exposes the
 * player and places prefabs at offsets from it. Time advances through Feed steps or through
 * RunUntil, which runs frames until a condition holds, and the lookups Spawner, PlayerObject and
 * Enemies search the live scene on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
            var cleared = new List<(int Wave, float Time)>();
            string shown = Play(session, spawner =>
            {
                // Waves mode, a boss at 15 s, and card rewards only on every second cleared wave.
                Stationary(spawner).Set("spawnMode", SampleScene.SpawnMode("Waves")).Set("bossSpawnTimeSeconds", 15f);
                // Clear times are stored with each wave number so the next wave's delay can be
                // measured from them.
                spawner.WaveCleared += wave => cleared.Add((wave, Time.time));
                Object.FindFirstObjectByType<UpgradeRewardController>().Set("rewardEveryNWaves", 2);
            });
            Assert.Contains("ui Objective Text: Boss: 00:15", shown);
            WaveSpawner waves = Spawner;
            Assert.Equal((1, 1), (waves.CurrentWave, Enemies.Length)); // the first came with the scene
            // The next two spawns come 0.9 s apart in wave 1.
            float[] spawned = SpawnTimes(2);
            Assert.Equal(0.9f, spawned[1] - spawned[0], 0.02f);
            session.Feed("3");
            Assert.Equal(3, Enemies.Length); // 3 + 2(1 - 1)
            Vector3 player = PlayerObject.transform.position;
            // Every spawn is at least 9 units from the player and in the outer 8 % of the view or
            // beyond it.
            foreach (EnemyHealth enemy in Enemies)
            {
                Vector3 view = Camera.main.WorldToViewportPoint(enemy.transform.position);
                Assert.True(Vector2.Distance(player, enemy.transform.position) >= 9f);
                Assert.True(view.x < 0.08f || view.x > 0.92f || view.y < 0.08f || view.y > 0.92f);
            }

            // With one enemy left alive the wave is not cleared, however long it waits.
            Kill(Enemies.Skip(1));
            session.Feed("1");
            Assert.Empty(cleared);
            Kill(Enemies);
            // Killing the last one clears wave 1 exactly once.
            session.Feed("0.1");
            Assert.Equal(1, cleared.Single().Wave);
            Assert.Equal(1f, Time.timeScale); // cards every second wave
            spawned = SpawnTimes(5);
            Assert.Equal(2, waves.CurrentWave);
            // Wave 2 starts 1.25 s after the clear and spawns every 0.84 s, shorter than wave 1's
            // 0.9.
            Assert.Equal(1.25f, spawned[0] - cleared[0].Time, 0.02f);
            // Zip pairs each later spawn with the one before it, giving the gaps.
            Assert.All(spawned.Skip(1).Zip(spawned, (next, last) => next - last), gap => Assert.Equal(0.84f, gap, 0.02f));
            session.Feed("2");
            Assert.Equal(5, Enemies.Length);
            Kill(Enemies);
            // Clearing wave 2 meets the every-second-wave rule and opens the card choice.
            Assert.Contains("ui Title: CHOOSE AN UPGRADE", session.Feed("0.1"));
            Assert.Equal(2, cleared[1].Wave);
            // Enter takes a card and lets the run go on.
            session.Feed("0.1 enter");

            Assert.False(waves.HasActiveBoss);
            // Only output from here on is searched, so an earlier objective line cannot match.
            int mark = session.Output.Length;
            // The boss is expected 15 s after the scene loaded, and the objective line switches
            // with it.
            RunUntil(() => waves.HasActiveBoss);
            Assert.Equal(15f, Time.timeSinceLevelLoad, 0.05f);
            Assert.Contains("ui Objective Text: ¡BOSS!", session.Output.Substring(mark));
        }

        [Fact]
        public void TimedArenaFollowsItsStagesBurstsAndCapsBringsTheMinibossesAtTheirTimesAndCompletes()
        {
            using var session = new Session();
            // The spawn mode is left as the scene builds it; the test expects the timed arena,
            // with chasers only, standing still.
            Play(session, spawner => Stationary(spawner));
            PlayerObject.GetComponent<OneHitHealth>().BeginTemporaryInvulnerability(600f); // the minibosses fight
            WaveSpawner arena = Spawner;
            Assert.Single(Enemies); // one enemy a burst in the first minute, every 2 s
            // The second burst arrives at 2 s: still one at 1.8 s, two at 2.0 s.
            session.Feed("1.8");
            Assert.Single(Enemies);
            session.Feed("0.2");
            Assert.Equal(2, Enemies.Length);
            session.Feed("29");
            Assert.Equal(2, arena.CurrentWave); // a stage each 30 s

            // At about 61 s, clearing the field and waiting for the next burst shows its size,
            // two.
            session.Feed("30");
            Kill(Enemies);
            RunUntil(() => Enemies.Length > 0);
            Assert.Equal(2, Enemies.Length); // two a burst in the second minute
            // 26 s of bursts reach the cap of 24 live enemies.
            session.Feed("26");
            Assert.Equal(24, Enemies.Length); // the alive cap

            // The normal enemies are kept apart from the miniboss so they can be killed alone.
            EnemyHealth[] normal = Enemies;
            Assert.False(arena.HasActiveMiniboss);
            // The first miniboss comes at 90 s of arena time and adds one over the cap, 25 in all.
            RunUntil(() => arena.HasActiveMiniboss);
            Assert.Equal(90f, arena.ArenaElapsedSeconds, 0.02f);
            Assert.Contains("ui Boss Name: Ashen Ronin", session.Feed("0.05"));
            Assert.Equal(25, Enemies.Length);
            // With only the miniboss left, 20 s of spawning fill back up to the lower cap.
            Kill(normal);
            session.Feed("20");
            Assert.Equal(12, Enemies.Length); // the cap while a miniboss lives

            // Killing every enemy, the miniboss too, ends it; it comes only once, and the next
            // miniboss is due at 135 s.
            Kill(Enemies);
            session.Feed("0.1");
            Assert.False(arena.HasActiveMiniboss);
            RunUntil(() => arena.HasActiveMiniboss, 30f); // the miniboss came once; now the shadow duelist
            Assert.Equal(135f, arena.ArenaElapsedSeconds, 0.02f);

            Assert.False(arena.IsArenaComplete);
            // The arena completes at 180 s.
            RunUntil(() => arena.IsArenaComplete, 50f);
            Assert.Equal(180f, arena.ArenaElapsedSeconds, 0.02f);
            Assert.Contains("Timed arena complete.", session.Output);
            // After completion nothing spawns, so 5 s after a clear the field stays empty.
            Kill(Enemies);
            session.Feed("5");
            Assert.Empty(Enemies);
        }

        [Fact]
        public void SealsChargeInTheirZoneDrainOutsideFillThePillarInStepsRefillLivesAndTheCompleteObjectivesStopTheSpawner()
        {
            using var session = new Session();
            string shown = Play(session, spawner => Stationary(spawner));
            Assert.Contains("ui Objective Text: Boss: 05:00", shown);
            Assert.Contains("look Arena Objectives/Seal West/Rune Pillar Anchor/Seal West Rune Pillar (-6.00, 4.35)", session.Feed("look"));
            var objectives = Object.FindFirstObjectByType<ArenaObjectiveController>();
            // The first and second seal children are taken as west and east.
            ArenaSealObjective west = objectives.GetComponentsInChildren<ArenaSealObjective>()[0];
            ArenaSealObjective east = objectives.GetComponentsInChildren<ArenaSealObjective>()[1];
            var health = PlayerObject.GetComponent<OneHitHealth>();
            // A life is lost first, so the seal's refill can be seen.
            health.TakeHit();

            session.Feed("1 a", "0.5 w", "5"); // into the west seal's zone at (-6, 3)
            // About 6.6 s in, the countdown from 05:00 shows 04:54.
            Assert.Contains("ui Objective Text: Boss: 04:54", session.Output);
            Assert.InRange(west.Progress, 0.25f, 0.27f); // 20 s to charge
            // Progress near 0.26 shows 2/6 and, 3 s later, near 0.41 shows 3/6, so the pillar
            // fills in sixths.
            Assert.Equal(2f / 6f, PillarFill(west), 4);
            session.Feed("3");
            Assert.Equal(3f / 6f, PillarFill(west), 4);
            float charged = west.Progress;
            // Half a second down leaves the zone; 2 to 2.5 s outside at 0.08 a second drain 0.16
            // to 0.2.
            session.Feed("0.5 s", "2");
            Assert.InRange(west.Progress, charged - 0.21f, charged - 0.16f); // 0.08 a second outside

            Assert.Equal(2, health.CurrentLives);
            // Only output after this point is searched for the refilled lives.
            int mark = session.Output.Length;
            session.Feed("0.5 w");
            // Completing the seal refills lives from 2 to 3/3 and fills the pillar.
            RunUntil(() => west.Complete, 20f);
            Assert.Contains("ui Lives Text: Vidas: 3/3", session.Output.Substring(mark));
            Assert.Equal(1f, PillarFill(west));
            health.BeginTemporaryInvulnerability(600f); // the minibosses come at 90 s and 135 s
            // Right, then down, carries the player to the east seal.
            session.Feed("2 d", "1 s");
            RunUntil(() => east.Complete, 25f);
            // With both seals done, the survival goal remains.
            Assert.False(objectives.AllObjectivesComplete);

            mark = session.Output.Length;
            RunUntil(() => objectives.AllObjectivesComplete, 150f); // and the 180 s survival
            // The objective line goes blank when all objectives are complete.
            Assert.Contains("ui Objective Text: \n", session.Output.Substring(mark));
            // The boss clock, 5:00 minus the 180 s survived, stops at 120 s with the spawner, so
            // 15 more seconds bring no boss.
            session.Feed("15");
            Assert.False(Spawner.HasActiveBoss); // its clock stopped with the spawner
            Assert.Equal(120f, Spawner.BossSpawnRemainingSeconds, 0.1f);
        }

        [Fact]
        public void OrbsPopOutAreDrawnInAndCollectedIntoXpLevelsAndBankedSoulsOrFadeAway()
        {
            using var arena = new Arena();
            // An orb dropped 8 units away only pops out a short way and stays out of the player's
            // reach.
            Slay(arena, new Vector2(8f, 0f));
            SoulPickup far = Object.FindFirstObjectByType<SoulPickup>();
            float dropped = Time.time;
            arena.Feed("1");
            Assert.InRange(Vector2.Distance(far.transform.position, new Vector2(8f, 0f)), 0.2f, 0.45f); // popped out, out of reach

            // One dropped 1.5 units away is drawn in: 1 soul banked and the XP bar at 0.2, that is
            // 1 of 5.
            Slay(arena, new Vector2(1.5f, 0f));
            arena.Feed("1");
            Assert.Single(Object.FindObjectsByType<SoulPickup>(FindObjectsSortMode.None)); // drawn in and collected
            Assert.Equal(1, MetaProgress.Souls);
            Assert.Equal(0.2f, Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None).Single(i => i.name == "XP Fill").fillAmount, 4);

            // Four more orbs make five, enough for level 2 and five souls.
            for (int i = 0; i < 4; i++)
            {
                Slay(arena, new Vector2(0f, 1f + i * 0.3f));
            }
            Assert.Contains("ui Level Text: Lv. 2", arena.Feed("1"));
            Assert.Equal(5, MetaProgress.Souls);
            arena.Feed("0.1 enter"); // the level-up's card

            arena.RunUntil(() => far.GetComponent<SpriteRenderer>().color.a < 1f, 30f);
            Assert.Equal(23.5f, Time.time - dropped, 0.05f); // fades over the last 1.5 s of its 25
            // It is destroyed once its 25 s are up, so the reference compares equal to null.
            arena.RunUntil(() => far == null, 2f);
            Assert.Equal(25f, Time.time - dropped, 0.05f);

            var health = arena.Player.GetComponent<OneHitHealth>();
            // Three hits a second apart end the run.
            for (int i = 0; i < 3; i++)
            {
                health.TakeHit();
                arena.Feed("1");
            }
            Assert.Contains("ui Souls: Souls: 5", arena.Feed("0.1 enter", "0.1 escape")); // initials, then the menu
        }

        [Fact]
        public void LevelUpsQueueCardsThatPauseTheGameAndTheChosenCardReachesThePlayer()
        {
            using var arena = new Arena();
            UnityEngine.Random.InitState(10); // the roll is random; the seed fixes it for the test
            arena.Player.GetComponent<PlayerExperience>().AddExperience(13); // levels 2 and 3
            string shown = arena.Feed("0.1 d");
            // Two level-ups queue two card panels, and the game stays paused through both.
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("ui Title: CHOOSE AN UPGRADE", shown);
            Assert.Equal(new[] { "Swift Wind", "Light Feet", "Extra Life" }, CardTitles());

            // Reseeding gives the second panel the same roll, so only the Lv. 2 mark on Light Feet
            // differs, showing the first enter took it.
            UnityEngine.Random.InitState(10);
            arena.Feed("0.1 enter");
            Assert.Equal(0f, Time.timeScale); // the second level's cards
            Assert.Equal(new[] { "Swift Wind", "Light Feet  (Lv. 2)", "Extra Life" }, CardTitles());
            // The second choice is Extra Life, as 4/4 lives show; with the queue empty, time runs
            // again and the cards go.
            Assert.Contains("ui Lives Text: Vidas: 4/4", arena.Feed("0.1 leftArrow", "0.1 enter"));
            Assert.Equal(1f, Time.timeScale);
            Assert.Empty(CardTitles());

            arena.Feed("1 d");
            Assert.InRange(arena.Player.transform.position.x, 6.4f, 6.8f); // 12 % faster than 6 a second
        }

        [Fact]
        public void CardsPastTheirMaxStacksBehindAnUnmetGateOrHealingAtFullLivesAreNotOffered()
        {
            using var arena = new Arena();
            // Builds a card named after its type, with both numeric settings at 1 and the given
            // stack cap.
            UpgradeRewardController.UpgradeDefinition Card(UpgradeType type, int maxStacks) =>
                new UpgradeRewardController.UpgradeDefinition(type.ToString(), "", type, 1f, 1f, maxStacks, Color.white);
            // The pool replaces the scene's: Determination waits on one Extra Life, and Parry
            // Riposte on a Parry Window card the pool never offers.
            Object.FindFirstObjectByType<UpgradeRewardController>().Set("upgradePool", new List<UpgradeRewardController.UpgradeDefinition>
            {
                Card(UpgradeType.ExtraLife, 1), Card(UpgradeType.Heal, 99), Card(UpgradeType.MoveSpeed, 5),
                Card(UpgradeType.Determination, 1).WithGate(UpgradeType.ExtraLife, 1), Card(UpgradeType.ParryRiposte, 2).WithGate(UpgradeType.ParryWindow, 1),
            });
            var health = arena.Player.GetComponent<OneHitHealth>();
            var experience = arena.Player.GetComponent<PlayerExperience>();
            // 13 XP again brings two levels, so two panels.
            experience.AddExperience(13);
            arena.Feed("0.1");
            Assert.Equal(new[] { "Extra Life", "Light Feet" }, CardTitles().OrderBy(t => t)); // no Heal at 3/3
            Choose(arena.Session, "Extra Life");
            Assert.Equal(new[] { "Determination", "Light Feet" }, CardTitles().OrderBy(t => t)); // its gate is open, Extra Life is at its max

            Choose(arena.Session, "Determination");
            // Determination's magnitude 1 makes a hit keep the whole combo.
            Assert.Equal(1f, arena.Player.GetComponent<PlayerUpgrades>().ComboKeptOnHit);
            health.TakeHit();
            // After a hit Heal can be offered; 11 more XP bring the next level.
            experience.AddExperience(11);
            arena.Feed("0.1");
            Assert.Equal(new[] { "Heal", "Light Feet" }, CardTitles().OrderBy(t => t));
            Choose(arena.Session, "Heal");
            // Heal restores the lost life at the 4 lives raised by Extra Life.
            Assert.Equal((4, 4), (health.CurrentLives, health.MaxLives));
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void QuickKillsRaiseTheComboWhichLapsesOrBreaksOnAHitAndTheHudShowsTheScore()
        {
            using var arena = new Arena();
            // Five kills at the same moment, all inside one combo window.
            for (int i = 0; i < 5; i++)
            {
                Slay(arena, new Vector2(8f, i));
            }
            // At 2.8 s the combo is still inside its 3 s window.
            string combo = arena.Feed("2.8");
            Assert.Contains("ui Multiplier: x2\nui Kills: 5\n", combo);
            Assert.Contains("ui ScoreLabel: SCORE: 60", combo); // 4 x 10, then 20 at x2
            Assert.EndsWith("ui Multiplier: x1\nui Kills: \n", arena.Feed("0.3")); // 3 s without a kill

            Slay(arena, new Vector2(8f, 0f));
            Assert.Contains("ui Kills: 1", arena.Feed("0.1"));
            // A live chaser one unit from the player hits it within half a second.
            arena.Place(arena.PoolPrefab(0), new Vector2(1f, 0f));
            string hit = arena.Feed("0.5");
            Assert.Contains("ui Lives Text: Vidas: 2/3", hit);
            Assert.Contains("ui Kills: \n", hit);
            // The score is 60 plus the lone kill's 10; the hit broke the combo but took no points.
            Assert.Equal(70, ScoreTracker.Instance.Score);
        }

        [Fact]
        public void LivesBoughtInTheShopJoinTheNextRun()
        {
            using var session = new Session("int meta.souls=25\n");
            // Shop, buy one Extra Life for all 25 souls, back to the menu.
            session.Feed("0.3 s", "0.1 enter", "0.1 enter", "0.1 escape");
            Assert.Equal(1, MetaProgress.ExtraLivesPurchased);
            // Three base lives plus the bought one.
            Assert.Contains("ui Lives Text: Vidas: 4/4", Play(session));
        }

        [Fact]
        public void DeathShowsTheScoreThenInitialsGoToTheHighlightedLeaderboardAndTheMenuListsThem()
        {
            using var arena = new Arena();
            Session session = arena.Session;
            // With BOB at 300 and ANN at 5 on the board, a score of 10 places second.
            HighScoreStore.Submit("BOB", 300);
            HighScoreStore.Submit("ANN", 5);
            Slay(arena, new Vector2(8f, 0f));
            var health = arena.Player.GetComponent<OneHitHealth>();
            float diedAt = 0f;
            // Death time is taken in unscaled time, which keeps running after the game pauses.
            health.Died += _ => diedAt = Time.unscaledTime;
            for (int i = 0; i < 3; i++)
            {
                session.Feed("1"); // past the invulnerability after a hit
                health.TakeHit();
            }
            int mark = session.Output.Length;
            // The game pauses 0.6 s of unscaled time after death, when the game-over screen
            // appears.
            RunUntil(() => Time.timeScale == 0f);
            Assert.Equal(0.6f, Time.unscaledTime - diedAt, 0.02f);
            string shown = session.Output.Substring(mark);
            Assert.Contains("ui Title: GAME OVER\nui Score: SCORE: 10\nui NewHigh: NEW HIGH SCORE!", shown);

            // The key presses edit the three initial slots to K, B, Z.
            string typed = session.Feed("0.1 b", "0.1 backspace", "0.1 k", "0.1 upArrow", "0.1 rightArrow", "0.1 downArrow");
            Assert.Contains("ui Letter_0: K\nui Letter_1: B\nui Letter_2: Z", typed.Substring(typed.LastIndexOf("ui Letter_0")));
            string board = session.Feed("0.1 enter");
            Assert.Contains("ui Name_2: KBZ\nui Score_2: 10\nui Rank_3: 3\nui Name_3: ANN", board);
            Color highlight = new Color(1f, 0.85f, 0.3f, 1f);
            // Only the new entry's name is drawn in the highlight color.
            Assert.Equal(new[] { false, true, false }, Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t.name.StartsWith("Name_")).OrderBy(t => t.name).Select(t => t.color == highlight));
            Assert.DoesNotContain("scene", session.Feed("3")); // paused: the player's reload waits

            // Escape leaves for the menu, whose Scores view keeps the new entry.
            Assert.Contains("scene MainMenu", session.Feed("0.1 escape"));
            Assert.Contains("ui Name_2: KBZ", session.Feed("0.1 s", "0.1 s", "0.1 enter")); // Scores
        }

        [Fact]
        public void AScoreThatDoesNotPlaceGoesStraightToTheLeaderboardAndRRestartsTheArena()
        {
            using var session = new Session();
            Play(session);
            int mark = session.Output.Length;
            RunUntil(() => Time.timeScale == 0f, 20f); // the chasers take the three lives
            string shown = session.Output.Substring(mark);
            // A score of 0 does not qualify, so no new-high line or initials appear and the board
            // shows at once, still empty.
            Assert.Contains("ui Title: GAME OVER\nui Score: SCORE: 0\nui Hint: Y / Enter to restart", shown);
            Assert.DoesNotContain("NewHigh", shown);
            Assert.DoesNotContain("Letter_", shown);
            Assert.Contains("ui LeaderboardTitle: HIGH SCORES", shown);
            Assert.Empty(HighScoreStore.Entries);

            // r reloads the arena with full lives and normal time.
            string restarted = session.Feed("0.1 r");
            Assert.Contains("scene SampleScene\n", restarted);
            Assert.Contains("ui Lives Text: Vidas: 3/3", restarted);
            Assert.Equal(1f, Time.timeScale);
        }

        // ---------------------------------------------------------------- helpers

        private static WaveSpawner Spawner => Object.FindFirstObjectByType<WaveSpawner>();

        private static GameObject PlayerObject => GameObject.FindGameObjectWithTag("Player");

        /// <summary>
        /// Enemies whose IsDead is set are left out, so the count is of live ones; each access
        /// searches the scene anew.
        /// </summary>
        private static EnemyHealth[] Enemies => Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None).Where(e => !e.IsDead).ToArray();

        /// <summary>Presses Play on the menu; the designer's changes are made to the arena's objects as it is built, before it awakes.</summary>
        private static string Play(Session session, Action<WaveSpawner> designer = null)
        {
            // Registering both scenes here means any load of SampleScene through these settings
            // runs the designer after the scene's own build.
            SceneManager.SetBuildSettings(("MainMenu", MainMenuScene.Build), ("SampleScene", () =>
            {
                SampleScene.Build();
                designer?.Invoke(Spawner);
            }));
            // Returns the output of the press, in which the loaded scene's ui lines are checked.
            return session.Feed("0.1 enter");
        }

        /// <summary>Designer settings: the spawner brings only chasers, and they stand where they spawn.</summary>
        private static WaveSpawner Stationary(WaveSpawner spawner)
        {
            // The first entry of the private enemyPool array holds the chaser prefab under its
            // prefab field.
            var chaser = (GameObject)SerializedFields.Get(((Array)SerializedFields.Get(spawner, "enemyPool")).GetValue(0), "prefab");
            // Zero speed is set on the prefab itself, so every chaser spawned from it stands
            // still.
            chaser.GetComponent<EnemySimpleChase>().Set("moveSpeed", 0f);
            // Turning the weighted pool off and naming the chaser as the single prefab makes it
            // the only enemy spawned.
            return spawner.Set("useWeightedEnemyPool", false).Set("enemyPrefab", chaser);
        }

        /// <summary>Runs until the given number of enemies have come, and returns the times they came.</summary>
        private static float[] SpawnTimes(int count)
        {
            var times = new List<float>();
            while (times.Count < count)
            {
                // One time is recorded for each frame in which the live count rose, however many
                // enemies arrived in it.
                int alive = Enemies.Length;
                RunUntil(() => Enemies.Length > alive);
                times.Add(Time.time);
            }
            return times.ToArray();
        }

        /// <summary>Runs frames until the condition holds, for at most the given seconds.</summary>
        private static void RunUntil(Func<bool> condition, float seconds = 10f)
        {
            // At most seconds × 60 frames run, 600 by default; if the condition never holds it
            // returns without failing, leaving the check to the caller.
            for (int i = 0; i < seconds * 60f && !condition(); i++)
            {
                Engine.RunFrame();
            }
        }

        /// <summary>The titles of the cards on screen, left to right.</summary>
        private static string[] CardTitles() => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.name == "CardTitle").OrderBy(t => t.transform.parent.name).Select(t => t.text).ToArray();

        /// <summary>Moves the selection from the first card to the one with the title and confirms it.</summary>
        private static void Choose(Session session, string title)
        {
            int index = Array.IndexOf(CardTitles(), title);
            Assert.True(index >= 0, title + " is not offered");
            // Assumes the selection starts on the first card.
            for (int i = 0; i < index; i++)
            {
                session.Feed("0.1 rightArrow");
            }
            session.Feed("0.1 enter");
        }

        /// <summary>The rune pillar's fill, as its shader is told.</summary>
        private static float PillarFill(ArenaSealObjective seal)
        {
            // The fill is read from the renderer's property block rather than its material.
            Transform fill = seal.GetComponentInChildren<RunePillarProgressView>().transform.Find("Glow/Glow Fill");
            var block = new MaterialPropertyBlock();
            fill.GetComponent<SpriteRenderer>().GetPropertyBlock(block);
            return block.GetFloat("_Progress");
        }

        /// <summary>Places a chaser at the offset from the player and kills it.</summary>
        private static void Slay(Arena arena, Vector2 offset)
        {
            // PoolPrefab(0) is placed at the offset and killed at once, so only its drop remains.
            EnemyHealth chaser = arena.Place(arena.PoolPrefab(0), offset).GetComponent<EnemyHealth>();
            Assert.True(chaser.ApplyDamage(chaser.MaxHealth));
        }

        /// <summary>Kills the enemies by the counter's damage, which no guard of the minibosses blocks.</summary>
        private static void Kill(IEnumerable<EnemyHealth> enemies)
        {
            // The sequence is copied first, so lazy input such as Enemies.Skip(1) is read once
            // before any enemy dies.
            foreach (EnemyHealth enemy in enemies.ToArray())
            {
                enemy.ApplyCounterDamage(enemy.MaxHealth);
            }
        }
    }
}
