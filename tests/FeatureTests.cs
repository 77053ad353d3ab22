// One test for each thing the client does, through the scene the example builds.
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Each test drives the shared scene a fixed number of frames and then checks one visible or
/// audible result. The base constructor rebuilds the scene before every test.
/// </summary>
public class FeatureTests : SceneTest
{
    [Fact]
    public void ArenaWallsStandAtTheEdgesFacingTheCentreInTheFloorColour()
    {
        // One frame lets the walls be built before they are read.
        Run(1);
        Transform[] walls = ArenaScene.Children(Scene.Arena.transform);
        Color floor = Scene.Arena.GetComponent<GridTextureGenerator>().backgroundColor;
        // Four distinct positions means one wall per side, with no duplicates.
        Assert.Equal(4, walls.Select(w => w.position).Distinct().Count());
        foreach (Transform wall in walls)
        {
            // The larger of |x| and |z| being 150 puts each wall on the edge of the square,
            // whichever axis it sits on.
            Assert.Equal(150f, Mathf.Max(Mathf.Abs(wall.position.x), Mathf.Abs(wall.position.z)), 3);
            // The wall's forward vector must point at the origin to within about 2.6 degrees, so
            // every wall faces inward.
            Assert.True(Vector3.Dot(wall.forward, -wall.position.normalized) > 0.999f);
            Material material = wall.GetComponent<Renderer>().sharedMaterial;
            Assert.Equal(floor, material.GetColor("_BaseColor"));
            // The first pixel of the base map must be opaque and pixel 255 fully transparent.
            Color32[] gradient = material.GetTexture("_BaseMap").GetPixels32();
            Assert.Equal(255, gradient[0].a);
            Assert.Equal(0, gradient[255].a);
        }
    }

    [Fact]
    public void BikeColourTintsOnlyTheHighlightShellOfOneBike()
    {
        // The top byte of 0x7F33CCFF is dropped. 0x33 and 0xCC become red and green over 255, 0xFF
        // gives blue 1, and alpha comes out as 1.
        Assert.Equal(new Color(0x33 / 255f, 0xCC / 255f, 1f, 1f), BikeColor.FromInt(0x7F33CCFF));
        // Two instances of one prefab are made so that the check on the second shows tinting one
        // shell leaves the other white.
        Renderer first = Object.Instantiate(Scene.Opponents.opponentPrefab).GetComponent<Renderer>();
        Renderer second = Object.Instantiate(Scene.Opponents.opponentPrefab).GetComponent<Renderer>();
        Material shell = BikeColor.HighlightMaterial(first);
        Assert.StartsWith("BikeHighlight", shell.name);

        BikeColor.SetTranslucent(shell, 0.4f);
        BikeColor.Tint(shell, Red);
        Assert.Equal(new Color(1f, 0f, 0f, 0.4f), shell.color);
        // The emission goes past 1: red gives an emission red channel of 4, while the base colour
        // keeps the 0.4 alpha set just before.
        Assert.Equal(4f, shell.GetColor("_EmissionColor").r);
        Assert.Equal(Color.white, BikeColor.HighlightMaterial(second).color);

        // SetOpaque restores full alpha and a render queue of -1, which makes Unity use the
        // shader's own queue.
        BikeColor.SetOpaque(shell);
        Assert.Equal(1f, shell.color.a);
        Assert.Equal(-1, shell.renderQueue);
    }

    [Fact]
    public void ChaseCameraFollowsSnapsOnAJumpShakesWithBoostAndPullsBackOnDeath()
    {
        Transform cam = Scene.Camera.transform;
        // The base constructor placed the bike at the origin facing +z, so the camera rests 18
        // behind it and 8.5 above it.
        Run(1);
        Near(new Vector3(0f, 8.5f, -18f), cam.position);
        Assert.True(CameraLooksAt(Scene.LocalBike.transform));

        // Facing +x from (100, 0), the same offset puts the camera at x = 100 − 18 = 82.
        Scene.PlaceLocalBike(new Vector2(100f, 0f), new Vector2(1f, 0f));
        Run(1);
        Near(new Vector3(82f, 8.5f, 0f), cam.position);

        // Shake runs only in PLAYING. After 30 frames it must have moved the camera, but by no
        // more than 0.25 from its rest point.
        NetworkManager.CurrentGameState = "PLAYING";
        PlayerMovement.BoostIntensity = 1f;
        Run(30);
        float shake = (cam.position - new Vector3(82f, 8.5f, 0f)).magnitude;
        Assert.InRange(shake, 0.0001f, 0.25f);

        PlayerMovement.BoostIntensity = 0f;
        PlayerMovement.LocalAlive = false;
        // 300 frames (5 s) let the pull-back settle. The 18 back and 8 up offsets scale by 1.7
        // over a 0.5 base height, which gives (69.4, 14.1, 0).
        Run(300);
        Near(new Vector3(100f - 18f * 1.7f, 0.5f + 8f * 1.7f, 0f), cam.position, 0.05f);
    }

    [Fact]
    public void GameOverCameraOrbitsTheBike()
    {
        Transform cam = Scene.Camera.transform;
        Run(1);
        NetworkManager.CurrentGameState = "GAME_OVER";
        // The orbit gets 300 frames to take over before sampling; the 60 frames after that are one
        // second.
        Run(300);
        Vector3 before = cam.position;
        Run(60);
        Vector3 after = cam.position;
        // The orbit keeps a height of 6.5 and a radius of 12 to 13 around the bike at the origin.
        Assert.Equal(6.5f, after.y, 2);
        Assert.InRange(new Vector3(after.x, 0f, after.z).magnitude, 12f, 13f);
        // The yaw change over that second must round to 40 degrees, so the orbit turns at 40
        // degrees per second.
        float turned = Mathf.Atan2(after.x, after.z) - Mathf.Atan2(before.x, before.z);
        Assert.Equal(40f, turned * Mathf.Rad2Deg, 0);
        Assert.True(CameraLooksAt(Scene.LocalBike.transform));
    }

    [Fact]
    public void LabyrinthRacesUseTheFirstPersonViewWithABoostKick()
    {
        Renderer ownBike = Scene.LocalBike.GetComponent<Renderer>();
        NetworkManager.GameMode = "labyrinth";
        NetworkManager.CurrentGameState = "COUNTDOWN";
        Scene.PlaceLocalBike(new Vector2(10f, 20f), new Vector2(1f, 0f));
        Run(1);
        // The first-person camera sits 0.55 ahead along the +x heading and 0.88 up. It uses a 0.03
        // near plane and hides the rider's own bike.
        Near(new Vector3(10.55f, 0.88f, 20f), Scene.Camera.transform.position);
        Assert.Equal(0.03f, Scene.Camera.nearClipPlane);
        Assert.False(ownBike.enabled);

        NetworkManager.CurrentGameState = "PLAYING";
        PlayerMovement.BoostIntensity = 1f;
        // Two seconds of full boost widen the view to just under 82 degrees.
        Run(120);
        Assert.InRange(Scene.Camera.fieldOfView, 81.9f, 82f);

        // Switching back to standard restores a 70-degree view, a 0.3 near plane and the visible
        // bike within one frame.
        NetworkManager.GameMode = "standard";
        Run(1);
        Assert.Equal(0.3f, Scene.Camera.nearClipPlane);
        Assert.Equal(70f, Scene.Camera.fieldOfView);
        Assert.True(ownBike.enabled);
    }

    [Fact]
    public void AfterTheCrashDelayTheCameraFollowsTheNearestLiveBikeAndCycles()
    {
        NetworkManager.CurrentGameState = "PLAYING";
        // From the local bike at the origin, "near" is 10 away and "far" is 80 away.
        NetworkManager.ServerPlayers = new[] { Player("me", 0, 0f, 0f), Player("near", 1, 10f, 0f), Player("far", 2, -80f, 0f) };
        Run(1);
        PlayerMovement.LocalAlive = false;
        // Two seconds after the crash the camera still watches the wreck. Twenty frames later it
        // has moved to the nearest live bike.
        Run(120);
        Assert.True(CameraLooksAt(Scene.LocalBike.transform));
        Run(20);
        Assert.True(CameraLooksAt(Opponent("near")));

        // D steps to the next live bike and plays the UiBlip3200 cue.
        Keyboard.current.dKey.Press();
        Run(1);
        Assert.True(CameraLooksAt(Opponent("far")));
        Assert.Contains("UiBlip3200", PlayedClips());
    }

    [Fact]
    public void OpponentsAreMirroredWithHumColourMotionAndTrail()
    {
        NetworkManager.CurrentGameState = "PLAYING";
        // Red's trail runs through the corners (0,-10) and (0,0). Its heading is changed to +x
        // after the player is built.
        ServerPlayer red = Player("red", 1, 5f, 0f, new Vector2(0f, -10f), new Vector2(0f, 0f));
        red.dir = new Vector2(1f, 0f);
        red.color = 0xFF0000;
        NetworkManager.ServerPlayers = new[] { Player("me", 0, 0f, -50f), red };
        Run(1);
        Transform bike = Opponent("red");
        // Opponents sit at y 0.5. A yaw strictly between 0 and 90 after one frame shows the turn
        // toward +x is eased, not snapped.
        Near(new Vector3(5f, 0.5f, 0f), bike.position);
        Assert.InRange(bike.eulerAngles.y, 1f, 89f);
        AudioSource hum = bike.GetComponent<AudioSource>();
        // The hum is a looping, fully 3D source that plays on the bike.
        Assert.True(hum.loop && hum.isPlaying && hum.spatialBlend == 1f);
        Assert.Equal(Red, BikeColor.HighlightMaterial(bike.GetComponent<Renderer>()).color);

        Transform[] segments = ArenaScene.Children(GameObject.Find("Trail_red").transform);
        // Two corners make two segments: one from corner to corner and one from the last corner to
        // the live position.
        Assert.Equal(2, segments.Length);
        // The first segment spans z -10 to 0, so it is centred at z −5 and scaled 0.1 thick, 1
        // high and 10 long.
        Near(new Vector3(0f, 0.5f, -5f), segments[0].position);
        Near(new Vector3(0.1f, 1f, 10f), segments[0].localScale);
        // The second segment runs from (0,0) to the bike at (5,0), so it is centred at x 2.5.
        Near(new Vector3(2.5f, 0.5f, 0f), segments[1].position);
        Assert.Equal(Red, segments[1].GetComponent<Renderer>().sharedMaterial.color);

        // A jump to x 9 moves the bike only to 6 in one frame. A second later the yaw has reached
        // 90.
        red.pos = new Vector2(9f, 0f);
        Run(1);
        Near(new Vector3(6f, 0.5f, 0f), bike.position);
        Run(60);
        Assert.Equal(90f, bike.eulerAngles.y, 1);
    }

    [Fact]
    public void ADeadOpponentBurstsAndItsRemovedTrailShattersUntilItRevives()
    {
        NetworkManager.CurrentGameState = "PLAYING";
        // With TrailRemovalOn, a dead player's trail can be removed and shattered.
        NetworkManager.TrailRemovalOn = true;
        ServerPlayer red = Player("red", 1, 0f, 20f, new Vector2(0f, 0f));
        red.color = 0xFF0000;
        NetworkManager.ServerPlayers = new[] { red };
        Run(10);
        Renderer body = Opponent("red").GetComponent<Renderer>();

        red.alive = false;
        Run(1);
        Assert.False(body.enabled);
        Assert.Equal(0f, Opponent("red").GetComponent<AudioSource>().volume);
        // The crash hides the body, mutes the hum and spawns a 90-particle burst. The crash sound
        // plays at the bike's spot (0,0.5,20).
        Assert.Equal(90, EngineLoop.Objects.Single(o => o.name == "CrashBurst").GetComponent<ParticleSystem>().particleCount);
        Assert.Equal(new Vector3(0f, 0.5f, 20f), AudioSource.Played.Single(p => p.clip.name == "CrashSound").source.transform.position);

        int shards = ShatterCount();
        // Moving the dead player's reported position makes the shard count rise and plays a Tinkle
        // clip.
        red.pos = new Vector2(0f, 10f);
        Run(1);
        Assert.True(ShatterCount() > shards);
        Assert.Contains(PlayedClips(), name => name.StartsWith("Tinkle"));

        // Revival re-enables the body and puts red back on the highlight shell.
        red.alive = true;
        Run(1);
        Assert.True(body.enabled);
        Assert.Equal(Red, BikeColor.HighlightMaterial(body).color);
    }

    [Fact]
    public void CrashBurstSpawnsNinetyShardsInsideTheArenaAndCleansUp()
    {
        // x 152 lies beyond the wall at 150, so the burst is pulled in to 149.5.
        CrashBurst.Spawn(new Vector3(152f, 0.5f, -10f), Red);
        GameObject burst = GameObject.Find("CrashBurst");
        Assert.Equal(new Vector3(149.5f, 0.5f, -10f), burst.transform.position);
        Assert.Contains("CrashSound", PlayedClips());
        // Every plane after the first has its up vector pointing at the centre.
        foreach (Transform plane in CrashBurst.GetPlanes().Skip(1))
            Assert.True(Vector3.Dot(plane.rotation * Vector3.up, -plane.position.normalized) > 0.999f);

        Run(1);
        Assert.Equal(90, burst.GetComponent<ParticleSystem>().particleCount);
        // After 240 frames (4 s) the burst has been destroyed, which Unity's overloaded == reports
        // as null.
        Run(240);
        Assert.True(burst == null);
    }

    [Fact]
    public void SlipstreamWobblesAndSparksOnTheWallSide()
    {
        NetworkManager.CurrentGameState = "PLAYING";
        PlayerMovement.BoostIntensity = 1f;
        // Blue's trail runs along z 50.6, which is 0.6 from the local bike heading +x at z 50.
        Scene.PlaceLocalBike(new Vector2(0f, 50f), new Vector2(1f, 0f));
        NetworkManager.ServerPlayers = new[] { Player("blue", 2, -30f, 50.6f, new Vector2(20f, 50.6f)) };
        Run(10);
        Transform sparksTransform = Scene.LocalBike.transform.GetChild(0);
        ParticleSystem sparks = sparksTransform.GetComponent<ParticleSystem>();
        // Full boost beside the trail emits 160 sparks per second from local x −0.45, the side
        // toward the trail at +z. It also rolls the bike.
        Assert.Equal(160f, sparks.emission.rateOverTime.constant);
        Assert.Equal(-0.45f, sparksTransform.localPosition.x, 4);
        Assert.True(sparks.particleCount > 0);
        Assert.NotEqual(0f, Scene.LocalBike.transform.eulerAngles.z);

        PlayerMovement.BoostIntensity = 0f;
        Run(1);
        Assert.Equal(0f, sparks.emission.rateOverTime.constant);
        // A sine is compared because a level bike may report a roll of 0 or 360.
        Assert.Equal(0f, Mathf.Sin(Scene.LocalBike.transform.eulerAngles.z * Mathf.Deg2Rad), 4);
    }

    [Fact]
    public void TrailShatterEmitsShardsByWallSizeAndChimes()
    {
        Run(10);
        // A 10-unit wall of height 1 chimes. The same wall at height 4 adds 48 shards.
        TrailShatter.EmitAlong(Vector3.zero, new Vector3(10f, 0f, 0f), Red, 1f);
        Assert.Contains(PlayedClips(), name => name.StartsWith("Tinkle"));
        int shards = ShatterCount();
        TrailShatter.EmitAlong(Vector3.zero, new Vector3(10f, 0f, 0f), Red, 4f);
        Assert.Equal(shards + 48, ShatterCount());
        // A zero-length wall still emits one shard, and a 100-unit wall emits 72.
        TrailShatter.EmitAlong(Vector3.zero, Vector3.zero, Red, 1f);
        Assert.Equal(shards + 49, ShatterCount());
        TrailShatter.EmitAlong(Vector3.zero, new Vector3(100f, 0f, 0f), Red, 1f);
        Assert.Equal(shards + 121, ShatterCount());
    }

    [Fact]
    public void UiSfxKeepsItsLevelAndRebuildsItsCuesOnAnAudioChange()
    {
        string saved = PlayerPrefs.FilePath;
        // Level 3 is saved to this test's prefs file. Another file reads as the default 10, and
        // reloading the first file gives 3 and a listener volume of 0.09.
        UiSfx.SetLevel(3);
        PlayerPrefs.FilePath = saved + ".other";
        UiSfx.LoadSaved();
        Assert.Equal(10, UiSfx.Level);
        PlayerPrefs.FilePath = saved;
        UiSfx.LoadSaved();
        Assert.Equal(3, UiSfx.Level);
        Assert.Equal(0.09f, AudioListener.volume, 4);

        Run(1);
        UiSfx.Move();
        UiSfx.Tick();
        UiSfx.Confirm();
        UiSfx.Cancel();
        UiSfx.CountBeep();
        UiSfx.GoBeep();
        // Each of the six cues has a distinct clip.
        Assert.Equal(6, PlayedClips().Distinct().Count());

        int rate = AudioSettings.outputSampleRate;
        // After a sample-rate change, the next cue is rebuilt at 22050 Hz, and on the next frame
        // UiSfxKeepAlive is the last clip played.
        AudioSettings.Reset(new AudioConfiguration { sampleRate = 22050 });
        try
        {
            UiSfx.Tick();
            Assert.Equal(22050, AudioSource.Played.Last().clip.frequency);
            Run(1);
            Assert.Equal("UiSfxKeepAlive", AudioSource.Played.Last().clip.name);
        }
        finally
        {
            // The original rate is restored even when an assertion fails, so later tests are
            // unaffected.
            AudioSettings.Reset(new AudioConfiguration { sampleRate = rate });
        }
    }
}
