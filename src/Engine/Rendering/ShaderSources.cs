/*
 * Holds the GLSL 330 source for each vertex and fragment shader pair the renderer compiles: most
 * are compile-time string constants, and the post-processing pair is read from disk. Each vertex
 * shader's outputs (vUV, vColor, the flat edge masks) must match, by name and type, the inputs of
 * the fragment shader it is linked with. The instanced vertex shaders read per-instance data from
 * attribute locations 2 and up, so the C# vertex layout must bind those locations with the same
 * component counts and an instance divisor.
 */
namespace Engine.Rendering
{
    /// <summary>
    /// Central location for all GLSL shader sources used by the engine.
    /// </summary>
    public static class ShaderSources
    {
        // ---------------------------
        // Vertex shader (generic, 2D)
        // ---------------------------
        public const string ScreenVertexShaderSource = @"
#version 330 core
layout(location = 0) in vec2 aPos;   // unit quad in [0,1]
layout(location = 1) in vec2 aUV;    // base UV [0,1]

out vec2 vUV;

uniform mat4 uProjection;
uniform mat4 uView;
uniform mat4 uModel;
uniform vec4 uUVRect;    // u0,v0,du,dv

void main()
{
    vec4 localPos = vec4(aPos, 0.0, 1.0);
    vec4 worldPos = uModel * localPos;
    gl_Position = uProjection * uView * worldPos;
    vUV = uUVRect.xy + aUV * uUVRect.zw;
}
";

        // -----------------------------
        // Fragment shader (generic, 2D)
        // -----------------------------
        public const string ScreenFragmentShaderSource = @"
#version 330 core
in vec2 vUV;
out vec4 FragColor;

uniform vec4 uColor;
uniform sampler2D uTexture;
uniform bool uUseTexture;

void main()
{
    vec4 baseColor = uColor;
    if (uUseTexture)
        baseColor *= texture(uTexture, vUV);
    FragColor = baseColor;
}
";

        /// <summary>
        /// Maps a pixel-space rectangle uRect (x, y, width, height) straight to clip space with Y
        /// flipped, so pixel row 0 is the top edge. Example: on an 800 by 600 screen, pos (400, 0)
        /// gives ndc (0, 1), the top centre. The text declares neither SCREEN_WIDTH nor
        /// SCREEN_HEIGHT, so both names must be defined in the source before it compiles.
        /// </summary>
        public const string UiVertexShaderSource = @"
#version 330 core
layout(location = 0) in vec2 aPos;
layout(location = 1) in vec2 aUV;

uniform vec4 uRect;
uniform vec4 uUVRect;

out vec2 vUV;

void main()
{
    vec2 pos = uRect.xy + aPos * uRect.zw;

    float ndcX = 2.0 * pos.x / SCREEN_WIDTH - 1.0;
    float ndcY = 1.0 - 2.0 * pos.y / SCREEN_HEIGHT;

    gl_Position = vec4(ndcX, ndcY, 0.0, 1.0);

    vUV = uUVRect.xy + aUV * uUVRect.zw;
}
";

        /// <summary>
        /// Outputs uColor, multiplied by the texture sample at vUV only when uUseTexture is true,
        /// so a false flag draws a flat tint with no texture bound.
        /// </summary>
        public const string UiFragmentShaderSource = @"
#version 330 core
in vec2 vUV;
out vec4 FragColor;

uniform vec4 uColor;
uniform sampler2D uTexture;
uniform bool uUseTexture;

void main()
{
    vec4 baseColor = uColor;
    if (uUseTexture)
        baseColor *= texture(uTexture, vUV);
    FragColor = baseColor;
}
";

        // -----------------------------
        // Terrain + beveled edge shader (instanced)
        // -----------------------------
        public const string TerrainInstancedVertexShaderSource = @"
#version 330 core
layout(location = 0) in vec2 aPos;
layout(location = 1) in vec2 aUV;
layout(location = 2) in vec3 iWorldPos;
layout(location = 3) in vec2 iSize;
layout(location = 4) in vec4 iColor;
layout(location = 5) in vec4 iUVRect;
layout(location = 6) in float iDepthEdgeMask;
layout(location = 7) in float iRaisedEdgeMask;
layout(location = 8) in float iElevation;

uniform mat4 uProjection;
uniform mat4 uView;

out vec4 vColor;
out vec2 vUV;
out vec2 vLocalUV;
flat out int vDepthEdgeMask;
flat out int vRaisedEdgeMask;
flat out float vElevation;

void main()
{
    vec2 scaled = aPos * iSize;
    vec3 worldPos = iWorldPos + vec3(scaled, 0.0);
    gl_Position = uProjection * uView * vec4(worldPos, 1.0);

    float u0 = iUVRect.x;
    float v0 = iUVRect.y;
    float u1 = iUVRect.z;
    float v1 = iUVRect.w;

    float du = u1 - u0;
    float dv = v1 - v0;

    vUV = vec2(u0 + aUV.x * du, v0 + aUV.y * dv);
    vLocalUV = aUV;
    vColor = iColor;
    vDepthEdgeMask = int(iDepthEdgeMask + 0.5);
    vRaisedEdgeMask = int(iRaisedEdgeMask + 0.5);
    vElevation = iElevation;
}
";

        /// <summary>
        /// Brightness grows linearly with elevation: vElevation 0 leaves the colour unchanged and 7
        /// multiplies it by 2.25. Both masks use bits 1 top, 2 right, 4 bottom, 8 left, and the
        /// vertex shader rounds them from floats with +0.5. Crater bevels read the atlas UV, while
        /// mountain bevels read tile-local UVs from 0 to 1. Example: at vLocalUV.y 0 with the top
        /// bit raised, raisedLight is 1.5 and the colour is multiplied by 2.5, fading to no change
        /// at y 0.1875. The four corner regions are 0.125 wide and do not overlap, so a fragment
        /// gets at most one corner darkening, 10% at the top or 15% at the bottom.
        /// </summary>
        public const string TerrainInstancedFragmentShaderSource = @"
#version 330 core
in vec4 vColor;
in vec2 vUV;
in vec2 vLocalUV;
flat in int vDepthEdgeMask;
flat in int vRaisedEdgeMask;
flat in float vElevation;

uniform sampler2D uTexture;

out vec4 FragColor;

void main()
{
    vec4 tex = texture(uTexture, vUV);
    vec4 finalColor = vColor * tex;

    // 1A) Brighten elevated grass progressively while leaving ground level unchanged up to 150% of the original sprite
    // float elevationBrightness = 1.0 + (vElevation / 7.0) * 0.5;
    
    // 1B) make elevation brightness obvious up to 225% of the original sprite
    float elevationBrightness = 1.0 + (vElevation / 7.0) * 1.25;
    
    // 1C) make elevation brightness extremely obvious up to 300% of the original sprite
    // float elevationBrightness = 1.0 + (vElevation / 7.0) * 2.0;
    
    // 2) final calculation
    finalColor.rgb *= elevationBrightness;

    const float bevelWidth = 0.1875;
    const float cornerWidth = 0.125;

    bool depthTopExposed = (vDepthEdgeMask & 1) != 0;
    bool depthRightExposed = (vDepthEdgeMask & 2) != 0;
    bool depthBottomExposed = (vDepthEdgeMask & 4) != 0;
    bool depthLeftExposed = (vDepthEdgeMask & 8) != 0;

    bool raisedTopExposed = (vRaisedEdgeMask & 1) != 0;
    bool raisedRightExposed = (vRaisedEdgeMask & 2) != 0;
    bool raisedBottomExposed = (vRaisedEdgeMask & 4) != 0;
    bool raisedLeftExposed = (vRaisedEdgeMask & 8) != 0;

    // Craters keep the proven Build 2046 UV behaviour
    float depthTopBevel = 1.0 - smoothstep(0.0, bevelWidth, vUV.y);
    float depthRightBevel = smoothstep(1.0 - bevelWidth, 1.0, vUV.x);
    float depthBottomBevel = smoothstep(1.0 - bevelWidth, 1.0, vUV.y);
    float depthLeftBevel = 1.0 - smoothstep(0.0, bevelWidth, vUV.x);

    float depthUpperLight =
        max(depthTopExposed ? depthTopBevel : 0.0,
            depthLeftExposed ? depthLeftBevel : 0.0) * 0.45;

    float depthLowerShadow =
        max(depthBottomExposed ? depthBottomBevel : 0.0,
            depthRightExposed ? depthRightBevel : 0.0) * 0.45;

    finalColor.rgb *= 1.0 + depthUpperLight;
    finalColor.rgb *= 1.0 - depthLowerShadow;

    // Mountains use tile-local UVs
    float raisedTopBevel = 1.0 - smoothstep(0.0, bevelWidth, vLocalUV.y);
    float raisedRightBevel = smoothstep(1.0 - bevelWidth, 1.0, vLocalUV.x);
    float raisedBottomBevel = smoothstep(1.0 - bevelWidth, 1.0, vLocalUV.y);
    float raisedLeftBevel = 1.0 - smoothstep(0.0, bevelWidth, vLocalUV.x);

    float raisedLight =
        max(raisedTopExposed ? raisedTopBevel : 0.0,
            raisedLeftExposed ? raisedLeftBevel : 0.0) * 1.5;

    float raisedShadow =
        max(raisedBottomExposed ? raisedBottomBevel : 0.0,
            raisedRightExposed ? raisedRightBevel : 0.0) * 0.35;

    finalColor.rgb *= 1.0 + raisedLight;
    finalColor.rgb *= 1.0 - raisedShadow;

    float cornerShadow = 0.0;

    if (depthTopExposed && depthLeftExposed && vUV.x < cornerWidth && vUV.y < cornerWidth)
        cornerShadow = 0.10;

    if (depthTopExposed && depthRightExposed && vUV.x > 1.0 - cornerWidth && vUV.y < cornerWidth)
        cornerShadow = 0.10;

    if (depthBottomExposed && depthLeftExposed && vUV.x < cornerWidth && vUV.y > 1.0 - cornerWidth)
        cornerShadow = 0.15;

    if (depthBottomExposed && depthRightExposed && vUV.x > 1.0 - cornerWidth && vUV.y > 1.0 - cornerWidth)
        cornerShadow = 0.15;

    finalColor.rgb *= 1.0 - cornerShadow;

    FragColor = finalColor;
}
";

        // -----------------------------
        // Instanced screen draw
        // -----------------------------
        public const string ScreenInstancedVertexShaderSource = @"
#version 330 core
layout(location = 0) in vec2 aPos;
layout(location = 1) in vec2 aUV;
layout(location = 2) in vec2 iWorldPos;
layout(location = 3) in vec2 iSize;
layout(location = 4) in vec4 iColor;
layout(location = 5) in vec4 iUVRect;

uniform mat4 uProjection;
uniform mat4 uView;

out vec2 vUV;
out vec4 vColor;

void main()
{
    vec2 scaled = aPos * iSize;
    vec3 worldPos = vec3(iWorldPos + scaled, 0.0);
    gl_Position = uProjection * uView * vec4(worldPos, 1.0);

    float u0 = iUVRect.x;
    float v0 = iUVRect.y;
    float u1 = iUVRect.z;
    float v1 = iUVRect.w;

    float du = u1 - u0;
    float dv = v1 - v0;

    vUV = vec2(u0 + aUV.x * du, v0 + aUV.y * dv);
    vColor = iColor;
}
";

        /// <summary>
        /// Tints the texture sample with the per-instance colour and has no untextured path. Its
        /// vertex shader reads iUVRect as corners (u0, v0, u1, v1), not as offset and size like
        /// uUVRect. Example: (0.25, 0, 0.5, 0.25) gives du and dv of 0.25.
        /// </summary>
        public const string ScreenInstancedFragmentShaderSource = @"
#version 330 core
in vec2 vUV;
in vec4 vColor;

uniform sampler2D uTexture;

out vec4 FragColor;

void main()
{
    vec4 texColor = texture(uTexture, vUV);
    FragColor = texColor * vColor;
}
";

        // -----------------------------
        // Minimap instanced (screen-space) shaders
        // -----------------------------

        public const string MinimapInstancedVertexShaderSource = @"
#version 330 core
layout(location = 0) in vec2 aPos;
layout(location = 1) in vec2 aUV;
layout(location = 2) in vec2 iScreenPos;
layout(location = 3) in vec2 iSize;
layout(location = 4) in vec4 iColor;
layout(location = 5) in vec4 iUVRect;

uniform mat4 uProjection;
uniform mat4 uView;

out vec2 vUV;
out vec4 vColor;

void main()
{
    vec2 scaled = aPos * iSize;
    vec3 screenPos = vec3(iScreenPos + scaled, 0.0);

    gl_Position = uProjection * uView * vec4(screenPos, 1.0);

    float u0 = iUVRect.x;
    float v0 = iUVRect.y;
    float u1 = iUVRect.z;
    float v1 = iUVRect.w;

    float du = u1 - u0;
    float dv = v1 - v0;

    vUV = vec2(u0 + aUV.x * du, v0 + aUV.y * dv);
    vColor = iColor;
}
";

        /// <summary>
        /// Uses the same texture-times-instance-colour math as the screen instanced pass. Its
        /// vertex shader takes screen positions, so uProjection and uView alone decide where
        /// minimap cells land.
        /// </summary>
        public const string MinimapInstancedFragmentShaderSource = @"
#version 330 core
in vec2 vUV;
in vec4 vColor;

uniform sampler2D uTexture;

out vec4 FragColor;

void main()
{
    vec4 tex = texture(uTexture, vUV);
    FragColor = tex * vColor;
}
";

        /// <summary>
        /// Places the quad with only uModel and uProjection, so the camera view has no effect on
        /// it. It flips V so the texture's bottom row maps to the quad's top. Example: aUV (0, 0)
        /// samples at (0, 1).
        /// </summary>
        public const string MinimapQuadVertexShaderSource = @"
#version 330 core
layout(location = 0) in vec2 aPos;
layout(location = 1) in vec2 aUV;

out vec2 vUV;

uniform mat4 uProjection;
uniform mat4 uModel;

void main()
{
    gl_Position = uProjection * uModel * vec4(aPos, 0.0, 1.0);
    vUV = vec2(aUV.x, 1.0 - aUV.y);
}
";

        /// <summary>
        /// Scales only RGB by uBrightness and passes alpha through unchanged. Example: a value of
        /// 0.5 halves the colour but keeps the opacity.
        /// </summary>
        public const string MinimapQuadFragmentShaderSource = @"
#version 330 core
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uTexture;
uniform float uBrightness;

void main()
{
    vec4 texColor = texture(uTexture, vUV);
    texColor.rgb *= uBrightness;
    FragColor = texColor;
}
";

        /// <summary>
        /// Alpha follows visibility. With uMaskInverts 0, a red value of 1 gives alpha uColor.a and
        /// a value of 0 gives full transparency; with it non-zero, the reverse. uUseTexture is a
        /// bool here, but an integer uniform setter can still set it.
        /// </summary>
        public const string FogMaskFragmentShaderSource = @"
#version 330 core
in vec2 vUV;
out vec4 FragColor;

uniform vec4 uColor;        // fog color (RGB) and alpha multiplier
uniform sampler2D uTexture; // fog mask texture (R8 or RGBA fallback)
uniform bool uUseTexture;
uniform int uMaskInverts;   // 0 = mask: 0=hidden,1=visible ; 1 = inverted semantics

void main()
{
    vec4 baseColor = uColor;

    if (uUseTexture) {
        float m = texture(uTexture, vUV).r; // sample red channel

        // keep the existing invert toggle
        float visible = (uMaskInverts != 0) ? 1.0 - m : m;

        // key change: alpha follows visible instead of 1 - visible
        float alpha = visible;              // visible -> 1, unseen -> 0

        baseColor = vec4(uColor.rgb, uColor.a * alpha);
    }

    FragColor = baseColor;
}
";

        /// <summary>
        /// Builds two triangles covering the unit square from gl_VertexID, with no vertex
        /// attributes. It must be drawn as 6 triangle vertices with a vertex array object bound,
        /// since the core profile needs one even when no attributes are read. vUV equals the square
        /// position, so it runs from 0 to 1 across whatever rectangle uModel stretches it to.
        /// </summary>
        public const string FogVertexShaderSource = @"
#version 330 core
uniform mat4 uModel;
uniform mat4 uView;
uniform mat4 uProjection;
out vec2 vUV;
void main() {
    vec2 quad[6] = vec2[](
        vec2(0.0, 0.0),
        vec2(1.0, 0.0),
        vec2(1.0, 1.0),
        vec2(0.0, 0.0),
        vec2(1.0, 1.0),
        vec2(0.0, 1.0)
    );
    int id = gl_VertexID;
    vec2 pos = quad[id];
    vUV = pos;
    vec4 worldPos = uModel * vec4(pos.x, pos.y, 0.0, 1.0);
    gl_Position = uProjection * uView * worldPos;
}
";

        /// <summary>
        /// Fog strength scales alpha: with uMaskInverts 0, a mask value of 1 gives full uColor
        /// alpha and 0 gives transparency, the opposite of the fog mask shader above. uFogFlipY is
        /// a float flag tested against 0.5. Example: vUV.y 0.2 with the flip set samples at 0.8.
        /// The clamp to 0.999 keeps samples from wrapping to the opposite edge under repeat
        /// wrapping. uUseTexture is an int here, unlike the bool in the other fragment shaders.
        /// </summary>
        public const string FogFragmentShaderSource = @"
#version 330 core
in vec2 vUV;
out vec4 FragColor;

uniform vec4  uColor;        // fog color and alpha multiplier
uniform sampler2D uTexture;  // fog mask texture (R8 or RGBA fallback)
uniform int   uUseTexture;   // 0 = ignore texture, 1 = sample texture
uniform int   uMaskInverts;  // 0 = normal mask (m=0 visible, m=1 fog), 1 = inverted

// We keep these for now but will treat scale as 1:1
uniform float uFogScaleX;
uniform float uFogScaleY;
uniform float uFogFlipY;

void main() {
    vec4 base = uColor;

    if (uUseTexture != 0) {
        // vUV is already 0..1 across the world; treat fog texture as 1:1
        vec2 uv = vec2(vUV.x, vUV.y);

        // optional vertical flip
        if (uFogFlipY > 0.5)
            uv.y = 1.0 - uv.y;

        // hard clamp to avoid sampling outside [0,1] and triggering repeat
        uv = clamp(uv, vec2(0.0), vec2(0.999));

        float m = texture(uTexture, uv).r;

        // m is fog strength: 0 = visible, 1 = full fog
        float fog = (uMaskInverts != 0) ? 1.0 - m : m;

        base.a = base.a * fog;
    }

    FragColor = base;
}
";
        /// <summary>
        /// Unlike the constants, these static fields are filled by the type initializer the first
        /// time the class's static state is touched. The path resolves against the process working
        /// directory. A read failure surfaces as a TypeInitializationException, and every later
        /// access to these two fields fails the same way. Reading the const sources does not run
        /// the initializer, because the compiler inlines constants.
        /// </summary>
        public static string PostFxVertexShaderSource = System.IO.File.ReadAllText("Resources/Shaders/postfx.vert");
        /// <summary>
        /// Read in the same initializer, after the vertex source, so a failure on either file
        /// leaves both fields unusable.
        /// </summary>
        public static string PostFxFragmentShaderSource = System.IO.File.ReadAllText("Resources/Shaders/postfx.frag");
    }
}
