/*
 * Each LateUpdate first chooses what to watch: the local bike, or a live opponent while
 * spectating. It then runs one of three camera behaviours: first person in labyrinth races, a slow
 * orbit at game over, or the smoothed chase follow otherwise. UpdateSpectateState reads the game
 * state, the local alive flag and the spectator role. ResolveSpectateTarget and CollectAliveOthers
 * then turn the chosen player id into an opponent transform through OpponentManager. The three
 * modes share smoothedPos, currentVelocity, hasTrackedPlayer and lastFocusPos. Orbit and first
 * person clear hasTrackedPlayer, so the chase follow snaps into place rather than easing from
 * stale values when it takes over again.
 */
using UnityEngine;
using UnityEngine.InputSystem;

// Chase camera tuned for speed. Sits behind and above the followed bike's nose
// and looks at it. The smoothed position is reset when the focus jumps far
// (respawns), so the camera snaps instead of crossing the arena. A slow orbit
// runs at game over, a first-person view is used in labyrinth mode, and after
// our own crash the camera can spectate the other live bikes.
public class CameraFollow : MonoBehaviour
{
    public Transform player;
    public float followDistance = 18f;
    public float followHeight = 8f;
    private Vector3 currentVelocity = Vector3.zero;
    /// <summary>
    /// SmoothDamp time in seconds for ordinary chase following; the dying and swoop cases use their
    /// own values.
    /// </summary>
    public float smoothTime = 0.1f;

    [Tooltip("Camera shake amplitude at full slipstream boost")]
    public float boostShake = 0.25f;

    /// <summary>
    /// Where the focus was on the previous frame. A jump of more than 10 units from this point
    /// forces a snap.
    /// </summary>
    Vector3 lastFocusPos;
    bool hasTrackedPlayer;

    Vector3 smoothedPos;
    float orbitAngle;
    bool orbiting;

    Camera cam;
    Renderer playerRenderer;
    float defaultNearClip;
    float defaultFov;
    bool fpActive;

    [Header("Death & round end")]
    [Tooltip("How much further back/up the camera sits after we crash")]
    public float deathPullback = 1.7f;
    [Tooltip("Slow victory/draw orbit around the vehicle, degrees per second")]
    public float orbitSpeed = 40f;
    public float orbitDistance = 13f;
    public float orbitHeight = 6f;

    [Header("Spectate follow")]
    [Tooltip("Seconds after our crash before the camera moves on to a live bike")]
    public float spectateDelay = 2.2f;
    [Tooltip("Damping while the camera swoops across to a new spectate target")]
    public float spectateSwoopDamping = 0.5f;

    [Header("Labyrinth (first person)")]
    public float fpForward = 0.55f;
    public float fpHeight = 0.38f;
    public float fpTurnSpeed = 12f;
    [Tooltip("Near clip while in first person — the default 0.3 slices through walls you turn close to")]
    public float fpNearClip = 0.03f;
    [Tooltip("Max rotational shake in degrees at full slipstream boost")]
    public float fpJitterDegrees = 1.6f;
    [Tooltip("Extra field of view at full slipstream boost — sells the speed up close")]
    public float fpBoostFovKick = 12f;

    // Death & spectate
    float localDeathTime = -1f;
    bool lastLocalAlive = true;

    // Spectate follow state, plus the followed opponent whose mesh is hidden
    // while watching it in first person.
    OpponentManager opponentManager;
    /// <summary>
    /// A null id means no target has been picked yet, so ResolveSpectateTarget chooses the nearest
    /// live bike.
    /// </summary>
    string spectateId;
    bool spectateActive;
    /// <summary>
    /// Reused every frame, so it is filled without a new allocation each time, and kept sorted by
    /// slot.
    /// </summary>
    readonly System.Collections.Generic.List<ServerPlayer> aliveOthers =
        new System.Collections.Generic.List<ServerPlayer>();
    bool swooping;
    Transform lastFocus;
    string hiddenOpponentId;
    Renderer hiddenOpponentRenderer;

    private void Awake()
    {
        // A steady 60 fps.
        Application.targetFrameRate = 60;
    }

    void LateUpdate()
    {
        if (player == null)
        {
            return;
        }

        string state = NetworkManager.CurrentGameState;
        UpdateSpectateState(state);

        // Spectating without a live target falls back to our own bike.
        Transform focus = player;
        bool spectating = false;
        if (spectateActive)
        {
            // This call can set spectateId as a side effect when no target was chosen yet.
            Transform target = ResolveSpectateTarget();
            if (target != null)
            {
                focus = target;
                spectating = true;
            }
        }

        // Move-to-another-bike swoop: the damping spike arms the instant the
        // target changes and latches until the camera has caught up.
        if (focus != lastFocus)
        {
            lastFocus = focus;
            // Moving lastFocusPos to the new focus keeps the 10-unit jump test below from firing.
            // Because of that, a target change eases across as a swoop instead of snapping.
            lastFocusPos = focus.position;
            if (spectating)
            {
                swooping = true;
            }
        }

        bool race = state == "COUNTDOWN" || state == "PLAYING";
        // First person is used only in labyrinth mode during countdown or play. It applies either
        // when following an opponent, or when our own bike is alive and this client is not a
        // spectator.
        bool useFirstPerson = NetworkManager.GameMode == "labyrinth"
            && race
            && (spectating
                || (PlayerMovement.LocalAlive && NetworkManager.Instance != null
                    && !NetworkManager.Instance.isSpectator));
        // Switched only on a change, because SetFirstPerson rewrites the near clip, the FOV and
        // our bike's visibility.
        if (useFirstPerson != fpActive)
        {
            SetFirstPerson(useFirstPerson);
        }
        // Only a followed opponent in first person is hidden; any other mode shows it again.
        UpdateHiddenOpponent(useFirstPerson && spectating);

        if (useFirstPerson)
        {
            FirstPersonUpdate(focus, spectating);
            return;
        }

        if (state == "GAME_OVER")
        {
            OrbitUpdate(focus);
            return;
        }

        orbiting = false;

        // Our own crash (race still running) gets the far pullback;
        // spectating pans behind the new target instead.
        bool dying = !PlayerMovement.LocalAlive && state == "PLAYING" && !spectating;
        float pullback = dying ? deathPullback : 1f;
        // The damping choice depends on the case: 0.7 s while dying, spectateSwoopDamping (0.5 s)
        // during a swoop, and smoothTime (0.1 s) otherwise.
        float damping = dying ? 0.7f : (swooping ? spectateSwoopDamping : smoothTime);

        // Sit behind and above the focus along its forward direction.
        Vector3 desiredPos = focus.position
            - focus.forward * (followDistance * pullback)
            + Vector3.up * (followHeight * pullback);

        // On a respawn jump (or the first frame) the focus has moved far, so
        // clear the smoothed position and snap behind the bike rather than
        // sweeping across the arena.
        if (!hasTrackedPlayer || (focus.position - lastFocusPos).sqrMagnitude > 100f)
        {
            hasTrackedPlayer = true;
            smoothedPos = desiredPos;
            currentVelocity = Vector3.zero;
            swooping = false;
        }
        else
        {
            smoothedPos = Vector3.SmoothDamp(smoothedPos, desiredPos, ref currentVelocity, damping);

            // Cleared once the camera is back behind the new bike, so the
            // swoop settles into normal follow damping.
            if (swooping)
            {
                // The swoop ends once the camera is within 2 units (squared 4) of its target spot.
                if ((smoothedPos - desiredPos).sqrMagnitude < 4f)
                {
                    swooping = false;
                }
            }
        }

        lastFocusPos = focus.position;

        // Chase shake at slipstream boost — scales with the boost and is
        // applied on top of the smoothing above.
        Vector3 shake = Vector3.zero;
        // Only our own boost shakes the view; a spectated bike never does.
        float boost = spectating ? 0f : PlayerMovement.BoostIntensity;
        if (boost > 0.02f)
        {
            // Perlin noise gives roughly 0..1, and subtracting 0.5 centres it. At full boost, each
            // axis moves up to about ±0.125 units with the default boostShake of 0.25.
            float t = Time.time * 22f;
            shake = new Vector3(
                Mathf.PerlinNoise(t, 1.3f) - 0.5f,
                Mathf.PerlinNoise(t, 9.2f) - 0.5f,
                0f) * (boostShake * boost);
        }
        // The offset is turned into camera space so it moves the view sideways and up. LookAt runs
        // afterwards, so the aim stays locked on the focus.
        transform.position = smoothedPos + transform.rotation * shake;
        transform.LookAt(focus);
    }

    void UpdateSpectateState(string state)
    {
        // True only when NetworkManager reports this client as a spectator.
        bool spectatorClient = NetworkManager.Instance != null && NetworkManager.Instance.isSpectator;
        bool alive = PlayerMovement.LocalAlive;

        // Records the death time only on the alive-to-dead edge, so spectateDelay counts from the
        // crash itself.
        if (alive != lastLocalAlive)
        {
            lastLocalAlive = alive;
            if (!alive)
            {
                localDeathTime = Time.time;
            }
        }

        bool race = state == "COUNTDOWN" || state == "PLAYING";

        if (spectatorClient)
        {
            // A spectator client follows other bikes through countdown, play and game over.
            spectateActive = race || state == "GAME_OVER";
        }
        else
        {
            // A fresh death must not reuse the previous race's spectate id.
            if (alive || state == "LOBBY")
            {
                spectateActive = false;
                spectateId = null;
            }
            else if (state == "PLAYING" && !spectateActive && Time.time - localDeathTime >= spectateDelay)
            {
                spectateActive = true;
                spectateId = null;
            }
        }

        // Cycling between bikes is only allowed while a race is counting down or running.
        if (spectateActive && race)
        {
            HandleCycleInput();
        }
    }

    void HandleCycleInput()
    {
        Keyboard kb = Keyboard.current;
        Gamepad gp = Gamepad.current;
        bool left = (kb != null && (kb.aKey.wasPressedThisFrame || kb.leftArrowKey.wasPressedThisFrame))
                    || (gp != null && (gp.dpad.left.wasPressedThisFrame || gp.leftStick.left.wasPressedThisFrame));
        bool right = (kb != null && (kb.dKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame))
                     || (gp != null && (gp.dpad.right.wasPressedThisFrame || gp.leftStick.right.wasPressedThisFrame));
        // The left keys step -1 and the right keys +1; if both are pressed in the same frame,
        // right wins.
        int step = right ? 1 : (left ? -1 : 0);
        if (step == 0)
        {
            return;
        }

        CollectAliveOthers();
        // With fewer than two live opponents, there is no other bike to switch to.
        if (aliveOthers.Count < 2)
        {
            return;
        }

        // If spectateId is not in the list, stepping starts from index 0.
        int current = 0;
        for (int i = 0; i < aliveOthers.Count; i++)
        {
            if (aliveOthers[i].id == spectateId)
            {
                current = i;
                break;
            }
        }

        int count = aliveOthers.Count;
        // C#'s % can return a negative number, hence adding count and taking the modulo again. For
        // example, with 3 bikes at index 0 and step -1, (-1 % 3 + 3) % 3 = 2.
        spectateId = aliveOthers[((current + step) % count + count) % count].id;
        swooping = true;
        UiSfx.Tick();
    }

    Transform ResolveSpectateTarget()
    {
        if (opponentManager == null)
        {
            // Found once and then cached. With no OpponentManager in the scene, spectating returns
            // null and the camera stays on our own bike.
            opponentManager = Object.FindFirstObjectByType<OpponentManager>();
        }
        if (opponentManager == null)
        {
            return null;
        }

        CollectAliveOthers();
        if (aliveOthers.Count == 0)
        {
            return null;
        }

        ServerPlayer target = null;
        foreach (ServerPlayer candidate in aliveOthers)
        {
            if (candidate.id == spectateId)
            {
                target = candidate;
                break;
            }
        }

        // No current target: nearest live bike on the ground plane, so the
        // camera picks up whoever is racing next to us.
        if (target == null)
        {
            // Ranks bikes by distance from whatever the camera was last following.
            Vector3 anchor = lastFocus != null ? lastFocusPos : player.position;
            float best = float.MaxValue;
            foreach (ServerPlayer candidate in aliveOthers)
            {
                // The server position is treated as a ground-plane pair: its y becomes world z,
                // and height is ignored.
                Vector3 candidatePos = new Vector3(candidate.pos.x, 0f, candidate.pos.y);
                float d = (candidatePos - new Vector3(anchor.x, 0f, anchor.z)).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    target = candidate;
                }
            }
            // Storing the id keeps the camera on this bike in later frames instead of re-picking
            // the nearest one each time.
            spectateId = target.id;
        }

        // If this id has no opponent object, the camera falls back to our own bike for this frame,
        // while spectateId is kept.
        if (!opponentManager.TryGetOpponent(target.id, out Transform focusTransform, out _))
        {
            return null;
        }
        return focusTransform;
    }

    void CollectAliveOthers()
    {
        aliveOthers.Clear();
        ServerPlayer[] all = NetworkManager.ServerPlayers;
        if (all == null || NetworkManager.Instance == null)
        {
            return;
        }

        string myId = NetworkManager.Instance.myPlayerId;
        foreach (ServerPlayer p in all)
        {
            if (p.alive && p.id != myId)
            {
                aliveOthers.Add(p);
            }
        }
        // Sorting by slot gives a stable cycling order, whatever order the server array arrives
        // in.
        aliveOthers.Sort((a, b) => a.slot.CompareTo(b.slot));
    }

    // Hides the followed bike's own mesh in first person (it otherwise sits
    // inside the lens), restoring it the moment the follow ends or switches.
    void UpdateHiddenOpponent(bool wantHidden)
    {
        // When the target hasn't changed, nothing is touched, so renderer state is not rewritten
        // every frame.
        string targetId = wantHidden ? spectateId : null;
        if (targetId == hiddenOpponentId)
        {
            return;
        }

        if (hiddenOpponentRenderer != null)
        {
            // The bike may already be crashed — don't show it again just to
            // undo the follow hide.
            bool stillAlive = false;
            ServerPlayer[] all = NetworkManager.ServerPlayers;
            if (all != null)
            {
                foreach (ServerPlayer p in all)
                {
                    if (p.id == hiddenOpponentId)
                    {
                        stillAlive = p.alive;
                        break;
                    }
                }
            }
            if (stillAlive)
            {
                // The renderer is only re-enabled for a bike that is still alive.
                hiddenOpponentRenderer.enabled = true;
            }
        }

        hiddenOpponentId = null;
        hiddenOpponentRenderer = null;
        // If the lookup fails, hiddenOpponentId stays null while targetId does not. The mismatch
        // makes the next frame try the lookup again.
        if (targetId != null && opponentManager != null
            && opponentManager.TryGetOpponent(targetId, out _, out Renderer bikeRenderer) && bikeRenderer != null)
        {
            hiddenOpponentId = targetId;
            hiddenOpponentRenderer = bikeRenderer;
            bikeRenderer.enabled = false;
        }
    }

    // Slow orbit around the vehicle at game over. Starts from wherever the
    // camera currently is and circles the focus.
    void OrbitUpdate(Transform focus)
    {
        if (!orbiting)
        {
            orbiting = true;
            smoothedPos = transform.position;
            currentVelocity = Vector3.zero;
            Vector3 fromFocus = transform.position - focus.position;
            fromFocus.y = 0f;
            // Atan2(x, z) gives the yaw that Quaternion.Euler(0, yaw, 0) applies to forward, so
            // the orbit starts where the camera already is. For example, a camera straight along
            // +X from the focus gives 90°, and Euler(0, 90, 0) × forward points along +X.
            orbitAngle = fromFocus.sqrMagnitude > 0.01f
                ? Mathf.Atan2(fromFocus.x, fromFocus.z) * Mathf.Rad2Deg
                : 0f;
            hasTrackedPlayer = false; // so normal follow re-engages cleanly after
        }

        // At the default of 40°/s, one full circle takes 9 seconds.
        orbitAngle += orbitSpeed * Time.deltaTime;
        Vector3 offset = Quaternion.Euler(0f, orbitAngle, 0f) * Vector3.forward * orbitDistance;
        Vector3 desiredPos = focus.position + offset + Vector3.up * orbitHeight;
        // The 0.35 s damping eases the camera from its old spot onto the circle instead of jumping
        // there.
        smoothedPos = Vector3.SmoothDamp(smoothedPos, desiredPos, ref currentVelocity, 0.35f);
        transform.position = smoothedPos;
        transform.LookAt(focus);
        lastFocusPos = focus.position;
    }

    // Labyrinth mode: ride the bike's viewpoint. Position is the followed
    // bike plus a fixed forward and upward offset; the view turns smoothly
    // toward the bike's horizontal heading.
    void FirstPersonUpdate(Transform focus, bool spectating)
    {
        Vector3 heading = focus.forward;
        heading.y = 0f;
        // Flattening the forward vector drops the bike's pitch, so the view only yaws to follow
        // it.
        heading.Normalize();

        Vector3 desiredPos = focus.position + heading * fpForward + Vector3.up * fpHeight;
        // Suppressed while spectating, so only our own boost shakes the view.
        float boost = spectating ? 0f : PlayerMovement.BoostIntensity;
        if (boost > 0.02f)
        {
            // A hair of translation so the shake isn't a pure view spin,
            // scaled to the boost.
            float t = Time.time * 22f;
            Vector3 shake = new Vector3(
                Mathf.PerlinNoise(t, 1.3f) - 0.5f,
                Mathf.PerlinNoise(t, 9.2f) - 0.5f,
                0f);
            // The translation shake uses 0.6 of the chase shake's strength.
            desiredPos += transform.rotation * (shake * (boostShake * 0.6f * boost));
        }

        transform.position = desiredPos;

        Quaternion yawTarget = Quaternion.LookRotation(heading);
        // 1 − e^(−k·dt) makes the turn rate independent of frame rate. At 60 fps with the default
        // 12, the camera covers about 18% of the remaining angle each frame.
        transform.rotation = Quaternion.Slerp(transform.rotation, yawTarget, 1f - Mathf.Exp(-fpTurnSpeed * Time.deltaTime));
        if (boost > 0.02f)
        {
            float t = Time.time;
            // The first two axes mix two noise rates for an uneven wobble. The third uses one rate
            // scaled by 1.6. All three are scaled by fpJitterDegrees × boost.
            float ny = (Mathf.PerlinNoise(t * 19f, 3.1f) - 0.5f) + (Mathf.PerlinNoise(t * 43f, 6.4f) - 0.5f) * 0.5f;
            float nx = (Mathf.PerlinNoise(t * 17f, 11.8f) - 0.5f) + (Mathf.PerlinNoise(t * 39f, 14.2f) - 0.5f) * 0.5f;
            float nz = (Mathf.PerlinNoise(t * 23f, 21.5f) - 0.5f) * 1.6f;
            transform.rotation *= Quaternion.Euler(ny * fpJitterDegrees * boost, nx * fpJitterDegrees * boost, nz * fpJitterDegrees * boost);
        }

        if (cam != null)
        {
            // With a 70° base FOV, full boost aims for 82°, eased toward at rate 8 so the FOV
            // settles smoothly.
            float targetFov = defaultFov + fpBoostFovKick * boost;
            cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, targetFov, 1f - Mathf.Exp(-8f * Time.deltaTime));
        }
        // Cleared every first-person frame so the chase follow snaps into place when first person
        // ends.
        hasTrackedPlayer = false;
    }

    void SetFirstPerson(bool on)
    {
        fpActive = on;
        if (cam == null)
        {
            cam = GetComponent<Camera>();
            // The defaults are captured on the first call only, falling back to 0.3 and 70 when
            // there is no Camera. Leaving first person restores them.
            defaultNearClip = cam != null ? cam.nearClipPlane : 0.3f;
            defaultFov = cam != null ? cam.fieldOfView : 70f;
        }
        if (playerRenderer == null && player != null)
        {
            playerRenderer = player.GetComponent<Renderer>();
        }
        if (cam != null)
        {
            cam.nearClipPlane = on ? fpNearClip : defaultNearClip;
            if (!on)
            {
                cam.fieldOfView = defaultFov;
            }
        }
        // Hide our own bike while in first person or after we crash.
        if (playerRenderer != null)
        {
            // When first person ends, our bike is shown again only if it is still alive.
            playerRenderer.enabled = !on && PlayerMovement.LocalAlive;
        }
    }
}
