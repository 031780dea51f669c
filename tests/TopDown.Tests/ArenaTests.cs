/*
 * Plays the arena's core player actions through a shared Arena fixture, with chasers placed by
 * hand so each test controls its enemies. Every test builds its Arena when the class is created
 * and tears it down in Dispose. Input goes through Session.Feed step strings such as "1 d", which
 * the tests use as a duration in seconds followed by held keys; some steps return text with "ui"
 * lines that the tests search. The Frames helper steps single frames instead, so it can sample
 * time scale, camera shake and starting audio clips between frames.
 */
using System;
using System.Collections.Generic;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace TopDown.Tests
{
    /// <summary>The arena's player jobs, played through SampleScene with the spawner stopped and chasers placed by hand.</summary>
    public class ArenaTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own Arena, and
        /// Dispose removes it before the next test runs.
        /// </summary>
        private readonly Arena arena = new Arena();
        private readonly Session session;
        private readonly GameObject player;

        public ArenaTests()
        {
            session = arena.Session;
            player = arena.Player;
        }

        public void Dispose() => arena.Dispose();

        /// <summary>
        /// Uses pool prefab 0, the chaser. Its EnemySimpleChase is turned off unless chasing is
        /// true, so by default the enemy stays where it is placed, relative to the player.
        /// </summary>
        private EnemyHealth PlaceChaser(Vector2 offset, bool chasing = false)
        {
            GameObject chaser = arena.Place(arena.PoolPrefab(0), offset);
            chaser.GetComponent<EnemySimpleChase>().enabled = chasing;
            return chaser.GetComponent<EnemyHealth>();
        }

        /// <summary>Runs frame by frame, noting each sound clip that starts and calling the probe every frame.</summary>
        private HashSet<string> Frames(float seconds, Action probe = null)
        {
            var sounds = new HashSet<string>();
            // Assumes 60 frames per second: 0.6 s gives Mathf.RoundToInt(36f) = 36 frames, and 0.3
            // s gives 18.
            for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++)
            {
                Engine.RunFrame();
                foreach (AudioSource source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                {
                    // Collecting names in a HashSet means a clip seen on many frames or many
                    // sources is counted once.
                    if (source.PlayCount > 0) sounds.Add(source.LastPlayedClip.name);
                }
                probe?.Invoke();
            }
            return sounds;
        }

        [Fact]
        public void WasdMovesAtTheWalkSpeedShiftRunsFasterAndTheFacingAndAnimatorFollow()
        {
            Animator animator = player.GetComponent<Animator>();
            session.Feed("1 d");
            // One second of walking must move the player 5.7 to 6.1 units, which is about 5.9
            // units per second.
            Assert.InRange(player.transform.position.x, 5.7f, 6.1f);
            Assert.Equal(Vector2.right, player.GetComponent<PlayerController>().FacingDirection);
            Assert.Equal(1f, animator.GetFloat("MoveX"));
            Assert.True(animator.GetFloat("Speed") > 0.4f);

            float start = player.transform.position.y;
            session.Feed("1 w leftShift");
            // Running for one second must gain 8.4 to 8.9 units, so holding leftShift speeds the
            // player up by roughly half.
            Assert.InRange(player.transform.position.y - start, 8.4f, 8.9f);
            Assert.Equal(1f, animator.GetFloat("MoveY"));
            Assert.True(animator.GetBool("IsRunning"));
        }

        [Fact]
        public void SlashDamagesTheEnemyInFrontThroughTheClipEventUntilItDiesScoresAndDropsAnOrb()
        {
            EnemyHealth chaser = PlaceChaser(new Vector2(0f, -1.6f));
            int attacks = 0;
            player.GetComponent<PlayerCombat>().AttackStarted += (direction, variant) => attacks++;

            // Two presses 0.05 s apart start only one attack, because the second press comes while
            // the first swing is still playing.
            session.Feed("0.05 j", "0.05 j");
            Assert.Equal(1, attacks);
            Assert.Equal(1, chaser.CurrentHealth);
            Assert.True(player.transform.position.y < -0.5f);
            Transform fill = chaser.transform.Find("Overhead Health Bar/Fill");
            Assert.True(fill.parent.gameObject.activeSelf);
            // The expected width is 0.7 × 0.5 = 0.35: the full bar width scaled by half, with one
            // health left.
            Assert.Equal(0.7f * 0.5f, fill.localScale.x, 3);

            string shown = "";
            // Unity's overloaded == reports a destroyed enemy as null, which ends the loop. Each
            // pass puts the chaser 1.6 units below the player again, because the slash carries the
            // player downward (asserted at y < -0.5 above).
            while (chaser != null)
            {
                chaser.transform.position = player.transform.position + new Vector3(0f, -1.6f, 0f);
                shown += session.Feed("0.3", "0.1 j");
            }
            Assert.Equal(2, attacks);
            Assert.Contains("ui ScoreLabel: SCORE: 10", shown);
            Assert.Contains("ui Kills: 1", shown);
            Assert.NotNull(Object.FindFirstObjectByType<TopDown.Progression.SoulPickup>());
        }

        [Fact]
        public void ShurikenFliesAlongTheAimHitsAnEnemyOnItsLayersOrExpires()
        {
            EnemyHealth chaser = PlaceChaser(new Vector2(3f, 0f));
            session.Feed("0.1 rightArrow k"); // aimed right while facing down
            ShurikenProjectile shuriken = Object.FindFirstObjectByType<ShurikenProjectile>();
            Assert.True(shuriken.transform.position.x > 0.5f && Mathf.Abs(shuriken.transform.position.y) < 0.01f);
            session.Feed("0.4");
            Assert.Equal(1, chaser.CurrentHealth);
            Assert.Null(Object.FindFirstObjectByType<ShurikenProjectile>());

            session.Feed("0.1", "0.1 k");
            shuriken = Object.FindFirstObjectByType<ShurikenProjectile>();
            Assert.True(shuriken.transform.position.y < -0.5f);
            session.Feed("1.5");
            Assert.Null(Object.FindFirstObjectByType<ShurikenProjectile>());
        }

        [Fact]
        public void ChaserContactCostsALifeWithKnockbackInvulnerabilityAndLockoutAndTheLastLifeKills()
        {
            OneHitHealth health = player.GetComponent<OneHitHealth>();
            PlaceChaser(new Vector2(1.2f, 0f), chasing: true);
            // Contact with a chasing enemy 1.2 units away must land within 0.3 s and drop the
            // lives label from 3 to 2.
            string shown = session.Feed("0.3");
            Assert.Contains("ui Lives Text: Vidas: 2/3", shown);
            Assert.True(player.transform.position.y > 0.2f);
            int attacks = 0;
            player.GetComponent<PlayerCombat>().AttackStarted += (direction, variant) => attacks++;
            // A press during the hit lockout must not start an attack.
            session.Feed("0.05 j");
            Assert.Equal(0, attacks);
            // This hit comes during the invulnerability that follows the contact hit, so it must
            // leave the player at 2 lives.
            health.TakeHit();
            Assert.Equal(2, health.CurrentLives);

            // Each 0.8 s wait lets invulnerability run out, so the next two hits count: 2 lives,
            // then 1, then 0.
            session.Feed("0.8");
            health.TakeHit();
            session.Feed("0.8");
            health.TakeHit();
            Assert.Equal(0, health.CurrentLives);
            session.Feed("0.1");
            Assert.False(player.GetComponent<PlayerCombat>().enabled);
            Assert.True(player.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Death"));
        }

        [Fact]
        public void SlashHitStopsTimeAndShakesTheCameraThenRestoresBoth()
        {
            PlaceChaser(new Vector2(0f, -1.6f));
            Transform camera = Camera.main.transform;
            Vector3 cameraHome = camera.localPosition;
            int requests = 0;
            Action<CombatImpactFeedback.Request> count = request => requests++;
            // Requested is a static event. The handler is removed before any assertion runs, so it
            // cannot outlive this test even if an assertion fails.
            CombatImpactFeedback.Requested += count;
            float lowestScale = 1f, farthestShake = 0f;
            session.Feed("0.05 j");
            Frames(0.6f, () =>
            {
                lowestScale = Mathf.Min(lowestScale, Time.timeScale);
                farthestShake = Mathf.Max(farthestShake, (camera.localPosition - cameraHome).magnitude);
            });
            CombatImpactFeedback.Requested -= count;
            Assert.True(requests > 0);
            Assert.True(lowestScale < 0.2f);
            Assert.True(farthestShake > 0f);
            // After 0.6 s both effects must be fully undone: time scale back to exactly 1 and the
            // camera back to its starting local position.
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(cameraHome, camera.localPosition);
        }

        [Fact]
        public void SwingHitAndFootstepsPlayTheirCuesThroughGameAudio()
        {
            PlaceChaser(new Vector2(0f, -1.6f));
            session.Feed("0.05 j");
            HashSet<string> sounds = Frames(0.3f);
            // Holding A for a second makes the player walk, which is where the Footstep cue comes
            // from.
            Keyboard_Hold("A", () => sounds.UnionWith(Frames(1f)));
            Assert.Contains("Sword Swing", sounds);
            Assert.Contains("Slash Impact", sounds);
            Assert.Contains("Chaser Hit", sounds);
            Assert.Contains("Footstep", sounds);
        }

        /// <summary>
        /// Parses the key name into an Input System Key, holds it down for as long as the callback
        /// runs, then releases it.
        /// </summary>
        private static void Keyboard_Hold(string key, Action whileHeld)
        {
            var code = Enum.Parse<UnityEngine.InputSystem.Key>(key);
            UnityEngine.InputSystem.Keyboard.current.SetKey(code, true);
            whileHeld();
            UnityEngine.InputSystem.Keyboard.current.SetKey(code, false);
        }
    }
}
