namespace MyFourthGame.Engine.Input
{
    /// <summary>
    /// Keyboard keys as the engine knows them. Key bindings in the ini name these members, and
    /// InputManager.ParseKey matches the names case-sensitively.
    /// </summary>
    public enum KeyCode
    {
        None,

        A, B, C, D, E, F, G, H, I, J, K, L, M,
        N, O, P, Q, R, S, T, U, V, W, X, Y, Z,

        D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,

        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,

        Space,
        Enter,
        KeypadEnter,
        Escape,
        Tab,
        Backspace,
        Delete,
        Insert,
        Home,
        End,
        PageUp,
        PageDown,

        Up,
        Down,
        Left,
        Right,

        LeftShift,
        RightShift,
        LeftCtrl,
        RightCtrl,
        LeftAlt,
        RightAlt
    }
}
