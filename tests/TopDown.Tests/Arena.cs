using System;
using TopDown.Enemies;
using TopDown.Spawning;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace TopDown.Tests
{
    /// <summary>SampleScene entered from the menu, with the spawner stopped and its enemies cleared, so a test places the enemies it needs.</summary>
    public sealed class Arena : IDisposable
    {
        public readonly Session Session = new Session();
        public readonly GameObject Player;
        public readonly WaveSpawner Spawner;

        /// <summary>
        /// Deactivates the spawner before the sweep so that nothing spawns once the sweep is done.
        /// Destroy only takes effect at the end of a frame, so the last 0.05 s lets the destroyed
        /// enemies go before a test places its own.
        /// </summary>
        public Arena()
        {
            Session.Feed("0.1 enter", "0.05");
            Spawner = Object.FindFirstObjectByType<WaveSpawner>();
            Spawner.gameObject.SetActive(false);
            foreach (EnemyHealth enemy in Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None))
            {
                Object.Destroy(enemy.gameObject);
            }
            Player = GameObject.FindGameObjectWithTag("Player");
            Session.Feed("0.05");
        }

        public void Dispose() => Session.Dispose();

        public string Feed(params string[] lines) => Session.Feed(lines);

        /// <summary>The prefab of the spawner's weighted pool entry (0 chaser, 1 swordsman, 2 turret, 3 ghost shooter, 4 shadow squad duelist).</summary>
        public GameObject PoolPrefab(int index) =>
            (GameObject)SerializedFields.Get(((Array)SerializedFields.Get(Spawner, "enemyPool")).GetValue(index), "prefab");

        /// <summary>The prefab a spawner field holds (minibossPrefab, shadowDuelistPrefab, bossPrefab).</summary>
        public GameObject SpawnerPrefab(string field) => (GameObject)SerializedFields.Get(Spawner, field);

        /// <summary>
        /// The 2D offset becomes a Vector3 with z 0, so the placed enemy keeps the player's z.
        /// </summary>
        public GameObject Place(GameObject prefab, Vector2 offsetFromPlayer) =>
            Object.Instantiate(prefab, Player.transform.position + (Vector3)offsetFromPlayer, Quaternion.identity);

        /// <summary>Runs frames until the condition holds (true) or the time runs out (false).</summary>
        public bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            // Frames run at 60 per second, so 0.5 s allows 30 frames. The condition is checked
            // before each frame and once more after the last, so even 0 seconds checks it once.
            for (int i = 0; i < Mathf.RoundToInt(maxSeconds * 60f); i++)
            {
                if (condition()) return true;
                Engine.RunFrame();
            }
            return condition();
        }
    }
}
