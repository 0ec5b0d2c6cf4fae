/*
 * Keeps input state in static fields: window event handlers add and remove keys and buttons, queue
 * typed characters and sum wheel steps, and game code reads the results through query methods.
 * BeginFrame copies the current key and button sets into the previous ones and turns the summed
 * wheel and mouse movement into per-frame values, so every "just pressed" or "just released"
 * answer means a change since the last BeginFrame. While the modal popup is visible, only Enter,
 * KeypadEnter and Space keys get through, and wheel and text are dropped. In the map editor, WASD
 * and the arrow keys are dropped.
 */
using MyFourthGame.Engine.Math;
using System.Collections.Generic;

namespace MyFourthGame.Engine.Input
{
    public static class InputManager
    {
        public static Vector3 MousePosition { get; set; }
        /// <summary>
        /// This is computed only in BeginFrame, as the movement since the previous BeginFrame;
        /// ResetAll sets it to zero.
        /// </summary>
        public static Vector3 MouseDelta { get; private set; }
        private static Vector3 lastMousePosition;

        private static readonly HashSet<MouseButton> currentMouseButtons = new();
        private static readonly HashSet<MouseButton> previousMouseButtons = new();

        /// <summary>
        /// Wheel steps add up here between BeginFrame calls; BeginFrame moves the sum into
        /// _scrollDeltaFrame and zeroes it. For example, events +1, +1, -1 give ScrollDeltaFrame 1
        /// and ScrollDelta 0 after the next BeginFrame. Both public getters report 0 while the
        /// popup is visible.
        /// </summary>
        private static int _scrollDelta;
        private static int _scrollDeltaFrame;
        public static int ScrollDelta => MyFourthGame.Engine.UI.EngineModalPopup.IsVisible ? 0 : _scrollDelta;
        public static int ScrollDeltaFrame => MyFourthGame.Engine.UI.EngineModalPopup.IsVisible ? 0 : _scrollDeltaFrame;
        /// <summary>
        /// These mirror the held state of W, A, S, D and LeftShift. They change only in OnKeyDown
        /// and OnKeyUp, after the popup and editor filters, and in ResetAll.
        /// </summary>
        public static bool KeyW, KeyA, KeyS, KeyD, KeyShift;

        /// <summary>
        /// IsDragging runs from a button press to a release; the Started and Ended flags are pulses
        /// that BeginFrame and OnMouseLeave clear.
        /// </summary>
        public static bool IsDragging { get; private set; }
        public static bool WasDraggingStarted { get; private set; }
        public static bool WasDraggingEnded { get; private set; }
        public static IntRect MinimapBounds { get; set; }
        public static bool MouseInsideWindow { get; set; } = false;

        private static readonly HashSet<KeyCode> currentKeys = new();
        private static readonly HashSet<KeyCode> previousKeys = new();
        private static readonly Queue<char> textInputCharacters = new();

        public static bool IsKeyDown(KeyCode key) => currentKeys.Contains(key);
        public static bool WasKeyJustPressed(KeyCode key)
          => currentKeys.Contains(key) && !previousKeys.Contains(key);

        /// <summary>
        /// Returns the first newly pressed key in HashSet order, which is unspecified. When several
        /// keys go down in the same frame, only one is reported and which one is not fixed.
        /// TryGetJustPressedMouseButton works the same way.
        /// </summary>
        public static bool TryGetJustPressedKey(out KeyCode pressedKey)
        {
            foreach (KeyCode key in currentKeys)
            {
                if (!previousKeys.Contains(key))
                {
                    pressedKey = key;
                    return true;
                }
            }

            pressedKey = KeyCode.None;
            return false;
        }
        public static bool WasKeyJustReleased(KeyCode key)
            => !currentKeys.Contains(key) && previousKeys.Contains(key);


        public static bool IsMouseDown(MouseButton b)
         => currentMouseButtons.Contains(b);

        public static bool WasMouseJustPressed(MouseButton b)
            => currentMouseButtons.Contains(b) && !previousMouseButtons.Contains(b);

        public static bool TryGetJustPressedMouseButton(out MouseButton pressedButton)
        {
            foreach (MouseButton button in currentMouseButtons)
            {
                if (!previousMouseButtons.Contains(button))
                {
                    pressedButton = button;
                    return true;
                }
            }

            pressedButton = MouseButton.None;
            return false;
        }
        public static bool WasMouseJustReleased(MouseButton b)
            => !currentMouseButtons.Contains(b) && previousMouseButtons.Contains(b);



        /// <summary>
        /// This is a half-open test: a rect at X 10 with Width 20 covers X from 10 up to but not
        /// including 30, so adjacent rects never both claim an edge point.
        /// </summary>
        public static bool IsMouseOver(IntRect rect)
        {
            return MousePosition.X >= rect.X &&
                   MousePosition.X < rect.X + rect.Width &&
                   MousePosition.Y >= rect.Y &&
                   MousePosition.Y < rect.Y + rect.Height;
        }
        public static bool IsMouseOverMinimap => IsMouseOver(MinimapBounds);
        public static IntRect BuildArcherRect { get; set; }
        public static IntRect BuildWallRect { get; set; }
        public static IntRect BuildBarracksRect { get; set; }
        public static IntRect BuildConstructionYardRect { get; set; }
        public static IntRect BuildPowerPlantRect { get; set; }
        public static IntRect BuildRadarRect { get; set; }
        public static IntRect BuildRefineryRect { get; set; }
        public static IntRect BuildWarFactoryRect { get; set; }

        /// <summary>
        /// Under the half-open test a zero-size rect contains no point, so these report no hover
        /// until a real rect is assigned.
        /// </summary>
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

        public static void BeginFrame()
        {
            previousKeys.Clear();
            foreach (var k in currentKeys) previousKeys.Add(k);

            previousMouseButtons.Clear();
            foreach (var b in currentMouseButtons) previousMouseButtons.Add(b);

            MouseDelta = new Vector3(
                MousePosition.X - lastMousePosition.X,
                MousePosition.Y - lastMousePosition.Y,
                0);

            lastMousePosition = MousePosition;
            // If the popup is visible at this moment, all wheel input collected since the previous
            // BeginFrame is discarded.
            _scrollDeltaFrame = MyFourthGame.Engine.UI.EngineModalPopup.IsVisible ? 0 : _scrollDelta;
            _scrollDelta = 0;

            WasDraggingStarted = false;
            WasDraggingEnded = false;
        }
        public static void OnKeyDown(KeyCode key)
        {
            // While the popup shows, only confirm keys reach currentKeys and the movement flags
            // stay as they were. A key already held when the popup opened keeps its entry until a
            // key-up arrives after the popup closes, or until ResetAll.
            if (MyFourthGame.Engine.UI.EngineModalPopup.IsVisible)
            {
                if (key == KeyCode.Enter || key == KeyCode.KeypadEnter || key == KeyCode.Space)
                {
                    currentKeys.Add(key);
                }

                return;
            }

            // In the map editor, movement keys are not recorded at all, so neither IsKeyDown nor
            // the KeyW-style flags see them.
            if (MyFourthGame.Engine.Main.Core.IsMapEditorActive &&
                (key == KeyCode.W || key == KeyCode.A || key == KeyCode.S || key == KeyCode.D ||
                 key == KeyCode.Up || key == KeyCode.Down || key == KeyCode.Left || key == KeyCode.Right))
            {
                return;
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
            if (MyFourthGame.Engine.UI.EngineModalPopup.IsVisible)
            {
                if (key == KeyCode.Enter || key == KeyCode.KeypadEnter || key == KeyCode.Space)
                {
                    currentKeys.Remove(key);
                }

                return;
            }

            // Key-up uses the same filters as key-down, so within one mode every recorded press
            // has a matching removal.
            if (MyFourthGame.Engine.Main.Core.IsMapEditorActive &&
                (key == KeyCode.W || key == KeyCode.A || key == KeyCode.S || key == KeyCode.D ||
                 key == KeyCode.Up || key == KeyCode.Down || key == KeyCode.Left || key == KeyCode.Right))
            {
                return;
            }

            currentKeys.Remove(key);
            if (key == KeyCode.W) KeyW = false;
            if (key == KeyCode.A) KeyA = false;
            if (key == KeyCode.S) KeyS = false;
            if (key == KeyCode.D) KeyD = false;
            if (key == KeyCode.LeftShift) KeyShift = false;
        }

        public static void OnTextInput(char character)
        {
            // Control characters such as backspace or tab are never queued, and nothing is queued
            // while the popup is visible.
            if (MyFourthGame.Engine.UI.EngineModalPopup.IsVisible || char.IsControl(character))
            {
                return;
            }

            textInputCharacters.Enqueue(character);
        }

        /// <summary>
        /// Characters come out in typing order. Callers drain the queue by looping until this
        /// returns false, at which point character is '\0'.
        /// </summary>
        public static bool TryDequeueTextInput(out char character)
        {
            if (textInputCharacters.Count > 0)
            {
                character = textInputCharacters.Dequeue();
                return true;
            }

            character = '\0';
            return false;
        }

        public static void ClearTextInput()
        {
            textInputCharacters.Clear();
        }


        public static void OnMouseMove(Vector3 p)
        {
            MousePosition = p;
            MouseInsideWindow = true;
        }
        public static void OnMouseDown(MouseButton button)
        {
            // The button is recorded before the popup check, so IsMouseDown and
            // WasMouseJustPressed see every button even under the popup. The check only keeps
            // non-left buttons from starting a drag.
            currentMouseButtons.Add(button);

            if (MyFourthGame.Engine.UI.EngineModalPopup.IsVisible && button != MouseButton.Left)
            {
                return;
            }

            // The first pressed button starts the drag; pressing more buttons while dragging
            // neither restarts it nor raises WasDraggingStarted again.
            if (!IsDragging)
            {
                IsDragging = true;
                WasDraggingStarted = true;
            }
        }
        public static void OnMouseUp(MouseButton button)
        {
            currentMouseButtons.Remove(button);

            if (MyFourthGame.Engine.UI.EngineModalPopup.IsVisible && button != MouseButton.Left)
            {
                return;
            }

            // Releasing any button that passes the popup check ends the drag, whichever button
            // began it.
            if (IsDragging)
            {
                IsDragging = false;
                WasDraggingEnded = true;
            }
        }
        public static void OnMouseWheel(int delta)
        {
            // Under the popup, a wheel event also wipes the pending and per-frame sums instead of
            // only ignoring this step.
            if (MyFourthGame.Engine.UI.EngineModalPopup.IsVisible)
            {
                _scrollDelta = 0;
                _scrollDeltaFrame = 0;
                return;
            }

            _scrollDelta += delta;
        }

        public static void OnMouseLeave()
        {
            MouseInsideWindow = false;

            // Both sets are emptied, so a button held when the cursor left reports no
            // just-released event and no WasDraggingEnded pulse.
            currentMouseButtons.Clear();
            previousMouseButtons.Clear();

            IsDragging = false;
            WasDraggingStarted = false;
            WasDraggingEnded = false;
        }

        public static void ResetAll()
        {
            currentKeys.Clear();
            previousKeys.Clear();

            KeyW = false;
            KeyA = false;
            KeyS = false;
            KeyD = false;
            KeyShift = false;

            currentKeys.Remove(KeyCode.W);
            currentKeys.Remove(KeyCode.A);
            currentKeys.Remove(KeyCode.S);
            currentKeys.Remove(KeyCode.D);
            currentKeys.Remove(KeyCode.LeftShift);
            currentKeys.Remove(KeyCode.Up);
            currentKeys.Remove(KeyCode.Down);
            currentKeys.Remove(KeyCode.Left);
            currentKeys.Remove(KeyCode.Right);

            textInputCharacters.Clear();

            currentMouseButtons.Clear();
            previousMouseButtons.Clear();

            MouseDelta = MyFourthGame.Engine.Math.Vector3.Zero;
            // Syncing the last position stops the next BeginFrame from reporting any movement made
            // during the reset as a delta.
            lastMousePosition = MousePosition;

            _scrollDelta = 0;
            _scrollDeltaFrame = 0;

            // Also calls EndDrag and ResetClickConsumed on Core.DragSystem and sets the camera
            // edge owner to None, so Core.DragSystem and CameraSystem.Instance must exist when
            // this runs.
            IsDragging = false;
            MyFourthGame.Engine.Main.Core.DragSystem.EndDrag();
            MyFourthGame.Engine.Main.Core.DragSystem.ResetClickConsumed();
            CameraSystem.Instance.State.CurrentOwner =
                MyFourthGame.Engine.Cameras.CameraEdgeOwner.None;
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here and also accepts numeric strings. So "F4" gives
        /// KeyCode.F4 if the enum spells it that way, "f4" gives None, and "7" gives the value 7
        /// cast to KeyCode.
        /// </summary>
        public static KeyCode ParseKey(string keyName)
        {
            if (System.Enum.TryParse(keyName, out KeyCode key))
                return key;

            return KeyCode.None;
        }

        /// <summary>
        /// Mouse names are tried first: "MouseLeft" resolves to a button, while "F4" fails both the
        /// table and the case-insensitive MouseButton parse and falls through to ParseKey. Blank or
        /// unparseable bindings return false.
        /// </summary>
        public static bool WasBindingJustPressed(string binding)
        {
            if (string.IsNullOrWhiteSpace(binding))
                return false;

            MouseButton mouseButton = ParseMouse(binding);
            if (mouseButton != MouseButton.None)
                return WasMouseJustPressed(mouseButton);

            KeyCode key = ParseKey(binding);
            return key != KeyCode.None && WasKeyJustPressed(key);
        }

        public static MouseButton ParseMouse(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return MouseButton.None;

            // Lower-casing makes the fixed table case-insensitive. The fallback parses MouseButton
            // names ignoring case, so a binding such as "Left" resolves to MouseButton.Left before
            // the keyboard is consulted.
            return name.ToLowerInvariant() switch
            {
                "mouseleft" => MouseButton.Left,
                "mouseright" => MouseButton.Right,
                "mousemiddle" => MouseButton.Middle,
                "mousex1" => MouseButton.XButton1,
                "mousex2" => MouseButton.XButton2,
                "mousebutton6" => MouseButton.Button6,
                "mousebutton7" => MouseButton.Button7,
                "mousebutton8" => MouseButton.Button8,
                _ => System.Enum.TryParse(name, true, out MouseButton parsed)
                    ? parsed
                    : MouseButton.None
            };
        }
    }
}
