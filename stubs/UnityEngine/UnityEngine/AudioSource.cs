// Stand-in for the Unity engine (UnityEngine.AudioModule): audio sources and clips keep their data and play time; no sound is made.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }

    /// <summary>
    /// A source plays on the frame clock (unscaled time): it is playing from Play until its clip's
    /// length has passed at its pitch, or for ever when it loops.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private double startedAt;
        private float pausedPosition;
        private double oneShotsUntil = double.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }

        private static double Now => Time.unscaledTimeAsDouble;
        private float Rate => Mathf.Max(Mathf.Abs(pitch), 1e-6f);

        public bool isPlaying
        {
            get
            {
                if (Now < oneShotsUntil) return true;
                if (!playing || clip == null) return false;
                if (loop) return true;
                return (Now - startedAt) * Rate < clip.length;
            }
        }

        /// <summary>The play position in seconds within the clip.</summary>
        public float time
        {
            get
            {
                if (clip == null) return 0f;
                if (!playing) return pausedPosition;
                float position = (float)((Now - startedAt) * Rate);
                if (loop && clip.length > 0f) return position % clip.length;
                return Mathf.Min(position, clip.length);
            }
            set
            {
                pausedPosition = Mathf.Max(0f, value);
                if (playing) startedAt = Now - pausedPosition / Rate;
            }
        }

        public void Play()
        {
            playing = true;
            startedAt = Now - pausedPosition / Rate;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            // volumeScale is ignored here because no sound is mixed; Unity multiplies the source's
            // volume by it for this one-shot.
            oneShotsUntil = Math.Max(oneShotsUntil, Now + clip.length / Rate);
        }

        public void Stop()
        {
            playing = false;
            pausedPosition = 0f;
            oneShotsUntil = double.NegativeInfinity;
        }
    }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        private float[] data = new float[0];
        private PCMReaderCallback reader;

        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null);
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[Math.Max(0, lengthSamples * channels)],
                reader = pcmreadercallback,
            };
        }

        public bool LoadAudioData() => true;

        /// <summary>Writes samples (interleaved by channel) from offsetSamples on, wrapping round.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            var copy = (float[])this.data.Clone();
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) copy[(start + i) % copy.Length] = data[i];
            this.data = copy;
            return true;
        }

        /// <summary>Reads samples from offsetSamples on, wrapping round; a streamed clip asks its reader.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            if (reader != null)
            {
                reader(data);
                return true;
            }
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 in this stub, whereas Unity reports the actual output device's rate,
        /// which may differ.
        /// </summary>
        public static int outputSampleRate => 48000;
        /// <summary>
        /// Always stereo here, whereas Unity reports the speaker mode that is configured.
        /// </summary>
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
    }

    /// <summary>No microphone is attached headless.</summary>
    public static class Microphone
    {
        public static string[] devices => new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) => null;

        public static void End(string deviceName)
        {
        }

        public static int GetPosition(string deviceName) => 0;
    }

    /// <summary>Captures the mixed output frame by frame; nothing sounds headless, so it is silence.</summary>
    public static class AudioRenderer
    {
        private static bool running;
        private static double owed;

        public static bool Start()
        {
            running = true;
            owed = 0d;
            return true;
        }

        /// <summary>The output samples (per channel) that this frame's time covers.</summary>
        public static int GetSampleCountForCaptureFrame()
        {
            if (!running) return 0;
            owed += AudioSettings.outputSampleRate * (double)Time.unscaledDeltaTime;
            int count = (int)owed;
            owed -= count;
            return count;
        }

        public static bool Render(NativeArray<float> buffer)
        {
            for (int i = 0; i < buffer.Length; i++) buffer[i] = 0f;
            return running;
        }
    }
}
