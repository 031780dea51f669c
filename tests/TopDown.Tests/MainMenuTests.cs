/*
 * Drives the main menu through a Session seeded with prefs text, feeding it steps of seconds with
 * an optional key and matching the printed ui and scene lines. The tests cover the start screen,
 * moving the selection, buying Extra Life in the shop, the scores view, the language cycle kept in
 * the prefs file, and quitting.
 */
using System.IO;
using TMPro;
using TopDown.Progression;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    public class MainMenuTests
    {
        [Fact]
        public void StartShowsTitleSoulsAndButtons()
        {
            using var session = new Session("int meta.souls=7\n");
            session.Feed("0.1");
            Assert.Contains("scene MainMenu", session.Output);
            Assert.Contains("ui Title: RONIN SURVIVORS", session.Output);
            Assert.Contains("ui Souls: Souls: 7", session.Output);
            foreach (string label in new[] { "Play", "Shop", "Scores", "Quit" })
            {
                Assert.Contains(": " + label + "\n", session.Output);
            }
        }

        [Fact]
        public void NavigationMovesTheSelectionAndPlayLoadsTheArena()
        {
            using var session = new Session();
            // The moves go Play, Shop, Scores, Shop, Play, one step per press, so space ends on
            // Play and loads the arena.
            session.Feed("0.3", "0.1 s", "0.1 downArrow", "0.1 w", "0.1 upArrow"); // each move seen, none taken for a held repeat
            string shown = session.Feed("0.1 space");
            Assert.Contains("scene SampleScene", shown);
        }

        [Fact]
        public void ShopSpendsSoulsOnlyWhenThePlayerHasEnoughAndStopsAtTheMaximum()
        {
            using var session = new Session("int meta.souls=50\n");
            // Down once and enter opens the shop, where Extra Life is priced at 25 while none has
            // been bought.
            string shop = session.Feed("0.3 s", "0.1 enter");
            Assert.Contains("Extra Life +1   [25 souls]   (x0)", shop);

            // The purchase takes 50 souls to 25 and raises the next price to 45.
            string bought = session.Feed("0.1 enter");
            Assert.Equal(25, MetaProgress.Souls);
            Assert.Equal(1, MetaProgress.ExtraLivesPurchased);
            Assert.Contains("ui Souls: Souls: 25", bought);
            Assert.Contains("Extra Life +1   [45 souls]   (x1)", bought);

            // 25 souls are short of 45, so this press changes nothing.
            session.Feed("0.1 enter");
            Assert.Equal(25, MetaProgress.Souls);
            Assert.Equal(1, MetaProgress.ExtraLivesPurchased);

            // With ample souls, twelve presses go past the cap; purchases stop at 10 and the label
            // reads MAX.
            MetaProgress.AddSouls(10000);
            for (int i = 0; i < 12; i++)
            {
                session.Feed("0.1 enter");
            }
            Assert.Equal(10, MetaProgress.ExtraLivesPurchased);
            Assert.Contains("Extra Life (MAX 10)", session.Output);

            string back = session.Feed("0.1 s", "0.1 enter");
            Assert.Contains("ui Title: RONIN SURVIVORS", back);
        }

        [Fact]
        public void ScoresViewListsTheStoredEntriesInOrderAndEscapeReturns()
        {
            using var session = new Session();
            // Scores submitted in reverse order are still listed highest first.
            HighScoreStore.Submit("BOB", 300);
            HighScoreStore.Submit("ANN", 900);
            // Two downs reach Scores.
            string shown = session.Feed("0.3 s", "0.1 s", "0.1 enter");
            Assert.Contains("ui LeaderboardTitle: HIGH SCORES", shown);
            Assert.Contains("ui Rank_1: 1\nui Name_1: ANN\nui Score_1: 900\nui Rank_2: 2\nui Name_2: BOB\nui Score_2: 300", shown);

            // Escape returns to the main menu, whose fourth label is Quit.
            string back = session.Feed("0.1 escape");
            Assert.Contains("ui Label_3: Quit", back);
        }

        [Fact]
        public void LanguageCyclesThroughAllLabelsAndIsKeptForTheNextStart()
        {
            string prefs;
            using (var session = new Session())
            {
                // The prefs path is kept so a second session can load the same file.
                prefs = session.PrefsPath;
                Assert.Contains(TMP_Settings.fallbackFontAssets, f => f.name == "Cyrillic OS Fallback (runtime)");
                // Each l press moves English, Spanish, Russian, English; the fourth press leaves
                // Spanish chosen when the session ends.
                string spanish = session.Feed("0.1 l");
                Assert.Contains("ui Label_0: Jugar", spanish);
                Assert.Contains("ui Souls: Almas: 0", spanish);
                Assert.Contains("ui LanguageLabel: Idioma: Español", spanish);
                Assert.Contains("ui Label_3: Выход", session.Feed("0.1 l"));
                Assert.Contains("ui Label_0: Play", session.Feed("0.1 l"));
                session.Feed("0.1 l");
            }
            using (var again = new Session(prefsPath: prefs))
            {
                Assert.Contains("ui Label_0: Jugar", again.Feed("0.1"));
            }
            // The prefs file outlives both sessions, so it is removed here.
            File.Delete(prefs);
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            using var session = new Session();
            // Three downs reach Quit.
            session.Feed("0.3 s", "0.1 s", "0.1 s", "0.1 enter");
            Assert.True(Application.quitRequested);
        }
    }
}
