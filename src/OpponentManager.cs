/*
 * Mirrors every remote player from the latest server snapshot, once per frame. Each player id gets
 * a bike instance that eases toward the server position and heading, plus a pool of stretched cube
 * segments laid between the server's trail corners. Update first drops views whose ids left the
 * snapshot. During countdown, play or game over it then spawns missing views, syncs wall height
 * and colour, handles death and revival transitions, moves the bike and redraws the trail. Fixed
 * trail runs are rebuilt only when the corner count changes; the last run, from the final corner
 * to the bike, is redrawn every frame.
 */
using System.Collections.Generic;
using UnityEngine;

// Drives all non-local players on a synced course: a highlighted (and tintable) bike plus a
// straight-run trail per player.
//
// State comes from the server's ticks via NetworkManager.ServerPlayers (the standard and labyrinth
// variants alike): position for the bike, direction for its yaw, the corner list for the straight
// trail runs, and alive/color for the death and color rules.
public class OpponentManager : MonoBehaviour
{
    /// <summary>
    /// The bike and its Renderer are taken from the prefab's root object, so the root must carry
    /// the body renderer.
    /// </summary>
    public GameObject opponentPrefab;
    /// <summary>
    /// Template only: each opponent gets its own copy in SpawnOpponent, and the copy is what gets
    /// tinted.
    /// </summary>
    public Material opponentTrailMaterial;

    private class OpponentView
    {
        public GameObject bike;
        public Renderer renderer;
        public Material bikeMaterial;
        public Material trailMaterial;         // own copy, tinted per player color
        /// <summary>
        /// Segment i spans corner i to corner i+1; index n-1 is the live run to the bike. Segments
        /// past the current count stay pooled and inactive.
        /// </summary>
        public readonly List<Transform> segments = new List<Transform>();
        public GameObject trailRoot;           // holds this player's segments
        public float trailHeight;              // current wall height: labyrinth = 4 (and translucent), standard = 1

        // Death + color state. appliedColor is the last synced color applied to the materials
        // (-1 = none yet). cornerCount is the corner count of the last full trail layout
        // (-1 forces a refresh).
        public bool isDead;
        /// <summary>
        /// Point up to which a dead player's trail has already been shattered; it advances each
        /// time a new stretch is emitted.
        /// </summary>
        public Vector3 deadHead;
        public bool deadHeadValid;
        public int appliedColor = -1;
        public int cornerCount = -1;
    }

    /// <summary>
    /// Keyed by server player id; the local player is never added because Update skips myPlayerId.
    /// </summary>
    private readonly Dictionary<string, OpponentView> opponents = new Dictionary<string, OpponentView>();
    // Reusable lookup sets for PruneDisconnected — avoids per-frame LINQ allocations.
    private readonly HashSet<string> activeIds = new HashSet<string>();
    private readonly List<string> removedIds = new List<string>();

    // Returns an opponent's root transform and body renderer.
    public bool TryGetOpponent(string id, out Transform bike, out Renderer bodyRenderer)
    {
        // Also fails when the bike object has been destroyed, since Unity's null check on a
        // destroyed object is true.
        if (opponents.TryGetValue(id, out OpponentView view) && view.bike != null)
        {
            bike = view.bike.transform;
            bodyRenderer = view.renderer;
            return true;
        }
        bike = null;
        bodyRenderer = null;
        return false;
    }

    void Update()
    {
        if (NetworkManager.Instance == null) return;

        ServerPlayer[] serverPlayers = NetworkManager.ServerPlayers;
        if (serverPlayers == null) return; // no server snapshot yet

        // Runs before the phase check, so views of players who left are removed in every phase.
        PruneDisconnected(serverPlayers);

        // Visuals persist through the game-over screen.
        string gamePhase = NetworkManager.CurrentGameState;
        if (gamePhase != "PLAYING" && gamePhase != "COUNTDOWN" && gamePhase != "GAME_OVER") return;

        foreach (var p in serverPlayers)
        {
            if (p.id == NetworkManager.Instance.myPlayerId) continue;
            if (!opponents.TryGetValue(p.id, out OpponentView view))
                view = SpawnOpponent(p);

            // Track the mode (the mode can change between rounds): labyrinth walls are taller.
            float wantedHeight = NetworkManager.GameMode == "labyrinth" ? 4f : 1f;
            // trailHeight starts at 0, so this branch always runs on a view's first frame and sets
            // the material's blend mode; later it only runs when the mode changes between 1 and 4.
            if (view.trailHeight != wantedHeight)
            {
                view.trailHeight = wantedHeight;
                if (wantedHeight > 1f)
                    BikeColor.SetTranslucent(view.trailMaterial, 0.35f);
                else
                    BikeColor.SetOpaque(view.trailMaterial);
                // Re-applies the last synced colour after the blend-mode change; skipped while no
                // colour has arrived yet.
                if (view.appliedColor != -1)
                    BikeColor.Tint(view.trailMaterial, BikeColor.FromInt(view.appliedColor), BikeColor.GlowIntensity);
                view.cornerCount = -1; // force a layout refresh at the new wall height
            }

            // Synced player color — first sight of an opponent and mid-game color changes both
            // route through here. Dead bikes are skipped; the trail still retints.
            if (p.color != -1 && p.color != view.appliedColor)
            {
                view.appliedColor = p.color;
                Color bodyColor = BikeColor.FromInt(p.color);
                if (!view.isDead) BikeColor.Tint(view.bikeMaterial, bodyColor, BikeColor.GlowIntensity);
                BikeColor.Tint(view.trailMaterial, bodyColor, BikeColor.GlowIntensity);
            }

            // Death transition, handled once: isDead stays set until the server reports the player
            // alive again.
            if (!p.alive && !view.isDead)
            {
                // Just died this frame: hide the body, mark where the trail ends.
                view.isDead = true;
                // Gray is used when no colour has ever been synced for this player.
                Color deathColor = view.appliedColor != -1
                    ? BikeColor.FromInt(view.appliedColor)
                    : Color.gray;
                CrashBurst.Spawn(view.bike.transform.position, deathColor);
                view.renderer.enabled = false;
                // Marked at wall mid-height, the same y the trail segments are centred on, so
                // shatter effects line up with the wall.
                view.deadHead = new Vector3(p.pos.x, view.trailHeight * 0.5f, p.pos.y);
                view.deadHeadValid = true;
            }
            else if (p.alive && view.isDead)
            {
                // Alive again — restore.
                view.isDead = false;
                view.renderer.enabled = true;
                if (view.appliedColor != -1)
                    BikeColor.Tint(view.bikeMaterial, BikeColor.FromInt(view.appliedColor), BikeColor.GlowIntensity);
            }

            // Dead bikes are not moved, but the trail is still updated so its final run ends at
            // the server position.
            if (!p.alive)
            {
                // Player is gone — freeze transforms. With trail removal on, shatter the
                // stretch of trail between the last marked head and the current one.
                if (view.deadHeadValid && NetworkManager.TrailRemovalOn)
                {
                    Vector3 currentHead = new Vector3(p.pos.x, view.trailHeight * 0.5f, p.pos.y);
                    // 0.01 is the squared distance, so a stretch is emitted only after the head
                    // moves more than 0.1 units. The mark then advances, so no stretch is emitted
                    // twice.
                    if ((currentHead - view.deadHead).sqrMagnitude > 0.01f)
                    {
                        Color c = view.appliedColor != -1
                            ? BikeColor.FromInt(view.appliedColor)
                            : Color.gray;
                        TrailShatter.EmitAlong(view.deadHead, currentHead, c, view.trailHeight);
                        view.deadHead = currentHead;
                    }
                }
                UpdateTrail(view, p);
                continue;
            }

            // Position straight from the server, lerped for smooth rendering between samples.
            Vector3 targetBikePos = new Vector3(p.pos.x, 0.5f, p.pos.y);
            // Snap if we are far off.
            if ((view.bike.transform.position - targetBikePos).sqrMagnitude > 400f) // > 20 units
                view.bike.transform.position = targetBikePos;
            else
                view.bike.transform.position = Vector3.Lerp(view.bike.transform.position, targetBikePos, 15f * Time.deltaTime);

            // Atan2(x, y) gives the yaw from +Z toward +X: dir (0,1) yields 0° and (1,0) yields
            // 90°, because the server's 2D y maps to world z.
            float targetRotation = Mathf.Atan2(p.dir.x, p.dir.y) * Mathf.Rad2Deg;
            view.bike.transform.rotation = Quaternion.Lerp(
                view.bike.transform.rotation,
                Quaternion.Euler(0, targetRotation, 0),
                15f * Time.deltaTime);

            UpdateTrail(view, p);
        }
    }

    private OpponentView SpawnOpponent(ServerPlayer p)
    {
        GameObject bike = Instantiate(opponentPrefab);
        // Placed at the server position, so a player first seen dead crashes and is framed there.
        bike.transform.position = new Vector3(p.pos.x, 0.5f, p.pos.y);
        Renderer renderer = bike.GetComponent<Renderer>();
        bike.AddComponent<OpponentHum>().SetIdentity(p.id, p.slot);
        // trailMaterial is a fresh copy, so tinting it changes neither the asset nor other
        // opponents' trails.
        var view = new OpponentView
        {
            bike = bike,
            renderer = renderer,
            bikeMaterial = BikeColor.HighlightMaterial(renderer),
            trailMaterial = new Material(opponentTrailMaterial),
            trailRoot = new GameObject("Trail_" + p.id)
        };
        opponents.Add(p.id, view);
        return view;
    }

    /// <summary>
    /// n corners give n-1 fixed runs plus one live run from the last corner. For example, 3 corners
    /// lay out segments 0 and 1 between corners and segment 2 to the bike.
    /// </summary>
    private void UpdateTrail(OpponentView view, ServerPlayer p)
    {
        int n = p.corners != null ? p.corners.Length : 0;
        if (n == 0)
        {
            for (int i = 0; i < view.segments.Count; i++)
                view.segments[i].gameObject.SetActive(false);
            view.cornerCount = 0;
            return;
        }

        float half = view.trailHeight * 0.5f;
        // The fixed runs are redone only when a corner is added or removed, or when cornerCount
        // has been reset to -1 after a height change.
        if (view.cornerCount != n)
        {
            view.cornerCount = n;
            for (int i = 0; i < n - 1; i++)
            {
                Vector3 a = new Vector3(p.corners[i].x, half, p.corners[i].y);
                Vector3 b = new Vector3(p.corners[i + 1].x, half, p.corners[i + 1].y);
                LayoutSegment(GetSegment(view, i), a, b, view.trailHeight);
            }
            // Deactivates stale segments from index n upward; segment n-1 is reactivated below by
            // GetSegment.
            for (int i = n; i < view.segments.Count; i++)
                view.segments[i].gameObject.SetActive(false);
        }

        Vector3 start = new Vector3(p.corners[n - 1].x, half, p.corners[n - 1].y);
        Vector3 end;
        if (!p.alive)
        {
            // For a dead player the live run ends exactly at the server position rather than at
            // the frozen bike.
            end = new Vector3(p.pos.x, half, p.pos.y);
        }
        else
        {
            Vector3 dir = new Vector3(p.dir.x, 0, p.dir.y);
            // Projects the smoothed bike position onto the heading from the last corner, keeping
            // the run straight and never negative. Start (0,_,0), dir (1,0) and bike (5,0.5,0.3)
            // give len 5 and end (5,half,0).
            float len = Mathf.Max(0f, Vector3.Dot(view.bike.transform.position - start, dir));
            end = start + dir * len;
            // The end is clamped to the square from -150 to 150 on x and z.
            end.x = Mathf.Clamp(end.x, -CrashBurst.ArenaHalfSize, CrashBurst.ArenaHalfSize);
            end.z = Mathf.Clamp(end.z, -CrashBurst.ArenaHalfSize, CrashBurst.ArenaHalfSize);
            end.y = half;
        }
        LayoutSegment(GetSegment(view, n - 1), start, end, view.trailHeight);
    }

    private Transform GetSegment(OpponentView view, int index)
    {
        // The pool grows lazily up to the requested index; the collider is destroyed so the walls
        // are only visual.
        while (view.segments.Count <= index)
        {
            GameObject seg = GameObject.CreatePrimitive(PrimitiveType.Cube);
            seg.name = "Segment";
            Destroy(seg.GetComponent<Collider>());
            seg.transform.SetParent(view.trailRoot.transform, false);
            // All of a view's segments share trailMaterial, so one Tint call recolours the whole
            // trail.
            seg.GetComponent<Renderer>().sharedMaterial = view.trailMaterial;
            view.segments.Add(seg.transform);
        }
        Transform t = view.segments[index];
        t.gameObject.SetActive(true);
        return t;
    }

    private static void LayoutSegment(Transform segment, Vector3 a, Vector3 b, float height)
    {
        // y is dropped, so only the horizontal offset sets direction and length.
        Vector3 diff = b - a;
        diff.y = 0f;
        float len = diff.magnitude;
        // The cube is centred at the midpoint and stretched along z. For a=(0,0.5,0) and
        // b=(0,0.5,10) this gives position (0,0.5,5) and scale (0.1,1,10).
        segment.position = (a + b) * 0.5f;
        // Zero-length runs get the identity rotation instead of a LookRotation on a zero vector.
        segment.rotation = len > 0.0001f ? Quaternion.LookRotation(diff / len) : Quaternion.identity;
        segment.localScale = new Vector3(0.1f, height, len);
    }

    private void PruneDisconnected(ServerPlayer[] players)
    {
        // With no views there is nothing to prune.
        if (opponents.Count == 0) return;

        activeIds.Clear();
        foreach (var rp in players)
            activeIds.Add(rp.id);

        // Ids are collected first because the dictionary cannot be changed while it is being
        // enumerated.
        removedIds.Clear();
        foreach (var kvp in opponents)
            if (!activeIds.Contains(kvp.Key))
                removedIds.Add(kvp.Key);

        foreach (string id in removedIds)
        {
            var view = opponents[id];
            // Destroying trailRoot also removes every pooled segment parented under it.
            Destroy(view.trailRoot);
            Destroy(view.bike);
            // The trail copy and the bike's material instances belong to this view alone.
            Destroy(view.trailMaterial);
            foreach (Material m in view.renderer.sharedMaterials)
                Destroy(m);
            opponents.Remove(id);
        }
    }
}
