// Stand-in for the Unity engine: Debug logging, Application and PlayerPrefs (kept in one file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Engine.Out.WriteLine(message);
        /// <summary>
        /// The context object is dropped here; in Unity it links the Console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Engine.Out.WriteLine("warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Engine.Out.WriteLine("error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
    }

    public static class Application
    {
        /// <summary>
        /// This is always true in this stub, while Unity gives false in the Editor outside Play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>Set by Quit; the host ends when it sees it.</summary>
        public static bool quitRequested { get; internal set; }

        public static void Quit() => quitRequested = true;

        internal static void Reset() => quitRequested = false;
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private static string filePath;

        /// <summary>The file that holds the prefs (set by the host); setting it loads that file.</summary>
        public static string FilePath
        {
            get => filePath;
            set
            {
                filePath = value;
                values.Clear();
                // With no path, or no file there yet, the prefs start empty and stay only in
                // memory until Save runs with a path. Unity keeps them in its own per-platform
                // storage.
                if (filePath == null || !File.Exists(filePath)) return;
                foreach (string line in File.ReadAllLines(filePath))
                {
                    string[] typeAndRest = line.Split(' ', 2);
                    int eq = typeAndRest.Length == 2 ? typeAndRest[1].IndexOf('=') : -1;
                    if (eq <= 0) continue;
                    string key = typeAndRest[1].Substring(0, eq).Trim();
                    string raw = typeAndRest[1].Substring(eq + 1).Trim();
                    switch (typeAndRest[0])
                    {
                        case "int": values[key] = int.Parse(raw, CultureInfo.InvariantCulture); break;
                        case "float": values[key] = float.Parse(raw, CultureInfo.InvariantCulture); break;
                        case "string": values[key] = raw; break;
                    }
                }
            }
        }

        public static bool HasKey(string key) => values.ContainsKey(key);
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => values[key] = value;

        /// <summary>Writes the prefs to the file, one `type key=value` line each.</summary>
        public static void Save()
        {
            if (filePath == null) return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(dir);
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, object> pair in values)
            {
                string type = pair.Value is int ? "int" : pair.Value is float ? "float" : "string";
                lines.Add($"{type} {pair.Key}={Convert.ToString(pair.Value, CultureInfo.InvariantCulture)}");
            }
            File.WriteAllLines(filePath, lines);
        }
    }
}
