/*
 * Relays animation events from the animated object to an EnemySwordsmanDuelist, which is set in
 * the inspector or found in Awake on this object or a parent. Each relay does nothing while the
 * field is null.
 */
using UnityEngine;

namespace TopDown.Enemies
{
    public class EnemySwordsmanAnimationEvents : MonoBehaviour
    {
        [SerializeField] private EnemySwordsmanDuelist swordsman;

        private void Awake()
        {
            if (swordsman == null)
            {
                swordsman = GetComponentInParent<EnemySwordsmanDuelist>();
            }
        }

        public void AnimationEvent_BeginMeleeHitbox()
        {
            swordsman?.AnimationEvent_BeginMeleeHitbox();
        }

        public void AnimationEvent_SpawnAttackTellVfx()
        {
            swordsman?.AnimationEvent_SpawnAttackTellVfx();
        }

        public void AnimationEvent_EndMeleeHitbox()
        {
            swordsman?.AnimationEvent_EndMeleeHitbox();
        }
    }
}
