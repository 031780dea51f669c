/*
 * Builds the remaining enemy templates on top of Body from the other part of Enemies. Swordsman
 * and Ashen Ronin share SwordsmanBody, which adds an animated visual child, a parryable melee
 * child and the duelist logic. The lone, squad and boss shadow duelists share ShadowDuelistBody,
 * which puts the animator and EnemyShadowDuelist on the root along with slash, lunge and shuriken
 * templates. Each builder then overrides health or switches, and components that refer to each
 * other are linked only after both exist.
 */
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Progression;
using TopDown.UI;
using UnityEngine;
using UnityEngine.StandIn;
using static Host.Placeholders;

namespace Host
{
    /// <summary>The enemies the spawner brings besides the chaser: swordsman, turret, ghost shooter, shadow duelists, Ashen Ronin.</summary>
    public static partial class Enemies
    {
        /// <summary>Special attacks of EnemyShadowDuelist (its private [Flags] SpecialAttackKind): all four.</summary>
        private const int AllSpecials = 1 | 2 | 4 | 8;

        /// <summary>
        /// A plain swordsman: radius 0.35, maxHealth 3 and an overhead bar.
        /// </summary>
        public static GameObject Swordsman(SoulPickup soul) => SwordsmanBody("Swordsman", 0.35f, 3, soul, true);

        /// <summary>The Ashen Ronin miniboss: a swordsman duelist with EnemyMinibossRonin's boss bar, phases and dash slash.</summary>
        public static GameObject AshenRonin(SoulPickup soul)
        {
            // Built like a swordsman but larger (radius 0.45), with 10 health and no overhead bar;
            // EnemyMinibossRonin is added after the duelist parts exist.
            GameObject prefab = SwordsmanBody("Ashen Ronin", 0.45f, 10, soul, false);
            prefab.AddComponent<EnemyMinibossRonin>();
            return prefab;
        }

        public static GameObject Turret(SoulPickup soul)
        {
            GameObject prefab = Body("Turret", 0.4f, soul);
            // A maxHealth of 1 is the lowest of all the enemy templates.
            prefab.GetComponent<EnemyHealth>().Set("maxHealth", 1);
            EnemyTurretShooter turret = prefab.AddComponent<EnemyTurretShooter>()
                .Set("projectilePrefab", EnemyShurikenPrefab())
                .Set("projectileHitLayers", Mask(PlayerLayer));
            // Passing the shooter lets the shuriken finisher stop it during the kill knockback.
            ArenaEffects.ShurikenFinisher(prefab, turret);
            prefab.AddComponent<OverheadHealthBar>();
            return prefab;
        }

        /// <summary>The ghost floats over its shadow (the root's sprite): its visible body is the bobbing child.</summary>
        public static GameObject GhostShooter(SoulPickup soul)
        {
            GameObject prefab = Body("Ghost Shooter", 0.3f, soul);
            // The hover child sits 0.35 up with sorting order 11, one above the root sprite's 10,
            // so the ghost draws over its own shadow.
            SpriteRenderer ghost = AddSprite(Child(prefab, "Hover Visual", new Vector3(0f, 0.35f, 0f)), "Ghost", 11);
            // The damage flash, slice death and y-sort all target the child, because the root
            // sprite is only the shadow; Body and ArenaEffects.Enemy already added these
            // components, so GetComponent finds them.
            prefab.GetComponent<EnemyHealth>().Set("maxHealth", 2).Set("damageFlashRenderer", ghost);
            prefab.GetComponent<SamuraiSliceDeathEffect>().Set("targetRenderer", ghost);
            // YSortRenderer2D keeps the root sprite as its shadowRenderer.
            prefab.GetComponent<YSortRenderer2D>().Set("targetRenderer", ghost).Set("shadowRenderer", prefab.GetComponent<SpriteRenderer>());
            prefab.AddComponent<EnemyObstacleAvoidance2D>().Set("obstacleLayers", Mask(ObstacleLayer));
            prefab.AddComponent<EnemyGhostShooter>()
                .Set("hoverVisual", ghost.transform)
                .Set("tellRenderer", ghost)
                .Set("projectilePrefab", EnemyShurikenPrefab())
                .Set("projectileHitLayers", Mask(PlayerLayer));
            prefab.AddComponent<OverheadHealthBar>();
            return prefab;
        }

        /// <summary>The lone shadow duelist (spawner's shadowDuelistPrefab), or in squad mode a pool enemy with an overhead bar.</summary>
        public static GameObject ShadowDuelist(SoulPickup soul, bool squad)
        {
            // A squad member gets 4 health, against the lone duelist's 12.
            GameObject prefab = ShadowDuelistBody(squad ? "Shadow Squad Duelist" : "Shadow Duelist", squad ? 4 : 12, soul);
            prefab.GetComponent<EnemyShadowDuelist>()
                .Set("groupModeEnabled", squad)
                .Set("createRuntimeBossBar", !squad);
            // Lone duelists create their own boss bar and squad members get an overhead bar
            // instead, so each duelist has exactly one health display.
            if (squad) prefab.AddComponent<OverheadHealthBar>();
            return prefab;
        }

        /// <summary>The timed boss: a shadow duelist with every special attack enabled.</summary>
        public static GameObject ShadowBoss(SoulPickup soul)
        {
            GameObject prefab = ShadowDuelistBody("Shadow Boss", 18, soul);
            EnemyShadowDuelist duelist = prefab.GetComponent<EnemyShadowDuelist>();
            // The enum type is private, so it is taken from the field's current value, and
            // Enum.ToObject boxes 15 as that type; this needs the component that ShadowDuelistBody
            // added.
            duelist.Set("enabledSpecials", System.Enum.ToObject(SerializedFields.Get(duelist, "enabledSpecials").GetType(), AllSpecials));
            return prefab;
        }

        private static GameObject SwordsmanBody(string name, float radius, int health, SoulPickup soul, bool overheadBar)
        {
            GameObject prefab = Body(name, radius, soul);
            // requireSwordsmanVulnerableState is set for both swordsman-bodied enemies; the health
            // value comes from the caller.
            prefab.GetComponent<EnemyHealth>().Set("maxHealth", health).Set("requireSwordsmanVulnerableState", true);

            // The animator lives on the Visual child with EnemySwordsmanAnimationEvents beside it,
            // because Unity delivers animation events to scripts on the animator's GameObject.
            GameObject visual = Child(prefab, "Visual", Vector3.zero);
            Animator animator = visual.AddComponent<Animator>();
            animator.runtimeAnimatorController = SwordsmanController();
            visual.AddComponent<EnemySwordsmanAnimationEvents>();

            // Child gives the hitbox the enemy layer, so it is moved to EnemyAttackLayer, the
            // layer PlayerParry's meleeAttackLayers watches; the 1.8-wide box centred at x 0.9
            // spans from the enemy's centre to 1.8 ahead.
            GameObject melee = Child(prefab, "Melee Attack", new Vector3(0.9f, 0f, 0f));
            melee.layer = EnemyAttackLayer;
            melee.AddComponent<BoxCollider2D>().size = new Vector2(1.8f, 0.6f);
            EnemyParryableMeleeAttack attack = melee.AddComponent<EnemyParryableMeleeAttack>()
                .Set("playerLayers", Mask(PlayerLayer))
                .Set("weaponClashCue", Cue("Weapon Clash"));

            prefab.AddComponent<EnemyObstacleAvoidance2D>().Set("obstacleLayers", Mask(ObstacleLayer));
            // With spawnTellVfxAutomatically off, the Tell clip's
            // AnimationEvent_SpawnAttackTellVfx at 0.04 is the trigger shown for the tell effect;
            // deathCue gets a second AudioCue carrying the same name as EnemyHealth's.
            EnemySwordsmanDuelist duelist = prefab.AddComponent<EnemySwordsmanDuelist>()
                .Set("visualRoot", visual.transform)
                .Set("meleeAttack", attack)
                .Set("animator", animator)
                .Set("tellVfxPrefab", Vfx(name + " Tell"))
                .Set("spawnTellVfxAutomatically", false)
                .Set("deathCue", Cue(name + " Death"));
            // The attack and the visual were built before the duelist existed, so the attack's
            // owner and the animation events' swordsman are filled in here; otherwise those fields
            // stay unassigned.
            attack.Set("owner", duelist);
            visual.GetComponent<EnemySwordsmanAnimationEvents>().Set("swordsman", duelist);
            AddDismemberment(prefab);
            if (overheadBar) prefab.AddComponent<OverheadHealthBar>();
            return prefab;
        }

        /// <summary>Locomotion "Move" (the state a block returns to), and the clips whose events tell, open and close the hitbox.</summary>
        private static RuntimeAnimatorController SwordsmanController()
        {
            // Attack keeps the hitbox open from 0.1 to 0.24 of 0.32, and AttackB from 0.08 to 0.22
            // of 0.29, which is 0.14 each; Feint, Block and Vulnerable carry no hitbox events.
            return new RuntimeAnimatorController("Swordsman")
                .AddState("Move")
                .AddParameter("IsMoving", AnimatorControllerParameterType.Bool)
                .AddParameter("MoveSpeed", AnimatorControllerParameterType.Float)
                .AddParameter("IsBlocking", AnimatorControllerParameterType.Bool)
                .AddTriggerClip("Tell", "Tell", 0.32f, (0.04f, "AnimationEvent_SpawnAttackTellVfx"))
                .AddTriggerClip("Attack", "Attack", 0.32f, (0.1f, "AnimationEvent_BeginMeleeHitbox"), (0.24f, "AnimationEvent_EndMeleeHitbox"))
                .AddTriggerClip("AttackB", "AttackB", 0.29f, (0.08f, "AnimationEvent_BeginMeleeHitbox"), (0.22f, "AnimationEvent_EndMeleeHitbox"))
                .AddTriggerClip("Feint", "Feint", 0.22f)
                .AddTriggerClip("Block", "Block", 0.18f)
                .AddTriggerClip("Vulnerable", "Vulnerable", 1.2f);
        }

        private static GameObject ShadowDuelistBody(string name, int health, SoulPickup soul)
        {
            // The radius is fixed at 0.32 for all three shadow duelist builders, and only the name
            // and health vary.
            GameObject prefab = Body(name, 0.32f, soul);
            prefab.GetComponent<EnemyHealth>().Set("maxHealth", health);
            prefab.AddComponent<Animator>().runtimeAnimatorController = ShadowDuelistController();
            prefab.AddComponent<SpriteAfterImage>();
            prefab.AddComponent<EnemyObstacleAvoidance2D>().Set("obstacleLayers", Mask(ObstacleLayer));
            // The incoming projectile and melee masks both point at PlayerAttackLayer, where the
            // player's shuriken and slash hitbox live; parryableMeleeLayer matches the swordsman's
            // melee layer.
            prefab.AddComponent<EnemyShadowDuelist>()
                .Set("slashHitboxPrefab", EnemySlashPrefab())
                .Set("projectilePrefab", EnemyShurikenPrefab())
                .Set("perilousLungeHitboxPrefab", UnblockableHitboxPrefab())
                .Set("preferredDistance", 0.85f) // keeps it within slash range, as a squad's active fighter is
                .Set("playerLayers", Mask(PlayerLayer))
                .Set("parryableMeleeLayer", Mask(EnemyAttackLayer))
                .Set("incomingProjectileLayers", Mask(PlayerAttackLayer))
                .Set("incomingMeleeLayers", Mask(PlayerAttackLayer))
                .Set("swingCue", Cue("Shadow Swing"))
                .Set("blockStanceCue", Cue("Shadow Block Stance"))
                .Set("parryCue", Cue("Shadow Parry"))
                .Set("dodgeCue", Cue("Shadow Dodge"))
                .Set("shurikenThrowCue", Cue("Shadow Shuriken Throw"));
            AddDismemberment(prefab);
            return prefab;
        }

        /// <summary>The parameters EnemyShadowDuelist drives; its Attack clip opens and closes the slash hitbox.</summary>
        private static RuntimeAnimatorController ShadowDuelistController()
        {
            // Unlike the swordsman's, this controller sits on the root. Its Attack clip spawns the
            // slash at 0.08 and ends it at 0.2 of 0.3, so the slash is live for 0.12; the other
            // clips have no events.
            return new RuntimeAnimatorController("Shadow Duelist")
                .AddState("Idle")
                .AddParameter("MoveX", AnimatorControllerParameterType.Float)
                .AddParameter("MoveY", AnimatorControllerParameterType.Float)
                .AddParameter("Speed", AnimatorControllerParameterType.Float)
                .AddParameter("IsMoving", AnimatorControllerParameterType.Bool)
                .AddParameter("IsRunning", AnimatorControllerParameterType.Bool)
                .AddParameter("AttackVariant", AnimatorControllerParameterType.Int)
                .AddTriggerClip("Attack", "Attack", 0.3f, (0.08f, "AnimationEvent_SpawnSlashHitbox"), (0.2f, "AnimationEvent_EndSlashHitbox"))
                .AddTriggerClip("Evade", "Evade", 0.3f)
                .AddTriggerClip("Parry", "Parry", 0.24f)
                .AddTriggerClip("Death", "Death", 0.6f);
        }

        private static void AddDismemberment(GameObject prefab)
        {
            // The arm and head sprites are 8 pixels, a quarter unit at 32 pixels per unit; the two
            // headless frames use the default 32 pixels, one unit.
            prefab.AddComponent<EnemyDismemberment>()
                .Set("armSprite", BlankSprite("Arm", 8))
                .Set("headSprite", BlankSprite("Head", 8))
                .Set("headlessBodyFrames", new[] { BlankSprite("Headless 1"), BlankSprite("Headless 2") });
        }

        /// <summary>The duelists' slash: a trigger box reaching ahead of its spawn point along its rotation.</summary>
        private static SlashHitbox EnemySlashPrefab()
        {
            // The 0.9 by 1.1 box, offset 0.35 ahead, spans x from -0.1 to 0.8 locally; enemyLayers
            // here holds the player's mask because this slash belongs to an enemy.
            return HitboxPrefab("Enemy Slash", EnemyAttackLayer, new Vector2(0.9f, 1.1f), new Vector2(0.35f, 0f))
                .AddComponent<SlashHitbox>()
                .Set("enemyLayers", Mask(PlayerLayer))
                .Set("impactCue", Cue("Enemy Slash Impact"));
        }

        private static EnemyUnblockableHitbox UnblockableHitboxPrefab()
        {
            // A 0.9 square on EnemyAttackLayer, centred with no offset.
            return HitboxPrefab("Perilous Lunge Hitbox", EnemyAttackLayer, new Vector2(0.9f, 0.9f))
                .AddComponent<EnemyUnblockableHitbox>().Set("impactCue", Cue("Perilous Impact"));
        }

        private static ShurikenProjectile EnemyShurikenPrefab()
        {
            // Each call builds a new template on EnemyProjectileLayer, the layer that PlayerParry
            // and PlayerDodgeCounter watch, so each shooter owns its own template.
            return ShurikenPrefab("Enemy Shuriken", EnemyProjectileLayer).Set("hittableLayers", Mask(PlayerLayer));
        }

        /// <summary>A placeholder effect: a sprite its spawner destroys after its lifetime.</summary>
        private static GameObject Vfx(string name)
        {
            // Sorting order 12 puts the effect over the enemy body at 10.
            GameObject prefab = Engine.CreatePrefab(name);
            AddSprite(prefab, name, 12);
            return prefab;
        }

        /// <summary>A child of a prefab template, parented before it gets components so that they stay template parts.</summary>
        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            // The child inherits the parent's layer; callers that need another layer, such as the
            // melee hitbox, set it afterwards.
            GameObject child = new GameObject(name) { layer = parent.layer };
            child.transform.SetParent(parent.transform, false);
            // SetParent with false keeps local values, so the position set next is relative to the
            // parent.
            child.transform.localPosition = localPosition;
            return child;
        }
    }
}
