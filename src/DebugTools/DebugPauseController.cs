/*
 * The keyboard key, and the gamepad Start button when enabled, are polled each frame, and any
 * press flips the static IsPaused through SetPaused. SetPaused also records whether this instance
 * now holds the pause, so OnDisable only lifts a pause this component started.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.DebugTools
{
    // WHAT: freezes the game (time + optionally audio) for visual combat feedback tuning.
    // HOW:  zeroes Time.timeScale, which stops every scaled-time motion, and restores
    //       resumeTimeScale when unpausing or when this component is disabled while it holds the pause.
    public class DebugPauseController : MonoBehaviour
    {
        [Header("Keys")]
        [SerializeField] private Key keyboardPauseKey = Key.P;
        [SerializeField] private bool useGamepadStart = true;

        [Header("Options")]
        [Tooltip("Time scale restored when unpausing.")]
        [SerializeField] private float resumeTimeScale = 1f;
        [Tooltip("Also pause audio so the tuning session is silent while frozen.")]
        [SerializeField] private bool pauseAudio = true;

        public static bool IsPaused { get; private set; }

        private bool pausedByThis;

        private void OnDisable()
        {
            if (pausedByThis)
            {
                SetPaused(false);
            }
        }

        private void Update()
        {
            if (WasTogglePressed())
            {
                // The toggle reads the shared static flag, so a pause started by another instance
                // is lifted here.
                SetPaused(!IsPaused);
            }
        }

        private bool WasTogglePressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard[keyboardPauseKey].wasPressedThisFrame)
            {
                return true;
            }

            Gamepad gamepad = Gamepad.current;
            if (useGamepadStart && gamepad != null && gamepad.startButton.wasPressedThisFrame)
            {
                return true;
            }

            return false;
        }

        private void SetPaused(bool paused)
        {
            IsPaused = paused;
            pausedByThis = paused;
            // Resuming never restores a zero scale: for example, a resumeTimeScale of 0 resumes at
            // 0.0001.
            Time.timeScale = paused ? 0f : Mathf.Max(0.0001f, resumeTimeScale);
            if (pauseAudio)
            {
                // When pauseAudio is false, AudioListener.pause is left untouched in both
                // directions.
                AudioListener.pause = paused;
            }
        }
    }
}
