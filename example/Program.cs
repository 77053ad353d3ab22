/*
 * The start: builds the scene, then plays a snapshot file that stands in for the game server. Each
 * tick sets what the server and the local input would have set, runs the engine stand-in's frame
 * loop for the tick's frames and prints what the project's scripts computed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The whole round file is read and checked before any scene exists, so a bad file, an unknown key
/// or an unknown UI cue ends the run with exit code 1 and prints only the error.
/// </summary>
public static class Program
{
    // One server tick. Every field left out keeps the value of the tick before.
    public class Tick
    {
        public string note, state, mode, myId;
        /// <summary>
        /// Nullable so that a field missing from the JSON stays null, which the tick loop in Main
        /// turns into the previous tick's value through ??.
        /// </summary>
        public bool? trailRemoval, spectator, alive;
        public float? boost;
        public Vector2? pos, dir;
        /// <summary>
        /// Unlike the other fields, keys and ui do not carry over: a tick without them presses
        /// nothing and plays no cue. An empty players array does replace the old one, because only
        /// null carries over.
        /// </summary>
        public string[] keys, ui;
        public int? level, audioRate;
        public ServerPlayer[] players;
        /// <summary>
        /// Defaults to 1 when left out. With 0 or less no frame runs, so that tick's UI cues never
        /// fire and its key presses land in the next frame that runs.
        /// </summary>
        public int frames = 1;
    }

    public class Round
    {
        public List<Tick> ticks;
    }

    public static int Main(string[] args)
    {
        // With no argument, round.json next to the executable is played.
        string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "round.json");
        Round round;
        try
        {
            // IncludeFields is needed because Tick, Round and the vectors hold public fields, not
            // properties; case-insensitive names let "myId" also match "myid".
            round = JsonSerializer.Deserialize<Round>(File.ReadAllText(path),
                new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
            // A file containing just null gives a null round, and a missing list gives null ticks;
            // both are reported as a format error.
            if (round?.ticks == null)
                throw new JsonException("no \"ticks\" list");
            foreach (Tick tick in round.ticks)
            {
                // Each key is looked up only to validate it; the result is discarded, and an
                // unknown name throws JsonException, which the catch below reports.
                foreach (string key in tick.keys ?? new string[0])
                    Button(key);
                // A cue must be the exact name of a public UiSfx method that takes no parameters,
                // the same lookup that the frame loop later invokes.
                foreach (string cue in tick.ui ?? new string[0])
                    if (typeof(UiSfx).GetMethod(cue, Type.EmptyTypes) == null)
                        throw new JsonException("unknown UI cue " + cue);
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
        {
            Console.Error.WriteLine($"Cannot play {path}: {e.Message}");
            return 1;
        }

        // Set before the scene is built: setting FilePath reloads the preferences from this file,
        // and Build ends by calling UiSfx.LoadSaved.
        PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "lightbike-example-prefs.txt");
        ArenaScene scene = ArenaScene.Build();
        // The bike starts at the origin facing +z: dir (0, 1) gives Atan2(0, 1) = 0 degrees of
        // yaw.
        Vector2 pos = new Vector2(0f, 0f), dir = new Vector2(0f, 1f);
        // Every player id any snapshot has reported, kept sorted, so a player who drops out of
        // later snapshots is still printed, as "none" once the manager no longer has that
        // opponent.
        SortedSet<string> seen = new SortedSet<string>();
        for (int i = 0; i < round.ticks.Count; i++)
        {
            Tick tick = round.ticks[i];
            NetworkManager.CurrentGameState = tick.state ?? NetworkManager.CurrentGameState;
            NetworkManager.GameMode = tick.mode ?? NetworkManager.GameMode;
            NetworkManager.TrailRemovalOn = tick.trailRemoval ?? NetworkManager.TrailRemovalOn;
            NetworkManager.ServerPlayers = tick.players ?? NetworkManager.ServerPlayers;
            scene.Network.isSpectator = tick.spectator ?? scene.Network.isSpectator;
            scene.Network.myPlayerId = tick.myId ?? scene.Network.myPlayerId;
            PlayerMovement.LocalAlive = tick.alive ?? PlayerMovement.LocalAlive;
            PlayerMovement.BoostIntensity = tick.boost ?? PlayerMovement.BoostIntensity;
            pos = tick.pos ?? pos;
            dir = tick.dir ?? dir;
            // Runs every tick even when pos and dir are unchanged, so the bike's pitch and roll
            // are reset to zero before the frames run.
            scene.PlaceLocalBike(pos, dir);
            foreach (ServerPlayer p in NetworkManager.ServerPlayers ?? new ServerPlayer[0])
                seen.Add(p.id);
            if (tick.level != null)
                UiSfx.SetLevel(tick.level.Value);
            // Reset raises OnAudioConfigurationChanged, so CrashSound drops its clip and builds
            // the next one at the new rate.
            if (tick.audioRate != null)
                AudioSettings.Reset(new AudioConfiguration { sampleRate = tick.audioRate.Value });
            // Press takes effect in the next frame that runs, which is frame 0 of this tick.
            foreach (string key in tick.keys ?? new string[0])
                Button(key).Press();

            for (int f = 0; f < tick.frames; f++)
            {
                // A fixed step of 1/60 s, so a tick with 30 frames advances half a second.
                EngineLoop.RunFrame(1f / 60f);
                // The UI's cues fire during the tick's first frame, as a menu press would.
                if (f == 0)
                    foreach (string cue in tick.ui ?? new string[0])
                        typeof(UiSfx).GetMethod(cue, Type.EmptyTypes).Invoke(null, null);
            }
            Print(i + 1, tick, scene, seen);
        }
        return 0;
    }

    /// <summary>
    /// Each name maps to a fixed control instance, so the validation lookup and the later Press
    /// reach the same button.
    /// </summary>
    static ButtonControl Button(string key)
    {
        switch (key)
        {
            case "a": return Keyboard.current.aKey;
            case "d": return Keyboard.current.dKey;
            case "left": return Keyboard.current.leftArrowKey;
            case "right": return Keyboard.current.rightArrowKey;
            case "dpadLeft": return Gamepad.current.dpad.left;
            case "dpadRight": return Gamepad.current.dpad.right;
            case "stickLeft": return Gamepad.current.leftStick.left;
            case "stickRight": return Gamepad.current.leftStick.right;
            default: throw new JsonException("unknown key " + key);
        }
    }

    static void Print(int number, Tick tick, ArenaScene scene, IEnumerable<string> seen)
    {
        Transform cam = scene.Camera.transform;
        Console.WriteLine($"tick {number} {NetworkManager.CurrentGameState} {NetworkManager.GameMode}: {tick.note}");
        Console.WriteLine($"  camera {cam.position} yaw {cam.eulerAngles.y:F1} fov {scene.Camera.fieldOfView:F1} " +
                          $"near {scene.Camera.nearClipPlane:F2}, own bike {(scene.LocalBike.GetComponent<Renderer>().enabled ? "shown" : "hidden")}");
        // The walls are printed only once, on the first tick.
        if (number == 1)
            foreach (Transform wall in ArenaScene.Children(scene.Arena.transform))
                Console.WriteLine($"  wall at {wall.position} yaw {wall.eulerAngles.y:F0} colour " +
                                  wall.GetComponent<Renderer>().sharedMaterial.GetColor("_BaseColor"));
        foreach (string id in seen)
        {
            // A null myPlayerId matches no id, so then no player is skipped.
            if (id == scene.Network.myPlayerId)
                continue;
            if (!scene.Opponents.TryGetOpponent(id, out Transform bike, out Renderer body))
            {
                Console.WriteLine($"  opponent {id}: none");
                continue;
            }
            GameObject trail = GameObject.Find("Trail_" + id);
            // Only active segments are counted, but the material is read from the first child
            // whether or not that child is active.
            int segments = trail == null ? 0 : ArenaScene.Children(trail.transform).Count(s => s.gameObject.activeSelf);
            Material trailMaterial = (trail == null ? null : ArenaScene.Children(trail.transform).FirstOrDefault())?.GetComponent<Renderer>().sharedMaterial;
            Console.WriteLine($"  opponent {id}: at {bike.position} yaw {bike.eulerAngles.y:F1} " +
                              $"{(body.enabled ? "shown" : "hidden")} colour {BikeColor.HighlightMaterial(body).color} " +
                              $"hum {bike.GetComponent<AudioSource>().volume:F2} trail {segments} segments" +
                              (trailMaterial == null ? "" : $" alpha {trailMaterial.color.a:F2} queue {trailMaterial.renderQueue}"));
        }
        // Several bursts can exist at once, so their particles are summed.
        int burst = EngineLoop.Objects.Where(o => o.name == "CrashBurst").Sum(o => o.GetComponent<ParticleSystem>().particleCount);
        ParticleSystem shatter = GameObject.Find("TrailShatter")?.GetComponent<ParticleSystem>();
        // The local bike's first child is read as the sparks emitter.
        ParticleSystem sparks = scene.LocalBike.transform.GetChild(0).GetComponent<ParticleSystem>();
        Console.WriteLine($"  crash burst shards {burst}, shatter shards {shatter?.particleCount ?? 0}, " +
                          $"sparks rate {sparks.emission.rateOverTime.constant:F0} alive {sparks.particleCount}, " +
                          $"bike roll {scene.LocalBike.transform.eulerAngles.z:F2}, listener volume {AudioListener.volume:F2}");
        // Plays are grouped by clip name, and each group shows its first clip's frequency: two
        // crashes at 48000 Hz give "CrashSound@48000 x2", even if one of them came after a rate
        // change.
        string sounds = string.Join(", ", AudioSource.Played.GroupBy(p => p.clip.name)
            .Select(g => $"{g.Key}@{g.First().clip.frequency} x{g.Count()}"));
        // Cleared after each tick, so each line lists only that tick's sounds.
        AudioSource.Played.Clear();
        Console.WriteLine("  sounds: " + (sounds.Length == 0 ? "none" : sounds));
    }
}
