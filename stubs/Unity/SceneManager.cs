// Stand-in for the Unity engine: scenes in the build settings, loaded at the end of the frame.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        private static readonly List<(string name, Action build)> buildSettings = new List<(string, Action)>();
        private static Scene active = new Scene { name = string.Empty, buildIndex = -1 };
        private static int pendingIndex = -1;

        /// <summary>The host's build settings: scene names in build order, each with the code that builds its objects.</summary>
        public static void SetBuildSettings(params (string name, Action build)[] scenes)
        {
            buildSettings.Clear();
            buildSettings.AddRange(scenes);
            active = new Scene { name = string.Empty, buildIndex = -1 };
            pendingIndex = -1;
        }

        public static Scene GetActiveScene() => active;

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= buildSettings.Count)
            {
                Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded because it is not in the build settings.");
                return;
            }
            pendingIndex = sceneBuildIndex;
        }

        public static void LoadScene(string sceneName)
        {
            int index = buildSettings.FindIndex(s => s.name == sceneName);
            if (index < 0)
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            pendingIndex = index;
        }

        /// <summary>Called by the player loop at the end of a frame, and by the host to load the first scene.</summary>
        public static void ProcessPendingLoad()
        {
            if (pendingIndex < 0) return;
            int index = pendingIndex;
            pendingIndex = -1;
            Engine.UnloadScene();
            active = new Scene { name = buildSettings[index].name, buildIndex = index };
            Time.MarkLevelLoad();
            Engine.Out.WriteLine("scene " + active.name);
            Engine.BeginLoading();
            try
            {
                buildSettings[index].build();
            }
            finally
            {
                Engine.EndLoading();
            }
        }
    }
}
