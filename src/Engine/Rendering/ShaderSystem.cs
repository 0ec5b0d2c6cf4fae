/*
 * Builds the engine's GLSL programs on the current OpenGL context and stores their ids and uniform
 * locations in public fields for renderers to use. InitializeShaders compiles each vertex and
 * fragment pair, looks up locations right after each link and binds each program in turn to set
 * start-up values, so it must run once with a context current before any field is read.
 * Non-instanced shaders take a UV rectangle as origin plus extent, which SetUVRectUniforms builds
 * from corners. The instanced shaders receive corners per instance and work out the extent
 * themselves.
 */
using System;
using OpenTK.Graphics.OpenGL4;

namespace Engine.Rendering
{
    public class ShaderSystem
    {
        /// <summary>
        /// Program object ids from CreateProgram or CompileAndLink; each stays 0 until
        /// InitializeShaders has run.
        /// </summary>
        public uint ScreenProgram;
        public uint UiProgram;

        public uint ScreenInstancedProgram;
        public uint TerrainInstancedProgram;
        public uint MinimapInstancedProgram;

        /// <summary>
        /// Uniform locations in ScreenProgram. uUVRect expects (u0, v0, du, dv), so fill it through
        /// SetUVRectUniforms rather than passing corners.
        /// </summary>
        public int UColor;
        public int UTexture;
        public int UUseTexture;
        public int URect;
        public int UUVRect;

        public int UProjection;
        public int UView;
        public int UModel;

        /// <summary>
        /// UiProgram locations. uRect is a pixel rectangle (x, y, width, height) with y measured
        /// downward from the top of the screen.
        /// </summary>
        public int UiRect;
        public int UiUVRect;
        public int UiColor;
        public int UiUseTexture;

        /// <summary>
        /// Locations for the three instanced programs. Each of their samplers is pointed at texture
        /// unit 0 during InitializeShaders.
        /// </summary>
        public int ScreenInstancedProjection;
        public int ScreenInstancedView;
        public int ScreenInstancedTexture;

        public int TerrainInstancedProjection;
        public int TerrainInstancedView;
        public int TerrainInstancedTexture;

        public int MinimapInstancedProjection;
        public int MinimapInstancedView;
        public int MinimapInstancedTexture;

        /// <summary>
        /// MinimapQuadProgram has no view matrix: vertices go through uModel and then uProjection
        /// only.
        /// </summary>
        public int MinimapQuadProjection;
        public int MinimapQuadModel;
        public int MinimapQuadBrightness;

        public uint MinimapQuadProgram;

        public uint PostFxProgram;
        public int PostFxWorldTexture;
        public int PostFxBrightness;
        public int PostFxFogMask;
        public int PostFxFogColor;

        /// <summary>
        /// Fog mask program and its locations. InitializeShaders starts it on texture unit 0,
        /// opaque black, not inverted and textured.
        /// </summary>
        public uint FogMaskProgram;
        public int UFogMaskInverts;
        public int FogMaskProjection;
        public int FogMaskView;
        public int FogMaskColor;
        public int FogMaskUseTexture;
        public int FogMaskUVRect;
        public int FogMaskModel;
        public int FogMaskTexture;
        public int FogMaskScaleX;
        public int FogMaskScaleY;
        public int FogMaskFlipY;

        /// <summary>
        /// Compiles and links one program. A compile or link failure throws with the driver's
        /// info log instead of returning a program id.
        /// </summary>
        public uint CreateProgram(string vertexSource, string fragmentSource)
        {
            int vertexShader = GL.CreateShader(ShaderType.VertexShader);
            GL.ShaderSource(vertexShader, vertexSource);
            GL.CompileShader(vertexShader);
            // Each stage is checked right after it compiles, so a vertex error is reported before
            // the fragment shader is even created.
            GL.GetShader(vertexShader, ShaderParameter.CompileStatus, out int vertexStatus);
            if (vertexStatus == 0)
                throw new InvalidOperationException("Vertex shader compile failed: " + GL.GetShaderInfoLog(vertexShader));

            int fragmentShader = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(fragmentShader, fragmentSource);
            GL.CompileShader(fragmentShader);
            GL.GetShader(fragmentShader, ShaderParameter.CompileStatus, out int fragmentStatus);
            if (fragmentStatus == 0)
                throw new InvalidOperationException("Fragment shader compile failed: " + GL.GetShaderInfoLog(fragmentShader));

            int program = GL.CreateProgram();
            GL.AttachShader(program, vertexShader);
            GL.AttachShader(program, fragmentShader);
            GL.LinkProgram(program);
            // Errors between stages, such as a fragment input with no matching vertex output,
            // appear only at link time, not when compiling.
            GL.GetProgram(program, GetProgramParameterName.LinkStatus, out int linkStatus);
            if (linkStatus == 0)
                throw new InvalidOperationException("Program link failed: " + GL.GetProgramInfoLog(program));

            // Deleting after a successful link only flags the shader objects. The program keeps
            // its executable, and the shaders are freed once they are detached or the program is
            // deleted.
            GL.DeleteShader(vertexShader);
            GL.DeleteShader(fragmentShader);

            return (uint)program;
        }

        public void InitializeShaders()
        {
            // ScreenProgram draws one unit quad per call: uModel places it, uView and uProjection
            // take it to clip space, and uColor is multiplied by the texel only when uUseTexture
            // is true.
            ScreenProgram = CreateProgram(
    @"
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
",
    @"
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
");

            // GetUniformLocation returns -1 for a name the linked program does not use, and
            // GL.Uniform calls given -1 are ignored without error.
            UColor = GL.GetUniformLocation((int)ScreenProgram, "uColor");
            UTexture = GL.GetUniformLocation((int)ScreenProgram, "uTexture");
            UUseTexture = GL.GetUniformLocation((int)ScreenProgram, "uUseTexture");
            URect = GL.GetUniformLocation((int)ScreenProgram, "uRect");
            UUVRect = GL.GetUniformLocation((int)ScreenProgram, "uUVRect");

            UProjection = GL.GetUniformLocation((int)ScreenProgram, "uProjection");
            UView = GL.GetUniformLocation((int)ScreenProgram, "uView");
            UModel = GL.GetUniformLocation((int)ScreenProgram, "uModel");

            // Shares ScreenProgram's vertex stage. The fragment stage keeps uColor's RGB and
            // scales its alpha by the mask's red channel: with alpha 1 and a sampled red of 0.25,
            // the output alpha is 0.25, or 0.75 when uMaskInverts is non-zero.
            FogMaskProgram = CreateProgram(
    @"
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
",
    @"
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
");
            UFogMaskInverts = GL.GetUniformLocation((int)FogMaskProgram, "uMaskInverts");
            FogMaskProjection = GL.GetUniformLocation((int)FogMaskProgram, "uProjection");
            FogMaskView = GL.GetUniformLocation((int)FogMaskProgram, "uView");
            FogMaskColor = GL.GetUniformLocation((int)FogMaskProgram, "uColor");
            FogMaskUseTexture = GL.GetUniformLocation((int)FogMaskProgram, "uUseTexture");
            FogMaskUVRect = GL.GetUniformLocation((int)FogMaskProgram, "uUVRect");
            FogMaskModel = GL.GetUniformLocation((int)FogMaskProgram, "uModel");
            FogMaskTexture = GL.GetUniformLocation((int)FogMaskProgram, "uTexture");
            FogMaskScaleX = GL.GetUniformLocation((int)FogMaskProgram, "uFogScaleX");
            FogMaskScaleY = GL.GetUniformLocation((int)FogMaskProgram, "uFogScaleY");
            FogMaskFlipY = GL.GetUniformLocation((int)FogMaskProgram, "uFogFlipY");

            GL.ValidateProgram((int)FogMaskProgram);
            UFogMaskInverts = GL.GetUniformLocation((int)FogMaskProgram, "uMaskInverts");
            FogMaskProjection = GL.GetUniformLocation((int)FogMaskProgram, "uProjection");
            FogMaskView = GL.GetUniformLocation((int)FogMaskProgram, "uView");

            // GL.Uniform calls write into whichever program the latest UseProgram bound, so each
            // block below binds its program first. The values then stay stored in that program
            // object across later binds.
            GL.UseProgram((int)FogMaskProgram);

            // A sampler uniform holds a texture unit index, not a texture id, so 0 means whatever
            // texture is bound to unit 0 at draw time. The >= 0 checks skip uniforms the program
            // lacks.
            int tloc = GL.GetUniformLocation((int)FogMaskProgram, "uTexture");
            if (tloc >= 0) GL.Uniform1(tloc, 0);

            int colorLoc = GL.GetUniformLocation((int)FogMaskProgram, "uColor");
            if (colorLoc >= 0) GL.Uniform4(colorLoc, 0.0f, 0.0f, 0.0f, 1.0f);

            int invertsLoc = GL.GetUniformLocation((int)FogMaskProgram, "uMaskInverts");
            if (invertsLoc >= 0) GL.Uniform1(invertsLoc, 0);

            int useTexLoc = GL.GetUniformLocation((int)FogMaskProgram, "uUseTexture");
            if (useTexLoc >= 0) GL.Uniform1(useTexLoc, 1);

            // Rebinding is needed because the sampler value must be stored in ScreenProgram
            // itself, not in FogMaskProgram.
            GL.UseProgram((int)ScreenProgram);
            GL.Uniform1(UTexture, 0);

            // The screen size comes from uScreenSize, set below from the viewport current at
            // startup. The mapping
            // sends pixel (0,0) to the top-left, with y growing downward: on an 800x600 screen,
            // pixel (400,150) gives NDC (0, 0.5).
            UiProgram = CreateProgram(
                @"
#version 330 core
layout(location = 0) in vec2 aPos;
layout(location = 1) in vec2 aUV;

uniform vec4 uRect;
uniform vec2 uScreenSize;
uniform vec4 uUVRect;

out vec2 vUV;

void main()
{
    vec2 pos = uRect.xy + aPos * uRect.zw;

    float ndcX = 2.0 * pos.x / uScreenSize.x - 1.0;
    float ndcY = 1.0 - 2.0 * pos.y / uScreenSize.y;

    gl_Position = vec4(ndcX, ndcY, 0.0, 1.0);

    vUV = uUVRect.xy + aUV * uUVRect.zw;
}
",
                @"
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
");
            UiRect = GL.GetUniformLocation((int)UiProgram, "uRect");
            UiUVRect = GL.GetUniformLocation((int)UiProgram, "uUVRect");
            UiColor = GL.GetUniformLocation((int)UiProgram, "uColor");
            UiUseTexture = GL.GetUniformLocation((int)UiProgram, "uUseTexture");
            GL.UseProgram((int)UiProgram);
            // The Viewport query fills x, y, width and height, so indexes 2 and 3 are the pixel
            // size passed as uScreenSize.
            int[] viewport = new int[4];
            GL.GetInteger(GetPName.Viewport, viewport);
            GL.Uniform2(GL.GetUniformLocation((int)UiProgram, "uScreenSize"), (float)viewport[2], (float)viewport[3]);

            // Each instance brings its own position, size, tint and UV corners in attributes 2 to
            // 5. For iUVRect (0.25, 0, 0.5, 0.25), the extent is (0.25, 0.25), so the quad corner
            // with aUV (1, 1) samples (0.5, 0.25).
            ScreenInstancedProgram = CreateProgram(
                @"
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
",
                @"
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
");

            ScreenInstancedProjection = GL.GetUniformLocation((int)ScreenInstancedProgram, "uProjection");
            ScreenInstancedView = GL.GetUniformLocation((int)ScreenInstancedProgram, "uView");
            ScreenInstancedTexture = GL.GetUniformLocation((int)ScreenInstancedProgram, "uTexture");
            GL.UseProgram((int)ScreenInstancedProgram);
            GL.Uniform1(ScreenInstancedTexture, 0);

            // Extends the instanced layout with a 3D position and three per-instance floats. The
            // edge masks arrive as floats and are rounded to int with +0.5. Their bits mark
            // exposed edges: 1 top, 2 right, 4 bottom, 8 left, so a mask of 9 marks top and left.
            // The masks and the elevation pass as flat varyings so every fragment gets the
            // instance's value unchanged; GLSL requires flat for the integer ones.
            TerrainInstancedProgram = CreateProgram(
                @"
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
",
                @"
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
");

            // The terrain fragment stage shades bevels over the outer 0.1875 of a tile. A raised
            // tile with its top exposed and vLocalUV.y of 0 gets raisedLight 1.5, so its colour is
            // multiplied by 2.5, and at y 0.1875 or more the factor is back to 1. Crater bevels
            // read vUV, the atlas coordinate, instead of the tile-local one. Corner tests run in
            // order, so a fragment matching several ends with the last, and a bottom corner's 0.15
            // replaces a top corner's 0.10.
            TerrainInstancedProjection = GL.GetUniformLocation((int)TerrainInstancedProgram, "uProjection");
            TerrainInstancedView = GL.GetUniformLocation((int)TerrainInstancedProgram, "uView");
            TerrainInstancedTexture = GL.GetUniformLocation((int)TerrainInstancedProgram, "uTexture");
            GL.UseProgram((int)TerrainInstancedProgram);
            GL.Uniform1(TerrainInstancedTexture, 0);

            // Uses the same attribute layout and UV corner arithmetic as ScreenInstancedProgram.
            // Only attribute 2 is named as a screen position instead of a world position.
            MinimapInstancedProgram = CreateProgram(
                @"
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
",
                @"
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
");

            MinimapInstancedProjection = GL.GetUniformLocation((int)MinimapInstancedProgram, "uProjection");
            MinimapInstancedView = GL.GetUniformLocation((int)MinimapInstancedProgram, "uView");
            MinimapInstancedTexture = GL.GetUniformLocation((int)MinimapInstancedProgram, "uTexture");
            GL.UseProgram((int)MinimapInstancedProgram);
            GL.Uniform1(MinimapInstancedTexture, 0);

            // The vertex stage flips V, so aUV (0, 0) samples (0, 1). uBrightness scales only RGB
            // and leaves the sampled alpha unchanged.
            MinimapQuadProgram = CompileAndLink(
                @"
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
",
                @"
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
");

            // This program is never bound in this method, so its sampler keeps the value 0 it gets
            // at link, which is texture unit 0.
            MinimapQuadProjection = GL.GetUniformLocation(MinimapQuadProgram, "uProjection");
            MinimapQuadModel = GL.GetUniformLocation(MinimapQuadProgram, "uModel");
            MinimapQuadBrightness = GL.GetUniformLocation(MinimapQuadProgram, "uBrightness");

            // Sources come from ShaderSources. Of the four locations read below, only
            // uWorldTexture is given a value here, set to unit 0.
            PostFxProgram = CreateProgram(
                ShaderSources.PostFxVertexShaderSource,
                ShaderSources.PostFxFragmentShaderSource);

            PostFxWorldTexture = GL.GetUniformLocation((int)PostFxProgram, "uWorldTexture");
            PostFxBrightness = GL.GetUniformLocation((int)PostFxProgram, "uBrightness");
            PostFxFogMask = GL.GetUniformLocation((int)PostFxProgram, "uFogMask");
            PostFxFogColor = GL.GetUniformLocation((int)PostFxProgram, "uFogColor");

            // This is the method's last UseProgram, so PostFxProgram is still bound when
            // InitializeShaders returns.
            GL.UseProgram((int)PostFxProgram);
            GL.Uniform1(PostFxWorldTexture, 0);
        }

        /// <summary>
        /// Sends one 4x4 matrix to the location in the currently bound program. Transpose is false,
        /// so the 16 floats must be column-major, with translation in elements 12, 13 and 14.
        /// </summary>
        public void UploadMatrix4(int location, float[] m)
        {
            GL.UniformMatrix4(location, 1, false, m);
        }

        /// <summary>
        /// Turns corners into the origin-plus-extent form the non-instanced shaders expect: u0 0.5,
        /// v0 0, u1 0.75, v1 0.25 is sent as (0.5, 0, 0.25, 0.25). A u1 below u0 gives a negative
        /// extent, which mirrors the sampled image.
        /// </summary>
        public void SetUVRectUniforms(int uvRectLocation, float u0, float v0, float u1, float v1)
        {
            float du = u1 - u0;
            float dv = v1 - v0;

            GL.Uniform4(uvRectLocation, u0, v0, du, dv);
        }

        /// <summary>
        /// Runs the same compile, attach and link steps as CreateProgram, then detaches both
        /// shaders before deleting them. The shader objects are therefore freed right away instead
        /// of living on with the program.
        /// </summary>
        public uint CompileAndLink(string vertexSource, string fragmentSource)
        {
            int vertexShader = GL.CreateShader(ShaderType.VertexShader);
            GL.ShaderSource(vertexShader, vertexSource);
            GL.CompileShader(vertexShader);

            int fragmentShader = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(fragmentShader, fragmentSource);
            GL.CompileShader(fragmentShader);

            int program = GL.CreateProgram();
            GL.AttachShader(program, vertexShader);
            GL.AttachShader(program, fragmentShader);
            GL.LinkProgram(program);

            GL.DetachShader(program, vertexShader);
            GL.DetachShader(program, fragmentShader);
            GL.DeleteShader(vertexShader);
            GL.DeleteShader(fragmentShader);

            return (uint)program;
        }
    }
}
