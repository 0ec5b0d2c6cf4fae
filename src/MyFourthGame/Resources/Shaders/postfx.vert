#version 450 core
// Post-FX composite, vertex stage. Draws the renderer's shared unit quad (_screenVao) straight
// to the screen: no matrices, the [0,1] position is mapped to clip space [-1,1].
layout(location = 0) in vec2 aPos;   // unit quad position in [0,1]
layout(location = 1) in vec2 aUV;    // UV in [0,1], equal to aPos

out vec2 vUV;

void main()
{
    vUV = aUV;
    gl_Position = vec4(aPos * 2.0 - 1.0, 0.0, 1.0);
}
