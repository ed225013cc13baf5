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

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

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

        public bool GetData(float[] values, int offsetSamples)
        {
            System.Array.Copy(data, offsetSamples * channels, values, 0, Mathf.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        private float startedAt = float.NegativeInfinity;

        /// <summary>Every clip this source was asked to play, for a host to read.</summary>
        public readonly List<AudioClip> Played = new List<AudioClip>();

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool mute { get; set; }

        public bool ignoreListenerVolume { get; set; }

        public bool ignoreListenerPause { get; set; }

        public float spatialBlend { get; set; }

        public int priority { get; set; } = 128;

        public float time => isPlaying ? (Time.time - startedAt) * pitch : 0f;

        public bool isPlaying => clip != null && (loop || (Time.time - startedAt) * Mathf.Abs(pitch) < clip.length) && startedAt > float.NegativeInfinity;

        public void Play()
        {
            startedAt = Time.time;
            if (clip != null)
            {
                Played.Add(clip);
            }
        }

        public void Stop() => startedAt = float.NegativeInfinity;

        public void Pause() => startedAt = float.NegativeInfinity;

        public void PlayOneShot(AudioClip oneShot) => PlayOneShot(oneShot, 1f);

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot != null)
            {
                Played.Add(oneShot);
            }
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.Play();
            Destroy(go, clip != null ? clip.length : 0f);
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

        public static bool pause { get; set; }
    }

    public partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;

        public float lowpassResonanceQ { get; set; } = 1f;
    }
}
