/*
 * Routes each chosen upgrade card to the player component that owns its effect, turning the card's
 * magnitude into either a whole count or a raw amount depending on the effect. Awake resolves the
 * component references, Start does the run-start setup, and Apply may then be called any number of
 * times, with effects stacking in the receiving components. The Determination share is the only
 * upgrade state kept here, and ScoreTracker reads it through ComboKeptOnHit when the player is
 * hit.
 */
using TopDown.Combat;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Progression
{
    /// <summary>
    /// Applies upgrade cards to the player through the hooks of its components. At the start of a run it
    /// also grants the extra lives bought in the shop and clears the soul magnet bonus of the last run.
    /// </summary>
    public class PlayerUpgrades : MonoBehaviour
    {
        /// <summary>
        /// Inspector-assigned references win; any left empty is looked up on this same GameObject
        /// in Awake, and one still missing stays null, which turns its upgrades into no-ops.
        /// </summary>
        [Header("References (found on this object when empty)")]
        [SerializeField] private OneHitHealth health;
        [SerializeField] private PlayerController playerController;
        [SerializeField] private PlayerParry playerParry;
        [SerializeField] private PlayerDodgeRoll dodgeRoll;
        [SerializeField] private PlayerDodgeCounter dodgeCounter;

        /// <summary>
        /// Starts at 0, so without Determination a hit on the player clears the whole combo.
        /// </summary>
        private float comboKeptOnHit;

        /// <summary>Share of the combo (0..1) that ScoreTracker keeps when the player is hit (Determination).</summary>
        public float ComboKeptOnHit => comboKeptOnHit;

        private void Awake()
        {
            if (health == null)
            {
                TryGetComponent(out health);
            }

            if (playerController == null)
            {
                TryGetComponent(out playerController);
            }

            if (playerParry == null)
            {
                TryGetComponent(out playerParry);
            }

            if (dodgeRoll == null)
            {
                TryGetComponent(out dodgeRoll);
            }

            if (dodgeCounter == null)
            {
                TryGetComponent(out dodgeCounter);
            }
        }

        private void Start()
        {
            // The magnet bonus is static on SoulPickup, so it is reset here before any card of
            // this run can add to it.
            SoulPickup.ResetGlobalMagnetRange();

            if (health != null && MetaProgress.ExtraLivesPurchased > 0)
            {
                health.AddMaxLives(MetaProgress.ExtraLivesPurchased);
            }
        }

        public void Apply(UpgradeType type, float magnitude)
        {
            // Whole-number effects use this rounded count, never below 1: magnitude 0.3 gives 1
            // and 2.6 gives 3. Fractional effects below receive the magnitude unchanged.
            int count = Mathf.Max(1, Mathf.RoundToInt(magnitude));

            // Types without a case here have no effect.
            switch (type)
            {
                case UpgradeType.ExtraLife:
                    health?.AddMaxLives(count);
                    break;
                case UpgradeType.Heal:
                    health?.RestoreLives(count);
                    break;
                case UpgradeType.MoveSpeed:
                    playerController?.AddMoveSpeedPercent(magnitude);
                    break;
                case UpgradeType.ParryWindow:
                    playerParry?.AddPerfectParryWindowBonus(magnitude);
                    break;
                case UpgradeType.ParryRiposte:
                    playerParry?.EnableRiposte(count);
                    break;
                case UpgradeType.DodgeWindow:
                    dodgeRoll?.AddPerfectDodgeWindowBonus(magnitude);
                    break;
                case UpgradeType.DodgeCooldown:
                    dodgeRoll?.ReduceDodgeCooldown(magnitude);
                    break;
                case UpgradeType.SoulMagnet:
                    SoulPickup.AddGlobalMagnetRangeBonus(magnitude);
                    break;
                case UpgradeType.Determination:
                    // Stacks additively and clamps: two cards of 0.25 keep half the combo, and any
                    // total past 1 stays at 1, the whole combo.
                    comboKeptOnHit = Mathf.Clamp01(comboKeptOnHit + magnitude);
                    break;
                case UpgradeType.CounterBurningGround:
                    // Takes no amount, so the magnitude is ignored.
                    dodgeCounter?.EnableBurningGround();
                    break;
                case UpgradeType.CounterChain:
                    dodgeCounter?.AddChainTargets(count);
                    break;
                case UpgradeType.SlowMoMaster:
                    dodgeCounter?.AddSlowMoHold(magnitude);
                    break;
            }
        }
    }
}
