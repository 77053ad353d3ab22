/*
 * One player as the server's snapshot reports it. Positions are on the ground plane, so a pos or
 * corner's y is the world z. The host fills an array of these into NetworkManager.ServerPlayers on
 * every snapshot.
 */
using UnityEngine;

// One remote or local player of the latest server snapshot.
[System.Serializable]
public class ServerPlayer
{
    public string id;
    public bool alive;
    /// <summary>
    /// The player's fixed place in the lobby; spectator cycling and the hum's pitch follow it.
    /// </summary>
    public int slot;
    public Vector2 pos;
    public Vector2 dir;
    /// <summary>
    /// The trail's turning points in order, from its start; the trail runs on from the last one
    /// to pos.
    /// </summary>
    public Vector2[] corners;
    /// <summary>
    /// Packed 0xRRGGBB, or -1 while the player has no colour yet.
    /// </summary>
    public int color = -1;
}
