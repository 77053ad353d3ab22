/*
 * Plays a synthesized crash at a world position: each call places a new 3D source there, plays the
 * shared clip once and destroys the source when the clip is over. The clip is synthesized on first
 * use at the output sample rate and dropped on an audio configuration change, so the next crash
 * rebuilds it.
 */
using UnityEngine;

// A short noisy crunch over a falling low tone, heard from where the bike crashed.
public static class CrashSound {
    const float Volume = 0.7f;
    const float MinDistance = 15f;
    const float MaxDistance = 160f;
    const float Duration = 0.8f;
    /// <summary>
    /// Quantization steps per unit of amplitude, the same stepped sound as the chimes.
    /// </summary>
    const int BitLevels = 128;

    static AudioClip clip;
    static bool configHooked;

    public static void PlayAt(Vector3 position) {
        if (!configHooked) {
            configHooked = true;
            AudioSettings.OnAudioConfigurationChanged += _ => clip = null;
        }
        if (clip == null)
            clip = Synthesize();
        GameObject go = new GameObject("CrashSound");
        go.transform.position = position;
        AudioSource s = go.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = MinDistance;
        s.maxDistance = MaxDistance;
        s.dopplerLevel = 0f;
        s.volume = Volume;
        s.clip = clip;
        s.Play();
        Object.Destroy(go, Duration);
    }

    static AudioClip Synthesize() {
        int rate = AudioSettings.outputSampleRate;
        int n = (int)(rate * Duration);
        float[] data = new float[n];
        System.Random rng = new System.Random(900); // fixed seed, the same crash every load
        double ph = 0;
        for (int i = 0; i < n; i++) {
            float t = (float)i / rate;
            // A square tone falling from 120 Hz to 50 Hz under the noise.
            ph += (120f - 70f * t / Duration) / rate;
            if (ph >= 1) ph -= 1;
            float sample = ((float)rng.NextDouble() * 2f - 1f) * 0.6f
                         + (ph < 0.5 ? 1f : -1f) * 0.35f;
            float env = Mathf.Exp(-t * 6f);
            float v = Mathf.Clamp(sample * env, -1f, 1f);
            data[i] = Mathf.Round(v * BitLevels) / BitLevels;
        }
        AudioClip c = AudioClip.Create("CrashSound", n, 1, rate, false);
        c.SetData(data, 0);
        return c;
    }
}
