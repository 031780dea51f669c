// Stand-in for TextMesh Pro: text components, font assets and fallbacks, and the console text renderer.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Font : Object
    {
        /// <summary>Returns a font named after the first candidate; nothing is rasterised here.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            fontnames == null || fontnames.Length == 0 ? null : new Font { name = fontnames[0] };
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            // Only the source font and name are kept here; TextMesh Pro's CreateFontAsset also
            // builds the asset's atlas texture and material.
            TMP_FontAsset asset = CreateInstance<TMP_FontAsset>();
            asset.sourceFontFile = font;
            asset.name = font.name;
            return asset;
        }
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public class TMP_Text : Graphic
    {
        private static readonly List<TMP_Text> all = new List<TMP_Text>();
        [System.NonSerialized] private string shown;

        public TMP_Text() => all.Add(this);

        public string text { get; set; } = string.Empty;
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;

        /// <summary>The stand-in renderer: prints each text whose value changed while it is shown, as `ui NAME: TEXT`.</summary>
        internal static void RenderAll()
        {
            for (int i = 0; i < all.Count; i++)
            {
                TMP_Text t = all[i];
                if (t.destroyed)
                {
                    all.RemoveAt(i--);
                    continue;
                }
                if (!t.isActiveAndEnabled)
                {
                    t.shown = null;
                    continue;
                }
                if (t.shown != t.text)
                {
                    t.shown = t.text;
                    Engine.Out.WriteLine($"ui {t.gameObject.name}: {t.text}");
                }
            }
        }

        internal static void Clear() => all.Clear();
    }

    public class TextMeshProUGUI : TMP_Text { }
}
