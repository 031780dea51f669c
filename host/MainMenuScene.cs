using TopDown.UI;
using UnityEngine;

namespace Host
{
    /// <summary>Scene 0, MainMenu: a camera and the menu, which builds its own UI.</summary>
    public static class MainMenuScene
    {
        public static void Build()
        {
            SampleScene.CreateCamera();
            new GameObject("Main Menu").AddComponent<MainMenuController>();
        }
    }
}
