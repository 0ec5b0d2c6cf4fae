/*
 * Drives the single game camera once per frame. Update takes the elapsed time, the player's world
 * position, the viewport size and the mouse position, and turns them into one camera position.
 * Within a frame it runs middle-mouse panning, consumes any minimap jump or drag queued through
 * RequestMinimapJump or RequestMinimapDrag, and detects edge-scroll wishes from the mouse and from
 * the player. It then picks one owner for edge scrolling and lets player follow, mouse scroll and
 * player scroll write into a shared per-frame intent. That intent is either an absolute position,
 * which wins, or a velocity added to the current position, and the result goes through the
 * background clamp. Tuning values and flags that outlive a frame sit in CameraState, while
 * frame-to-frame bookkeeping sits in private fields.
 */
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using System;
using System.Drawing;
using System.Linq;

/// <summary>
/// Only one instance exists: the constructor is private and Instance is created once, so all
/// callers share the same State and pending minimap requests.
/// </summary>
public class CameraSystem
{
    // Runtime camera state for the whole game
    public class CameraState
    {
        public bool MinimapOverrideActive { get; set; } = false;
        /// <summary>
        /// Recomputed at the start of every Update from the setting and Core.MinimapOverrideActive;
        /// while true, both edge-scroll detectors report no scroll.
        /// </summary>
        public bool MinimapMouseHeld { get; set; } = false;

        /// <summary>
        /// Which input source may edge-scroll this frame; rewritten by UpdateCameraOwner on every
        /// full Update, and set to Mouse when a middle-button pan starts.
        /// </summary>
        public CameraEdgeOwner CurrentOwner { get; set; } = CameraEdgeOwner.None;
        /// <summary>
        /// Only read here: it breaks the tie when player and mouse both want to scroll, and when it
        /// equals MouseEdgeScroll while the mouse owns the camera it holds player follow off.
        /// </summary>
        public CameraControlPriority Priority { get; set; }

        /// <summary>
        /// While true, player follow is not run, so the camera stays where a minimap jump or pan
        /// left it; in RTSFree mode it is cleared once playerMovedSinceMinimap becomes true.
        /// </summary>
        public bool RtsMinimapLock { get; set; } = false;
        /// <summary>
        /// Latched result of DetectPlayerEdgeScroll; it stays on between the edge zone and the
        /// stricter safe zone, so scrolling does not flicker at the threshold.
        /// </summary>
        public bool PlayerEdgeScrollActive { get; set; } = false;
        /// <summary>
        /// When true, player follow is suppressed. It is set while Priority is MouseEdgeScroll and
        /// the mouse owns the camera, and cleared only in a frame with no mouse edge intent;
        /// otherwise it keeps its last value.
        /// </summary>
        public bool MouseEdgeScrollOverrideActive { get; set; } = false;

        // Movement
        public float FollowStiffness { get; set; } = 4f;
        /// <summary>
        /// Damping rate per second for the velocity pass outside RTSFree; the pass keeps 1 - min(1,
        /// damping * dt) of the velocity.
        /// </summary>
        public float FollowDamping { get; set; } = 8f;

        // Mode
        public CameraFollowStyle FollowStyle { get; set; } = CameraFollowStyle.DiabloCentered;

        // RTS Free Mode
        public Vector3 RtsCameraVelocity { get; set; } = Vector3.Zero;
        private static CameraFollowStyle FollowStyleBeforeEditor;

        public float CameraScrollSpeed { get; set; } = 30f;

        /// <summary>
        /// Screen-pixel distance from a viewport edge at which the player's box engages player edge
        /// scroll, and at which ApplyPlayerEdgeScroll passes movement on to the camera.
        /// </summary>
        public int PlayerEdgeScrollThreshold { get; set; } = 50;

        public int MouseEdgeScrollThreshold { get; set; } = 25;

        /// <summary>
        /// Width in pixels of the strips used for diagonal mouse scrolling; it is larger than
        /// CameraEdgeSize, so diagonals trigger over a wider square at each corner.
        /// </summary>
        public int DiagonalCornerRadius { get; set; } = 80;

        /// <summary>
        /// Thickness in pixels of the screen-edge bands that start mouse edge scrolling.
        /// </summary>
        public int CameraEdgeSize { get; set; } = 30;

        public float RtsReturnStiffness { get; set; } = 10f;

        /// <summary>
        /// Used instead of FollowDamping by the velocity pass when FollowStyle is RTSFree.
        /// </summary>
        public float RtsReturnDamping { get; set; } = 8f;

        // Tolerance (in pixels) used by player-edge safe-zone check. Keep small so
        // the safe zone is not too permissive and scrolling can stop reliably.
        public int PlayerEdgeScrollSafeMargin { get; set; } = 10;

        /// <summary>
        /// Clears ownership, locks, latches and the stored edge-scroll velocity; tuning values,
        /// FollowStyle and Priority keep their current values.
        /// </summary>
        public void Reset()
        {
            CurrentOwner = CameraEdgeOwner.None;
            RtsMinimapLock = false;
            MinimapOverrideActive = false;
            MinimapMouseHeld = false;
            RtsCameraVelocity = Vector3.Zero;
            PlayerEdgeScrollActive = false;
            MouseEdgeScrollOverrideActive = false;
        }

    }

    public CameraState State { get; } = new CameraState();
    /// <summary>
    /// World position queued by RequestMinimapJump; Update consumes it once and sets it back to
    /// null.
    /// </summary>
    private Vector3? pendingMinimapJump = null;

    // Track previous mouse state for middle mouse pan
    private bool _middleMousePanning = false;
    /// <summary>
    /// Pointer position from the previous pan frame; each frame's pan delta is measured from it.
    /// </summary>
    private IntPoint _lastPanMousePosition = new IntPoint(0, 0);

    // Intent returned by update
    private struct CameraIntent
    {
        /// <summary>
        /// When true, HardSetPosition replaces the camera position this frame and Velocity is
        /// ignored.
        /// </summary>
        public bool HardSet;
        public Vector3 HardSetPosition;
        /// <summary>
        /// Per-frame camera displacement in world units, summed by the edge-scroll methods.
        /// </summary>
        public Vector3 Velocity;
    }

    /// <summary>
    /// Rebuilt empty at the start of each Update, so nothing carries over from one frame to the
    /// next.
    /// </summary>
    private CameraIntent currentIntent;
    /// <summary>
    /// Elapsed seconds of the current frame, stored so the follow and damping steps can read it.
    /// </summary>
    private float dt;
    /// <summary>
    /// Becomes true once the player moves after the last minimap jump, pan or mouse edge scroll. In
    /// RTSFree mode, follow waits for it, and it releases RtsMinimapLock.
    /// </summary>
    private bool playerMovedSinceMinimap = false;
    private Vector3 pendingMinimapDrag = Vector3.Zero;
    /// <summary>
    /// Player position seen by the previous full Update; playerMovementDelta is computed against
    /// it.
    /// </summary>
    private Vector3 lastPlayerPos = Vector3.Zero;
    /// <summary>
    /// Player displacement in world units since the previous full Update; ApplyPlayerEdgeScroll
    /// moves the camera by it.
    /// </summary>
    private Vector3 playerMovementDelta = Vector3.Zero;
    /// <summary>
    /// Sum of RequestMinimapDrag deltas not yet applied; the next Update adds it straight to the
    /// camera and then clears it.
    /// </summary>
    private Vector3 pendingMinimapOffset = Vector3.Zero;

    /// <summary>
    /// Viewport size seen by the last Update. ForceViewportSnap uses it because it receives no size
    /// of its own, so before the first Update it is zero.
    /// </summary>
    private Size _lastViewportSize;

    public static CameraSystem Instance { get; } = new CameraSystem();

    // Intent struct to replace ref/out parameters from UpdateEdgeScroll
    public struct EdgeScrollIntent
    {
        public bool Left, Right, Up, Down;
        /// <summary>
        /// True when any direction is set; UpdateCameraOwner uses it as the mouse's wish to scroll.
        /// </summary>
        public bool Any => Left || Right || Up || Down;
    }

    /// <summary>
    /// Reads Core.Camera on every access, so the system always acts on whatever camera Core
    /// currently holds.
    /// </summary>
    private Camera Camera => Core.Camera;

    private CameraSystem() 
    {
    }

    /// <summary>
    /// Drops pending minimap requests, movement tracking, the frame intent and pan state; it leaves
    /// State untouched, and State.Reset covers that part.
    /// </summary>
    public void ResetTransient()
    {
        pendingMinimapJump = null;
        pendingMinimapDrag = Vector3.Zero;
        pendingMinimapOffset = Vector3.Zero;
        playerMovedSinceMinimap = false;
        lastPlayerPos = Vector3.Zero;
        playerMovementDelta = Vector3.Zero;
        currentIntent = default;
        _middleMousePanning = false;
        _lastPanMousePosition = new IntPoint(0, 0);
    }

    /// <summary>
    /// Call once per frame with the frame's elapsed seconds. Steps run in order: pan, minimap jump,
    /// minimap drag (which ends the frame early), player movement tracking, input detection,
    /// ownership, behaviors, damping, and finally one clamped write to Camera.Position.
    /// </summary>
    public void Update(double deltaTime, Vector3 playerWorldPosition, Size viewportSize, IntPoint mouseClientPos, bool isMouseOverMinimap)
    {
        // Start the frame from the camera's current position so interpolation has a valid previous sample.
        Camera.Position = Camera.CurrentPosition;

        // Reset intent
        currentIntent = new CameraIntent();
        
        dt = (float)deltaTime;
        
        // Update minimap mouse hold state
        State.MinimapMouseHeld = Settings.Current.Camera.PreventCameraReturnWhileMinimapHeld && Core.MinimapOverrideActive;

        // --- Middle mouse pan (runs regardless of mode) ---
        UpdateMiddleMousePan(viewportSize, mouseClientPos, isMouseOverMinimap);

        // Stored after panning so ForceViewportSnap, which runs outside Update, can center the
        // view with the latest size.
        _lastViewportSize = viewportSize;

        // -------------------------------------------------------------------------
        // PRIORITY #1: MINIMAP JUMP / DRAG commands. These must run BEFORE keyboard
        // and mouse edge-scroll so arrow keys cannot cancel them in the same frame.
        // -------------------------------------------------------------------------
        if (pendingMinimapJump.HasValue)
        {
            // A jump counts as a fresh minimap action, so RTS follow waits until the player moves
            // again.
            playerMovedSinceMinimap = false;
            var worldTarget = pendingMinimapJump.Value;
            pendingMinimapJump = null;

            // Center camera on world position
            float viewportWidth = viewportSize.Width / Camera.Zoom;
            // Viewport size in world units: for example, 1280x720 at zoom 2 gives 640x360, so the
            // target is shifted up-left by 320 and 180 to put it at the center.
            float viewportHeight = viewportSize.Height / Camera.Zoom;
            // In RTS mode the lock set below keeps ApplyCameraFollow from being called, so this
            // position reaches the final step.
            currentIntent.HardSet = true;
            currentIntent.HardSetPosition = new Vector3(
                worldTarget.X - (viewportWidth * 0.5f),
                worldTarget.Y - (viewportHeight * 0.5f),
                0f);

            // RTS mode: engage minimap lock so the camera doesn't auto-return
            if (State.FollowStyle == CameraFollowStyle.RTSFree)
                State.RtsMinimapLock = true;
        }

        // A drag is applied directly and the frame ends here, so player tracking, edge scroll and
        // follow all skip this frame; lastPlayerPos is not updated, so the next frame's movement
        // delta spans both frames.
        if (pendingMinimapOffset.X != 0 || pendingMinimapOffset.Y != 0)
        {
            // Compute target by adding the pending screen-space delta to the CURRENT camera
            // position, or to the jump target set above in this frame. Clear the pending once
            // consumed so the delta doesn't accumulate.
            var basePos = currentIntent.HardSet ? currentIntent.HardSetPosition : Camera.Position;
            var target = new Vector3(basePos.X + pendingMinimapOffset.X, basePos.Y + pendingMinimapOffset.Y, 0f);
            Camera.Position = ClampPosition(target, viewportSize);
            pendingMinimapOffset = Vector3.Zero;

            // Avoid any additional intent-based cancellation in this frame
            return;
        }

        // -------------------------------------------------------------------------
        // 2. PLAYER MOVEMENT CAPTURE
        // -------------------------------------------------------------------------
        playerMovementDelta = new Vector3(
            playerWorldPosition.X - lastPlayerPos.X,
            playerWorldPosition.Y - lastPlayerPos.Y,
            0f
        );

        // This only flips the flag from false to true; jumps, pans and mouse edge scroll reset it.
        // A move of more than 0.5 world units on either axis counts, except in the frame that takes
        // a minimap jump: that move came before the jump.
        if (!playerMovedSinceMinimap && !currentIntent.HardSet)
        {
            // Detect actual movement deltas (use MathF.Abs when comparing to avoid sign issues)
            if (MathF.Abs(playerWorldPosition.X - lastPlayerPos.X) > 0.5f ||
                MathF.Abs(playerWorldPosition.Y - lastPlayerPos.Y) > 0.5f)
            {
                playerMovedSinceMinimap = true;
            }
        }
        lastPlayerPos = playerWorldPosition;

        // -------------------------------------------------------------------------
        // RTS camera unlock: if player has physically moved while camera was locked/returning,
        // release the lock and allow normal following.
        // -------------------------------------------------------------------------
        if (State.FollowStyle == CameraFollowStyle.RTSFree)
        {
            // Player movement after a minimap jump or pan releases the lock, so follow can resume.
            if (State.RtsMinimapLock && playerMovedSinceMinimap)
            {
                State.RtsMinimapLock = false;
            }
        }

        // -------------------------------------------------------------------------
        // 3. INPUT DETECTION (PLAYER & MOUSE)
        // -------------------------------------------------------------------------
        EdgeScrollIntent mouseIntent = default;
        // Mouse intent stays empty while the pointer is outside the window.
        if (InputManager.MouseInsideWindow)
        {
            mouseIntent = DetectMouseEdgeScrollIntent(mouseClientPos, viewportSize, isMouseOverMinimap);
        }

        bool playerWantsScroll = false;
        // The map editor disables player edge scroll, so there only the mouse can claim the
        // camera.
        if (!Core.IsMapEditorActive)
        {
            playerWantsScroll = DetectPlayerEdgeScroll(playerWorldPosition, viewportSize);
        }

        // -------------------------------------------------------------------------
        // 4. OWNERSHIP ARBITRATION
        // -------------------------------------------------------------------------
        UpdateCameraOwner(playerWantsScroll, mouseIntent.Any);

        // Update MouseEdgeScrollOverrideActive flag
        // Keep this flag while the camera owner is still Mouse so the player-follow override
        // continues working until the damped camera motion has actually stopped.
        if (State.Priority == CameraControlPriority.MouseEdgeScroll && State.CurrentOwner == CameraEdgeOwner.Mouse)
        {
            State.MouseEdgeScrollOverrideActive = true;
        }
        else if (!mouseIntent.Any)
        {
            // When the mouse still has an intent but does not own the camera, the flag keeps its
            // previous value.
            State.MouseEdgeScrollOverrideActive = false;
        }

        // -------------------------------------------------------------------------
        // 5. APPLY BEHAVIORS
        // -------------------------------------------------------------------------
        
        // Is return allowed?
        bool minimapLocksReturn = Settings.Current.Camera.PreventCameraReturnWhileMinimapHeld && Core.MinimapOverrideActive;

        // Apply camera follow (this sets the base HardSet target)
        if (!Core.IsMapEditorActive && !minimapLocksReturn && !State.RtsMinimapLock && !_middleMousePanning && !State.MouseEdgeScrollOverrideActive)
        {
            // Follow may set an absolute target, which overrides any velocity that the edge-scroll
            // methods below add.
            ApplyCameraFollow(playerWorldPosition, viewportSize);
        }


        // Owner-specific application
        // Mouse edge-scroll intent accumulates into currentIntent.Velocity
        if (State.CurrentOwner == CameraEdgeOwner.Mouse)
        {
            // When both sources are idle the owner is None, so neither edge scroll runs and the
            // frame velocity stays zero, though State.RtsCameraVelocity keeps its last value.
            ApplyEdgeScroll(mouseIntent, viewportSize);
        }

        // Apply player edge scroll intent
        // Owner Player -> uses playerMovementDelta (accumulates into currentIntent.Velocity)
        if (State.CurrentOwner == CameraEdgeOwner.Player)
        {
            ApplyPlayerEdgeScroll(playerWorldPosition, viewportSize);
        }

        // -------------------------------------------------------------------------
        // 6. APPLY BUFFERED INTENT
        // -------------------------------------------------------------------------
        //
        // Player edge scroll must stay frame-accurate, so skip the damping pass while
        // the player owns the camera.

        if (!currentIntent.HardSet && State.CurrentOwner != CameraEdgeOwner.Player)
        {
            float vx = currentIntent.Velocity.X;
            float vy = currentIntent.Velocity.Y;

            float damping = State.FollowStyle == CameraFollowStyle.RTSFree
                ? State.RtsReturnDamping
                : State.FollowDamping;

            // Keeps 1 - damping*dt of the velocity, floored at zero. With damping 8 and dt 1/60 it
            // keeps about 0.867, so a velocity of 10 moves the camera about 8.7 units; at dt 0.125
            // or more it keeps nothing.
            float smoothing = 1f - MathF.Min(1f, damping * dt);
            vx *= smoothing;
            vy *= smoothing;

            // Only the applied step is scaled; State.RtsCameraVelocity, which ApplyEdgeScroll
            // builds on next frame, keeps its undamped value.
            currentIntent.Velocity = new Vector3(vx, vy, 0f);
        }

        // Apply final position
        if (currentIntent.HardSet)
        {
            // An absolute target wins over any accumulated velocity.
            Camera.Position = ClampPosition(currentIntent.HardSetPosition, viewportSize);
        }
        else
        {
            Vector3 newPos = new Vector3(
                Camera.Position.X + currentIntent.Velocity.X,
                Camera.Position.Y + currentIntent.Velocity.Y,
                0f
            );
            // Both branches pass the final position through the background clamp.
            Camera.Position = ClampPosition(newPos, viewportSize);
        }
    }

    // --- Input Detection ---

    public bool DetectPlayerEdgeScroll(Vector3 playerWorld, Size viewportSize)
    {
        // Returns without clearing the latch, so PlayerEdgeScrollActive keeps its value while the
        // minimap is held.
        if (State.MinimapMouseHeld)
        {
            return false;
        }

        // Player edge scroll needs a movement key (WASD or an arrow) held; with none held, the
        // latch is cleared.
        if (!InputManager.IsKeyDown(KeyCode.W) && !InputManager.IsKeyDown(KeyCode.S) &&
            !InputManager.IsKeyDown(KeyCode.A) && !InputManager.IsKeyDown(KeyCode.D) &&
            !InputManager.IsKeyDown(KeyCode.Up) && !InputManager.IsKeyDown(KeyCode.Down) &&
            !InputManager.IsKeyDown(KeyCode.Left) && !InputManager.IsKeyDown(KeyCode.Right))
        {
            State.PlayerEdgeScrollActive = false;
            return false;
        }

        // Allow updates during keyboard movement so the edge-scroll state can be cleared

        if (!InputManager.MouseInsideWindow)
        {
            // A pointer outside the window also clears the latch.
            State.PlayerEdgeScrollActive = false;
            return false;
        }

        // Use float precision for player screen position to match draw/interpolation
        FloatPoint playerScreen = Camera.WorldToScreen(playerWorld);

        // If Core.Player1 is null, avoid NRE; use Width/Height 0
        float width = (Core.Player1?.Width ?? 0) * Camera.Zoom;
        // Player box size in screen pixels; with no Player1 both values are zero and the box is
        // treated as a point.
        float height = (Core.Player1?.Height ?? 0) * Camera.Zoom;
        
        float pLeft = playerScreen.X;
        float pTop = playerScreen.Y;
        float pRight = pLeft + width;
        float pBottom = pTop + height;

        int threshold = State.PlayerEdgeScrollThreshold;
        int safeMargin = State.PlayerEdgeScrollSafeMargin;

        // Trigger edge zone: player is near/past viewport edge
        bool nearEdge = pLeft < threshold || pRight > viewportSize.Width - threshold ||
                        pTop < threshold || pBottom > viewportSize.Height - threshold;

        // Safe zone: player is comfortably inside, with safeMargin padding
        bool inSafeZone = pLeft > threshold + safeMargin && pRight < viewportSize.Width - (threshold + safeMargin) &&
                          pTop > threshold + safeMargin && pBottom < viewportSize.Height - (threshold + safeMargin);

        // Hysteresis: with threshold 50 and margin 10, the latch engages when the left side drops
        // below 50, and it releases only when every side is more than 60 pixels inside the
        // viewport.
        if (State.PlayerEdgeScrollActive)
        {
            // Once latched, release only when fully in safe zone
            if (inSafeZone) State.PlayerEdgeScrollActive = false;
        }
        else
        {
            // Engage when player hits edge zone
            if (nearEdge) State.PlayerEdgeScrollActive = true;
        }

        return State.PlayerEdgeScrollActive;
    }

    /// <summary>
    /// Returns an empty intent while the minimap is held, while the pointer is over the minimap, or
    /// when the pointer is outside the window; otherwise it combines edge bands and corner strips.
    /// </summary>
    public EdgeScrollIntent DetectMouseEdgeScrollIntent(IntPoint mouseClient, Size viewportSize, bool isMouseOverMiniMap)
    {
        var intent = new EdgeScrollIntent();
        if (State.MinimapMouseHeld)
        {
            return intent; // early exit -> no mouse scroll while minimap held
        }
        if (isMouseOverMiniMap)
        {
            return intent; // no mouse scroll while hovering the minimap
        }
        if (!InputManager.MouseInsideWindow)
        {
            return intent;
        }

        int edgeThickness = State.CameraEdgeSize;
        int diagonalRadius = State.DiagonalCornerRadius;

        bool inLeftBand = mouseClient.X >= 0 && mouseClient.X < edgeThickness;
        // Each band includes the viewport edge itself (X == Width), and coordinates outside
        // 0..Width or 0..Height fall in no band.
        bool inRightBand = mouseClient.X <= viewportSize.Width && mouseClient.X > viewportSize.Width - edgeThickness;
        bool inTopBand = mouseClient.Y >= 0 && mouseClient.Y < edgeThickness;
        bool inBottomBand = mouseClient.Y <= viewportSize.Height && mouseClient.Y > viewportSize.Height - edgeThickness;

        // Each of these tests one axis only: inNWCorner is the left strip, inNECorner the right
        // strip, inSWCorner the top strip and inSECorner the bottom strip, each
        // DiagonalCornerRadius wide.
        bool inNWCorner = mouseClient.X < diagonalRadius;
        bool inNECorner = mouseClient.X > (viewportSize.Width - diagonalRadius);
        bool inSWCorner = mouseClient.Y < diagonalRadius;
        bool inSECorner = mouseClient.Y > (viewportSize.Height - diagonalRadius);

        // - Band checks (screen edge bands) set the intent.
        // - Corner combos can extend the intent.
        intent.Left = inLeftBand || (inSWCorner && inNWCorner) || (inSECorner && inNWCorner);
        // A direction also fires where two strips overlap in a corner square. Example: 1280x720
        // viewport, edge 30, radius 80, mouse at (60,60): no band is hit, but the left and top
        // strips both are, so Left and Up are set and the camera scrolls diagonally.
        intent.Right = inRightBand || (inSWCorner && inNECorner) || (inSECorner && inNECorner);
        intent.Up = inTopBand || (inNWCorner && inSWCorner) || (inSWCorner && inNECorner);
        intent.Down = inBottomBand || (inNWCorner && inSECorner) || (inNECorner && inSECorner);

        // No other gating - outside-window check already returns early above
        // and minimap check is preserved. Then corner combos OR the bands.
        return intent;
    }

    // --- Camera Behavior Methods ---

    public void ApplyEdgeScroll(EdgeScrollIntent intent, Size viewportSize)
    {
        // No additional gating here, function assumes caller decides input ownership.

        // Use tuned constants
        float acceleration = 1.5f;
        // Acceleration is added once per call, not scaled by dt, so how fast scrolling ramps up
        // depends on frame rate.
        float decayFactor = 0.85f;
        // Cap applied to each axis of the stored velocity.
        float maxSpeed = Settings.Current.Camera.EdgeScrollSpeed;

        // Velocity persists across frames in State.RtsCameraVelocity, so scrolling builds up over
        // successive calls.
        float vx = State.RtsCameraVelocity.X;
        float vy = State.RtsCameraVelocity.Y;

        // Reversing direction drops the opposite velocity at once instead of braking through zero.
        if (intent.Left && vx > 0) vx = 0;
        if (intent.Right && vx < 0) vx = 0;
        if (intent.Up && vy > 0) vy = 0;
        if (intent.Down && vy < 0) vy = 0;

        bool horizOnly = (intent.Left || intent.Right) && !intent.Up && !intent.Down;
        bool vertOnly = (intent.Up || intent.Down) && !intent.Left && !intent.Right;
        // With only one axis requested, the other axis velocity is cleared outright, so leftover
        // diagonal motion stops immediately.
        if (horizOnly) vy = 0;
        if (vertOnly) vx = 0;

        // Decay axes toward zero when inactive
        if (!intent.Left && !intent.Right)
            vx *= decayFactor;
        if (!intent.Up && !intent.Down)
            vy *= decayFactor;

        // From rest, holding Right gives 1.5, 3.0, 4.5 and so on per call until the
        // EdgeScrollSpeed cap.
        if (intent.Left) vx -= acceleration;
        if (intent.Right) vx += acceleration;
        if (intent.Up) vy -= acceleration;
        if (intent.Down) vy += acceleration;

        // Mouse scrolling counts as taking the camera away, so RTS follow waits for new player
        // movement.
        if (intent.Any) playerMovedSinceMinimap = false;

        vx = MathF.Max(-maxSpeed, MathF.Min(maxSpeed, vx));
        vy = MathF.Max(-maxSpeed, MathF.Min(maxSpeed, vy));

        State.RtsCameraVelocity = new Vector3(vx, vy, 0f);

        // Accumulate into intent rather than immediately mutating Camera.Position.
        currentIntent.Velocity = new Vector3(
            currentIntent.Velocity.X + vx,
            currentIntent.Velocity.Y + vy,
            0f
        );
    }

    /// <summary>
    /// Moves the camera by the player's own movement on each axis where the player's box is within
    /// PlayerEdgeScrollThreshold of an edge and moving toward it, so the player holds still on
    /// screen. Example: 1280-wide view, threshold 50, right side at 1240 and a move of +3 adds 3 to
    /// the camera's X.
    /// </summary>
    public void ApplyPlayerEdgeScroll(Vector3 playerWorld, Size viewportSize)
    {
        // Recompute screen position based on current camera (via WorldToScreen which uses Camera.Position and Zoom)
        FloatPoint playerScreen = Camera.WorldToScreen(playerWorld);

        float width = (Core.Player1?.Width ?? 0) * Camera.Zoom;
        float height = (Core.Player1?.Height ?? 0) * Camera.Zoom;
        
        float pLeft = playerScreen.X;
        float pTop = playerScreen.Y;
        float pRight = pLeft + width;
        float pBottom = pTop + height;

        float dx = 0;
        float dy = 0;

        // Use float comparisons
        if (pLeft < State.PlayerEdgeScrollThreshold && playerMovementDelta.X < 0) 
             dx = playerMovementDelta.X;
        if (pRight > viewportSize.Width - State.PlayerEdgeScrollThreshold && playerMovementDelta.X > 0) 
             dx = playerMovementDelta.X;
        if (pTop < State.PlayerEdgeScrollThreshold && playerMovementDelta.Y < 0) 
             dy = playerMovementDelta.Y;
        if (pBottom > viewportSize.Height - State.PlayerEdgeScrollThreshold && playerMovementDelta.Y > 0) 
             dy = playerMovementDelta.Y;

        // If follow already set HardSet this frame, the final step uses that position and this
        // velocity is not applied.
        currentIntent.Velocity = new Vector3(
            currentIntent.Velocity.X + dx,
            currentIntent.Velocity.Y + dy,
            0f
        );
    }

    /// <summary>
    /// Builds a target that places playerWorld at the viewport center. Outside RTSFree it is an
    /// absolute set every frame. In RTSFree the camera moves only when the player is off screen and
    /// has moved since the last minimap action, and then it snaps or eases according to the
    /// CameraMode setting.
    /// </summary>
    public void ApplyCameraFollow(Vector3 playerWorld, Size viewportSize)
    {
        float viewportWidth = viewportSize.Width / Camera.Zoom;
        float viewportHeight = viewportSize.Height / Camera.Zoom;

        Vector3 target = new Vector3(
            playerWorld.X - (viewportWidth * 0.5f),
            playerWorld.Y - (viewportHeight * 0.5f),
            0f);

        // Diablo uses instant snap
        if (State.FollowStyle != CameraFollowStyle.RTSFree)
        {
            currentIntent.HardSet = true;
            currentIntent.HardSetPosition = target;
            return;
        }

        // RTS Free Mode Logic
        
        // Cull/Skip logic: if player is on screen or locked, do not force camera
        FloatPoint playerScreen = Camera.WorldToScreen(playerWorld);
        // Only the player's position point is tested, not its box.
        bool onScreen = (playerScreen.X >= 0 && playerScreen.X <= viewportSize.Width) && 
                        (playerScreen.Y >= 0 && playerScreen.Y <= viewportSize.Height);
        
        if (State.RtsMinimapLock || onScreen || !playerMovedSinceMinimap)
        {
            // Do nothing, player visible or camera locked
            return;
        }
        else
        {
            // Player offscreen and we are free... Clear lock because we are forcing follow now
            State.RtsMinimapLock = false;
        }

        // Mode selection
        bool snap = Settings.Current.Camera.CameraMode == CameraMode.SnapReturn;
        // Snap mode also clears the stored edge-scroll velocity, so no leftover scroll continues
        // afterward.
        if (snap)
        {
            currentIntent.HardSet = true;
            currentIntent.HardSetPosition = target;
            State.RtsCameraVelocity = Vector3.Zero;
            return;
        }

        // Smooth Mode (Exponential) - Frame-rate independent
        Vector3 current = Camera.Position;
        float dx = target.X - current.X;
        float dy = target.Y - current.Y;

        // Within the snap threshold on both axes the camera lands exactly on the target, which
        // ends the ease instead of approaching it forever.
        float threshold = Settings.Current.Camera.CameraSnapThreshold;
        // Snap if close
        if (MathF.Abs(dx) <= threshold && MathF.Abs(dy) <= threshold)
        {
            currentIntent.HardSet = true;
            currentIntent.HardSetPosition = target;
            State.RtsCameraVelocity = Vector3.Zero;
            return;
        }
        
        // Move a dt-dependent fraction of the remaining distance towards target
        float alpha = 1.0f - MathF.Exp(-2.0f * dt); // 2.0f is smoothing coefficient
        
        // Each frame closes 1 - e^(-2 dt) of the gap: about 3.3% at dt 1/60 and 6.5% at 1/30.
        // After one second of frames about 13.5% of the gap remains at any frame rate.
        currentIntent.HardSet = true; 
        currentIntent.HardSetPosition = new Vector3(
            current.X + (dx * alpha),
            current.Y + (dy * alpha),
            0f
        );
    }

    /// <summary>
    /// If neither source wants to scroll the owner is None, and if one alone wants to, it owns the
    /// camera. If both want to, Player wins only when Priority is PlayerEdgeScroll, and Mouse wins
    /// otherwise.
    /// </summary>
    public void UpdateCameraOwner(bool playerWantsScroll, bool mouseWantsScroll)
    {
        // Do not alter priority here (Preserving CameraState.Priority from input)
        
        CameraEdgeOwner owner = CameraEdgeOwner.None;

        if (playerWantsScroll && !mouseWantsScroll)
            owner = CameraEdgeOwner.Player;
        else if (mouseWantsScroll && !playerWantsScroll)
            owner = CameraEdgeOwner.Mouse;
        else if (playerWantsScroll && mouseWantsScroll)
        {
            // tie-break: priority decides when both sources want to scroll
            owner = (State.Priority == CameraControlPriority.PlayerEdgeScroll) ? CameraEdgeOwner.Player : CameraEdgeOwner.Mouse;
        }

        State.CurrentOwner = owner;
    }

    // --- Helpers and API used by MinimapOverlay ---

    // Compute pixels-per-world-pixel scale ratio between minimap and world.
    // Uniform scale computed from minimap dimensions and world dims.
    public float ComputeMinimapScale(Size minimapSize)
    {
        // World size is taken as the tile counts times 16.
        float worldW = TerrainSystem.WorldWidth;
        float worldH = TerrainSystem.WorldHeight;
        
        float scaleX = minimapSize.Width / worldW;
        float scaleY = minimapSize.Height / worldH;
        
        // Taking the smaller ratio fits the whole world inside the minimap: a 200x100 minimap over
        // a 100x100-tile world (1600x1600) gives 0.125 and 0.0625, so the result is 0.0625.
        return MathF.Min(scaleX, scaleY);
    }

    // Convert a minimap client position (pixels within minimap) into a world position.
    public Vector3 MinimapToWorld(IntPoint minimapPos, Size minimapSize)
    {
        // Divides by the shared scale with no offset, so minimap (0,0) maps to the world origin;
        // with scale 0.0625, (50,20) maps to (800,320).
        float scale = ComputeMinimapScale(minimapSize);

        // Simple linear mapping: click position in minimap pixels * (1 / scale) = world pixels
        return new Vector3(minimapPos.X / scale, minimapPos.Y / scale, 0f);
    }

    // Convert a world position to a minimap-drawable position (float pixel coordinates within minimapSize).
    // Returns FloatPoint to avoid implicit conversion issues with IntPoint.
    public FloatPoint WorldToMinimap(Vector3 worldPos, Size minimapSize)
    {
        float scale = ComputeMinimapScale(minimapSize);

        return new FloatPoint(worldPos.X * scale, worldPos.Y * scale);
    }

    /// <summary>
    /// Deltas add up until the next Update applies the sum once; that Update adds them to the
    /// camera position as given.
    /// </summary>
    public void RequestMinimapDrag(Vector3 deltaWorld)
    {
        pendingMinimapOffset = new Vector3(pendingMinimapOffset.X + deltaWorld.X, pendingMinimapOffset.Y + deltaWorld.Y, 0f);
    }

    /// <summary>
    /// Used by every clamped camera write; the bounds come from CameraBounds.ClampToBackground with
    /// the live camera.
    /// </summary>
    private Vector3 ClampPosition(Vector3 pos, Size viewport)
    {
        // Use strict background bounds (no minimap layout negative space)
        return CameraBounds.ClampToBackground(pos, viewport, Camera);
    }

    // Request a minimap jump (deferred for consistent late-app timing)
    public void RequestMinimapJump(Vector3 worldPos)
    {
        // A later call before the next Update replaces an earlier one, so only the last request is
        // applied.
        pendingMinimapJump = worldPos;
    }

    /// <summary>
    /// Applies at once instead of waiting for Update. It converts a minimap pixel to world space
    /// using InputManager.MinimapBounds for the size, then centers the view there using the last
    /// Update's viewport size. It writes all three camera positions so interpolation does not blend
    /// from the old spot.
    /// </summary>
    public void ForceViewportSnap(IntPoint miniPos)
    {
        // 1. Convert the click on the map back into world coordinates
        float scale = ComputeMinimapScale(new Size(InputManager.MinimapBounds.Width, InputManager.MinimapBounds.Height));
        float worldX = miniPos.X / scale;
        float worldY = miniPos.Y / scale;
        
        // 2. Create a new camera position based on the minimap click
        float viewportWidth = _lastViewportSize.Width / Camera.Zoom;
        float viewportHeight = _lastViewportSize.Height / Camera.Zoom;
        
        Vector3 targetPos = new Vector3(
            worldX - (viewportWidth * 0.5f),
            worldY - (viewportHeight * 0.5f),
            0f
        );

        // 3. Apply background clamp so the camera never shows negative space
        targetPos = ClampPosition(targetPos, _lastViewportSize);

        // 4. Update Position
        Camera.Position = targetPos;
        Camera.PreviousPosition = targetPos;
        Camera.CurrentPosition = targetPos;
    }

    /// <summary>
    /// Runs before minimap handling in each Update. The first held frame only records the pointer;
    /// later frames move the camera against the pointer's motion.
    /// </summary>
    private void UpdateMiddleMousePan(Size viewportSize, IntPoint mouseClientPos, bool isMouseOverMinimap)
    {
        // Check if middle mouse button is down
        bool middleMouseDown = InputManager.IsMouseDown(MouseButton.Middle);

        // Released: stop panning
        if (!middleMouseDown)
        {
            _middleMousePanning = false;
            return;
        }

        // Do not start a pan over the minimap
        if (!_middleMousePanning && isMouseOverMinimap) return;

        // If middle mouse just started, record position
        if (!_middleMousePanning)
        {
            _middleMousePanning = true;
            _lastPanMousePosition = mouseClientPos;
            State.RtsCameraVelocity = Vector3.Zero; // Stop edge-scroll
            // UpdateCameraOwner later in the same Update reassigns CurrentOwner from the
            // edge-scroll wishes.
            State.CurrentOwner = CameraEdgeOwner.Mouse; // Claim ownership
            return;
        }

        // Middle mouse still down, calculate delta
        int deltaX = mouseClientPos.X - _lastPanMousePosition.X;
        int deltaY = mouseClientPos.Y - _lastPanMousePosition.Y;
        
        _lastPanMousePosition = mouseClientPos;
        
        // Convert screen delta to world delta
        Vector3 target = new Vector3(
            Camera.Position.X - (deltaX / Camera.Zoom),
            Camera.Position.Y - (deltaY / Camera.Zoom),
            0f
        );
        
        // The camera moves opposite to the pointer, scaled by zoom: at zoom 2 a 10-pixel drag to
        // the right moves the camera 5 world units left, so the world follows the pointer.
        Camera.Position = ClampPosition(target, viewportSize);
        
        // Sync previous/current to avoid interpolation issues
        Camera.PreviousPosition = Camera.Position;
        Camera.CurrentPosition = Camera.Position;
        
        // Reset return-to-player state while dragging
        playerMovedSinceMinimap = false;
        
        // RTS: Keep lock engaged so we don't snap back
        if (State.FollowStyle == CameraFollowStyle.RTSFree)
        {
            // The lock and _middleMousePanning both keep ApplyCameraFollow from running while the
            // view is being dragged.
            State.RtsMinimapLock = true;
        }
    }
}
