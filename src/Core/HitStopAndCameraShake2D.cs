/*
 * Turns combat feedback requests raised through CombatImpactFeedback into hit-stop, camera shake,
 * a screen flash and slow motion. OnEnable subscribes to the Requested and SlowMoRequested events
 * and installs ResolveShake and IsSlowMoEnabled as the ShakeResolvers delegates, so per-action
 * entries from the inspector list can disable an action or override its durations and magnitude.
 * Each feedback request starts the flash first, then restarts a single coroutine that holds the
 * reduced time scale and shakes until both durations run out. A separate slow-mo coroutine ramps
 * the time scale and sets slowMoActive, which keeps the hit-stop from touching Time.timeScale
 * while it runs. All timers count unscaled time so they keep running while time is slowed, and
 * OnDisable stops every routine and restores time scale, camera and flash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TopDown.Combat;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.Core
{
    /// <summary>
    /// Reusable combat feedback presenter.
    /// - Hit-stop lowers Time.timeScale (clamped to a safe minimum) for a short duration, then restores it.
    /// - If a CinemachineImpulseSource is assigned, screen shake is emitted through the impulse pipeline
    ///   so the camera keeps following during the freeze. Otherwise falls back to direct camera offset
    ///   that still runs during the hit-stop because it is driven by unscaled delta time.
    /// Every feedback can be disabled independently in the inspector without removing this component.
    /// </summary>
    public class HitStopAndCameraShake2D : MonoBehaviour
    {
        /// <summary>
        /// enableHitStop also gates slow motion in OnSlowMoRequested; the flags are read when a
        /// request arrives, so changing them does not stop feedback that is already running.
        /// </summary>
        [Header("Toggles")]
        [SerializeField] private bool enableHitStop = true;
        [SerializeField] private bool enableCameraShake = true;
        [SerializeField] private bool enableScreenFlash = true;

        [Header("References")]
        [SerializeField] private Transform cameraTarget;
        /// <summary>
        /// Looked up on this GameObject in Awake when left empty; with none found, shake falls back
        /// to offsetting cameraTarget.
        /// </summary>
        [SerializeField] private CinemachineImpulseSource impulseSource;

        [Header("Screen Flash")]
        [SerializeField] private int screenFlashSortingOrder = 500;

        [Header("Cinemachine Shake")]
        [SerializeField] private bool preferCinemachineImpulse = true;
        /// <summary>
        /// Scales the impulse velocity; e.g. magnitude 0.3 with multiplier 2 emits a velocity of
        /// length 0.6 in a random direction.
        /// </summary>
        [SerializeField] private float impulseForceMultiplier = 1f;

        [Header("Safety")]
        [SerializeField] private float minimumHitStopTimeScale = 0.01f;

        [Header("Per-Action Toggles")]
        [Tooltip("Each entry can enable/disable the shake/hit-stop for a specific ShakeAction, and optionally override its magnitude, duration, or hit-stop duration. Actions without an entry here remain enabled with the call site's defaults. Use the context menu \"Populate All Actions\" to fill this list with every available ShakeAction.")]
        [SerializeField] private List<ShakeEntry> shakeEntries = new List<ShakeEntry>();

        /// <summary>
        /// Handles kept so a new request can stop the previous routine and so teardown can stop all
        /// three; each routine clears its own handle when it finishes.
        /// </summary>
        private Coroutine feedbackRoutine;
        private Coroutine screenFlashRoutine;
        private Coroutine slowMoRoutine;
        private Image screenFlashImage;
        /// <summary>
        /// Origin the fallback shake offsets from; hasCachedOrigin blocks a restore before any
        /// position was captured.
        /// </summary>
        private Vector3 originalLocalPosition;
        private bool hasCachedOrigin;
        /// <summary>
        /// True while cameraTarget sits at a shaken offset; ApplyShake re-caches the origin only
        /// when this is false, so consecutive frames jitter around the same point instead of
        /// drifting.
        /// </summary>
        private bool isManualShakeActive;
        /// <summary>
        /// True for the life of SlowMoRoutine; while set, the hit-stop routine leaves
        /// Time.timeScale alone so it neither overrides the ramp nor resets time to 1.
        /// </summary>
        private bool slowMoActive;
        private float baseFixedDeltaTime;
        /// <summary>
        /// Built from shakeEntries; a duplicate action keeps the last entry in list order.
        /// </summary>
        private Dictionary<ShakeAction, ShakeEntry> shakeMap;

        private void Awake()
        {
            // Captured before any time scale change so every restore returns physics to the
            // project's step.
            baseFixedDeltaTime = Time.fixedDeltaTime;

            if (cameraTarget == null)
            {
                cameraTarget = transform;
            }

            if (impulseSource == null)
            {
                TryGetComponent(out impulseSource);
            }

            CacheCameraOrigin();
            BuildShakeMap();
        }

        private void OnEnable()
        {
            CombatImpactFeedback.Requested += OnFeedbackRequested;
            CombatImpactFeedback.SlowMoRequested += OnSlowMoRequested;
            // Plain assignment makes this instance the only resolver; a later-enabled instance
            // replaces it.
            ShakeResolvers.ShakeResolver = ResolveShake;
            ShakeResolvers.SlowMoResolver = IsSlowMoEnabled;
        }

        private void OnDisable()
        {
            CombatImpactFeedback.Requested -= OnFeedbackRequested;
            CombatImpactFeedback.SlowMoRequested -= OnSlowMoRequested;

            // Cleared only if still pointing at this instance, so disabling an older instance does
            // not remove a newer one's resolver.
            if (ShakeResolvers.ShakeResolver == ResolveShake)
            {
                ShakeResolvers.ShakeResolver = null;
            }

            if (ShakeResolvers.SlowMoResolver == IsSlowMoEnabled)
            {
                ShakeResolvers.SlowMoResolver = null;
            }

            // Routines are stopped before restoring so none of them can re-apply a slowed scale or
            // shaken offset on a later frame.
            StopFeedbackRoutine();
            StopScreenFlashRoutine();
            StopSlowMoRoutine();
            RestoreTimeScale();
            RestoreCameraPosition();
            HideScreenFlash();
        }

        private void OnDestroy()
        {
            CombatImpactFeedback.Requested -= OnFeedbackRequested;
            CombatImpactFeedback.SlowMoRequested -= OnSlowMoRequested;
            StopFeedbackRoutine();
            StopScreenFlashRoutine();
            StopSlowMoRoutine();
            RestoreTimeScale();
            RestoreCameraPosition();
        }

        private void OnValidate()
        {
            // Rebuilds only in play mode so inspector edits to shakeEntries take effect live;
            // outside play mode the map is built in Awake.
            if (!Application.isPlaying)
            {
                return;
            }

            BuildShakeMap();
        }

        private void BuildShakeMap()
        {
            shakeMap = new Dictionary<ShakeAction, ShakeEntry>();
            if (shakeEntries == null)
            {
                return;
            }

            foreach (var entry in shakeEntries)
            {
                shakeMap[entry.action] = entry;
            }
        }

        /// <summary>
        /// Returns whether the action may play plus the request to use: unknown actions pass
        /// through unchanged, a disabled entry returns false, and an enabled entry replaces
        /// hit-stop duration, shake duration and magnitude only where its override is above zero.
        /// E.g. shakeMagnitudeOverride 0 with a default magnitude of 0.2 keeps 0.2, while 0.5
        /// yields 0.5. Time scale and flash settings always come from defaults.
        /// </summary>
        private (bool, CombatImpactFeedback.Request) ResolveShake(ShakeAction action, CombatImpactFeedback.Request defaults)
        {
            if (shakeMap == null)
            {
                BuildShakeMap();
            }

            if (shakeMap == null || !shakeMap.TryGetValue(action, out var entry))
            {
                return (true, defaults);
            }

            if (!entry.enabled)
            {
                return (false, defaults);
            }

            var resolved = new CombatImpactFeedback.Request(
                entry.hitStopDurationOverride > 0f ? entry.hitStopDurationOverride : defaults.HitStopDuration,
                defaults.HitStopTimeScale,
                entry.shakeDurationOverride > 0f ? entry.shakeDurationOverride : defaults.ShakeDuration,
                entry.shakeMagnitudeOverride > 0f ? entry.shakeMagnitudeOverride : defaults.ShakeMagnitude,
                defaults.ScreenFlashDuration,
                defaults.ScreenFlashAlpha,
                defaults.ScreenFlashColor
            );

            return (true, resolved);
        }

        /// <summary>
        /// Slow motion is allowed unless the action has an entry that is disabled; the entry's
        /// overrides play no part here.
        /// </summary>
        private bool IsSlowMoEnabled(ShakeAction action)
        {
            if (shakeMap == null)
            {
                BuildShakeMap();
            }

            if (shakeMap == null || !shakeMap.TryGetValue(action, out var entry))
            {
                return true;
            }

            return entry.enabled;
        }

        /// <summary>
        /// Replaces the whole list with one enabled entry per ShakeAction value, discarding any
        /// overrides; Reset calls it so a newly added component starts with every action listed.
        /// </summary>
        [ContextMenu("Populate All Actions")]
        public void PopulateAllActions()
        {
            shakeEntries = new List<ShakeEntry>();
            foreach (ShakeAction action in Enum.GetValues(typeof(ShakeAction)))
            {
                shakeEntries.Add(new ShakeEntry { action = action, enabled = true });
            }

            BuildShakeMap();
        }

        private void Reset()
        {
            PopulateAllActions();
        }

        private void OnFeedbackRequested(CombatImpactFeedback.Request request)
        {
            // Runs before the early return, so a request carrying only a flash still shows it.
            TryPlayScreenFlash(request);

            if (request.HitStopDuration <= 0f && request.ShakeDuration <= 0f)
            {
                return;
            }

            // The stopped coroutine never reaches its own cleanup, so time scale and camera are
            // reset here first; time scale is left alone while slow motion owns it.
            if (feedbackRoutine != null)
            {
                StopCoroutine(feedbackRoutine);
                if (!slowMoActive)
                {
                    RestoreTimeScale();
                }
                RestoreCameraPosition();
            }

            feedbackRoutine = StartCoroutine(FeedbackRoutine(request));
        }

        private IEnumerator FeedbackRoutine(CombatImpactFeedback.Request request)
        {
            // Disabled features count as zero time; if both end up zero the loop is skipped and
            // only the cleanup runs.
            float hitStopRemaining = enableHitStop ? Mathf.Max(0f, request.HitStopDuration) : 0f;
            float shakeRemaining = enableCameraShake ? Mathf.Max(0f, request.ShakeDuration) : 0f;
            // E.g. a requested scale of 0 becomes minimumHitStopTimeScale (0.01 by default), and
            // 1.5 becomes 1.
            float hitStopTimeScale = Mathf.Clamp(request.HitStopTimeScale, minimumHitStopTimeScale, 1f);
            float shakeMagnitude = Mathf.Max(0f, request.ShakeMagnitude);

            // Emitted once up front; when it succeeds, the loop ends the shake phase on its first
            // frame and only the hit-stop keeps it running.
            bool usesCinemachineImpulse = TryEmitCinemachineImpulse(shakeRemaining, shakeMagnitude);

            while (hitStopRemaining > 0f || shakeRemaining > 0f)
            {
                // Unscaled time, so a 0.1 s hit-stop at time scale 0.05 lasts 0.1 real seconds
                // rather than 2.
                float unscaledDelta = Time.unscaledDeltaTime;

                if (hitStopRemaining > 0f)
                {
                    if (!slowMoActive)
                    {
                        // Applied every frame, so any scale set elsewhere during the freeze is
                        // overwritten.
                        ApplyTimeScale(hitStopTimeScale);
                    }
                    hitStopRemaining -= unscaledDelta;
                }
                else if (!slowMoActive)
                {
                    RestoreTimeScale();
                }

                if (!usesCinemachineImpulse && shakeRemaining > 0f)
                {
                    ApplyShake(shakeMagnitude);
                    shakeRemaining -= unscaledDelta;
                }
                else if (!usesCinemachineImpulse)
                {
                    RestoreCameraPosition();
                }
                else
                {
                    // Cinemachine impulse already drives the camera and finishes on its own.
                    shakeRemaining = 0f;
                }

                yield return null;
            }

            // Both flags are false by now; the restores still run once for the case where the loop
            // never executed.
            if (!slowMoActive)
            {
                RestoreTimeScale();
            }
            RestoreCameraPosition();
            feedbackRoutine = null;
        }

        private void OnSlowMoRequested(CombatImpactFeedback.SlowMoRequest request)
        {
            if (!enableHitStop)
            {
                return;
            }

            // Stopping resets slowMoActive to false, and the new routine sets it again
            // synchronously; the ramp starts from the current Time.timeScale, so a new request
            // blends instead of jumping.
            StopSlowMoRoutine();
            slowMoRoutine = StartCoroutine(SlowMoRoutine(request));
        }

        private IEnumerator SlowMoRoutine(CombatImpactFeedback.SlowMoRequest request)
        {
            // Set before the first yield, since StartCoroutine runs the body up to there
            // immediately, so the hit-stop routine sees it on its next frame.
            slowMoActive = true;

            float target = Mathf.Clamp(request.TimeScale, minimumHitStopTimeScale, 1f);
            // Yielding a nested enumerator makes Unity run the ramp to completion before this
            // routine continues.
            yield return RampTimeScale(Time.timeScale, target, request.EaseInDuration);

            ApplyTimeScale(target);
            float hold = Mathf.Max(0f, request.HoldDuration);
            float elapsed = 0f;
            while (elapsed < hold)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            // Ramps back to 1, not to whatever scale was in use before slow motion started.
            yield return RampTimeScale(target, 1f, request.EaseOutDuration);
            RestoreTimeScale();
            slowMoActive = false;
            slowMoRoutine = null;
        }

        private IEnumerator RampTimeScale(float from, float to, float duration)
        {
            // A zero or negative duration jumps straight to the target instead of dividing by
            // zero.
            float safeDuration = Mathf.Max(0f, duration);
            if (safeDuration <= 0f)
            {
                ApplyTimeScale(to);
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < safeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                // E.g. duration 0.5 and elapsed 0.25 give t 0.5, halfway from start to target; the
                // clamp keeps the last frame from overshooting.
                float t = Mathf.Clamp01(elapsed / safeDuration);
                ApplyTimeScale(Mathf.Lerp(from, to, t));
                yield return null;
            }
            ApplyTimeScale(to);
        }

        private bool TryEmitCinemachineImpulse(float duration, float magnitude)
        {
            // Returning false sends FeedbackRoutine to the manual shake fallback.
            if (!preferCinemachineImpulse || impulseSource == null || duration <= 0f || magnitude <= 0f)
            {
                return false;
            }

            if (impulseSource.ImpulseDefinition != null)
            {
                // Written onto the source's impulse definition, so this duration stays on the
                // source until the next call changes it.
                impulseSource.ImpulseDefinition.ImpulseDuration = duration;
            }

            // insideUnitCircle can return a near-zero vector that would normalize to nothing and
            // give no shake, so right is used instead.
            Vector2 direction = UnityEngine.Random.insideUnitCircle;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                direction = Vector2.right;
            }

            impulseSource.GenerateImpulseWithVelocity((Vector3)(direction.normalized * magnitude * impulseForceMultiplier));
            return true;
        }

        private void TryPlayScreenFlash(CombatImpactFeedback.Request request)
        {
            if (!enableScreenFlash || request.ScreenFlashDuration <= 0f || request.ScreenFlashAlpha <= 0f)
            {
                return;
            }

            EnsureScreenFlashImage();
            if (screenFlashImage == null)
            {
                return;
            }

            StopScreenFlashRoutine();
            screenFlashRoutine = StartCoroutine(ScreenFlashRoutine(request.ScreenFlashColor, Mathf.Clamp01(request.ScreenFlashAlpha), request.ScreenFlashDuration));
        }

        private void EnsureScreenFlashImage()
        {
            if (screenFlashImage != null)
            {
                return;
            }

            // Built once as a child of this object and reused by every later flash.
            var canvasObject = new GameObject("Combat Screen Flash", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);

            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = screenFlashSortingOrder;

            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            var flashObject = new GameObject("Flash", typeof(RectTransform), typeof(Image));
            flashObject.transform.SetParent(canvasObject.transform, false);

            var rectTransform = flashObject.GetComponent<RectTransform>();
            // Full-stretch anchors with zero offsets make the image cover the whole canvas at any
            // resolution.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;

            screenFlashImage = flashObject.GetComponent<Image>();
            // Raycasts off so the flash never blocks clicks on UI beneath it.
            screenFlashImage.raycastTarget = false;
            HideScreenFlash();
        }

        private IEnumerator ScreenFlashRoutine(Color flashColor, float alpha, float duration)
        {
            // The 0.01 s floor keeps the progress division away from zero.
            float safeDuration = Mathf.Max(0.01f, duration);
            float elapsed = 0f;

            while (elapsed < safeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / safeDuration);
                Color color = flashColor;
                // Alpha eases from the requested value down to zero; e.g. alpha 0.6 at half
                // progress gives 0.6 × (1 − 0.5) = 0.3.
                color.a = alpha * (1f - Mathf.SmoothStep(0f, 1f, progress));
                screenFlashImage.color = color;
                yield return null;
            }

            HideScreenFlash();
            screenFlashRoutine = null;
        }

        private void ApplyTimeScale(float targetScale)
        {
            Time.timeScale = targetScale;
            // Scaling the physics step with time keeps physics steps per real second constant;
            // e.g. base 0.02 at scale 0.1 gives 0.002, which is still 50 steps per real second.
            Time.fixedDeltaTime = baseFixedDeltaTime * targetScale;
        }

        private void RestoreTimeScale()
        {
            Time.timeScale = 1f;
            Time.fixedDeltaTime = baseFixedDeltaTime;
        }

        /// <summary>
        /// Each call picks a fresh random offset of up to magnitude units around the cached origin,
        /// so calling it every frame produces jitter.
        /// </summary>
        private void ApplyShake(float magnitude)
        {
            if (cameraTarget == null)
            {
                return;
            }

            if (!isManualShakeActive)
            {
                CacheCameraOrigin();
            }

            Vector3 offset = (Vector3)(UnityEngine.Random.insideUnitCircle * magnitude);
            cameraTarget.localPosition = originalLocalPosition + offset;
            isManualShakeActive = true;
        }

        private void RestoreCameraPosition()
        {
            // Does nothing unless a manual shake moved the target, so a camera moved by other code
            // is not snapped back when no shake ran.
            if (!isManualShakeActive || cameraTarget == null || !hasCachedOrigin)
            {
                return;
            }

            cameraTarget.localPosition = originalLocalPosition;
            isManualShakeActive = false;
        }

        private void CacheCameraOrigin()
        {
            if (cameraTarget == null)
            {
                return;
            }

            originalLocalPosition = cameraTarget.localPosition;
            hasCachedOrigin = true;
        }

        private void StopFeedbackRoutine()
        {
            if (feedbackRoutine == null)
            {
                return;
            }

            StopCoroutine(feedbackRoutine);
            feedbackRoutine = null;
        }

        private void StopScreenFlashRoutine()
        {
            if (screenFlashRoutine == null)
            {
                return;
            }

            StopCoroutine(screenFlashRoutine);
            screenFlashRoutine = null;
        }

        private void StopSlowMoRoutine()
        {
            if (slowMoRoutine != null)
            {
                StopCoroutine(slowMoRoutine);
                slowMoRoutine = null;
            }
            // Cleared even when no routine was running, which hands time scale control back to the
            // hit-stop.
            slowMoActive = false;
        }

        private void HideScreenFlash()
        {
            if (screenFlashImage == null)
            {
                return;
            }

            Color color = screenFlashImage.color;
            color.a = 0f;
            screenFlashImage.color = color;
        }
    }
}
