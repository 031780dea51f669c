using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>A melee attack that a parry cancels, pushing it away along <c>direction</c>.</summary>
    public interface IParryableAttack
    {
        /// <summary>
        /// The implementation owns cancelling the attack and pushing it along direction.
        /// </summary>
        void Parry(Vector2 direction);
    }
}
