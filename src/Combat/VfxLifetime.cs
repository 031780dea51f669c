/*
 * Counts down a duration set by Begin, then returns the object to VfxPool if it came from there or
 * destroys it otherwise.
 */
using UnityEngine;
namespace TopDown.Combat
{
    /// <summary>Plays a particle system or VFX instance for a duration, then destroys or returns it to the VFX pool.</summary>
    public class VfxLifetime : MonoBehaviour
    {
        [SerializeField] private bool useUnscaledTime = true;
        [SerializeField] private float lifetime;
        private PooledVfxHandle poolHandle;
        private float remaining;
        private bool running;

        public void Begin(float seconds)
        {
            lifetime = seconds;
            remaining = Mathf.Max(0f, seconds);
            running = remaining > 0f;
            // The handle is looked up here, so VfxPool.Spawn must add it before Begin runs; a
            // duration of zero or less leaves running false, and this component then never
            // releases the object.
            TryGetComponent(out poolHandle);
        }

        private void Update()
        {
            if (!running)
                return;

            remaining -= useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            if (remaining > 0f)
                return;

            running = false;
            if (poolHandle != null && poolHandle.IsPooled)
                VfxPool.Despawn(poolHandle);
            else
                Destroy(gameObject);
        }
    }
}
