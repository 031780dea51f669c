/*
 * Assembles the player GameObject: a kinematic body with a capsule hurtbox, the placeholder sprite
 * and an animator whose controller comes from Controller. It then adds the movement, combat,
 * dodge, parry, counter, health, HUD, audio and progression components, each wired to its keyboard
 * actions, layer masks and cues. The slash hitbox template from SlashHitboxPrefab goes to the
 * animation-events component, which the Attack clip's events drive. ArenaEffects.Player runs last
 * to add blood, y-sorting and the outline.
 */
using TopDown.Audio;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Progression;
using TopDown.UI;
using UnityEngine;
using UnityEngine.StandIn;
using static Host.Placeholders;

namespace Host
{
    /// <summary>The player of SampleScene, with its animator controller and its attack prefabs.</summary>
    public static class Player
    {
        public static GameObject Build(Vector3 position)
        {
            // The Player tag and PlayerLayer are set before any component is added; the enemy
            // masks of PlayerLayer are what point at this object.
            GameObject player = new GameObject("Player") { tag = "Player", layer = PlayerLayer };
            player.transform.position = position;
            Rigidbody2D body = player.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Kinematic;
            body.freezeRotation = true;
            // The same capsule is handed to PlayerDodgeRoll as its hurtboxCollider.
            CapsuleCollider2D hurtbox = player.AddComponent<CapsuleCollider2D>();
            hurtbox.size = new Vector2(0.5f, 0.8f);
            AddSprite(player, "Player", 10);
            player.AddComponent<Animator>().runtimeAnimatorController = Controller();

            player.AddComponent<PlayerController>()
                .Set("moveAction", Stick("Move", "w", "s", "a", "d"))
                .Set("runAction", Button("Run", "leftShift"));
            player.AddComponent<PlayerAnimationController>();
            player.AddComponent<PlayerActionGate>();

            // The crosshair is a child with sorting order 20, above the player's 10 and the
            // shurikens' 15.
            Transform crosshair = new GameObject("Crosshair").transform;
            crosshair.SetParent(player.transform, false);
            AddSprite(crosshair.gameObject, "Crosshair", 20);
            // The aim guide is created without a parent and then attached with local values kept,
            // so it sits at the player's origin.
            LineRenderer aimGuide = new GameObject("Aim Guide").AddComponent<LineRenderer>();
            aimGuide.transform.SetParent(player.transform, false);

            // Slash is on J, shuriken on K and aim on the arrow keys; the thrown shuriken is on
            // PlayerAttackLayer and its hits are masked to EnemyLayer.
            player.AddComponent<PlayerCombat>()
                .Set("slashAction", Button("Slash", "j"))
                .Set("shurikenAction", Button("Shuriken", "k"))
                .Set("aimAction", Stick("Aim", "upArrow", "downArrow", "leftArrow", "rightArrow"))
                .Set("shurikenPrefab", ShurikenPrefab("Shuriken", PlayerAttackLayer))
                .Set("shurikenHitLayers", Mask(EnemyLayer))
                .Set("shurikenThrowCue", Cue("Shuriken Throw"))
                .Set("crosshairTransform", crosshair)
                .Set("aimGuideLine", aimGuide);
            // The slash mask includes GrassLayer as well as EnemyLayer, so the blades that
            // ArenaEffects puts on the grass layer are within the slash's layers.
            player.AddComponent<PlayerAttackAnimationEvents>()
                .Set("slashHitboxPrefab", SlashHitboxPrefab())
                .Set("enemyLayers", Mask(EnemyLayer, GrassLayer))
                .Set("swordSwingCue", Cue("Sword Swing"));

            player.AddComponent<PlayerDodgeRoll>()
                .Set("dodgeAction", Button("Dodge", "space"))
                .Set("hurtboxCollider", hurtbox)
                .Set("dodgeCue", Cue("Dodge"));
            // Parry on L watches the enemy projectile and enemy melee layers, and aims deflected
            // projectiles at EnemyLayer.
            player.AddComponent<PlayerParry>()
                .Set("parryAction", Button("Parry", "l"))
                .Set("projectileLayers", Mask(EnemyProjectileLayer))
                .Set("meleeAttackLayers", Mask(EnemyAttackLayer))
                .Set("deflectedProjectileHitLayers", Mask(EnemyLayer))
                .Set("blockStanceCue", Cue("Block Stance"))
                .Set("parryCue", Cue("Parry"));
            // The counter's incoming mask joins EnemyAttackLayer and EnemyProjectileLayer: (1 <<
            // 8) | (1 << 9) = 768.
            player.AddComponent<PlayerDodgeCounter>()
                .Set("enemyLayers", Mask(EnemyLayer))
                .Set("incomingAttackLayers", Mask(EnemyAttackLayer, EnemyProjectileLayer))
                .Set("counterCue", Cue("Counter"))
                .Set("counterStrikeCue", Cue("Counter Strike"));

            player.AddComponent<OneHitHealth>()
                .Set("hitMode", OneHitHealth.HitMode.Lives)
                .Set("maxLives", 3)
                .Set("deathBehaviour", OneHitHealth.DeathBehaviour.ReloadScene)
                .Set("reloadDelaySeconds", 2f)
                .Set("hitCue", Cue("Player Hit"))
                .Set("deathCue", Cue("Player Death"));
            player.AddComponent<PlayerDeathHandler>();
            player.AddComponent<PlayerLivesHud>();
            player.AddComponent<FootstepAudio>().Set("footstepCue", Cue("Footstep"));
            player.AddComponent<PlayerExperience>();
            player.AddComponent<PlayerUpgrades>();
            // Runs last because it fetches OneHitHealth, added above, to attach the blood effects.
            ArenaEffects.Player(player);
            return player;
        }

        /// <summary>The parameters PlayerAnimationController drives, and the sword-slash clip whose events open and close the hitbox.</summary>
        private static RuntimeAnimatorController Controller()
        {
            // In the Attack clip the hitbox opens at 0.05 and closes at 0.25 of its 0.35 length,
            // leaving 0.2 of the swing live; at 0.16, Evade is the shortest clip.
            RuntimeAnimatorController controller = new RuntimeAnimatorController("Player")
                .AddState("Idle_BT")
                .AddParameter("MoveX", AnimatorControllerParameterType.Float)
                .AddParameter("MoveY", AnimatorControllerParameterType.Float)
                .AddParameter("Speed", AnimatorControllerParameterType.Float)
                .AddParameter("IsMoving", AnimatorControllerParameterType.Bool)
                .AddParameter("IsRunning", AnimatorControllerParameterType.Bool)
                .AddParameter("AttackVariant", AnimatorControllerParameterType.Int)
                .AddTriggerClip("Evade", "Evade", 0.16f)
                .AddTriggerClip("Parry", "Parry", 0.24f)
                .AddTriggerClip("Counter", "Counter", 0.3f)
                .AddTriggerClip("Attack", "Attack", 0.35f, (0.05f, "AnimationEvent_SpawnSlashHitbox"), (0.25f, "AnimationEvent_EndSlashHitbox"))
                .AddTriggerClip("Death", "Death", 0.65f);
            return controller;
        }

        /// <summary>
        /// A 1.6 by 1.8 box with no offset, centred where it spawns, unlike the enemy slash's box,
        /// which is pushed 0.35 ahead.
        /// </summary>
        private static SlashHitbox SlashHitboxPrefab() =>
            HitboxPrefab("SlashHitbox", PlayerAttackLayer, new Vector2(1.6f, 1.8f))
                .AddComponent<SlashHitbox>().Set("impactCue", Cue("Slash Impact"));
    }
}
