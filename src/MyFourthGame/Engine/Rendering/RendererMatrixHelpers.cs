/*
 * Fills caller-owned 16-float arrays with 4x4 matrices for projection, view and model uniforms,
 * with the translation in elements 12 and 13. Each builder writes all 16 elements, so the same
 * arrays can be reused every frame without clearing them first.
 */
using MyFourthGame.Engine.Cameras;

namespace MyFourthGame.Engine.Rendering
{
    public class RendererMatrixHelpers
    {
        public void BuildOrthographicProjection(float[] m, float left, float right, float top, float bottom)
        {
            float rl = right - left;
            float bt = bottom - top;

            for (int i = 0; i < 16; i++) m[i] = 0;

            // With left 0 and right 800, m[0] is 2/800 and m[12] is -1, so x = 0 maps to -1 and x
            // = 800 maps to 1.
            m[0] = 2f / rl;
            m[5] = 2f / bt;
            // Depth is negated but not scaled, so z passes through as -z.
            m[10] = -1f;
            m[12] = -(right + left) / rl;
            m[13] = -(top + bottom) / bt;
            m[15] = 1f;
        }

        public void UpdateViewMatrixFromCamera(float[] view, Cameras.Camera camera)
        {
            for (int i = 0; i < 16; i++) view[i] = 0;

            float z = camera.Zoom;

            view[0] = z;
            view[5] = z;
            view[10] = 1f;
            view[15] = 1f;

            // The translation is position times zoom. A camera at X = 100 with zoom 2 shifts the
            // world by -200, which puts the camera position at the origin after scaling.
            view[12] = -camera.Position.X * z;
            view[13] = -camera.Position.Y * z;
        }

        public void BuildModelRect(float[] m, float worldX, float worldY, float width, float height)
        {
            for (int i = 0; i < 16; i++) m[i] = 0;

            m[0] = width;
            m[5] = height;
            m[10] = 1f;
            m[15] = 1f;

            m[12] = worldX;
            m[13] = worldY;
        }

        public void BuildLineModel(float[] m, float x, float y, float nx, float ny, float len, float thickness)
        {
            float ux = nx;
            float uy = ny;

            for (int i = 0; i < 16; i++) m[i] = 0;

            // Column 0 is the direction scaled by len and column 1 is the perpendicular (-ny, nx)
            // scaled by thickness. (nx, ny) should be unit length, or both extents are scaled by
            // its magnitude. For example, nx = 0, ny = 1, len 10, thickness 2 give m[1] = 10 and
            // m[4] = -2.
            m[0] = ux * len;
            m[1] = uy * len;
            m[4] = -uy * thickness;
            m[5] = ux * thickness;
            m[10] = 1f;
            m[15] = 1f;
            m[12] = x;
            m[13] = y;
        }

        public void SetViewIdentity(float[] view)
        {
            view[0] = 1; view[1] = 0; view[2] = 0; view[3] = 0;
            view[4] = 0; view[5] = 1; view[6] = 0; view[7] = 0;
            view[8] = 0; view[9] = 0; view[10] = 1; view[11] = 0;
            view[12] = 0; view[13] = 0; view[14] = 0; view[15] = 1;
        }
    }
}
