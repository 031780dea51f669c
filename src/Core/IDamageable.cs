namespace TopDown.Core
{
    /// <summary>Anything a hit can damage: actors, turrets, grass. The receiver decides what one hit does.</summary>
    public interface IDamageable
    {
        /// <summary>
        /// One call is one hit; what that hit does is up to the implementer.
        /// </summary>
        void TakeHit();
    }
}
