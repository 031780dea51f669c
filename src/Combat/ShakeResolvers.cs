using System;

namespace TopDown.Combat
{
    /// <summary>
    /// Per-action gates that <see cref="CombatImpactFeedback"/> consults before firing. The feedback presenter
    /// installs them; while none is installed every request fires with its call-site values.
    /// </summary>
    public static class ShakeResolvers
    {
        /// <summary>Decides whether an action's hit-stop/shake fires, and with which (possibly overridden) values.</summary>
        public static Func<ShakeAction, CombatImpactFeedback.Request, (bool Fire, CombatImpactFeedback.Request Request)> ShakeResolver { get; set; }

        /// <summary>Decides whether an action's slow motion fires.</summary>
        public static Func<ShakeAction, bool> SlowMoResolver { get; set; }
    }
}
