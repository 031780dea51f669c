using UnityEngine;
using UnityEngine.Audio;
namespace TopDown.Audio
{
    /// <summary>
    /// Data-driven wrapper for a playable sound: picks a random clip from a list of variants,
    /// applies volume and a pitch-randomization range, and optionally routes to a mixer group.
    /// </summary>
    [CreateAssetMenu(menuName = "TopDown/Audio/Audio Cue", fileName = "AudioCue")]
    public class AudioCue : ScriptableObject
    {
        [SerializeField] private AudioClip[] clips;
        [Range(0f, 1f)] [SerializeField] private float volume = 1f;
        [SerializeField] private Vector2 pitchRange = Vector2.one;
        [Range(0f, 1f)] [SerializeField] private float spatialBlend; // 0 = 2D (UI/global), 1 = 3D (positional)
        [SerializeField] private float minDistance = 1f;
        [SerializeField] private float maxDistance = 18f;
        [SerializeField] private AudioMixerGroup mixerGroup;

        public float Volume => volume;
        public float SpatialBlend => spatialBlend;
        public float MinDistance => minDistance;
        public float MaxDistance => maxDistance;
        public AudioMixerGroup MixerGroup => mixerGroup;

        public int ClipCount => clips != null ? clips.Length : 0;

        /// <summary>
        /// Select a random variant from the cue. <paramref name="clip"/> is guaranteed non-null
        /// when the return value is <c>true</c> so call sites can play immediately without
        /// repeated null checks scattered through helper code.
        /// </summary>
        public bool TryGetClip(out AudioClip clip)
        {
            clip = null;
            if (clips == null || clips.Length == 0) return false;

            clip = clips[Random.Range(0, clips.Length)];
            // An empty slot in the array returns false even though ClipCount is non-zero.
            return clip != null;
        }

        /// <summary>
        /// Deterministically select a clip variant. The index wraps around the variant list
        /// (negative values included), which makes footstep playback follow a stable cycle.
        /// </summary>
        public bool TryGetClip(int index, out AudioClip clip)
        {
            clip = null;
            if (clips == null || clips.Length == 0) return false;

            // C# % keeps the sign of the dividend, so adding Length once brings negatives into
            // range. With 3 clips, index -1 gives (-1 % 3 + 3) % 3 = 2, and index 4 gives 1.
            int wrappedIndex = (index % clips.Length + clips.Length) % clips.Length;
            clip = clips[wrappedIndex];
            return clip != null;
        }

        public float GetPitch()
        {
            // Ordering the pair lets a reversed range in the inspector still work. The 0.01 floor
            // keeps the result above zero even when the range reaches zero or goes negative.
            float minPitch = Mathf.Min(pitchRange.x, pitchRange.y);
            float maxPitch = Mathf.Max(pitchRange.x, pitchRange.y);
            return Mathf.Approximately(minPitch, maxPitch) ? Mathf.Max(0.01f, minPitch) : Mathf.Max(0.01f, Random.Range(minPitch, maxPitch));
        }
    }
}
