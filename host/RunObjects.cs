/*
 * Builds the run's long-lived objects once the player and the spawner exist: two seal objectives
 * under one root that share a single rune-pillar prefab, then the XP bar, the upgrade-reward
 * controller and the game-over controller. Each is a new GameObject whose component is wired with
 * chained Set calls. Build looks up PlayerExperience, PlayerUpgrades and OneHitHealth on the
 * player with GetComponent, so the player must already carry them. SampleScene.Build calls this
 * last, after the spawner is configured.
 */
using TopDown.Core;
using TopDown.Progression;
using TopDown.Spawning;
using TopDown.UI;
using UnityEngine;
using UnityEngine.StandIn;
using static Host.Placeholders;

namespace Host
{
    /// <summary>The run's objects of SampleScene: objectives with their seals, the XP bar, upgrade cards and the game-over screen.</summary>
    public static class RunObjects
    {
        public static void Build(GameObject player, WaveSpawner spawner)
        {
            // One prefab is built here and handed to both seals, so they reference the same pillar
            // template.
            GameObject pillar = RunePillarPrefab();
            GameObject objectives = new GameObject("Arena Objectives");
            // The seals sit at (-6, 3) and (6, -3), mirror images through the origin where the
            // player is placed.
            ArenaSealObjective[] seals =
            {
                Seal(objectives.transform, "Seal West", new Vector3(-6f, 3f, 0f), pillar),
                Seal(objectives.transform, "Seal East", new Vector3(6f, -3f, 0f), pillar),
            };
            // The controller gets both seals and the spawner; its playerLayers mask holds the
            // player layer only.
            objectives.AddComponent<ArenaObjectiveController>()
                .Set("waveSpawner", spawner)
                .Set("playerTransform", player.transform)
                .Set("sealObjectives", seals)
                .Set("playerLayers", Mask(PlayerLayer));

            new GameObject("Experience Bar").AddComponent<ExperienceBarHud>()
                .Set("experience", player.GetComponent<PlayerExperience>());

            // Reward and game-over controllers read the same OneHitHealth component from the
            // player.
            new GameObject("Upgrade Rewards").AddComponent<UpgradeRewardController>()
                .Set("waveSpawner", spawner)
                .Set("playerUpgrades", player.GetComponent<PlayerUpgrades>())
                .Set("playerHealth", player.GetComponent<OneHitHealth>())
                .Set("playerExperience", player.GetComponent<PlayerExperience>());

            new GameObject("Game Over").AddComponent<GameOverController>()
                .Set("playerHealth", player.GetComponent<OneHitHealth>());
        }

        /// <summary>A seal zone with the anchors its code looks for: the rune pillar's and the VFX's.</summary>
        private static ArenaSealObjective Seal(Transform parent, string name, Vector3 position, GameObject pillar)
        {
            GameObject seal = new GameObject(name);
            seal.transform.SetParent(parent, false);
            seal.transform.position = position;
            // The pillar anchor is stored on the seal, 1.35 units above the seal's centre.
            Transform pillarAnchor = new GameObject("Rune Pillar Anchor").transform;
            pillarAnchor.SetParent(seal.transform, false);
            pillarAnchor.localPosition = new Vector3(0f, 1.35f, 0f);
            // The VFX anchor is not passed to any Set; it exists only as a named child at the
            // seal's own position.
            new GameObject("VFX Anchor").transform.SetParent(seal.transform, false);
            return seal.AddComponent<ArenaSealObjective>()
                .Set("sealId", name)
                .Set("runePillarPrefab", pillar)
                .Set("runePillarAnchor", pillarAnchor);
        }

        /// <summary>A stone pillar with a "Glow" child: RunePillarProgressView lays its fill over the glow.</summary>
        private static GameObject RunePillarPrefab()
        {
            GameObject prefab = Engine.CreatePrefab("Rune Pillar");
            AddSprite(prefab, "Rune Pillar", 10);
            GameObject glow = new GameObject("Glow");
            glow.transform.SetParent(prefab.transform, false);
            // The glow gets 11 against the pillar's 10.
            AddSprite(glow, "Rune Pillar Glow", 11);
            // The view is added after the Glow child exists under the prefab root.
            prefab.AddComponent<RunePillarProgressView>();
            return prefab;
        }
    }
}
