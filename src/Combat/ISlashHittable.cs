using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Something a sword slash reacts to without taking damage (grass, props). <see cref="SlashHitbox"/>
    /// calls it first and plays its impact feedback only when <see cref="ShouldEmitSlashFeedback"/> is true.
    /// </summary>
    public interface ISlashHittable
    {
        /// <summary>
        /// Read after each hit. False suppresses SlashHitbox's impact feedback, but OnSlashHit is
        /// still called.
        /// </summary>
        bool ShouldEmitSlashFeedback { get; }
        void OnSlashHit(Vector2 slashDirection, Vector2 hitPoint);
    }
}
