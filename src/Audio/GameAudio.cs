using UnityEngine;

namespace TopDown.Audio
{
    /// <summary>
    /// Fire-and-forget sound effects: each call plays an <see cref="AudioCue"/> once at a world position through
    /// a temporary <see cref="AudioSource"/> that removes itself when the clip ends. A null cue, or a cue
    /// without clips, plays nothing, so callers can leave cues unassigned.
    /// </summary>
    public static class GameAudio
    {
        /// <summary>Plays a random variant of the cue at the position.</summary>
        public static void PlaySfx(AudioCue cue, Vector3 position)
        {
            if (cue == null || !cue.TryGetClip(out AudioClip clip))
            {
                return;
            }

            Play(cue, clip, position, 1f, 1f);
        }

        /// <summary>Plays the given variant of the cue (wrapping around its list), scaled in volume and pitch.</summary>
        public static void PlaySfx(AudioCue cue, Vector3 position, int variantIndex, float volumeScale, float pitchMultiplier)
        {
            if (cue == null || !cue.TryGetClip(variantIndex, out AudioClip clip))
            {
                return;
            }

            Play(cue, clip, position, volumeScale, pitchMultiplier);
        }

        private static void Play(AudioCue cue, AudioClip clip, Vector3 position, float volumeScale, float pitchMultiplier)
        {
            var sourceObject = new GameObject("One Shot Audio");
            sourceObject.transform.position = position;

            AudioSource source = sourceObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = Mathf.Clamp01(cue.Volume * Mathf.Max(0f, volumeScale));
            source.pitch = cue.GetPitch() * Mathf.Max(0.01f, pitchMultiplier);
            source.spatialBlend = cue.SpatialBlend;
            source.minDistance = cue.MinDistance;
            source.maxDistance = cue.MaxDistance;
            source.outputAudioMixerGroup = cue.MixerGroup;
            source.Play();

            Object.Destroy(sourceObject, clip.length / source.pitch + 0.1f);
        }
    }
}
