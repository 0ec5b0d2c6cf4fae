/*
 * Draws the game with OpenGL 4. The class owns a few shared GL objects: a unit quad, an instanced
 * sprite VAO and a minimap quad. It wires them into a set of subsystems and forwards most
 * IRenderer calls to those subsystems. InitializeGL must run once, with a current GL context,
 * before anything else. Each frame, BeginFrame refreshes the projection and view, the Synchronize
 * methods copy game state into persistent instanced GPU buffers, and the matching Draw methods
 * issue them. World and fog passes render offscreen for the post-FX pass to sample, and
 * CompositeMinimap draws the minimap target into a HUD rectangle.
 */
using MyFourthGame.Engine.Cameras;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MyFourthGame.Engine.Math;
using OpenTK.Graphics.OpenGL4;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Engine.Rendering.OpenGL
{
    /// <summary>
    /// Implements IRenderer mostly by delegation. The projection, view and model arrays below are
    /// the same array objects that InitializeGL hands to several subsystems, so writing into them
    /// here changes the data those subsystems were given.
    /// </summary>
    public class OpenGLRenderer : IRenderer, IDisposable
    {
        /// <summary>
        /// Compiles the GL programs and exposes their uniform locations. Every handle InitializeGL
        /// copies into the fields below is read from this object, so InitializeShaders has to run
        /// before those reads.
        /// </summary>
        public global::Engine.Rendering.ShaderSystem _shaderSystem = new global::Engine.Rendering.ShaderSystem();
        public TextureSystem _textureSystem = new TextureSystem();
        public SpriteBatchSystem _spriteBatchSystem = new SpriteBatchSystem();
        public RenderTargetSystem _renderTargetSystem = new RenderTargetSystem();
        public TerrainInstancingSystem _terrainInstancingSystem = new TerrainInstancingSystem();
        public MinimapInstancingSystem _minimapInstancingSystem = new MinimapInstancingSystem();
        public TextRenderingSystem _textRenderingSystem = new TextRenderingSystem();
        public PrimitiveRenderSystem _primitiveRenderSystem = new PrimitiveRenderSystem();
        public FogRenderSystem _fogRenderSystem = new FogRenderSystem();
        public RendererMatrixHelpers _matrixHelpers = new RendererMatrixHelpers();
        public RenderTargetStateSystem _renderTargetStateSystem = new RenderTargetStateSystem();
        public ScreenQuadRenderSystem _screenQuadRenderSystem = new ScreenQuadRenderSystem();
        public WorldSpriteRenderSystem _worldSpriteRenderSystem = new WorldSpriteRenderSystem();

        /// <summary>
        /// One persistent instanced buffer per drawn layer. InitializeGL gives all nine the shared
        /// unit quad VBO and the instanced screen program. Each buffer's atlas texture and starting
        /// capacity are set later by its own Build method.
        /// </summary>
        private readonly PersistentSpriteBuffer _backgroundPersistentBuffer = new PersistentSpriteBuffer();
        private readonly PersistentSpriteBuffer _starPersistentBuffer = new PersistentSpriteBuffer();
        private readonly PersistentSpriteBuffer _buildingPersistentBuffer = new PersistentSpriteBuffer();
        private readonly PersistentSpriteBuffer _wallPersistentBuffer = new PersistentSpriteBuffer();
        private readonly PersistentSpriteBuffer _sceneryPersistentBuffer = new PersistentSpriteBuffer();
        private readonly PersistentSpriteBuffer _botPersistentBuffer = new PersistentSpriteBuffer();
        private readonly PersistentSpriteBuffer _friendlyBotPersistentBuffer = new PersistentSpriteBuffer();
        private readonly PersistentSpriteBuffer _healthBarPersistentBuffer = new PersistentSpriteBuffer();
        private readonly PersistentSpriteBuffer _botLabelPersistentBuffer = new PersistentSpriteBuffer();
        /// <summary>
        /// Staging arrays indexed by bot pool slot. Their length is the pool capacity, so a dense
        /// upload can describe at most that many bots.
        /// </summary>
        private readonly GpuSpriteInstance[] _botRenderInstances = new GpuSpriteInstance[BotCollectorPool.Capacity];
        private readonly GpuSpriteInstance[] _friendlyBotRenderInstances = new GpuSpriteInstance[FriendlyBotCollectorPool.Capacity];
        /// <summary>
        /// Start empty, are allocated by BuildPersistentHealthBarBuffer and
        /// BuildPersistentBotLabelBuffer, and are only ever grown by the Ensure methods. Each frame
        /// they collect the instances uploaded for health bars and label glyphs.
        /// </summary>
        private SpriteInstanceGpu[] _healthBarInstances = Array.Empty<SpriteInstanceGpu>();
        private SpriteInstanceGpu[] _botLabelGlyphInstances = Array.Empty<SpriteInstanceGpu>();
        /// <summary>
        /// Scratch lists that the change trackers fill with slot indices needing a rewrite. Keeping
        /// them as fields means the per-frame sync allocates no new lists.
        /// </summary>
        private readonly List<int> _dirtyStarSlots = new List<int>();
        private readonly List<int> _dirtyBuildings = new List<int>();
        private readonly List<int> _dirtyWalls = new List<int>();
        /// <summary>
        /// Refilled from scratch on every SynchronizeBotLabels call. It is read twice per call:
        /// once to size the glyph array and once to write the glyphs.
        /// </summary>
        private readonly List<BotLabelInstance> _botLabels = new List<BotLabelInstance>();
        private const bool TempBotIDInstrumentationEnabled = true;

        /// <summary>
        /// Backbuffer size, fixed at construction. It drives the viewport, the screen projection
        /// and the camera extent used by IsVisible.
        /// </summary>
        private readonly int _width;
        private readonly int _height;

        private readonly Camera _camera;

        // ShaderSystem
        private int _uColorLocation;
        private int _uTextureLocation;
        private int _uUseTextureLocation;
        private int _uRectLocation;
        private int _uUVRectLocation;
        public MultiPassRenderTargetSystem _multiPassRenderTargetSystem;
        public SpriteInstancingSystem _spriteInstancingSystem;

        private uint _uiProgram;
        private int _uiRectLocation;
        private int _uiUVRectLocation;
        private int _uiColorLocation;
        private int _uiUseTextureLocation;

        private uint _screenVao;
        private uint _screenVbo;
        private uint _screenProgram;
        private uint _screenInstancedProgram;
        private int _screenInstancedProjectionLoc;
        private int _screenInstancedViewLoc;
        private int _screenInstancedTextureLoc;
        private uint _postFxProgram;
        private int _postFxWorldTextureLoc;
        private int _postFxBrightnessLoc;
        
        private int _uProjectionLocation;
        private int _uViewLocation;
        private int _uModelLocation;


        public uint _whiteTextureId;

        private Sprite _fontSprite;

        private uint _spriteInstanceVbo;
        private uint _spriteInstanceVao;

        /// <summary>
        /// Bytes per instance record: 12 floats of 4 bytes each. This matches SpriteInstanceGpu and
        /// the attribute offsets 0, 8, 16 and 32 that InitializeGL sets for locations 2 to 5.
        /// </summary>
        public const int SpriteInstanceStride = 48;

        private uint _minimapInstanceVao;
        private uint _minimapInstanceVbo;
        private uint  _minimapInstancedProgram;
        private int _minimapInstancedProjectionLoc;
        private int _minimapInstancedViewLoc;
        private int _minimapInstancedTextureLoc;

        private uint _minimapQuadVao;
        private uint _minimapQuadVbo;
        
        private const bool AlwaysShowStructureHealthBars = true;

        private const float BAR_WIDTH  = 20.0f;
        private const float BAR_HEIGHT = 2.0f;
        private const float VERTICAL_OFFSET = 4.0f;
        private const int BOT_LABEL_GLYPH_SIZE = 20; // Using 20x20 glyphs for very visible bot labels
        private const int BOT_LABEL_GLYPH_ADVANCE = 8; // Using 8px advance for spacing between glyphs
        private const int MAX_GLYPHS_PER_BOT_LABEL = 12;
        private const float DEFAULT_STRUCTURE_HEALTH = 100f;
        private const float DEFAULT_STRUCTURE_MAX_HEALTH = 100f;

        /// <summary>
        /// Column-major 4x4 matrices in the layout OpenGL expects, with translation in elements 12
        /// to 14. The array objects themselves are passed to subsystems in InitializeGL.
        /// </summary>
        private float[] _projection = new float[16];
        private float[] _view       = new float[16];
        private float[] _model      = new float[16];

        public bool UseTerrainInstancing = true;
        
        /// <summary>
        /// Sent to the post-FX shader's brightness uniform each time BeginPostFXPass runs.
        /// </summary>
        public float PostFxBrightness = 1.0f;

        /// <summary>
        /// CompositeMinimap overwrites this on every call (1.5 while running, otherwise 1.0), so a
        /// value set from outside only lasts until the next composite.
        /// </summary>
        public float minimapbrightnessboost = 1.0f;
        /// <summary>
        /// Matrices used only by the minimap pass. BeginMinimapPass rebuilds them for the minimap
        /// target's size, so that pass never touches _projection.
        /// </summary>
        private float[] _minimapProjection = new float[16];
        private float[] _minimapView       = new float[16];

        /// <summary>
        /// Stores the backbuffer size and camera and creates the two subsystems whose constructors
        /// take arguments. This constructor makes no GL call itself; all GL objects are created in
        /// InitializeGL.
        /// </summary>
        public OpenGLRenderer(int width, int height, Camera camera)
        {
            _width = width;
            _height = height;
            _camera = camera;
            _spriteInstancingSystem = new SpriteInstancingSystem(_textureSystem);
            _multiPassRenderTargetSystem = new MultiPassRenderTargetSystem(_width, _height);
        }

        /// <summary>
        /// Requires a current OpenGL context and must run before any frame. The steps depend on
        /// each other in order: shader handles first, then the shared quad VBO, then the persistent
        /// buffers that take that VBO, then textures and subsystem wiring. A step moved ahead of
        /// what it reads would receive zero handles.
        /// </summary>
        public void InitializeGL()
        {
            Console.WriteLine("[GraphicsCard] Initializing...");
            Console.WriteLine("[GraphicsCard] OpenGL Context Version: " + GL.GetString(StringName.Version));
            Console.WriteLine("[GraphicsCard] GL Vendor: " + GL.GetString(StringName.Vendor));
            Console.WriteLine("[GraphicsCard] GL Renderer: " + GL.GetString(StringName.Renderer));
            Console.WriteLine("[GraphicsCard] GL SL Version: " + GL.GetString(StringName.ShadingLanguageVersion));

            GL.Viewport(0, 0, _width, _height);
            // Standard alpha blending: result = src * srcAlpha + dst * (1 - srcAlpha). For
            // example, a sprite pixel with alpha 0.25 keeps 75% of the colour already underneath
            // it.
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            // -------------------------------------------------------
            //  Shader + uniform handles
            // -------------------------------------------------------
            _shaderSystem.InitializeShaders();
            // Program handles and uniform locations are cached in fields so that later passes can
            // bind them directly. This works only because InitializeShaders has already filled
            // them in.
            _screenProgram                  = _shaderSystem.ScreenProgram;
            _uiProgram                      = _shaderSystem.UiProgram;
            _screenInstancedProgram         = _shaderSystem.ScreenInstancedProgram;
            _minimapInstancedProgram        = _shaderSystem.MinimapInstancedProgram;
            _postFxProgram                  = _shaderSystem.PostFxProgram;
            _postFxWorldTextureLoc          = _shaderSystem.PostFxWorldTexture;
            _postFxBrightnessLoc            = _shaderSystem.PostFxBrightness;
            _terrainInstancingSystem.SetShaderSystem(_shaderSystem);
            _terrainInstancingSystem.SetShaderHandles(_shaderSystem.TerrainInstancedProgram, _shaderSystem.TerrainInstancedProjection, _shaderSystem.TerrainInstancedView, _shaderSystem.TerrainInstancedTexture);
            _minimapInstancingSystem.SetShaderSystem(_shaderSystem);
            _minimapInstancingSystem.SetShaderHandles(_minimapInstancedProgram, _shaderSystem.MinimapInstancedProjection, _shaderSystem.MinimapInstancedView, _shaderSystem.MinimapInstancedTexture);

            _uColorLocation      = _shaderSystem.UColor;
            _uTextureLocation    = _shaderSystem.UTexture;
            _uUseTextureLocation = _shaderSystem.UUseTexture;
            _uRectLocation       = _shaderSystem.URect;
            _uUVRectLocation     = _shaderSystem.UUVRect;

            _uProjectionLocation = _shaderSystem.UProjection;
            _uViewLocation       = _shaderSystem.UView;
            _uModelLocation      = _shaderSystem.UModel;

            _uiRectLocation      = _shaderSystem.UiRect;
            _uiUVRectLocation    = _shaderSystem.UiUVRect;
            _uiColorLocation     = _shaderSystem.UiColor;
            _uiUseTextureLocation = _shaderSystem.UiUseTexture;

            _screenInstancedProjectionLoc = _shaderSystem.ScreenInstancedProjection;
            _screenInstancedViewLoc       = _shaderSystem.ScreenInstancedView;
            _screenInstancedTextureLoc    = _shaderSystem.ScreenInstancedTexture;

            _minimapInstancedProjectionLoc = _shaderSystem.MinimapInstancedProjection;
            _minimapInstancedViewLoc       = _shaderSystem.MinimapInstancedView;
            _minimapInstancedTextureLoc    = _shaderSystem.MinimapInstancedTexture;

            _fogRenderSystem.SetHelpers(_matrixHelpers.BuildModelRect);

            // Default world shader to use texture sampler 0
            GL.UseProgram(_screenProgram);
            // Uniform1 writes to the program currently in use, so the UseProgram call just before
            // it is required. This points the world shader's sampler at texture unit 0.
            GL.Uniform1(_uTextureLocation, 0);

            // -------------------------------------------------------
            //  Projection & view matrices (camera-driven orthographic view)
            // -------------------------------------------------------
            _matrixHelpers.BuildOrthographicProjection(_projection, 0, _width, _height, 0);
            // The arguments (left 0, right width, bottom height, top 0) place pixel (0,0) at the
            // top-left and make y grow downward. For a 1280x720 backbuffer, point (1280,720) lands
            // at clip (1,-1).
            _shaderSystem.UploadMatrix4(_uProjectionLocation, _projection);

            // Builds the initial camera view. BeginFrame recomputes it every frame, and the
            // terrain system receives both matrices right away.
            _matrixHelpers.UpdateViewMatrixFromCamera(_view, _camera);
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);
            _terrainInstancingSystem.SetMatrices(_projection, _view);


            // -------------------------------------------------------
            //  Unit quad (two triangles), layout (vec2 pos, vec2 uv)
            // -------------------------------------------------------
            _screenVao = (uint)GL.GenVertexArray();
            // A single VAO and VBO hold a [0,1] unit square. Model matrices or per-instance
            // position and size scale and place it, so this one buffer serves screen quads, world
            // sprites and every persistent instanced layer.
            GL.BindVertexArray((int)_screenVao);

            _screenVbo = (uint)GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_screenVbo);

            // Unit quad [0,1]; model+rect attribs place and size on screen or in world.
            float[] vertices =
            {
                0.0f,0.0f, 0,0,
                1.0f,0.0f, 1,0,
                1.0f,1.0f, 1,1,
                0.0f,0.0f, 0,0,
                1.0f,1.0f, 1,1,
                0.0f,1.0f, 0,1
            };

            // The six vertices form triangles (0,0)-(1,0)-(1,1) and (0,0)-(1,1)-(0,1), with
            // texture coordinates equal to positions. The 24 floats (96 bytes) are uploaded once
            // with StaticDraw because the quad never changes.
            GL.BufferData(BufferTarget.ArrayBuffer,
                          vertices.Length * sizeof(float),
                          vertices,
                          BufferUsageHint.StaticDraw);

            // aPos (location = 0)
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false,
                                   4 * sizeof(float), 0);
            // Attribute 0 reads two floats at byte 0 of each 16-byte vertex, and attribute 1 reads
            // the texture coordinates at byte 8. These records are stored in _screenVao because it
            // is still bound.
            GL.EnableVertexAttribArray(0);

            // aTex (location = 1)
            GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false,
                                   4 * sizeof(float), 2 * sizeof(float));
            GL.EnableVertexAttribArray(1);

            // Unbinding the VAO stops the following buffer and attribute setup from changing the
            // screen quad's recorded state.
            GL.BindVertexArray(0);
            // Bind the shared unit quad to each persistent buffer.
            _backgroundPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
            // Every persistent buffer gets the same instanced program, the shared quad VBO and the
            // instanced projection, view and texture locations. These calls read _screenVbo, so
            // they must stay after the VBO is created.
            _starPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
            _buildingPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
            _wallPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
            _botPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
            _friendlyBotPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
            _healthBarPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
            _botLabelPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
            _sceneryPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);


            _whiteTextureId = _textureSystem.CreateWhiteTexture();
            _fontSprite = SpriteLoader.Load("Font/AsciiFont.png");
            // Health bars use the white texture as their atlas and sample its full 0..1 UV range
            // (see AppendHealthBarInstance). Their per-instance red colour therefore supplies the
            // visible colour.
            _healthBarPersistentBuffer.SetAtlasTexture(_whiteTextureId);

            _primitiveRenderSystem.SetShaderSystem(_shaderSystem);
            _primitiveRenderSystem.SetTextureSystem(_textureSystem);
            _primitiveRenderSystem.SetShaderHandles(_screenProgram, _uColorLocation, _uUseTextureLocation, _uUVRectLocation, _uModelLocation, _uViewLocation);
            _primitiveRenderSystem.SetVaoAndWhiteTexture(_screenVao, _whiteTextureId);
            _primitiveRenderSystem.SetMatrices(_view, _model);
            // The primitive system gets delegates rather than the helper object. One delegate
            // writes identity into _view, so later coordinates go through the projection only.
            // IsVisible lets the system cull against the camera rectangle.
            _primitiveRenderSystem.SetHelpers(
                _matrixHelpers.BuildModelRect,
                _matrixHelpers.BuildLineModel,
                () => _matrixHelpers.SetViewIdentity(_view),
                IsVisible);

            _fogRenderSystem.SetShaderSystem(_shaderSystem);
            _fogRenderSystem.SetTextureSystem(_textureSystem);
            _fogRenderSystem.SetShaderHandles(_screenProgram, _uColorLocation, _uUseTextureLocation, _uUVRectLocation, _uModelLocation);
            _fogRenderSystem.SetVao(_screenVao);
            _fogRenderSystem.SetMatrices(_model);
            _fogRenderSystem.SetHelpers(_matrixHelpers.BuildModelRect);
            _fogRenderSystem.SetFogShaderHandles(_shaderSystem.FogMaskProgram, _shaderSystem.UFogMaskInverts, -1);
            _minimapInstancingSystem.SetAtlasTexture(_whiteTextureId);

            // create instanced buffer and VAO for bulk sprite rendering
            _spriteInstanceVbo = (uint)GL.GenBuffer();
            // A second VAO for bulk instanced sprites. Attributes 0 and 1 read the shared quad
            // once per vertex, and attributes 2 to 5 read _spriteInstanceVbo once per instance.
            _spriteInstanceVao = (uint)GL.GenVertexArray();

            // setup the shared quad VAO for instanced use (bind same vertices)
            GL.BindVertexArray((int)_spriteInstanceVao);

            // reuse screenVbo for the base quad
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_screenVbo);
            // VertexAttribPointer records whichever buffer is bound to ArrayBuffer at the moment
            // it is called. The quad VBO must therefore be bound before the per-vertex attributes,
            // and the instance VBO before the per-instance ones.
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));

            // bind instance buffer and configure attributes
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_spriteInstanceVbo);
            // Per-instance layout inside each 48-byte record: location 2 is two floats at byte 0
            // (position), location 3 is two floats at byte 8 (size), location 4 is four floats at
            // byte 16 (colour), and location 5 is four floats at byte 32 (UV rectangle).
            const int stride = SpriteInstanceStride;
            GL.EnableVertexAttribArray(2);
            GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, stride, 0);
            // A divisor of 1 advances these attributes once per instance rather than once per
            // vertex. Without it, all six vertices of one quad would read six different instance
            // records.
            GL.VertexAttribDivisor(2, 1);
            GL.EnableVertexAttribArray(3);
            GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, stride, 2 * sizeof(float));
            GL.VertexAttribDivisor(3, 1);
            GL.EnableVertexAttribArray(4);
            GL.VertexAttribPointer(4, 4, VertexAttribPointerType.Float, false, stride, 4 * sizeof(float));
            GL.VertexAttribDivisor(4, 1);
            GL.EnableVertexAttribArray(5);
            GL.VertexAttribPointer(5, 4, VertexAttribPointerType.Float, false, stride, 8 * sizeof(float));
            GL.VertexAttribDivisor(5, 1);

            GL.BindVertexArray(0);

            // Runs after SetShaderSystem, SetShaderHandles and SetMatrices above, so the terrain
            // system already has the program and matrices its GL setup may use.
            _terrainInstancingSystem.InitializeGL();

            // Sets the minimap instanced program's sampler to unit 0. As with the world shader,
            // UseProgram has to come before the uniform write.
            GL.UseProgram(_minimapInstancedProgram);
            GL.Uniform1(_minimapInstancedTextureLoc, 0);
            // The starting minimap matrices cover the full backbuffer; BeginMinimapPass later
            // rebuilds them for the minimap target's size. The identity written into _view here is
            // copied into _minimapView, and BeginFrame rewrites _view at the start of each frame.
            _matrixHelpers.BuildOrthographicProjection(_minimapProjection, 0, _width, _height, 0);
            _matrixHelpers.SetViewIdentity(_view);
            Array.Copy(_view, _minimapView, 16);
            _minimapInstancingSystem.SetMatrices(_minimapProjection, _minimapView);
            // The minimap instancing system receives the shared quad VBO so it can build its own
            // vertex layout over the same unit square.
            _minimapInstancingSystem.InitializeGL(_screenVbo);

            _minimapQuadVao = (uint)GL.GenVertexArray();
            // A separate VAO and VBO with the same unit-square data. DrawMinimapQuad draws this
            // with the minimap quad program when copying the minimap target to the HUD.
            GL.BindVertexArray((int)_minimapQuadVao);
            _minimapQuadVbo = (uint)GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_minimapQuadVbo);
            
            float[] minimapQuadVertices =
            {
                0.0f,0.0f, 0,0,
                1.0f,0.0f, 1,0,
                1.0f,1.0f, 1,1,
                0.0f,0.0f, 0,0,
                1.0f,1.0f, 1,1,
                0.0f,1.0f, 0,1
            };

            GL.BufferData(BufferTarget.ArrayBuffer,
                          minimapQuadVertices.Length * sizeof(float),
                          minimapQuadVertices,
                          BufferUsageHint.StaticDraw);

            // Uses the same layout as the screen quad: position at byte 0, texture coordinates at
            // byte 8, 16-byte stride. It is recorded into _minimapQuadVao because that VAO is
            // bound.
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));

            // text rendering system
            _textRenderingSystem.SetShaderSystem(_shaderSystem);
            // The text system draws through the world program and the screen quad. It receives a
            // delegate that writes identity into _view, along with the font sprite loaded above.
            _textRenderingSystem.SetTextureSystem(_textureSystem);
            _textRenderingSystem.SetShaderHandles(_screenProgram, _uColorLocation, _uUseTextureLocation, _uUVRectLocation, _uModelLocation, _uViewLocation);
            _textRenderingSystem.SetVao(_screenVao);
            _textRenderingSystem.SetMatrices(_view, _model);
            _textRenderingSystem.SetFontSprite(_fontSprite);
            _textRenderingSystem.SetHelpers(() => _matrixHelpers.SetViewIdentity(_view), _matrixHelpers.BuildModelRect);

            // render target state system
            _renderTargetStateSystem.SetHelpers(_matrixHelpers);
            // Receives the matrix helpers, the projection array with its uniform location, and the
            // backbuffer size, which are the values it works from when switching render targets.
            _renderTargetStateSystem.SetShaderSystem(_shaderSystem);
            _renderTargetStateSystem.SetProjection(_projection, _uProjectionLocation);
            _renderTargetStateSystem.SetBackbufferSize(_width, _height);

            // screen quad render system
            _screenQuadRenderSystem.SetShaderSystem(_shaderSystem);
            // The screen-quad system shares the world program, quad VAO and the same view and
            // model arrays as the other single-quad systems.
            _screenQuadRenderSystem.SetTextureSystem(_textureSystem);
            _screenQuadRenderSystem.SetMatrixHelpers(_matrixHelpers);
            _screenQuadRenderSystem.SetMatrices(_view, _model);
            _screenQuadRenderSystem.SetShaderHandles(_screenProgram, _uColorLocation, _uUseTextureLocation, _uUVRectLocation, _uModelLocation, _uViewLocation);
            _screenQuadRenderSystem.SetVao(_screenVao);

            // world sprite render system
            _worldSpriteRenderSystem.SetShaderSystem(_shaderSystem);
            // The world sprite system gets both drawing paths. One is the single-quad world shader
            // with _screenVao. The other is the instanced program with _spriteInstanceVao, backed
            // by _spriteInstanceVbo.
            _worldSpriteRenderSystem.SetTextureSystem(_textureSystem);
            _worldSpriteRenderSystem.SetMatrixHelpers(_matrixHelpers);
            _worldSpriteRenderSystem.SetSpriteInstancingSystem(_spriteInstancingSystem);
            _worldSpriteRenderSystem.SetSpriteBatchSystem(_spriteBatchSystem);
            _worldSpriteRenderSystem.SetMatrices(_view, _projection, _model);
            _worldSpriteRenderSystem.SetWorldShader(_screenProgram, _screenVao);
            _worldSpriteRenderSystem.SetInstancedShader(_screenInstancedProgram, _spriteInstanceVao);
            _worldSpriteRenderSystem.SetUniformLocations(_uColorLocation, _uUseTextureLocation, _uUVRectLocation, _uModelLocation, _uViewLocation);
            _worldSpriteRenderSystem.SetInstancedUniformLocations(_screenInstancedProjectionLoc, _screenInstancedViewLoc);
            _worldSpriteRenderSystem.SetInstanceBuffer(_spriteInstanceVbo, 256);
        }

        public void BeginFrame()
        {
            // Empties the queued sprite and minimap batches, so QueueSpriteInstance calls only
            // collect this frame's sprites.
            _spriteBatchSystem.ClearAll();
            // Bind default framebuffer (screen)
            GL.Viewport(0, 0, _width, _height);
            // Clears the default framebuffer to opaque black and rebinds the world program and
            // quad VAO. The projection is re-uploaded because passes such as the minimap pass
            // upload other matrices to the same uniform.
            GL.ClearColor(0.0f, 0.0f, 0.0f, 1.0f);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.UseProgram(_screenProgram);
            GL.BindVertexArray((int)_screenVao);
            _shaderSystem.UploadMatrix4(_uProjectionLocation, _projection);

            // In the main menu and during fade-out the view is identity, so coordinates are
            // treated directly as screen pixels. In every other phase the view follows the camera.
            if (Core.Phase != Core.GamePhase.MainMenu && Core.Phase != Core.GamePhase.FadeOut)
            {
                _matrixHelpers.UpdateViewMatrixFromCamera(_view, _camera);
                _shaderSystem.UploadMatrix4(_uViewLocation, _view);
            }
            else
            {
                _matrixHelpers.SetViewIdentity(_view);
                _shaderSystem.UploadMatrix4(_uViewLocation, _view);
            }
            // The terrain system is given the matrices every frame because the view can change
            // with the camera or the phase.
            _terrainInstancingSystem.SetMatrices(_projection, _view);

        }

        public void Dispose()
        {
            // Releases the terrain atlas and the multi-pass targets, then clears the buffer, VAO
            // and program bindings before each persistent buffer is disposed.
            _terrainInstancingSystem.DeleteTerrainAtlasTexture();

            _multiPassRenderTargetSystem?.Dispose();

            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindVertexArray(0);
            GL.UseProgram(0);

            _starPersistentBuffer.Dispose();
            _backgroundPersistentBuffer.Dispose();
            _buildingPersistentBuffer.Dispose();
            _wallPersistentBuffer.Dispose();
            _sceneryPersistentBuffer.Dispose();
            _botPersistentBuffer.Dispose();
            _friendlyBotPersistentBuffer.Dispose();
			_healthBarPersistentBuffer.Dispose();
			_botLabelPersistentBuffer.Dispose();
        }

        public void EndFrame()
        {
        }

		// -----------------------------------------------------------
		// Persistent GPU structure buffers
		// -----------------------------------------------------------
		public void BuildPersistentStructureBuffers()
		{
			// Reads the sprite atlas id at call time and assigns it to both structure buffers.
			// Each buffer starts with room for one slot; SynchronizePersistentBuildings and
			// SynchronizePersistentWalls grow them to the highest dirty slot.
			uint atlasTextureId = _spriteInstancingSystem.SpriteAtlasTextureId;
			_buildingPersistentBuffer.SetAtlasTexture(atlasTextureId);
			_wallPersistentBuffer.SetAtlasTexture(atlasTextureId);
			_buildingPersistentBuffer.BuildDynamic(1);
			_wallPersistentBuffer.BuildDynamic(1);

        }

        public void BuildPersistentBotBuffer()
        {
            // Capacity equals the bot pool capacity. SynchronizePersistentBots writes one instance
            // per active pool slot, so its dense uploads always fit.
            _botPersistentBuffer.SetAtlasTexture(_spriteInstancingSystem.SpriteAtlasTextureId);
            _botPersistentBuffer.BuildDynamic(BotCollectorPool.Capacity);
        }

        public void BuildPersistentFriendlyBotBuffer()
        {
            _friendlyBotPersistentBuffer.SetAtlasTexture(_spriteInstancingSystem.SpriteAtlasTextureId);
            _friendlyBotPersistentBuffer.BuildDynamic(FriendlyBotCollectorPool.Capacity);
        }

        public void BuildPersistentHealthBarBuffer()
        {
            // Capacity grows further via EnsurePersistentHealthBarCapacity at sync time.
            int initialCapacity = System.Math.Max(1, (BotCollectorPool.Capacity + FriendlyBotCollectorPool.Capacity + Core.BuildingsList.Count + Core.WallsList.Count + 1));
            _healthBarPersistentBuffer.BuildDynamic(initialCapacity);
            _healthBarInstances = new SpriteInstanceGpu[initialCapacity];
        }

        public void BuildPersistentBotLabelBuffer()
        {
            uint fontTextureId = _textRenderingSystem.GetFontTextureId();
            // A zero id means no font texture is available, so label glyphs would have nothing to
            // sample. The method fails early instead of building a buffer without an atlas.
            if (fontTextureId == 0)
            {
                throw new InvalidOperationException("OpenGLRenderer :: The bitmap font atlas could not be uploaded for persistent bot-label rendering.");
            }

            // Reserves MAX_GLYPHS_PER_BOT_LABEL glyphs for each possible bot. For example, (256 +
            // 64) * 12 = 3840 glyphs. SynchronizeBotLabels grows this if the labels need more.
            int initialCapacity = System.Math.Max(1, (BotCollectorPool.Capacity + FriendlyBotCollectorPool.Capacity) * MAX_GLYPHS_PER_BOT_LABEL);
            _botLabelPersistentBuffer.SetAtlasTexture(fontTextureId);
            _botLabelPersistentBuffer.BuildDynamic(initialCapacity);
            _botLabelGlyphInstances = new SpriteInstanceGpu[initialCapacity];
        }

        public void SynchronizePersistentBuildings()
        {
            // Fills _dirtyBuildings with changed slots. A slot index is the building's index in
            // Core.BuildingsList, so list order must stay stable for GPU slots to keep matching.
            StructureGpuChangeTracker.ConsumeBuildings(_dirtyBuildings);
            if (_dirtyBuildings.Count == 0) return;

            // Capacity must reach the highest dirty slot, ignoring negative entries. For example,
            // dirty slots {3, 7, -1} give 7 + 1 = 8. The starting value of 1 keeps the capacity
            // positive.
            int requiredCapacity = 1;
            for (int i = 0; i < _dirtyBuildings.Count; i++)
            {
                int slot = _dirtyBuildings[i];
                if (slot >= 0) requiredCapacity = System.Math.Max(requiredCapacity, slot + 1);
            }

            // On a true result, every live building is rewritten at its list index rather than
            // only the dirty slots. On a false result, only the dirty slots are touched.
            if (_buildingPersistentBuffer.EnsureDynamicCapacity(requiredCapacity))
            {
                for (int i = 0; i < Core.BuildingsList.Count; i++)
                {
                    Building b = Core.BuildingsList[i];
                    if (b != null && !b.IsDestroyed)
                    {
                        BuildingEntity e = b.Entity!;
                        var inst = new GpuSpriteInstance
                        {
                            Sprite = e.BuildingImage,
                            WorldPosition = e.WorldPosition,
                            Width = e.Width,
                            Height = e.Height,
                            Tint = EngineColor.White
                        };
                        _buildingPersistentBuffer.UpdateDynamicSlot(i, inst);
                    }
                }
            }
            else
            {
                for (int i = 0; i < _dirtyBuildings.Count; i++)
                {
                    int slot = _dirtyBuildings[i];
                    // Negative slots and slots past the current list end are skipped, so only
                    // indices that exist in Core.BuildingsList are read.
                    if (slot < 0 || slot >= Core.BuildingsList.Count) continue;
                    Building b = Core.BuildingsList[slot];
                    // A null or destroyed building has its slot cleared, so the persistent buffer
                    // stops drawing anything at that index.
                    if (b == null || b.IsDestroyed)
                    {
                        _buildingPersistentBuffer.ClearDynamicSlot(slot);
                        continue;
                    }
                    BuildingEntity e = b.Entity!;
                    var inst = new GpuSpriteInstance
                    {
                        Sprite = e.BuildingImage,
                        WorldPosition = e.WorldPosition,
                        Width = e.Width,
                        Height = e.Height,
                        Tint = EngineColor.White
                    };
                    _buildingPersistentBuffer.UpdateDynamicSlot(slot, inst);
                }
            }
        }

        public void SynchronizePersistentWalls()
        {
            // Works like SynchronizePersistentBuildings, but reads Core.WallsList and each wall's
            // NewWallEntity sprite. Slot indices are wall list indices.
            StructureGpuChangeTracker.ConsumeWalls(_dirtyWalls);
            if (_dirtyWalls.Count == 0) return;

            int requiredCapacity = 1;
            for (int i = 0; i < _dirtyWalls.Count; i++)
            {
                int slot = _dirtyWalls[i];
                if (slot >= 0) requiredCapacity = System.Math.Max(requiredCapacity, slot + 1);
            }

            // On a true result, every live wall is rewritten at its list index. Otherwise only the
            // listed dirty slots are updated or cleared.
            if (_wallPersistentBuffer.EnsureDynamicCapacity(requiredCapacity))
            {
                for (int i = 0; i < Core.WallsList.Count; i++)
                {
                    Wall? w = Core.WallsList[i];
                    if (w != null && !w.IsDestroyed)
                    {
                        WallEntity e = w.NewWallEntity!;
                        var inst = new GpuSpriteInstance
                        {
                            Sprite = e.Sprite,
                            WorldPosition = e.WorldPosition,
                            Width = e.Width,
                            Height = e.Height,
                            Tint = EngineColor.White
                        };
                        _wallPersistentBuffer.UpdateDynamicSlot(i, inst);
                    }
                }
            }
            else
            {
                for (int i = 0; i < _dirtyWalls.Count; i++)
                {
                    int slot = _dirtyWalls[i];
                    if (slot < 0 || slot >= Core.WallsList.Count) continue;
                    Wall? w = Core.WallsList[slot];
                    if (w == null || w.IsDestroyed)
                    {
                        _wallPersistentBuffer.ClearDynamicSlot(slot);
                        continue;
                    }
                    WallEntity e = w.NewWallEntity!;
                    var inst = new GpuSpriteInstance
                    {
                        Sprite = e.Sprite,
                        WorldPosition = e.WorldPosition,
                        Width = e.Width,
                        Height = e.Height,
                        Tint = EngineColor.White
                    };
                    _wallPersistentBuffer.UpdateDynamicSlot(slot, inst);
                }
            }
        }

        private void RebuildPersistentStructuresFromAuthoritativeState()
        {
            // Grows both buffers to hold every list index (at least 1) and clears all slots. It
            // then writes each live building and wall at its list index, so the GPU contents
            // follow the lists without depending on any dirty tracking.
            int requiredBuildingCapacity = System.Math.Max(1, Core.BuildingsList.Count);
            int requiredWallCapacity = System.Math.Max(1, Core.WallsList.Count);
            _buildingPersistentBuffer.EnsureDynamicCapacity(requiredBuildingCapacity);
            _wallPersistentBuffer.EnsureDynamicCapacity(requiredWallCapacity);
            _buildingPersistentBuffer.ClearDynamicSlots();
            _wallPersistentBuffer.ClearDynamicSlots();

            for (int i = 0; i < Core.BuildingsList.Count; i++)
            {
                Building b = Core.BuildingsList[i];
                if (b == null || b.IsDestroyed) continue;
                BuildingEntity e = b.Entity!;
                var inst = new GpuSpriteInstance
                {
                    Sprite = e.BuildingImage,
                    WorldPosition = e.WorldPosition,
                    Width = e.Width,
                    Height = e.Height,
                    Tint = EngineColor.White
                };
                _buildingPersistentBuffer.UpdateDynamicSlot(i, inst);
            }

            for (int i = 0; i < Core.WallsList.Count; i++)
            {
                Wall? w = Core.WallsList[i];
                if (w == null || w.IsDestroyed) continue;
                WallEntity e = w.NewWallEntity!;
                var inst = new GpuSpriteInstance
                {
                    Sprite = e.Sprite,
                    WorldPosition = e.WorldPosition,
                    Width = e.Width,
                    Height = e.Height,
                    Tint = EngineColor.White
                };
                _wallPersistentBuffer.UpdateDynamicSlot(i, inst);
            }
        }

        public void SynchronizePersistentStructures()
        {
            // A pending full reset takes priority. The local dirty lists are dropped because the
            // full rebuild rewrites every slot, and no incremental sync runs this call.
            if (StructureGpuChangeTracker.ConsumeFullResetRequest())
            {
                _dirtyBuildings.Clear();
                _dirtyWalls.Clear();
                RebuildPersistentStructuresFromAuthoritativeState();
                return;
            }

            // Buildings are synchronized before walls. The two only touch their own buffers, so
            // this order does not change the result.
            SynchronizePersistentBuildings();
            SynchronizePersistentWalls();
        }

        public void BuildPersistentSceneryBuffer()
        {
            // Scenery is gathered once into a static batch. Null mountains and null trees are
            // skipped, and so are trees without a sprite. The whole list is then uploaded with
            // Build rather than as dynamic slots.
            var instances = new List<GpuSpriteInstance>();

            for (int i = 0; i < Core.MountainsList.Count; i++)
            {
                var m = Core.MountainsList[i];
                if (m == null) continue;
                instances.Add(new GpuSpriteInstance
                {
                    Sprite = m.Sprite,
                    WorldPosition = m.WorldPosition,
                    Width = m.Width,
                    Height = m.Height,
                    Tint = EngineColor.White
                });
            }

            for (int i = 0; i < Core.TreesList.Count; i++)
            {
                IPlaceable? tree = Core.TreesList[i];
                if (tree == null || tree.Sprite == null) continue;
                instances.Add(new GpuSpriteInstance
                {
                    Sprite = tree.Sprite,
                    WorldPosition = tree.WorldPosition,
                    Width = tree.Width,
                    Height = tree.Height,
                    Tint = EngineColor.White
                });
            }

            _sceneryPersistentBuffer.SetAtlasTexture(_spriteInstancingSystem.SpriteAtlasTextureId);
            _sceneryPersistentBuffer.Build(instances);
        }

        // -----------------------------------------------------------
        // Render pipeline export helpers
        // -----------------------------------------------------------
        private bool IsVisible(float minX, float minY, float maxX, float maxY)
        {
            // The camera position is the top-left of the view, and the view covers the backbuffer
            // size divided by zoom. For example, 1280 wide at zoom 2 spans 640 world units. The
            // box is culled only when it lies wholly beyond one edge, so touching an edge still
            // counts as visible.
            float viewWidth = _width / _camera.Zoom;
            float viewHeight = _height / _camera.Zoom;

            float camLeft = _camera.Position.X;
            float camTop = _camera.Position.Y;
            float camRight = camLeft + viewWidth;
            float camBottom = camTop + viewHeight;

            return !(maxX < camLeft || minX > camRight || maxY < camTop || minY > camBottom);
        }

        private static bool IsStarVisible(float worldX, float worldY)
        {
            // With fog disabled every star is visible. Otherwise the fog state at the star's world
            // position decides.
            var settings = Settings.Current.FogOfWar;
            if (settings.FogMode == FogOfWarMode.Disabled)
            {
                return true;
            }

            FogTileState fogStateAtStar = Core.FogOfWar.GetStateAtWorld(worldX, worldY);

            // Enabled and self-healing fog require the tile to be currently visible. Shroud
            // accepts any tile that has been explored. Any other mode shows the star.
            return settings.FogMode switch
            {
                FogOfWarMode.Enabled or FogOfWarMode.EnabledSelfHealing => fogStateAtStar == FogTileState.Visible,
                FogOfWarMode.Shroud => fogStateAtStar != FogTileState.Unexplored,
                _ => true
            };
        }

        public uint GetTerrainAtlasTextureId() => _terrainInstancingSystem.TerrainAtlasTextureId;

        public void BeginPostFXPass()
        {
            // Renders to the default framebuffer. The world target is sampled on unit 0 and the
            // fog target on unit 1, with texture units chosen before each bind so the textures do
            // not overwrite each other.
            _multiPassRenderTargetSystem.BindScreen();

            GL.UseProgram(_postFxProgram);

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, _multiPassRenderTargetSystem.WorldTargetAdapter.TextureId);
            GL.Uniform1(_postFxWorldTextureLoc, 0);
            GL.Uniform1(_postFxBrightnessLoc, PostFxBrightness);

            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, _multiPassRenderTargetSystem.FogTargetAdapter.TextureId);
            // Both fog uniforms are set only when their location is valid (0 or more). A shader
            // without them still runs the pass with only the world texture and brightness.
            if (_shaderSystem.PostFxFogMask >= 0)
            {
                GL.Uniform1(_shaderSystem.PostFxFogMask, 1);
            }
            // Fog is opaque black, color kept constant at [0,0,0,1].
            if (_shaderSystem.PostFxFogColor >= 0)
            {
                GL.Uniform4(_shaderSystem.PostFxFogColor, 0f, 0f, 0f, 1f);
            }
        }

        public void DrawPostFXFullscreenQuad()
        {
            // Draws the six vertices of the shared quad with whatever program BeginPostFXPass left
            // bound, then unbinds the VAO.
            GL.BindVertexArray((int)_screenVao);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
            GL.BindVertexArray(0);
        }

        public void EndPostFXPass()
        {
            // Unbinds the program and the fog texture on unit 1, and leaves unit 0 active so later
            // texture binds go to unit 0 as the other systems expect.
            GL.UseProgram(0);
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.ActiveTexture(TextureUnit.Texture0);
        }

        public void BeginWorldPass()
        {
            // Clears the world target to transparent black (alpha 0), unlike BeginFrame's opaque
            // clear, so pixels where no world content is drawn keep alpha 0.
            _multiPassRenderTargetSystem.Bind(_multiPassRenderTargetSystem.WorldTarget);
            GL.ClearColor(0f, 0f, 0f, 0f);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        }

        public void EndWorldPass()
        {
            _multiPassRenderTargetSystem.BindScreen();
        }

        public void BeginMinimapPass()
        {
            // Draws into the minimap target with depth testing and depth writes off and alpha
            // blending on. The target is cleared to opaque black before anything is drawn.
            _multiPassRenderTargetSystem.Bind(_multiPassRenderTargetSystem.MinimapTarget);
            
            GL.Disable(EnableCap.DepthTest);
            GL.DepthMask(false);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            
            GL.ClearColor(0f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            // Rebuilds the minimap matrices from the target's own size, so minimap coordinates are
            // pixels of that target rather than of the backbuffer.
            MinimapBuildOrthographicProjection(_minimapProjection, 0, _multiPassRenderTargetSystem.MinimapTarget.Width, _multiPassRenderTargetSystem.MinimapTarget.Height, 0);
            MinimapSetViewIdentity(_minimapView);

            // The world program receives the minimap matrices too, so single-quad draws in this
            // pass also use minimap pixel coordinates.
            GL.UseProgram(_screenProgram);
            _shaderSystem.UploadMatrix4(_uProjectionLocation, _minimapProjection);
            _shaderSystem.UploadMatrix4(_uViewLocation, _minimapView);

            _minimapInstancingSystem.SetMatrices(_minimapProjection, _minimapView);
        }

        public void EndMinimapPass()
        {
            // Restores screen output and depth state, then re-uploads the main projection and
            // view. Any world draw after this would otherwise still use the minimap matrices.
            _multiPassRenderTargetSystem.BindScreen();
            GL.DepthMask(true);
            GL.Enable(EnableCap.DepthTest);
            
            GL.UseProgram(_screenProgram);
            _shaderSystem.UploadMatrix4(_uProjectionLocation, _projection);
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);
        }

        public void CompositeMinimap(IntRect hudRect)
        {
            GL.Disable(EnableCap.DepthTest);
            GL.DepthMask(false);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            // Brightness is 1.5 while the game phase is Running and 1.0 in every other phase.
            minimapbrightnessboost = Core.Phase == Core.GamePhase.Running ? 1.5f : 1.0f;
            DrawMinimapQuad(_multiPassRenderTargetSystem.MinimapTargetAdapter.TextureId, hudRect, minimapbrightnessboost);

            GL.DepthMask(true);
            GL.Enable(EnableCap.DepthTest);
        }

        public void DrawMinimapQuad(int textureId, IntRect rect, float brightness)
        {
            // Uses the main _projection, so the rectangle is in backbuffer pixels. The shared
            // _model array is overwritten here, and the program and minimap quad VAO stay bound
            // after the draw.
            GL.UseProgram((int)_shaderSystem.MinimapQuadProgram);
            GL.BindVertexArray((int)_minimapQuadVao);
            GL.Uniform1(_shaderSystem.MinimapQuadBrightness, brightness);
            // Binds to whichever texture unit is currently active. After EndPostFXPass or at
            // startup that is unit 0.
            GL.BindTexture(TextureTarget.Texture2D, textureId);
            _shaderSystem.UploadMatrix4(_shaderSystem.MinimapQuadProjection, _projection);
            
            _matrixHelpers.BuildModelRect(_model, rect.X, rect.Y, rect.Width, rect.Height);
            _shaderSystem.UploadMatrix4(_shaderSystem.MinimapQuadModel, _model);

            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
        }

        private void MinimapBuildOrthographicProjection(float[] dest, float left, float right, float bottom, float top)
        {
            // Builds a column-major orthographic matrix with depth range 0..1. For a 200x100
            // target with top 0 and bottom 100, element 5 is 2 / (0 - 100) = -0.02 and element 13
            // is -(0 + 100) / -100 = 1. Pixel (0,0) therefore maps to clip (-1,1) and (200,100)
            // maps to (1,-1).
            const float nearPlane = 0.0f;
            const float farPlane = 1.0f;
            float width = right - left;
            float height = top - bottom;
            float depth = farPlane - nearPlane;
            dest[0] = 2f / width;  dest[1] = 0f;          dest[2] = 0f;             dest[3] = 0f;
            dest[4] = 0f;          dest[5] = 2f / height; dest[6] = 0f;             dest[7] = 0f;
            dest[8] = 0f;          dest[9] = 0f;          dest[10] = -2f / depth;   dest[11] = 0f;
            dest[12] = -(right + left) / width;
            dest[13] = -(top + bottom) / height;
            dest[14] = -(farPlane + nearPlane) / depth;
            dest[15] = 1f;
        }

        private void MinimapSetViewIdentity(float[] view)
        {
            // Writes the 4x4 identity so that coordinates pass through unchanged to the
            // projection.
            view[0] = 1f; view[1] = 0f; view[2] = 0f;  view[3] = 0f;
            view[4] = 0f; view[5] = 1f; view[6] = 0f;  view[7] = 0f;
            view[8] = 0f; view[9] = 0f; view[10] = 1f; view[11] = 0f;
            view[12] = 0f; view[13] = 0f; view[14] = 0f; view[15] = 1f;
        }

        public void DrawMinimapBots(float miniX, float miniY, float scale, FogOfWarSystem fog)
        {
            // Forwards the minimap origin, scale and fog to the minimap instancing system, which
            // places each bot itself.
            _minimapInstancingSystem.DrawBotInstances(miniX, miniY, scale, fog);
        }

        private void MinimapBuildModelRect(float[] model, int x, int y, int w, int h)
        {
            // Scale then translate in column-major order. The unit quad corner (1,1) lands at (x +
            // w, y + h) and (0,0) lands at (x, y).
            model[0]  = w; model[1]  = 0; model[2]  = 0; model[3]  = 0;
            model[4]  = 0; model[5]  = h; model[6]  = 0; model[7]  = 0;
            model[8]  = 0; model[9]  = 0; model[10] = 1; model[11] = 0;
            model[12] = x; model[13] = y; model[14] = 0; model[15] = 1;
        }

        public void RenderFog(FogOfWarSystem fog, Camera camera, int viewportWidth, int viewportHeight)
        {
            ITexture? maskTexture = fog.GetFogMaskTexture();
            // Without a mask texture the fog target is left untouched, and the post-FX pass
            // samples whatever it held before.
            if (maskTexture == null) return;

            _multiPassRenderTargetSystem.Bind(_multiPassRenderTargetSystem.FogTarget);
            // Blending is off, so mask texels replace the cleared target instead of mixing with
            // it. Depth is also off, because the mask is a flat overlay.
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.DepthTest);
            GL.DepthMask(false);

            GL.ColorMask(true, true, true, true);
            GL.ClearColor(0f, 0f, 0f, 0f);
            GL.Clear(ClearBufferMask.ColorBufferBit);

            // A zero handle means no fog program is bound here, and DrawFogMask runs with whatever
            // program is current. Each matrix is uploaded only when its uniform location exists.
            int fogProg = (int)_shaderSystem.FogMaskProgram;
            if (fogProg != 0)
            {
                GL.UseProgram(fogProg);
                if (_shaderSystem.FogMaskProjection >= 0)
                {
                    _shaderSystem.UploadMatrix4(_shaderSystem.FogMaskProjection, _projection);
                }
                if (_shaderSystem.FogMaskView >= 0)
                {
                    _shaderSystem.UploadMatrix4(_shaderSystem.FogMaskView, _view);
                }
            }

            DrawFogMask(maskTexture, fog, camera, viewportWidth, viewportHeight);

            // Depth and blending are switched back on afterwards, whatever their state was before
            // the call, and output returns to the screen.
            GL.DepthMask(true);
            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Blend);
            
            _multiPassRenderTargetSystem.BindScreen();
        }

        public void RenderPostFX()
        {
            // Samples the world and fog targets together in one fullscreen quad. It expects
            // BeginWorldPass and RenderFog to have filled those targets this frame.
            BeginPostFXPass();
            DrawPostFXFullscreenQuad();
            EndPostFXPass();
        }

        public bool TryGetTerrainAtlasUV(ushort spriteIndex, out float u0, out float v0, out float u1, out float v1)
            => _terrainInstancingSystem.TryGetTerrainAtlasUV(spriteIndex, out u0, out v0, out u1, out v1);

        //
        // IRenderer interface implementations
        //

        public ITexture? CreateTexture(int width, int height, TextureFormat format)
        {
            return _textureSystem.CreateTexture(width, height, format);
        }

        public void UpdateTexture(ITexture texture, byte[] data)
        {
            _textureSystem.UpdateTexture(texture, data);
        }

        public void QueueSpriteInstance(Sprite sprite, Vector3 worldPos, int width, int height, EngineColor tint)
        {
            _spriteBatchSystem.QueueSpriteInstance(sprite, worldPos, width, height, tint);
        }

        public void QueueMinimapInstance(Sprite sprite, int x, int y, int w, int h, EngineColor tint)
        {
            _spriteBatchSystem.QueueMinimapInstance(sprite, x, y, w, h, tint);
        }

        // render targets
        public IRenderTarget? CreateRenderTarget(int width, int height)
        {
            return _renderTargetSystem.CreateRenderTarget(width, height);
        }

        public void ClearRenderTarget(IRenderTarget target, EngineColor color)
        {
            _renderTargetSystem.ClearRenderTarget(target, color, _width, _height);
        }

        public void ClearCurrentRenderTarget(EngineColor color)
        {
            _renderTargetSystem.ClearCurrentRenderTarget(color);
        }

        // terrain atlas
        public void BuildTerrainAtlas(Sprite?[] terrainSprites, int tileSize)
            => _terrainInstancingSystem.BuildTerrainAtlas(terrainSprites, tileSize);

        // Minimap instance-batch methods
        public void DrawMinimapInstances()
        {
            // Draws the minimap instances queued through QueueMinimapInstance, then clears that
            // queue so the next frame starts empty even before BeginFrame clears it.
            GL.UseProgram((int)_minimapInstancedProgram);
            GL.BindVertexArray(_minimapInstanceVao);
            _minimapInstancingSystem.DrawInstances(_spriteBatchSystem._minimapInstances);
            _spriteBatchSystem._minimapInstances.Clear();
            GL.BindVertexArray(0);
            GL.UseProgram(0);
        }

        public void DrawText(string text, float x, float y, EngineColor color)
        {
            _textRenderingSystem.DrawText(text, x, y, color);
        }

        // debug / primitive rendering
        public void DrawLine(EngineColor color, Vector3 start, Vector3 end)
        {
            _primitiveRenderSystem.DrawLine(color, start, end);
        }

        // debug / primitive rendering
        public void DrawRectangle(EngineColor color, Vector3 pos, int w, int h)
        {
            _primitiveRenderSystem.DrawRectangle(color, pos, w, h);
        }

        // debug / primitive rendering
        public void DrawCircle(EngineColor color, Vector3 pos, float radius)
        {
            _primitiveRenderSystem.DrawCircle(color, pos, radius);
        }

        public void FillRectangle(EngineColor color, IntRect rect)
        {
            _primitiveRenderSystem.FillRectangle(color, rect);
        }

        public void DrawQuads(QuadVertex[] vertices, int quadCount)
        {
            _primitiveRenderSystem.DrawQuads(vertices, quadCount);
        }

        public void DrawFogMask(ITexture mask, FogOfWarSystem fog, Camera camera, int viewportWidth, int viewportHeight)
        {
            _fogRenderSystem.DrawFogMask(mask, fog, camera, viewportWidth, viewportHeight);
        }

        // Render-target state
        public void SetRenderTarget(IRenderTarget target)
        {
            _renderTargetStateSystem.SetRenderTarget(target);
        }

        public void ResetRenderTarget()
        {
            _renderTargetStateSystem.ResetRenderTarget();
        }

        public void DrawSpriteScreenSpace(Sprite sprite, IntRect rect)
        {
            _screenQuadRenderSystem.DrawSpriteScreenSpace(sprite, rect);
        }

        public void DrawSpriteToRenderTarget(Sprite sprite, int x, int y, int width, int height, EngineColor tint)
        {
            _screenQuadRenderSystem.DrawSpriteToRenderTarget(sprite, x, y, width, height, tint);
        }
        
        public void DrawRenderTarget(IRenderTarget target, IntRect dest)
        {
            _screenQuadRenderSystem.DrawRenderTarget(target, dest);
        }

        public void DrawRenderTarget(IRenderTarget target, IntRect dest, EngineColor tint)
        {
            _screenQuadRenderSystem.DrawRenderTarget(target, dest, tint);
        }

        public void DrawSprite(Sprite sprite, Vector3 worldPos, int width, int height)
        {
            _worldSpriteRenderSystem.DrawSprite(sprite, worldPos, width, height);
        }

        public void DrawSpriteTinted(Sprite sprite, Vector3 worldPos, int width, int height, EngineColor tint)
        {
            _worldSpriteRenderSystem.DrawSpriteTinted(sprite, worldPos, width, height, tint);
        }

        public void DrawSpriteBatchesInstanced()
        {
            _worldSpriteRenderSystem.DrawSpriteBatchesInstanced();
        }

        // rebuild sprite atlas
        public void RebuildSpriteAtlas()
        {
            _worldSpriteRenderSystem.RebuildSpriteAtlas();
        }

        private struct BatchedSprite
        {
            public Sprite Sprite;
            public Vector3 WorldPos;
            public int Width;
            public int Height;
            public EngineColor Tint;
            public bool UseTint;
        }

        public RenderTargetAdapter WorldTargetAdapter => _multiPassRenderTargetSystem.WorldTargetAdapter;

        public void BuildPersistentBackgroundBuffer(IReadOnlyList<BackgroundTileInstance> backgroundInstances)
        {
            // One static instance per background tile, tinted white. The batch is uploaded with
            // Build and the atlas id is read at call time.
            var batch = new GpuSpriteInstance[backgroundInstances.Count];
            for (int i = 0; i < backgroundInstances.Count; i++)
            {
                BackgroundTileInstance sprite = backgroundInstances[i];
                batch[i] = new GpuSpriteInstance
                {
                    Sprite = sprite.Sprite,
                    WorldPosition = sprite.WorldPosition,
                    Width = sprite.Width,
                    Height = sprite.Height,
                    Tint = EngineColor.White
                };
            }

            _backgroundPersistentBuffer.SetAtlasTexture(_spriteInstancingSystem.SpriteAtlasTextureId);
            _backgroundPersistentBuffer.Build(batch);
        }

        public void BuildPersistentStarBuffer()
        {
            // One dynamic slot per star pool entry, so a star's pool slot is also its GPU slot.
            _starPersistentBuffer.SetAtlasTexture(_spriteInstancingSystem.SpriteAtlasTextureId);
            _starPersistentBuffer.BuildDynamic(StarPool.Capacity);
        }

        public void DrawPersistentBackground()
        {
            _backgroundPersistentBuffer.Draw(_projection, _view);
        }

        public void DrawPersistentStars()
        {
            _starPersistentBuffer.Draw(_projection, _view);
        }

        public void DrawPersistentScenery()
        {
            _sceneryPersistentBuffer.Draw(_projection, _view);
        }

        public void RenderPostFxLayer()
        {
        }

        public void SynchronizePersistentStars()
        {
            // A full reset empties every star slot and discards this frame's dirty list. A star
            // reappears only once its slot is reported dirty again.
            if (StarGpuChangeTracker.ConsumeFullResetRequest())
            {
                _starPersistentBuffer.ClearDynamicSlots();
                _dirtyStarSlots.Clear();
                return;
            }

            StarGpuChangeTracker.ConsumeDirtySlots(_dirtyStarSlots);

            for (int i = 0; i < _dirtyStarSlots.Count; i++)
            {
                int starSlot = _dirtyStarSlots[i];
                // A slot is cleared when the star is inactive, not exposed, or hidden by fog. Only
                // a star that passes all three checks is written with its current sprite, position
                // and size.
                if (!StarPool.GetActive(starSlot) || !StarPool.IsExposed(starSlot))
                {
                    _starPersistentBuffer.ClearDynamicSlot(starSlot);
                    continue;
                }

                var starPosition = StarPool.GetPosition(starSlot);
                if (!IsStarVisible(starPosition.X, starPosition.Y))
                {
                    _starPersistentBuffer.ClearDynamicSlot(starSlot);
                    continue;
                }

                var instance = new GpuSpriteInstance
                {
                    Sprite = StarPool.GetSprite(starSlot),
                    WorldPosition = starPosition,
                    Width = StarPool.GetWidth(starSlot),
                    Height = StarPool.GetHeight(starSlot),
                    Tint = EngineColor.White
                };
                _starPersistentBuffer.UpdateDynamicSlot(starSlot, instance);
            }
        }

        private static float GetTerrainBounceOffset(float remainingTime)
        {
            // Once the timer reaches 0 there is no offset. Otherwise the offset is sin((1 - t /
            // 0.12) * pi) * 6. For example, t = 0.12 gives 0, t = 0.06 gives 6, and t = 0.03 gives
            // sin(0.75 pi) * 6 ≈ 4.24. The callers subtract this offset from y.
            if (remainingTime <= 0.0f)
            {
                return 0.0f;
            }

            return MathF.Sin((1.0f - remainingTime / 0.12f) * MathF.PI) * 6.0f;
        }

        public void SynchronizePersistentBots()
        {
            int activeCount = BotCollectorPool.Count;
            // With no active bots, a zero-length range is still uploaded so nothing from the
            // previous frame stays drawn.
            if (activeCount <= 0)
            {
                _botPersistentBuffer.UpdateDenseDynamicRange(_botRenderInstances, 0);
                return;
            }

            var fogMode = Settings.Current.FogOfWar.FogMode;
            bool hasFog = fogMode != FogOfWarMode.Disabled;
            for (int i = 0; i < activeCount; i++)
            {
                float botX = BotCollectorPool.X[i];
                float botY = BotCollectorPool.Y[i];
                float w = BotCollectorPool.Width[i];
                float h = BotCollectorPool.Height[i];
                bool isVisible = BotCollectorPool.Visible[i];
                float terrainBounceOffset = GetTerrainBounceOffset(BotCollectorPool.TerrainBounceTimer[i]);

                // The fog check runs only for bots already flagged visible and only when fog is
                // on. It applies the same mode rules as IsStarVisible.
                if (isVisible && hasFog)
                {
                    FogTileState fogStateAtBot = Core.FogOfWar.GetStateAtWorld(botX, botY);
                    isVisible = fogMode switch
                    {
                        FogOfWarMode.Enabled or FogOfWarMode.EnabledSelfHealing => fogStateAtBot == FogTileState.Visible,
                        FogOfWarMode.Shroud => fogStateAtBot != FogTileState.Unexplored,
                        _ => isVisible
                    };
                }

                BotCollector bot = BotCollectorPool.Instances[i];
                Sprite? frameSprite = null;
                // The animation frame comes from the pool's RenderFrameIndex. Any missing link in
                // the chain, or an index outside the frame array, leaves frameSprite null.
                if (bot?.Entity?.DirSprite32?.Frames != null)
                {
                    int frameIndex = BotCollectorPool.RenderFrameIndex[i];
                    if (frameIndex >= 0 && frameIndex < bot.Entity.DirSprite32.Frames.Length)
                    {
                        frameSprite = bot.Entity.DirSprite32.Frames[frameIndex];
                    }
                }

                // A hidden or unrenderable bot still fills its slot, with zero width and height
                // and no bounce. Slot i therefore always corresponds to pool index i in the dense
                // upload.
                if (!isVisible || frameSprite == null || w <= 0.0f || h <= 0.0f)
                {
                    _botRenderInstances[i] = new GpuSpriteInstance
                    {
                        Sprite = bot?.Entity?.DirSprite32?.Frames?[0],
                        WorldPosition = new Vector3(botX, botY, 0.0f),
                        Width = 0,
                        Height = 0,
                        Tint = EngineColor.White
                    };
                    continue;
                }

                // Subtracting the bounce offset moves the sprite toward smaller y, which is up on
                // screen under the top-left projection.
                _botRenderInstances[i] = new GpuSpriteInstance
                {
                    Sprite = frameSprite,
                    WorldPosition = new Vector3(botX, botY - terrainBounceOffset, 0.0f),
                    Width = (int)w,
                    Height = (int)h,
                    Tint = EngineColor.White
                };
            }

            // Uploads exactly activeCount records, in pool order, from index 0.
            _botPersistentBuffer.UpdateDenseDynamicRange(_botRenderInstances, activeCount);
        }

        public void SynchronizePersistentFriendlyBots()
        {
            // Same steps as SynchronizePersistentBots, but reading FriendlyBotCollectorPool and
            // filling the friendly buffer.
            int activeCount = FriendlyBotCollectorPool.Count;
            if (activeCount <= 0)
            {
                _friendlyBotPersistentBuffer.UpdateDenseDynamicRange(_friendlyBotRenderInstances, 0);
                return;
            }

            var fogMode = Settings.Current.FogOfWar.FogMode;
            bool hasFog = fogMode != FogOfWarMode.Disabled;
            for (int i = 0; i < activeCount; i++)
            {
                float botX = FriendlyBotCollectorPool.X[i];
                float botY = FriendlyBotCollectorPool.Y[i];
                float w = FriendlyBotCollectorPool.Width[i];
                float h = FriendlyBotCollectorPool.Height[i];
                bool isVisible = FriendlyBotCollectorPool.Visible[i];
                float terrainBounceOffset = GetTerrainBounceOffset(FriendlyBotCollectorPool.TerrainBounceTimer[i]);

                if (isVisible && hasFog)
                {
                    FogTileState fogStateAtBot = Core.FogOfWar.GetStateAtWorld(botX, botY);
                    isVisible = fogMode switch
                    {
                        FogOfWarMode.Enabled or FogOfWarMode.EnabledSelfHealing => fogStateAtBot == FogTileState.Visible,
                        FogOfWarMode.Shroud => fogStateAtBot != FogTileState.Unexplored,
                        _ => isVisible
                    };
                }

                FriendlyBotCollector bot = FriendlyBotCollectorPool.Instances[i];
                Sprite? frameSprite = null;
                if (bot?.Entity?.DirSprite32?.Frames != null)
                {
                    int frameIndex = FriendlyBotCollectorPool.RenderFrameIndex[i];
                    if (frameIndex >= 0 && frameIndex < bot.Entity.DirSprite32.Frames.Length)
                    {
                        frameSprite = bot.Entity.DirSprite32.Frames[frameIndex];
                    }
                }

                if (!isVisible || frameSprite == null || w <= 0.0f || h <= 0.0f)
                {
                    _friendlyBotRenderInstances[i] = new GpuSpriteInstance
                    {
                        Sprite = bot?.Entity?.DirSprite32?.Frames?[0],
                        WorldPosition = new Vector3(botX, botY, 0.0f),
                        Width = 0,
                        Height = 0,
                        Tint = EngineColor.White
                    };
                    continue;
                }

                _friendlyBotRenderInstances[i] = new GpuSpriteInstance
                {
                    Sprite = frameSprite,
                    WorldPosition = new Vector3(botX, botY - terrainBounceOffset, 0.0f),
                    Width = (int)w,
                    Height = (int)h,
                    Tint = EngineColor.White
                };
            }

            _friendlyBotPersistentBuffer.UpdateDenseDynamicRange(_friendlyBotRenderInstances, activeCount);
        }

        public void DrawPersistentBuildings()
        {
            _buildingPersistentBuffer.Draw(_projection, _view);
        }

        public void DrawPersistentWalls()
        {
            _wallPersistentBuffer.Draw(_projection, _view);
        }

        public void DrawPersistentStructures()
        {
            DrawPersistentWalls();
            DrawPersistentBuildings();
        }

        public void DrawPersistentBots()
        {
            _botPersistentBuffer.Draw(_projection, _view);
        }

        public void DrawPersistentFriendlyBots()
        {
            _friendlyBotPersistentBuffer.Draw(_projection, _view);
        }

        public void DrawBotLabels()
        {
            _botLabelPersistentBuffer.Draw(_projection, _view);
        }

        public void SynchronizeBotLabels()
        {
            // Labels are rebuilt from scratch every call: hostile first, then friendly. Their
            // order sets the glyph order in the upload.
            _botLabels.Clear();
            AppendHostileBotLabels();
            AppendFriendlyBotLabels();

            // Capacity is the total character count of all labels. For example, "H3" and "F12"
            // need 2 + 3 = 5 glyphs. Newlines are counted too but produce no glyph, so the count
            // is never too small.
            int requiredGlyphCapacity = 0;
            for (int i = 0; i < _botLabels.Count; i++)
            {
                requiredGlyphCapacity += _botLabels[i].Text.Length;
            }

            EnsurePersistentBotLabelCapacity(requiredGlyphCapacity);
            int glyphCount = 0;
            for (int i = 0; i < _botLabels.Count; i++)
            {
                AppendBotLabelGlyphs(_botLabels[i], ref glyphCount);
            }

            // Uploads only the glyphs written this call, so labels from the previous frame
            // disappear.
            _botLabelPersistentBuffer.UpdateDenseGpuRange(_botLabelGlyphInstances, glyphCount);
        }

        private void AppendHostileBotLabels()
        {
            FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
            // A label is added only for bots that IsBotHealthBarVisible accepts. Its text is "H"
            // followed by the pool index, drawn in yellow, 16 units above the health bar position.
            for (int i = 0; i < BotCollectorPool.Count; i++)
            {
                float worldX = BotCollectorPool.X[i];
                float worldY = BotCollectorPool.Y[i];
                float width = BotCollectorPool.Width[i];
                float height = BotCollectorPool.Height[i];

                if (!IsBotHealthBarVisible(worldX, worldY, width, height, fogMode))
                    continue;

                CalculateBotOverlayPosition(worldX, worldY, width, height, out float overlayX, out float overlayY);
                _botLabels.Add(new BotLabelInstance
                {
                    Text = $"H{i}",
                    WorldX = overlayX,
                    WorldY = overlayY - 16,
                    Color = new EngineColor(255, 255, 0, 255)
                });
            }
        }

        private void AppendFriendlyBotLabels()
        {
            FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
            // Matches the hostile labels, but for the friendly pool, with an "F" prefix and cyan
            // colour.
            for (int i = 0; i < FriendlyBotCollectorPool.Count; i++)
            {
                float worldX = FriendlyBotCollectorPool.X[i];
                float worldY = FriendlyBotCollectorPool.Y[i];
                float width = FriendlyBotCollectorPool.Width[i];
                float height = FriendlyBotCollectorPool.Height[i];

                if (!IsBotHealthBarVisible(worldX, worldY, width, height, fogMode))
                    continue;

                CalculateBotOverlayPosition(worldX, worldY, width, height, out float overlayX, out float overlayY);
                _botLabels.Add(new BotLabelInstance
                {
                    Text = $"F{i}",
                    WorldX = overlayX,
                    WorldY = overlayY - 16,
                    Color = new EngineColor(0, 255, 255, 255)
                });
            }
        }

        private static void CalculateBotOverlayPosition(
            float worldX,
            float worldY,
            float width,
            float height,
            out float overlayX,
            out float overlayY)
        {
            // X: bot center - half bar width
            overlayX = worldX + width * 0.5f - BAR_WIDTH * 0.5f;
            
            // Y: bot top - offset - bar height
            float botTopY = worldY;
            // Centres a bar of width BAR_WIDTH over the bot and places it above the bot's top
            // edge. For a bot at (100, 200) that is 32 wide: x = 100 + 16 - 10 = 106 and y = 200 -
            // 4 - 2 = 194.
            overlayY = botTopY - VERTICAL_OFFSET - BAR_HEIGHT;
        }

        public void BuildPersistentTerrainChunkStorage(TerrainSystem terrain)
        {
            // A null terrain is rejected before any chunk counts are read. Chunk storage is sized
            // from RenderChunksX by RenderChunksY.
            if (terrain == null)
                throw new ArgumentNullException(nameof(terrain));

            _terrainInstancingSystem.InitializeChunkStorage(terrain.RenderChunksX, terrain.RenderChunksY);
        }

        private void EnsurePersistentHealthBarCapacity(int requiredCapacity)
        {
            // Raises the requirement to at least 1, then grows both the GPU buffer and the staging
            // array. Neither is ever shrunk.
            requiredCapacity = System.Math.Max(1, requiredCapacity);
            _healthBarPersistentBuffer.EnsureDynamicCapacity(requiredCapacity);
            if (_healthBarInstances.Length < requiredCapacity)
            {
                Array.Resize(ref _healthBarInstances, requiredCapacity);
            }
        }

        private void EnsurePersistentBotLabelCapacity(int requiredCapacity)
        {
            requiredCapacity = System.Math.Max(1, requiredCapacity);
            // After a true result the font atlas is assigned again, because that is the case in
            // which the code treats the buffer as rebuilt.
            bool rebuilt = _botLabelPersistentBuffer.EnsureDynamicCapacity(requiredCapacity);
            if (_botLabelGlyphInstances.Length < requiredCapacity)
            {
                Array.Resize(ref _botLabelGlyphInstances, requiredCapacity);
            }

            if (rebuilt)
            {
                _botLabelPersistentBuffer.SetAtlasTexture(_textRenderingSystem.GetFontTextureId());
            }
        }

        private void AppendBotLabelGlyph(ref int glyphCount, char character, float worldX, float worldY, EngineColor color)
        {
            // UVs come from TextRenderingSystem's glyph lookup for the character. Colour bytes are
            // divided by 255, so 255 becomes 1.0 for the shader.
            TextRenderingSystem.GetGlyphUV(character, out float u0, out float v0, out float u1, out float v1);
            _botLabelGlyphInstances[glyphCount++] = new SpriteInstanceGpu
            {
                WorldX = worldX,
                WorldY = worldY,
                // 20x20 glyphs for prominent bot labels
                Width = BOT_LABEL_GLYPH_SIZE,
                Height = BOT_LABEL_GLYPH_SIZE,
                ColorR = color.R / 255.0f,
                ColorG = color.G / 255.0f,
                ColorB = color.B / 255.0f,
                ColorA = color.A / 255.0f,
                U0 = u0,
                V0 = v0,
                U1 = u1,
                V1 = v1
            };
        }

        private void AppendBotLabelGlyphs(BotLabelInstance label, ref int glyphCount)
        {
            // Position for each glyph - 8px advance between characters
            float glyphX = label.WorldX;
            // Glyph positions are cut to whole numbers when appended, so each glyph sits on an
            // integer position. For example, x 106.7 becomes 106.
            float glyphY = label.WorldY;
            
            // Iterate through each character in the label text and create a glyph
            for (int charIndex = 0; charIndex < label.Text.Length; charIndex++)
            {
                // Each character advances x by BOT_LABEL_GLYPH_ADVANCE. For "H12" at x 106 the
                // glyphs sit at 106, 114 and 122.
                char character = label.Text[charIndex];
                if (character == '\n')
                {
                    // Move to next line
                    glyphX = label.WorldX;
                    // A newline returns x to the label's start and moves y down by one glyph
                    // height. It writes no glyph.
                    glyphY += BOT_LABEL_GLYPH_SIZE;
                    continue;
                }
                
                // Render the character as a properly scaled glyph - 20x20 pixels for visibility
                AppendBotLabelGlyph(ref glyphCount, character, (int)glyphX, (int)glyphY, label.Color);
                
                // Advance X position by 8px
                glyphX += BOT_LABEL_GLYPH_ADVANCE;
            }
        }

        private bool IsBotHealthBarVisible(float worldX, float worldY, float width, float height, FogOfWarMode fogMode)
        {
            // The camera check comes first, so bots off screen skip the fog lookup.
            if (!IsVisible(worldX, worldY, worldX + width, worldY + height))
            {
                return false;
            }

            if (fogMode == FogOfWarMode.Disabled)
            {
                return true;
            }

            // Fog is looked up at the bot's top-left corner, not at its centre.
            FogTileState fogStateAtBot = Core.FogOfWar.GetStateAtWorld(worldX, worldY);
            if (fogMode == FogOfWarMode.Enabled || fogMode == FogOfWarMode.EnabledSelfHealing)
            {
                return fogStateAtBot == FogTileState.Visible;
            }

            // Reached for Shroud and any other remaining mode. Shroud hides only unexplored tiles,
            // and every other mode shows the bar.
            return fogMode != FogOfWarMode.Shroud || fogStateAtBot != FogTileState.Unexplored;
        }

        private void AppendHostileBotHealthBars(ref int instanceCount, FogOfWarMode fogMode)
        {
            for (int i = 0; i < BotCollectorPool.Count; i++)
            {
                float bh = BotCollectorPool.Health[i];
                float bhMax = BotCollectorPool.MaxHealth[i];
                // Skips dead bots, invalid maximums, and bots at or above full health. Bars
                // therefore appear only for damaged bots.
                if (bh <= 0f || bhMax <= 0f || bh >= bhMax)
                {
                    continue;
                }

                float worldX = BotCollectorPool.X[i];
                float worldY = BotCollectorPool.Y[i];
                float width = BotCollectorPool.Width[i];
                float height = BotCollectorPool.Height[i];
                if (!IsBotHealthBarVisible(worldX, worldY, width, height, fogMode))
                {
                    continue;
                }

                // Bar width is proportional to health, never below 1. For example, 30 / 120 gives
                // 20 * 0.25 = 5, and 1 / 1000 gives 0.02, which is raised to 1.
                float barW = System.Math.Max(1f, BAR_WIDTH * System.Math.Clamp(bh / bhMax, 0f, 1f));
                float barX = worldX + width * 0.5f - 10f;
                float barY = worldY - 4f - 2f;
                AppendHealthBarInstance(ref instanceCount, barX, barY, barW);
            }
        }

        private void AppendFriendlyBotHealthBars(ref int instanceCount, FogOfWarMode fogMode)
        {
            for (int i = 0; i < FriendlyBotCollectorPool.Count; i++)
            {
                // Same rules as the hostile bars, applied to the friendly pool.
                float fh = FriendlyBotCollectorPool.Health[i];
                float fhMax = FriendlyBotCollectorPool.MaxHealth[i];
                if (fh <= 0f || fhMax <= 0f || fh >= fhMax)
                {
                    continue;
                }

                float worldX = FriendlyBotCollectorPool.X[i];
                float worldY = FriendlyBotCollectorPool.Y[i];
                float width = FriendlyBotCollectorPool.Width[i];
                float height = FriendlyBotCollectorPool.Height[i];
                if (!IsBotHealthBarVisible(worldX, worldY, width, height, fogMode))
                {
                    continue;
                }

                float barW = System.Math.Max(1f, BAR_WIDTH * System.Math.Clamp(fh / fhMax, 0f, 1f));
                float barX = worldX + width * 0.5f - 10f;
                float barY = worldY - 4f - 2f;
                AppendHealthBarInstance(ref instanceCount, barX, barY, barW);
            }
        }

        private void AppendPlayerHealthBar(ref int instanceCount)
        {
            Player? player = Core.Player1;
            // No bar for a missing or dead player, or at full health. HP is cast to float before
            // dividing, so 45 / 60 gives 15 rather than 0.
            if (player == null || player.HP <= 0 || player.MaxHP <= 0 || player.HP >= player.MaxHP)
            {
                return;
            }

            float worldX = player.WorldPosition.X;
            float worldY = player.WorldPosition.Y;
            float width = player.Width;
            float height = player.Height;
            // The player bar checks only the camera rectangle, with no fog lookup.
            if (!IsVisible(worldX, worldY, worldX + width, worldY + height))
            {
                return;
            }

            float barW = System.Math.Max(1f, BAR_WIDTH * System.Math.Clamp((float)player.HP / player.MaxHP, 0f, 1f));
            float barX = worldX + width * 0.5f - 10f;
            float barY = worldY - 4f - 2f;
            AppendHealthBarInstance(ref instanceCount, barX, barY, barW);
        }

        private void AppendBuildingHealthBars(ref int instanceCount)
        {
            // Every live building on screen gets a bar whatever its health, and the bar is always
            // the full 20 units wide.
            for (int i = 0; i < Core.BuildingsList.Count; i++)
            {
                Building b = Core.BuildingsList[i];
                if (b == null || b.IsDestroyed) continue;

                float worldX = b.WorldPosition.X;
                float worldY = b.WorldPosition.Y;
                float width = b.Width;
                float height = b.Height;
                if (!IsVisible(worldX, worldY, worldX + width, worldY + height))
                {
                    continue;
                }

                float barW = System.Math.Max(1f, BAR_WIDTH);
                float barX = worldX + width * 0.5f - 10f;
                float barY = worldY - 4f - 2f;
                AppendHealthBarInstance(ref instanceCount, barX, barY, barW);
            }
        }

        private void AppendWallHealthBars(ref int instanceCount)
        {
            // Walls follow the same rule as buildings: a full-width bar for every live wall inside
            // the camera rectangle.
            for (int i = 0; i < Core.WallsList.Count; i++)
            {
                Wall? w = Core.WallsList[i];
                if (w == null || w.IsDestroyed) continue;

                float worldX = w.WorldPosition.X;
                float worldY = w.WorldPosition.Y;
                float width = w.Width;
                float height = w.Height;
                if (!IsVisible(worldX, worldY, worldX + width, worldY + height))
                {
                    continue;
                }

                float barW = System.Math.Max(1f, BAR_WIDTH);
                float barX = worldX + width * 0.5f - 10f;
                float barY = worldY - 4f - 2f;
                AppendHealthBarInstance(ref instanceCount, barX, barY, barW);
            }
        }

        private void AppendHealthBarInstance(ref int instanceCount, float worldX, float worldY, float width)
        {
            // Each bar is solid red, BAR_HEIGHT tall, and covers the full 0..1 UV range of the
            // white atlas texture.
            _healthBarInstances[instanceCount++] = new SpriteInstanceGpu
            {
                WorldX = worldX,
                WorldY = worldY,
                Width = width,
                Height = BAR_HEIGHT,
                ColorR = 1.0f,
                ColorG = 0.0f,
                ColorB = 0.0f,
                ColorA = 1.0f,
                U0 = 0.0f,
                V0 = 0.0f,
                U1 = 1.0f,
                V1 = 1.0f,
            };
        }

        public void SynchronizePersistentHealthBars()
        {
            // Each source adds at most one bar per entity, and the player adds at most one. Sizing
            // to this sum means instanceCount can never pass the array length.
            int requiredCapacity = BotCollectorPool.Count
                                 + FriendlyBotCollectorPool.Count
                                 + Core.BuildingsList.Count
                                 + Core.WallsList.Count
                                 + 1;
            EnsurePersistentHealthBarCapacity(requiredCapacity);

            int instanceCount = 0;
            FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
            // Append order sets draw order inside the buffer: hostile bots, friendly bots, the
            // player, buildings, then walls.
            AppendHostileBotHealthBars(ref instanceCount, fogMode);
            AppendFriendlyBotHealthBars(ref instanceCount, fogMode);

            AppendPlayerHealthBar(ref instanceCount);
            AppendBuildingHealthBars(ref instanceCount);
            AppendWallHealthBars(ref instanceCount);

            // Uploads only the bars written this call, so bars of entities that healed or left the
            // screen vanish.
            _healthBarPersistentBuffer.UpdateDenseGpuRange(_healthBarInstances, instanceCount);
        }

        public void DrawPersistentHealthBars()
        {
            _healthBarPersistentBuffer.Draw(_projection, _view);
        }

        /// <summary>
        /// Text and world position of one overlay label, with the colour applied to every glyph of
        /// that label.
        /// </summary>
        private struct BotLabelInstance
        {
            public string Text;
            public float WorldX;
            public float WorldY;
            public EngineColor Color;
        }

        /// <summary>
        /// Twelve consecutive floats, 48 bytes, in the same order and size as the attributes set on
        /// _spriteInstanceVao: position, size, RGBA colour in 0..1, and the UV rectangle.
        /// </summary>
        public struct SpriteInstanceGpu
        {
            public float WorldX;
            public float WorldY;
            public float Width;
            public float Height;
            public float ColorR;
            public float ColorG;
            public float ColorB;
            public float ColorA;
            public float U0;
            public float V0;
            public float U1;
            public float V1;
        }
    }
}
