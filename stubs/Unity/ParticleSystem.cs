// Stand-in for the Unity engine: ParticleSystem (its main settings and whether it plays; no particles exist).
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystem : Component
    {
        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private bool m_Looping = true;
        [SerializeField] private MinMaxCurve m_StartLifetime = new MinMaxCurve(5f);
        [NonSerialized] private bool playing;
        [NonSerialized] private float playStartTime;
        [NonSerialized] private float stopTime = float.NegativeInfinity;

        public struct MinMaxCurve
        {
            private float m_ConstantMin;
            private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_ConstantMin = constant;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public float constant { get => m_ConstantMax; set => m_ConstantMin = m_ConstantMax = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A view of the system's main settings; setting a property changes the system, as in Unity.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            public float duration { get => system.m_Duration; set => system.m_Duration = Math.Max(0.05f, value); }
            public bool loop { get => system.m_Looping; set => system.m_Looping = value; }
            public MinMaxCurve startLifetime { get => system.m_StartLifetime; set => system.m_StartLifetime = value; }
        }

        public MainModule main => new MainModule(this);

        /// <summary>
        /// Playing from Play until Stop; a system that does not loop stops by itself once its duration and the longest
        /// particle lifetime have passed (scaled time). After Stop with StopEmitting, particles already emitted live on,
        /// so it still counts as playing for the longest lifetime.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                float now = Time.time;
                if (playing)
                {
                    return m_Looping || now - playStartTime < m_Duration + m_StartLifetime.constantMax;
                }
                return now - stopTime < m_StartLifetime.constantMax;
            }
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (ps.playing && ps.isPlaying) continue;
                ps.playing = true;
                ps.playStartTime = Time.time;
                ps.stopTime = float.NegativeInfinity;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                bool wasEmitting = ps.playing && ps.isPlaying;
                ps.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.stopTime = float.NegativeInfinity;
                else if (wasEmitting) ps.stopTime = Time.time;
            }
        }

        private ParticleSystem[] Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }
}
