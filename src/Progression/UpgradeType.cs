namespace TopDown.Progression
{
    /// <summary>Effect of an upgrade card; <see cref="PlayerUpgrades"/> applies it to the player.</summary>
    public enum UpgradeType
    {
        /// <summary>
        /// Values are implicit 0 to 11 and Unity serializes enums by number, so inserting or
        /// reordering entries remaps saved fields.
        /// </summary>
        ExtraLife,
        Heal,
        MoveSpeed,
        ParryWindow,
        DodgeWindow,
        DodgeCooldown,
        SoulMagnet,
        Determination,
        CounterBurningGround,
        ParryRiposte,
        CounterChain,
        SlowMoMaster
    }
}
