/*
 * Moves the shared engine camera once per frame from several inputs: minimap jumps and drags
 * queued between frames, middle-mouse grab panning, player following, mouse edge scrolling and
 * player edge scrolling while movement keys are held. Update builds a fresh CameraIntent each
 * frame, and the helper methods either add to its velocity or mark it as a hard set to an exact
 * position. Update then damps the velocity, applies the result and clamps it to the background
 * bounds. RequestMinimapJump and RequestMinimapDrag only store requests, which the next Update
 * consumes. The private playerMovedSinceMinimap flag and State.RtsMinimapLock together decide when
 * RTS mode may pull the camera back to the player.
 */
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using System.Drawing;

public class CameraSystem
{
    /// <summary>
    /// Tuning values and per-frame flags shared by the camera helpers; thresholds, sizes and radii
    /// are in screen pixels. Reset clears only the flags and the stored velocity and leaves every
    /// tuning value as it is.
    /// </summary>
    public class CameraState
    {
        public bool MinimapOverrideActive { get; set; }
        public bool MinimapMouseHeld { get; set; }

        /// <summary>
        /// Written each frame by UpdateCameraOwner and when a middle-mouse pan starts. Update reads
        /// it to skip following while it is Mouse, and because UpdateCameraOwner runs after the
        /// follow step, that read sees last frame's owner or one set by a pan starting this frame.
        /// </summary>
        public CameraEdgeOwner CurrentOwner { get; set; }
        /// <summary>
        /// Set by a minimap jump or a middle-mouse pan in RTSFree mode, and it blocks
        /// ApplyCameraFollow; Update clears it once the player has moved more than half a unit on
        /// an axis since then.
        /// </summary>
        public bool RtsMinimapLock { get; set; }

        public CameraFollowStyle FollowStyle { get; set; } = CameraFollowStyle.DiabloCentered;
        public CameraControlPriority Priority { get; set; } = CameraControlPriority.PlayerMovement;

        /// <summary>
        /// Mouse edge-scroll velocity kept between frames so ApplyEdgeScroll can ramp up. It is
        /// zeroed when a middle-mouse pan starts and by Reset.
        /// </summary>
        public Vector3 RtsCameraVelocity { get; set; } = Vector3.Zero;

        /// <summary>
        /// Caps mouse edge-scroll speed, and is also the fixed per-frame step for player edge
        /// scroll, in world units added to the camera position per frame.
        /// </summary>
        public float CameraScrollSpeed { get; set; } = 10f;
        public float FollowStiffness { get; set; } = 4f;
        public float FollowDamping { get; set; } = 8f;

        public int PlayerEdgeScrollThreshold { get; set; } = 50;
        public int MouseEdgeScrollThreshold { get; set; } = 25;
        /// <summary>
        /// Side of the square at each viewport corner in which mouse edge scroll moves on both axes
        /// at once.
        /// </summary>
        public int DiagonalCornerRadius { get; set; } = 80;
        /// <summary>
        /// Width of the band along each viewport border that starts mouse edge scrolling.
        /// </summary>
        public int CameraEdgeSize { get; set; } = 30;

        /// <summary>
        /// Gain applied to the remaining distance, per second, when RTS mode steers back to an
        /// off-screen player; RtsReturnDamping replaces FollowDamping in RTSFree mode.
        /// </summary>
        public float RtsReturnStiffness { get; set; } = 10f;
        public float RtsReturnDamping { get; set; } = 8f;
        /// <summary>
        /// Extra pixels past PlayerEdgeScrollThreshold that the player must be back inside before
        /// player edge scroll switches off, which gives DetectPlayerEdgeScroll its hysteresis.
        /// </summary>
        public int PlayerEdgeScrollSafeMargin { get; set; } = 10;

        private static CameraFollowStyle FollowStyleBeforeEditor;


        public bool PlayerEdgeScrollActive { get; set; }


        public void Reset()
        {
            CurrentOwner = CameraEdgeOwner.None;
            RtsMinimapLock = false;
            MinimapOverrideActive = false;
            MinimapMouseHeld = false;
            RtsCameraVelocity = Vector3.Zero;
            PlayerEdgeScrollActive = false;
        }
    }

    /// <summary>
    /// Directions requested by mouse edge scrolling; in a corner two flags are set at once.
    /// </summary>
    public struct EdgeScrollIntent
    {
        public bool Left;
        public bool Right;
        public bool Up;
        public bool Down;
        public bool Any => Left || Right || Up || Down;
    }

    /// <summary>
    /// Single shared instance; the private constructor keeps it the only one.
    /// </summary>
    public static CameraSystem Instance { get; } = new CameraSystem();
    public CameraState State { get; } = new CameraState();

    private CameraSystem() { }

    /// <summary>
    /// Reads Core.Camera on every access instead of holding its own reference.
    /// </summary>
    private Camera Camera => Core.Camera;

    private const float CameraShoulderSize = 600f;

    // Minimap override
    private Vector3? pendingMinimapJump = null;
    private Vector3 pendingMinimapDrag = Vector3.Zero;
    /// <summary>
    /// Sum of every RequestMinimapDrag call since the last Update. While it is nonzero, Update
    /// applies it and skips the rest of that frame.
    /// </summary>
    private Vector3 pendingMinimapOffset = Vector3.Zero;



    // Player-follow logic
    private Vector3 lastPlayerPos = Vector3.Zero;
    /// <summary>
    /// True once the player has moved since the last minimap jump, middle-mouse pan or mouse edge
    /// scroll. RTS mode only steers back to an off-screen player while it is set, and Update clears
    /// RtsMinimapLock when it turns true.
    /// </summary>
    private bool playerMovedSinceMinimap = false;

    // -------------------------------------------------------------
    // Reset everything that must not persist across map loads
    // -------------------------------------------------------------
    public void ResetTransient()
    {
        // Clears queued minimap requests, movement tracking, the frame intent and any pan in
        // progress; State is left alone and has its own Reset.
        pendingMinimapJump = null;
        pendingMinimapDrag = Vector3.Zero;
        pendingMinimapOffset = Vector3.Zero;
        playerMovedSinceMinimap = false;
        // With lastPlayerPos at the origin, the first Update after a reset sees the player as
        // moved unless they stand within half a unit of it on both axes.
        lastPlayerPos = Vector3.Zero;

        currentIntent = new CameraIntent();

        _middleMousePanning = false;
        _lastPanMousePosition = new IntPoint(0, 0);
    }

    // -------------------------------------------------------------
    // MAIN CAMERA UPDATE
    // -------------------------------------------------------------
    public void Update(double deltaTime, Vector3 playerWorldPosition, Size viewportSize, IntPoint mouseClientPos,
        bool isMouseOverMinimap)
    {
        // Store intended camera behavior for this frame (processed in CameraSystem only)
        currentIntent = new CameraIntent();

        // Kept in a field because ApplyCameraFollow and the damping step below read it.
        dt = (float)deltaTime;

        // Copies the engine flag so that both edge-scroll detectors return nothing while a minimap
        // button is held.
        State.MinimapMouseHeld = Core.MinimapOverrideActive;

        // The pan moves the camera directly before any other step, and its _middleMousePanning
        // flag then keeps player following out of this frame.
        UpdateMiddleMousePan(viewportSize, mouseClientPos, isMouseOverMinimap);

        // Remembered for ForceViewportSnap, which runs outside Update and has no viewport size of
        // its own.
        _lastViewportSize = viewportSize;

        // --- MINIMAP OVERRIDE (jump) ---
        if (pendingMinimapJump != null)
        {
            playerMovedSinceMinimap = false;

            var target = pendingMinimapJump.Value;
            pendingMinimapJump = null;

            // Visible world size at this zoom; subtracting half of it puts the target at the view
            // centre. Example: an 800x600 viewport at zoom 2 shows 400x300 world units, so a jump
            // to (1000, 1000) sets the camera to (800, 850).
            float viewW = viewportSize.Width / Camera.Zoom;
            float viewH = viewportSize.Height / Camera.Zoom;

            // Hard-set is allowed ONLY here (minimap jump)
            currentIntent.HardSet = true;
            currentIntent.HardSetPosition =
                new Vector3(target.X - viewW * 0.5f, target.Y - viewH * 0.5f, 0f);

            // In RTSFree the lock keeps the follow step from pulling the camera straight back to
            // the player.
            if (State.FollowStyle == CameraFollowStyle.RTSFree)
                State.RtsMinimapLock = true;
        }

        // --- MINIMAP OFFSET DRAG OVERRIDE ---
        if (pendingMinimapOffset.X != 0 || pendingMinimapOffset.Y != 0)
        {
            // A drag is applied on its own, from the jump target set above in this frame if any.
            // The return skips follow, edge scroll and the intent pipeline for this frame.
            Vector3 basePos = currentIntent.HardSet ? currentIntent.HardSetPosition : Camera.Position;
            Vector3 dragged = new Vector3(
                basePos.X + pendingMinimapOffset.X,
                basePos.Y + pendingMinimapOffset.Y,
                0f);
            Camera.Position = ClampPosition(dragged, viewportSize);
            pendingMinimapOffset = Vector3.Zero;
            return;
        }


        // --- PLAYER MOVEMENT DETECTION ---
        // The frame that takes a minimap jump does not count: its movement came before the jump.
        if (!playerMovedSinceMinimap && !currentIntent.HardSet)
        {
            // Each axis is compared with last frame's position, and only a change above half a
            // unit counts, so tiny jitter does not end the lock.
            if (Mathf.Abs(playerWorldPosition.X - lastPlayerPos.X) > 0.5f ||
                Mathf.Abs(playerWorldPosition.Y - lastPlayerPos.Y) > 0.5f)
            {
                playerMovedSinceMinimap = true;
            }
        }

        // Stored every frame, including frames where the check above is skipped, so the next check
        // compares against the previous frame only.
        lastPlayerPos = playerWorldPosition;

        // Clear the RTS free-look lock as soon as the player actually moves
        // (so the camera resumes returning to the player).
        if (State.FollowStyle == CameraFollowStyle.RTSFree && State.RtsMinimapLock && playerMovedSinceMinimap)
            State.RtsMinimapLock = false;

        // --- PLAYER-DRIVEN PANN MODE (handles all follow logic) ---
        if (!Core.IsMapEditorActive &&
            !Core.MinimapOverrideActive &&
            !State.RtsMinimapLock &&
            !_middleMousePanning &&
            State.CurrentOwner != CameraEdgeOwner.Mouse)
        {
            // In Diablo mode this hard-sets the intent to centre on the player, which makes Update
            // throw away all edge-scroll velocity for the frame; in RTSFree it can only add
            // velocity.
            ApplyCameraFollow(playerWorldPosition, viewportSize);
        }

        // --- EDGE SCROLL DETECTION (mouse always, player only when allowed) ---
        EdgeScrollIntent mouseDet = default;

        if (InputManager.MouseInsideWindow)
        {
            mouseDet = DetectMouseEdgeScrollIntent(mouseClientPos, viewportSize, isMouseOverMinimap);
        }

        // Keyboard movement suppresses mouse edge scrolling.
        bool keyboardPan =
            InputManager.IsKeyDown(KeyCode.W) ||
            InputManager.IsKeyDown(KeyCode.A) ||
            InputManager.IsKeyDown(KeyCode.S) ||
            InputManager.IsKeyDown(KeyCode.D) ||
            InputManager.IsKeyDown(KeyCode.Up) ||
            InputManager.IsKeyDown(KeyCode.Down) ||
            InputManager.IsKeyDown(KeyCode.Left) ||
            InputManager.IsKeyDown(KeyCode.Right);

        // Player edge scroll is never used in the map editor.
        bool playerIntent = false;
        if (!Core.IsMapEditorActive)
            playerIntent = DetectPlayerEdgeScroll(playerWorldPosition, viewportSize);

        // --- CENTRAL OWNERSHIP LOGIC ---
        UpdateCameraOwner(playerIntent, mouseDet.Any);

        // --- APPLY SCROLL BASED ON OWNER ---
        if (!keyboardPan && mouseDet.Any)
        {
            // Runs only when the mouse asks for edge scroll and no movement key is held, so in
            // every other frame State.RtsCameraVelocity is neither updated nor decayed.
            ApplyEdgeScroll(mouseDet, viewportSize);
        }

        if (playerIntent)
        {
            // Adds into the same intent velocity as mouse scrolling, so both can move the camera
            // in one frame.
            ApplyPlayerEdgeScroll(playerWorldPosition, viewportSize);
        }

        if (!currentIntent.HardSet)
        {
            float vx = currentIntent.Velocity.X;
            float vy = currentIntent.Velocity.Y;

            // RTS free-look uses RtsReturnDamping; Diablo mode uses FollowDamping.
            float damping = State.FollowStyle == CameraFollowStyle.RTSFree
                ? State.RtsReturnDamping
                : State.FollowDamping;
            // Per-frame damping factor, never below zero. Example: FollowDamping 8 at dt 1/60
            // gives k = 1 - 0.133 = 0.867, so a summed velocity of 10 moves the camera about 8.7
            // units. At dt 0.125 or more, k is 0 and the camera does not move.
            float k = 1.0f - Mathf.Min(1.0f, damping * dt);
            vx *= k;
            vy *= k;
            currentIntent.Velocity = new Vector3(vx, vy, 0f);
        }

        // -----------------------------------------------------
        // NON-HARDSET: APPLY ACCUMULATED INTENT
        // -----------------------------------------------------
        if (currentIntent.HardSet)
        {
            // A hard set from a minimap jump or Diablo follow replaces the position outright, and
            // any velocity is discarded.
            Camera.Position = ClampPosition(currentIntent.HardSetPosition, viewportSize);
            return;
        }

        Vector3 newPos = new Vector3(
        Camera.Position.X + currentIntent.Velocity.X,
        Camera.Position.Y + currentIntent.Velocity.Y,
        0f);

        // Every path that moves the camera ends by clamping it to the background bounds.
        Camera.Position = ClampPosition(newPos, viewportSize);
    }

    // -------------------------------------------------------------
    // OWNERSHIP / PRIORITY
    // -------------------------------------------------------------
    public bool DetectPlayerEdgeScroll(Vector3 playerWorld, Size viewportSize)
    {
        // ALWAYS BLOCK WHILE HOLDING A MINIMAP BUTTON
        if (State.MinimapMouseHeld)
            return false;

        // Player edge scroll only applies while the player moves by keyboard
        bool playerKeyboardMoving =
            InputManager.IsKeyDown(KeyCode.W) || InputManager.IsKeyDown(KeyCode.S) ||
            InputManager.IsKeyDown(KeyCode.A) || InputManager.IsKeyDown(KeyCode.D) ||
            InputManager.IsKeyDown(KeyCode.Up) || InputManager.IsKeyDown(KeyCode.Down) ||
            InputManager.IsKeyDown(KeyCode.Left) || InputManager.IsKeyDown(KeyCode.Right);

        // Releasing every movement key, or leaving the window, switches the latched state off at
        // once, whatever the player's screen position.
        if (!playerKeyboardMoving)
        {
            State.PlayerEdgeScrollActive = false;
            return false;
        }

        if (!InputManager.MouseInsideWindow)
        {
            State.PlayerEdgeScrollActive = false;
            return false;
        }

        // Screen pixels, compared directly against the viewport size.
        FloatPoint playerScreen = Core.Camera.WorldToScreen(playerWorld);

        int threshold = State.PlayerEdgeScrollThreshold; // e.g. 50px

        // Near-screen-border test: when the player is within threshold of any
        // edge, turn on auto-scroll.
        bool nearBorder =
            playerScreen.X < threshold || playerScreen.X > viewportSize.Width - threshold ||
            playerScreen.Y < threshold || playerScreen.Y > viewportSize.Height - threshold;

        // The player is only "safely clear" of the borders once they are back
        // inside threshold + safety margin from every border.
        int safety = threshold + State.PlayerEdgeScrollSafeMargin;
        bool clearOfCorners =
            playerScreen.X > safety && playerScreen.X < viewportSize.Width - safety &&
            playerScreen.Y > safety && playerScreen.Y < viewportSize.Height - safety;

        // Switching on needs the player within the threshold of any edge; switching off needs them
        // more than threshold plus margin from all four. With threshold 50, margin 10 and width
        // 800, it turns on at x = 45, stays on at x = 55 and turns off at x = 61 if y is also
        // clear.
        if (State.PlayerEdgeScrollActive)
        {
            if (clearOfCorners)
                State.PlayerEdgeScrollActive = false;
        }
        else if (nearBorder)
        {
            State.PlayerEdgeScrollActive = true;
        }

        return State.PlayerEdgeScrollActive;
    }

    /// <summary>
    /// Returns which directions the mouse position asks to scroll, or none while a minimap button
    /// is held, the mouse is over the minimap or it is outside the window.
    /// </summary>
    public EdgeScrollIntent DetectMouseEdgeScrollIntent(IntPoint mouseClient, Size viewportSize, bool isMouseOverMiniMap)
    {
        EdgeScrollIntent result = default;

        // ALWAYS BLOCK WHILE HOLDING A MINIMAP BUTTON
        if (State.MinimapMouseHeld)
            return result;

        // Block on minimap hover
        if (isMouseOverMiniMap)
            return result;

        // Block outside window
        if (!InputManager.MouseInsideWindow)
            return result;

        int edge = State.CameraEdgeSize;
        int corner = State.DiagonalCornerRadius;

        // The bands include the viewport border, so x from 0 to 29 is left and x from 771 to 800
        // is right in an 800-wide viewport; client positions outside the viewport set no band.
        bool nearLeft = mouseClient.X >= 0 && mouseClient.X < edge;
        bool nearRight = mouseClient.X <= viewportSize.Width && mouseClient.X > viewportSize.Width - edge;
        bool nearTop = mouseClient.Y >= 0 && mouseClient.Y < edge;
        bool nearBottom = mouseClient.Y <= viewportSize.Height && mouseClient.Y > viewportSize.Height - edge;

        // Each of these four tests one axis only: the first two compare X and the last two compare
        // Y against DiagonalCornerRadius. The pairs below combine them into the four corner
        // squares.
        bool inTopLeft = mouseClient.X < corner;
        bool inTopRight = mouseClient.X > viewportSize.Width - corner;
        bool inBottomL = mouseClient.Y < corner;
        bool inBottomR = mouseClient.Y > viewportSize.Height - corner;

        // A corner square sets both adjacent directions. Example: with corner 80 in an 800x600
        // viewport, the mouse at (60, 40) lies outside both 30-pixel bands, but X < 80 and Y < 80,
        // so Left and Up are set and the camera scrolls diagonally.
        result.Left = nearLeft || (inBottomL && inTopLeft) || (inBottomR && inTopLeft);
        result.Right = nearRight || (inTopRight && inTopRight && inBottomL) || (inTopRight && inBottomR);
        result.Up = nearTop || (inTopLeft && inBottomL) || (inTopRight && inBottomL);
        result.Down = nearBottom || (inTopLeft && inBottomR) || (inTopRight && inBottomR);

        return result;
    }

    /// <summary>
    /// Turns an edge intent into the velocity stored in State.RtsCameraVelocity, which persists
    /// across frames, and adds that velocity to this frame's intent.
    /// </summary>
    public void ApplyEdgeScroll(EdgeScrollIntent intent, Size viewportSize)
    {
        // 1. Acceleration per mouse-paint (intentionally small)
        float accel = 1.5f;

        // 2. Generous friction to make deceleration slow
        float friction = 0.85f; // <— increase → softer slow-down

        // 3. Maximum speed cap
        float maxSpeed = State.CameraScrollSpeed;

        // Starts from last frame's velocity. A component pointing against the requested direction
        // is zeroed so a turn does not first have to cancel old speed, and the other axis is
        // zeroed for a purely horizontal or vertical scroll.
        float vx = State.RtsCameraVelocity.X;
        float vy = State.RtsCameraVelocity.Y;

        // Direction-aware reset
        if (intent.Left && vx > 0)
            vx = 0;

        if (intent.Right && vx < 0)
            vx = 0;

        if (intent.Up && vy > 0)
            vy = 0;

        if (intent.Down && vy < 0)
            vy = 0;

        bool onlyHoriz = (intent.Left || intent.Right) && !intent.Up && !intent.Down;
        bool onlyVert = (intent.Up || intent.Down) && !intent.Left && !intent.Right;

        if (onlyHoriz)
            vy = 0;

        if (onlyVert)
            vx = 0;

        // Apply friction
        if (!intent.Left && !intent.Right)
            vx *= friction;

        if (!intent.Up && !intent.Down)
            vy *= friction;

        // Accelerate
        if (intent.Left) vx -= accel;
        if (intent.Right) vx += accel;
        if (intent.Up) vy -= accel;
        if (intent.Down) vy += accel;

        // Any mouse edge intent is a deliberate pan — don't pull back to the
        // player until they move again.
        if (intent.Any)
            playerMovedSinceMinimap = false;

        // Clamp speed
        vx = Mathf.Max(-maxSpeed, Mathf.Min(maxSpeed, vx));
        vy = Mathf.Max(-maxSpeed, Mathf.Min(maxSpeed, vy));

        // From rest with Left held and CameraScrollSpeed 10, vx goes -1.5, -3, -4.5 and so on each
        // frame, until the clamp holds it at -10 from the seventh frame on.
        State.RtsCameraVelocity = new Vector3(vx, vy, 0f);

        // Update damps the summed intent before moving the camera, so the distance moved each
        // frame is less than the stored velocity.
        currentIntent.Velocity = new Vector3(
            currentIntent.Velocity.X + vx,
            currentIntent.Velocity.Y + vy,
            0f
        );
    }

    // -------------------------------------------------------------
    // PLAYER EDGE SCROLL (camera intent only)
    // -------------------------------------------------------------
    public void ApplyPlayerEdgeScroll(Vector3 playerWorld, Size viewportSize)
    {
        // Each axis gets a fixed step of CameraScrollSpeed toward the edge the player is near,
        // with no ramp. Example: threshold 50, speed 10 and the player on screen at (30, 300) in
        // 800x600 give a pan of (-10, 0). While the latched state holds the player between 50 and
        // 60 pixels from an edge, no test passes and the pan is zero.
        FloatPoint scr = Core.Camera.WorldToScreen(playerWorld);

        float panX = 0f;
        float panY = 0f;

        if (scr.X < State.PlayerEdgeScrollThreshold) panX -= State.CameraScrollSpeed;
        if (scr.X > viewportSize.Width - State.PlayerEdgeScrollThreshold) panX += State.CameraScrollSpeed;

        if (scr.Y < State.PlayerEdgeScrollThreshold) panY -= State.CameraScrollSpeed;
        if (scr.Y > viewportSize.Height - State.PlayerEdgeScrollThreshold) panY += State.CameraScrollSpeed;

        currentIntent.Velocity = new Vector3(
            currentIntent.Velocity.X + panX,
            currentIntent.Velocity.Y + panY,
            0f
        );
    }

    public void ApplyCameraFollow(Vector3 playerWorld, Size viewportSize)
    {
        // Camera position that centers the player
        float viewW = viewportSize.Width / Camera.Zoom;
        float viewH = viewportSize.Height / Camera.Zoom;

        // Camera position that puts the player at the view centre, computed the same way as for a
        // minimap jump.
        Vector3 desiredCenter = new Vector3(
            playerWorld.X - viewW * 0.5f,
            playerWorld.Y - viewH * 0.5f,
            0f);

        Vector3 currentPos = Camera.Position;

        // RTSFree only steers back toward a player who is off screen and has moved since the last
        // jump, pan or mouse edge scroll. While the player is visible, the camera is left alone.
        if (State.FollowStyle == CameraFollowStyle.RTSFree)
        {
            // Check if player is visible on screen
            FloatPoint playerScreen = Core.Camera.WorldToScreen(playerWorld);

            bool playerVisible =
                playerScreen.X >= 0 && playerScreen.X <= viewportSize.Width &&
                playerScreen.Y >= 0 && playerScreen.Y <= viewportSize.Height;

            // If player is off-screen, follow player
            if (!playerVisible && playerMovedSinceMinimap)
            {
                State.RtsMinimapLock = false;

                float stiff = State.RtsReturnStiffness;
                float dx = desiredCenter.X - currentPos.X;
                float dy = desiredCenter.Y - currentPos.Y;

                // Spring pull, so the velocity grows with the distance. Example: 500 units away
                // with stiffness 10 at dt 1/60 adds about 83 units to the intent before Update
                // damps it.
                currentIntent.Velocity = new Vector3(
                    currentIntent.Velocity.X + dx * stiff * dt,
                    currentIntent.Velocity.Y + dy * stiff * dt,
                    0f
                );

                return;
            }

            // Otherwise, do nothing (player is visible)

            return;
        }


        // DIABLO MODE — HARDSET
        currentIntent.HardSet = true;
        // Diablo mode pins the camera to the player in every frame this runs, overriding edge
        // scrolling.
        currentIntent.HardSetPosition = desiredCenter;
    }



    // -------------------------------------------------------------
    // OWNER ARBITRATION
    // -------------------------------------------------------------
    public void UpdateCameraOwner(bool playerWantsScroll, bool mouseWantsScroll)
    {
        // A single requester wins, State.Priority decides when both ask, and the owner is None
        // when neither asks.
        CameraEdgeOwner desired = CameraEdgeOwner.None;

        if (playerWantsScroll && !mouseWantsScroll)
            desired = CameraEdgeOwner.Player;
        else if (mouseWantsScroll && !playerWantsScroll)
            desired = CameraEdgeOwner.Mouse;
        else if (playerWantsScroll && mouseWantsScroll)
            desired = State.Priority == CameraControlPriority.PlayerMovement
                ? CameraEdgeOwner.Player
                : CameraEdgeOwner.Mouse;

        State.CurrentOwner = desired;
    }

    // ================================================================
    // Helper: compute world scale based on minimap size
    // ================================================================
    public float ComputeMinimapScale(Size minimapSize)
    {
        // World size in pixels at 16 per tile; the smaller ratio lets the whole map fit the
        // minimap. Example: a 256x256-tile map is 4096 pixels square, and a 200x150 minimap gives
        // ratios 0.049 and 0.037, so 0.037 is used.
        float worldPixelWidth = TerrainSystem.WidthInTiles * 16;
        float worldPixelHeight = TerrainSystem.HeightInTiles * 16;

        float scaleX = minimapSize.Width / worldPixelWidth;
        float scaleY = minimapSize.Height / worldPixelHeight;

        return Mathf.Min(scaleX, scaleY); // maintain aspect ratio
    }

    public Vector3 MinimapToWorld(IntPoint minimapPos, Size minimapSize)
    {
        // Inverse of WorldToMinimap: positions measured from the minimap's own origin are divided
        // by the same scale.
        float scale = ComputeMinimapScale(minimapSize);

        float worldX = minimapPos.X / scale;
        float worldY = minimapPos.Y / scale;

        return new Vector3(worldX, worldY, 0f);
    }

    public FloatPoint WorldToMinimap(Vector3 worldPos, Size minimapSize)
    {
        float scale = ComputeMinimapScale(minimapSize);

        return new FloatPoint(
            worldPos.X * scale,
            worldPos.Y * scale
        );
    }

    public void RequestMinimapDrag(Vector3 deltaWorld)
    {
        // Accumulate the drag offset; it is applied on the next Update.
        pendingMinimapOffset =
            new Vector3(pendingMinimapOffset.X + deltaWorld.X, pendingMinimapOffset.Y + deltaWorld.Y, 0f);
    }

    private Vector3 ClampPosition(Vector3 pos, Size viewport)
    {
        return CameraBounds.ClampToBackground(pos, viewport, Camera);
    }



    /// <summary>
    /// Only the latest request before the next Update is kept.
    /// </summary>
    public void RequestMinimapJump(Vector3 worldPos)
    {
        pendingMinimapJump = worldPos;
    }

    // -------------------------------------------------------------
    // INSTANT SNAP USED *ONLY* WHEN OVERLAY TURNS OFF
    // -------------------------------------------------------------
    public void ForceViewportSnap(IntPoint miniPos)
    {
        // 1. scale uses TRUE minimap bounds
        // 2. world coordinates are converted BEFORE centering the camera
        // 3. viewport center is computed identically to edit mode

        // (1) scale from the minimap bounds
        float scale = ComputeMinimapScale(
            new Size(InputManager.MinimapBounds.Width, InputManager.MinimapBounds.Height));

        // (2) convert minimap px to world px
        float worldX = miniPos.X / scale;
        float worldY = miniPos.Y / scale;

        // (3) center the camera in world space
        float viewW = _lastViewportSize.Width / Camera.Zoom;
        // _lastViewportSize is empty until Update has run once. In that case the offsets are zero,
        // and the minimap point becomes the camera's corner rather than its centre.
        float viewH = _lastViewportSize.Height / Camera.Zoom;

        Vector3 pos = new Vector3(
            worldX - viewW * 0.5f,
            worldY - viewH * 0.5f,
            0f);

        pos = ClampPosition(pos, _lastViewportSize);  // RESPECT WORLD BOUNDS

        Camera.Position = pos;
        // All three camera position fields get the same value, as the middle-mouse pan also does.
        Camera.PreviousPosition = pos;
        Camera.CurrentPosition = pos;
    }

    private Size _lastViewportSize;
    private bool _middleMousePanning = false;
    private IntPoint _lastPanMousePosition;

    private void UpdateMiddleMousePan(Size viewportSize, IntPoint mouseClientPos, bool isMouseOverMinimap)
    {
        bool middleDown = InputManager.IsMouseDown(MouseButton.Middle);

        // Releasing the button ends the pan, but the RTS lock set by the pan remains.
        if (!middleDown)
        {
            _middleMousePanning = false;
            return;
        }

        // Panning starts in the first frame the button is held while the mouse is off the minimap.
        // That frame only records the anchor and does not move the camera.
        if (!_middleMousePanning)
        {
            if (isMouseOverMinimap)
                return;

            _middleMousePanning = true;
            _lastPanMousePosition = mouseClientPos;
            // Zeroes mouse edge-scroll momentum so that it does not carry on after the pan.
            State.RtsCameraVelocity = Vector3.Zero;
            State.CurrentOwner = CameraEdgeOwner.Mouse;
            return;
        }

        int dx = mouseClientPos.X - _lastPanMousePosition.X;
        int dy = mouseClientPos.Y - _lastPanMousePosition.Y;
        _lastPanMousePosition = mouseClientPos;

        // Grab-style drag: the camera moves opposite to the mouse, scaled by zoom. Example: the
        // mouse moving 20 pixels right at zoom 2 moves the camera 10 world units left.
        Vector3 newPos = new Vector3(
            Camera.Position.X - dx / Camera.Zoom,
            Camera.Position.Y - dy / Camera.Zoom,
            0f);
        Camera.Position = ClampPosition(newPos, viewportSize);
        Camera.PreviousPosition = Camera.Position;
        Camera.CurrentPosition = Camera.Position;
        // Counts as a deliberate pan, so RTS mode does not steer back to the player until they
        // move again.
        playerMovedSinceMinimap = false;

        if (State.FollowStyle == CameraFollowStyle.RTSFree)
            State.RtsMinimapLock = true;
    }

    // 1. Per-update intent state (single authority until pipeline completes)
    private CameraIntent currentIntent;

    // 2. Delta time for the current frame
    private float dt;

    /// <summary>
    /// Per-frame result built by Update: either an exact HardSetPosition or a Velocity in world
    /// units added to the camera position.
    /// </summary>
    private struct CameraIntent
    {
        public bool HardSet;
        public Vector3 HardSetPosition;
        public Vector3 Velocity;
    }
}
