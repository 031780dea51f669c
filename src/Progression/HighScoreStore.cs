using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Progression
{
    /// <summary>
    /// Top-N high-score table of 3-letter initials and scores, kept in PlayerPrefs.
    /// Entries are ordered best first; on a tie the older entry keeps the higher rank.
    /// </summary>
    public static class HighScoreStore
    {
        /// <summary>How many entries the table keeps.</summary>
        public const int Capacity = 10;

        /// <summary>
        /// Each rank i from 0 to Capacity - 1 has its own name key and score key, and the count key
        /// says how many are valid.
        /// </summary>
        private const string CountKey = "highscores.count";
        private const string NameKeyFormat = "highscores.{0}.name";
        private const string ScoreKeyFormat = "highscores.{0}.score";

        public readonly struct Entry
        {
            public readonly string Initials;
            public readonly int Score;

            public Entry(string initials, int score)
            {
                Initials = initials;
                Score = score;
            }
        }

        /// <summary>The stored entries, best first.</summary>
        public static List<Entry> Entries
        {
            get
            {
                var entries = new List<Entry>();
                // The count is capped at Capacity. A missing slot reads as "---" with a score of
                // 0.
                int count = Mathf.Min(PlayerPrefs.GetInt(CountKey, 0), Capacity);
                for (int i = 0; i < count; i++)
                {
                    entries.Add(new Entry(
                        PlayerPrefs.GetString(string.Format(NameKeyFormat, i), "---"),
                        PlayerPrefs.GetInt(string.Format(ScoreKeyFormat, i), 0)));
                }
                return entries;
            }
        }

        /// <summary>True when the score would earn a place in the table.</summary>
        public static bool Qualifies(int score)
        {
            // Zero and negative scores never place.
            if (score <= 0)
            {
                return false;
            }
            List<Entry> entries = Entries;
            // A full table must be strictly beaten at the bottom, so tying the last entry does not
            // place.
            return entries.Count < Capacity || score > entries[entries.Count - 1].Score;
        }

        /// <summary>Stores the score and returns its 1-based rank, or 0 when it does not place.</summary>
        public static int Submit(string initials, int score)
        {
            if (!Qualifies(score))
            {
                return 0;
            }

            List<Entry> entries = Entries;
            int index = 0;
            // Using >= moves past equal scores, so older ties keep the higher rank. For scores 50,
            // 40, 40, a new 40 goes in at index 3, which is rank 4.
            while (index < entries.Count && entries[index].Score >= score)
            {
                index++;
            }
            entries.Insert(index, new Entry(initials, score));
            // Insertion adds exactly one entry, so dropping the last one restores Capacity.
            if (entries.Count > Capacity)
            {
                entries.RemoveAt(entries.Count - 1);
            }

            // Every slot is rewritten because the insert shifts each entry below it down one rank.
            for (int i = 0; i < entries.Count; i++)
            {
                PlayerPrefs.SetString(string.Format(NameKeyFormat, i), entries[i].Initials);
                PlayerPrefs.SetInt(string.Format(ScoreKeyFormat, i), entries[i].Score);
            }
            PlayerPrefs.SetInt(CountKey, entries.Count);
            PlayerPrefs.Save();
            return index + 1;
        }
    }
}
