// Stand-in for Unity audio: AudioClip holds its samples, AudioSource plays and stops (no sound output).
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
            clip._data = new float[Math.Max(0, lengthSamples * channels)];
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > _data.Length) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, data.Length);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool bypassReverbZones { get; set; }
        public bool mute { get; set; }
        /// <summary>Playing from Play until Stop; a clip that does not loop stops once its length has passed.</summary>
        public bool isPlaying => _playing && clip != null && (loop || Time.time - _startedAt < clip.length);

        private bool _playing;
        private float _startedAt;

        public void Play() { _playing = clip != null; _startedAt = Time.time; }
        public void Stop() => _playing = false;
        public void Pause() => _playing = false;
        /// <summary>
        /// Both PlayOneShot overloads are empty here, unlike Unity, which plays the given clip once
        /// through this source without replacing clip.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot) { }
        public void PlayOneShot(AudioClip oneShot, float volumeScale) { }
    }
}
