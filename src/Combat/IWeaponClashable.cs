using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// A weapon whose blade can meet another one. Registered with <see cref="WeaponClashGuard"/> while
    /// its attack window is open; a clash ends the attack and knocks its owner back.
    /// </summary>
    public interface IWeaponClashable
    {
        bool CanWeaponClash { get; }
        WeaponClashTeam ClashTeam { get; }
        Transform ClashRoot { get; }
        Collider2D ClashCollider { get; }
        /// <summary>
        /// knockbackDirection is where this weapon's owner is pushed. The implementation ends its
        /// own attack.
        /// </summary>
        void ResolveWeaponClash(Vector2 knockbackDirection);
    }
}
