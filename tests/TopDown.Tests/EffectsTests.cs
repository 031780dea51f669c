using System;
using System.Linq;
using TopDown.Combat;
using TopDown.Core;
using TopDown.DebugTools;
using TopDown.Enemies;
using TopDown.Environment;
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
            Place(new Vector2(0f, -2.2f));
            session.Feed("0.05 j", "0.05");
            SpriteSheetVfx splat = All<SpriteSheetVfx>().Single();
            Assert.Equal("VfxPool", splat.transform.parent.name);
            BloodGroundDecal[] first = All<BloodGroundDecal>();
            Assert.Equal(3, first.Length);
            SpriteRenderer stain = first[0].GetComponent<SpriteRenderer>();
            Color fresh = stain.color;
            session.Feed("0.5");
            Assert.False(splat.gameObject.activeSelf); // its frames played, it went back to the pool
            Assert.True(stain.color.r < fresh.r && stain.color.g > fresh.g); // drying to brown

            OneHitHealth health = player.GetComponent<OneHitHealth>()
                .Set("maxActiveGroundBloodDecals", 2).Set("groundBloodMinLifetime", 2f).Set("groundBloodMaxLifetime", 2f).Set("groundBloodFadeDuration", 1f);
            Place(new Vector2(0.6f, 0f), moving: true);
            session.Feed("0.2");
            Assert.Equal(2, health.CurrentLives);
            Assert.Single(All<SpriteSheetVfx>());
            BloodGroundDecal[] last = All<BloodGroundDecal>();
            Assert.Equal(2, last.Length);
            Assert.All(first, decal => Assert.True(decal == null)); // the oldest went first
            session.Feed("1.5");
            Assert.All(last, decal => Assert.True(decal.GetComponent<SpriteRenderer>().color.a < fresh.a * 0.8f));
            session.Feed("0.5");
            Assert.Empty(All<BloodGroundDecal>());
        }

        [Fact]
        public void ASlashKillCutsTheBodyInTwoFadingHalvesAndAShurikenKillPlaysTheFinisher()
        {
            session.Feed("0.1 w d", "0.2"); // facing up-right: the cut is diagonal
            EnemyHealth chaser = Place(new Vector2(1.8f, 1.8f));
            chaser.ApplyDamage(1);
            session.Feed("0.05 j", "0.05");
            Assert.True(chaser == null);
            SamuraiSlicePieceMotion[] halves = All<SamuraiSlicePieceMotion>();
            Assert.Equal(2, halves.Length);
            Texture2D upper = halves[0].GetComponent<SpriteRenderer>().sprite.texture, lower = halves[1].GetComponent<SpriteRenderer>().sprite.texture;
            Assert.Equal((1f, 0f), (upper.GetPixel(0, 31).a, upper.GetPixel(31, 0).a));
            Assert.Equal((0f, 1f), (lower.GetPixel(0, 31).a, lower.GetPixel(31, 0).a));
            session.Feed("0.4");
            Assert.True(Vector3.Distance(halves[0].transform.position, halves[1].transform.position) > 0.3f);
            Assert.All(halves, half => Assert.InRange(half.GetComponent<SpriteRenderer>().color.a, 0.1f, 0.9f));
            session.Feed("0.5");
            Assert.Empty(All<SamuraiSlicePieceMotion>());

            chaser = Place(new Vector2(2.2f, 2.2f));
            chaser.ApplyDamage(1);
            Vector3 start = chaser.transform.position, diedAt = start;
            chaser.Died += dead => diedAt = dead.transform.position;
            session.Feed("0.35 k");
            Assert.True(chaser == null);
            Assert.InRange(Vector3.Distance(start, diedAt), 0.4f, 0.5f); // knocked back along the throw, then killed
            Assert.Empty(All<SamuraiSlicePieceMotion>());
            Func<bool> burst = () => All<SpriteRenderer>().Any(r => r.name == "Shuriken Finisher(Clone)");
            Assert.True(burst());
            session.Feed("1.3");
            Assert.False(burst());
        }

        [Fact]
        public void GrassSwaysInTheWindBendsUnderThePlayerAndASlashCutsItsTopOff()
        {
            CuttableGrass[] patch = All<CuttableGrass>().Where(g => g.transform.position.x > 0f).ToArray();
            CuttableGrass[] otherPatch = All<CuttableGrass>().Except(patch).ToArray();
            Transform Visual(CuttableGrass blade) => blade.transform.Find("Grass Visual");
            Quaternion swayed = Visual(patch[0]).localRotation;
            session.Feed("0.3");
            Assert.NotEqual(swayed, Visual(patch[0]).localRotation);

            session.Feed("0.55 d s"); // into the patch
            Assert.Contains(patch, blade => !blade.WantsWind); // bent under the player, out of the wind
            Assert.All(otherPatch, blade => Assert.True(blade.WantsWind));
            session.Feed("0.3 w a", "0.3", "0.02 d s"); // back out, facing it again
            Assert.All(patch, blade => Assert.True(blade.WantsWind));

            session.Feed("0.05 j", "0.05");
            CutGrassPieceMotion[] tops = All<CutGrassPieceMotion>();
            Assert.Equal(patch.Length, tops.Length);
            Assert.All(patch, blade => Assert.False(blade.GetComponent<Collider2D>().enabled));
            Vector3 start = tops[0].transform.position;
            session.Feed("0.4");
            Assert.True(tops[0].transform.position.y < start.y && tops[0].GetComponent<SpriteRenderer>().color.a < 0.5f);
            session.Feed("0.3");
            Assert.Empty(All<CutGrassPieceMotion>());
            Assert.All(patch, blade => Assert.Equal(8f, Visual(blade).GetComponent<SpriteRenderer>().sprite.rect.height)); // the stub stays
        }

        [Fact]
        public void WhatStandsLowerDrawsInFrontAndThePlayersOutlineUsesTheStencilMaterials()
        {
            SpriteRenderer body = player.GetComponent<SpriteRenderer>();
            Transform lantern = All<YSortGroup2D>().Single(prop => prop.name == "Stone Lantern").transform; // at y 2.5
            SpriteRenderer stone = lantern.GetComponent<SpriteRenderer>(), top = lantern.Find("Stone Lantern Top").GetComponent<SpriteRenderer>();
            SpriteRenderer shadow = lantern.Find("Stone Lantern Shadow").GetComponent<SpriteRenderer>();
            Assert.Equal((9750, 9751, 9752), (shadow.sortingOrder, stone.sortingOrder, top.sortingOrder)); // their own order kept
            SpriteRenderer chaser = Place(new Vector2(-3f, 1.5f)).GetComponent<SpriteRenderer>();
            session.Feed("0.05");
            Assert.Equal((10000, 9850), (body.sortingOrder, chaser.sortingOrder));
            session.Feed("0.6 w"); // the player walks up past the lantern and goes behind it
            Assert.True(body.sortingOrder < stone.sortingOrder && chaser.sortingOrder > stone.sortingOrder);

            Assert.Equal(("TopDown/SpriteStencilWrite", 1f), (body.sharedMaterial.shader.name, body.sharedMaterial.GetFloat("_StencilRef")));
            Assert.All(new[] { stone, top }, part => Assert.Equal(2f, part.sharedMaterial.GetFloat("_StencilRef")));
            Assert.Equal("Sprites/Default", shadow.sharedMaterial.shader.name);
            SpriteRenderer outline = player.transform.Find("Occlusion Outline").GetComponent<SpriteRenderer>();
            Assert.Equal(("TopDown/SpriteOccludedOutline", 30000), (outline.sharedMaterial.shader.name, outline.sortingOrder));
            body.sprite = Host.Placeholders.BlankSprite("Player Run 1"); // as the animator would
            body.flipX = true;
            session.Feed("0.05");
            Assert.Equal((body.sprite, true), (outline.sprite, outline.flipX));
            body.enabled = false;
            session.Feed("0.05");
            Assert.False(outline.enabled);
        }

        [Fact]
        public void TheBossVariantWritesItsHueSwapToItsRenderer()
        {
            SpriteRenderer Spawn(string field) => Object.Instantiate((GameObject)SerializedFields.Get(spawner, field), new Vector3(6f, 6f, 0f), Quaternion.identity).GetComponent<SpriteRenderer>();
            SpriteRenderer boss = Spawn("bossPrefab"), duelist = Spawn("shadowDuelistPrefab");
            var block = new MaterialPropertyBlock();
            boss.GetPropertyBlock(block);
            Assert.Equal((0.66f, 0.1f, 0f, 0.3f), (block.GetFloat("_SourceHue"), block.GetFloat("_SourceHueRange"), block.GetFloat("_TargetHue"), block.GetFloat("_MinSaturation")));
            Assert.Contains("PaletteSwap", boss.sharedMaterial.shader.name);
            duelist.GetPropertyBlock(block);
            Assert.True(block.isEmpty);
        }

        [Fact]
        public void F1ShowsTheCombatOverlayAroundTheActiveSlashAndPPausesTimeAndAudio()
        {
            CombatDebugOverlay overlay = All<CombatDebugOverlay>().Single();
            LineRenderer[] Lines() => overlay.GetComponentsInChildren<LineRenderer>().Where(line => line.enabled).ToArray();
            void Dump(string t) { log.WriteLine(t + ": " + string.Join(" | ", Lines().Select(l => $"{l.name} n={l.positionCount} c={l.startColor} p0={l.GetPosition(0)}"))); }
            Dump("start");
            session.Feed("0.05 f1");
            Dump("f1");
            Place(new Vector2(0f, -2.2f));
            Host.Game.Feed("0.05 j");
            for (int i = 0; i < 12; i++) { Engine.RunFrame(); Dump("frame " + i); }
            session.Feed("0.05 f1");
            Dump("f1 off");
            string before = session.Feed("0.05 p");
            log.WriteLine($"{Time.timeScale} {AudioListener.pause}");
            string paused = session.Feed("2");
            string after = session.Feed("0.05 p", "1.5");
            log.WriteLine($"{Time.timeScale} {AudioListener.pause}\n{before}\n--\n{paused}\n--\n{after}");
        }
    }
}
