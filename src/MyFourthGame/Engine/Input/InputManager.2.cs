/*
 * Turns window keyboard, mouse and wheel events into per-frame state that game code polls. The
 * event handlers update the current key and button sets, the wheel accumulator and the drag flags
 * as events arrive. BeginFrame snapshots the sets into their previous copies, computes MouseDelta
 * and moves the wheel total into the per-frame value, so the "just pressed" and "just released"
 * queries compare the state after this frame's events with the state at the previous BeginFrame.
 * While EngineModalPopup is visible, keyboard input is cut down to Enter, KeypadEnter and Space
 * and wheel input is discarded, but mouse movement and clicks still flow. Rectangles with public
 * setters are kept here for hit tests through IsMouseOver.
 */
using MyFourthGame.Engine.Debug;
using MyFourthGame.Engine.Main;
using System;
using System.Collections.Generic;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.UI;

namespace MyFourthGame.Engine.Input
{
    public static class InputManager
    {
        // -------------------------------
        // Keyboard State (Game Input)
        // -------------------------------
        private static readonly HashSet<KeyCode> currentKeys = new();
        /// <summary>
        /// previousKeys is rewritten only in BeginFrame and cleared only in ResetAll, so
        /// WasKeyJustPressed stays true from the key-down event until the next BeginFrame.
        /// BeginFrame therefore has to run before the frame's events are delivered; if it ran
        /// between the events and the queries, it would copy each new press into previousKeys and
        /// hide it.
        /// </summary>
        private static readonly HashSet<KeyCode> previousKeys = new();

       

        // Public movement flags (read by Player)
        public static bool KeyW;
        /// <summary>
        /// These flags mirror W, A, S, D and LeftShift in currentKeys. They change only in
        /// OnKeyDown, OnKeyUp and ResetAll, so they are subject to the same popup and map-editor
        /// filtering.
        /// </summary>
        public static bool KeyA;
        public static bool KeyS;
        public static bool KeyD;
        public static bool KeyShift;

        // -------------------------------
        // Mouse State (Unified)
        // -------------------------------
        public static bool MouseInsideWindow { get; set; } = false;

       
        public static IntRect MinimapBounds { get; set; }
        public static bool IsMouseOverMinimap => IsMouseOver(MinimapBounds);

        private static Vector3 lastMousePosition;
        private static readonly HashSet<MouseButton> currentMouseButtons = new();
        private static readonly HashSet<MouseButton> previousMouseButtons = new();

        public static Vector3 MousePosition { get; set; }
        /// <summary>
        /// Changes only in BeginFrame and ResetAll, so it holds the movement between two BeginFrame
        /// calls, not the movement of a single move event.
        /// </summary>
        public static Vector3 MouseDelta { get; private set; }

        // -------------------------------
        // Scroll Wheel
        // -------------------------------
        private static int _scrollDelta;
        /// <summary>
        /// _scrollDelta collects wheel events since the last BeginFrame, and _scrollDeltaFrame
        /// holds the total that BeginFrame took from it. For example, events of +1 and +2 followed
        /// by BeginFrame leave _scrollDeltaFrame at 3 and _scrollDelta at 0, so ScrollDelta reads 0
        /// for that frame unless more events arrive.
        /// </summary>
        private static int _scrollDeltaFrame;

        /// <summary>
        /// Returns the scroll delta only when no modal popup is visible.
        /// Game systems read this property and therefore automatically stop
        /// receiving scroll events whenever a popup is open.
        /// </summary>
        public static int ScrollDelta => EngineModalPopup.IsVisible ? 0 : _scrollDelta;

        /// <summary>
        /// Returns the current frame's scroll delta only when no modal popup is visible.
        /// </summary>
        public static int ScrollDeltaFrame => EngineModalPopup.IsVisible ? 0 : _scrollDeltaFrame;

        // -------------------------------
        // Drag State
        // -------------------------------
        public static bool IsDragging { get; private set; }
        /// <summary>
        /// One-frame flags: mouse events set them and the next BeginFrame clears them, so both can
        /// be true in the same frame after a quick click.
        /// </summary>
        public static bool WasDraggingStarted { get; private set; }
        public static bool WasDraggingEnded { get; private set; }

        // -------------------------------
        // State Queries (Logic ONLY)
        // -------------------------------
        public static bool IsKeyDown(KeyCode key) => currentKeys.Contains(key);
        public static bool WasKeyJustPressed(KeyCode key) => currentKeys.Contains(key) && !previousKeys.Contains(key);
        public static bool WasKeyJustReleased(KeyCode key) => !currentKeys.Contains(key) && previousKeys.Contains(key);

        public static bool IsMouseDown(MouseButton b) => currentMouseButtons.Contains(b);
        public static bool WasMouseJustPressed(MouseButton b) => currentMouseButtons.Contains(b) && !previousMouseButtons.Contains(b);
        public static bool WasMouseJustReleased(MouseButton b) => !currentMouseButtons.Contains(b) && previousMouseButtons.Contains(b);
        /// <summary>
        /// Bounds are half-open. For a rect at X 10 with Width 100, X values from 10 up to just
        /// below 110 are inside and 110 is outside, so two adjacent rects never both claim a point
        /// on their shared edge, and a rect with zero width or height is never hit.
        /// </summary>
        public static bool IsMouseOver(IntRect rect) =>
            MousePosition.X >= rect.X &&
            MousePosition.X < rect.X + rect.Width &&
            MousePosition.Y >= rect.Y &&
            MousePosition.Y < rect.Y + rect.Height;
        public static IntRect BuildArcherRect { get; set; }
        public static IntRect BuildWallRect { get; set; }
        public static IntRect BuildBarracksRect { get; set; }
        public static IntRect BuildConstructionYardRect { get; set; }
        public static IntRect BuildPowerPlantRect { get; set; }
        public static IntRect BuildRadarRect { get; set; }
        public static IntRect BuildRefineryRect { get; set; }
        public static IntRect BuildWarFactoryRect { get; set; }
        public static IntRect MapMountainUpRect { get; set; } = new IntRect(0, 0, 0, 0);
        public static IntRect MapMountainDownRect { get; set; } = new IntRect(0, 0, 0, 0);
        public static IntRect MapMountainLeftRect { get; set; } = new IntRect(0, 0, 0, 0);
        public static IntRect MapMountainRightRect { get; set; } = new IntRect(0, 0, 0, 0);
        public static IntRect MapTree1Rect { get; set; } = new IntRect(0, 0, 0, 0);
        public static IntRect MapTree2Rect { get; set; } = new IntRect(0, 0, 0, 0);
        public static IntRect MapTreeBatchRect { get; set; } = new IntRect(0, 0, 0, 0);
        public static IntRect MapTree3Rect { get; set; } = new IntRect(0, 0, 0, 0);
        public static IntRect MapGrassBrushRect = new IntRect(0, 0, 0, 0);
        public static IntRect MapUndoRect = new IntRect(0, 0, 0, 0);
        // -------------------------------
        // Frame Lifecycle
        // -------------------------------
        public static void BeginFrame()
        {
            // Save keyboard state
            previousKeys.Clear();
            foreach (var k in currentKeys)
                previousKeys.Add(k);

            // Save mouse-button state
            previousMouseButtons.Clear();
            foreach (var b in currentMouseButtons)
                previousMouseButtons.Add(b);

            // Compute mouse delta for drag systems
            MouseDelta = new Vector3(
                MousePosition.X - lastMousePosition.X,
                MousePosition.Y - lastMousePosition.Y,
                0f
            );
            // The position is stored after the delta is computed, so the next delta is measured
            // from this frame: moving from (100, 50) to (130, 40) gives (30, -10, 0).
            lastMousePosition = MousePosition;

            // Reset scroll delta (single read per frame).
            // The UI-input gate is applied at the property getter for ScrollDelta,
            // so gameplay systems naturally pause while a popup is open.
            _scrollDeltaFrame = EngineModalPopup.IsVisible ? 0 : _scrollDelta;
            // The popup is checked here as well as in the getter, so wheel input gathered before a
            // popup appeared is dropped rather than carried into a later frame.
            _scrollDelta = 0;

            // Reset drag-start/drag-end one-frame flags
            WasDraggingStarted = false;
            WasDraggingEnded = false;
        }

        // -------------------------------
        // Keyboard Events
        // -------------------------------
        public static void OnKeyDown(KeyCode key)
        {
            // While a popup is shown, only Enter, KeypadEnter and Space reach currentKeys, and the
            // movement flags are never touched, so gameplay sees no new press of any other key.
            if (EngineModalPopup.IsVisible)
            {
                // Keep tracking Enter / Space so the popup's accept logic can work.
                if (key == KeyCode.Enter ||                    key == KeyCode.KeypadEnter ||
                    key == KeyCode.Space)
                {
                    currentKeys.Add(key);
                }
                return;
            }

            // While the map editor is active, WASD and arrow-key presses are swallowed before they
            // reach currentKeys or the movement flags, so presses made in the editor never
            // register as down.
            if (Core.IsMapEditorActive)
            {
                if (key == KeyCode.W ||
                    key == KeyCode.A ||
                    key == KeyCode.S ||
                    key == KeyCode.D ||
                    key == KeyCode.Up ||
                    key == KeyCode.Down ||
                    key == KeyCode.Left ||
                    key == KeyCode.Right)
                {
                    return;
                }
            }

            currentKeys.Add(key);

            if (key == KeyCode.W) KeyW = true;
            if (key == KeyCode.A) KeyA = true;
            if (key == KeyCode.S) KeyS = true;
            if (key == KeyCode.D) KeyD = true;
            if (key == KeyCode.LeftShift) KeyShift = true;
        }

        public static void OnKeyUp(KeyCode key)
        {
            // Applies the same filtering as OnKeyDown, so a release is dropped under the same
            // conditions as a press. A key pressed before a popup opened and released while it is
            // shown stays in currentKeys until a later release or ResetAll.
            if (EngineModalPopup.IsVisible)
            {
                if (key == KeyCode.Enter ||                    key == KeyCode.KeypadEnter ||
                    key == KeyCode.Space)
                {
                    currentKeys.Remove(key);
                }
                return;
            }

            if (Core.IsMapEditorActive)
            {
                if (key == KeyCode.W ||
                    key == KeyCode.A ||
                    key == KeyCode.S ||
                    key == KeyCode.D ||
                    key == KeyCode.Up ||
                    key == KeyCode.Down ||
                    key == KeyCode.Left ||
                    key == KeyCode.Right)
                {
                    return;
                }
            }

            currentKeys.Remove(key);

            if (key == KeyCode.W) KeyW = false;
            if (key == KeyCode.A) KeyA = false;
            if (key == KeyCode.S) KeyS = false;
            if (key == KeyCode.D) KeyD = false;
            if (key == KeyCode.LeftShift) KeyShift = false;
        }

        // -------------------------------
        // Mouse Events
        // -------------------------------
        public static void OnMouseMove(Vector3 p)
        {
            // Popup does not block mouse movement — hover and pan must stay live.
            MousePosition = p;
            MouseInsideWindow = true;
        }

        /// <summary>
        /// The button is recorded before the popup check, so IsMouseDown and the press queries work
        /// for every button while a popup is shown; only the drag flags are limited to the left
        /// button then. Otherwise any button starts a drag, and pressing a second button during an
        /// active drag does not restart it.
        /// </summary>
        public static void OnMouseDown(MouseButton button)
        {
            // Popup does not block mouse clicks — drag/selection/build-drag must stay live.
            currentMouseButtons.Add(button);

            // While a popup is open, only the left button starts a drag
            if (EngineModalPopup.IsVisible && button != MouseButton.Left)
                return;

            if (!IsDragging)
            {
                IsDragging = true;
                WasDraggingStarted = true;
            }
        }

        /// <summary>
        /// When no popup is shown, releasing any button ends the current drag, even if a different
        /// button started it or another button is still held.
        /// </summary>
        public static void OnMouseUp(MouseButton button)
        {
            // Popup does not block mouse clicks — drag release and selection must stay live.
            currentMouseButtons.Remove(button);

            // While a popup is open, only the left button ends a drag
            if (EngineModalPopup.IsVisible && button != MouseButton.Left)
                return;

            if (IsDragging)
            {
                IsDragging = false;
                WasDraggingEnded = true;
            }
        }

        /// <summary>
        /// A wheel event during a popup also clears both totals, so input gathered before the popup
        /// opened is never delivered later.
        /// </summary>
        public static void OnMouseWheel(int delta)
        {
            if (EngineModalPopup.IsVisible)
            {
                _scrollDelta = 0;
                _scrollDeltaFrame = 0;
                return;
            }
            _scrollDelta += delta;
        }

        /// <summary>
        /// Leaving the window drops all button state and drag flags, including WasDraggingEnded, so
        /// no drag end is reported for a drag cut short this way. Keyboard state and MousePosition
        /// are kept.
        /// </summary>
        public static void OnMouseLeave()
        {
            MouseInsideWindow = false;

            // Reset mouse-button state
            currentMouseButtons.Clear();
            previousMouseButtons.Clear();

            // End any active drag
            IsDragging = false;
            WasDraggingStarted = false;
            WasDraggingEnded = false;
        }

        // -------------------------------
        // Reset everything (keyboard + mouse)
        // -------------------------------
        public static void ResetAll()
        {
            // KEYBOARD STATE
            currentKeys.Clear();
            previousKeys.Clear();

            // Boolean movement flags
            KeyW = false;
            KeyA = false;
            KeyS = false;
            KeyD = false;
            KeyShift = false;

            // Remove the keys from the set so first key works
            currentKeys.Remove(KeyCode.W);
            currentKeys.Remove(KeyCode.A);
            currentKeys.Remove(KeyCode.S);
            currentKeys.Remove(KeyCode.D);
            currentKeys.Remove(KeyCode.LeftShift);
            currentKeys.Remove(KeyCode.Up);
            currentKeys.Remove(KeyCode.Down);
            currentKeys.Remove(KeyCode.Left);
            currentKeys.Remove(KeyCode.Right);
            
            // MOUSE BUTTONS
            currentMouseButtons.Clear();
            previousMouseButtons.Clear();

            // MOUSE POSITION DELTA
            MouseDelta = Vector3.Zero;
            // Setting lastMousePosition to the current position makes the next BeginFrame report a
            // zero delta rather than the distance moved since the last frame.
            lastMousePosition = MousePosition;

            // SCROLL
            _scrollDelta = 0;
            _scrollDeltaFrame = 0;

            // DRAGGING
            IsDragging = false;
            // Beyond input state, this also ends the drag in Core.DragSystem, clears its
            // consumed-click state and sets the camera owner to None, so Core.DragSystem and
            // CameraSystem.Instance must both exist when ResetAll is called.
            Core.DragSystem.EndDrag();
            Core.DragSystem.ResetClickConsumed();

            // CAMERA
            CameraSystem.Instance.State.CurrentOwner = Cameras.CameraEdgeOwner.None;
        }


        // -------------------------------
        // Helpers
        // -------------------------------
        public static KeyCode ParseKey(string keyName)
        {
            // Enum.TryParse is case-sensitive here, so "leftshift" fails while "LeftShift"
            // succeeds. It also accepts numeric text, so "5" yields the KeyCode with value 5 even
            // if no member has that value. On failure the method returns KeyCode.None, which a
            // caller cannot tell apart from a name that really is None.
            if (Enum.TryParse<KeyCode>(keyName, out var k))
                return k;

            return KeyCode.None;
        }

        public static MouseButton ParseMouse(string name)
        {
            // Follows the same parsing rules as ParseKey and falls back to MouseButton.None.
            if (Enum.TryParse<MouseButton>(name, out var btn))
                return btn;

            return MouseButton.None;
        }
    }
}
