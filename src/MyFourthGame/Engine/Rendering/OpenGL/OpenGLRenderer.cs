/*
 * Renders the game through OpenGL 4: this class owns the shader handles, a shared unit-quad vertex
 * buffer and a set of helper systems, and offers build, synchronize and draw calls for each layer.
 * InitializeGL must run first, because it reads every shader location, creates the quad and
 * instanced vertex arrays, and wires each subsystem and persistent instance buffer to them. Each
 * frame, BeginFrame refreshes the projection and view matrices. Synchronize methods then copy
 * changed game state into persistent GPU instance buffers, and Draw methods render those buffers
 * with the shared _projection and _view arrays. World, fog and minimap passes draw into offscreen
 * targets, and the post-FX pass combines the world and fog targets on screen, while handle-keyed
 * dictionaries hold HUD and world batches that callers create, update, draw and remove.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL4;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using EngineVector3 = MyFourthGame.Engine.Math.Vector3;

namespace MyFourthGame.Engine.Rendering.OpenGL
{
	/// <summary>
	/// Implements IRenderer. Most loose drawing calls forward to a subsystem, while the persistent
	/// instance buffers, their CPU-side mirrors and the visibility rules for bots, stars and
	/// overlays live in this class. Every member that issues GL calls needs the context current on
	/// the calling thread.
	/// </summary>
	public class OpenGLRenderer : IRenderer, IDisposable

	{
		/// <summary>
		/// Filled from GL.GetString in InitializeGL. They stay empty until then and read "Unknown"
		/// when the driver returns null.
		/// </summary>
		public string GraphicsOpenGLVersion { get; private set; } = "";
		public string GraphicsVendor { get; private set; } = "";
		public string GraphicsRenderer { get; private set; } = "";
		public string GraphicsShadingLanguageVersion { get; private set; } = "";
		/// <summary>
		/// Backbuffer size in pixels, fixed at construction. It sets the viewport, the screen
		/// orthographic projection, the clear size for render targets and the camera culling
		/// rectangle in IsVisible.
		/// </summary>
		private readonly int _width;
		private readonly int _height;
		private readonly Cameras.Camera _camera;
		/// <summary>
		/// Uniform locations of _screenProgram, copied from the shader system in InitializeGL. They
		/// stay 0 until then.
		/// </summary>
		private int _uColorLocation;
		private int _uTextureLocation;
		private int _uUseTextureLocation;
		private int _uRectLocation;
		private int _uUVRectLocation;
		
		/// <summary>
		/// Compiles every program in InitializeGL. All program and location fields of this class
		/// are copies of its handles.
		/// </summary>
		public global::Engine.Rendering.ShaderSystem _shaderSystem = new global::Engine.Rendering.ShaderSystem();
		public TextureSystem       _textureSystem = new TextureSystem();
		public SpriteBatchSystem   _spriteBatchSystem   = new SpriteBatchSystem();
		public RenderTargetSystem  _renderTargetSystem  = new RenderTargetSystem();
		public TerrainInstancingSystem _terrainInstancingSystem = new TerrainInstancingSystem();
		
		// sub systems
		public MinimapInstancingSystem _minimapInstancingSystem = new MinimapInstancingSystem();
		public TextRenderingSystem       _textRenderingSystem       = new TextRenderingSystem();
		public PrimitiveRenderSystem     _primitiveRenderSystem     = new PrimitiveRenderSystem();
		
		public FogRenderSystem           _fogRenderSystem           = new FogRenderSystem();
		public RendererMatrixHelpers     _matrixHelpers             = new RendererMatrixHelpers();
		public RenderTargetStateSystem   _renderTargetStateSystem   = new RenderTargetStateSystem();
		public ScreenQuadRenderSystem    _screenQuadRenderSystem    = new ScreenQuadRenderSystem();
		public WorldSpriteRenderSystem   _worldSpriteRenderSystem   = new WorldSpriteRenderSystem();
		/// <summary>
		/// Created in the constructor with the backbuffer size. It owns the world, fog and minimap
		/// render targets that the pass methods bind.
		/// </summary>
		public MultiPassRenderTargetSystem _multiPassRenderTargetSystem;
        
		/// <summary>
		/// 4x4 matrices stored as flat float arrays, with translation at indices 12 and 13 (see
		/// MinimapBuildModelRect). The helpers fill them in place, and InitializeGL hands them to
		/// subsystems. BeginFrame rewrites _view each frame and passes it to the terrain system
		/// again.
		/// </summary>
		private float[] _projection = new float[16];
		private float[] _view       = new float[16];
		private float[] _model      = new float[16];
		
		// Terrain Instancing
		public bool UseTerrainInstancing = true;
		
		// Instanced Sprites
		public SpriteInstancingSystem _spriteInstancingSystem;
		/// <summary>
		/// UI program handles, copied from the shader system in InitializeGL.
		/// </summary>
		private uint _uiProgram;
		private int _uiRectLocation;
		private int _uiUVRectLocation;
		private int _uiColorLocation;
		private int _uiUseTextureLocation;

		/// <summary>
		/// _screenVao/_screenVbo hold one unit quad (six vertices, two triangles, positions and UVs
		/// 0..1). Nearly every draw path here reuses _screenVbo as its base geometry and sizes the
		/// quad with a model matrix or per-instance width and height.
		/// </summary>
		private uint _screenVao;
		private uint _screenVbo;
		private uint _screenProgram;
		private uint _screenInstancedProgram;
		private int  _screenInstancedProjectionLoc;
		private int  _screenInstancedViewLoc;
		private int  _screenInstancedTextureLoc;
		private uint _postFxProgram;
		private int _postFxWorldTextureLoc;
		private int _postFxBrightnessLoc;
		/// <summary>
		/// Minimap matrices. BeginMinimapPass rebuilds them from the minimap target size each time
		/// it runs.
		/// </summary>
		private float[] _minimapProjection = new float[16];
		private float[] _minimapView = new float[16];
		private int _uProjectionLocation;
		private int _uViewLocation;
		private int _uModelLocation;

		/// <summary>
		/// Plain white texture. Untextured primitives, health bars, construction-area bands and
		/// primitive batches sample it with full UVs, so the instance color becomes the drawn
		/// color.
		/// </summary>
		public uint _whiteTextureId;
		private Sprite _fontSprite;
		
		// Instanced sprite rendering
		private uint _spriteInstanceVbo;
		/// <summary>
		/// This VAO pairs the unit quad from _screenVbo (attributes 0 and 1) with per-instance
		/// attributes 2–5 read from _spriteInstanceVbo. Both are handed to _worldSpriteRenderSystem
		/// for its instanced draws.
		/// </summary>
		private uint _spriteInstanceVao;
		
		// Instanced minimap rendering
		private uint _minimapInstanceVao;
		private uint _minimapInstanceVbo;
		private uint _minimapInstancedProgram;
		private int  _minimapInstancedProjectionLoc;
		private int  _minimapInstancedViewLoc;
		private int  _minimapInstancedTextureLoc;
		
		// minimap quad render
		
		private uint _minimapQuadVao;
		/// <summary>
		/// A separate unit quad used only by DrawMinimapQuad to place the minimap texture on
		/// screen.
		/// </summary>
		private uint _minimapQuadVbo;
		
		/// <summary>
		/// 12 floats × 4 bytes. It must match both the field order of SpriteInstanceGpu and the
		/// attribute offsets 0, 8, 16 and 32 set in InitializeGL; changing one without the others
		/// misreads every instance.
		/// </summary>
		public const int SpriteInstanceStride = 48; // vec2 pos (8), vec2 size (8), vec4 color (16), vec4 uv (16)
		
		/// <summary>
		/// One persistent instance buffer per layer. InitializeGL initializes each against the
		/// instanced screen program and _screenVbo with texture 0, and the matching Build method
		/// later sets its atlas and contents.
		/// </summary>
		private readonly PersistentSpriteBuffer _backgroundPersistentBuffer = new PersistentSpriteBuffer();
		private readonly PersistentSpriteBuffer _starPersistentBuffer = new PersistentSpriteBuffer();
		private readonly PersistentSpriteBuffer _buildingPersistentBuffer = new PersistentSpriteBuffer();
		private readonly PersistentSpriteBuffer _wallPersistentBuffer = new PersistentSpriteBuffer();
		private readonly PersistentSpriteBuffer _sceneryPersistentBuffer = new PersistentSpriteBuffer();
		private readonly PersistentSpriteBuffer _botPersistentBuffer = new PersistentSpriteBuffer();
		private readonly PersistentSpriteBuffer _friendlyBotPersistentBuffer = new PersistentSpriteBuffer();
		private readonly PersistentSpriteBuffer _constructionAreaPersistentBuffer = new PersistentSpriteBuffer();
		/// <summary>
		/// CPU mirror and cache keys for the construction area. SynchronizeConstructionArea
		/// rebuilds only when the dirty flag is set or when its filter arguments differ from the
		/// previous call.
		/// </summary>
		private SpriteInstanceGpu[] _constructionAreaInstances = Array.Empty<SpriteInstanceGpu>();
		private bool _constructionAreaDirty = true;
		private bool _constructionAreaPowerProblemsOnly;
		private int _constructionAreaExcludedStructureId = -1;
		private bool _constructionAreaBufferBuilt;
		/// <summary>
		/// Each merged band is drawn at alpha 8/255, about 3%. Overlapping ranges inside a row are
		/// merged into one rectangle and rows never overlap, so the tint stays even where
		/// structures sit close together.
		/// </summary>
		private static readonly EngineColor ConstructionAreaColor = new EngineColor(0, 220, 255, 8);
		private readonly PersistentSpriteBuffer _healthBarPersistentBuffer = new PersistentSpriteBuffer();
		private readonly PersistentSpriteBuffer _botLabelPersistentBuffer = new PersistentSpriteBuffer();
		/// <summary>
		/// Handle dictionaries for caller-owned batches. Ids start at 1 and only grow, so a removed
		/// handle is not handed out again by the same counter.
		/// </summary>
		private readonly Dictionary<int, PersistentPrimitiveBatch> _persistentHudPrimitiveBatches = new();
		private int _nextPersistentHudPrimitiveBatchId = 1;
		private readonly Dictionary<int, PersistentTextBatch> _persistentHudTextBatches = new();
		private int _nextPersistentHudTextBatchId = 1;
		private readonly Dictionary<int, PersistentSpriteBuffer> _persistentHudSpriteBatches = new();
		private int _nextPersistentHudSpriteBatchId = 1;
		private readonly Dictionary<int, PersistentPrimitiveBatch> _persistentWorldPrimitiveBatches = new();
		private int _nextPersistentWorldPrimitiveBatchId = 1;
		private readonly Dictionary<int, PersistentWorldLineBuffer> _persistentWorldLineBatches = new();
		private int _nextPersistentWorldLineBatchId = 1;
		/// <summary>
		/// Identity view matrix used by the HUD batch draws, so they render in screen pixels with
		/// _projection whatever the camera is doing.
		/// </summary>
		private readonly float[] _persistentHudIdentityView = new float[16];
		/// <summary>
		/// Indexed by pool slot: element N always describes BotCollectorPool slot N. The persistent
		/// bot buffer is built with the same 50000 capacity.
		/// </summary>
		private readonly GpuSpriteInstance[] _botRenderInstances = new GpuSpriteInstance[50000];
		/// <summary>
		/// Snapshot of each slot's last fog-visible appearance. A bot that slips into fog fades out
		/// here at that position.
		/// </summary>
		private readonly GpuSpriteInstance[] _botLastVisibleRenderInstances = new GpuSpriteInstance[50000];
		/// <summary>
		/// The bot object that last used each slot. When the pool hands a slot to a different
		/// object, its fade state and snapshot are reset so an old bot does not fade out in a new
		/// bot's place.
		/// </summary>
		private readonly MyFourthGame.Game.GameObjects.BotCollector[] _botFadeOwners = new MyFourthGame.Game.GameObjects.BotCollector[50000];
		/// <summary>
		/// Per-slot fade alpha in 0..255: 255 while visible, lowered each frame in fog, and written
		/// into the tint's alpha byte.
		/// </summary>
		private readonly float[] _botFogFadeAlpha = new float[50000];
		/// <summary>
		/// Stopwatch timestamp of the previous bot sync. 0 means there was no previous frame, so
		/// the next fade step is zero.
		/// </summary>
		private long _botFogFadeTimestamp;
		private readonly GpuSpriteInstance[] _friendlyBotRenderInstances = new GpuSpriteInstance[50000];
		
		/// <summary>
		/// CPU staging arrays for health bars and bot-label glyphs. The Build methods size them,
		/// and the Ensure*Capacity helpers grow them to exactly the required length.
		/// </summary>
		private SpriteInstanceGpu[] _healthBarInstances = Array.Empty<SpriteInstanceGpu>();
		private SpriteInstanceGpu[] _botLabelGlyphInstances = Array.Empty<SpriteInstanceGpu>();
		/// <summary>
		/// Scratch lists that the change trackers refill each sync. They are reused across calls,
		/// so each sync clears and refills them instead of allocating new ones.
		/// </summary>
		private readonly List<int> _dirtyStarSlots          = new();
		private readonly List<int> _dirtyBuildings          = new();
		private readonly List<int> _dirtyWalls              = new();
		/// <summary>
		/// Rebuilt from scratch on every SynchronizeBotLabels call.
		/// </summary>
		private readonly List<BotLabelInstance> _botLabels  = new();
		private const bool AlwaysShowStructureHealthBars = true;
		/// <summary>
		/// Bars are 20 × 2 px. overlayY = worldY − 4 − 2, so a bar's top sits 6 px above the sprite
		/// and its bottom 4 px above. BAR_WIDTH is also used as the glyph quad size and line height
		/// for text.
		/// </summary>
		private const float BAR_WIDTH = 20f;
		private const float BAR_HEIGHT = 2f;
		private const float VERTICAL_OFFSET = 4f;
		private const float CONSTRUCTION_AREA_THICKNESS = 3f;
		/// <summary>
		/// Band height for the construction area is the fill radius divided by this, e.g. 96 / 12 =
		/// 8 px per band.
		/// </summary>
		private const int CONSTRUCTION_AREA_CORNER_SEGMENTS = 12;
		private const int BOT_LABEL_GLYPH_SIZE = 20;
		/// <summary>
		/// Each character moves the cursor 8 px while its quad is 20 px wide, so neighbouring glyph
		/// quads overlap. MAX_GLYPHS_PER_BOT_LABEL only sizes the initial label buffer.
		/// </summary>
		private const int BOT_LABEL_GLYPH_ADVANCE = 8;
		private const int MAX_GLYPHS_PER_BOT_LABEL = 12;
		/// <summary>
		/// A fully visible bot (alpha 255) that enters fog reaches alpha 0 after this many seconds
		/// of frame time.
		/// </summary>
		private const float BOT_FOG_FADE_SECONDS = 0.4f;
		private const float DEFAULT_STRUCTURE_HEALTH = 100f;
		private const float DEFAULT_STRUCTURE_MAX_HEALTH = 100f;
		public long TempDebugFogBindTicks { get; private set; }
		public long TempDebugFogStateTicks { get; private set; }
		public long TempDebugFogClearTicks { get; private set; }
		public long TempDebugFogShaderTicks { get; private set; }
		public long TempDebugFogDrawTicks { get; private set; }
		public long TempDebugFogRestoreTicks { get; private set; }
		public long TempDebugFogQueryTicks => _fogRenderSystem.TempDebugFogQueryTicks;
		public long TempDebugFogTargetSwitchTicks => _fogRenderSystem.TempDebugFogTargetSwitchTicks;
		public long TempDebugFogSetupTicks => _fogRenderSystem.TempDebugFogSetupTicks;
		public long TempDebugFogSubmitTicks => _fogRenderSystem.TempDebugFogSubmitTicks;
		public long TempDebugFogDrawRestoreTicks => _fogRenderSystem.TempDebugFogDrawRestoreTicks;
		
		
		private struct BatchedSprite
		{
			public Sprite Sprite;
			public EngineVector3 WorldPos;       
			public int Width;
			public int Height;
			public EngineColor Tint;
			public bool UseTint;
		}
		
		/// <summary>
		/// One overlay label. WorldX/WorldY is the top-left of its first glyph in world pixels.
		/// </summary>
		private struct BotLabelInstance
		{
			public string Text;
			public float WorldX;
			public float WorldY;
			public EngineColor Color;
		}
		
		/// <summary>
		/// GPU layout of one instance, 48 bytes: position at byte 0, size at 8, RGBA at 16 and UV
		/// rect at 32. Colors are 0..1 floats, and a UV rect of (0,0,1,1) samples the whole bound
		/// texture.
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

		/// <summary>
		/// Pairs a dynamic GPU buffer with a CPU array that is at least as long. Dispose releases
		/// the GPU side and drops the array, so a disposed batch holds no instances.
		/// </summary>
		private sealed class PersistentPrimitiveBatch : IDisposable
		{
		    public readonly PersistentSpriteBuffer Buffer = new PersistentSpriteBuffer();
		    public SpriteInstanceGpu[] Instances = Array.Empty<SpriteInstanceGpu>();
		    public void Dispose()
		    {
		        Buffer.Dispose();
		        Instances = Array.Empty<SpriteInstanceGpu>();
		    }
		}

		/// <summary>
		/// Same shape as PersistentPrimitiveBatch, but its buffer samples the font atlas and each
		/// instance is one glyph.
		/// </summary>
		private sealed class PersistentTextBatch : IDisposable
		{
		    public readonly PersistentSpriteBuffer Buffer = new PersistentSpriteBuffer();
		    public SpriteInstanceGpu[] Instances = Array.Empty<SpriteInstanceGpu>();
		    public void Dispose()
		    {
		        Buffer.Dispose();
		        Instances = Array.Empty<SpriteInstanceGpu>();
		    }
		}
		
		/// <summary>
		/// Stores the size and camera and creates the two subsystems that need constructor
		/// arguments. This renderer's own GL objects are created later in InitializeGL.
		/// </summary>
		public OpenGLRenderer(int width, int height, Cameras.Camera camera)
		{
		    _width  = width;
		    _height = height;
		    _camera = camera;
		    _spriteInstancingSystem = new SpriteInstancingSystem(_textureSystem);
		    _multiPassRenderTargetSystem = new MultiPassRenderTargetSystem(_width, _height);
		}
		
		/// <summary>
		/// The order matters. Shaders compile first because every later step reads handles from
		/// _shaderSystem. _screenVbo must exist before the persistent buffers and instanced VAO
		/// refer to it. The white texture and font sprite must exist before the subsystems that
		/// take them are wired.
		/// </summary>
		public void InitializeGL()
		{
		    GraphicsOpenGLVersion = GL.GetString(StringName.Version) ?? "Unknown";
		    GraphicsVendor = GL.GetString(StringName.Vendor) ?? "Unknown";
		    GraphicsRenderer = GL.GetString(StringName.Renderer) ?? "Unknown";
		    GraphicsShadingLanguageVersion = GL.GetString(StringName.ShadingLanguageVersion) ?? "Unknown";

		    Console.WriteLine("[GraphicsCard] Initializing...");
		    Console.WriteLine("[GraphicsCard] OpenGL Context Version: " + GraphicsOpenGLVersion);
		    Console.WriteLine("[GraphicsCard] GL Vendor: " + GraphicsVendor);
		    Console.WriteLine("[GraphicsCard] GL Renderer: " + GraphicsRenderer);
		    Console.WriteLine("[GraphicsCard] GL SL Version: " + GraphicsShadingLanguageVersion);
		    // Standard alpha blending (source × alpha + destination × (1 − alpha)). Every
		    // translucent layer, including faded bots and construction bands, relies on it.
		    GL.Viewport(0, 0, _width, _height);
		    GL.Enable(EnableCap.Blend);
		    GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
		
		    // Must come first: every program handle and uniform location read below comes from the
		    // compiled shaders.
		    _shaderSystem.InitializeShaders();
		    _screenProgram = _shaderSystem.ScreenProgram;
		    _uiProgram = _shaderSystem.UiProgram;
		    _screenInstancedProgram = _shaderSystem.ScreenInstancedProgram;
		    _minimapInstancedProgram = _shaderSystem.MinimapInstancedProgram;
		    _postFxProgram = _shaderSystem.PostFxProgram;
		    _postFxWorldTextureLoc = _shaderSystem.PostFxWorldTexture;
		    _postFxBrightnessLoc = _shaderSystem.PostFxBrightness;
		    
		    _terrainInstancingSystem.SetShaderSystem(_shaderSystem);
		    _terrainInstancingSystem.SetShaderHandles(
		        _shaderSystem.TerrainInstancedProgram,
		        _shaderSystem.TerrainInstancedProjection,
		        _shaderSystem.TerrainInstancedView,
		        _shaderSystem.TerrainInstancedTexture
		    );

		    _minimapInstancingSystem.SetShaderSystem(_shaderSystem);
		    _minimapInstancingSystem.SetShaderHandles(_minimapInstancedProgram, _shaderSystem.MinimapInstancedProjection, _shaderSystem.MinimapInstancedView,
		        _shaderSystem.MinimapInstancedTexture);
		    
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
		    _uiUseTextureLocation= _shaderSystem.UiUseTexture;
		    
		    _screenInstancedProjectionLoc = _shaderSystem.ScreenInstancedProjection;
		    _screenInstancedViewLoc = _shaderSystem.ScreenInstancedView;
		    _screenInstancedTextureLoc = _shaderSystem.ScreenInstancedTexture;
		    _minimapInstancedProjectionLoc = _shaderSystem.MinimapInstancedProjection;
		    _minimapInstancedViewLoc = _shaderSystem.MinimapInstancedView;
		    _minimapInstancedTextureLoc = _shaderSystem.MinimapInstancedTexture;

		    _fogRenderSystem.SetHelpers(_matrixHelpers.BuildModelRect);

		    // Points the screen program's sampler at texture unit 0, the unit the subsystems bind
		    // sprite textures to.
		    GL.UseProgram(_screenProgram);
		    GL.Uniform1(_uTextureLocation, 0);
		
		    // Uses bottom = _height and top = 0, so y grows downward and the screen pipeline works
		    // in plain pixel coordinates with (0,0) at the top-left.
		    _matrixHelpers.BuildOrthographicProjection(_projection, 0, _width, _height, 0);
		    _shaderSystem.UploadMatrix4(_uProjectionLocation, _projection);
		
		    // Starts from the camera view. The minimap setup further down overwrites _view with
		    // identity, and BeginFrame recomputes it before world drawing.
		    _matrixHelpers.UpdateViewMatrixFromCamera(_view, _camera);
		    _shaderSystem.UploadMatrix4(_uViewLocation, _view);
		    _terrainInstancingSystem.SetMatrices(_projection, _view);
		
		    _screenVao = (uint)GL.GenVertexArray();
		    GL.BindVertexArray((int)_screenVao);
		
		    _screenVbo = (uint)GL.GenBuffer();
		    GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_screenVbo);
		
		    // Two triangles covering the unit square, each vertex holding position xy followed by
		    // texture uv. A model matrix or per-instance size scales it to the real rectangle.
		    float[] data =
		    {
		        // pos      // tex
		        0f,   0f,      0f, 0f,
		        1f,   0f,      1f, 0f,
		        1f,   1f,      1f, 1f,
		
		        0f,   0f,      0f, 0f,
		        1f,   1f,      1f, 1f,
		        0f,   1f,      0f, 1f
		    };
		
		    GL.BufferData(BufferTarget.ArrayBuffer, data.Length * sizeof(float), data, BufferUsageHint.StaticDraw);
		
		    // Attribute 0 is the position at byte 0 and attribute 1 is the UV at byte 8, with a
		    // 16-byte stride. The instanced VAO and minimap quad repeat this layout.
		    GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);
		    GL.EnableVertexAttribArray(0);
		
		    GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));
		    GL.EnableVertexAttribArray(1);
		
		    // Unbinding here stops later VertexAttribPointer calls from changing _screenVao's
		    // layout.
		    GL.BindVertexArray(0);

		    // These buffers start with texture 0. Layers drawn from the sprite atlas get their
		    // atlas in the Build methods, once the atlas exists.
		    _backgroundPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    _starPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    _buildingPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    _wallPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    _botPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    _friendlyBotPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    _constructionAreaPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    _healthBarPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    _botLabelPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    _sceneryPersistentBuffer.Initialize(_shaderSystem, _screenInstancedProgram, _screenVbo, 0u, _screenInstancedProjectionLoc, _screenInstancedViewLoc, _screenInstancedTextureLoc);
		    // Created after the buffer initialization but before anything that samples it, such as
		    // the construction-area and health-bar buffers set just below.
		    _whiteTextureId = _textureSystem.CreateWhiteTexture();
		 	_fontSprite  = SpriteLoader.Load("Font/AsciiFont.png");
		 	_constructionAreaPersistentBuffer.SetAtlasTexture(_whiteTextureId);
		 	_healthBarPersistentBuffer.SetAtlasTexture(_whiteTextureId);
   
    		// wire systems
    		_primitiveRenderSystem.SetShaderSystem(_shaderSystem);
			// Wires the primitive system to the screen program, the shared matrices and the white
			// texture. IsVisible is passed as its culling test, so primitives use the same camera
			// rectangle as the overlays here.
			_primitiveRenderSystem.SetTextureSystem(_textureSystem);
			_primitiveRenderSystem.SetShaderHandles(
			    _screenProgram,
			    _uColorLocation,
			    _uUseTextureLocation,
			    _uUVRectLocation,
			    _uModelLocation,
			    _uViewLocation
			);
    		_primitiveRenderSystem.SetVaoAndWhiteTexture(_screenVao, _whiteTextureId);
    		_primitiveRenderSystem.SetMatrices(_view, _model);
			_primitiveRenderSystem.SetHelpers(
   	 		_matrixHelpers.BuildModelRect,
    		_matrixHelpers.BuildLineModel,
    		() => _matrixHelpers.SetViewIdentity(_view),
    		IsVisible
			);
		
    		_fogRenderSystem.SetShaderSystem(_shaderSystem);
    		_fogRenderSystem.SetTextureSystem(_textureSystem);
    		_fogRenderSystem.SetShaderHandles(_screenProgram, _uColorLocation, _uUseTextureLocation, _uUVRectLocation, _uModelLocation);
    		_fogRenderSystem.SetVao(_screenVao);
    		_fogRenderSystem.SetMatrices(_model);
    		_fogRenderSystem.SetHelpers(_matrixHelpers.BuildModelRect);
    		
    		// Hands the fog system the fog-mask program and its invert uniform. The third location
    		// is passed as -1.
    		_fogRenderSystem.SetFogShaderHandles(
					    _shaderSystem.FogMaskProgram,
					    _shaderSystem.UFogMaskInverts,
					    -1
					);
		
		   	_minimapInstancingSystem.SetAtlasTexture(_whiteTextureId);
		
		    // === Instanced sprite rendering setup ===
		    _spriteInstanceVbo = (uint)GL.GenBuffer();
		    // Builds the instanced sprite VAO. Attributes 0 and 1 come from _screenVbo per vertex,
		    // and attributes 2–5 come from _spriteInstanceVbo, so one draw of six vertices for N
		    // instances produces N quads.
		    _spriteInstanceVao = (uint)GL.GenVertexArray();
		    GL.BindVertexArray((int)_spriteInstanceVao);

		    // Bind quad VBO for base geometry
		    GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_screenVbo);
		    GL.EnableVertexAttribArray(0);
		    GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);
		    GL.EnableVertexAttribArray(1);
		    GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));

		    // Bind per-instance VBO
		    GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_spriteInstanceVbo);
		    int stride = SpriteInstanceStride; // vec2 pos, vec2 size, vec4 color, vec4 uv = 12 floats = 48 bytes

		    // vec2 worldPos
		    GL.EnableVertexAttribArray(2);
		    GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, stride, 0);
		    // A divisor of 1 advances the attribute once per instance instead of once per vertex.
		    // Attributes 3, 4 and 5 below use the same setting.
		    GL.VertexAttribDivisor(2, 1);

		    // vec2 size
		    GL.EnableVertexAttribArray(3);
		    GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, stride, 8);
		    GL.VertexAttribDivisor(3, 1);

		    // vec4 color
		    GL.EnableVertexAttribArray(4);
		    GL.VertexAttribPointer(4, 4, VertexAttribPointerType.Float, false, stride, 16);
		    GL.VertexAttribDivisor(4, 1);

		    // vec4 uvRect
		    GL.EnableVertexAttribArray(5);
		    GL.VertexAttribPointer(5, 4, VertexAttribPointerType.Float, false, stride, 32);
		    GL.VertexAttribDivisor(5, 1);

		    // Unbinding keeps the terrain and minimap setup that follows from changing this VAO's
		    // attribute layout.
		    GL.BindVertexArray(0);

		    // Runs after SetShaderHandles, so the terrain system already has its program and
		    // locations.
		    _terrainInstancingSystem.InitializeGL();

		    GL.UseProgram(_minimapInstancedProgram);
		    GL.Uniform1(_minimapInstancedTextureLoc, 0);

		    // The first minimap projection uses the backbuffer size. BeginMinimapPass replaces it
		    // with the minimap target size.
		    _matrixHelpers.BuildOrthographicProjection(_minimapProjection, 0, _width, _height, 0);
		    // This leaves _view as identity until BeginFrame recomputes it. The identity is copied
		    // into _minimapView.
		    _matrixHelpers.SetViewIdentity(_view);
		    Array.Copy(_view, _minimapView, 16);

		    _minimapInstancingSystem.SetMatrices(_minimapProjection, _minimapView);
		    _minimapInstancingSystem.InitializeGL(_screenVbo);

		    // === Minimap composite quad setup ===
		    _minimapQuadVao = (uint)GL.GenVertexArray();
		    // The minimap composite quad uses the same vertex layout as _screenVao, but this VAO
		    // stays bound when InitializeGL returns.
		    GL.BindVertexArray((int)_minimapQuadVao);

		    _minimapQuadVbo = (uint)GL.GenBuffer();
		    GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_minimapQuadVbo);
		    float[] quadVertices =
		    [
		        0f, 0f, 0f, 0f,
		        1f, 0f, 1f, 0f,
		        1f, 1f, 1f, 1f,

		        0f, 0f, 0f, 0f,
		        1f, 1f, 1f, 1f,
		        0f, 1f, 0f, 1f
		    ];
		    GL.BufferData(BufferTarget.ArrayBuffer, quadVertices.Length * sizeof(float), quadVertices, BufferUsageHint.StaticDraw);
		    GL.EnableVertexAttribArray(0);
		    GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);
		    GL.EnableVertexAttribArray(1);
		    GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));
		    
		    // The text system shares the screen program, _screenVao, _view and _model, and
		    // receives the font sprite loaded above. Its identity-view callback resets the shared
		    // _view in place.
		    _textRenderingSystem.SetShaderSystem(_shaderSystem);
			_textRenderingSystem.SetTextureSystem(_textureSystem);
			_textRenderingSystem.SetShaderHandles(
			    _screenProgram,
			    _uColorLocation,
			    _uUseTextureLocation,
			    _uUVRectLocation,
			    _uModelLocation,
			    _uViewLocation
			);
			_textRenderingSystem.SetVao(_screenVao);
			_textRenderingSystem.SetMatrices(_view, _model);
			_textRenderingSystem.SetFontSprite(_fontSprite);
			_textRenderingSystem.SetHelpers(() => _matrixHelpers.SetViewIdentity(_view), _matrixHelpers.BuildModelRect);
			
			// The render-target state system gets the screen projection array and its uniform
			// location along with the backbuffer size.
			_renderTargetStateSystem.SetHelpers(_matrixHelpers);
			_renderTargetStateSystem.SetShaderSystem(_shaderSystem);
			_renderTargetStateSystem.SetProjection(_projection, _uProjectionLocation);
			_renderTargetStateSystem.SetBackbufferSize(_width, _height);
			
			_screenQuadRenderSystem.SetShaderSystem(_shaderSystem);
			_screenQuadRenderSystem.SetTextureSystem(_textureSystem);
			_screenQuadRenderSystem.SetMatrixHelpers(_matrixHelpers);
			_screenQuadRenderSystem.SetMatrices(_view, _model);
			_screenQuadRenderSystem.SetShaderHandles(
			    _screenProgram,
			    _uColorLocation,
			    _uUseTextureLocation,
			    _uUVRectLocation,
			    _uModelLocation,
			    _uViewLocation
			);
			_screenQuadRenderSystem.SetVao(_screenVao);
			
			_worldSpriteRenderSystem.SetShaderSystem(_shaderSystem);
			_worldSpriteRenderSystem.SetTextureSystem(_textureSystem);
			_worldSpriteRenderSystem.SetMatrixHelpers(_matrixHelpers);
			_worldSpriteRenderSystem.SetSpriteInstancingSystem(_spriteInstancingSystem);
			_worldSpriteRenderSystem.SetSpriteBatchSystem(_spriteBatchSystem);
			
			_worldSpriteRenderSystem.SetMatrices(_view, _projection, _model);
			_worldSpriteRenderSystem.SetWorldShader(_screenProgram, _screenVao);
			_worldSpriteRenderSystem.SetInstancedShader(_screenInstancedProgram, _spriteInstanceVao);
			_worldSpriteRenderSystem.SetUniformLocations(_uColorLocation, _uUseTextureLocation, _uUVRectLocation, _uModelLocation, _uViewLocation);
			_worldSpriteRenderSystem.SetInstancedUniformLocations(_screenInstancedProjectionLoc, _screenInstancedViewLoc);
			// Gives the world sprite system the instanced VAO and its instance buffer, with 256 as
			// the buffer's starting size.
			_worldSpriteRenderSystem.SetInstanceBuffer(_spriteInstanceVbo, 256);
		}

		
	
		// ------------------------------------------------------------------------------------------------------
		// 4. FRAME LIFECYCLE
		// ------------------------------------------------------------------------------------------------------
		public void BeginFrame()
		{
		    // Runs once per frame before any drawing. It empties the queued sprite and minimap
		    // instances, clears the backbuffer to opaque black, and binds the screen program and
		    // quad so the projection and view uploads below reach that program.
		    _spriteBatchSystem.ClearAll();
		    GL.Viewport(0, 0, _width, _height);
		    GL.ClearColor(0f, 0f, 0f, 1f);
		    GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
		
		    GL.UseProgram(_screenProgram);
		    GL.BindVertexArray((int)_screenVao);
		    
		    _shaderSystem.UploadMatrix4(_uProjectionLocation, _projection);
		    
		    // In the menu and fade-out phases the view is identity, so everything is drawn in
		    // screen pixels. In all other phases the view follows the camera.
		    if (Core.Phase == Core.GamePhase.Menu || Core.Phase == Core.GamePhase.FadeOut)
		    {
		    	_matrixHelpers.SetViewIdentity(_view);
		    	_shaderSystem.UploadMatrix4(_uViewLocation, _view);
	 	    }
		    
			else
		    {
		        _matrixHelpers.UpdateViewMatrixFromCamera(_view, _camera);
		        _shaderSystem.UploadMatrix4(_uViewLocation, _view);
		    }
	 	    // The terrain system receives the freshly filled _view, so terrain and the persistent
	 	    // buffers drawn with _view use the same camera this frame.
	 	    _terrainInstancingSystem.SetMatrices(_projection, _view);
		}
		
	
		/// <summary>
		/// Releases the terrain atlas and render targets, unbinds the buffer, VAO and program, then
		/// disposes every persistent layer buffer and every batch still registered. The handle
		/// dictionaries are emptied, so a second call finds no batches left to dispose.
		/// </summary>
		public void Dispose()
		{
		    _terrainInstancingSystem.DeleteTerrainAtlasTexture();

		    _multiPassRenderTargetSystem?.Dispose();

		    // unbind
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
		    _constructionAreaPersistentBuffer.Dispose();
		    _healthBarPersistentBuffer.Dispose();
		    _botLabelPersistentBuffer.Dispose();
		    foreach (PersistentPrimitiveBatch batch in _persistentHudPrimitiveBatches.Values)
		        batch.Dispose();
		    _persistentHudPrimitiveBatches.Clear();
		    foreach (PersistentTextBatch batch in _persistentHudTextBatches.Values)
		        batch.Dispose();
		    _persistentHudTextBatches.Clear();
		    foreach (PersistentSpriteBuffer batch in _persistentHudSpriteBatches.Values)
		        batch.Dispose();
		    _persistentHudSpriteBatches.Clear();
		    foreach (PersistentPrimitiveBatch batch in _persistentWorldPrimitiveBatches.Values)
		        batch.Dispose();
		    _persistentWorldPrimitiveBatches.Clear();
		    foreach (PersistentWorldLineBuffer batch in _persistentWorldLineBatches.Values)
		        batch.Dispose();
		    _persistentWorldLineBatches.Clear();

		    GL.DeleteVertexArray((int)_spriteInstanceVao);
		    GL.DeleteBuffer((int)_spriteInstanceVbo);
		    GL.DeleteVertexArray((int)_minimapQuadVao);
		    GL.DeleteBuffer((int)_minimapQuadVbo);
		    GL.DeleteVertexArray((int)_screenVao);
		    GL.DeleteBuffer((int)_screenVbo);
		    GL.DeleteTexture((int)_whiteTextureId);
		    _spriteInstanceVao = 0;
		    _spriteInstanceVbo = 0;
		    _minimapQuadVao = 0;
		    _minimapQuadVbo = 0;
		    _screenVao = 0;
		    _screenVbo = 0;
		    _whiteTextureId = 0;
		}

		public void EndFrame()
		{
		}

		/// <summary>
		/// Zeroes this renderer's six fog timing counters, then the fog system's own counters.
		/// </summary>
		public void ResetTempDebugFogTimings()
		{
			TempDebugFogBindTicks = 0;
			TempDebugFogStateTicks = 0;
			TempDebugFogClearTicks = 0;
			TempDebugFogShaderTicks = 0;
			TempDebugFogDrawTicks = 0;
			TempDebugFogRestoreTicks = 0;

			_fogRenderSystem.ResetTempDebugFogTimings();
		}

		/// <summary>
		/// A capacity of 0 or less becomes 1, so the dynamic buffer and CPU array are never empty.
		/// The batch samples the white texture, so each primitive's color is its final color.
		/// </summary>
		public int CreatePersistentHudPrimitiveBatch(int initialCapacity)
		{
		    int capacity = System.Math.Max(1, initialCapacity);
		    int handle = _nextPersistentHudPrimitiveBatchId++;
		    var batch = new PersistentPrimitiveBatch();
		    batch.Buffer.Initialize(
		        _shaderSystem,
		        _screenInstancedProgram,
		        _screenVbo,
		        _whiteTextureId,
		        _screenInstancedProjectionLoc,
		        _screenInstancedViewLoc,
		        _screenInstancedTextureLoc);
		    batch.Buffer.SetAtlasTexture(_whiteTextureId);
		    batch.Buffer.BuildDynamic(capacity);
		    batch.Instances = new SpriteInstanceGpu[capacity];
		    _persistentHudPrimitiveBatches.Add(handle, batch);
		    return handle;
		}

		/// <summary>
		/// Validation order: an unknown batchId throws before primitives or count are checked. Only
		/// the first count entries of primitives are read.
		/// </summary>
		public void UpdatePersistentHudPrimitiveBatch(int batchId, HudPrimitive[] primitives, int count)
		{
		    if (!_persistentHudPrimitiveBatches.TryGetValue(batchId, out PersistentPrimitiveBatch? batch))
		        throw new ArgumentOutOfRangeException(nameof(batchId));
		    if (primitives is null)
		        throw new ArgumentNullException(nameof(primitives));
		    if (count < 0 || count > primitives.Length)
		        throw new ArgumentOutOfRangeException(nameof(count));

		    // The GPU buffer grows through EnsureDynamicCapacity and the CPU array separately
		    // through doubling. Max(1, count) keeps the required capacity positive when count is
		    // 0.
		    int requiredCapacity = System.Math.Max(1, count);
		    batch.Buffer.EnsureDynamicCapacity(requiredCapacity);
		    if (batch.Instances.Length < requiredCapacity)
		    {
		        // Doubles from the current length until it fits, e.g. length 4 and count 10 give 8
		        // and then 16. This keeps repeated small growths from resizing every call.
		        int newCapacity = System.Math.Max(1, batch.Instances.Length);
		        while (newCapacity < requiredCapacity)
		            newCapacity *= 2;
		        Array.Resize(ref batch.Instances, newCapacity);
		    }

		    for (int index = 0; index < count; index++)
		    {
		        HudPrimitive primitive = primitives[index];
		        IntRect rect = primitive.Rect;
		        EngineColor color = primitive.Color;
		        // IntRect pixels become the instance position and size, and byte color channels
		        // become 0..1 floats (255 → 1.0, 128 → about 0.502). The full UV rect samples the
		        // white texture whole.
		        batch.Instances[index] = new SpriteInstanceGpu
		        {
		            WorldX = rect.X,
		            WorldY = rect.Y,
		            Width = rect.Width,
		            Height = rect.Height,
		            ColorR = color.R / 255f,
		            ColorG = color.G / 255f,
		            ColorB = color.B / 255f,
		            ColorA = color.A / 255f,
		            U0 = 0f,
		            V0 = 0f,
		            U1 = 1f,
		            V1 = 1f
		        };
		    }

		    // Passes count, so only the first count entries are uploaded as the live range. Stale
		    // entries beyond it in the CPU array are not sent.
		    batch.Buffer.UpdateDenseGpuRange(batch.Instances, count);
		}

		/// <summary>
		/// An unknown id is ignored here, although Update throws for one. The identity view is
		/// refilled every call, so HUD batches ignore the camera and draw in screen pixels.
		/// </summary>
		public void DrawPersistentHudPrimitiveBatch(int batchId)
		{
		    if (!_persistentHudPrimitiveBatches.TryGetValue(batchId, out PersistentPrimitiveBatch? batch))
		        return;

		    _matrixHelpers.SetViewIdentity(_persistentHudIdentityView);
		    batch.Buffer.Draw(_projection, _persistentHudIdentityView);
		}

		/// <summary>
		/// Removing an unknown id does nothing. A removed batch's GPU buffer is disposed at once.
		/// </summary>
		public void RemovePersistentHudPrimitiveBatch(int batchId)
		{
		    if (!_persistentHudPrimitiveBatches.Remove(batchId, out PersistentPrimitiveBatch? batch))
		        return;

		    batch.Dispose();
		}

		/// <summary>
		/// Text batches need the font atlas uploaded by the text system. A texture id of 0 means it
		/// is missing, and creation fails with InvalidOperationException before a handle is used.
		/// </summary>
		public int CreatePersistentHudTextBatch(int initialCapacity)
		{
		    int capacity = System.Math.Max(1, initialCapacity);
		    uint fontTextureId = _textRenderingSystem.GetFontTextureId();
		    if (fontTextureId == 0)
		        throw new InvalidOperationException("OpenGLRenderer :: The bitmap font atlas could not be uploaded for persistent HUD text rendering.");

		    int handle = _nextPersistentHudTextBatchId++;
		    var batch = new PersistentTextBatch();
		    batch.Buffer.Initialize(
		        _shaderSystem,
		        _screenInstancedProgram,
		        _screenVbo,
		        fontTextureId,
		        _screenInstancedProjectionLoc,
		        _screenInstancedViewLoc,
		        _screenInstancedTextureLoc);
		    batch.Buffer.SetAtlasTexture(fontTextureId);
		    batch.Buffer.BuildDynamic(capacity);
		    batch.Instances = new SpriteInstanceGpu[capacity];
		    _persistentHudTextBatches.Add(handle, batch);
		    return handle;
		}

		/// <summary>
		/// Works in two passes. The first counts the glyphs needed to size the buffers, and the
		/// second lays the glyphs out. Null run text counts as empty.
		/// </summary>
		public void UpdatePersistentHudTextBatch(int batchId, HudTextRun[] textRuns, int runCount)
		{
		    if (!_persistentHudTextBatches.TryGetValue(batchId, out PersistentTextBatch? batch))
		        throw new ArgumentOutOfRangeException(nameof(batchId));
		    if (textRuns is null)
		        throw new ArgumentNullException(nameof(textRuns));
		    if (runCount < 0 || runCount > textRuns.Length)
		        throw new ArgumentOutOfRangeException(nameof(runCount));

		    // Newlines produce no quad, so they are left out of the count. Runs "AB\nC" and "D"
		    // need 4 glyph slots.
		    int requiredCharacters = 0;
		    for (int runIndex = 0; runIndex < runCount; runIndex++)
		    {
		        string text = textRuns[runIndex].Text ?? "";
		        for (int characterIndex = 0; characterIndex < text.Length; characterIndex++)
		        {
		            if (text[characterIndex] != '\n')
		                requiredCharacters++;
		        }
		    }

		    int requiredCapacity = System.Math.Max(1, requiredCharacters);
		    batch.Buffer.EnsureDynamicCapacity(requiredCapacity);
		    if (batch.Instances.Length < requiredCapacity)
		    {
		        int newCapacity = System.Math.Max(1, batch.Instances.Length);
		        while (newCapacity < requiredCapacity)
		            newCapacity *= 2;
		        Array.Resize(ref batch.Instances, newCapacity);
		    }

		    // Each run starts its cursor at (run.X, run.Y). Characters advance 8 px right, and a
		    // newline returns to run.X and moves down 20 px.
		    int glyphCount = 0;
		    for (int runIndex = 0; runIndex < runCount; runIndex++)
		    {
		        HudTextRun run = textRuns[runIndex];
		        string text = run.Text ?? "";
		        float cursorX = run.X;
		        float cursorY = run.Y;
		        for (int characterIndex = 0; characterIndex < text.Length; characterIndex++)
		        {
		            char character = text[characterIndex];
		            // Example: a run at (10.5, 5) with "AB\nC" puts A at (10,5), B at (18,5) from
		            // cursor 18.5 truncated, and C at (10,25).
		            if (character == '\n')
		            {
		                cursorX = run.X;
		                cursorY += BAR_WIDTH;
		                continue;
		            }

		            TextRenderingSystem.GetGlyphUV(character, out float u0, out float v0, out float u1, out float v1);
		            // Positions are cast to int, truncating toward zero, so glyphs land on whole
		            // pixels. Each glyph is a 20 × 20 quad tinted with the run color and sampling
		            // that character's atlas cell.
		            batch.Instances[glyphCount++] = new SpriteInstanceGpu
		            {
		                WorldX = (int)cursorX,
		                WorldY = (int)cursorY,
		                Width = BAR_WIDTH,
		                Height = BAR_WIDTH,
		                ColorR = run.Color.R / 255f,
		                ColorG = run.Color.G / 255f,
		                ColorB = run.Color.B / 255f,
		                ColorA = run.Color.A / 255f,
		                U0 = u0,
		                V0 = v0,
		                U1 = u1,
		                V1 = v1
		            };
		            cursorX += BOT_LABEL_GLYPH_ADVANCE;
		        }
		    }

		    batch.Buffer.UpdateDenseGpuRange(batch.Instances, glyphCount);
		}

		/// <summary>
		/// As with primitive batches, an unknown id is ignored and the identity view makes the text
		/// ignore the camera.
		/// </summary>
		public void DrawPersistentHudTextBatch(int batchId)
		{
		    if (!_persistentHudTextBatches.TryGetValue(batchId, out PersistentTextBatch? batch))
		        return;

		    _matrixHelpers.SetViewIdentity(_persistentHudIdentityView);
		    batch.Buffer.Draw(_projection, _persistentHudIdentityView);
		}

		public void RemovePersistentHudTextBatch(int batchId)
		{
		    if (!_persistentHudTextBatches.Remove(batchId, out PersistentTextBatch? batch))
		        return;

		    batch.Dispose();
		}

		/// <summary>
		/// Built once from the given array with Build, using the sprite atlas id read at call time,
		/// so call it after the atlas exists. This class has no update method for sprite batches,
		/// so new contents need a new handle.
		/// </summary>
		public int CreatePersistentHudSpriteBatch(GpuSpriteInstance[] instances)
		{
		    if (instances is null)
		        throw new ArgumentNullException(nameof(instances));

		    int handle = _nextPersistentHudSpriteBatchId++;
		    var batch = new PersistentSpriteBuffer();
		    uint atlasTextureId = _spriteInstancingSystem.SpriteAtlasTextureId;
		    batch.Initialize(
		        _shaderSystem,
		        _screenInstancedProgram,
		        _screenVbo,
		        atlasTextureId,
		        _screenInstancedProjectionLoc,
		        _screenInstancedViewLoc,
		        _screenInstancedTextureLoc);
		    batch.Build(instances);
		    _persistentHudSpriteBatches.Add(handle, batch);
		    return handle;
		}

		public void DrawPersistentHudSpriteBatch(int batchId)
		{
		    if (!_persistentHudSpriteBatches.TryGetValue(batchId, out PersistentSpriteBuffer? batch))
		        return;

		    _matrixHelpers.SetViewIdentity(_persistentHudIdentityView);
		    batch.Draw(_projection, _persistentHudIdentityView);
		}

		public void RemovePersistentHudSpriteBatch(int batchId)
		{
		    if (!_persistentHudSpriteBatches.Remove(batchId, out PersistentSpriteBuffer? batch))
		        return;

		    batch.Dispose();
		}

		/// <summary>
		/// A line batch keeps its storage in PersistentWorldLineBuffer, which takes only the shader
		/// system, the quad VBO and the white texture.
		/// </summary>
		public int CreatePersistentWorldLineBatch(int initialCapacity)
		{
		    int handle = _nextPersistentWorldLineBatchId++;
		    var batch = new PersistentWorldLineBuffer();
		    batch.Initialize(_shaderSystem, _screenVbo, _whiteTextureId);
		    _persistentWorldLineBatches.Add(handle, batch);
		    return handle;
		}

		/// <summary>
		/// Only batchId is checked here. lines and count go to the buffer's Update as given.
		/// </summary>
		public void UpdatePersistentWorldLineBatch(int batchId, WorldLinePrimitive[] lines, int count)
		{
		    if (!_persistentWorldLineBatches.TryGetValue(batchId, out PersistentWorldLineBuffer? batch))
		        throw new ArgumentOutOfRangeException(nameof(batchId));

		    batch.Update(lines, count);
		}

		public void DrawPersistentWorldLineBatch(int batchId)
		{
		    if (!_persistentWorldLineBatches.TryGetValue(batchId, out PersistentWorldLineBuffer? batch))
		        return;

		    // Drawn with the camera _view, so world lines follow the camera, unlike the HUD
		    // batches.
		    batch.Draw(_shaderSystem, _projection, _view);
		}

		public void RemovePersistentWorldLineBatch(int batchId)
		{
		    if (!_persistentWorldLineBatches.Remove(batchId, out PersistentWorldLineBuffer? batch))
		        return;

		    batch.Dispose();
		}

		/// <summary>
		/// Same construction as the HUD primitive batch. The difference is at draw time, where this
		/// batch uses the camera view and takes float world coordinates.
		/// </summary>
		public int CreatePersistentWorldPrimitiveBatch(int initialCapacity)
		{
		    int capacity = System.Math.Max(1, initialCapacity);
		    int handle = _nextPersistentWorldPrimitiveBatchId++;
		    var batch = new PersistentPrimitiveBatch();
		    batch.Buffer.Initialize(
		        _shaderSystem,
		        _screenInstancedProgram,
		        _screenVbo,
		        _whiteTextureId,
		        _screenInstancedProjectionLoc,
		        _screenInstancedViewLoc,
		        _screenInstancedTextureLoc);
		    batch.Buffer.SetAtlasTexture(_whiteTextureId);
		    batch.Buffer.BuildDynamic(capacity);
		    batch.Instances = new SpriteInstanceGpu[capacity];
		    _persistentWorldPrimitiveBatches.Add(handle, batch);
		    return handle;
		}

		/// <summary>
		/// Same validation, doubling growth and dense upload as UpdatePersistentHudPrimitiveBatch,
		/// but it reads float X/Y/Width/Height instead of an IntRect.
		/// </summary>
		public void UpdatePersistentWorldPrimitiveBatch(int batchId, WorldPrimitive[] primitives, int count)
		{
		    if (!_persistentWorldPrimitiveBatches.TryGetValue(batchId, out PersistentPrimitiveBatch? batch))
		        throw new ArgumentOutOfRangeException(nameof(batchId));
		    if (primitives is null)
		        throw new ArgumentNullException(nameof(primitives));
		    if (count < 0 || count > primitives.Length)
		        throw new ArgumentOutOfRangeException(nameof(count));

		    int requiredCapacity = System.Math.Max(1, count);
		    batch.Buffer.EnsureDynamicCapacity(requiredCapacity);
		    if (batch.Instances.Length < requiredCapacity)
		    {
		        int newCapacity = System.Math.Max(1, batch.Instances.Length);
		        while (newCapacity < requiredCapacity)
		            newCapacity *= 2;
		        Array.Resize(ref batch.Instances, newCapacity);
		    }

		    for (int index = 0; index < count; index++)
		    {
		        WorldPrimitive primitive = primitives[index];
		        EngineColor color = primitive.Color;
		        batch.Instances[index] = new SpriteInstanceGpu
		        {
		            WorldX = primitive.X,
		            WorldY = primitive.Y,
		            Width = primitive.Width,
		            Height = primitive.Height,
		            ColorR = color.R / 255f,
		            ColorG = color.G / 255f,
		            ColorB = color.B / 255f,
		            ColorA = color.A / 255f,
		            U0 = 0f,
		            V0 = 0f,
		            U1 = 1f,
		            V1 = 1f
		        };
		    }

		    batch.Buffer.UpdateDenseGpuRange(batch.Instances, count);
		}

		public void DrawPersistentWorldPrimitiveBatch(int batchId)
		{
		    if (!_persistentWorldPrimitiveBatches.TryGetValue(batchId, out PersistentPrimitiveBatch? batch))
		        return;

		    // Uses the camera view, unlike the HUD batches that reset to identity.
		    batch.Buffer.Draw(_projection, _view);
		}

		public void RemovePersistentWorldPrimitiveBatch(int batchId)
		{
		    if (!_persistentWorldPrimitiveBatches.Remove(batchId, out PersistentPrimitiveBatch? batch))
		        return;

		    batch.Dispose();
		}

		/// <summary>
		/// Call after the sprite atlas exists. Both buffers start with one slot, and
		/// SynchronizePersistentBuildings/Walls or a full rebuild grow them to the highest list
		/// index in use.
		/// </summary>
		public void BuildPersistentStructureBuffers()
		{
			uint atlasTextureId = _spriteInstancingSystem.SpriteAtlasTextureId;
			_buildingPersistentBuffer.SetAtlasTexture(atlasTextureId);
			_wallPersistentBuffer.SetAtlasTexture(atlasTextureId);
			_buildingPersistentBuffer.BuildDynamic(1);
			_wallPersistentBuffer.BuildDynamic(1);
		}

		public  void BuildPersistentBotBuffer()
		{
			_botPersistentBuffer.SetAtlasTexture(_spriteInstancingSystem.SpriteAtlasTextureId);
			// 50000 slots, matching the fixed per-slot arrays that SynchronizePersistentBots
			// fills.
			_botPersistentBuffer.BuildDynamic(50000);
		}

		public void BuildPersistentFriendlyBotBuffer()
		{
			_friendlyBotPersistentBuffer.SetAtlasTexture(_spriteInstancingSystem.SpriteAtlasTextureId);
			_friendlyBotPersistentBuffer.BuildDynamic(50000);
		}

		/// <summary>
		/// Only sets the flag. The bands are rebuilt on the next SynchronizeConstructionArea call.
		/// </summary>
		public void InvalidateConstructionArea()
		{
			_constructionAreaDirty = true;
		}

		/// <summary>
		/// Rectangles with zero or negative width or height are dropped, so degenerate merged
		/// ranges never reach the buffer.
		/// </summary>
		private void AppendConstructionAreaInstance(List<SpriteInstanceGpu> instances, float worldX, float worldY, float width, float height)
		{
			if (width <= 0f || height <= 0f)
				return;

			instances.Add(new SpriteInstanceGpu
			{
				WorldX = worldX,
				WorldY = worldY,
				Width = width,
				Height = height,
				ColorR = ConstructionAreaColor.R / 255f,
				ColorG = ConstructionAreaColor.G / 255f,
				ColorB = ConstructionAreaColor.B / 255f,
				ColorA = ConstructionAreaColor.A / 255f,
				U0 = 0f,
				V0 = 0f,
				U1 = 1f,
				V1 = 1f
			});
		}

		/// <summary>
		/// Finds where the outline of a rectangle grown by radius, with rounded corners, crosses
		/// the row at sampleY. Inside the rectangle's vertical extent the full radius applies.
		/// Above or below it, the offset shrinks along a circle: with radius 96 and a vertical
		/// distance of 57.6, the offset is sqrt(9216 − 3317.76) = 76.8.
		/// </summary>
		private static bool TryGetConstructionAreaHorizontalRange(FloatRect infrastructureBounds, float sampleY, float radius, out float left, out float right)
		{
			// The distance is 0 when sampleY lies between Top and Bottom, which assumes Top ≤
			// Bottom with y growing downward.
			float verticalDistance = sampleY < infrastructureBounds.Top ? infrastructureBounds.Top - sampleY :
				sampleY > infrastructureBounds.Bottom ? sampleY - infrastructureBounds.Bottom : 0f;
			if (verticalDistance > radius)
			{
				left = 0f;
				right = 0f;
				return false;
			}

			// Max(0, …) keeps the square root away from small negative values when the distance is
			// about equal to the radius.
			float horizontalOffset = verticalDistance <= 0f ? radius : MathF.Sqrt(System.Math.Max(0f, radius * radius - verticalDistance * verticalDistance));
			left = infrastructureBounds.Left - horizontalOffset;
			right = infrastructureBounds.Right + horizontalOffset;
			// Returns false for an empty range. For example, at a distance equal to the radius the
			// offset is 0, and a zero-width bound leaves left == right.
			return right > left;
		}

		/// <summary>
		/// Builds one horizontal band. It collects every structure's range for this row, sorts them
		/// by left edge, merges overlapping or touching ranges, and emits one rectangle per merged
		/// run. Ranges [0,100], [80,150] and [200,250] become the rectangles [0,150] and [200,250].
		/// </summary>
		private void AppendMergedConstructionAreaBand(List<SpriteInstanceGpu> instances, List<FloatRect> infrastructureBounds, float worldY, float bandHeight, float sampleY, float radius)
		{
			var activeRanges = new List<(float Left, float Right)>();
			for (int index = 0; index < infrastructureBounds.Count; index++)
			{
				if (TryGetConstructionAreaHorizontalRange(infrastructureBounds[index], sampleY, radius, out float left, out float right))
					activeRanges.Add((left, right));
			}
			if (activeRanges.Count == 0)
				return;

			// Sorting by left edge makes a single sweep enough. A range overlaps the current run
			// only if its left edge is at or before the run's right edge.
			activeRanges.Sort((first, second) => first.Left.CompareTo(second.Left));
			float mergedLeft = activeRanges[0].Left;
			float mergedRight = activeRanges[0].Right;
			for (int rangeIndex = 1; rangeIndex < activeRanges.Count; rangeIndex++)
			{
				var (left, right) = activeRanges[rangeIndex];
				// Touching ranges (left == mergedRight) are merged too, so adjacent structures
				// leave no hairline gap.
				if (left <= mergedRight)
				{
					mergedRight = System.Math.Max(mergedRight, right);
				}
				else
				{
					AppendConstructionAreaInstance(instances, mergedLeft, worldY, mergedRight - mergedLeft, bandHeight);
					mergedLeft = left;
					mergedRight = right;
				}
			}
			AppendConstructionAreaInstance(instances, mergedLeft, worldY, mergedRight - mergedLeft, bandHeight);
		}

		/// <summary>
		/// Rebuilds the construction-area overlay. Structure bounds grown by 96 px with rounded
		/// corners are unioned and drawn as 8 px horizontal bands. powerProblemsOnly restricts it
		/// to buildings in a base with a power problem, and excludedStructureId leaves one
		/// structure out.
		/// </summary>
		public void SynchronizeConstructionArea(bool powerProblemsOnly = false, int excludedStructureId = -1)
		{
			// Changes to the buildings list do not set the flag on their own. After buildings
			// change, InvalidateConstructionArea must be called, or the previous bands keep
			// drawing.
			if (!_constructionAreaDirty &&
				_constructionAreaPowerProblemsOnly == powerProblemsOnly &&
				_constructionAreaExcludedStructureId == excludedStructureId)
			{
				return;
			}

			// The new filter arguments are stored before rebuilding, so the next call with the
			// same arguments returns early.
			_constructionAreaDirty = false;
			_constructionAreaPowerProblemsOnly = powerProblemsOnly;
			_constructionAreaExcludedStructureId = excludedStructureId;
			List<SpriteInstanceGpu> visibleInstances = new();
			List<FloatRect> infrastructureBounds = new();
			// The construction area is the union of every participating structure's
			// bounds expanded by one radius, rendered as merged horizontal bands.
			for (int buildingIndex = 0; buildingIndex < Core.BuildingsList.Count; buildingIndex++)
			{
				// A building counts only if it is not null, not destroyed, takes part in base
				// infrastructure, is not the excluded id, and passes the power-problem filter when
				// that is on.
				Building building = Core.BuildingsList[buildingIndex];
				if (building == null || building.IsDestroyed || !building.ParticipatesInBaseInfrastructure ||
					building.StructureId == excludedStructureId ||
					(powerProblemsOnly && !BaseInfrastructureSystem.IsBuildingInPowerProblemBase(building)))
				{
					continue;
				}
				infrastructureBounds.Add(BaseInfrastructureSystem.GetInfrastructureBounds(building, building.WorldPosition));
			}

			// With no qualifying buildings this block is skipped, and zero instances are uploaded
			// further down, which clears the overlay.
			if (infrastructureBounds.Count > 0)
			{
				const float fillRadius = 96f;
				// 96 / 12 = 8 px per band. More segments give smoother rounded corners but more
				// instances.
				const float bandHeight = fillRadius / CONSTRUCTION_AREA_CORNER_SEGMENTS;
				// The vertical extent is the union of every grown bound. Bounds with tops 100 and
				// 300 and bottoms 164 and 340 give top = 4 and bottom = 436.
				float top = infrastructureBounds[0].Top - fillRadius;
				float bottom = infrastructureBounds[0].Bottom + fillRadius;
				for (int index = 1; index < infrastructureBounds.Count; index++)
				{
					top = System.Math.Min(top, infrastructureBounds[index].Top - fillRadius);
					bottom = System.Math.Max(bottom, infrastructureBounds[index].Bottom + fillRadius);
				}
				// With top 4 and bottom 436, 432 px divides into 54 bands of 8 px.
				for (float bandTop = top; bandTop < bottom; bandTop += bandHeight)
				{
					// The last band is clipped to the extent, so an extent that is not a multiple
					// of 8 ends with a shorter band instead of spilling past the bottom.
					float height = System.Math.Min(bandHeight, bottom - bandTop);
					// Each band's range is measured at its vertical middle, so the rounded corners
					// appear as steps of one band height.
					float sampleY = bandTop + height * 0.5f;
					AppendMergedConstructionAreaBand(visibleInstances, infrastructureBounds, bandTop, height, sampleY, fillRadius);
				}
			}

			// Max(1, …) keeps the buffer and array non-empty even with zero bands, and only
			// visibleInstances.Count entries are uploaded.
			int required = System.Math.Max(1, visibleInstances.Count);
			// The buffer is built on the first sync and only grown afterwards, so it does not need
			// its own Build call.
			if (!_constructionAreaBufferBuilt)
			{
			    _constructionAreaPersistentBuffer.BuildDynamic(required);
			    _constructionAreaBufferBuilt = true;
			}
			else
			{
			    _constructionAreaPersistentBuffer.EnsureDynamicCapacity(required);
			}
			// Unlike the HUD batches, this array grows to exactly the required length with no
			// doubling.
			if (_constructionAreaInstances.Length < required)
				Array.Resize(ref _constructionAreaInstances, required);
			for (int instanceIndex = 0; instanceIndex < visibleInstances.Count; instanceIndex++)
				_constructionAreaInstances[instanceIndex] = visibleInstances[instanceIndex];
			_constructionAreaPersistentBuffer.UpdateDenseGpuRange(_constructionAreaInstances, visibleInstances.Count);
		}

		/// <summary>
		/// Draws whatever the last synchronize uploaded, with the camera view.
		/// </summary>
		public void DrawConstructionArea()
		{
		    _constructionAreaPersistentBuffer.Draw(_projection, _view);
		}

		/// <summary>
		/// Capacity covers 100000 bot bars (two pools of 50000 slots), one per building and wall
		/// present now, and one for the player. SynchronizePersistentHealthBars grows it later if
		/// the lists grow.
		/// </summary>
		public void BuildPersistentHealthBarBuffer()
		{
			int maxBars = 100000 +
				Core.BuildingsList.Count + Core.WallsList.Count + 1;
			int initialCapacity = System.Math.Max(1, maxBars);
			_healthBarPersistentBuffer.BuildDynamic(initialCapacity);
			_healthBarInstances = new SpriteInstanceGpu[initialCapacity];
		}

		/// <summary>
		/// Needs the font atlas and throws InvalidOperationException if its id is 0. Capacity is
		/// 50000 × 2 labels × 12 glyphs = 1,200,000 glyph slots, covering the hostile and friendly
		/// pools.
		/// </summary>
		public void BuildPersistentBotLabelBuffer()
		{
			uint fontTextureId = _textRenderingSystem.GetFontTextureId();
			if (fontTextureId == 0)
				throw new InvalidOperationException("OpenGLRenderer :: The bitmap font atlas could not be uploaded for persistent bot-label rendering.");

			int maxLabels = System.Math.Max(1,
				50000 * 2);
			int initialGlyphCapacity = System.Math.Max(1, maxLabels * MAX_GLYPHS_PER_BOT_LABEL);
			_botLabelPersistentBuffer.SetAtlasTexture(fontTextureId);
			_botLabelPersistentBuffer.BuildDynamic(initialGlyphCapacity);
			_botLabelGlyphInstances = new SpriteInstanceGpu[initialGlyphCapacity];
		}



		/// <summary>
		/// Brings building instances up to date from the change tracker. Slot numbers are indices
		/// into Core.BuildingsList, and GPU slot i mirrors list index i.
		/// </summary>
		public void SynchronizePersistentBuildings()
		{
		    // Consuming drains the tracker's pending slots into _dirtyBuildings, so each change is
		    // handled once. No change means no GPU work.
		    StructureGpuChangeTracker.ConsumeBuildings(_dirtyBuildings);
		    if (_dirtyBuildings.Count == 0)
		        return;

		    // Capacity is the highest non-negative dirty slot plus one. Dirty slots [3, 7, -1]
		    // need 8, and negative slots are ignored.
		    int requiredCapacity = 1;
		    for (int index = 0; index < _dirtyBuildings.Count; index++)
		    {
		        int slot = _dirtyBuildings[index];
		        if (slot >= 0)
		            requiredCapacity = System.Math.Max(requiredCapacity, slot + 1);
		    }

		    // When EnsureDynamicCapacity reports true, every live building is written to its list
		    // index instead of only the dirty slots. In this path null or destroyed entries are
		    // skipped, not cleared.
		    if (_buildingPersistentBuffer.EnsureDynamicCapacity(requiredCapacity))
		    {
		        for (int index = 0; index < Core.BuildingsList.Count; index++)
		        {
		            Building building = Core.BuildingsList[index];
		            if (building is null || building.IsDestroyed)
		                continue;
		            var entity = building.Entity;
		            var powerTint = BaseInfrastructureSystem.GetBuildingPowerTint(building);
		            _buildingPersistentBuffer.UpdateDynamicSlot(index, new GpuSpriteInstance
		            {
		                Sprite = entity.BuildingImage,
		                WorldPosition = entity.WorldPosition,
		                Width = entity.Width,
		                Height = entity.Height,
		                Tint = powerTint
		            });
		        }
		        return;
		    }

		    // Incremental path. Slots outside the current list are skipped, and null or destroyed
		    // buildings have their slot cleared so a removed building's quad does not remain.
		    for (int index = 0; index < _dirtyBuildings.Count; index++)
		    {
		        int slot = _dirtyBuildings[index];
		        if (slot < 0 || slot >= Core.BuildingsList.Count)
		            continue;
		        Building building = Core.BuildingsList[slot];
		        // Each live building is re-sent with its current sprite, position, size and power
		        // tint. A tint change therefore shows only after the tracker marks that building's
		        // slot dirty.
		        if (building is null || building.IsDestroyed)
		        {
		            _buildingPersistentBuffer.ClearDynamicSlot(slot);
		            continue;
		        }
		        var entity = building.Entity;
		        var powerTint = BaseInfrastructureSystem.GetBuildingPowerTint(building);
		        _buildingPersistentBuffer.UpdateDynamicSlot(slot, new GpuSpriteInstance
		        {
		            Sprite = entity.BuildingImage,
		            WorldPosition = entity.WorldPosition,
		            Width = entity.Width,
		            Height = entity.Height,
		            Tint = powerTint
		        });
		    }
		}

		/// <summary>
		/// Same flow as SynchronizePersistentBuildings, applied to Core.WallsList. Walls always use
		/// a white tint and the NewWallEntity sprite.
		/// </summary>
		public void SynchronizePersistentWalls()
		{
		    StructureGpuChangeTracker.ConsumeWalls(_dirtyWalls);
		    if (_dirtyWalls.Count == 0)
		        return;

		    int requiredCapacity = 1;
		    for (int index = 0; index < _dirtyWalls.Count; index++)
		    {
		        int slot = _dirtyWalls[index];
		        if (slot >= 0)
		            requiredCapacity = System.Math.Max(requiredCapacity, slot + 1);
		    }

		    // A true result from EnsureDynamicCapacity rewrites every live wall at its list index.
		    // Otherwise only the dirty slots are handled below.
		    if (_wallPersistentBuffer.EnsureDynamicCapacity(requiredCapacity))
		    {
		        for (int index = 0; index < Core.WallsList.Count; index++)
		        {
		            Wall wall = Core.WallsList[index];
		            if (wall is null || wall.IsDestroyed)
		                continue;
		            var entity = wall.NewWallEntity;
		            _wallPersistentBuffer.UpdateDynamicSlot(index, new GpuSpriteInstance
		            {
		                Sprite = entity.Sprite,
		                WorldPosition = entity.WorldPosition,
		                Width = entity.Width,
		                Height = entity.Height,
		                Tint = EngineColor.White
		            });
		        }
		        return;
		    }

		    for (int index = 0; index < _dirtyWalls.Count; index++)
		    {
		        int slot = _dirtyWalls[index];
		        if (slot < 0 || slot >= Core.WallsList.Count)
		            continue;
		        Wall wall = Core.WallsList[slot];
		        if (wall is null || wall.IsDestroyed)
		        {
		            _wallPersistentBuffer.ClearDynamicSlot(slot);
		            continue;
		        }
		        var entity = wall.NewWallEntity;
		        _wallPersistentBuffer.UpdateDynamicSlot(slot, new GpuSpriteInstance
		        {
		            Sprite = entity.Sprite,
		            WorldPosition = entity.WorldPosition,
		            Width = entity.Width,
		            Height = entity.Height,
		            Tint = EngineColor.White
		        });
		    }
		}
		/// <summary>
		/// Makes the GPU buffers match the lists completely. It grows them to at least the list
		/// lengths, clears every slot, and writes each live building and wall at its own list
		/// index, so destroyed entries leave empty slots.
		/// </summary>
		private void RebuildPersistentStructuresFromAuthoritativeState()
		{
		    int buildingCapacity = System.Math.Max(1, Core.BuildingsList.Count);
		    int wallCapacity = System.Math.Max(1, Core.WallsList.Count);
		    _buildingPersistentBuffer.EnsureDynamicCapacity(buildingCapacity);
		    _wallPersistentBuffer.EnsureDynamicCapacity(wallCapacity);
		    // Clearing first removes slots left over from structures that no longer exist, even
		    // beyond the current list length.
		    _buildingPersistentBuffer.ClearDynamicSlots();
		    _wallPersistentBuffer.ClearDynamicSlots();
		    for (int index = 0; index < Core.BuildingsList.Count; index++)
		    {
		        Building building = Core.BuildingsList[index];
		        if (building is null || building.IsDestroyed)
		            continue;
		        var entity = building.Entity;
		        var powerTint = BaseInfrastructureSystem.GetBuildingPowerTint(building);
		        _buildingPersistentBuffer.UpdateDynamicSlot(index, new GpuSpriteInstance
		        {
		            Sprite = entity.BuildingImage,
		            WorldPosition = entity.WorldPosition,
		            Width = entity.Width,
		            Height = entity.Height,
		            Tint = powerTint
		        });
		    }
		    for (int index = 0; index < Core.WallsList.Count; index++)
		    {
		        Wall wall = Core.WallsList[index];
		        if (wall is null || wall.IsDestroyed)
		            continue;
		        var entity = wall.NewWallEntity;
		        _wallPersistentBuffer.UpdateDynamicSlot(index, new GpuSpriteInstance
		        {
		            Sprite = entity.Sprite,
		            WorldPosition = entity.WorldPosition,
		            Width = entity.Width,
		            Height = entity.Height,
		            Tint = EngineColor.White
		        });
		    }
		}

		/// <summary>
		/// A full reset request takes precedence. The local dirty lists are cleared and the rebuild
		/// writes every slot. The per-type incremental syncs run only when no reset is pending.
		/// </summary>
		public void SynchronizePersistentStructures()
		{
		    if (StructureGpuChangeTracker.ConsumeFullResetRequest())
		    {
		        _dirtyBuildings.Clear();
		        _dirtyWalls.Clear();
		        RebuildPersistentStructuresFromAuthoritativeState();
		        return;
		    }
		    SynchronizePersistentBuildings();
		    SynchronizePersistentWalls();
		}

		/// <summary>
		/// Static layer built once from mountains and then trees, in that order. Null mountains and
		/// trees without a sprite are skipped. It needs the sprite atlas, and has to be called
		/// again for changes to show.
		/// </summary>
		public void BuildPersistentSceneryBuffer()
		{
		    List<GpuSpriteInstance> instances = new();
		    for (int index = 0; index < Core.MountainsList.Count; index++)
		    {
		        var mountain = Core.MountainsList[index];
		        if (mountain is null)
		            continue;
		        instances.Add(new GpuSpriteInstance
		        {
		            Sprite = mountain.Sprite,
		            WorldPosition = mountain.WorldPosition,
		            Width = mountain.Width,
		            Height = mountain.Height,
		            Tint = EngineColor.White
		        });
		    }
		    for (int index = 0; index < Core.TreesList.Count; index++)
		    {
		        var tree = Core.TreesList[index];
		        if (tree?.Sprite is null)
		            continue;
		        instances.Add(new GpuSpriteInstance
		        {
		            Sprite = tree.Sprite,
		            WorldPosition = tree.WorldPosition,
		            Width = tree.Width,
		            Height = tree.Height,
		            Tint = EngineColor.White
		        });
		    }
		    // The atlas is set before Build, so the built buffer samples the current sprite atlas.
		    _sceneryPersistentBuffer.SetAtlasTexture(_spriteInstancingSystem.SpriteAtlasTextureId);
		    _sceneryPersistentBuffer.Build(instances);
		}
		
		
		/// <summary>
		/// Axis-aligned overlap test against the camera rectangle, which runs from Position to
		/// Position + backbuffer / Zoom. At 1280×720, zoom 2 and camera (100,50), it spans x
		/// 100..740 and y 50..410. Touching an edge still counts as visible.
		/// </summary>
		private bool IsVisible(float minX, float minY, float maxX, float maxY)
		{
		    float viewW = _width  / _camera.Zoom;
		    float viewH = _height / _camera.Zoom;
		
		    float camX = _camera.Position.X;
		    float camY = _camera.Position.Y;
		
		    float screenRight  = camX + viewW;
		    float screenBottom = camY + viewH;

		    if (maxX < camX || minX > screenRight)  return false;
		    if (maxY < camY || minY > screenBottom) return false;

		    return true;
		}

		/// <summary>
		/// Fog rules for stars. Enabled and EnabledSelfHealing need the tile to be Visible, Shroud
		/// accepts any tile that is not Unknown, and Disabled or any other mode shows the star.
		/// </summary>
		private static bool IsStarVisible(float worldX, float worldY)
		{
		    var fogSettings = Settings.Current.FogOfWar;
		    if (fogSettings.FogMode == FogOfWarMode.Disabled)
		        return true;

		    FogTileState state = Core.FogOfWar.GetStateAtWorld(worldX, worldY);
		    switch (fogSettings.FogMode)
		    {
		        case FogOfWarMode.Enabled:
		        case FogOfWarMode.EnabledSelfHealing:
		            return state == FogTileState.Visible;
		        case FogOfWarMode.Shroud:
		            return state != FogTileState.Unknown;
		    }

		    return true;
		}


		public uint GetTerrainAtlasTextureId()
		{
		    return _terrainInstancingSystem.TerrainAtlasTextureId;
		}
		
		/// <summary>
		/// Sets up the final composite. It draws to the screen, samples the world target on unit 0,
		/// and samples the fog target on unit 1, or texture 0 when fog is disabled. The fog color's
		/// alpha is 1 with fog and 0 without, and uniforms the shader reports as -1 are skipped.
		/// </summary>
		public void BeginPostFXPass()
		{
		    // Make sure we are on the screen:
		    _multiPassRenderTargetSystem.BindScreen();

		    // Switch to post FX shader
		    GL.UseProgram(_postFxProgram);

		    // Bind the world target color to texture unit 0
		    GL.ActiveTexture(TextureUnit.Texture0);
		    // This is the texture the world pass rendered into, so BeginWorldPass/EndWorldPass
		    // must run before this pass in the same frame.
		    GL.BindTexture(TextureTarget.Texture2D, _multiPassRenderTargetSystem.WorldTargetAdapter.TextureId);
		    GL.Uniform1(_postFxWorldTextureLoc, 0);

			// Set brightness uniform
		    GL.Uniform1(_postFxBrightnessLoc, Settings.Current.Graphics.PostFxBrightness);

		    // Bind fog
		    bool hasFogMask = Settings.Current.FogOfWar.FogMode != FogOfWarMode.Disabled;
		    // The fog target is filled by RenderFog, so that call belongs before the post-FX pass
		    // when fog is on.
		    GL.ActiveTexture(TextureUnit.Texture1);
		    GL.BindTexture(TextureTarget.Texture2D, hasFogMask ? _multiPassRenderTargetSystem.FogTargetAdapter.TextureId : 0);
		    // Points the fog-mask sampler at unit 1, matching the texture bound just above.
		    if (_shaderSystem.PostFxFogMask >= 0)
					GL.Uniform1(_shaderSystem.PostFxFogMask, 1);

			if (_shaderSystem.PostFxFogColor >= 0)
		        GL.Uniform4(_shaderSystem.PostFxFogColor, 0f, 0f, 0f,  hasFogMask ? 1f : 0f);
		}
		
		/// <summary>
		/// Draws the shared unit quad's two triangles with whatever program BeginPostFXPass bound,
		/// then unbinds the VAO.
		/// </summary>
		public void DrawPostFXFullscreenQuad()
		{
		    GL.BindVertexArray((int)_screenVao);
		    GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
		    GL.BindVertexArray(0);
		}
		
		/// <summary>
		/// Unbinds the program and the fog texture on unit 1, then makes unit 0 active again so
		/// later texture binds land on the unit the other shaders sample.
		/// </summary>
		public void EndPostFXPass()
		{
		    GL.UseProgram(0);

		    GL.ActiveTexture(TextureUnit.Texture1);
		    GL.BindTexture(TextureTarget.Texture2D, 0);
		    GL.ActiveTexture(TextureUnit.Texture0);
		}
	
		
		// -----------------------------------------------------------------------
		// World pass: draws everything that uses the world camera + shaders
		// -----------------------------------------------------------------------
		public void BeginWorldPass()
		{
		    // Clears to transparent black, unlike BeginFrame's opaque black, so world pixels
		    // nothing draws over keep alpha 0 in the world target.
		    _multiPassRenderTargetSystem.Bind(_multiPassRenderTargetSystem.WorldTarget);
		    GL.ClearColor(0f, 0f, 0f, 0f);
		    GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
		}
	
		public void EndWorldPass()
		{
		    _multiPassRenderTargetSystem.BindScreen();
		}
	
		/// <summary>
		/// Renders into the minimap target. Depth test and writes are off and alpha blending is on.
		/// The projection uses the target's own size, so a 256 × 256 target takes coordinates
		/// 0..256 with an identity view, and the matrices go to both the screen program and the
		/// minimap instancing system.
		/// </summary>
		public void BeginMinimapPass()
		{
		    _multiPassRenderTargetSystem.Bind(_multiPassRenderTargetSystem.MinimapTarget);
		    GL.Disable(EnableCap.DepthTest);
		    GL.DepthMask(false);
		    GL.Enable(EnableCap.Blend);
		    GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
		    GL.ClearColor(0f, 0f, 0f, 1f);
		    GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

		    // Built from the minimap target size, not the backbuffer, so minimap drawing uses the
		    // target's pixel grid.
		    MinimapBuildOrthographicProjection(_minimapProjection, 0, _multiPassRenderTargetSystem.MinimapTarget.Width, _multiPassRenderTargetSystem.MinimapTarget.Height, 0);
		    MinimapSetViewIdentity(_minimapView);

		    GL.UseProgram(_screenProgram);
		    _shaderSystem.UploadMatrix4(_uProjectionLocation, _minimapProjection);
		    _shaderSystem.UploadMatrix4(_uViewLocation, _minimapView);
		    _minimapInstancingSystem.SetMatrices(_minimapProjection, _minimapView);
		}

		/// <summary>
		/// Returns to the screen and re-uploads the screen projection and the current _view. It
		/// turns the depth test and depth writes on whatever they were before BeginMinimapPass.
		/// </summary>
		public void EndMinimapPass()
		{
		    _multiPassRenderTargetSystem.BindScreen();
		    GL.DepthMask(true);
		    GL.Enable(EnableCap.DepthTest);
		    GL.UseProgram(_screenProgram);
		    _shaderSystem.UploadMatrix4(_uProjectionLocation, _projection);
		    _shaderSystem.UploadMatrix4(_uViewLocation, _view);
		}

		/// <summary>
		/// Draws the finished minimap texture into hudRect on the current target. Depth test and
		/// writes are off while it draws and turned on again afterwards, and the brightness boost
		/// comes from the graphics settings.
		/// </summary>
		public void CompositeMinimap(IntRect hudRect)
		{
		    GL.Disable(EnableCap.DepthTest);
		    GL.DepthMask(false);
		    GL.Enable(EnableCap.Blend);
		    GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

		    DrawMinimapQuad(_multiPassRenderTargetSystem.MinimapTargetAdapter.TextureId, hudRect, Settings.Current.Graphics.MinimapBrightnessBoost);

		    GL.DepthMask(true);
		    GL.Enable(EnableCap.DepthTest);
		}

		/// <summary>
		/// Places the minimap texture in screen pixels. The unit quad is scaled by the rect and
		/// moved to its corner, so rect (10, 20, 200, 150) covers x 10..210 and y 20..170. The
		/// program and VAO stay bound afterwards.
		/// </summary>
		public void DrawMinimapQuad(int textureId, IntRect rect, float brightness)
		{
		    GL.UseProgram(_shaderSystem.MinimapQuadProgram);
		    GL.BindVertexArray((int)_minimapQuadVao);

		    GL.Uniform1(_shaderSystem.MinimapQuadBrightness, brightness);
		    // Binds to whichever texture unit is active, normally unit 0 after EndPostFXPass or
		    // any code that leaves unit 0 active.
		    GL.BindTexture(TextureTarget.Texture2D, textureId);
		    _shaderSystem.UploadMatrix4(_shaderSystem.MinimapQuadProjection, _projection);

		    _matrixHelpers.BuildModelRect(_model, rect.X, rect.Y, rect.Width, rect.Height);
		    _shaderSystem.UploadMatrix4(_shaderSystem.MinimapQuadModel, _model);
		    GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
		}

		/// <summary>
		/// Orthographic matrix with translation at indices 12 and 13. For a 256 × 256 target with
		/// bottom 256 and top 0, dest[5] = −1/128 and dest[13] = 1, so y = 0 maps to +1 at the top
		/// and y = 256 to −1, while x 0..256 maps to −1..1.
		/// </summary>
		private void MinimapBuildOrthographicProjection(float[] dest, float left, float right, float bottom, float top)
		{
		    float a = right - left;
		    float b = top - bottom;
		    float c = 1f;

		    dest[0] = 2f / a; dest[1] = 0f;     dest[2] = 0f;       dest[3] = 0f;
		    dest[4] = 0f;     dest[5] = 2f / b; dest[6] = 0f;       dest[7] = 0f;
		    dest[8] = 0f;     dest[9] = 0f;     dest[10] = -2f / c; dest[11] = 0f;
		    dest[12] = -(right + left)/a;
		    dest[13] = -(top + bottom)/b;
		    dest[14] = -1f/c;
		    dest[15] = 1f;
		}

		/// <summary>
		/// Writes the identity matrix in place, so the minimap draws its coordinates unmoved.
		/// </summary>
		private void MinimapSetViewIdentity(float[] view)
		{
		    view[0] = 1; view[1] = 0; view[2] = 0; view[3] = 0;
		    view[4] = 0; view[5] = 1; view[6] = 0; view[7] = 0;
		    view[8] = 0; view[9] = 0; view[10] = 1;view[11] = 0;
		    view[12]= 0; view[13]= 0; view[14]= 0; view[15]= 1;
		}
		
		public void DrawMinimapBots(float miniX, float miniY, float scale, FogOfWarSystem fog)
		{
			_minimapInstancingSystem.DrawBotInstances(miniX, miniY, scale, fog);
		}

		private void MinimapBuildModelRect(float[] model, int x, int y, int w, int h)
		{
		    model[0] = w; model[1] = 0; model[2] = 0; model[3] = 0;
		    model[4] = 0; model[5] = h; model[6] = 0; model[7] = 0;
		    model[8] = 0; model[9] = 0; model[10] = 1; model[11] = 0;
		    model[12] = x; model[13] = y; model[14] = 0; model[15] = 1;
		}

		/// <summary>
		/// Fills the fog target with the current fog mask. Without a mask texture it returns before
		/// binding anything, so the fog target keeps its previous contents. Blending is off so mask
		/// values are written as they are, and the target is cleared to zero first.
		/// </summary>
		public void RenderFog(
		    FogOfWarSystem fog,
		    Camera camera,
		    int viewportWidth,
		    int viewportHeight)
		{
		    ITexture fogMaskTexture = fog.GetFogMaskTexture();
		    if (fogMaskTexture == null)
		        return;

		    _multiPassRenderTargetSystem.Bind(_multiPassRenderTargetSystem.FogTarget);
		    // Blending would mix the new mask with the cleared zeros, so it stays off until the
		    // mask is drawn.
		    GL.Disable(EnableCap.Blend);
		    GL.Disable(EnableCap.DepthTest);
		    GL.DepthMask(false);
		    GL.ColorMask(true, true, true, true);

		    // Clear the mask to zero before drawing the new visibility texture
		    GL.ClearColor(0f, 0f, 0f, 0f);
		    GL.Clear(ClearBufferMask.ColorBufferBit);

		    uint fogMaskProgram = _shaderSystem.FogMaskProgram;

		    // A program id of 0 means the fog-mask shader is not available. Matrix uploads are
		    // skipped then, and each location is uploaded only when the shader reports it.
		    if (fogMaskProgram != 0)
		    {
		        GL.UseProgram((int)fogMaskProgram);

		        if (_shaderSystem.FogMaskProjection >= 0)
		            _shaderSystem.UploadMatrix4(_shaderSystem.FogMaskProjection, _projection);

		        if (_shaderSystem.FogMaskView >= 0)
		            _shaderSystem.UploadMatrix4(_shaderSystem.FogMaskView, _view);
		    }
		    // Passes true for preserveCurrentTarget, asking the fog system to keep drawing into
		    // the fog target just bound.
		    DrawFogMask(fogMaskTexture, fog, camera, viewportWidth, viewportHeight, true);

		    GL.DepthMask(true);
		    GL.Enable(EnableCap.DepthTest);
		    GL.Enable(EnableCap.Blend);

		    _multiPassRenderTargetSystem.BindScreen();
		}

	

		/// <summary>
		/// Runs the whole post-FX composite in the required order: set up the samplers and
		/// uniforms, draw the quad, then restore the texture state.
		/// </summary>
		public void RenderPostFX()
		{
		    BeginPostFXPass();
		    DrawPostFXFullscreenQuad();
		    EndPostFXPass();
		}

		
		
		
		public bool TryGetTerrainAtlasUV(
		    ushort spriteIndex,
		    out float u0,
		    out float v0,
		    out float u1,
		    out float v1)
		{
		   return _terrainInstancingSystem.TryGetTerrainAtlasUV(spriteIndex, out u0, out v0, out u1, out v1);
		}

		public ITexture CreateTexture(int width, int height, TextureFormat format)
		{
		    return _textureSystem.CreateTexture(width, height, format);
		}

		public void UpdateTexture(ITexture texture, byte[] data)
		{
		    _textureSystem.UpdateTexture(texture, data);
		}

	
		// Sprite instancing
		
		public void QueueSpriteInstance(Sprite sprite, EngineVector3 worldPos, int width, int height, EngineColor tint)
		{
		    // Queued into _spriteBatchSystem, whose queues BeginFrame clears.
		    // DrawSpriteBatchesInstanced draws through _worldSpriteRenderSystem, which was given
		    // the same batch system in InitializeGL.
		    _spriteBatchSystem.QueueSpriteInstance(sprite, worldPos, width, height, tint);
		}
		public void QueueMinimapInstance(Sprite sprite, int x, int y, int w, int h, EngineColor tint)
		{
	    	_spriteBatchSystem.QueueMinimapInstance(sprite, x, y, w, h, tint);
		}

	
		public IRenderTarget CreateRenderTarget(int width, int height)
		{
		    return _renderTargetSystem.CreateRenderTarget(width, height);
		}

		public void ClearRenderTarget(IRenderTarget target, EngineColor color)
		{
		    // Forwards the backbuffer size along with the target and color.
		    _renderTargetSystem.ClearRenderTarget(target, color, _width, _height);
		}

		public void ClearCurrentRenderTarget(EngineColor color)
		{
		    _renderTargetSystem.ClearCurrentRenderTarget(color);
		}
		
		public void BuildTerrainAtlas(Sprite[] terrainSprites, int tileSize)
		{
		   _terrainInstancingSystem.BuildTerrainAtlas(terrainSprites, tileSize);
		}

		/// <summary>
		/// Draws this frame's queued minimap instances and empties the queue afterwards, so an
		/// instance queued once is drawn once.
		/// </summary>
		public void DrawMinimapInstances()
		{
		    GL.UseProgram(_minimapInstancedProgram);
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



		// ------------------------------------------------------------------------------------------------------
		// 8. PRIMITIVE DRAWING (2D Primitives in screen space)
		//    using the PrimitiveRenderSystem
		// ------------------------------------------------------------------------------------------------------
		
		public void DrawLine(EngineColor color, EngineVector3 start, EngineVector3 end)
		{
		    _primitiveRenderSystem.DrawLine(color, start, end);
		}
		
		public void DrawRectangle(EngineColor color, EngineVector3 pos, int w, int h)
		{
		    _primitiveRenderSystem.DrawRectangle(color, pos, w, h);
		}
		
		public void DrawCircle(EngineColor color, EngineVector3 pos, float radius)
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

		public void DrawFogMask(
		    ITexture mask,
		    FogOfWarSystem fog,
		    Camera camera,
		    int viewportWidth,
		    int viewportHeight,
		    bool preserveCurrentTarget = false)
		{
		    // By default preserveCurrentTarget is false. RenderFog passes true to keep drawing
		    // into the fog target.
		    _fogRenderSystem.DrawFogMask(mask, fog, camera, viewportWidth, viewportHeight, preserveCurrentTarget);
		}
		
		public void SetRenderTarget(IRenderTarget target)
		{
		    _renderTargetStateSystem.SetRenderTarget(target);
		}

		public void ResetRenderTarget()
		{
		    _renderTargetStateSystem.ResetRenderTarget();
		}
		
		
		// ------------------------------------------------------------------------------------------------------
		// 10. 2D drawing logic
		// ------------------------------------------------------------------------------------------------------
		
		// Screen space (UI)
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

		// World space
		public void DrawSprite(Sprite sprite, EngineVector3 worldPos, int width, int height)
		{
		    _worldSpriteRenderSystem.DrawSprite(sprite, worldPos, width, height);
		}
		
		public void DrawSpriteTinted(Sprite sprite, EngineVector3 worldPos, int width, int height, EngineColor tint)
		{
		    _worldSpriteRenderSystem.DrawSpriteTinted(sprite, worldPos, width, height, tint);
		}
		
		
		
		// ------------------------------------------------------------------------------------------------------
		// INSTANCED DRAW ROUTINE
		// ------------------------------------------------------------------------------------------------------
		
		public void DrawSpriteBatchesInstanced()
		{
		    _worldSpriteRenderSystem.DrawSpriteBatchesInstanced();
		}
		
		public void RebuildSpriteAtlas()
		{
			_worldSpriteRenderSystem.RebuildSpriteAtlas();
		}

		
		public RenderTargetAdapter WorldTargetAdapter => _multiPassRenderTargetSystem.WorldTargetAdapter;
	

		/// <summary>
		/// Turns background tiles into GPU instances with a white tint and builds a static buffer.
		/// It needs the sprite atlas id, so call it after the atlas is built.
		/// </summary>
		public void BuildPersistentBackgroundBuffer(IReadOnlyList<BackgroundTileInstance> backgroundInstances)
		{
		    var gpu = new GpuSpriteInstance[backgroundInstances.Count];
		    for (int i = 0; i < backgroundInstances.Count; i++)
		    {
			        var b = backgroundInstances[i];
			        gpu[i] = new GpuSpriteInstance
			        {
		            Sprite = b.Sprite,
		            WorldPosition = b.WorldPosition,
		            Width = b.Width,
		            Height = b.Height,
		            Tint = EngineColor.White
		        };
		    }
		    _backgroundPersistentBuffer.SetAtlasTexture(_spriteInstancingSystem.SpriteAtlasTextureId);
		    _backgroundPersistentBuffer.Build(gpu);
		}

		/// <summary>
		/// One dynamic slot per StarPool slot, so star slot N always maps to GPU slot N.
		/// </summary>
		public void BuildPersistentStarBuffer()
		{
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
		    // Intentionally empty; post FX is drawn through RenderPostFX.
		}

		/// <summary>
		/// Keeps the star buffer in step with StarPool. A reset request or grown capacity triggers
		/// a full rebuild. Otherwise only the dirty slots are updated: active, exposed, fog-visible
		/// stars are written and all others cleared.
		/// </summary>
		public void SynchronizePersistentStars()
		{
		    // Run before the reset check, so the buffer always has StarPool.Capacity slots when
		    // the loops below write into it.
		    bool capacityChanged = _starPersistentBuffer.EnsureDynamicCapacity(StarPool.Capacity);
		    if (StarGpuChangeTracker.ConsumeFullResetRequest() | capacityChanged)
		    {
		        // The full rebuild clears every slot and drops the pending local dirty list, then
		        // writes each star that is active, exposed and visible under fog.
		        _starPersistentBuffer.ClearDynamicSlots();
		        _dirtyStarSlots.Clear();
		        for (int slot = 0; slot < StarPool.Capacity; slot++)
		        {
		            if (!StarPool.GetActive(slot) || !StarPool.IsExposed(slot))
		                continue;
		            Vector3 starPosition = StarPool.GetPosition(slot);
		            if (!IsStarVisible(starPosition.X, starPosition.Y))
		                continue;
		            _starPersistentBuffer.UpdateDynamicSlot(slot, new GpuSpriteInstance
		            {
		                Sprite = StarPool.GetSprite(slot),
		                WorldPosition = starPosition,
		                Width = StarPool.GetWidth(slot),
		                Height = StarPool.GetHeight(slot),
		                Tint = EngineColor.White
		            });
		        }
		        return;
		    }

		    // Fog is tested only for the slots handled here, so a change in fog alone does not
		    // update a star until its slot is dirtied or a reset is requested.
		    StarGpuChangeTracker.ConsumeDirtySlots(_dirtyStarSlots);
		    for (int index = 0; index < _dirtyStarSlots.Count; index++)
		    {
		        int slot = _dirtyStarSlots[index];
		        if (slot < 0 || slot >= StarPool.Capacity)
		            continue;
		        if (!StarPool.GetActive(slot) || !StarPool.IsExposed(slot))
		        {
		            _starPersistentBuffer.ClearDynamicSlot(slot);
		            continue;
		        }
		        Vector3 starPosition = StarPool.GetPosition(slot);
		        if (!IsStarVisible(starPosition.X, starPosition.Y))
		        {
		            _starPersistentBuffer.ClearDynamicSlot(slot);
		            continue;
		        }
		        _starPersistentBuffer.UpdateDynamicSlot(slot, new GpuSpriteInstance
		        {
		            Sprite = StarPool.GetSprite(slot),
		            WorldPosition = starPosition,
		            Width = StarPool.GetWidth(slot),
		            Height = StarPool.GetHeight(slot),
		            Tint = EngineColor.White
		        });
		    }
		}

		
		/// <summary>
		/// A half-sine hop over a 0.12 s timer, subtracted from y so the sprite rises and falls
		/// back. A timer of 0.12 gives sin(0) = 0, 0.06 gives sin(π/2) × 6 = 6 px, and 0 or less
		/// gives no offset.
		/// </summary>
		private static float GetTerrainBounceOffset(float remainingTime)
		{
			return remainingTime <= 0f ? 0f :
				MathF.Sin((1f - remainingTime / 0.12f) * MathF.PI) *
					6f;
		}
		/// <summary>
		/// Builds one instance per hostile bot slot. Bots visible under fog draw normally and are
		/// remembered; a bot that moves into fog fades out at its last visible position over 0.4 s;
		/// hidden or spriteless slots get zero-size instances. The dense upload keeps slot N at
		/// instance N.
		/// </summary>
		public void SynchronizePersistentBots()
		{
			int count = BotCollectorPool.Count;
			// With no bots it uploads an empty range and resets the timestamp, so the first frame
			// after bots reappear has a fade step of zero.
			if (count <= 0)
			{
				_botPersistentBuffer.UpdateDenseDynamicRange(_botRenderInstances, 0);
				_botFogFadeTimestamp = 0;
				return;
			}

			// Frame time comes from Stopwatch ticks divided by Stopwatch.Frequency. The very first
			// sync uses 0.
			long now = System.Diagnostics.Stopwatch.GetTimestamp();
			float frameSeconds = _botFogFadeTimestamp == 0 ? 0f :
				(float)((double)(now - _botFogFadeTimestamp) / System.Diagnostics.Stopwatch.Frequency);
			_botFogFadeTimestamp = now;
			// Frame time is capped at 0.1 s, so a stall cannot remove more than 63.75 alpha at
			// once. At 60 fps (about 0.0167 s) the step is about 10.6, so full alpha fades out in
			// roughly 24 frames.
			float maxFadeStep = System.Math.Clamp(frameSeconds, 0f, 0.1f) * 255f / BOT_FOG_FADE_SECONDS;
			FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
			bool fogEnabled = fogMode != FogOfWarMode.Disabled;
			var visibilityFog = Core.FogOfWar;
			for (int slot = 0; slot < count; slot++)
			{
				float x = BotCollectorPool.X[slot];
				float y = BotCollectorPool.Y[slot];
				float width = BotCollectorPool.Width[slot];
				float height = BotCollectorPool.Height[slot];
				bool visible = BotCollectorPool.Visible[slot];
				float terrainBounceOffset = GetTerrainBounceOffset(
					BotCollectorPool.TerrainBounceTimer[slot]);
				var botInstance = BotCollectorPool.Instances[slot];
				// A different object in this slot means the pool reused it. Fade alpha and the
				// snapshot reset so the new bot never inherits the old one's fade-out.
				if (!ReferenceEquals(_botFadeOwners[slot], botInstance))
				{
					_botFadeOwners[slot] = botInstance;
					_botFogFadeAlpha[slot] = 0f;
					_botLastVisibleRenderInstances[slot] = default;
				}
				Sprite? sprite = null;
				// The frame comes from the bot's 32-direction sprite set by RenderFrameIndex. A
				// missing set or an out-of-range index leaves sprite null, and the slot is hidden
				// below.
				if (botInstance?.Entity?.DirSprite32?.Frames is { } frames)
				{
					int frameIndex = BotCollectorPool.RenderFrameIndex[slot];
					if (frameIndex >= 0 && frameIndex < frames.Length)
						sprite = frames[frameIndex];
				}
				bool visibleNow = visible;

				// visible is the pool's own flag. visibleNow also applies the fog rules, and both
				// are needed: visible decides whether fade state survives, visibleNow whether the
				// bot draws at full opacity.
				if (visibleNow && fogEnabled)
				{
					FogTileState state = visibilityFog.GetStateAtWorld(x, y);
					visibleNow = fogMode switch
					{
						FogOfWarMode.Enabled or FogOfWarMode.EnabledSelfHealing => state == FogTileState.Visible,
						FogOfWarMode.Shroud => state != FogTileState.Unknown,
						_ => visibleNow
					};
				}

				// Hidden slots still get an instance with zero width and height, so the dense
				// range stays the same length as the pool and every later slot keeps its index.
				if (!visible || sprite == null || width <= 0f || height <= 0f)
				{
					// Reset transient fade/cache state only when the bot truly leaves world space.
					// Do not clear it merely because it is outside the current fog mask.
					_botFogFadeAlpha[slot] = 0f;
					_botLastVisibleRenderInstances[slot] = default;
					_botRenderInstances[slot] = new GpuSpriteInstance
					{
						Sprite = botInstance?.Entity?.DirSprite32?.Frames?[0],
						WorldPosition = new Vector3(x, y, 0f),
						Width = 0,
						Height = 0,
						Tint = EngineColor.White
					};
					continue;
				}

				if (visibleNow)
				{
					// Visible bots cache their current sprite so that it can fade out
					// at the last visible position once the bot enters fog.
					_botFogFadeAlpha[slot] = 255f;
					// The snapshot holds the bounced position and the size truncated to int, so a
					// bot fading in fog keeps its last frame and height offset.
					_botLastVisibleRenderInstances[slot] = new GpuSpriteInstance
					{
						Sprite = sprite,
						WorldPosition = new Vector3(x, y - terrainBounceOffset, 0f),
						Width = (int)width,
						Height = (int)height,
						Tint = EngineColor.White
					};
					_botRenderInstances[slot] = _botLastVisibleRenderInstances[slot];
				}
				else
				{
					// Outside the mask, gradually fade the last known sprite instead
					// of revealing it at full opacity.
					_botFogFadeAlpha[slot] = MathF.Max(
						0f,
						_botFogFadeAlpha[slot] - maxFadeStep);
					// While alpha is above 0 the snapshot is drawn with that alpha as its tint,
					// cast to a byte. 255 − 10.6 = 244.4 becomes 244. At 0, or with no snapshot,
					// the slot gets a zero-size instance.
					if (_botFogFadeAlpha[slot] > 0f && _botLastVisibleRenderInstances[slot].Sprite is not null)
					{
						var instance = _botLastVisibleRenderInstances[slot];
						instance.Tint = new EngineColor(
							255, 255, 255, (byte)_botFogFadeAlpha[slot]);
						_botRenderInstances[slot] = instance;
					}
					else
					{
						_botRenderInstances[slot] = new GpuSpriteInstance
						{
							Sprite = botInstance?.Entity?.DirSprite32?.Frames?[0],
							WorldPosition = new Vector3(x, y, 0f),
							Width = 0,
							Height = 0,
							Tint = EngineColor.White
						};
					}
				}
			}
			// Uploads exactly count instances, so slots beyond the current pool count are not
			// drawn.
			_botPersistentBuffer.UpdateDenseDynamicRange(_botRenderInstances, count);
		}
		
		/// <summary>
		/// Same layout as SynchronizePersistentBots without the fade. A friendly bot hidden by fog
		/// disappears at once, and nothing is cached per slot.
		/// </summary>
		public  void SynchronizePersistentFriendlyBots()
		{
			int count = FriendlyBotCollectorPool.Count;
			if (count <= 0)
			{
				_friendlyBotPersistentBuffer.UpdateDenseDynamicRange(_friendlyBotRenderInstances, 0);
				return;
			}

			FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
			bool fogEnabled = fogMode != FogOfWarMode.Disabled;
			var visibilityFog = Core.FogOfWar;
			for (int slot = 0; slot < count; slot++)
			{
				float x = FriendlyBotCollectorPool.X[slot];
				float y = FriendlyBotCollectorPool.Y[slot];
				float width = FriendlyBotCollectorPool.Width[slot];
				float height = FriendlyBotCollectorPool.Height[slot];
				bool visible = FriendlyBotCollectorPool.Visible[slot];
				float terrainBounceOffset = GetTerrainBounceOffset(
					FriendlyBotCollectorPool.TerrainBounceTimer[slot]);
				// Here fog overwrites visible directly, so a fogged friendly bot takes the same
				// zero-size path as one that is really gone.
				if (visible && fogEnabled)
				{
					FogTileState state = visibilityFog.GetStateAtWorld(x, y);
					visible = fogMode switch
					{
						FogOfWarMode.Enabled or FogOfWarMode.EnabledSelfHealing => state == FogTileState.Visible,
						FogOfWarMode.Shroud => state != FogTileState.Unknown,
						_ => visible
					};
				}
				var botInstance = FriendlyBotCollectorPool.Instances[slot];
				Sprite? sprite = null;
				if (botInstance?.Entity?.DirSprite32?.Frames is { } frames)
				{
					int frameIndex = FriendlyBotCollectorPool.RenderFrameIndex[slot];
					if (frameIndex >= 0 && frameIndex < frames.Length)
						sprite = frames[frameIndex];
				}

				// Zero-size instances keep the dense range aligned with FriendlyBotCollectorPool
				// slots.
				if (!visible || sprite == null || width <= 0f || height <= 0f)
				{
					_friendlyBotRenderInstances[slot] = new GpuSpriteInstance
					{
						Sprite = botInstance?.Entity?.DirSprite32?.Frames?[0],
						WorldPosition = new Vector3(x, y, 0f),
						Width = 0,
						Height = 0,
						Tint = EngineColor.White
					};
					continue;
				}

				_friendlyBotRenderInstances[slot] = new GpuSpriteInstance
				{
					Sprite = sprite,
					WorldPosition = new Vector3(x, y - terrainBounceOffset, 0f),
					Width = (int)width,
					Height = (int)height,
					Tint = EngineColor.White
				};
			}
			// Uploads exactly count instances, as in the hostile sync.
			_friendlyBotPersistentBuffer.UpdateDenseDynamicRange(_friendlyBotRenderInstances, count);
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
		    // Walls are drawn before buildings, so a building overlapping a wall appears on top.
		    DrawPersistentWalls();
		    DrawPersistentBuildings();
		}

		public void DrawPersistentBots()
		{
		    _botPersistentBuffer.Draw(_projection, _view);
		}

		public  void DrawPersistentFriendlyBots()
		{
		    _friendlyBotPersistentBuffer.Draw(_projection, _view);
		}

		public void DrawBotLabels()
		{
			_botLabelPersistentBuffer.Draw(_projection, _view);
		}

		/// <summary>
		/// Rebuilds every label each call. Hostile bots get yellow "H" plus the slot number and
		/// friendly bots cyan "F" plus the slot number, shown only where a bot's health bar would
		/// be visible. Slot 42 gives "H42", three glyphs.
		/// </summary>
		public void SynchronizeBotLabels()
		{
		    _botLabels.Clear();
		    AppendHostileBotLabels();
		    AppendFriendlyBotLabels();
		    // Sizing counts every character, newlines included, so capacity is never smaller than
		    // the glyphs written.
		    int requiredCharacters = 0;
		    for (int index = 0; index < _botLabels.Count; index++)
		        requiredCharacters += _botLabels[index].Text.Length;
		    EnsurePersistentBotLabelCapacity(requiredCharacters);
		    int glyphCount = 0;
		    for (int index = 0; index < _botLabels.Count; index++)
		        AppendBotLabelGlyphs(_botLabels[index], ref glyphCount);
		    _botLabelPersistentBuffer.UpdateDenseGpuRange(_botLabelGlyphInstances, glyphCount);
		}

		/// <summary>
		/// Uses the same camera and fog test as health bars, so a label appears exactly where a
		/// health bar could.
		/// </summary>
		private void AppendHostileBotLabels()
		{
			FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
			for (int slot = 0; slot < BotCollectorPool.Count; slot++)
			{
				float worldX = BotCollectorPool.X[slot];
				float worldY = BotCollectorPool.Y[slot];
				float width = BotCollectorPool.Width[slot];
				float height = BotCollectorPool.Height[slot];
				if (!IsBotHealthBarVisible(worldX, worldY, width, height, fogMode))
					continue;
				CalculateBotOverlayPosition(worldX, worldY, width, height, out float overlayX, out float overlayY);
				// The label sits 16 px above the bar position, i.e. at worldY − 6 − 16 = worldY −
				// 22, with its left edge on the bar's left edge.
				_botLabels.Add(new BotLabelInstance
				{
					Text = $"H{slot}",
					WorldX = overlayX,
					WorldY = overlayY - 16f,
					Color = new EngineColor(255, 255, 0, 255)
				});
			}
		}

		private void AppendFriendlyBotLabels()
		{
			FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
			for (int slot = 0; slot < FriendlyBotCollectorPool.Count; slot++)
			{
				float worldX = FriendlyBotCollectorPool.X[slot];
				float worldY = FriendlyBotCollectorPool.Y[slot];
				float width = FriendlyBotCollectorPool.Width[slot];
				float height = FriendlyBotCollectorPool.Height[slot];
				if (!IsBotHealthBarVisible(worldX, worldY, width, height, fogMode))
					continue;
				CalculateBotOverlayPosition(worldX, worldY, width, height, out float overlayX, out float overlayY);
				_botLabels.Add(new BotLabelInstance
				{
					Text = $"F{slot}",
					WorldX = overlayX,
					WorldY = overlayY - 16f,
					Color = new EngineColor(0, 255, 255, 255)
				});
			}
		}

		/// <summary>
		/// Centres a 20 px bar over the sprite and puts it 6 px above the sprite's top. A bot at x
		/// = 100 with width 32 gives overlayX = 100 + 16 − 10 = 106. The local constants carry the
		/// same values as BAR_WIDTH, BAR_HEIGHT and VERTICAL_OFFSET.
		/// </summary>
		private static void CalculateBotOverlayPosition(
			float worldX,
			float worldY,
			float width,
			float height,
			out float overlayX,
			out float overlayY)
		{
			const float verticalOffset = 4f;
			const float barLength = 20f;
			const float barThickness = 2f;
			overlayX = worldX + width * 0.5f - barLength * 0.5f;
			overlayY = worldY - verticalOffset - barThickness;
		}
		
		
		/// <summary>
		/// Sizes the terrain system's chunk storage from the terrain's render chunk grid. A null
		/// terrain throws ArgumentNullException.
		/// </summary>
		public void BuildPersistentTerrainChunkStorage(TerrainSystem terrain)
		{
			if (terrain == null)
				throw new ArgumentNullException(nameof(terrain));

			_terrainInstancingSystem.InitializeChunkStorage(
				terrain.RenderChunksX,
				terrain.RenderChunksY);
		}

		/// <summary>
		/// Grows both the GPU buffer and the CPU array to at least requiredCapacity, never below 1.
		/// The array grows to exactly that length.
		/// </summary>
		private void EnsurePersistentHealthBarCapacity(int requiredCapacity)
		{
			requiredCapacity = System.Math.Max(1, requiredCapacity);
			_healthBarPersistentBuffer.EnsureDynamicCapacity(requiredCapacity);
			if (_healthBarInstances.Length < requiredCapacity)
				Array.Resize(ref _healthBarInstances, requiredCapacity);
		}

		/// <summary>
		/// Grows the glyph buffer and array like the health-bar helper. When EnsureDynamicCapacity
		/// reports true, the font atlas is set on the buffer again.
		/// </summary>
		private void EnsurePersistentBotLabelCapacity(int requiredCapacity)
		{
			requiredCapacity = System.Math.Max(1, requiredCapacity);
			bool atlasChanged = _botLabelPersistentBuffer.EnsureDynamicCapacity(requiredCapacity);
			if (_botLabelGlyphInstances.Length < requiredCapacity)
				Array.Resize(ref _botLabelGlyphInstances, requiredCapacity);
			if (atlasChanged)
				_botLabelPersistentBuffer.SetAtlasTexture(_textRenderingSystem.GetFontTextureId());
		}

		/// <summary>
		/// Writes one 20 × 20 glyph quad at the next free index and advances glyphCount. The caller
		/// must already have ensured capacity for it.
		/// </summary>
		private void AppendBotLabelGlyph(
			ref int glyphCount,
			char character,
			float worldX,
			float worldY,
			EngineColor color)
		{
			TextRenderingSystem.GetGlyphUV(character, out float u0, out float v0, out float u1, out float v1);
			_botLabelGlyphInstances[glyphCount++] = new SpriteInstanceGpu
			{
				WorldX = worldX,
				WorldY = worldY,
				Width = BAR_WIDTH,
				Height = BAR_WIDTH,
				ColorR = color.R / 255f,
				ColorG = color.G / 255f,
				ColorB = color.B / 255f,
				ColorA = color.A / 255f,
				U0 = u0,
				V0 = v0,
				U1 = u1,
				V1 = v1
			};
		}

		/// <summary>
		/// Lays out one label with the same rules as HUD text: 8 px advance, a newline returning to
		/// the label's x and dropping 20 px, and positions truncated to whole pixels.
		/// </summary>
		private void AppendBotLabelGlyphs(BotLabelInstance label, ref int glyphCount)
		{
			float cursorX = label.WorldX;
			float cursorY = label.WorldY;
			for (int characterIndex = 0; characterIndex < label.Text.Length; characterIndex++)
			{
				char character = label.Text[characterIndex];
				if (character == '\n')
				{
					cursorX = label.WorldX;
					cursorY += BAR_WIDTH;
					continue;
				}
				AppendBotLabelGlyph(ref glyphCount, character, (int)cursorX, (int)cursorY, label.Color);
				cursorX += BOT_LABEL_GLYPH_ADVANCE;
			}
		}

		/// <summary>
		/// Culls against the camera rectangle, then tests fog at the bot's top-left corner (worldX,
		/// worldY) only, so a bot whose corner is fogged is treated as hidden.
		/// </summary>
		private bool IsBotHealthBarVisible(float worldX, float worldY, float width, float height, FogOfWarMode fogMode)
		{
			if (!IsVisible(worldX, worldY, worldX + width, worldY + height))
				return false;
			if (fogMode == FogOfWarMode.Disabled)
				return true;

			// Same mode rules as IsStarVisible: Enabled modes need Visible, Shroud needs anything
			// but Unknown.
			FogTileState state = Core.FogOfWar.GetStateAtWorld(worldX, worldY);
			if (fogMode == FogOfWarMode.Enabled || fogMode == FogOfWarMode.EnabledSelfHealing)
				return state == FogTileState.Visible;
			// Any mode other than the ones tested above ends here and counts as visible.
			return fogMode != FogOfWarMode.Shroud || state != FogTileState.Unknown;
		}

		/// <summary>
		/// Only damaged bots get a bar: dead (health ≤ 0), invalid (max ≤ 0) and full-health bots
		/// are skipped. Visibility uses the shared camera and fog test.
		/// </summary>
		private void AppendHostileBotHealthBars(ref int instanceCount, FogOfWarMode fogMode)
		{
			for (int slot = 0; slot < BotCollectorPool.Count; slot++)
			{
				float health = BotCollectorPool.Health[slot];
				float maxHealth = BotCollectorPool.MaxHealth[slot];
				if (health <= 0f || maxHealth <= 0f || health >= maxHealth)
					continue;

				float worldX = BotCollectorPool.X[slot];
				float worldY = BotCollectorPool.Y[slot];
				float width = BotCollectorPool.Width[slot];
				float height = BotCollectorPool.Height[slot];
				if (!IsBotHealthBarVisible(worldX, worldY, width, height, fogMode))
					continue;

				// Fill length is 20 × health/max, clamped and at least 1 px. Health 30 of 120
				// gives 5 px, and 0.5 of 100 gives 0.1, raised to 1 px.
				float barFill = System.Math.Max(1f, BAR_WIDTH * System.Math.Clamp(health / maxHealth, 0f, 1f));
				float overlayX = worldX + width * 0.5f - BAR_WIDTH * 0.5f;
				float overlayY = worldY - VERTICAL_OFFSET - BAR_HEIGHT;
				AppendHealthBarInstance(ref instanceCount, overlayX, overlayY, barFill);
			}
		}

		private void AppendFriendlyBotHealthBars(ref int instanceCount, FogOfWarMode fogMode)
		{
			for (int slot = 0; slot < FriendlyBotCollectorPool.Count; slot++)
			{
				float health = FriendlyBotCollectorPool.Health[slot];
				float maxHealth = FriendlyBotCollectorPool.MaxHealth[slot];
				if (health <= 0f || maxHealth <= 0f || health >= maxHealth)
					continue;

				float worldX = FriendlyBotCollectorPool.X[slot];
				float worldY = FriendlyBotCollectorPool.Y[slot];
				float width = FriendlyBotCollectorPool.Width[slot];
				float height = FriendlyBotCollectorPool.Height[slot];
				if (!IsBotHealthBarVisible(worldX, worldY, width, height, fogMode))
					continue;

				float barFill = System.Math.Max(1f, BAR_WIDTH * System.Math.Clamp(health / maxHealth, 0f, 1f));
				float overlayX = worldX + width * 0.5f - BAR_WIDTH * 0.5f;
				float overlayY = worldY - VERTICAL_OFFSET - BAR_HEIGHT;
				AppendHealthBarInstance(ref instanceCount, overlayX, overlayY, barFill);
			}
		}

		/// <summary>
		/// The player gets a bar only when damaged, by the same rule as bots. Only camera culling
		/// applies here, with no fog test.
		/// </summary>
		private void AppendPlayerHealthBar(ref int instanceCount)
		{
			Player? player = Core.Player1;
			if (player == null || player.HP <= 0 || player.MaxHP <= 0 || player.HP >= player.MaxHP)
				return;

			float worldX = player.WorldPosition.X;
			float worldY = player.WorldPosition.Y;
			float width = player.Width;
			float height = player.Height;
			if (!IsVisible(worldX, worldY, worldX + width, worldY + height))
				return;

			// HP is an integer, so the cast makes the ratio a float division. 45 of 60 gives 0.75
			// × 20 = 15 px.
			float barFill = System.Math.Max(1f,
				BAR_WIDTH * System.Math.Clamp((float)player.HP / player.MaxHP, 0f, 1f));
			float overlayX = worldX + width * 0.5f - BAR_WIDTH * 0.5f;
			float overlayY = worldY - VERTICAL_OFFSET - BAR_HEIGHT;
			AppendHealthBarInstance(ref instanceCount, overlayX, overlayY, barFill);
		}

		/// <summary>
		/// Every live building inside the camera rectangle gets a bar. No health is read and no fog
		/// test is applied, and the fill is always Max(1, 20) = 20 px.
		/// </summary>
		private void AppendBuildingHealthBars(ref int instanceCount)
		{
			for (int index = 0; index < Core.BuildingsList.Count; index++)
			{
				Building? building = Core.BuildingsList[index];
				if (building == null || building.IsDestroyed)
					continue;


				float worldX = building.WorldPosition.X;
				float worldY = building.WorldPosition.Y;
				float width = building.Width;
				float height = building.Height;

				if (!IsVisible(worldX, worldY, worldX + width, worldY + height))
					continue;

				float barFill = System.Math.Max(1f, BAR_WIDTH);
				float overlayX = worldX + width * 0.5f - BAR_WIDTH * 0.5f;
				float overlayY = worldY - VERTICAL_OFFSET - BAR_HEIGHT;
				AppendHealthBarInstance(ref instanceCount, overlayX, overlayY, barFill);
			}
		}

		/// <summary>
		/// Same rule as for buildings: every live, on-screen wall gets a full 20 px bar, whatever
		/// its health or fog.
		/// </summary>
		private void AppendWallHealthBars(ref int instanceCount)
		{
			for (int index = 0; index < Core.WallsList.Count; index++)
			{
				Wall? wall = Core.WallsList[index];
				if (wall == null || wall.IsDestroyed)
					continue;


				float worldX = wall.WorldPosition.X;
				float worldY = wall.WorldPosition.Y;
				float width = wall.Width;
				float height = wall.Height;

				if (!IsVisible(worldX, worldY, worldX + width, worldY + height))
					continue;


				float barFill = System.Math.Max(1f, BAR_WIDTH);
				float overlayX = worldX + width * 0.5f - BAR_WIDTH * 0.5f;
				float overlayY = worldY - VERTICAL_OFFSET - BAR_HEIGHT;
				AppendHealthBarInstance(ref instanceCount, overlayX, overlayY, barFill);
			}
		}

		/// <summary>
		/// Every bar is solid red, 2 px high, with the full UV rect of the white texture. The
		/// caller must already have made room at instanceCount.
		/// </summary>
		private void AppendHealthBarInstance(ref int instanceCount, float worldX, float worldY, float width)
		{
			_healthBarInstances[instanceCount++] = new SpriteInstanceGpu
			{
				WorldX = worldX,
				WorldY = worldY,
				Width = width,
				Height = BAR_HEIGHT,
				ColorR = 1f,
				ColorG = 0f,
				ColorB = 0f,
				ColorA = 1f,
				U0 = 0f,
				V0 = 0f,
				U1 = 1f,
				V1 = 1f
			};
		}

		/// <summary>
		/// Rebuilds all health bars each call. Capacity is one bar per bot, building and wall plus
		/// one for the player. Each append path adds at most one bar per entry, so instanceCount
		/// cannot pass that total.
		/// </summary>
		public  void SynchronizePersistentHealthBars()
		{
			int requiredBars = BotCollectorPool.Count + FriendlyBotCollectorPool.Count +
				Core.BuildingsList.Count + Core.WallsList.Count + 1;
			EnsurePersistentHealthBarCapacity(requiredBars);

			int instanceCount = 0;
			FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
			// Append order is draw order: bot bars first, then the player, then buildings and
			// walls, so later bars are drawn over earlier ones where they overlap.
			AppendHostileBotHealthBars(ref instanceCount, fogMode);
			AppendFriendlyBotHealthBars(ref instanceCount, fogMode);
			AppendPlayerHealthBar(ref instanceCount);
			AppendBuildingHealthBars(ref instanceCount);
			AppendWallHealthBars(ref instanceCount);
			_healthBarPersistentBuffer.UpdateDenseGpuRange(_healthBarInstances, instanceCount);
		}

		/// <summary>
		/// Draws the bars from the last synchronize in world space with the camera view.
		/// </summary>
		public void DrawPersistentHealthBars()
		{
			_healthBarPersistentBuffer.Draw(_projection, _view);
		}
	}
}
