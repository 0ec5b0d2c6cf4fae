namespace MyFourthGame.Engine.Input
{
    /// <summary>
    /// Mouse button enumeration matching standard WinForms/OpenTK mapping.
    /// </summary>
    public enum MouseButton
    {
        /// <summary>
        /// -1 marks no button; the rest are zero-based indices.
        /// </summary>
        None = -1,
        Left = 0,
        Right = 1,
        Middle = 2,
        XButton1 = 3, // Usually Extra Button 1 / Back
        XButton2 = 4, // Usually Extra Button 2 / Forward
        Button6 = 5,
        Button7 = 6,
        Button8 = 7,
    }
}
