#version 450 core
// Post-FX composite, fragment stage.
// uWorldTexture (unit 0): the world render target, cleared to alpha 0 where nothing was drawn.
// uFogMask (unit 1): the fog render target. FogRenderSystem writes fog strength into its
//   alpha channel (0 = visible or outside the map, 1 = fully fogged; explored tiles ~0.78).
// uFogColor: fog RGB; alpha 0 means fog is off (texture 0 is bound then), 1 means on.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uWorldTexture;
uniform float uBrightness;
uniform sampler2D uFogMask;
uniform vec4 uFogColor;

void main()
{
    vec4 world = texture(uWorldTexture, vUV);
    vec3 lit = world.rgb * uBrightness;
    float fog = clamp(texture(uFogMask, vUV).a * uFogColor.a, 0.0, 1.0);
    FragColor = vec4(mix(lit, uFogColor.rgb, fog), world.a);
}
