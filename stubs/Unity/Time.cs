// Stand-in for the Unity engine: the frame clock (no wall clock; each frame is 1/60 s unscaled).
namespace UnityEngine
{
    public static class Time
    {
        private static double scaledTime;
        private static double unscaledClock;
        private static double fixedClock;
        private static double levelLoadTime;
        private static float frameDelta;
        private static float unscaledFrameDelta;
        private static bool inFixedStep;
        private static float scale = 1f;

        public static float time => (float)(inFixedStep ? fixedClock : scaledTime);
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float unscaledDeltaTime => unscaledFrameDelta;
        public static float unscaledTime => (float)unscaledClock;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeSinceLevelLoad => (float)(scaledTime - levelLoadTime);
        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get => scale;
            set => scale = value < 0f ? 0f : value;
        }

        internal static void ResetClock()
        {
            scaledTime = unscaledClock = fixedClock = levelLoadTime = 0;
            frameDelta = unscaledFrameDelta = 0f;
            frameCount = 0;
            scale = 1f;
            fixedDeltaTime = 0.02f;
            inFixedStep = false;
        }

        internal static void BeginFrame(float unscaled)
        {
            frameCount++;
            unscaledFrameDelta = unscaled;
            unscaledClock += unscaled;
            // There is no maximumDeltaTime cap here, so the scaled delta is the passed value times
            // the scale. In Unity, deltaTime is capped at Time.maximumDeltaTime.
            frameDelta = unscaled * scale;
            scaledTime += frameDelta;
        }

        internal static void BeginFixedStep()
        {
            fixedClock += fixedDeltaTime;
            inFixedStep = true;
        }

        internal static void EndFixedStep() => inFixedStep = false;

        internal static void MarkLevelLoad() => levelLoadTime = scaledTime;
    }
}
