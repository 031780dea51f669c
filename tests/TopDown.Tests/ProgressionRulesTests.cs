/*
 * Exercises scoring, experience and upgrade rules on a player assembled in code, without the arena
 * scene. BuildPlayer gives each test a player in lives mode with three base lives, Kill creates
 * and kills plain enemies at once, and Field reads private serialized values so an upgrade's
 * effect can be compared before and after Apply.
 */
using System;
using System.Collections.Generic;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TopDown.Tests
{
    public class ProgressionRulesTests
    {
        [Fact]
        public void KillsGrowTheComboMultiplierWhichTimesOutBreaksOnHitKeepsTheDeterminationShareAndFinalizes()
        {
            using var session = new Session();
            GameObject player = BuildPlayer();
            ScoreTracker tracker = new GameObject("Score Tracker").AddComponent<ScoreTracker>();
            var combos = new List<(int Kills, int Multiplier, bool Grew)>();
            // ComboChanged is static, so the handler records every change and the checks read the
            // latest one.
            ScoreTracker.ComboChanged += (kills, multiplier, grew) => combos.Add((kills, multiplier, grew));
            session.Feed("0.1");

            Kill(4);
            Assert.Equal(40, tracker.Score); // 10 points x1 for kills 1-4
            Kill(2);
            Assert.Equal(80, tracker.Score); // kills 5 and 6 at x2
            Assert.Equal((6, 2, true), combos[^1]);

            // 1.5 s after the last kill about half the window remains, which makes it 3 s; at 2.5
            // s the six kills still stand.
            session.Feed("1.5");
            Assert.InRange(tracker.ComboTimeRemaining01, 0.45f, 0.55f);
            session.Feed("1.0");
            Assert.Equal(6, tracker.ComboKills);
            session.Feed("0.6"); // 3 s without a kill
            Assert.Equal((0, 1, false), combos[^1]);
            Assert.Equal(0, tracker.ComboKills);

            OneHitHealth health = player.GetComponent<OneHitHealth>();
            // Six more kills add 40 + 40, reaching 160, and the hit clears the combo while the
            // score stays.
            Kill(6);
            health.TakeHit();
            Assert.Equal(0, tracker.ComboKills);
            Assert.Equal(160, tracker.Score);

            // Determination 0.5 lets a hit keep half the combo.
            player.GetComponent<PlayerUpgrades>().Apply(UpgradeType.Determination, 0.5f);
            session.Feed("1"); // past the post-hit invulnerability
            // Five kills add 40 at x1 and 20 at x2, for 220.
            Kill(5);
            health.TakeHit();
            Assert.Equal((2, 1, false), combos[^1]); // half of 5, rounded down
            // The kept count of 2 makes this the third kill, still at x1, so 230.
            Kill(1);
            Assert.Equal(230, tracker.Score);

            // Finalizing fixes the score: a later kill leaves the returned value at 230.
            Assert.Equal(230, ScoreTracker.FinalizeScore());
            Kill(1);
            Assert.Equal(230, ScoreTracker.FinalizeScore());
        }

        [Fact]
        public void EachLevelNeedsMoreXpAndOneLargeGainCarriesOverSeveralLevels()
        {
            using var session = new Session();
            PlayerExperience xp = BuildPlayer().AddComponent<PlayerExperience>()
                .Set("baseXpToLevel", 5).Set("xpGrowthPerLevel", 3); // 5, 8, 11, 14 XP per level
            var levels = new List<int>();
            int changes = 0;
            xp.LeveledUp += (_, level) => levels.Add(level);
            xp.ExperienceChanged += _ => changes++;

            // 4 of the 5 needed gives 0.8; adding 3 reaches 7, which levels up with 2 of the next
            // 8, or 0.25.
            xp.AddExperience(4);
            Assert.Equal((1, 0.8f), (xp.Level, xp.NormalizedXp));
            xp.AddExperience(3);
            Assert.Equal((2, 0.25f), (xp.Level, xp.NormalizedXp));
            xp.AddExperience(24); // 26 = 8 + 11 + 7
            Assert.Equal((4, 0.5f), (xp.Level, xp.NormalizedXp));
            // LeveledUp fires once per level crossed, even within one call.
            Assert.Equal(new[] { 2, 3, 4 }, levels);
            // A zero gain raises no ExperienceChanged, leaving one per nonzero call.
            xp.AddExperience(0);
            Assert.Equal(3, changes);
        }

        [Fact]
        public void ApplyReachesEachCardsHookAndTheRunStartsWithShopLivesAndNoMagnetBonus()
        {
            // Two shop lives on top of the three set in BuildPlayer make 5.
            using var session = new Session("int meta.extra_lives=2\n");
            SoulPickup.AddGlobalMagnetRangeBonus(0.5f); // left from an earlier run
            GameObject player = BuildPlayer();
            session.Feed("0.1");
            var upgrades = player.GetComponent<PlayerUpgrades>();
            var health = player.GetComponent<OneHitHealth>();
            // Once the run starts the magnet multiplier is back at 1.
            Assert.Equal(1f, SoulPickup.GlobalMagnetRangeMultiplier);
            Assert.Equal((5, 5), (health.CurrentLives, health.MaxLives));

            upgrades.Apply(UpgradeType.ExtraLife, 1f);
            Assert.Equal((6, 6), (health.CurrentLives, health.MaxLives));
            // The hit takes 6 to 5 and Heal restores one without raising the maximum.
            health.TakeHit();
            upgrades.Apply(UpgradeType.Heal, 1f);
            Assert.Equal((6, 6), (health.CurrentLives, health.MaxLives));

            var controller = player.GetComponent<PlayerController>();
            float speed = controller.CurrentMaxSpeed;
            // MoveSpeed multiplies the top speed by one plus the magnitude, and SoulMagnet adds
            // its magnitude to the multiplier, 1 + 0.6.
            upgrades.Apply(UpgradeType.MoveSpeed, 0.12f);
            Assert.Equal(speed * 1.12f, controller.CurrentMaxSpeed, 4);
            upgrades.Apply(UpgradeType.SoulMagnet, 0.6f);
            Assert.Equal(1.6f, SoulPickup.GlobalMagnetRangeMultiplier, 4);

            var parry = player.GetComponent<PlayerParry>();
            var roll = player.GetComponent<PlayerDodgeRoll>();
            var counter = player.GetComponent<PlayerDodgeCounter>();
            // Reads a private field before and after one Apply, so each case shows the upgrade's
            // starting value and its effect, such as a 0.4 dodge cooldown cut by 0.08 to 0.32.
            void Applies(UpgradeType type, float magnitude, Component hook, string field, object before, object after)
            {
                Assert.Equal(before, Field(hook, field));
                upgrades.Apply(type, magnitude);
                Assert.Equal(after, Field(hook, field));
            }
            Applies(UpgradeType.ParryWindow, 0.03f, parry, "perfectParryWindow", 0.1, 0.13);
            Applies(UpgradeType.ParryRiposte, 1f, parry, "riposteDamage", 0, 1);
            Applies(UpgradeType.DodgeWindow, 0.03f, roll, "perfectDodgeWindowDuration", 0.12, 0.15);
            Applies(UpgradeType.DodgeCooldown, 0.08f, roll, "dodgeCooldown", 0.4, 0.32);
            Applies(UpgradeType.CounterBurningGround, 1f, counter, "burningGroundEnabled", false, true);
            Applies(UpgradeType.CounterChain, 1f, counter, "extraChainTargets", 0, 1);
            Applies(UpgradeType.SlowMoMaster, 0.12f, counter, "bonusSlowMoHold", 0.0, 0.12);
        }

        private static object Field(Component hook, string field)
        {
            object value = SerializedFields.Get(hook, field);
            // Floats are widened to double and rounded to four places, so 0.1f + 0.03f compares
            // equal to 0.13; ints and bools come back unchanged.
            return value is float f ? Math.Round(f, 4) : value;
        }

        private static GameObject BuildPlayer()
        {
            // The player, tag and layer included, is assembled between BeginLoading and
            // EndLoading, with its health set to lives mode and three lives there.
            Engine.BeginLoading();
            var player = new GameObject("Player") { tag = "Player", layer = 3 };
            player.AddComponent<Rigidbody2D>();
            player.AddComponent<PlayerController>();
            player.AddComponent<PlayerParry>();
            player.AddComponent<PlayerDodgeRoll>();
            player.AddComponent<PlayerDodgeCounter>();
            player.AddComponent<OneHitHealth>().Set("hitMode", OneHitHealth.HitMode.Lives).Set("maxLives", 3);
            player.AddComponent<PlayerUpgrades>();
            Engine.EndLoading();
            return player;
        }

        private static void Kill(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EnemyHealth enemy = new GameObject("Enemy", typeof(SpriteRenderer), typeof(CircleCollider2D)).AddComponent<EnemyHealth>();
                // A fresh enemy per kill; damage equal to its maximum health is expected to kill
                // it and report true.
                Assert.True(enemy.ApplyDamage(enemy.MaxHealth));
            }
        }
    }
}
