// Stand-in for the Unity engine, not Unity's own code: audio clips that keep their samples, sources
// that record what they play, the output configuration with its change event, the listener volume
// and PlayerPrefs kept in a file. Nothing is heard.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        // Every Play and PlayOneShot, in order, for the host to read; the host may clear it.
        public static readonly List<(AudioSource source, AudioClip clip)> Played = new List<(AudioSource, AudioClip)>();
        bool playing;
        float startTime;

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;

        public bool isPlaying =>
            playing && !destroyed && clip != null && (loop || Time.time - startTime < clip.length);

        public void Play()
        {
            playing = true;
            startTime = Time.time;
            Played.Add((this, clip));
        }

        public void PlayOneShot(AudioClip oneShot) => Played.Add((this, oneShot));
    }

    public struct AudioConfiguration
    {
        public int sampleRate;
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; private set; } = 48000;
        public static event Action<bool> OnAudioConfigurationChanged;

        public static AudioConfiguration GetConfiguration() => new AudioConfiguration { sampleRate = outputSampleRate };

        // Applies a new output configuration and tells the listeners, as a device change does.
        public static bool Reset(AudioConfiguration config)
        {
            outputSampleRate = config.sampleRate;
            OnAudioConfigurationChanged?.Invoke(true);
            return true;
        }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    // Integer preferences kept as "key=value" lines in a file.
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, int> values = new Dictionary<string, int>();
        static string filePath;

        // Stand-in setting: where the preferences live. Setting it reloads them from that file.
        public static string FilePath
        {
            get => filePath;
            set
            {
                filePath = value;
                values.Clear();
                if (File.Exists(value))
                    foreach (string line in File.ReadAllLines(value))
                    {
                        int eq = line.LastIndexOf('=');
                        if (eq > 0 && int.TryParse(line.Substring(eq + 1), out int v))
                            values[line.Substring(0, eq)] = v;
                    }
            }
        }

        static PlayerPrefs()
        {
            FilePath = Path.Combine(Path.GetTempPath(), "lightbike-playerprefs.txt");
        }

        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;

        public static void Save()
        {
            List<string> lines = new List<string>();
            foreach (var pair in values)
                lines.Add(pair.Key + "=" + pair.Value);
            File.WriteAllLines(filePath, lines);
        }
    }
}
