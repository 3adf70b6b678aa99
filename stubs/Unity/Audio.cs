// Stand-in for UnityEngine's audio (AudioSource, AudioClip, AnimationCurve, AudioRolloffMode,
// AudioSourceCurveType) and UnityEngine.Audio.AudioMixerGroup: nothing sounds; what is set on a source and played is kept.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Linear = 1,
        Custom
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff
    }

    public class AnimationCurve
    {
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name };
        }

        /// <summary>
        /// The samples are dropped and true is returned; Unity writes them into the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool m_playing;
        private AnimationCurve[] m_curves = new AnimationCurve[4];

        // Host-side record of every PlayOneShot clip, for tests.
        public readonly List<AudioClip> PlayedOneShots = new List<AudioClip>();

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>
        /// Unlike Unity, a non-looping clip never finishes by itself: isPlaying stays true until
        /// Stop.
        /// </summary>
        public bool isPlaying { get { return m_playing && isActiveAndEnabled; } }

        public void Play() { m_playing = true; }
        public void Stop() { m_playing = false; }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (isActiveAndEnabled)
            {
                PlayedOneShots.Add(clip);
            }
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) { return m_curves[(int)type] ?? new AnimationCurve(); }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { m_curves[(int)type] = curve; }
    }
}
