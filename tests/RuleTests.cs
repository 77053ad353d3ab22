// The rules and branches the features rest on.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Each test isolates one branch: wrapping, hiding, trail modes, pruning, throttling, suppression
/// or shader fallback.
/// </summary>
public class RuleTests : SceneTest
{
    [Fact]
    public void SpectatorCyclingSkipsDeadBikesWrapsAndNeedsTwoLiveOnes()
    {
        NetworkManager.CurrentGameState = "PLAYING";
        ServerPlayer dead = Player("dead", 1, 5f, 0f);
        dead.alive = false;
        ServerPlayer middle = Player("middle", 3, 50f, 0f);
        ServerPlayer last = Player("last", 4, -80f, 0f);
        // "dead" at distance 5 is nearer than "first" at 10. After 140 frames the camera lands on
        // "first", which shows dead bikes are skipped.
        NetworkManager.ServerPlayers = new[] { Player("me", 0, 0f, 0f), last, dead, Player("first", 2, 10f, 0f), middle };
        PlayerMovement.LocalAlive = false;
        Run(140);
        Assert.True(CameraLooksAt(Opponent("first")));

        // Left goes from "first" to "last" and right goes from "last" back to "first", so cycling
        // wraps both ways.
        Keyboard.current.leftArrowKey.Press();
        Run(1);
        Assert.True(CameraLooksAt(Opponent("last")));
        Gamepad.current.leftStick.right.Press();
        Run(1);
        Assert.True(CameraLooksAt(Opponent("first")));

        middle.alive = false;
        last.alive = false;
        AudioSource.Played.Clear();
        // With one live opponent left, cycling keeps the camera where it is and plays no blip.
        Keyboard.current.aKey.Press();
        Run(1);
        Assert.True(CameraLooksAt(Opponent("first")));
        Assert.DoesNotContain("UiBlip3200", PlayedClips());
    }

    [Fact]
    public void ASpectatorClientHidesTheBikeItRidesInFirstPerson()
    {
        NetworkManager.GameMode = "labyrinth";
        NetworkManager.CurrentGameState = "COUNTDOWN";
        // A spectator whose id is not in the snapshot rides "near" in first person. At (10,0)
        // facing +z, that puts the camera at z 0.55.
        Scene.Network.isSpectator = true;
        Scene.Network.myPlayerId = "watcher";
        NetworkManager.ServerPlayers = new[] { Player("near", 1, 10f, 0f), Player("far", 2, -40f, 0f) };
        Run(1);
        Renderer near = Opponent("near").GetComponent<Renderer>();
        Near(new Vector3(10f, 0.88f, 0.55f), Scene.Camera.transform.position);
        Assert.False(near.enabled);

        // Cycling moves the hiding to the new bike: "near" reappears and "far" is hidden.
        Keyboard.current.rightArrowKey.Press();
        Run(1);
        Assert.True(near.enabled);
        Assert.False(Opponent("far").GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void LabyrinthTrailsAreTallAndTranslucentUntilTheModeChangesBack()
    {
        NetworkManager.GameMode = "labyrinth";
        NetworkManager.CurrentGameState = "PLAYING";
        ServerPlayer red = Player("red", 1, 0f, 10f, new Vector2(0f, 0f));
        red.color = 0xFF0000;
        NetworkManager.ServerPlayers = new[] { red };
        Run(1);
        Transform segment = GameObject.Find("Trail_red").transform.GetChild(0);
        Material trail = segment.GetComponent<Renderer>().sharedMaterial;
        // Labyrinth trails get alpha 0.35, the transparent queue 3000 and a height of 4, centred
        // at y 2.
        Assert.Equal(new Color(1f, 0f, 0f, 0.35f), trail.color);
        Assert.Equal(3000, trail.renderQueue);
        Assert.Equal(4f, segment.localScale.y);
        Assert.Equal(2f, segment.position.y, 4);

        // Returning to standard restores opaque red, queue −1 and height 1 on the same material
        // and segment.
        NetworkManager.GameMode = "standard";
        Run(1);
        Assert.Equal(Red, trail.color);
        Assert.Equal(-1, trail.renderQueue);
        Assert.Equal(1f, segment.localScale.y);
    }

    [Fact]
    public void OpponentsThatLeaveTheSnapshotArePrunedInAnyPhase()
    {
        NetworkManager.CurrentGameState = "PLAYING";
        NetworkManager.ServerPlayers = new[] { Player("stays", 1, 10f, 0f, new Vector2(10f, -5f)), Player("leaves", 2, -10f, 0f, new Vector2(-10f, -5f)) };
        Run(1);
        Transform leaving = Opponent("leaves");

        // Pruning also runs in LOBBY: the dropped id's bike is destroyed and its trail object is
        // removed.
        NetworkManager.CurrentGameState = "LOBBY";
        NetworkManager.ServerPlayers = NetworkManager.ServerPlayers.Take(1).ToArray();
        Run(1);
        Assert.False(Scene.Opponents.TryGetOpponent("leaves", out _, out _));
        Assert.True(leaving == null);
        Assert.Null(GameObject.Find("Trail_leaves"));
        Assert.NotNull(Opponent("stays"));
    }

    [Fact]
    public void TrailTinkleDropsPingsThatComeTooSoon()
    {
        Run(10);
        // A second ping in the same frame is dropped. Five frames later a ping plays again, on a
        // different source.
        TrailTinkle.PingAt(new Vector3(1f, 0f, 0f));
        TrailTinkle.PingAt(new Vector3(2f, 0f, 0f));
        Assert.Single(AudioSource.Played);
        Assert.Equal(new Vector3(1f, 0f, 0f), AudioSource.Played[0].source.transform.position);
        Run(5);
        TrailTinkle.PingAt(new Vector3(3f, 0f, 0f));
        Assert.Equal(2, AudioSource.Played.Count);
        Assert.NotSame(AudioSource.Played[0].source, AudioSource.Played[1].source);
    }

    [Fact]
    public void UiSfxMoveIsSuppressedOnlyInTheFlaggedFrame()
    {
        Run(1);
        // The flag silences only Move and only for this frame; Confirm still plays.
        UiSfx.SuppressThisFrame();
        UiSfx.Move();
        UiSfx.Confirm();
        Assert.Equal(new[] { "UiBlip1300" }, PlayedClips());
        Run(1);
        UiSfx.Move();
        Assert.Equal("UiBlip2400", PlayedClips().Last());
    }

    [Fact]
    public void ArenaWallsReportAMissingShaderFallBackToLitThenGiveUp()
    {
        // Console.Error is captured so the missing-shader message can be read, then restored in
        // finally.
        TextWriter console = Console.Error;
        StringWriter errors = new StringWriter();
        Console.SetError(errors);
        try
        {
            // Without URP Unlit, four walls are still built in (0,0,0.067) and an error is logged.
            // With no shaders at all, no walls are built.
            Shader.AlwaysIncluded.Remove("Universal Render Pipeline/Unlit");
            GameObject bare = new GameObject("Bare");
            bare.AddComponent<ArenaWalls>();
            Run(1);
            Assert.Equal(4, bare.transform.childCount);
            Assert.Equal(new Color(0f, 0f, 0.067f), bare.transform.GetChild(0).GetComponent<Renderer>().sharedMaterial.GetColor("_BaseColor"));
            Assert.Contains("ArenaWalls: URP Unlit shader missing", errors.ToString());

            Shader.AlwaysIncluded.Clear();
            GameObject none = new GameObject("None");
            none.AddComponent<ArenaWalls>();
            Run(1);
            Assert.Equal(0, none.transform.childCount);
        }
        finally
        {
            Console.SetError(console);
        }
    }
}
