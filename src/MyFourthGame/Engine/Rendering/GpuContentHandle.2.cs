namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Handle to content registered in GpuContentSystem.
    /// </summary>
    public struct GpuContentHandle
    {
        public int Id;
        public GpuContentType Type;

        /// <summary>
        /// Only checks the id range; a removed or cleared handle can still report valid.
        /// </summary>
        public bool IsValid => Id > 0;
    }
}
