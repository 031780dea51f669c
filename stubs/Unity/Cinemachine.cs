// Stand-in for the Cinemachine package: the impulse source (camera shake requests are recorded; no camera moves).
using System;
using UnityEngine;

namespace Unity.Cinemachine
{
    [Serializable]
    public class CinemachineImpulseDefinition
    {
        /// <summary>Seconds the impulse lasts.</summary>
        public float ImpulseDuration = 0.2f;

        /// <summary>The source that may change this definition; a source given another's definition copies it first.</summary>
        [NonSerialized] internal CinemachineImpulseSource owner;

        internal CinemachineImpulseDefinition Copy()
        {
            CinemachineImpulseDefinition copy = (CinemachineImpulseDefinition)MemberwiseClone();
            copy.owner = null;
            return copy;
        }
    }

    /// <summary>
    /// Records the impulses asked of it. Stand-in members for tests: ImpulseCount, LastImpulseVelocity.
    /// </summary>
    public class CinemachineImpulseSource : MonoBehaviour
    {
        [SerializeField] private CinemachineImpulseDefinition m_ImpulseDefinition = new CinemachineImpulseDefinition();

        public CinemachineImpulseSource() => m_ImpulseDefinition.owner = this;

        /// <summary>This source's definition (Instantiate shares the reference, so a source copies a definition it does not own before handing it out).</summary>
        public CinemachineImpulseDefinition ImpulseDefinition
        {
            get
            {
                if (m_ImpulseDefinition != null && !ReferenceEquals(m_ImpulseDefinition.owner, this))
                {
                    if (!ReferenceEquals(m_ImpulseDefinition.owner, null)) m_ImpulseDefinition = m_ImpulseDefinition.Copy();
                    m_ImpulseDefinition.owner = this;
                }
                return m_ImpulseDefinition;
            }
            set => m_ImpulseDefinition = value;
        }

        /// <summary>Stand-in: how many impulses were generated.</summary>
        [NonSerialized] public int ImpulseCount;

        /// <summary>Stand-in: the velocity of the last impulse.</summary>
        [NonSerialized] public Vector3 LastImpulseVelocity;

        /// <summary>
        /// This ignores the definition's duration, whereas the Cinemachine source builds its
        /// impulse event from it.
        /// </summary>
        public void GenerateImpulseWithVelocity(Vector3 velocity)
        {
            ImpulseCount++;
            LastImpulseVelocity = velocity;
        }
    }
}
