using System;

namespace TopDown.Combat
{
    /// <summary>
    /// One row of HitStopAndCameraShake2D's per-action table: turns an action's feedback on or off and
    /// optionally overrides its values (an override of 0 or less keeps the call site's value).
    /// </summary>
    [Serializable]
    public class ShakeEntry
    {
        /// <summary>
        /// Serialized as an integer, so this row depends on ShakeAction keeping its member order.
        /// </summary>
        public ShakeAction action;
        public bool enabled = true;
        public float hitStopDurationOverride;
        public float shakeDurationOverride;
        public float shakeMagnitudeOverride;
    }
}
