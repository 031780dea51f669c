using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Environment
{
    /// <summary>
    /// Drives the idle wind sway of every registered <see cref="CuttableGrass"/> from one update loop instead of
    /// one per blade. A hidden runtime object is created on the first registration to tick the blades that
    /// want wind, sharing one slow gust phase so the whole field breathes together.
    /// </summary>
    public static class GrassWindManager
    {
        // Radians per second of the shared gust swell: about one slow swell every 12 seconds.
        private const float GustSpeed = 0.5f;

        private static readonly List<CuttableGrass> Blades = new List<CuttableGrass>();
        private static GrassWindDriver driver;

        public static void Register(CuttableGrass grass)
        {
            // Null and already-registered blades are ignored, so a blade is never ticked twice in
            // one frame.
            if (grass == null || Blades.Contains(grass))
            {
                return;
            }

            Blades.Add(grass);

            // The driver is created once, on the first registration, and every later registration
            // reuses it.
            if (driver == null)
            {
                var driverObject = new GameObject("Grass Wind Manager");
                // Hidden from the hierarchy and never saved with a scene.
                driverObject.hideFlags = HideFlags.HideAndDontSave;
                driver = driverObject.AddComponent<GrassWindDriver>();
            }
        }

        public static void Unregister(CuttableGrass grass)
        {
            Blades.Remove(grass);
        }

        private static void Tick()
        {
            float time = Time.time;
            float gustPhase = time * GustSpeed;

            // Walking backwards lets RemoveAt drop a destroyed blade without skipping the one
            // after it.
            for (int i = Blades.Count - 1; i >= 0; i--)
            {
                CuttableGrass grass = Blades[i];
                // Unity's null check is also true for blades that were destroyed without
                // unregistering.
                if (grass == null)
                {
                    Blades.RemoveAt(i);
                    continue;
                }

                if (grass.WantsWind)
                {
                    grass.TickWind(time, gustPhase);
                }
            }
        }

        private class GrassWindDriver : MonoBehaviour
        {
            private void Update()
            {
                Tick();
            }
        }
    }
}
