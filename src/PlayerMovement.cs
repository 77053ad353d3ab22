/*
 * The local bike's shared state that other scripts read: whether the bike is still alive this
 * round and how strongly the slipstream boost is running, from 0 to 1.
 */
using UnityEngine;

// The local player's bike.
public class PlayerMovement : MonoBehaviour
{
    public static bool LocalAlive = true;
    public static float BoostIntensity;
}
