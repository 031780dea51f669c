using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace TopDown.Loc
{
    /// <summary>
    /// Gives the game's TMP text a Cyrillic fallback without needing any external font asset.
    ///
    /// Why: the project's font assets are Latin-only and contain no Cyrillic glyphs, so
    /// Russian text would render as boxes.
    ///
    /// So: build one runtime dynamic-OS font for Cyrillic and register it via
    /// TMP_Settings.fallbackFontAssets, so TMP text can resolve Russian codepoints through it.
    ///
    /// Pure runtime — no assets to import or save. Installed once, whatever the active language.
    /// </summary>
    public static class CyrillicFontFallback
    {
        // Candidate OS fonts with Cyrillic coverage. If none resolves we just log a warning
        // and leave the fallback list untouched.
        private static readonly string[] OsFontCandidates =
        {
            "Segoe UI",
            "Arial",
            "Tahoma",
            "Verdana",
            "Liberation Sans",
            "DejaVu Sans",
            "Noto Sans",
        };

        private static bool installed;

        /// <summary>Called automatically by Unity before the first scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Install()
        {
            // The flag is set before the try, so a failed setup is not retried on later calls.
            if (installed)
            {
                return;
            }
            installed = true;

            try
            {
                // Pass the full ordered candidate list in one call rather than a single
                // hardcoded name.
                Font osFont = Font.CreateDynamicFontFromOSFont(OsFontCandidates, 32);
                if (osFont == null)
                {
                    Debug.LogWarning("[Localization] No OS font found for the Cyrillic fallback; Russian glyphs may not render.");
                    return;
                }

                // The asset is dynamic, so glyphs are pulled from the OS font as TMP first meets
                // them rather than being baked ahead of time.
                TMP_FontAsset cyrillicFontAsset = TMP_FontAsset.CreateFontAsset(osFont);
                if (cyrillicFontAsset == null)
                {
                    Debug.LogWarning("[Localization] Failed to create the Cyrillic fallback font asset.");
                    return;
                }
                cyrillicFontAsset.name = "Cyrillic OS Fallback (runtime)";
                // DontSave keeps this runtime-only object out of any asset operations entirely.
                cyrillicFontAsset.hideFlags = HideFlags.DontSave;

                // This is TMP's shared settings list, edited in place, so every text that resolves
                // through the global fallbacks picks up the new asset.
                List<TMP_FontAsset> fallbacks = TMP_Settings.fallbackFontAssets;
                if (fallbacks == null)
                {
                    Debug.LogWarning("[Localization] TMP_Settings.fallbackFontAssets is null; cannot register the Cyrillic fallback.");
                    return;
                }
                // Guarding against duplicates keeps the fallback chain from listing the same asset
                // twice if this list is ever added to again.
                if (!fallbacks.Contains(cyrillicFontAsset))
                {
                    fallbacks.Add(cyrillicFontAsset);
                }
            }
            catch (Exception e)
            {
                // Runtime fallback must never break the game — log and move on.
                Debug.LogWarning("[Localization] Cyrillic fallback setup failed: " + e.Message);
            }
        }
    }
}
