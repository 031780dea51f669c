/*
 * Carries a pool key and a pooled flag for a spawned effect.
 */
using UnityEngine;

namespace TopDown.Combat
{
    public class PooledVfxHandle : MonoBehaviour
    {
        public int PoolKey { get; set; }
        public bool IsPooled { get; set; }
    }
}
