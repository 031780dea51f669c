namespace TopDown.Core
{
    /// <summary>Tells whether an actor is moving on its own (not locked, not knocked back), e.g. for footsteps.</summary>
    public interface IMovementStateProvider
    {
        /// <summary>
        /// False while the actor is locked or knocked back, even if it moves.
        /// </summary>
        bool IsActivelyMoving { get; }
    }
}
