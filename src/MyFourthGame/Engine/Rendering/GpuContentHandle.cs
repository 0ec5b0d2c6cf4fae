namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Represents a handle to a piece of GPU content (e.g., a texture, mesh, or shader).
    /// </summary>
    public struct GpuContentHandle
    {
        /// <summary>
        /// Unique identifier for the content. This could be a texture ID, mesh ID, or similar. The actual meaning of the ID depends on the content type.
        /// </summary>
        public int Id;
        /// <summary>
        /// The type of content that this handle refers to. This can be used to determine how to interpret the ID and what operations can be performed on the content.
        /// </summary>
        public GpuContentType Type;
        /// <summary>
        /// Indicates whether the handle is valid. A valid handle has an ID greater than 0, while an invalid handle has an ID of 0 or less.
        /// </summary>
        public bool IsValid => Id > 0;
    }
}
