/*
 * Drives each enemy type of the spawner frame by frame and checks its behaviour from what the
 * scene shows: positions, animator states, sprite colours, hitboxes, projectiles, enemy health and
 * the player's lives. xUnit builds a new instance for each test, so every test starts from its own
 * Arena, places prefabs taken from the spawner's pool or prefab fields, and then steps the engine
 * with Frames, Until or session.Feed while probes latch what they saw. Private fields are read
 * with SerializedFields.Get and written with Set, which lets tests force chances, phases and
 * states. Dispose tears the arena down and fails the test if the engine recorded any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Progression;
using TopDown.Spawning;
using TopDown.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace TopDown.Tests
{
    /// <summary>The enemies of SampleScene's spawner, each placed by hand near the player unless a test restarts the waves.</summary>
    public class EnemyTests : IDisposable
    {
        /// <summary>
        /// Compared for exact equality with the duelist's sprite colour to find the first frame of
        /// its tell, so any change to the tell colour in the enemy code must be mirrored here.
        /// </summary>
        private static readonly Color ShadowTell = new Color(0.95f, 0.82f, 1f, 1f);

        /// <summary>
        /// Created anew for every test because xUnit constructs the class once per test; the fields
        /// below are only shortcuts into it.
        /// </summary>
        private readonly Arena arena = new Arena();
        private readonly Session session;
        private readonly GameObject player;
        private readonly OneHitHealth lives;

        public EnemyTests()
        {
            session = arena.Session;
            player = arena.Player;
            // Every life assertion reads this component, so tests that change lives or parry state
            // act on this same instance.
            lives = player.GetComponent<OneHitHealth>();
        }

        public void Dispose()
        {
            // The arena is disposed before the check, so exceptions recorded while tearing it down
            // also fail the test.
            arena.Dispose();
            // Fails a test whose own asserts passed if any exception reached the engine during it.
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheFirstWaveBringsOnlyChasersThatRunAtThePlayerAndTheirContactCostsALife()
        {
            // The spawner runs its own waves only in this test; the others place each enemy by
            // hand.
            arena.Spawner.Set("currentWave", 0).gameObject.SetActive(true); // the waves from the start
            var spawnDistances = new Dictionary<EnemyHealth, float>();
            // 4.5 s is 270 frames; each enemy's distance is stored only on the first frame it is
            // found, so the dictionary holds spawn distances, not later ones.
            Frames(4.5f, () =>
            {
                foreach (EnemyHealth enemy in Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None))
                {
                    if (!spawnDistances.ContainsKey(enemy)) spawnDistances[enemy] = Distance(enemy.gameObject);
                }
            });
            // Distinct over the names means any other enemy type spawned in this window fails the
            // test, however many chasers also appeared.
            Assert.Equal(new[] { "Chaser(Clone)" }, spawnDistances.Keys.Select(e => e.name).Distinct());
            Assert.All(spawnDistances.Values, d => Assert.True(d > 6f));
            // Chasers spawn more than 6 units away, so a lost life here means at least one ran the
            // whole way in and touched the player.
            Assert.True(lives.CurrentLives < 3);
        }

        [Fact]
        public void SwordsmanHoldsASlotBesideThePlayerTellsThenAttacksWithPatternsBAndAInTurnOrFeintsAndItsHitboxCostsALife()
        {
            // Adds lives so the several hits in the first watch still leave CurrentLives below
            // MaxLives to compare.
            lives.AddMaxLives(3);
            GameObject swordsman = Place(Pooled("Swordsman"), 4f, 1.5f);
            // Feints are off first so the opening attacks are plain, which keeps the expected
            // sequence fixed.
            swordsman.GetComponent<EnemySwordsmanDuelist>().Set("enableFeints", false);
            Animator animator = swordsman.transform.Find("Visual").GetComponent<Animator>();
            Collider2D hitbox = swordsman.transform.Find("Melee Attack").GetComponent<Collider2D>();
            var states = new List<string>();
            bool opened = false;
            // Records animator state changes and latches whether the melee hitbox was ever enabled
            // over the watched frames.
            void Watch(float seconds) => Frames(seconds, () =>
            {
                // First throws if the animator is in none of these five states on some frame,
                // which fails the test rather than skipping the frame.
                string state = new[] { "Tell", "AttackB", "Attack", "Feint", "Move" }.First(s => animator.GetCurrentAnimatorStateInfo(0).IsName(s));
                // Move is left out and repeats collapse, so Move, Tell, Tell, AttackB, Move, Tell
                // is stored as Tell, AttackB, Tell.
                if (state != "Move" && (states.Count == 0 || states[^1] != state)) states.Add(state);
                opened |= hitbox.enabled;
            });

            Watch(3f);
            Vector2 offset = swordsman.transform.position - player.transform.position;
            Assert.InRange(Mathf.Abs(offset.x), 1.3f, 2.4f); // its slot is 1.65 aside; a hit knocks the player 0.35 away
            Assert.InRange(Mathf.Abs(offset.y), 0f, 0.4f);
            // The first two attacks must alternate B then A, each after its own tell.
            Assert.Equal(new[] { "Tell", "AttackB", "Tell", "Attack" }, states.Take(4));
            Assert.True(opened);
            Assert.True(lives.CurrentLives < lives.MaxLives);

            var duelist = swordsman.GetComponent<EnemySwordsmanDuelist>().Set("enableFeints", true).Set("feintChance", 1f);
            // The switch to feints happens mid-fight, so the test waits until the duelist's own
            // state reads Tell before it starts recording.
            Assert.True(Until(2f, () => SerializedFields.Get(duelist, "duelState").ToString() == "Tell"));
            states.Clear();
            opened = false;
            int before = lives.CurrentLives;
            Watch(2f);
            Assert.Equal(new[] { "Feint", "Tell", "Feint" }, states.SkipWhile(s => s == "Tell").Take(3)); // from the tell under way
            // A feint opens no hitbox and costs no life, shown by both checks over the whole two
            // seconds.
            Assert.False(opened);
            Assert.Equal(before, lives.CurrentLives);
        }

        [Fact]
        public void SwordsmanBlocksHitsOutsideItsVulnerableWindowKnockingThePlayerBackAndTakesThemInsideIt()
        {
            GameObject swordsman = Place(Pooled("Swordsman"), 2.6f, 0f);
            EnemyHealth health = swordsman.GetComponent<EnemyHealth>();
            Animator animator = swordsman.transform.Find("Visual").GetComponent<Animator>();
            // The player is driven toward the swordsman and attacks; farthest tracks the largest x
            // reached so knockback can be measured against it.
            session.Feed("0.04 d");
            float farthest = 0f;
            bool blocking = false;
            session.Feed("0.05 j");
            Frames(0.3f, () =>
            {
                farthest = Mathf.Max(farthest, player.transform.position.x);
                blocking |= animator.GetBool("IsBlocking");
            });
            Assert.Equal(3, health.CurrentHealth);
            Assert.True(blocking);
            // Ending more than 0.3 units left of the farthest point reached means the block pushed
            // the player back, not merely stopped them.
            Assert.True(player.transform.position.x < farthest - 0.3f);

            var duelist = swordsman.GetComponent<EnemySwordsmanDuelist>();
            // Only after this call does IsVulnerable hold, so the next attack, with the swordsman
            // put 1.6 units to the right, lowers health from 3 to 2.
            duelist.OnAttackParried(Vector2.right); // what the player's parry (or the counter) does to it
            Assert.True(duelist.IsVulnerable);
            swordsman.transform.position = player.transform.position + new Vector3(1.6f, 0f, 0f);
            session.Feed("0.05 j", "0.3");
            Assert.Equal(2, health.CurrentHealth);
            Object.Destroy(swordsman);

            // Placed one unit above the player's row so it starts idle, and a single frame lets it
            // begin before the hit.
            var rested = Place(Pooled("Swordsman"), 1.6f, 1f).GetComponent<EnemySwordsmanDuelist>(); // off the player's row: no swing yet
            Engine.RunFrame();
            rested.transform.position = player.transform.position + new Vector3(1.6f, 0f, 0f);
            rested.TakeHit(); // hit as it comes into line, its cooldown long over: it blocks and only then swings
            // 0.15 s is 9 frames; no attack coroutine may start in any of them, so a block always
            // comes before the swing.
            Frames(0.15f, () => Assert.Null(SerializedFields.Get(rested, "attackRoutine")));
        }

        [Fact]
        public void TurretTurnsToThePlayerAndWithinRangeFiresAShurikenAfterItsRedTellAtItsIntervalAndOneHitDestroysIt()
        {
            GameObject near = Place(Pooled("Turret"), 5f, 0f);
            // The second turret sits 9 units to the left, and both shots must leave from x about
            // 5, so only the near turret fires.
            Place(Pooled("Turret"), -9f, 0f);
            SpriteRenderer body = near.GetComponent<SpriteRenderer>();
            var shots = new List<(float time, float x)>();
            var seen = new HashSet<ShurikenProjectile>();
            bool red = false;
            // 1.7 s is 102 frames; each shuriken is logged once, with the time and x of the frame
            // it first appears.
            Frames(1.7f, () =>
            {
                red |= body.color == new Color(1f, 0.4f, 0.4f, 1f);
                foreach (ShurikenProjectile s in Object.FindObjectsByType<ShurikenProjectile>(FindObjectsSortMode.None))
                {
                    if (seen.Add(s)) shots.Add((Time.time, s.transform.position.x));
                }
            });
            // The turret is 5 units right of the player, so facing it means pointing along −x, a z
            // rotation of 180 degrees.
            Assert.Equal(180f, near.transform.eulerAngles.z, 1);
            Assert.True(red);
            Assert.Equal(2, shots.Count);
            Assert.All(shots, shot => Assert.Equal(5f, shot.x, 1));
            // The gap between the two first sightings must match the firing interval to one
            // decimal place.
            Assert.Equal(1.35f, shots[1].time - shots[0].time, 1);
            Assert.True(lives.CurrentLives < 3);

            Keyboard.current.SetKey(Key.RightArrow, true); // aim at it
            session.Feed("0.05", "0.1 k", "0.5");
            Keyboard.current.SetKey(Key.RightArrow, false);
            // Comparing with null uses Unity's overloaded equality, which is true once the object
            // is destroyed, so one attack is enough to kill the turret.
            Assert.True(near == null);
            Assert.NotNull(Object.FindFirstObjectByType<SoulPickup>());
        }

        [Fact]
        public void GhostShooterCirclesThePlayerAtItsDistanceBobbingAndShootsThenDiesToHits()
        {
            // Thirty seconds of invulnerability keep the ghost's shots from ending the run while
            // its movement is measured.
            lives.BeginTemporaryInvulnerability(30f);
            GameObject ghost = Place(Pooled("Ghost Shooter"), 5f, 0f);
            Transform hover = ghost.transform.Find("Hover Visual");
            float nearest = float.MaxValue, farthest = 0f, lowest = float.MaxValue, highest = float.MinValue, swept = 0f;
            Vector2 lastBearing = ghost.transform.position - player.transform.position;
            int shots = 0;
            var seen = new HashSet<ShurikenProjectile>();
            // Over 180 frames the probe tracks the min and max distance to the player, the total
            // turning of the bearing, the hover visual's vertical range and the shots aimed at the
            // player.
            Frames(3f, () =>
            {
                Vector2 bearing = ghost.transform.position - player.transform.position;
                // Absolute angles are summed, so back-and-forth motion also adds to the sweep;
                // more than 30 degrees means it moved around the player, not only toward them.
                swept += Mathf.Abs(Vector2.SignedAngle(lastBearing, bearing));
                lastBearing = bearing;
                nearest = Mathf.Min(nearest, bearing.magnitude);
                farthest = Mathf.Max(farthest, bearing.magnitude);
                lowest = Mathf.Min(lowest, hover.localPosition.y);
                highest = Mathf.Max(highest, hover.localPosition.y);
                foreach (ShurikenProjectile s in Object.FindObjectsByType<ShurikenProjectile>(FindObjectsSortMode.None))
                {
                    // −bearing points from the ghost to the player; a dot product above 0.95 means
                    // the new shuriken flies within about 18 degrees of that line.
                    if (seen.Add(s) && Vector2.Dot(s.GetComponent<Rigidbody2D>().linearVelocity.normalized, -bearing.normalized) > 0.95f) shots++;
                }
            });
            Assert.InRange(nearest, 3.4f, 5.6f);
            Assert.InRange(farthest, 3.4f, 5.6f);
            Assert.True(swept > 30f);
            Assert.InRange(highest - lowest, 0.1f, 0.17f);
            Assert.InRange(shots, 2, 3);

            // At most two attack attempts, each with the ghost placed 1.5 units below the player;
            // the loop stops early once it is destroyed.
            for (int hit = 0; hit < 2 && ghost != null; hit++)
            {
                ghost.transform.position = player.transform.position + new Vector3(0f, -1.5f, 0f);
                session.Feed("0.05 j", "0.5");
            }
            Assert.True(ghost == null);
        }

        [Fact]
        public void ShadowDuelistClosesInAndSlashesAfterItsTellWithTheHitboxOpenedByTheClipEventOrItsFallback()
        {
            (float closedIn, float tellToHitbox, bool hit) Slash(bool animated)
            {
                GameObject duelist = Place(Prefab("shadowDuelistPrefab"), 3f, 0f);
                duelist.GetComponent<Animator>().enabled = animated;
                SpriteRenderer body = duelist.GetComponent<SpriteRenderer>();
                int before = lives.CurrentLives;
                float tellAt = -1f, distance = 0f;
                // Returns once any slash hitbox owned by this duelist has its active window open;
                // failing to within 3 s fails the assert.
                Assert.True(Until(3f, () =>
                {
                    // Only the first frame with the tell colour is stored; if the colour never
                    // shows, tellAt stays −1 and the gap comes out far too large.
                    if (tellAt < 0f && body.color == ShadowTell) (tellAt, distance) = (Time.time, Distance(duelist));
                    Assert.Null(Object.FindFirstObjectByType<ShurikenProjectile>()); // not before phase 3
                    return Object.FindObjectsByType<SlashHitbox>(FindObjectsSortMode.None).Any(s => s.IsActiveWindow && s.ClashRoot == duelist.transform);
                }));
                float gap = Time.time - tellAt;
                // One more tenth of a second lets the open hitbox land before lives are compared.
                session.Feed("0.1");
                bool hit = lives.CurrentLives < before;
                Object.Destroy(duelist);
                // A second of running after the destroy separates this run from the next call.
                session.Feed("1");
                return (distance, gap, hit);
            }

            var (closedIn, eventGap, hit) = Slash(true);
            Assert.InRange(closedIn, 0.5f, 1.15f);
            Assert.InRange(eventGap, 0.3f, 0.36f); // four tell flashes of 0.06 s, then the clip event 0.08 s into the Attack clip
            Assert.True(hit);

            var (_, fallbackGap, fallbackHit) = Slash(false);
            // The window is later than with the clip event, which shows the fallback opened it and
            // not the clip.
            Assert.InRange(fallbackGap, 0.39f, 0.44f); // without the clip the fallback opens it 0.14 s into the attack
            Assert.True(fallbackHit);
        }

        [Fact]
        public void ShadowDuelistChangesPhaseAt66And33PercentShowsItsBossBarAndRemovesItOnDeath()
        {
            lives.BeginTemporaryInvulnerability(30f);
            GameObject duelist = Place(Prefab("shadowDuelistPrefab"), 5f, 0f);
            // Feed returns the output written during its steps, which must already name the boss
            // after 0.1 s.
            string shown = session.Feed("0.1");
            Assert.Contains("ui Boss Name: Shadow Duelist", shown);
            Image fill = Object.FindObjectsByType<Image>(FindObjectsSortMode.None).Single(i => i.name == "Boss Bar Fill");
            EnemyHealth health = duelist.GetComponent<EnemyHealth>();

            var phases = new List<int>();
            // Eleven single hits against 12 health: health 8 (66.7%) still reads phase 1, 7 (58%)
            // reads phase 2, 4 (33.3%) still reads 2, and 3 (25%) reads 3.
            for (int hit = 1; hit < 12; hit++)
            {
                Assert.True(health.ApplyDamage(1));
                session.Feed("0.2"); // past the hit flash
                phases.Add((int)SerializedFields.Get(duelist.GetComponent<EnemyShadowDuelist>(), "currentPhase"));
                // After five hits health is 7 of 12, so the boss bar fill must be 7/12.
                if (hit == 5) Assert.Equal(7f / 12f, fill.fillAmount, 4);
            }
            Assert.Equal(new[] { 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3 }, phases);
            // The phase 3 tint is only compared after the hit-flash wait, so the flash colour does
            // not interfere.
            Assert.Equal(new Color(0.9f, 0.28f, 1f, 1f), duelist.GetComponent<SpriteRenderer>().color);

            // The twelfth hit takes the last health point, after which no BossHealthBar may
            // remain.
            health.ApplyDamage(1);
            session.Feed("0.05");
            Assert.Null(Object.FindFirstObjectByType<BossHealthBar>());
        }

        [Fact]
        public void ShadowDuelistDodgesWhenCrowdedParriesInItsStanceFromPhaseTwoAndThrowsShurikensInPhaseThree()
        {
            lives.BeginTemporaryInvulnerability(30f);
            GameObject prefab = Prefab("shadowDuelistPrefab");

            GameObject crowded = Place(prefab, 0.4f, 0f);
            var hurtbox = crowded.GetComponent<CircleCollider2D>();
            bool blocked = false;
            // Each frame the duelist is pinned 0.4 units from the player until its animator enters
            // Evade; blocking is latched over the same frames.
            Assert.True(Until(4f, () =>
            {
                blocked |= crowded.GetComponent<EnemyShadowDuelist>().IsBlockingIncomingDamage;
                if (crowded.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Evade")) return true;
                crowded.transform.position = player.transform.position + new Vector3(0.4f, 0f, 0f); // the player crowds it
                return false;
            }));
            // During the evade the hurtbox shrinks to 0.55 of its 0.32 radius and is back to full
            // size 0.4 s later.
            Assert.Equal(0.32f * 0.55f, hurtbox.radius, 4);
            session.Feed("0.4");
            Assert.Equal(0.32f, hurtbox.radius, 4);
            Assert.True(Distance(crowded) > 1.2f);
            // In phase 1 the crowded duelist never blocked; it only dodged, ending more than 1.2
            // units away.
            Assert.False(blocked);
            Object.Destroy(crowded);

            GameObject stance = Place(prefab, 0.6f, 0f);
            EnemyHealth health = stance.GetComponent<EnemyHealth>();
            Engine.RunFrame(); // Start sets phase 1
            // Counter damage moves it straight from 12 to 7 health, so the hits that follow land
            // in phase 2.
            health.ApplyCounterDamage(5); // 7 of 12: phase 2
            Assert.True(Until(4f, () =>
            {
                stance.transform.position = player.transform.position + new Vector3(0.7f, 0f, 0f); // the player crowds it
                return stance.GetComponent<EnemyShadowDuelist>().IsBlockingIncomingDamage;
            }));
            // In the stance the hit is parried: health stays 7 and the animator shows Parry.
            health.TakeHit(Vector2.left);
            Assert.Equal(7, health.CurrentHealth);
            Assert.True(stance.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Parry"));
            stance.GetComponent<EnemyShadowDuelist>().StaggerFromCounter(Vector2.right); // a counter cuts the stance short
            session.Feed("0.4");
            // After the stagger and 0.4 s the same hit lands and lowers health to 6.
            health.TakeHit(Vector2.left);
            Assert.Equal(6, health.CurrentHealth);
            Object.Destroy(stance);

            GameObject thrower = Place(prefab, 5f, 0f);
            Engine.RunFrame();
            thrower.GetComponent<EnemyHealth>().ApplyCounterDamage(9); // 3 of 12: phase 3
            ShurikenProjectile thrown = null;
            // Within 120 frames of reaching phase 3, a shuriken must appear; ??= keeps the first
            // one found.
            Frames(2f, () => thrown ??= Object.FindFirstObjectByType<ShurikenProjectile>());
            Assert.NotNull(thrown);
            Object.Destroy(thrower);
            // The run continues for 1.5 s after the destroy before the next duelist is placed.
            session.Feed("1.5");

            GameObject parrier = Place(prefab, 4f, 0f);
            parrier.GetComponent<EnemyShadowDuelist>().Set("reactiveParryChance", 1f);
            Engine.RunFrame();
            parrier.GetComponent<EnemyHealth>().ApplyCounterDamage(5); // phase 2
            session.Feed("0.02 d", "0.05 k");
            // With a reactive parry chance of 1 in phase 2, a shuriken soon moves in −x, away from
            // the duelist at +4 and back toward the player.
            Assert.True(Until(1f, () => Object.FindFirstObjectByType<ShurikenProjectile>()?.GetComponent<Rigidbody2D>().linearVelocity.x < 0f)); // parried back
        }

        [Fact]
        public void InSquadModeOneDuelistFightsWhileTheOthersWaitInRingSlotsAndTheNextTakesOverWhenItDies()
        {
            lives.BeginTemporaryInvulnerability(30f);
            GameObject prefab = Pooled("Shadow Squad Duelist");
            // Placement order does not decide the ring: the first placed fights and the other two
            // are expected in the first and second slots.
            GameObject[] squad = { Place(prefab, 3.5f, 0f), Place(prefab, -4f, 1f), Place(prefab, 0.5f, -4.5f) };
            var attackers = new HashSet<Transform>();
            // 5.5 s is 330 frames; every slash hitbox seen in that time adds its owner, so any
            // slash from a waiting duelist shows up.
            Frames(5.5f, () =>
            {
                foreach (SlashHitbox slash in Object.FindObjectsByType<SlashHitbox>(FindObjectsSortMode.None)) attackers.Add(slash.ClashRoot);
            });
            EnemyShadowDuelist[] duelists = squad.Select(d => d.GetComponent<EnemyShadowDuelist>()).ToArray();
            Assert.Equal(new[] { true, false, false }, duelists.Select(d => d.IsSquadActiveFighter));
            Assert.Equal(new[] { squad[0].transform }, attackers);
            for (int slot = 0; slot < 2; slot++) // first ring, eight slots from east, orbiting by up to 18 degrees
            {
                Vector2 offset = squad[slot + 1].transform.position - player.transform.position;
                Assert.True(duelists[slot + 1].HasSquadFormationSlot);
                Assert.InRange(offset.magnitude, 1.3f, 1.7f);
                // Slot 0 must sit within 25 degrees of east and slot 1 within 25 degrees of 45
                // degrees, measured from the player.
                Assert.InRange(Vector2.SignedAngle(Vector2.right, offset), slot * 45f - 25f, slot * 45f + 25f);
            }
            // Squad duelists show only their own overhead bars, never the boss bar.
            Assert.DoesNotContain("Boss Name", session.Output);
            Assert.All(squad, d => Assert.NotNull(d.transform.Find("Overhead Health Bar")));

            // Four counter damage equals a squad duelist's full health, so the active fighter dies
            // here.
            squad[0].GetComponent<EnemyHealth>().ApplyCounterDamage(4);
            session.Feed("0.5");
            // Exactly one of the two waiting duelists must have taken over the fight.
            Assert.Single(duelists.Skip(1), d => d.IsSquadActiveFighter);
        }

        [Fact]
        public void BossPerilousLungeCostsALifeEvenWhileParryingAndItsIaidoFlurryAndVolleyEachRunToTheirEnd()
        {
            PlayerParry parry = player.GetComponent<PlayerParry>() ?? player.AddComponent<PlayerParry>();
            // Forcing the perfect window and wiring it into lives makes an ordinary hit cost
            // nothing, which the next assert confirms.
            parry.Set("isPerfectWindowActive", true); // the player holds a perfect parry
            lives.Set("playerParry", parry);
            lives.TakeHit(Vector2.left);
            Assert.Equal(3, lives.CurrentLives);

            GameObject lunge = Boss(1, 2.5f);
            EnemyUnblockableHitbox unblockable = null;
            // Special 1 must bring an unblockable hitbox within 90 frames, and despite the parry
            // the player drops from 3 lives to 2.
            Frames(1.5f, () => unblockable ??= Object.FindFirstObjectByType<EnemyUnblockableHitbox>());
            Assert.NotNull(unblockable);
            Assert.Equal(2, lives.CurrentLives);
            Object.Destroy(lunge);
            parry.Set("isPerfectWindowActive", false);
            lives.BeginTemporaryInvulnerability(30f);
            session.Feed("1");

            GameObject staggered = Boss(1, 2.5f);
            Assert.True(Until(1.5f, () => Object.FindFirstObjectByType<EnemyUnblockableHitbox>() != null));
            // A counter during the dash staggers the boss; two seconds later no unblockable hitbox
            // remains.
            staggered.GetComponent<EnemyShadowDuelist>().StaggerFromCounter(Vector2.right); // a counter during the dash
            session.Feed("2");
            Assert.Null(Object.FindFirstObjectByType<EnemyUnblockableHitbox>());
            Object.Destroy(staggered);

            // Each special runs with the boss at its own distance to the right of the player.
            foreach ((int special, float distance) in new[] { (2, 3f), (4, 1f), (8, 4f) })
            {
                var slashes = new HashSet<SlashHitbox>();
                var shurikens = new HashSet<ShurikenProjectile>();
                GameObject boss = Boss(special, distance);
                var afterImage = boss.GetComponent<SpriteAfterImage>();
                Animator animator = boss.GetComponent<Animator>();
                bool started = false, ended = false, held = false;
                float behind = float.MaxValue;
                Frames(3f, () =>
                {
                    // Once ended is set, the probe stops updating, so the later frames of the
                    // three seconds cannot change what was measured.
                    if (ended) return;
                    started |= afterImage.IsEmitting;
                    held |= animator.speed == 0f;
                    behind = Mathf.Min(behind, boss.transform.position.x - player.transform.position.x);
                    foreach (SlashHitbox s in Object.FindObjectsByType<SlashHitbox>(FindObjectsSortMode.None)) slashes.Add(s);
                    foreach (ShurikenProjectile s in Object.FindObjectsByType<ShurikenProjectile>(FindObjectsSortMode.None)) shurikens.Add(s);
                    // The special counts as finished only after the after-image started, then
                    // stopped emitting, and the boss is no longer busy.
                    ended = started && !afterImage.IsEmitting && !(bool)SerializedFields.Get(boss.GetComponent<EnemyShadowDuelist>(), "isBusy");
                });
                Assert.True(ended, "special " + special);
                // Whatever froze the animator during the special must have restored its speed to
                // 1.
                Assert.Equal(1f, animator.speed);
                // behind is the boss's x minus the player's; below −0.5 means it ended at least
                // half a unit past the player on the far side.
                if (special == 2) Assert.True(held && behind < -0.5f, "the iaido dashes through the player on a held frame");
                if (special == 4) Assert.InRange(slashes.Count, 3, 4); // three cuts; the Attack clip's event may open one slash of its own
                if (special == 8) Assert.Equal(3, shurikens.Count);
                Object.Destroy(boss);
                session.Feed("0.5");
            }
        }

        [Fact]
        public void AshenRoninShowsItsBossBarChangesColourByPhaseAndDashSlashesFromPhaseTwo()
        {
            lives.BeginTemporaryInvulnerability(30f);
            GameObject prefab = Prefab("minibossPrefab");
            // The cooldown is written to the prefab itself, so every ronin placed from it in this
            // arena gets the shorter cooldown.
            prefab.GetComponent<EnemyMinibossRonin>().Set("dashCooldown", 1f);
            GameObject ronin = Place(prefab, 3f, 0f);
            EnemyHealth health = ronin.GetComponent<EnemyHealth>();
            SpriteRenderer body = ronin.GetComponent<SpriteRenderer>();
            var duelist = ronin.GetComponent<EnemySwordsmanDuelist>();
            Assert.Contains("ui Boss Name: Ashen Ronin", session.Feed("0.1"));
            Assert.Equal(Color.white, body.color);

            bool locked = false;
            // In phase 1 the action lock is never set during 90 frames, so no dash slash happens
            // before phase 2.
            Frames(1.5f, () => locked |= (bool)SerializedFields.Get(duelist, "externalActionLock"));
            Assert.False(locked);

            // Health goes from 10 to 6, crossing into phase 2, and its tint must change
            // accordingly.
            health.ApplyCounterDamage(4); // 6 of 10: phase 2
            session.Feed("0.3");
            Assert.Equal(new Color(1f, 0.78f, 0.48f, 1f), body.color);
            bool windup = false, slashing = false;
            float dash = 0f;
            Vector2 last = ronin.transform.position;
            Collider2D melee = ronin.transform.Find("Melee Attack").GetComponent<Collider2D>();
            Frames(1.5f, () =>
            {
                bool isLocked = (bool)SerializedFields.Get(duelist, "externalActionLock");
                float step = Vector2.Distance(last, ronin.transform.position);
                windup |= isLocked && body.color == new Color(1f, 0.85f, 0.15f, 1f);
                slashing |= isLocked && melee.enabled;
                // Only steps over 0.1 units in one frame count toward the dash, while the lock is
                // set, so ordinary walking does not inflate the total.
                if (isLocked && step > 0.1f) dash += step;
                last = ronin.transform.position;
            });
            Assert.True(windup && slashing);
            Assert.InRange(dash, 1.4f, 1.8f);

            // Three more counter damage leave 3 of 10, which must show the third phase colour.
            health.ApplyCounterDamage(3);
            session.Feed("0.3");
            Assert.Equal(new Color(1f, 0.38f, 0.32f, 1f), body.color);
            // The last 3 counter damage bring health to 0, after which the boss bar must be gone.
            health.ApplyCounterDamage(3);
            session.Feed("0.05");
            Assert.Null(Object.FindFirstObjectByType<BossHealthBar>());
        }

        [Fact]
        public void HitsLowerEnemyHealthWithItsEventsAndBarTheArmComesOffAtOneAndTheHeadOnDeathWhichDropsAnOrbAndScores()
        {
            GameObject enemy = Place(Pooled("Shadow Squad Duelist"), 6f, 0f);
            EnemyHealth health = enemy.GetComponent<EnemyHealth>();
            var changes = new List<int>();
            int deaths = 0;
            // Each change is stored as current × 10 + max, so 34 means 3 of 4 health.
            health.HealthChanged += (_, current, max) => changes.Add(current * 10 + max);
            health.Died += _ => deaths++;
            Transform fill = enemy.transform.Find("Overhead Health Bar/Fill");

            health.TakeHit(Vector2.right);
            // After one hit 3 of 4 health remains, so the fill is three quarters of its full 0.7
            // width.
            Assert.Equal(0.7f * 0.75f, fill.localScale.x, 3);
            health.TakeHit(Vector2.right);
            Assert.False(Shows(enemy.name + "_Arm"));
            health.TakeHit(Vector2.right);
            // The arm renderer appears only when health reaches 1, after the third hit, together
            // with the bleed component.
            Assert.True(Shows(enemy.name + "_Arm"));
            Assert.NotNull(enemy.GetComponent<ArmStumpBleed>());
            session.Feed("0.5");
            Assert.True(Shows("Stump Blood Drip"));
            Assert.Equal(0, deaths);

            health.TakeHit(Vector2.right);
            // Four hits from 4 health give one change per hit, down to 0, and the death event
            // fires once.
            Assert.Equal(new[] { 34, 24, 14, 4 }, changes);
            Assert.Equal(1, deaths);
            Assert.True(Shows(enemy.name + "_Head"));
            Assert.True(Shows(enemy.name + "_Headless"));
            Assert.NotNull(Object.FindFirstObjectByType<SoulPickup>());
            // The kill drops a soul pickup and leaves the score at 10.
            Assert.Equal(10, Object.FindFirstObjectByType<ScoreTracker>().Score);
        }

        /// <summary>A boss in phase 2 with only the given special (chance 1), placed at a distance to the right of the player.</summary>
        private GameObject Boss(int special, float distance)
        {
            GameObject boss = Place(Prefab("bossPrefab"), distance, 0f);
            EnemyShadowDuelist duelist = boss.GetComponent<EnemyShadowDuelist>();
            duelist.Set("enabledSpecials", Enum.ToObject(SerializedFields.Get(duelist, "enabledSpecials").GetType(), special))
                .Set("specialAttackChance", 1f);
            Engine.RunFrame(); // Start sets phase 1
            boss.GetComponent<EnemyHealth>().ApplyCounterDamage(7); // 11 of 18: phase 2
            return boss;
        }

        /// <summary>
        /// Scans the spawner's enemyPool entries by their id field and returns the matching prefab;
        /// an unknown id throws ArgumentException carrying the id.
        /// </summary>
        private GameObject Pooled(string id)
        {
            foreach (object entry in (Array)SerializedFields.Get(arena.Spawner, "enemyPool"))
            {
                if ((string)SerializedFields.Get(entry, "id") == id) return (GameObject)SerializedFields.Get(entry, "prefab");
            }
            throw new ArgumentException(id);
        }

        /// <summary>
        /// Reads a prefab the spawner holds in a field of the given name.
        /// </summary>
        private GameObject Prefab(string field) => arena.SpawnerPrefab(field);

        /// <summary>
        /// Places an instance of the prefab at the given offset; the helpers and tests treat it as
        /// an offset from the player.
        /// </summary>
        private GameObject Place(GameObject prefab, float x, float y) => arena.Place(prefab, new Vector2(x, y));

        /// <summary>
        /// Matches sprite renderer names exactly, so it finds the severed parts by their names.
        /// </summary>
        private static bool Shows(string name) =>
            Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None).Any(r => r.name == name);

        /// <summary>
        /// Both positions become Vector2, so z is ignored and the distance is in the XY plane only.
        /// </summary>
        private float Distance(GameObject enemy) => Vector2.Distance(enemy.transform.position, player.transform.position);

        /// <summary>
        /// Returns false if done never holds within the given seconds, which is why tests wrap it
        /// in Assert.True.
        /// </summary>
        private bool Until(float seconds, Func<bool> done) => arena.RunUntil(done, seconds);

        /// <summary>
        /// Runs seconds × 60 frames, rounded: 0.15 s gives 9 frames and 1.7 s gives 102. The probe
        /// runs after each frame, so it never sees the state before the first frame, and a zero or
        /// tiny time runs no frames at all.
        /// </summary>
        private static void Frames(float seconds, Action probe)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++)
            {
                Engine.RunFrame();
                probe();
            }
        }
    }
}
