/*
 * Plays menu and countdown blips through one persistent 2D source and sets the listener volume for
 * the whole game. The source loops a near-silent carrier, and each cue is a PlayOneShot over it.
 * Clips are synthesized on first use at the current output rate. On an audio configuration change,
 * the handler reapplies the volume, drops the cached clips and flags the carrier. KeepAliveGuard
 * then rebuilds the carrier on its next Update, or restarts playback if the source has stopped.
 */
using UnityEngine;

// One shared 2D source for synthesized UI blips: menu moves, ticks,
// confirm/cancel and countdown beeps, with a saved volume level.
public static class UiSfx {
    const string PrefKey = "lb_sfx_volume";
    static AudioSource source;
    static AudioClip moveClip, tickClip, confirmClip, cancelClip;
    static AudioClip countClip, goClip;
    static int suppressFrame = -1;
    static bool configHooked;

    /// <summary>
    /// Feeds AudioListener.volume through ApplyLevel, so it scales all game audio, not just these
    /// cues.
    /// </summary>
    public static int Level { get; private set; } = 10; // 0–10, saved

    /// <summary>
    /// Runs every frame on the source's object. The carrier rebuild happens here, from a flag,
    /// rather than inside the configuration handler.
    /// </summary>
    class KeepAliveGuard : MonoBehaviour {
        void Update() {
            if (source == null)
                return;
            if (carrierRebuildPending) {
                carrierRebuildPending = false;
                StartCarrier();
            } else if (!source.isPlaying) {
                source.Play(); // the wiring change left the output stopped
            }
        }
    }
    static bool carrierRebuildPending;

    public static void LoadSaved() {
        // A missing key reads as 10, and stored values outside 0..10 are clamped.
        Level = Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, 10), 0, 10);
        ApplyLevel();
        EnsureSource(); // cues play long before any ticking happens
    }

    public static void SetLevel(int level) {
        Level = Mathf.Clamp(level, 0, 10);
        PlayerPrefs.SetInt(PrefKey, Level);
        PlayerPrefs.Save();
        ApplyLevel();
    }

    // Squared curve over the 0–10 level; 0 mutes.
    static void ApplyLevel() {
        // Example: level 5 gives 0.25, level 1 gives 0.01 and level 10 gives 1.
        AudioListener.volume = Level == 0 ? 0f : Mathf.Pow(Level / 10f, 2f);
    }

    // The click that selects a footer button also fires its onClick during
    // the same frame's event dispatch; the UI calls this first so those two
    // never double up.
    public static void SuppressThisFrame() {
        suppressFrame = Time.frameCount;
    }

    public static void Move() {
        // Only Move checks the suppressed frame; every other cue always plays.
        if (Time.frameCount == suppressFrame)
            return;
        if (moveClip == null)
            moveClip = Blip(2400f, 0.035f, 0f, 0.16f);
        Play(moveClip);
    }

    public static void Tick() {
        if (tickClip == null)
            tickClip = Blip(3200f, 0.022f, 0f, 0.14f);
        Play(tickClip);
    }

    // A rising blip for advancing, falling for backing out.
    public static void Confirm() {
        if (confirmClip == null)
            confirmClip = Blip(1300f, 0.07f, 650f, 0.2f);
        Play(confirmClip);
    }

    public static void Cancel() {
        if (cancelClip == null)
            cancelClip = Blip(900f, 0.06f, -300f, 0.18f);
        Play(cancelClip);
    }

    public static void CountBeep() {
        if (countClip == null)
            countClip = Blip(880f, 0.09f, 0f, 0.22f);
        Play(countClip);
    }

    public static void GoBeep() {
        if (goClip == null)
            goClip = Blip(1760f, 0.22f, 0f, 0.22f);
        Play(goClip);
    }

    static void Play(AudioClip clip) {
        EnsureSource();
        source.PlayOneShot(clip);
    }

    // Creates the shared source on first use, with a looping keep-alive
    // carrier so the output stays awake between cues.
    static void EnsureSource() {
        if (source != null)
            return;
        // The audio configuration can change after playback has begun — a
        // headphone connect/disconnect, a call ending. Hooked once, before
        // the source exists.
        if (!configHooked) {
            configHooked = true;
            AudioSettings.OnAudioConfigurationChanged += _ => {
                ApplyLevel();
                // Every clip cached before the change was built at the old
                // rate: drop them so the next cue rebuilds at the new rate.
                goClip = countClip = cancelClip = confirmClip = tickClip = moveClip = null;
                carrierRebuildPending = true;
            };
        }
        GameObject go = new GameObject("UiSfx");
        Object.DontDestroyOnLoad(go);
        source = go.AddComponent<AudioSource>();
        source.spatialBlend = 0f;
        source.playOnAwake = false;
        source.loop = true; // loops the keep-alive carrier
        StartCarrier();
        go.AddComponent<KeepAliveGuard>();
    }

    static void StartCarrier() {
        // One second of a very quiet 45 Hz tone; the guard re-arms this
        // after a configuration change.
        AudioClip carrier = AudioClip.Create("UiSfxKeepAlive", 44100, 1, 44100, false);
        float[] d = new float[44100];
        for (int i = 0; i < d.Length; i++)
            d[i] = Mathf.Sin(2f * Mathf.PI * 45f * i / 44100f) * 0.0025f;
        carrier.SetData(d, 0);
        source.clip = carrier;
        source.Play();
    }

    static AudioClip Blip(float freq, float seconds, float sweep, float gain) {
        int rate = AudioSettings.outputSampleRate;
        // At 48000 Hz, a 0.035 s blip is 1680 samples. The Max keeps a tiny duration from creating
        // an empty clip.
        int n = Mathf.Max(1, (int)(rate * seconds));
        float[] data = new float[n];
        double ph = 0;
        for (int i = 0; i < n; i++) {
            // t runs 0..1 across the clip rather than in seconds, so the sweep and envelope shape
            // are the same for every blip length.
            float t = (float)i / n;
            ph += (freq + sweep * t) / rate;
            if (ph >= 1) ph -= 1;
            // At the midpoint the envelope is about e^-2.5 * 0.5, or 0.041, and the (1 - t) factor
            // brings it to zero at the end.
            float env = Mathf.Exp(-t * 5f) * (1f - t);
            // Square wave, fading out to silence by the end of the blip.
            float v = (ph < 0.5 ? 1f : -1f) * env * gain;
            // Rounds to steps of 1/128, matching the stepped sound of the chimes.
            data[i] = Mathf.Round(v * 128f) / 128f;
        }
        AudioClip clip = AudioClip.Create("UiBlip" + (int)freq, n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
