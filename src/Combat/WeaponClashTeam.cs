namespace TopDown.Combat
{
    /// <summary>Side a weapon fights for; weapons of the same side never clash, Neutral clashes with both.</summary>
    public enum WeaponClashTeam
    {
        Neutral,
        Player,
        Enemy
    }
}
