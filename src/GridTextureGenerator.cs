/*
 * The arena floor's grid component. Its background colour is the one the arena walls take on, so
 * the floor and the walls match.
 */
using UnityEngine;

// The arena floor.
public class GridTextureGenerator : MonoBehaviour
{
    public Color backgroundColor = new Color(0f, 0f, 0.067f);
}
