/*
 * Plays short synthesized chimes at world positions. PingAt hooks the audio configuration event
 * once, lazily creates a persistent pool of 3D sources, and synthesizes the clip variants. It then
 * hands out the next source and next variant round-robin. Pings that arrive before the random
 * cooldown ends are dropped, not queued.
 */
using UnityEngine;

// Short synthesized chimes played at world positions from a small pool of
// 3D sources, rate-limited. The clips are built at the output sample rate
// and rebuilt after an audio configuration change.
public static class TrailTinkle {
    const float Volume = 0.3f;
    const float MinDistance = 12f;
    const float MaxDistance = 120f;
    const float MinInterval = 0.035f;
    const float Duration = 0.35f;
    const int Variants = 6;
    const int Pool = 12;
    /// <summary>
    /// Quantization steps per unit of amplitude, giving the chimes a coarse stepped sound.
    /// </summary>
    const int BitLevels = 128;

    static AudioClip[] clips;
    static AudioSource[] sources;
    static GameObject root;
    static int nextSource;
    static int nextVariant;
    static float nextPingTime;
    static bool configHooked;

    public static void PingAt(Vector3 position) {
        // A headphone plug / rate change invalidates the cached clips; the
        // next ping rebuilds.
        if (!configHooked) {
            configHooked = true;
            // The handler only clears the array; the next accepted ping rebuilds the clips.
            AudioSettings.OnAudioConfigurationChanged += _ => clips = null;
        }
        if (Time.time < nextPingTime)
            return;
        // The wait is drawn between 0.035 and 0.077 s.
        nextPingTime = Time.time + MinInterval * UnityEngine.Random.Range(1f, 2.2f); // the leash: at most ~30/s
        if (root == null) {
            root = new GameObject("TrailTinkle");
            Object.DontDestroyOnLoad(root);
            sources = new AudioSource[Pool];
            for (int i = 0; i < Pool; i++) {
                GameObject go = new GameObject("Ping" + i);
                go.transform.SetParent(root.transform, false);
                AudioSource s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 1f;
                s.rolloffMode = AudioRolloffMode.Linear;
                s.minDistance = MinDistance;
                s.maxDistance = MaxDistance;
                s.dopplerLevel = 0f;
                s.volume = Volume;
                sources[i] = s;
            }
        }
        if (clips == null) {
            clips = new AudioClip[Variants];
            for (int i = 0; i < Variants; i++)
                clips[i] = Synthesize(i);
        }
        // A source whose turn comes round while still playing is restarted with the new clip. At
        // the fastest rate of about 28 pings a second, twelve sources give each one roughly 0.42
        // s, just over a chime's length.
        AudioSource src = sources[nextSource++ % Pool];
        src.transform.position = position;
        src.clip = clips[nextVariant++ % Variants];
        src.Play();
    }

    static AudioClip Synthesize(int seed) {
        int rate = AudioSettings.outputSampleRate;
        int n = (int)(rate * Duration);
        float[] data = new float[n];
        // Variant i uses seed 500 + 31i, for example 500, 531, 562.
        System.Random rng = new System.Random(500 + seed * 31); // fixed seed, same clips every load
        // The pitch lies between 1100 and 4000 Hz, and the second square wave sits an octave below
        // it.
        float f1 = 1100f + (float)rng.NextDouble() * 2900f;
        double ph1 = 0;
        double ph2 = 0;
        for (int i = 0; i < n; i++) {
            float t = (float)i / rate;
            // Phase accumulators for the note and the octave below it.
            ph1 += f1 / rate;
            if (ph1 >= 1) ph1 -= 1;
            ph2 += f1 * 0.5f / rate;
            if (ph2 >= 1) ph2 -= 1;
            // Two square waves.
            float sample = (ph1 < 0.5 ? 1f : -1f) * 0.55f
                         + (ph2 < 0.5 ? 1f : -1f) * 0.25f;
            // By 0.35 s the envelope is e^-4.9, about 0.7 percent of its start.
            float env = Mathf.Exp(-t * 14f); // fast exponential decay
            float v = Mathf.Clamp(sample * env, -1f, 1f);
            data[i] = Mathf.Round(v * BitLevels) / BitLevels;
        }
        AudioClip clip = AudioClip.Create("Tinkle" + seed, n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
