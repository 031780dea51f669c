using System;
using UnityEngine;

namespace TopDown.Progression
{
    /// <summary>
    /// Persistent meta progression shared by every run: the soul bank and the shop purchases.
    ///   - Static, no MonoBehaviour: values live in PlayerPrefs, the same way Localization keeps
    ///     the chosen language, so they survive scene and app restarts.
    ///   - Souls are banked by SoulPickup during a run and spent in the main menu's shop.
    /// </summary>
    public static class MetaProgress
    {
        private const string SoulsKey = "meta.souls";
        private const string ExtraLivesKey = "meta.extra_lives";

        /// <summary>Fires whenever the soul bank changes, after it has been persisted.</summary>
        public static event Action SoulsChanged;

        /// <summary>Souls currently banked.</summary>
        public static int Souls => PlayerPrefs.GetInt(SoulsKey, 0);

        /// <summary>Extra lives bought in the shop; each run starts with this many more lives.</summary>
        public static int ExtraLivesPurchased => PlayerPrefs.GetInt(ExtraLivesKey, 0);

        /// <summary>Banks souls collected during a run.</summary>
        public static void AddSouls(int amount)
        {
            // Zero or negative gains are ignored and fire no event.
            if (amount <= 0)
            {
                return;
            }
            SetSouls(Souls + amount);
        }

        /// <summary>Spends souls if the bank holds enough; otherwise spends nothing and returns false.</summary>
        public static bool TrySpendSouls(int amount)
        {
            // Negative spends are refused. A zero spend succeeds and still saves and fires
            // SoulsChanged.
            if (amount < 0 || Souls < amount)
            {
                return false;
            }
            SetSouls(Souls - amount);
            return true;
        }

        /// <summary>Records one more extra life bought in the shop.</summary>
        public static void IncrementExtraLives()
        {
            // Only counts the purchase and does not spend souls itself.
            PlayerPrefs.SetInt(ExtraLivesKey, ExtraLivesPurchased + 1);
            PlayerPrefs.Save();
        }

        private static void SetSouls(int value)
        {
            // The value is written and saved before SoulsChanged fires, so a listener reading
            // Souls sees the new total.
            PlayerPrefs.SetInt(SoulsKey, value);
            PlayerPrefs.Save();
            SoulsChanged?.Invoke();
        }
    }
}
