using System;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TopDown.Tests
{
    /// <summary>One run of the game through the host, with a fresh PlayerPrefs file and captured output.</summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Output is kept so Feed can return only what its own lines printed.
        /// </summary>
        private readonly StringWriter output = new StringWriter();

        /// <summary>
        /// Game is static, so the assembly runs tests one at a time.
        /// </summary>
        public Session(string prefs = null, string prefsPath = null)
        {
            // Each session gets a new prefs file, so souls, lives and scores never leak between
            // tests.
            PrefsPath = prefsPath ?? Path.Combine(Path.GetTempPath(), "ronin-prefs-" + Guid.NewGuid().ToString("N") + ".txt");
            if (prefs != null)
            {
                File.WriteAllText(PrefsPath, prefs);
            }
            Game.Boot(PrefsPath, output);
        }

        public string PrefsPath { get; }

        public string Output => output.ToString();

        /// <summary>Feeds key lines and returns what they printed.</summary>
        public string Feed(params string[] lines)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                Game.Feed(line);
            }
            return output.ToString().Substring(start);
        }

        public void Dispose()
        {
            Game.Shutdown();
        }
    }
}
