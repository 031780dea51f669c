/*
 * Keeps one stack of inactive instances per source prefab, keyed by the prefab's instance ID.
 * Spawn pops a reusable instance, or instantiates a new one and tags it with a PooledVfxHandle,
 * then parents it under a shared root and activates it. Despawn deactivates the instance and
 * pushes it back onto the stack named by its PoolKey.
 */
using System.Collections.Generic;
using UnityEngine;
namespace TopDown.Combat
{
    /// <summary>
    /// Reuses short-lived hit/slam/particle effects so melee combat does not allocate and destroy
    /// GameObjects every swing. Works with existing team prefabs without requiring prefab edits.
    /// </summary>
    public static class VfxPool
    {
        private static readonly Dictionary<int, Stack<PooledVfxHandle>> pools = new Dictionary<int, Stack<PooledVfxHandle>>();
        private static Transform root;

        /// <summary>
        /// Runs before the first scene loads and empties the static pools and root, since statics
        /// can outlive a play session when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            pools.Clear();
            root = null;
        }

        public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null)
                return null;

            int key = prefab.GetInstanceID();
            if (!pools.TryGetValue(key, out Stack<PooledVfxHandle> stack))
            {
                stack = new Stack<PooledVfxHandle>();
                pools[key] = stack;
            }

            PooledVfxHandle handle = null;
            while (stack.Count > 0)
            {
                PooledVfxHandle candidate = stack.Pop();
                // Entries whose objects were destroyed while pooled compare equal to null under
                // Unity's object equality and are discarded here.
                if (candidate != null)
                {
                    handle = candidate;
                    break;
                }
            }

            if (handle == null)
            {
                GameObject instance = Object.Instantiate(prefab);
                if (!instance.TryGetComponent(out handle))
                    handle = instance.AddComponent<PooledVfxHandle>();
                handle.PoolKey = key;
                handle.IsPooled = true;
            }

            Transform t = handle.transform;
            // Passing false keeps local values, but the world position and rotation are then set
            // explicitly and the scale is reset to the prefab's, undoing whatever the last use
            // left.
            t.SetParent(EnsureRoot(), false);
            t.SetPositionAndRotation(position, rotation);
            t.localScale = prefab.transform.localScale;
            handle.gameObject.SetActive(true);
            return handle.gameObject;
        }

        public static void Despawn(PooledVfxHandle handle)
        {
            if (handle == null)
                return;

            handle.gameObject.SetActive(false);
            handle.transform.SetParent(EnsureRoot(), false);

            if (!pools.TryGetValue(handle.PoolKey, out Stack<PooledVfxHandle> stack))
            {
                stack = new Stack<PooledVfxHandle>();
                pools[handle.PoolKey] = stack;
            }

            stack.Push(handle);
        }

        private static Transform EnsureRoot()
        {
            if (root == null)
            {
                GameObject go = new GameObject("VfxPool");
                root = go.transform;
            }
            return root;
        }
    }
}
