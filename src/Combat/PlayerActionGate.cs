/*
 * Tracks the one player action in progress and decides whether a new action may start. Controllers
 * call TryStartAction before acting and EndAction when done. A damage lockout blocks every start
 * for a while, reports Hitstun and fires CancelRequested so listeners can stop what they were
 * doing. Parry is the only action that may interrupt another, as the serialized toggles allow.
 */
using System;
using UnityEngine;

namespace TopDown.Combat
{
    public class PlayerActionGate : MonoBehaviour
    {
        public enum PlayerAction
        {
            None,
            Attack,
            Dodge,
            Parry,
            Shuriken,
            Hitstun
        }

        [SerializeField]
        private float defaultDamageLockoutDuration = 0.24f;

        [SerializeField]
        private bool parryCancelsAttack = true;

        [SerializeField]
        private bool parryCancelsDodge = true;

        [SerializeField]
        private bool parryCancelsShuriken = true;

        private PlayerAction activeAction = PlayerAction.None;
        private float lockedUntilTime;

        public event Action<PlayerAction> CancelRequested;

        public bool IsActionLocked => Time.time < lockedUntilTime;
        /// <summary>
        /// The lockout clears the stored action, so Hitstun here comes only from the timer and
        /// turns back to None once the timer expires.
        /// </summary>
        public PlayerAction ActiveAction => IsActionLocked ? PlayerAction.Hitstun : activeAction;

        public bool TryStartAction(PlayerAction action)
        {
            if (action == PlayerAction.None)
            {
                return false;
            }

            if (IsActionLocked)
            {
                return false;
            }

            if (action == PlayerAction.Parry)
            {
                return TryStartParry();
            }

            if (activeAction != PlayerAction.None)
            {
                return false;
            }

            activeAction = action;
            return true;
        }

        public void EndAction(PlayerAction action)
        {
            // Only the matching action clears the slot, so a late EndAction from an action that
            // was cancelled leaves the newer one in place.
            if (activeAction == action)
            {
                activeAction = PlayerAction.None;
            }
        }

        public void ApplyDamageLockout(float duration)
        {
            float resolvedDuration = duration > 0f ? duration : defaultDamageLockoutDuration;
            // Max keeps a longer existing lockout. If locked until 10.5, a 0.24 s lockout at time
            // 10.0 would end at 10.24, so 10.5 stays. A zero or negative duration uses the
            // default.
            lockedUntilTime = Mathf.Max(lockedUntilTime, Time.time + Mathf.Max(0f, resolvedDuration));
            activeAction = PlayerAction.None;
            CancelRequested?.Invoke(PlayerAction.Hitstun);
        }

        private bool TryStartParry()
        {
            if (activeAction == PlayerAction.Parry)
            {
                return false;
            }

            if (CanParryCancel(activeAction) == false)
            {
                return activeAction == PlayerAction.None;
            }

            // This is raised even when no action is active, so listeners get a Parry cancel with
            // nothing to stop.
            CancelRequested?.Invoke(PlayerAction.Parry);
            activeAction = PlayerAction.Parry;
            return true;
        }

        private bool CanParryCancel(PlayerAction action)
        {
            return action switch
            {
                PlayerAction.Attack => parryCancelsAttack,
                PlayerAction.Dodge => parryCancelsDodge,
                PlayerAction.Shuriken => parryCancelsShuriken,
                PlayerAction.None => true,
                _ => false
            };
        }
    }
}
