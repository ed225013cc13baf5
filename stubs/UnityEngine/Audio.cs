// Stand-in for the Unity engine: audio clips, sources, the listener and the low-pass filter. No sound
// is made: a source keeps its settings and what it was asked to play.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }

        public int channels { get; private set; } = 1;

        public int frequency { get; private set; } = 44100;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            System.Array.Copy(values, 0, data, offsetSamples * channels, Mathf.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        /// <summary>Every clip this source was asked to play, for a host to read.</summary>
        public readonly List<AudioClip> Played = new List<AudioClip>();

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool playOnAwake { get; set; } = true;

        public bool ignoreListenerVolume { get; set; }

        public float spatialBlend { get; set; }

        public void Play()
        {
            if (clip != null)
            {
                Played.Add(clip);
            }
        }
    }

    public partial class AudioListener : Behaviour
    {
        private static float volumeValue = 1f;

        static AudioListener()
        {
            EngineDriver.Resetting += () => volumeValue = 1f;
        }

        public static float volume
        {
            get => volumeValue;
            set => volumeValue = value;
        }
    }

    public partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;

        public float lowpassResonanceQ { get; set; } = 1f;
    }
}
