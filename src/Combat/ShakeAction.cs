namespace TopDown.Combat
{
    /// <summary>
    /// Gameplay moments that raise hit-stop, screen shake or slow motion through <see cref="CombatImpactFeedback"/>;
    /// each can be toggled or tuned per action in HitStopAndCameraShake2D.
    /// </summary>
    public enum ShakeAction
    {
        /// <summary>
        /// Stored in ShakeEntry rows as the enum's integer, so reordering or inserting members
        /// remaps existing tuning.
        /// </summary>
        PlayerSliceHit,
        PlayerPerfectParry,
        PlayerCounterKill,
        PlayerWitchTime,
        WeaponClash,
        EnemyShurikenHit,
        EnemyUnblockableHit,
        EnemyReactiveParry,
        EnemySpecialTell,
        EnemyParriedVulnerable,
        EnemyPhaseChange,
        MinibossDashTell
    }
}
