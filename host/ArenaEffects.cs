using TopDown.Combat;
using TopDown.Core;
using TopDown.DebugTools;
using TopDown.Enemies;
using TopDown.Environment;
using TopDown.Rendering;
using UnityEngine;
using UnityEngine.StandIn;
using static Host.Placeholders;

namespace Host
{
    /// <summary>
    /// SampleScene's effects: the play area, y-sorted props, grass patches and the debug tools, and the blood,
    /// death, sorting, outline and palette parts that the player and the enemy prefabs carry.
    /// </summary>
    public static class ArenaEffects
    {
        /// <summary>The order offset of the props' YSortGroup2D; characters and grass sort on the same scale so they interleave.</summary>
        public const int SortOffset = 10000;

        public static void Build()
        {
            GameObject area = new GameObject("Play Area");
            BoxCollider2D bounds = area.AddComponent<BoxCollider2D>();
            bounds.size = new Vector2(28f, 19f);
            bounds.isTrigger = true;
            area.AddComponent<PlayAreaBounds>();

            Prop("Stone Lantern", new Vector3(-3f, 2.5f, 0f));
            Prop("Pine Tree", new Vector3(3.5f, 3f, 0f));
            GrassPatch(new Vector3(2.5f, -2.5f, 0f));
            GrassPatch(new Vector3(-3.5f, -2f, 0f));

            GameObject debug = new GameObject("Debug Tools");
            debug.AddComponent<CombatDebugOverlay>();
            debug.AddComponent<DebugPauseController>();
        }

        /// <summary>The player's parts: blood on its OneHitHealth, y-sorting, and the outline shown where props hide it.</summary>
        public static void Player(GameObject player)
        {
            Blood(player.GetComponent<OneHitHealth>());
            Sorted(player);
            player.AddComponent<OccludedOutline>();
        }

        /// <summary>The parts every enemy prefab has: blood on its EnemyHealth, y-sorting and the slash-kill cut.</summary>
        public static void Enemy(GameObject prefab)
        {
            Blood(prefab.GetComponent<EnemyHealth>());
            Sorted(prefab);
            prefab.AddComponent<SamuraiSliceDeathEffect>();
        }

        /// <summary>The shuriken kill: knockback with the enemy's given behaviours stopped, then the finisher burst.</summary>
        public static void ShurikenFinisher(GameObject prefab, params MonoBehaviour[] behavioursToDisable)
        {
            GameObject burst = Engine.CreatePrefab("Shuriken Finisher");
            AddSprite(burst, burst.name, 12);
            prefab.AddComponent<ShurikenFinisherDeathEffect>()
                .Set("finisherVfxPrefab", burst)
                .Set("behavioursToDisable", behavioursToDisable);
        }

        /// <summary>The tell, phase-change and vulnerable flashes that the shadow duelist and the Ashen Ronin keep glued to themselves.</summary>
        public static GameObject AttachedVfx(GameObject prefab)
        {
            string[] fields = prefab.TryGetComponent(out EnemyShadowDuelist duelist)
                ? new[] { "slashTellVfxPrefab", "projectileTellVfxPrefab", "perilousTellVfxPrefab", "iaidoTellVfxPrefab", "vulnerableVfxPrefab", "phaseChangeVfxPrefab" }
                : new[] { "phaseChangeVfxPrefab", "dashTellVfxPrefab" };
            Component enemy = duelist != null ? duelist : prefab.GetComponent<EnemyMinibossRonin>();
            foreach (string field in fields)
            {
                GameObject flash = Engine.CreatePrefab(prefab.name + " " + field.Replace("VfxPrefab", ""));
                AddSprite(flash, flash.name, 12);
                enemy.Set(field, flash);
            }
            return prefab;
        }

        /// <summary>Makes a prefab a palette variant of its kind: its blue turns to the target hue through the palette-swap shader.</summary>
        public static GameObject PaletteVariant(GameObject prefab, float targetHue)
        {
            prefab.GetComponent<SpriteRenderer>().sharedMaterial = new Material(Shader.Find("TopDown/SpritePaletteSwap"));
            prefab.AddComponent<SpritePaletteSwapApplier>().Set("targetHue", targetHue);
            return prefab;
        }

        private static void Sorted(GameObject character)
        {
            character.AddComponent<YSortRenderer2D>().Set("orderOffset", SortOffset);
        }

        /// <summary>Randomised pooled blood splats on hit and on death, and the ground stains (pools, streaks, drops).</summary>
        private static void Blood(Component health)
        {
            health.Set("bloodOnHit", Splats("Blood Splat", 0.8f, 1.1f))
                .Set("bloodOnDeath", Splats("Blood Burst", 1.1f, 1.5f))
                .Set("groundBloodDecalVariants", new[] { Decal("Blood Pool", 24), Decal("Blood Streak", 16), Decal("Blood Drops", 8) });
        }

        private static RandomOneShotVfx Splats(string name, float minScale, float maxScale)
        {
            GameObject[] variants = new GameObject[3];
            for (int i = 0; i < variants.Length; i++)
            {
                GameObject prefab = Engine.CreatePrefab($"{name} {(char)('A' + i)}");
                AddSprite(prefab, prefab.name, 12);
                Sprite[] frames = new Sprite[4];
                for (int f = 0; f < frames.Length; f++) frames[f] = BlankSprite($"{prefab.name} {f + 1}", 16);
                prefab.AddComponent<SpriteSheetVfx>().Set("frames", frames);
                variants[i] = prefab;
            }
            return new RandomOneShotVfx().Set("variants", variants).Set("uniformScaleRange", new Vector2(minScale, maxScale));
        }

        private static GameObject Decal(string name, int pixels)
        {
            GameObject prefab = Engine.CreatePrefab(name);
            prefab.AddComponent<SpriteRenderer>().sprite = BlankSprite(name, pixels);
            prefab.AddComponent<BloodGroundDecal>();
            return prefab;
        }

        /// <summary>A prop sorted as one by its base: body, lamp or canopy above it, and a ground shadow the occluder leaves alone.</summary>
        private static void Prop(string name, Vector3 position)
        {
            GameObject prop = new GameObject(name);
            prop.transform.position = position;
            AddSprite(prop, name, 1);
            Part(prop, name + " Top", new Vector3(0f, 1f, 0f), 2);
            Part(prop, name + " Shadow", new Vector3(0f, -0.4f, 0f), 0);
            prop.AddComponent<YSortGroup2D>();
            prop.AddComponent<OcclusionStencilOccluder>();
        }

        private static void Part(GameObject parent, string name, Vector3 localPosition, int sortingOrder)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = localPosition;
            AddSprite(part, name, sortingOrder);
        }

        /// <summary>Six cuttable blades on the grass layer that the player bends and its slash cuts.</summary>
        private static void GrassPatch(Vector3 center)
        {
            GameObject patch = new GameObject("Grass Patch");
            patch.transform.position = center;
            for (int i = 0; i < 6; i++)
            {
                GameObject blade = new GameObject("Grass") { layer = GrassLayer };
                blade.transform.SetParent(patch.transform, false);
                blade.transform.localPosition = new Vector3((i % 3 - 1) * 0.45f, (i / 3) * 0.4f - 0.2f, 0f);
                BoxCollider2D box = blade.AddComponent<BoxCollider2D>();
                box.size = new Vector2(0.3f, 0.4f);
                blade.AddComponent<SpriteRenderer>().sprite = BlankSprite("Grass", 16);
                blade.AddComponent<YSortRenderer2D>().Set("orderOffset", SortOffset);
                blade.AddComponent<CuttableGrass>().Set("bendTriggerLayers", Mask(PlayerLayer));
            }
        }
    }
}
