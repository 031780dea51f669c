/*
 * Checks the arena's visual systems and debug tools by playing them through SampleScene: pooled
 * blood effects and decals, sprite slicing on death, boss after-images and a severed arm, grass,
 * y-sorting, the stencil outline, the boss palette swap, play-area clamping, the F1 overlay and P
 * pause. Many tests read or write private serialized fields through SerializedFields or Set, so
 * limits such as the decal cap can be shrunk enough to test. All<T> returns only active objects,
 * because FindObjectsByType leaves out inactive ones by default. That is why pooled effects that
 * were switched off stop appearing in its results.
 */
using System;
using System.Linq;
using TopDown.Combat;
using TopDown.Core;
using TopDown.DebugTools;
using TopDown.Enemies;
using TopDown.Environment;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace TopDown.Tests
{
    /// <summary>The arena's effects, grass, sorting, outline, palette, play area and debug tools, played through SampleScene.</summary>
    public class EffectsTests : IDisposable
    {
        private readonly Arena arena = new Arena();
        private readonly GameObject player;

        public EffectsTests() => player = arena.Player;

        public void Dispose() => arena.Dispose();

        private static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>
        /// Places a chaser (pool prefab 0) that stays where it is put unless chasing is true.
        /// </summary>
        private EnemyHealth Chaser(Vector2 offset, bool chasing = false)
        {
            GameObject chaser = arena.Place(arena.PoolPrefab(0), offset);
            chaser.GetComponent<EnemySimpleChase>().enabled = chasing;
            return chaser.GetComponent<EnemyHealth>();
        }

        [Fact]
        public void HitsPlayPooledBloodSplatsAndLayDecalsThatDryFadeAndStayUnderTheCap()
        {
            Chaser(new Vector2(0f, -2.2f));
            arena.Feed("0.05 j", "0.05");
            // Single also confirms that the slash's one hit spawned exactly one active splat.
            SpriteSheetVfx splat = All<SpriteSheetVfx>().Single();
            Assert.Equal("VfxPool", splat.transform.parent.name);
            // The "look" command's output must list the splat under its VfxPool path.
            Assert.Contains($"look VfxPool/{splat.name} (", arena.Feed("look"));
            BloodGroundDecal[] first = All<BloodGroundDecal>();
            Assert.InRange(first.Length, 3, 5); // the stain and its spray of drops
            SpriteRenderer stain = first[0].GetComponent<SpriteRenderer>();
            Color fresh = stain.color;
            arena.Feed("0.5");
            Assert.False(splat.gameObject.activeSelf); // its frames played, it went back to the pool
            Assert.True(stain.color.r < fresh.r && stain.color.g > fresh.g); // drying to brown

            // Shrinks the decal limits on the player: at most 2 decals at once, a fixed 2 s
            // lifetime and a 1 s fade. These values make the cap and expiry testable in a few
            // seconds.
            OneHitHealth health = player.GetComponent<OneHitHealth>()
                .Set("maxActiveGroundBloodDecals", 2).Set("groundBloodMinLifetime", 2f).Set("groundBloodMaxLifetime", 2f).Set("groundBloodFadeDuration", 1f);
            Chaser(new Vector2(0.6f, 0f), chasing: true);
            arena.Feed("0.2");
            Assert.Equal(2, health.CurrentLives);
            // The first splat went back to the pool inactive, so only the new hit's splat is
            // counted here.
            Assert.Single(All<SpriteSheetVfx>());
            BloodGroundDecal[] last = All<BloodGroundDecal>();
            // The cap of 2 holds: the new hit's decals replaced the earlier 3 to 5, leaving
            // exactly 2.
            Assert.Equal(2, last.Length);
            Assert.All(first, decal => Assert.True(decal == null)); // the oldest went first
            arena.Feed("1.5");
            Assert.All(last, decal => Assert.True(decal.GetComponent<SpriteRenderer>().color.a < fresh.a * 0.8f));
            arena.Feed("0.5");
            // With the lifetime fixed at 2 s, every decal is gone by about 2.2 s after it was laid
            // (0.2 + 1.5 + 0.5).
            Assert.Empty(All<BloodGroundDecal>());
        }

        [Fact]
        public void ASlashKillCutsTheBodyInTwoFadingHalvesAndAShurikenKillPlaysTheFinisher()
        {
            arena.Feed("0.1 w d", "0.2"); // facing up-right: the cut is diagonal
            EnemyHealth chaser = Chaser(new Vector2(1.8f, 1.8f));
            // Taking one health first makes the slash that follows a killing blow, which is what
            // starts the cut.
            chaser.ApplyDamage(1);
            arena.Feed("0.05 j", "0.05");
            Assert.True(chaser == null);
            SamuraiSlicePieceMotion[] halves = All<SamuraiSlicePieceMotion>();
            Assert.Equal(2, halves.Length);
            Texture2D upper = halves[0].GetComponent<SpriteRenderer>().sprite.texture, lower = halves[1].GetComponent<SpriteRenderer>().sprite.texture;
            // In the upper half, the top-left pixel (0, 31) is opaque and the bottom-right pixel
            // (31, 0) is clear. This shows a diagonal cut through a 32 by 32 texture. The lower
            // half is the mirror of it.
            Assert.Equal((1f, 0f), (upper.GetPixel(0, 31).a, upper.GetPixel(31, 0).a));
            Assert.Equal((0f, 1f), (lower.GetPixel(0, 31).a, lower.GetPixel(31, 0).a));
            arena.Feed("0.4");
            Assert.True(Vector3.Distance(halves[0].transform.position, halves[1].transform.position) > 0.3f);
            // Halfway through their fade, both halves must be partly see-through, with alpha
            // between 0.1 and 0.9. Another 0.5 s removes them.
            Assert.All(halves, half => Assert.InRange(half.GetComponent<SpriteRenderer>().color.a, 0.1f, 0.9f));
            arena.Feed("0.5");
            Assert.Empty(All<SamuraiSlicePieceMotion>());

            chaser = Chaser(new Vector2(2.2f, 2.2f));
            chaser.ApplyDamage(1);
            Vector3 start = chaser.transform.position, diedAt = start;
            // Records where the chaser was when it died. Its start point is also the fallback, so
            // a missed event leaves a distance of 0, which fails the range check.
            chaser.Died += dead => diedAt = dead.transform.position;
            arena.Feed("0.35 k");
            Assert.True(chaser == null);
            Assert.InRange(Vector3.Distance(start, diedAt), 0.4f, 0.5f); // knocked back along the throw, then killed
            Assert.Empty(All<SamuraiSlicePieceMotion>());
            // Checks for a live sprite named like the finisher prefab's clone. The check must hold
            // right after the kill and no longer hold 1.3 s later.
            Func<bool> burst = () => All<SpriteRenderer>().Any(r => r.name == "Shuriken Finisher(Clone)");
            Assert.True(burst());
            arena.Feed("1.3");
            Assert.False(burst());
        }

        [Fact]
        public void StraightCutsKeepTheBodysPivotAndTheHalvesOfAFlippedBodyPartOutward()
        {
            foreach (Vector2 cut in new[] { Vector2.down, Vector2.right }) // left from right, then bottom from top
            {
                EnemyHealth chaser = Chaser(new Vector2(3f, 0f));
                SpriteRenderer body = chaser.GetComponent<SpriteRenderer>();
                // Rebuilds the body sprite with its pivot at the bottom-left corner, so the test
                // can check that each half keeps that same pivot point.
                body.sprite = Sprite.Create(body.sprite.texture, body.sprite.rect, Vector2.zero, body.sprite.pixelsPerUnit); // pivot at a corner
                body.flipX = true; // facing left
                Vector3 at = body.transform.position;
                Assert.True(chaser.GetComponent<SamuraiSliceDeathEffect>().TryPlay(cut));
                SpriteRenderer[] halves = All<SamuraiSlicePieceMotion>().Select(half => half.GetComponent<SpriteRenderer>())
                    .OrderBy(half => half.sprite.rect.x + half.sprite.rect.y).ToArray();
                // Adding the pixel pivot to the rect position gives the texture origin. So every
                // half pivots on the same point as the body did.
                Assert.All(halves, half => Assert.Equal(Vector2.zero, half.sprite.rect.position + half.sprite.pivot));
                arena.Feed("0.4");
                // Because the body is flipped, the first half lands right of the body's position
                // and the second lands left of it.
                if (cut == Vector2.down) Assert.True(halves[0].transform.position.x > at.x && halves[1].transform.position.x < at.x); // the texture's left half is drawn on the right
                Object.Destroy(chaser.gameObject);
                // The 0.6 s wait lets this cut's halves fade out before the next pass counts
                // halves again.
                arena.Feed("0.6");
            }
        }

        [Fact]
        public void APooledEffectKeepsItsPrefabScaleAndASideOnEffectMirrorsUprightToTheLeft()
        {
            var bloodOnHit = (RandomOneShotVfx)SerializedFields.Get(player.GetComponent<OneHitHealth>(), "bloodOnHit");
            GameObject splat = ((GameObject[])SerializedFields.Get(bloodOnHit, "variants"))[0];
            splat.transform.localScale = new Vector3(2f, 2f, 1f);
            // A prefab scaled to 2 must come out of the pool at scale 2 as well.
            Assert.Equal(splat.transform.localScale, VfxPool.Spawn(splat, Vector3.zero, Quaternion.identity).transform.localScale);

            var dust = new RandomOneShotVfx().Set("variants", new[] { splat }).Set("alignToDirection", true).Set("mirrorHorizontallyForLeft", true);
            GameObject puff = dust.Play(Vector3.zero, Vector2.left);
            // A left-facing effect with mirroring on is flipped with scale x -1 instead of being
            // rotated 180°, so it stays upright with a z angle of 0.
            Assert.Equal((0f, -1f), (puff.transform.eulerAngles.z, puff.transform.localScale.x));
        }

        [Fact]
        public void AHitThatDoesNotKillNeitherCutsNorFinishesAndUnreadableOrStraightCutsStillSplitTheSprite()
        {
            arena.Feed("0.1 d", "0.2");
            EnemyHealth chaser = Chaser(new Vector2(2.2f, 0f));
            // The chaser starts with 2 health, so the shuriken leaves it at 1. A hit that does not
            // kill must neither cut the body nor play the finisher.
            arena.Feed("0.05 k", "0.3");
            Assert.Equal(1, chaser.CurrentHealth);
            Assert.DoesNotContain(All<SpriteRenderer>(), r => r.name == "Shuriken Finisher(Clone)");
            chaser.transform.position = player.transform.position + new Vector3(1.6f, 0f, 0f);
            chaser.GetComponent<SpriteRenderer>().sprite.texture.Apply(false, true); // no longer readable
            arena.Feed("0.05 j", "0.05");
            Rect[] halves = All<SamuraiSlicePieceMotion>().Select(half => half.GetComponent<SpriteRenderer>().sprite.rect).ToArray();
            // Facing right, the swing is horizontal, so the cut splits the unreadable 32 by 32
            // sprite into a bottom half and a top half, each 16 pixels high.
            Assert.Equal(new[] { new Rect(0f, 0f, 32f, 16f), new Rect(0f, 16f, 32f, 16f) }, halves); // a horizontal swing cuts across

            // The 0.9 s wait lets the earlier halves clear before the next checks count halves.
            arena.Feed("0.1 w d", "0.9");
            chaser = Chaser(new Vector2(1.8f, 1.8f));
            arena.Feed("0.05 j", "0.05");
            // This chaser starts at full health, so the first slash only wounds it and no halves
            // appear. After 0.5 s it is moved back in front of the player and the second slash
            // kills it.
            Assert.Equal(1, chaser.CurrentHealth);
            Assert.Empty(All<SamuraiSlicePieceMotion>());
            arena.Feed("0.5");
            chaser.transform.position = player.transform.position + new Vector3(1.8f, 1.8f, 0f);
            arena.Feed("0.05 j", "0.05");
            Texture2D upper = All<SamuraiSlicePieceMotion>()[0].GetComponent<SpriteRenderer>().sprite.texture;
            Assert.Equal((1f, 0f), (upper.GetPixel(0, 31).a, upper.GetPixel(31, 0).a)); // read back through a render texture
        }

        [Fact]
        public void TheBossLeavesFadingAfterImagesItsFlashesFollowItAndASeveredArmArcsBouncesDripsAndFades()
        {
            GameObject boss = arena.Place(arena.SpawnerPrefab("bossPrefab"), new Vector2(3f, 0f));
            EnemyHealth health = boss.GetComponent<EnemyHealth>();
            arena.Feed("0.02");
            health.ApplyCounterDamage(7, Vector2.right); // phase 2: its phase flash, then its special attacks
            // Single confirms that phase 2 began with exactly one flash attached to the boss.
            FollowTransformLifetime flash = All<FollowTransformLifetime>().Single();
            bool followed = true;
            Assert.True(arena.RunUntil(() =>
            {
                // Accumulates the check across all frames. Once the flash is destroyed, it counts
                // as followed.
                followed &= flash == null || flash.transform.position == boss.transform.position;
                return All<AfterImageGhost>().Length > 0;
            }, 10f));
            Assert.True(followed);
            AfterImageGhost ghost = All<AfterImageGhost>().First();
            SpriteRenderer image = ghost.GetComponent<SpriteRenderer>();
            float alpha = image.color.a;
            arena.Feed("0.15");
            Assert.True(image.color.a < alpha);
            arena.Feed("0.7");
            // After 0.85 s both the after-image and the phase flash must have faded out and been
            // destroyed.
            Assert.True(ghost == null && flash == null);

            // Brings the boss down to 1 health, which must cut off exactly one arm before the
            // final blow.
            health.ApplyCounterDamage(health.CurrentHealth - 1, Vector2.right);
            DismemberedPart arm = All<DismemberedPart>().Single();
            health.ApplyCounterDamage(1, Vector2.right); // the head flies too, and the boss stops fighting
            // Reads the arm's private height each frame. A step from above 0 to exactly 0 counts
            // as one landing, until the arm sets its private landed flag.
            float Height() => (float)SerializedFields.Get(arm, "height");
            float start = Height(), top = start, last = start;
            int landings = 0;
            bool dripped = false;
            Assert.True(arena.RunUntil(() =>
            {
                top = Mathf.Max(top, Height());
                landings += last > 0f && Height() == 0f ? 1 : 0;
                last = Height();
                dripped |= All<BloodTrailDroplet>().Length > 0;
                return (bool)SerializedFields.Get(arm, "landed");
            }, 3f));
            Assert.True(top > start + 0.3f && dripped);
            // The arm must land twice: the first landing, one bounce, then the landing where it
            // comes to rest.
            Assert.Equal(2, landings); // one bounce, then it rests
            Vector3 rest = arm.transform.position;
            // During 8.5 s at rest the arm must not move, its blood drops must all be gone, and it
            // must be only partly faded. Two more seconds destroy it.
            arena.Feed("8.5");
            Assert.Equal(rest, arm.transform.position);
            Assert.Empty(All<BloodTrailDroplet>());
            Assert.InRange(arm.GetComponent<SpriteRenderer>().color.a, 0.1f, 0.9f);
            arena.Feed("2");
            Assert.True(arm == null);
        }

        [Fact]
        public void GrassSwaysInTheWindBendsUnderThePlayerAndASlashCutsItsTopOff()
        {
            // Splits the scene's grass by x into the patch to the right, which the player will
            // walk into, and the rest, which serves as a control group.
            CuttableGrass[] patch = All<CuttableGrass>().Where(g => g.transform.position.x > 0f).ToArray();
            CuttableGrass[] otherPatch = All<CuttableGrass>().Except(patch).ToArray();
            Transform Visual(CuttableGrass blade) => blade.transform.Find("Grass Visual");
            Quaternion swayed = Visual(patch[0]).localRotation;
            arena.Feed("0.3");
            Assert.NotEqual(swayed, Visual(patch[0]).localRotation);

            arena.Feed("0.55 d s"); // into the patch
            // At least one blade in the patch, the one under the player, must leave the wind while
            // every blade elsewhere stays in it.
            Assert.Contains(patch, blade => !blade.WantsWind); // bent under the player, out of the wind
            Assert.All(otherPatch, blade => Assert.True(blade.WantsWind));
            // Walks back up-left and waits, then taps down-right so the player faces the patch
            // again without entering it.
            arena.Feed("0.3 w a", "0.3", "0.02 d s"); // back out, facing it again
            Assert.All(patch, blade => Assert.True(blade.WantsWind));

            arena.Feed("0.05 j", "0.05");
            CutGrassPieceMotion[] tops = All<CutGrassPieceMotion>();
            // One slash must cut every blade in the patch, leaving one falling top per blade and
            // turning each blade's collider off.
            Assert.Equal(patch.Length, tops.Length);
            Assert.All(patch, blade => Assert.False(blade.GetComponent<Collider2D>().enabled));
            Vector3 start = tops[0].transform.position;
            arena.Feed("0.4");
            Assert.True(tops[0].transform.position.y < start.y && tops[0].GetComponent<SpriteRenderer>().color.a < 0.5f);
            arena.Feed("0.3");
            Assert.Empty(All<CutGrassPieceMotion>());
            // Each blade keeps a stub visual 8 pixels high.
            Assert.All(patch, blade => Assert.Equal(8f, Visual(blade).GetComponent<SpriteRenderer>().sprite.rect.height)); // the stub stays
        }

        [Fact]
        public void WhatStandsLowerDrawsInFrontAndThePlayersOutlineUsesTheStencilMaterials()
        {
            SpriteRenderer body = player.GetComponent<SpriteRenderer>();
            Transform lantern = All<YSortGroup2D>().Single(prop => prop.name == "Stone Lantern").transform; // at y 2.5
            SpriteRenderer stone = lantern.GetComponent<SpriteRenderer>(), top = lantern.Find("Stone Lantern Top").GetComponent<SpriteRenderer>();
            SpriteRenderer shadow = lantern.Find("Stone Lantern Shadow").GetComponent<SpriteRenderer>();
            // The lantern's parts keep their order relative to each other: shadow, stone, then
            // top, at offsets 0, 1 and 2.
            Assert.Equal((9750, 9751, 9752), (shadow.sortingOrder, stone.sortingOrder, top.sortingOrder)); // their own order kept
            SpriteRenderer chaser = Chaser(new Vector2(-3f, 1.5f)).GetComponent<SpriteRenderer>();
            arena.Feed("0.05");
            // These orders fit 10000 minus 100 × y. The player at y 0 gets 10000, the chaser at y
            // 1.5 gets 9850, and the lantern at 2.5 starts at 9750.
            Assert.Equal((10000, 9850), (body.sortingOrder, chaser.sortingOrder));
            arena.Feed("0.6 w"); // the player walks up past the lantern and goes behind it
            // After walking upward the player is above the lantern and draws behind it, while the
            // chaser at y 1.5 still draws in front.
            Assert.True(body.sortingOrder < stone.sortingOrder && chaser.sortingOrder > stone.sortingOrder);

            // The player's material writes stencil reference 1. The lantern's stone and top use 2,
            // and the shadow keeps the default sprite shader.
            Assert.Equal(("TopDown/SpriteStencilWrite", 1f), (body.sharedMaterial.shader.name, body.sharedMaterial.GetFloat("_StencilRef")));
            Assert.All(new[] { stone, top }, part => Assert.Equal(2f, part.sharedMaterial.GetFloat("_StencilRef")));
            Assert.Equal("Sprites/Default", shadow.sharedMaterial.shader.name);
            SpriteRenderer outline = player.transform.Find("Occlusion Outline").GetComponent<SpriteRenderer>();
            // The outline child draws at order 30000, above all the y-sorted orders shown.
            Assert.Equal(("TopDown/SpriteOccludedOutline", 30000), (outline.sharedMaterial.shader.name, outline.sortingOrder));
            body.sprite = Host.Placeholders.BlankSprite("Player Run 1"); // as the animator would
            body.flipX = true;
            arena.Feed("0.05");
            // The outline copies the body's sprite and flip within a frame, hides when the body is
            // hidden, and goes away when the component is destroyed.
            Assert.Equal((body.sprite, true), (outline.sprite, outline.flipX));
            body.enabled = false;
            arena.Feed("0.05");
            Assert.False(outline.enabled);
            Object.Destroy(player.GetComponent<OccludedOutline>()); // removing the component removes the outline
            arena.Feed("0.05");
            Assert.Null(player.transform.Find("Occlusion Outline"));
        }

        [Fact]
        public void TheBossVariantWritesItsHueSwapToItsRenderer()
        {
            SpriteRenderer Spawn(string field) => arena.Place(arena.SpawnerPrefab(field), new Vector2(6f, 6f)).GetComponent<SpriteRenderer>();
            SpriteRenderer boss = Spawn("bossPrefab"), duelist = Spawn("shadowDuelistPrefab");
            var block = new MaterialPropertyBlock();
            boss.GetPropertyBlock(block);
            // Only the boss writes hue-swap values to its renderer's property block. The duelist's
            // block must stay empty.
            Assert.Equal((0.66f, 0.1f, 0f, 0.3f), (block.GetFloat("_SourceHue"), block.GetFloat("_SourceHueRange"), block.GetFloat("_TargetHue"), block.GetFloat("_MinSaturation")));
            Assert.Contains("PaletteSwap", boss.sharedMaterial.shader.name);
            duelist.GetPropertyBlock(block);
            Assert.True(block.isEmpty);
        }

        [Fact]
        public void ThePlayAreaKeepsChasersAndTheShadowDuelistsDashInsideTheArena()
        {
            // The bounds span x from -14 to 14 and y from -9.5 to 9.5.
            Assert.Equal(new Rect(-14f, -9.5f, 28f, 19f), PlayArea.Bounds);
            // Running east for 1.64 s takes the player past the east wall.
            arena.Feed("1.64 d leftShift"); // out past the east wall
            Transform chaser = Chaser(new Vector2(-6f, 0f), chasing: true).transform;
            GameObject boss = arena.Place(arena.SpawnerPrefab("bossPrefab"), new Vector2(-2.6f, 0f));
            SpriteAfterImage dash = boss.GetComponent<SpriteAfterImage>();
            arena.Feed("0.02");
            boss.GetComponent<EnemyHealth>().ApplyCounterDamage(7, Vector2.right); // phase 2: its dashing specials
            float farthest = 0f;
            bool dashed = false;
            // Tracks the boss's largest x until one dash has started and finished emitting
            // after-images. Fails if that takes more than 6 s.
            Assert.True(arena.RunUntil(() =>
            {
                farthest = Mathf.Max(farthest, boss.transform.position.x);
                dashed |= dash.IsEmitting;
                return dashed && !dash.IsEmitting;
            }, 6f));
            Assert.Equal(13.5f, farthest, 3); // the wall less its inset, though it dashed at a player beyond it
            // Both enemies stop at 14 - 0.5 = 13.5, the wall less its inset, even while chasing a
            // player beyond it.
            Assert.Equal(13.5f, chaser.position.x, 3);
        }

        [Fact]
        public void AnInsetWiderThanTheArenaCollapsesOntoItsMiddleAndWithoutBoundsNothingIsClamped()
        {
            // With an inset of 10, x may range from -4 to 4, so 3 is kept. In y the range from 0.5
            // down to -0.5 is empty, so y collapses to the middle, 0.
            Assert.Equal(new Vector2(3f, 0f), PlayArea.Clamp(new Vector2(3f, 12f), 10f)); // 19 high: no room left in y
            PlayArea.Clear();
            Assert.Equal(new Vector2(30f, 12f), PlayArea.Clamp(new Vector2(30f, 12f), 0.5f));
            GameObject area = All<PlayAreaBounds>().Single().gameObject;
            // Deactivating and reactivating the PlayAreaBounds object restores the bounds after
            // Clear, so (30, 12) with an inset of 0.5 clamps to (13.5, 9).
            area.SetActive(false);
            area.SetActive(true);
            Assert.Equal(new Vector2(13.5f, 9f), PlayArea.Clamp(new Vector2(30f, 12f), 0.5f));
        }

        [Fact]
        public void F1ShowsTheCombatOverlayAroundTheDodgeCounterAndSlashHitboxesAndPPausesTheGame()
        {
            Transform overlay = All<CombatDebugOverlay>().Single().transform;
            LineRenderer[] Lines() => overlay.GetComponentsInChildren<LineRenderer>().Where(line => line.enabled).ToArray();
            Assert.Empty(Lines());
            arena.Feed("0.05 f1");
            Assert.Equal(new[] { 40, 4 }, Lines().Select(line => line.positionCount)); // the counter's ghost ring, the dodge hurtbox
            Chaser(new Vector2(0f, -2.2f));
            arena.Feed("0.05 j", "0.02");
            // The slash's outline in the overlay must match its clash collider's bounds. The check
            // compares the leftmost and topmost corners.
            Bounds box = SlashHitbox.ActiveHitboxes.Single().ClashCollider.bounds;
            LineRenderer slash = Lines().Last();
            Assert.Equal(new Color(0.4f, 1f, 0.4f, 0.95f), slash.startColor);
            Vector3[] corners = Enumerable.Range(0, slash.positionCount).Select(slash.GetPosition).ToArray();
            Assert.Equal(box.min.x, corners.Min(c => c.x), 3);
            Assert.Equal(box.max.y, corners.Max(c => c.y), 3);
            arena.Feed("0.05 f1");
            Assert.Empty(Lines());

            // The spawner is switched on so the objective text updates.
            arena.Spawner.gameObject.SetActive(true); // its clock drives the boss countdown
            Assert.Contains("ui Objective Text: Boss:", arena.Feed("1.1"));
            arena.Feed("0.05 p");
            Assert.Equal((0f, true), (Time.timeScale, AudioListener.pause));
            // While paused, the objective text gets no update for 2 s. After unpausing, it updates
            // again within 1.1 s.
            Assert.DoesNotContain("Objective Text", arena.Feed("2"));
            arena.Feed("0.05 p");
            Assert.Equal((1f, false), (Time.timeScale, AudioListener.pause));
            Assert.Contains("ui Objective Text: Boss:", arena.Feed("1.1"));
            arena.Feed("0.05 p");
            overlay.gameObject.SetActive(false); // the tools go while they hold the pause
            // Disabling the overlay while it holds the pause must give back time scale 1 and
            // unpause audio.
            Assert.Equal((1f, false), (Time.timeScale, AudioListener.pause));
        }
    }
}
