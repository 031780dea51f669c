using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Host
{
    /// <summary>Unity's part: build settings, the start of play, and frames driven by key lines.</summary>
    public static class Game
    {
        public static readonly Assembly Scripts = typeof(TopDown.UI.MainMenuController).Assembly;

        private static bool lastLineHeldKeys;

        /// <summary>Starts play as Unity does: fresh statics, the load hooks, then scene 0.</summary>
        public static void Boot(string prefsPath, TextWriter output)
        {
            Engine.Out = output;
            Engine.Reset();
            lastLineHeldKeys = false;
            UnityEngine.Random.InitState(UnityEngine.Random.DefaultSeed);
            PlayerPrefs.FilePath = prefsPath;
            Engine.ReloadStatics(Scripts);
            SceneManager.SetBuildSettings(("MainMenu", MainMenuScene.Build), ("SampleScene", SampleScene.Build));
            Engine.RunInitializeHooks(Scripts, RuntimeInitializeLoadType.SubsystemRegistration);
            Engine.RunInitializeHooks(Scripts, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadScene(0);
            SceneManager.ProcessPendingLoad();
            Engine.RunInitializeHooks(Scripts, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Runs one input line; false once the program should end.</summary>
        public static bool Feed(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return !Application.quitRequested;
            if (words[0] == "quit") return false;
            if (words[0] == "look")
            {
                Look();
                return true;
            }

            int first = 0;
            float seconds = 0.1f;
            if (float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                seconds = parsed;
                first = 1;
            }
            Key[] keys = new Key[words.Length - first];
            for (int i = first; i < words.Length; i++)
            {
                if (!Enum.TryParse(words[i], true, out keys[i - first]))
                {
                    Engine.Out.WriteLine($"unknown key '{words[i]}'");
                    return true;
                }
            }
            if (lastLineHeldKeys && keys.Length > 0)
            {
                Engine.RunFrame(); // the game sees the last line's keys let go before the next ones go down
            }
            for (int i = 0; i < keys.Length; i++)
            {
                if (i > 0) Engine.RunFrame(); // in the order written, one frame apart
                Keyboard.current.SetKey(keys[i], true);
            }
            Engine.Run(seconds - Math.Max(0, keys.Length - 1) * Engine.FrameTime);
            foreach (Key key in keys) Keyboard.current.SetKey(key, false);
            lastLineHeldKeys = keys.Length > 0;
            return !Application.quitRequested;
        }

        /// <summary>The stand-in renderer's picture: each active sprite that no ancestor's sprite holds, by its path from the root and position.</summary>
        public static void Look()
        {
            foreach (SpriteRenderer renderer in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
            {
                if (!renderer.enabled || ShowsSprite(renderer.transform.parent)) continue;
                string path = renderer.name;
                for (Transform t = renderer.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                Vector3 p = renderer.transform.position;
                Engine.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "look {0} ({1:0.00}, {2:0.00})", path, p.x, p.y));
            }
        }

        /// <summary>Whether the transform or one of its ancestors shows a sprite, into which a child's sprite folds.</summary>
        private static bool ShowsSprite(Transform transform)
        {
            for (; transform != null; transform = transform.parent)
            {
                SpriteRenderer renderer = transform.GetComponent<SpriteRenderer>();
                if (renderer != null && renderer.enabled) return true;
            }
            return false;
        }

        public static void Shutdown() => PlayerPrefs.Save();
    }
}
