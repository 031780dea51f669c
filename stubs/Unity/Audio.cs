// Stand-in for the Unity engine: audio data (AudioClip, AudioSource, AudioListener, AudioMixerGroup); values are kept, nothing is heard.
using System;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        /// <summary>Stand-in: the host makes groups in code (Unity loads them from a mixer asset).</summary>
        public AudioMixerGroup() { }
    }
}

namespace UnityEngine
{
    /// <summary>A clip is only its length: there are no samples to hear.</summary>
    public sealed class AudioClip : Object
    {
        [SerializeField] private int m_Samples;
        [SerializeField] private int m_Channels;
        [SerializeField] private int m_Frequency;

        private AudioClip() { }

        /// <summary>A silent clip of <paramref name="lengthSamples"/> samples per channel at <paramref name="frequency"/> Hz (the host's placeholder clips).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name ?? string.Empty, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };
        }

        /// <summary>Seconds.</summary>
        public float length => (float)m_Samples / m_Frequency;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
    }

    public sealed class AudioListener : Behaviour
    {
        private static bool paused;
        private static double pausedSince;
        private static double pausedTotal;

        /// <summary>Pauses every AudioSource: sounds keep their place and count as playing.</summary>
        public static bool pause
        {
            get => paused;
            set
            {
                if (paused == value) return;
                if (value) pausedSince = Time.unscaledTime;
                else pausedTotal += Time.unscaledTime - pausedSince;
                paused = value;
            }
        }

        public static float volume { get; set; } = 1f;

        /// <summary>Audio time: unscaled time that stands still while paused (and restarts with the clock on Engine.Reset).</summary>
        internal static double Clock
        {
            get
            {
                double now = Time.unscaledTime;
                if (now < pausedTotal || paused && now < pausedSince) ResetClock();
                return now - pausedTotal - (paused ? now - pausedSince : 0.0);
            }
        }

        private static void ResetClock()
        {
            pausedTotal = 0;
            pausedSince = 0;
        }
    }

    /// <summary>
    /// Keeps its settings and what it was asked to play. A sound plays for the clip's length divided by the pitch
    /// (in unscaled time, held while AudioListener.pause), or until Stop; looping sounds play until Stop.
    /// Stand-in members for tests: PlayCount, LastPlayedClip, LastVolumeScale.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private float m_SpatialBlend;
        [SerializeField] private float m_MinDistance = 1f;
        [SerializeField] private float m_MaxDistance = 500f;
        [SerializeField] private AudioMixerGroup m_OutputAudioMixerGroup;
        [NonSerialized] private bool playing;
        [NonSerialized] private double playStart;
        [NonSerialized] private double oneShotsEnd = double.NegativeInfinity;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = Mathf.Max(0f, value); }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = Mathf.Max(0f, value); }
        public AudioMixerGroup outputAudioMixerGroup { get => m_OutputAudioMixerGroup; set => m_OutputAudioMixerGroup = value; }

        /// <summary>Stand-in: how many sounds Play and PlayOneShot started on this source.</summary>
        public int PlayCount { get; private set; }

        /// <summary>Stand-in: the clip of the last Play or PlayOneShot that started a sound.</summary>
        public AudioClip LastPlayedClip { get; private set; }

        /// <summary>Stand-in: the volumeScale of that call (1 for Play).</summary>
        public float LastVolumeScale { get; private set; }

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                double now = AudioListener.Clock;
                if (now < oneShotsEnd) return true;
                if (!playing || m_Clip == null) return false;
                return m_Loop || now < playStart + Duration(m_Clip);
            }
        }

        private double Duration(AudioClip c) => m_Pitch == 0f ? double.PositiveInfinity : c.length / Math.Abs(m_Pitch);

        public void Play()
        {
            if (!CanPlay()) return;
            playing = m_Clip != null;
            playStart = AudioListener.Clock;
            if (m_Clip != null) Record(m_Clip, 1f);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.", this);
                return;
            }
            if (!CanPlay()) return;
            oneShotsEnd = Math.Max(oneShotsEnd, AudioListener.Clock + Duration(clip));
            Record(clip, volumeScale);
        }

        public void Stop()
        {
            playing = false;
            oneShotsEnd = double.NegativeInfinity;
        }

        private bool CanPlay()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source", this);
            return false;
        }

        private void Record(AudioClip played, float volumeScale)
        {
            PlayCount++;
            LastPlayedClip = played;
            LastVolumeScale = volumeScale;
        }
    }
}
