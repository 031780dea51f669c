/*
 * Builds enemy prefab templates and the soul orb they drop. Body assembles the shared physics,
 * sprite and EnemyHealth, then hands the prefab to ArenaEffects.Enemy. Chaser and the builders in
 * the other part of Enemies call Body first and then override or add parts on top. The orb from
 * SoulPrefab is passed into each builder, so enemies built with the same orb drop that template.
 */
using TopDown.Enemies;
using TopDown.Progression;
using TopDown.UI;
using UnityEngine;
using UnityEngine.StandIn;
using static Host.Placeholders;

namespace Host
{
    /// <summary>SampleScene's enemy prefab templates and the soul orb they drop.</summary>
    public static partial class Enemies
    {
        public static GameObject Chaser(SoulPickup soul)
        {
            GameObject prefab = Body("Chaser", 0.35f, soul);
            // Body leaves maxHealth unset, so each builder sets its own; the chaser's is 2.
            prefab.GetComponent<EnemyHealth>().Set("maxHealth", 2);
            EnemySimpleChase chase = prefab.AddComponent<EnemySimpleChase>().Set("playerLayers", Mask(PlayerLayer));
            // The chase behaviour is passed so that a shuriken kill stops it during the knockback.
            ArenaEffects.ShurikenFinisher(prefab, chase);
            prefab.AddComponent<OverheadHealthBar>();
            return prefab;
        }

        /// <summary>The parts every enemy has: layer, kinematic body, collider, sprite and EnemyHealth with its orb.</summary>
        public static GameObject Body(string name, float radius, SoulPickup soul)
        {
            GameObject prefab = Engine.CreatePrefab(name);
            prefab.layer = EnemyLayer;
            Rigidbody2D body = prefab.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Kinematic;
            body.freezeRotation = true;
            prefab.AddComponent<CircleCollider2D>().radius = radius;
            AddSprite(prefab, name, 10);
            prefab.AddComponent<EnemyHealth>()
                .Set("soulPickupPrefab", soul)
                .Set("hitCue", Cue(name + " Hit"))
                .Set("deathCue", Cue(name + " Death"));
            // Must come after the EnemyHealth line, because ArenaEffects.Enemy looks that
            // component up to attach the blood.
            ArenaEffects.Enemy(prefab);
            return prefab;
        }

        public static SoulPickup SoulPrefab()
        {
            GameObject prefab = Engine.CreatePrefab("Soul");
            prefab.layer = PickupLayer;
            AddSprite(prefab, "Soul", 8);
            return prefab.AddComponent<SoulPickup>().Set("collectCue", Cue("Soul Collect"));
        }
    }
}
