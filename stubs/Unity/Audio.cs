// Stand-in for Unity's audio API (AudioClip, AudioSource, AudioListener, AudioSettings' configuration):
// no sound device; a source's position follows the simulated AudioSettings.dspTime and every start
// of playback is printed as "[audio] <object>: <clip> at <dsp>".
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Each AudioSource works out its position at every read from startPos and startDsp against
    /// AudioSettings.dspTime, so nothing moves between reads, and a finished non-looping clip is
    /// marked stopped only when isPlaying or time is next read.
    /// </summary>
    public enum AudioType { UNKNOWN = 0, MPEG = 13, WAV = 20 }

    public sealed class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }

        float[] Data => data ??= new float[(long)samples * channels];

        public bool SetData(float[] source, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(source, 0, Data, start, Math.Min(source.Length, Data.Length - start));
            return true;
        }

        public bool GetData(float[] target, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(Data, start, target, 0, Math.Min(target.Length, Data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;

        bool playing;
        double startDsp;   // dsp time at which playback (re)starts from startPos
        float startPos;    // clip seconds at startDsp, or the held position while stopped/paused

        public bool isPlaying
        {
            get { Advance(); return playing; }
        }

        public float time
        {
            get { return Advance(); }
            set
            {
                float len = clip != null ? clip.length : 0f;
                startPos = Mathf.Clamp(value, 0f, len);
                if (playing) startDsp = Math.Max(startDsp, AudioSettings.dspTime);
            }
        }

        // Position now; ends playback (back to 0) once a non-looping clip has run out.
        float Advance()
        {
            if (!playing) return startPos;
            float len = clip != null ? clip.length : 0f;
            double pos = startPos + Math.Max(0.0, AudioSettings.dspTime - startDsp);
            if (pos < len) return (float)pos;
            if (loop && len > 0f) return (float)(pos % len);
            playing = false;
            startPos = 0f;
            return 0f;
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            if (clip == null) return;
            if (playing) startPos = 0f;   // a second Play restarts the clip
            playing = true;
            startDsp = time;
            Engine.Output("[audio] " + gameObject.name + ": " + clip.name + " at " + time.ToString("F3", CultureInfo.InvariantCulture));
        }

        public void Pause()
        {
            if (!playing) return;
            startPos = Advance();
            playing = false;
        }

        public void Stop()
        {
            playing = false;
            startPos = 0f;
        }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    public struct AudioConfiguration
    {
        public int sampleRate;
        public int dspBufferSize;
    }

    public static partial class AudioSettings
    {
        static AudioConfiguration config = new AudioConfiguration { sampleRate = 48000, dspBufferSize = 1024 };

        static AudioSettings()
        {
            Engine.Resetting += () =>
            {
                config = new AudioConfiguration { sampleRate = 48000, dspBufferSize = 1024 };
                AudioListener.volume = 1f;
            };
        }

        public static AudioConfiguration GetConfiguration() => config;

        /// <summary>
        /// This stub only stores the configuration and returns true, while Unity restarts the audio
        /// output with the new settings.
        /// </summary>
        public static bool Reset(AudioConfiguration configuration)
        {
            config = configuration;
            return true;
        }
    }
}

namespace UnityEngine.Audio
{
    // Only PreLoader's "using UnityEngine.Audio;" needs this namespace; no mixer is used.
    public class AudioMixer : Object
    {
    }
}
