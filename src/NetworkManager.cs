/*
 * Holds the client's view of the game as the server last reported it: the phase, the mode, the
 * players and the trail-removal rule are static so every script reads them directly. The instance
 * carries this client's own role and id, and registers itself as Instance in Awake. The connection
 * that fills these fields belongs to the host.
 */
using UnityEngine;

// The client's game state, shared by the camera, the opponents and the effects.
public class NetworkManager : MonoBehaviour
{
    public static NetworkManager Instance;
    /// <summary>
    /// "LOBBY", "COUNTDOWN", "PLAYING" or "GAME_OVER".
    /// </summary>
    public static string CurrentGameState = "LOBBY";
    /// <summary>
    /// "labyrinth" or "standard".
    /// </summary>
    public static string GameMode = "standard";
    /// <summary>
    /// Every player of the latest snapshot, this client's own included; null before the first one.
    /// </summary>
    public static ServerPlayer[] ServerPlayers;
    public static bool TrailRemovalOn;

    public bool isSpectator;
    public string myPlayerId;

    private void Awake()
    {
        Instance = this;
    }
}
