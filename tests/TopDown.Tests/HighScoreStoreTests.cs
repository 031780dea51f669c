/*
 * Checks the leaderboard's ranking through its static API, starting from an empty board: higher
 * scores rank first and an equal score goes below older ones.
 */
using TopDown.Progression;
using Xunit;

namespace TopDown.Tests
{
    public class HighScoreStoreTests
    {
        [Fact]
        public void SubmitRanksBestFirstKeepsOlderTiesAheadAndDropsPastCapacity()
        {
            using var session = new Session();
            Assert.False(HighScoreStore.Qualifies(0));
            Assert.Equal(1, HighScoreStore.Submit("AAA", 100));
            Assert.Equal(1, HighScoreStore.Submit("BBB", 200));
            Assert.Equal(3, HighScoreStore.Submit("CCC", 100));
            for (int i = 0; i < 7; i++)
            {
                HighScoreStore.Submit("FIL", 150);
            }
            // Ten entries now fill it with 100 lowest, so a tie no longer qualifies, while 101
            // ranks ninth and pushes CCC off.
            Assert.False(HighScoreStore.Qualifies(100));
            Assert.Equal(0, HighScoreStore.Submit("LOW", 100));
            Assert.Equal(9, HighScoreStore.Submit("TOP", 101));
            Assert.Equal(HighScoreStore.Capacity, HighScoreStore.Entries.Count);
            Assert.Equal("BBB", HighScoreStore.Entries[0].Initials);
            Assert.Equal("AAA", HighScoreStore.Entries[9].Initials);
        }
    }
}
