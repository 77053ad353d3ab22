/*
 * Does the engine host's part of building the scene: the shaders a build includes, the arena, the
 * network state object, the opponent manager with its bike prefab and trail material, the local
 * bike and the chase camera, all from the project's own components, then loads the saved UI volume.
 */
using System.Linq;
using UnityEngine;

// The scene the game's scripts run in, as the editor would have laid it out.
public class ArenaScene
{
    public GameObject Arena;
    public NetworkManager Network;
    public OpponentManager Opponents;
    public GameObject LocalBike;
    public Camera Camera;

    public static ArenaScene Build()
    {
        Shader.AlwaysIncluded.Add("Universal Render Pipeline/Unlit");
        Shader.AlwaysIncluded.Add("Universal Render Pipeline/Lit");
        Shader.AlwaysIncluded.Add("Universal Render Pipeline/Particles/Unlit");
        Shader lit = Shader.Find("Universal Render Pipeline/Lit");
        ArenaScene scene = new ArenaScene();

        scene.Arena = new GameObject("Arena");
        scene.Arena.AddComponent<GridTextureGenerator>().backgroundColor = new Color(0.02f, 0.01f, 0.12f);
        scene.Arena.AddComponent<ArenaWalls>();

        scene.Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();

        // The prefab's root carries the body renderer; its second material is the highlight shell.
        GameObject prefab = new GameObject("OpponentBike");
        prefab.transform.position = new Vector3(0f, -100f, 0f);
        prefab.AddComponent<MeshRenderer>().sharedMaterials = new[]
        {
            new Material(lit) { name = "BikeBody" },
            new Material(lit) { name = "BikeHighlight" }
        };
        scene.Opponents = new GameObject("OpponentManager").AddComponent<OpponentManager>();
        scene.Opponents.opponentPrefab = prefab;
        scene.Opponents.opponentTrailMaterial = new Material(lit) { name = "OpponentTrail" };

        scene.LocalBike = new GameObject("LocalBike");
        scene.LocalBike.AddComponent<MeshRenderer>().sharedMaterial = new Material(lit) { name = "BikeBody" };
        scene.LocalBike.AddComponent<PlayerMovement>();
        scene.LocalBike.AddComponent<SlipstreamEffects>();

        GameObject cameraObject = new GameObject("Main Camera");
        scene.Camera = cameraObject.AddComponent<Camera>();
        scene.Camera.fieldOfView = 70f;
        cameraObject.AddComponent<CameraFollow>().player = scene.LocalBike.transform;

        UiSfx.LoadSaved();
        return scene;
    }

    // Places the local bike on the ground plane at a server position, facing along dir.
    public void PlaceLocalBike(Vector2 pos, Vector2 dir)
    {
        LocalBike.transform.position = new Vector3(pos.x, 0.5f, pos.y);
        LocalBike.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg, 0f);
    }

    // A transform's children in order, for the host to inspect what the scripts built.
    public static Transform[] Children(Transform parent) =>
        Enumerable.Range(0, parent.childCount).Select(parent.GetChild).ToArray();
}
