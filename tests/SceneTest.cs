// Shared set-up for the tests: a fresh scene built as the example builds it, the game state reset
// to the lobby, and helpers to run frames and describe server players.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test, so this constructor resets everything before every
/// test.
/// </summary>
public abstract class SceneTest
{
    protected static readonly Color Red = new Color(1f, 0f, 0f);
    protected readonly ArenaScene Scene;

    protected SceneTest()
    {
        // The static game state outlives each scene, so it is reset to the lobby, standard mode,
        // no players, alive and unboosted.
        EngineLoop.UnloadScene();
        NetworkManager.CurrentGameState = "LOBBY";
        NetworkManager.GameMode = "standard";
        NetworkManager.ServerPlayers = null;
        NetworkManager.TrailRemovalOn = false;
        PlayerMovement.LocalAlive = true;
        PlayerMovement.BoostIntensity = 0f;
        // A fresh prefs file for each test keeps saved levels from leaking between tests.
        PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "lightbike-test-prefs-" + Guid.NewGuid() + ".txt");
        Scene = ArenaScene.Build();
        Scene.Network.myPlayerId = "me";
        // The local bike starts at the origin facing +z, which the camera offsets in the tests
        // assume.
        Scene.PlaceLocalBike(new Vector2(0f, 0f), new Vector2(0f, 1f));
        // Clearing here means only sounds played by the test itself are counted.
        AudioSource.Played.Clear();
    }

    protected static void Run(int frames)
    {
        // Each frame is a fixed 1/60 s step, so 60 frames is one second.
        for (int i = 0; i < frames; i++)
            EngineLoop.RunFrame(1f / 60f);
    }

    /// <summary>
    /// Players start alive and heading +z. The corners are the trail's turning points, in order.
    /// </summary>
    protected static ServerPlayer Player(string id, int slot, float x, float z, params Vector2[] corners) =>
        new ServerPlayer { id = id, alive = true, slot = slot, pos = new Vector2(x, z), dir = new Vector2(0f, 1f), corners = corners };

    /// <summary>
    /// This returns zero until a shatter has created the emitter.
    /// </summary>
    protected static int ShatterCount() => GameObject.Find("TrailShatter")?.GetComponent<ParticleSystem>().particleCount ?? 0;

    protected static string[] PlayedClips() => AudioSource.Played.Select(p => p.clip.name).ToArray();

    protected Transform Opponent(string id)
    {
        Scene.Opponents.TryGetOpponent(id, out Transform bike, out _);
        return bike;
    }

    // True when the camera is aimed straight at the target.
    protected bool CameraLooksAt(Transform target)
    {
        Transform cam = Scene.Camera.transform;
        // The 0.9999 threshold allows less than one degree of error.
        return Vector3.Dot(cam.forward, (target.position - cam.position).normalized) > 0.9999f;
    }

    /// <summary>
    /// The tolerance is the straight-line distance between the two vectors.
    /// </summary>
    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");
}
