using System;
using System.IO;

namespace Host
{
    /// <summary>
    /// The start: `dotnet run --project host [-- --prefs FILE]`, then key lines on standard input
    /// (`[seconds] [key ...]`, `look`, `quit`).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string prefs = Environment.GetEnvironmentVariable("RONIN_PREFS")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ronin-survivors", "PlayerPrefs.txt");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--prefs") prefs = args[i + 1];
            }

            Game.Boot(prefs, Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && Game.Feed(line))
            {
            }
            Game.Shutdown();
            return 0;
        }
    }
}
