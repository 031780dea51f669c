using System;
using System.Linq;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Spawning;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;
using Object = UnityEngine.Object;

namespace TopDown.Tests
{
    /// <summary>The arena's effects, played through SampleScene with the spawner stopped and enemies placed by hand.</summary>
    public class EffectsTests : IDisposable
    {
        private readonly Session session = new Session();
        private readonly GameObject player;
        private readonly WaveSpawner spawner;
        private readonly ITestOutputHelper log;

        public EffectsTests(ITestOutputHelper log)
        {
            this.log = log;
            session.Feed("0.1 enter", "0.05");
            spawner = Object.FindFirstObjectByType<WaveSpawner>();
            spawner.gameObject.SetActive(false);
            foreach (EnemyHealth enemy in Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None))
            {
                Object.Destroy(enemy.gameObject);
            }
            player = GameObject.FindGameObjectWithTag("Player");
            session.Feed("0.05");
        }

        public void Dispose() => session.Dispose();

        private static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        private EnemyHealth Place(Vector2 offset, int prefabIndex = 0, bool moving = false)
        {
            var prefab = (GameObject)SerializedFields.Get(((Array)SerializedFields.Get(spawner, "enemyPool")).GetValue(prefabIndex), "prefab");
            GameObject enemy = Object.Instantiate(prefab, player.transform.position + (Vector3)offset, Quaternion.identity);
            if (enemy.TryGetComponent(out EnemySimpleChase chase)) chase.enabled = moving;
            return enemy.GetComponent<EnemyHealth>();
        }

        [Fact]
        public void HitsPlayPooledBloodSplatsAndLayDecalsThatDryFadeAndStayUnderTheCap()
        {
            EnemyHealth chaser = Place(new Vector2(0f, -2.2f));
            chaser.Set("groundBloodHitChance", 1f).Set("groundBloodMinLifetime", 2f).Set("groundBloodMaxLifetime", 2f)
                .Set("groundBloodFadeDuration", 1f).Set("maxActiveGroundBloodDecals", 4);
            session.Feed("0.05 j", "0.05");
            log.WriteLine($"hp {chaser.CurrentHealth}");
            foreach (var v in All<SpriteSheetVfx>()) log.WriteLine($"vfx {v.name} {v.transform.parent?.name} {v.isActiveAndEnabled}");
            SpriteSheetVfx splat = All<SpriteSheetVfx>().First();
            log.WriteLine($"{splat.name} {splat.transform.parent?.name} {splat.transform.localScale} decals {All<BloodGroundDecal>().Length}");
            foreach (var d in All<BloodGroundDecal>()) log.WriteLine($"{d.name} {d.GetComponent<SpriteRenderer>().color} {d.GetComponent<SpriteRenderer>().enabled} {d.transform.position}");
            session.Feed("0.3");
            log.WriteLine($"{splat.gameObject.activeSelf} splats {All<SpriteSheetVfx>().Length}");
            foreach (var d in All<BloodGroundDecal>()) log.WriteLine($"{d.name} {d.GetComponent<SpriteRenderer>().color} {d.GetComponent<SpriteRenderer>().enabled}");
            session.Feed("1.2");
            foreach (var d in All<BloodGroundDecal>()) log.WriteLine($"{d.name} {d.GetComponent<SpriteRenderer>().color} {d.GetComponent<SpriteRenderer>().enabled}");
            session.Feed("1");
            log.WriteLine($"decals {All<BloodGroundDecal>().Length} t={Time.time}");
            foreach (var d in All<BloodGroundDecal>()) log.WriteLine($"{d.name} {d.GetComponent<SpriteRenderer>().color} {d.GetComponent<SpriteRenderer>().enabled} {d.transform.position}");
            Place(new Vector2(0.6f, 0f), moving: true);
            string shown = session.Feed("0.3");
            log.WriteLine(shown);
            log.WriteLine($"splats {All<SpriteSheetVfx>().Length} decals {All<BloodGroundDecal>().Length}");
        }
    }
}
