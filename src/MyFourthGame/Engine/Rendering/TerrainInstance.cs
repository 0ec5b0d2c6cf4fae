using MyFourthGame.Engine.Math;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Per-tile data passed to the terrain shader.
    /// </summary>
    public struct TerrainInstance
    {
        // 3D World Position
        public Vector3 WorldPos;

        // Dimensions
        public float Width;
        public float Height;

        // Edge masks for neighbor-aware depth/raised shading
        public float DepthEdgeMask;   // 0 = surrounded by deeper neighbors, 1 = exposed edge
        public float RaisedEdgeMask;  // 0 = surrounded by higher neighbors, 1 = exposed edge
        /// <summary>
        /// Used by the shader to order overlapping tiles.
        /// </summary>
        public float Elevation;       // For correct 3D ordering in the shader

        // Color tint
        public EngineColor Color;

        // Texture atlas info
        public uint TextureId;
        /// <summary>
        /// Corners of the tile's region in the atlas texture named by TextureId.
        /// </summary>
        public float U0, V0, U1, V1;  // UV coordinates in atlas texture
    }
}
