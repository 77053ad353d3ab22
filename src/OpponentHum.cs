/*
 * Gives an opponent's bike a looping engine hum from a 3D source on the bike. SetIdentity records
 * whose bike it is and starts a one-second loop whose pitch rises two semitones per slot, so bikes
 * can be told apart by ear. Each Update silences the source while the server reports that player
 * dead and restores it when the player is alive again.
 */
using UnityEngine;

// The engine hum of one opponent's bike.
public class OpponentHum : MonoBehaviour {
    const float Volume = 0.25f;
    const float MinDistance = 6f;
    const float MaxDistance = 80f;
    const float BaseFrequency = 70f;
    const int BitLevels = 128;

    string playerId;
    AudioSource source;

    public void SetIdentity(string id, int slot) {
        playerId = id;
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = MinDistance;
        source.maxDistance = MaxDistance;
        source.volume = Volume;
        // Rounded to whole hertz, so the one-second clip holds whole cycles and loops cleanly.
        source.clip = Synthesize(Mathf.Round(BaseFrequency * Mathf.Pow(2f, slot * 2f / 12f)));
        source.Play();
    }

    void Update() {
        if (source == null) return;
        bool alive = true;
        ServerPlayer[] players = NetworkManager.ServerPlayers;
        if (players != null) {
            foreach (ServerPlayer p in players) {
                if (p.id == playerId) {
                    alive = p.alive;
                    break;
                }
            }
        }
        source.volume = alive ? Volume : 0f;
    }

    static AudioClip Synthesize(float freq) {
        int rate = AudioSettings.outputSampleRate;
        float[] data = new float[rate];
        double ph = 0;
        for (int i = 0; i < rate; i++) {
            ph += freq / rate;
            if (ph >= 1) ph -= 1;
            // A sawtooth with a square an octave up, kept quiet under the game's other sounds.
            float sample = ((float)ph * 2f - 1f) * 0.5f + (ph % 0.5 < 0.25 ? 1f : -1f) * 0.15f;
            data[i] = Mathf.Round(sample * BitLevels) / BitLevels;
        }
        AudioClip clip = AudioClip.Create("OpponentHum" + (int)freq, rate, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
