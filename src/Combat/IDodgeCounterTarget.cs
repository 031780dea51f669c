namespace TopDown.Combat
{
    /// <summary>Marks an enemy that the player's perfect-dodge counter may pick as its target.</summary>
    public interface IDodgeCounterTarget
    {
    }
}
