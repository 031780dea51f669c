/*
 * Assembles the arena scene in a fixed order: layer names, an orthographic camera with hit-stop
 * and shake, the player at the origin, arena effects, score and combo HUDs, then a timed-arena
 * WaveSpawner, and last RunObjects, which needs the finished player and spawner. The spawner's
 * mode and enemy pool use its non-public nested types, so SpawnMode and Pool reach them by
 * reflection through their names. If either nested type is renamed, GetNestedType returns null and
 * the following Enum.Parse or CreateInstance throws.
 */
using System;
using System.Reflection;
using TopDown.Core;
using TopDown.Progression;
using TopDown.Spawning;
using TopDown.UI;
using UnityEngine;
using UnityEngine.StandIn;
using static Host.Placeholders;

namespace Host
{
    /// <summary>Scene 1, SampleScene: the arena with its camera, the player, the run's HUD and the wave spawner.</summary>
    public static class SampleScene
    {
        public static void Build()
        {
            // Layer names are set before any object is created.
            NameLayers();
            Camera camera = CreateCamera();
            camera.gameObject.AddComponent<HitStopAndCameraShake2D>();
            GameObject player = Player.Build(Vector3.zero);
            ArenaEffects.Build();

            new GameObject("Score Tracker").AddComponent<ScoreTracker>();
            new GameObject("Score HUD").AddComponent<ScoreHud>();
            new GameObject("Combo HUD").AddComponent<ComboHud>();

            // One soul prefab is shared by every enemy prefab built below.
            SoulPickup soul = Enemies.SoulPrefab();
            GameObject spawner = new GameObject("Wave Spawner");
            // The pool entries are (unlock wave, weight): Chaser (1, 1), Swordsman (2, 0.8),
            // Turret (3, 0.5), GhostShooter (4, 0.7) and a squad ShadowDuelist (5, 0.6). The
            // non-squad ShadowDuelist is passed separately as its own prefab.
            spawner.AddComponent<WaveSpawner>()
                .Set("spawnMode", SpawnMode("TimedArena"))
                .Set("enemyPool", Pool((Enemies.Chaser(soul), 1, 1f), (Enemies.Swordsman(soul), 2, 0.8f), (Enemies.Turret(soul), 3, 0.5f),
                    (Enemies.GhostShooter(soul), 4, 0.7f), (ArenaEffects.AttachedVfx(Enemies.ShadowDuelist(soul, squad: true)), 5, 0.6f)))
                .Set("minibossPrefab", ArenaEffects.AttachedVfx(Enemies.AshenRonin(soul)))
                .Set("shadowDuelistPrefab", ArenaEffects.AttachedVfx(Enemies.ShadowDuelist(soul, squad: false)))
                .Set("bossPrefab", ArenaEffects.PaletteVariant(ArenaEffects.AttachedVfx(Enemies.ShadowBoss(soul)), 0f))
                .Set("spawnPoints", SpawnPoints(spawner.transform))
                .Set("gameplayCamera", camera)
                .Set("spawnBlockLayers", Mask(PlayerLayer, EnemyLayer));
            RunObjects.Build(player, spawner.GetComponent<WaveSpawner>());
        }

        public static Camera CreateCamera()
        {
            GameObject go = new GameObject("Main Camera") { tag = "MainCamera" };
            // At z = -10 the camera sits in front of the z = 0 plane. An orthographic size of 6
            // gives a view 12 units tall.
            go.transform.position = new Vector3(0f, 0f, -10f);
            Camera camera = go.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 6f;
            return camera;
        }

        /// <summary>A value of the spawner's private SpawnMode enum (Waves, TimedArena).</summary>
        public static object SpawnMode(string name) => Enum.Parse(typeof(WaveSpawner).GetNestedType("SpawnMode", BindingFlags.NonPublic), name);

        /// <summary>The spawner's weighted pool: (prefab, unlock wave, weight) entries of its private EnemySpawnDefinition type.</summary>
        public static Array Pool(params (GameObject prefab, int unlockWave, float weight)[] entries)
        {
            // NonPublic is required here, because EnemySpawnDefinition is not public.
            Type type = typeof(WaveSpawner).GetNestedType("EnemySpawnDefinition", BindingFlags.NonPublic);
            Array pool = Array.CreateInstance(type, entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                // The true argument lets CreateInstance use a non-public parameterless
                // constructor. Each entry's id is its prefab's name.
                pool.SetValue(Activator.CreateInstance(type, true)
                    .Set("id", entries[i].prefab.name)
                    .Set("prefab", entries[i].prefab)
                    .Set("unlockWave", entries[i].unlockWave)
                    .Set("baseWeight", entries[i].weight), i);
            }
            return pool;
        }

        /// <summary>Twelve points around the arena's edge, outside the camera's view.</summary>
        private static Transform[] SpawnPoints(Transform parent)
        {
            Transform[] points = new Transform[12];
            for (int i = 0; i < points.Length; i++)
            {
                // The 12 points step by 30 degrees around an ellipse with radii 13 and 8.5. For
                // example, i = 1 gives about (11.26, 4.25), and i = 3 gives (0, 8.5), above the
                // view's half-height of 6.
                float angle = i * Mathf.PI * 2f / points.Length;
                points[i] = new GameObject($"Spawn Point {i + 1}").transform;
                points[i].SetParent(parent, false);
                points[i].position = new Vector3(Mathf.Cos(angle) * 13f, Mathf.Sin(angle) * 8.5f, 0f);
            }
            return points;
        }
    }
}
