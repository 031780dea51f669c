/*
 * Checks the player's defences against real arena enemies: the dodge roll, the perfect-dodge
 * counter and its slow motion, parry and weapon clash. Most tests put an enemy next to the player
 * with its AI turned off. They then either call OneHitHealth.TakeHit directly, to place a hit at
 * an exact moment in a dodge, or let a turret or swordsman attack on its own timing. Press holds a
 * key for exactly one frame. Arena.RunUntil steps until its predicate returns true or the time
 * limit runs out, and returns whether the predicate succeeded. Some tests pass a predicate that is
 * always false, so the call simply waits.
 */
using System;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace TopDown.Tests
{
    /// <summary>The player's defence against the arena's enemies: dodge roll, parry, perfect-dodge counter, weapon clash.</summary>
    public class DefenceTests : IDisposable
    {
        private readonly Arena arena = new Arena();
        private readonly GameObject player;
        private readonly OneHitHealth health;

        public DefenceTests()
        {
            player = arena.Player;
            health = player.GetComponent<OneHitHealth>();
        }

        public void Dispose() => arena.Dispose();

        /// <summary>
        /// Holds the key for one Engine.RunFrame and then releases it, so the press is seen on
        /// exactly one frame. A roll can therefore be started and a hit placed in the very next
        /// line.
        /// </summary>
        private static void Press(Key key)
        {
            Keyboard.current.SetKey(key, true);
            Engine.RunFrame();
            Keyboard.current.SetKey(key, false);
        }

        /// <summary>
        /// Places a chaser (pool prefab 0) with its chase turned off, so the enemy stays at the
        /// given offset.
        /// </summary>
        private EnemyHealth Chaser(Vector2 offset)
        {
            GameObject chaser = arena.Place(arena.PoolPrefab(0), offset);
            chaser.GetComponent<EnemySimpleChase>().enabled = false;
            return chaser.GetComponent<EnemyHealth>();
        }

        [Fact]
        public void DodgeRollMovesAlongTheFacingShrinksTheHurtboxAndRespectsTheCooldown()
        {
            PlayerDodgeRoll dodge = player.GetComponent<PlayerDodgeRoll>();
            CapsuleCollider2D hurtbox = player.GetComponent<CapsuleCollider2D>();
            arena.Feed("0.05 space");
            Assert.True(dodge.IsDodging);
            // While the roll lasts, the hurtbox is 0.55 of its normal 0.5 width, which is 0.275.
            Assert.Equal(0.5f * 0.55f, hurtbox.size.x, 3);
            arena.Feed("0.2");
            Assert.False(dodge.IsDodging);
            // The player starts facing down, so the roll ends 1.8 units below the start.
            Assert.Equal(-1.8f, player.transform.position.y, 2);
            Assert.Equal(0.5f, hurtbox.size.x, 3);

            // Pressed right after the roll ends, space does nothing because the cooldown is still
            // running. Another 0.2 s later, a press rolls again.
            arena.Feed("0.05 space");
            Assert.False(dodge.IsDodging);
            arena.Feed("0.2", "0.05 space");
            Assert.True(dodge.IsDodging);
        }

        [Fact]
        public void HitInThePerfectDodgeWindowBecomesASlowMotionCounterBehindTheTargetThatChainsAndBurns()
        {
            PlayerUpgrades upgrades = player.GetComponent<PlayerUpgrades>();
            // Both counter upgrades are applied, so the counter should chain from the first chaser
            // to the second and leave a burning patch behind.
            upgrades.Apply(UpgradeType.CounterChain, 1f);
            upgrades.Apply(UpgradeType.CounterBurningGround, 1f);
            EnemyHealth first = Chaser(new Vector2(1.5f, 0f));
            EnemyHealth second = Chaser(new Vector2(2.5f, 0.5f));
            int slowMo = 0;
            Action<CombatImpactFeedback.SlowMoRequest> onSlowMo = request => slowMo++;
            CombatImpactFeedback.SlowMoRequested += onSlowMo;

            Press(Key.Space);
            // The hit lands on the frame after the roll starts, inside the perfect-dodge window.
            // It must cost no life and must start a counter instead.
            health.TakeHit(Vector2.left);
            Assert.Equal(3, health.CurrentLives);
            PlayerDodgeCounter counter = player.GetComponent<PlayerDodgeCounter>();
            Assert.True(counter.IsCountering);
            float lowestScale = 1f;
            // Records the lowest time scale seen while the counter runs. Fails if the counter is
            // still going after 4 s.
            Assert.True(arena.RunUntil(() =>
            {
                lowestScale = Mathf.Min(lowestScale, Time.timeScale);
                return !counter.IsCountering;
            }, 4f));
            CombatImpactFeedback.SlowMoRequested -= onSlowMo;

            Assert.True(slowMo > 0 && lowestScale < 0.5f);
            Assert.True(first == null && second == null);
            // Both chasers died in the chain, and the player ended past x 2, which is beyond the
            // first chaser at 1.5.
            Assert.True(player.transform.position.x > 2f);
            arena.Feed("1");
            Assert.Equal(1f, Time.timeScale);

            BurningGroundPatch patch = Object.FindFirstObjectByType<BurningGroundPatch>();
            Assert.NotNull(patch);
            // Pool prefab 3 carries an EnemyGhostShooter. Its shooting is turned off so only the
            // burning patch can hurt it; the check accepts either death or lost health.
            EnemyHealth bystander = arena.Place(arena.PoolPrefab(3), Vector2.zero).GetComponent<EnemyHealth>();
            bystander.transform.position = patch.transform.position;
            bystander.GetComponent<EnemyGhostShooter>().enabled = false;
            arena.Feed("1.2");
            Assert.True(bystander == null || bystander.CurrentHealth < bystander.MaxHealth);
        }

        [Fact]
        public void WitchTimeHoldsThroughOtherHitStopsAndASecondCounterInItEasesOnFromTheSlowedScale()
        {
            player.GetComponent<PlayerUpgrades>().Apply(UpgradeType.SlowMoMaster, 4f);
            PlayerDodgeCounter counter = player.GetComponent<PlayerDodgeCounter>();
            Chaser(new Vector2(1.5f, 0f));
            Press(Key.Space);
            health.TakeHit(Vector2.left);
            // After 0.1 s of easing, the slowed scale must already be exactly 0.3.
            arena.RunUntil(() => false, 0.1f);
            Assert.Equal(0.3f, Time.timeScale); // eased in: the hold
            var hitStop = new CombatImpactFeedback.Request(0.05f, 0.1f, 0.1f, 0.05f);
            CombatImpactFeedback.Raise(hitStop); // two hits land in it, one right after the other
            CombatImpactFeedback.Raise(hitStop);
            // Two short hit stops requested during the slow motion must not change its time scale.
            // The scale reads exactly 0.3 again 0.3 s later.
            arena.RunUntil(() => false, 0.3f);
            Assert.Equal(0.3f, Time.timeScale);

            // Waits for both the counter and the invulnerability to end, so the next hit can start
            // a new counter.
            Assert.True(arena.RunUntil(() => !counter.IsCountering && !health.IsInvulnerable, 4f));
            Chaser(new Vector2(1.5f, 0f));
            Press(Key.Space);
            health.TakeHit(Vector2.left);
            Assert.True(counter.IsCountering);
            float highest = 0f;
            // The predicate only records the highest time scale, since the scale never exceeds 1,
            // so it runs for the full 0.1 s. A highest value of 0.3 means the second counter
            // started from the scale already slowed instead of jumping back to 1 first.
            arena.RunUntil(() => (highest = Mathf.Max(highest, Time.timeScale)) > 1f, 0.1f);
            Assert.Equal(0.3f, highest, 3);
        }

        [Fact]
        public void InMikiriModeOnlyADodgeTowardTheAttackerCountersAHit()
        {
            // Set writes the named serialized field and returns the component, so the counter can
            // be kept for later checks.
            PlayerDodgeCounter counter = player.GetComponent<PlayerDodgeCounter>().Set("requireDodgeTowardAttack", true);
            Chaser(new Vector2(1.5f, 0f));
            Press(Key.Space); // facing down: the roll goes past the chaser's side
            // The roll goes down while the attacker is to the right, so it is not a dodge toward
            // the attacker. The hit counts as a normal hit: 3 lives become 2 and no counter
            // starts.
            health.TakeHit(Vector2.left);
            Assert.False(counter.IsCountering);
            Assert.Equal(2, health.CurrentLives);

            // The 1 s wait lets invulnerability end. The short d tap turns the player right,
            // toward the chaser, so the next roll counts and the hit costs nothing.
            arena.Feed("1", "0.02 d");
            Press(Key.Space);
            health.TakeHit(Vector2.left);
            Assert.True(counter.IsCountering);
            Assert.Equal(2, health.CurrentLives);
        }

        [Fact]
        public void GhostScanCountersAnEnemySlashPassingTheRoll()
        {
            GameObject duelist = arena.Place(arena.SpawnerPrefab("shadowDuelistPrefab"), new Vector2(1.2f, 0f));
            duelist.GetComponent<EnemyShadowDuelist>().enabled = false;
            // Reads the duelist's private slashHitboxPrefab field and uses it to start an enemy
            // slash directly, 0.5 units right of the player and swinging left. The mask 1 <<
            // player.layer makes the slash aim at the player's layer.
            SlashHitbox slashPrefab = (SlashHitbox)SerializedFields.Get(duelist.GetComponent<EnemyShadowDuelist>(), "slashHitboxPrefab");
            SlashHitbox slash = Object.Instantiate(slashPrefab, player.transform.position + new Vector3(0.5f, 0f, 0f), Quaternion.identity);
            slash.BeginWindow(1 << player.layer, Vector2.left, WeaponClashTeam.Enemy, duelist.transform);
            int before = duelist.GetComponent<EnemyHealth>().CurrentHealth;

            Press(Key.Space);
            // One more frame after the roll starts lets the counter see the open enemy slash
            // passing the roll.
            Engine.RunFrame();
            Assert.True(player.GetComponent<PlayerDodgeCounter>().IsCountering);
            arena.Feed("1");
            Assert.True(duelist.GetComponent<EnemyHealth>().CurrentHealth < before);
            Assert.Equal(3, health.CurrentLives);
        }

        /// <summary>
        /// Steps up to 4 s until a shuriken exists and is closer to the player than within, then
        /// returns the last shuriken found.
        /// </summary>
        private ShurikenProjectile IncomingShuriken(float within)
        {
            ShurikenProjectile found = null;
            arena.RunUntil(() =>
            {
                found = Object.FindFirstObjectByType<ShurikenProjectile>();
                return found != null && Vector2.Distance(found.transform.position, player.transform.position) < within;
            }, 4f);
            return found;
        }

        [Fact]
        public void PerfectParryDeflectsTheTurretsShurikenBackIntoItButALateParryIsHit()
        {
            GameObject turret = arena.Place(arena.PoolPrefab(2), new Vector2(4f, 0f));
            // A short d tap turns the player toward the turret placed 4 units to the right.
            arena.Feed("0.02 d");
            Assert.NotNull(IncomingShuriken(1.2f));
            // The parry is pressed once the shuriken is within 1.2 units. It must send the
            // shuriken back into the turret within 1 s, with no life lost.
            Press(Key.L);
            Assert.True(arena.RunUntil(() => turret == null, 1f));
            Assert.Equal(3, health.CurrentLives);

            arena.Place(arena.PoolPrefab(2), new Vector2(-6f, 0f));
            // This time the parry is pressed while the shuriken is still up to 3.5 units away, so
            // the shuriken still costs a life on arrival: 3 lives become 2.
            Assert.NotNull(IncomingShuriken(3.5f));
            Press(Key.L);
            arena.Feed("0.5");
            Assert.Equal(2, health.CurrentLives);
        }

        [Fact]
        public void ParryingTheSwordsmansBladeOpenOrAboutToOpenKnocksItBackLeavesItVulnerableAndRiposteWounds()
        {
            player.GetComponent<PlayerUpgrades>().Apply(UpgradeType.ParryRiposte, 1f);
            GameObject swordsman = arena.Place(arena.PoolPrefab(1), new Vector2(1.6f, 0f));
            EnemyParryableMeleeAttack melee = swordsman.GetComponentInChildren<EnemyParryableMeleeAttack>();
            EnemyHealth swordsmanHealth = swordsman.GetComponent<EnemyHealth>();
            // Waits until the swordsman's blade is open to a clash. The distance is recorded
            // first, to check the knockback afterward.
            Assert.True(arena.RunUntil(() => melee.CanWeaponClash, 6f));
            float distance = Vector2.Distance(swordsman.transform.position, player.transform.position);
            Press(Key.L);
            arena.Feed("0.2");
            Assert.True(swordsman.GetComponent<EnemySwordsmanDuelist>().IsVulnerable);
            Assert.True(Vector2.Distance(swordsman.transform.position, player.transform.position) > distance);
            // With ParryRiposte applied, the parry itself must wound the swordsman as well as
            // stagger it and push it away.
            Assert.True(swordsmanHealth.CurrentHealth < swordsmanHealth.MaxHealth);
            Assert.Equal(3, health.CurrentLives);

            int wounded = swordsmanHealth.CurrentHealth; // pressed before the blade opens: its trigger meets the perfect window
            Animator animator = swordsman.GetComponentInChildren<Animator>();
            // Waits for the swordsman's next swing to enter Attack or AttackB while its blade is
            // still closed, then parries.
            Assert.True(arena.RunUntil(() => animator.GetCurrentAnimatorStateInfo(0).IsName("Attack") || animator.GetCurrentAnimatorStateInfo(0).IsName("AttackB"), 6f));
            Assert.False(melee.CanWeaponClash);
            Press(Key.L);
            arena.Feed("0.2");
            Assert.True(swordsmanHealth.CurrentHealth < wounded);
            Assert.Equal(3, health.CurrentLives);
        }

        [Fact]
        public void SlashMeetingAnOpenEnemyAttackClashesKnocksBothBackAndNeitherTakesTheHit()
        {
            GameObject swordsman = arena.Place(arena.PoolPrefab(1), new Vector2(2.2f, 0f));
            Animator animator = swordsman.GetComponentInChildren<Animator>();
            // RightArrow is held for the whole exchange and released at the end.
            Keyboard.current.SetKey(Key.RightArrow, true);
            Assert.True(arena.RunUntil(() => animator.GetCurrentAnimatorStateInfo(0).IsName("Attack") || animator.GetCurrentAnimatorStateInfo(0).IsName("AttackB"), 6f));
            Vector3 swordsmanStart = swordsman.transform.position;
            Press(Key.J);
            // Both fighters must be protected by the clash guard within 0.3 s of the slash.
            Assert.True(arena.RunUntil(() => WeaponClashGuard.IsProtected(player.transform) && WeaponClashGuard.IsProtected(swordsman.transform), 0.3f));
            arena.Feed("0.3");
            Keyboard.current.SetKey(Key.RightArrow, false);
            Assert.True(swordsman.transform.position.x > swordsmanStart.x);
            // The player must end up more than 0.2 units short of x 1.25, which is at most 1.05.
            Assert.True(player.transform.position.x < 1.25f - 0.2f);
            Assert.Equal(3, health.CurrentLives);
            Assert.Equal(swordsman.GetComponent<EnemyHealth>().MaxHealth, swordsman.GetComponent<EnemyHealth>().CurrentHealth);
        }
    }
}
