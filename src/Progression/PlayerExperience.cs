using System;
using UnityEngine;

namespace TopDown.Progression
{
    /// <summary>
    /// Run-level experience of the player, fed by soul pickups. Each level needs more XP than the last
    /// (base + growth per level reached); XP past a threshold carries into the next level, so one large
    /// gain can cross several levels, raising <see cref="LeveledUp"/> once for each.
    /// </summary>
    public class PlayerExperience : MonoBehaviour
    {
        [Header("Level Curve")]
        [Tooltip("XP needed to go from level 1 to level 2.")]
        [SerializeField, Min(1)] private int baseXpToLevel = 5;
        [Tooltip("Extra XP needed for each level after the first.")]
        [SerializeField, Min(1)] private int xpGrowthPerLevel = 3;

        private int level = 1;
        private int currentXp;

        public event Action<PlayerExperience> ExperienceChanged;
        public event Action<PlayerExperience, int> LeveledUp;

        public int Level => level;
        public float NormalizedXp => Mathf.Clamp01((float)currentXp / XpToNextLevel);
        /// <summary>
        /// XP needed is base + (level - 1) * growth. With the defaults, levels 1, 2 and 3 need 5, 8
        /// and 11. The Max(1) guards keep NormalizedXp from dividing by zero.
        /// </summary>
        private int XpToNextLevel => Mathf.Max(1, baseXpToLevel + (level - 1) * Mathf.Max(1, xpGrowthPerLevel));

        public void AddExperience(int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            currentXp += amount;

            // From level 1 with 0 XP, a gain of 14 goes 14 -> 9 (level 2), then 9 -> 1 (level 3).
            // 1 < 11 stops, so LeveledUp fires for 2 and 3.
            while (currentXp >= XpToNextLevel)
            {
                // The threshold is read before level++, so it is the cost of the level being left.
                currentXp -= XpToNextLevel;
                level++;
                LeveledUp?.Invoke(this, level);
            }

            // This fires once after all level-ups, not once per level.
            ExperienceChanged?.Invoke(this);
        }
    }
}
