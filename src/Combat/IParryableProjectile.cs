using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>A projectile that a parry sends back along <c>direction</c>, now hitting <c>newHittableLayers</c>.</summary>
    public interface IParryableProjectile
    {
        /// <summary>
        /// direction is the new travel direction, and newHittableLayers are the layers it hits
        /// afterwards.
        /// </summary>
        void Deflect(Vector2 direction, LayerMask newHittableLayers);
    }
}
