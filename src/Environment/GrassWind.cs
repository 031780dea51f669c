namespace TopDown.Environment
{
    /// <summary>Global wind settings read by every <see cref="CuttableGrass"/> blade; 1 leaves each blade's own tuning.</summary>
    public static class GrassWind
    {
        /// <summary>Scales how fast the grass sways.</summary>
        public static float SpeedMultiplier { get; set; } = 1f;

        /// <summary>Scales how far the grass sways.</summary>
        public static float StrengthMultiplier { get; set; } = 1f;
    }
}
