/*
 * Runs the game for the window host. InitTime loads settings.ini and starts the job workers and
 * audio. The first ticks then step through the loading screen: the sprite atlas and persistent GPU
 * buffers, then the first world. A short fade follows before play. Each play tick advances the
 * game clock and the spawn, grace and freeze timers, handles the global keys, and ticks terrain,
 * fog and spawning. It then steps the simulation at a fixed rate, moves the camera and routes
 * mouse clicks to the HUD, the placement and editor tools or the world. Render draws the loading
 * screen, or the world pass, the post-FX composite and the screen-space layers on top. Core also
 * owns the world objects that every system shares: terrain, fog, camera, player and object lists.
 * StartNewGame and RebuildWorldForLoad replace them for a new match or a loaded save.
 */
using System.Diagnostics;
using System.Drawing;
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Engine.Terrain;
using MyFourthGame.Engine.UI;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Game.SaveSystem;
using Vector3 = MyFourthGame.Engine.Math.Vector3;
using FloatPoint = MyFourthGame.Engine.Math.FloatPoint;
using IntPoint = MyFourthGame.Engine.Math.IntPoint;

namespace MyFourthGame.Engine.Main
{
    public static class Core
    {
        /// <summary>
        /// Menu and FadeOut draw in screen space (OpenGLRenderer uses an identity view), and the
        /// pause menu ignores Escape and clicks in Play and FadeOut. So the loading screen runs in
        /// Menu, the fade to the game in FadeOut and gameplay in Running. Core never enters Play.
        /// </summary>
        public enum GamePhase
        {
            Menu,
            Play,
            FadeOut,
            Running
        }

        /// <summary>
        /// Owner of the single centred notification slot; None (the default) means it is free.
        /// </summary>
        public enum NotificationOwner
        {
            None = 0,
            Zoom,
            FogMode,
            PathfindingUnlock
        }

        /// <summary>
        /// Collector routing tier per faction; each value equals its number, which is what the
        /// player is shown. Level0 has no route solver.
        /// </summary>
        public enum PathfindingLevel : byte
        {
            Level0 = 0,
            Level1 = 1,
            Level2 = 2,
            Level3 = 3,
            Level4 = 4,
            Level5 = 5,
            Level6 = 6
        }

        /// <summary>
        /// Solid-colour minimap markers, filled when the sprite atlas is built and null before.
        /// </summary>
        public static class MiniMapSprites
        {
            public static Sprite Building;
            public static Sprite Wall;
            public static Sprite Mountain;
            public static Sprite Bot;
            public static Sprite Player;
            public static Sprite Star;
            public static Sprite CameraCorner;
            public static Sprite CameraEdge;
        }

        /// <summary>
        /// Target of NotificationPopupSystem's "using static Core.Global". It is empty on purpose:
        /// that file also imports Core statically, and a second ActiveNotificationOwner here would
        /// make the name ambiguous there (CS0229).
        /// </summary>
        public static class Global
        {
        }

        /// <summary>
        /// Simulation step in seconds; the player, bots, towers and bullets advance in steps of
        /// this size and are drawn interpolated between the last two.
        /// </summary>
        private const double FixedStepSeconds = 1.0 / 60.0;
        /// <summary>
        /// Longest frame delta accepted, so a stall or a pause does not fast-forward the world.
        /// </summary>
        private const double MaxFrameSeconds = 0.1;
        /// <summary>
        /// Game time after a world is built or loaded before collectors may move and target.
        /// </summary>
        private const double StartupGraceSeconds = 1.0;
        /// <summary>
        /// Length of the fade from the loading screen to the game.
        /// </summary>
        private const float FadeOutSeconds = 0.5f;
        // Freeze Bots holds every collector still for this long (game time).
        private static readonly TimeSpan BotFreezeDuration = TimeSpan.FromSeconds(5);
        // The next Freeze Bots press is accepted this long after the last one, freeze included.
        private static readonly TimeSpan BotFreezeCooldown = TimeSpan.FromSeconds(20);

        private static readonly EngineColor GhostValidTint = new EngineColor(128, 255, 128, 128);
        private static readonly EngineColor GhostBotOverlapTint = new EngineColor(255, 220, 96, 128);
        private static readonly EngineColor GhostInvalidTint = new EngineColor(255, 96, 96, 128);
        private static readonly EngineColor FpsTextColor = new EngineColor(255, 255, 255, 255);

        private static readonly RTSHUDSystem _rtsHud = new RTSHUDSystem();
        private static readonly MAPHUDSystem _mapHud = new MAPHUDSystem();

        private static long _lastTickTimestamp;
        private static long _lastRenderTimestamp;
        private static bool _spriteAtlasBuilt;
        private static float _fadeElapsed;
        private static double _fixedStepAccumulator;
        private static double _graceRemaining;
        private static double _starSpawnTimer;
        private static double _botSpawnTimer;
        private static float _minimapRefreshTimer;
        private static bool _showFps;
        private static int _fpsFrames;
        private static float _fpsElapsed;
        private static string _fpsText = "";

        public static IRenderer Renderer { get; set; }
        public static GamePhase Phase { get; private set; } = GamePhase.Menu;
        public static bool RequestExit { get; set; }
        public static bool NewGameRequested { get; set; }
        public static bool IsPaused { get; set; }
        /// <summary>
        /// Keeps the pause menu shut while the loading screen and the fade own the screen.
        /// </summary>
        public static bool SuppressPauseMenu { get; private set; } = true;
        public static bool IsMapEditorActive { get; private set; }
        public static bool HUDVisible { get; private set; } = true;
        /// <summary>
        /// Set by the minimap controller while the minimap is held for dragging.
        /// </summary>
        public static bool MinimapOverrideActive { get; set; }
        /// <summary>
        /// Temporary timing instrumentation in the host and the collector systems; off.
        /// </summary>
        public static readonly bool TempDebugInstrumentationEnabledForSharedSystems = false;

        /// <summary>
        /// Last non-empty viewport size in pixels, from EngineTick and Render.
        /// </summary>
        public static int ViewportWidth { get; private set; }
        public static int ViewportHeight { get; private set; }

        /// <summary>
        /// No splash image ships with the game, so this stays null and the loading screen skips
        /// it.
        /// </summary>
        public static Sprite LoadingSplash { get; private set; }
        public static string LoadingText { get; private set; } = "Loading...";
        public static float LoadingProgress { get; private set; }

        /// <summary>
        /// Game clock: advances by the speed-scaled delta on each unpaused tick.
        /// </summary>
        public static TimeSpan GameTime { get; private set; }
        /// <summary>
        /// False for StartupGraceSeconds after a world is built or loaded; collectors wait for it.
        /// </summary>
        public static bool StartupGraceComplete { get; private set; }
        /// <summary>
        /// Freeze Bots is active: collectors neither move nor target until BotMoveLockEndGameTime.
        /// </summary>
        public static bool botMoveLocked { get; private set; }
        public static TimeSpan BotMoveLockEndGameTime { get; private set; }
        public static TimeSpan BotMoveLockCooldownEndGameTime { get; private set; }
        /// <summary>
        /// Live parent stars; the spawner keeps it at or below Gameplay.MaxStars.
        /// </summary>
        public static int StarsRemaining { get; set; }
        /// <summary>
        /// Asks the star spawner for one cluster; raised on the spawn timer and when a star is
        /// taken.
        /// </summary>
        public static bool StarSpawnDue { get; set; }
        /// <summary>
        /// A hostile collector is due; raised on the bot spawn timer below Gameplay.MaxBots.
        /// </summary>
        public static bool BotSpawnDue { get; private set; }
        public static int StarsPlayer { get; set; }
        public static int StarsBot { get; set; }
        public static Random RNG { get; } = new Random();
        /// <summary>
        /// Both start at Level0: the tree holds no unlock rule, and Level0 is the tier the
        /// movement code treats as "no route solver". Loads restore the saved tiers.
        /// </summary>
        public static PathfindingLevel PlayerPathfindingLevel { get; private set; }
        public static PathfindingLevel AiPathfindingLevel { get; private set; }
        public static int refinerybotCount => Settings.Current.Gameplay.RefineryBotSpawnCount;

        public static Player Player1 { get; private set; }
        /// <summary>
        /// One camera for the whole run: the renderer keeps the instance it was built with.
        /// </summary>
        public static Camera Camera { get; } = new Camera();
        public static TerrainSystem Terrain { get; private set; }
        public static TerrainSystem TerrainSystem => Terrain;
        public static AboveTerrainSystem AboveTerrain { get; private set; }
        public static FogOfWarSystem FogOfWar { get; private set; }
        public static DragSystem DragSystem { get; } = new DragSystem();
        /// <summary>
        /// Index equals StructureId; the lists only grow, and loads may leave null slots.
        /// </summary>
        public static List<Building> BuildingsList { get; } = new List<Building>();
        public static List<Wall> WallsList { get; } = new List<Wall>();
        public static List<IPlaceable> MountainsList { get; } = new List<IPlaceable>();
        public static List<IPlaceable> TreesList { get; } = new List<IPlaceable>();
        public static List<BotCollector> BotsList { get; } = new List<BotCollector>();
        public static List<FriendlyBotCollector> FriendlyBotsList { get; } =
            new List<FriendlyBotCollector>();
        public static NotificationOwner ActiveNotificationOwner { get; set; }

        private static Size Viewport => new Size(ViewportWidth, ViewportHeight);

        /// <summary>
        /// First Core call, made before the window is created (the window is sized from the
        /// display settings). Loads settings.ini from the program folder, writing the factory
        /// defaults when it is missing, and shows the validation reason once when the file was
        /// rejected or clamped.
        /// </summary>
        public static void LoadSettings()
        {
            string settingsPath = Path.Combine(AppContext.BaseDirectory, "settings.ini");
            if (!File.Exists(settingsPath))
                SettingsLoader.WriteFactoryDefaults(settingsPath);
            Settings.Load(settingsPath);
            if (SettingsLoader.SettingsPopupPending)
                EngineModalPopup.Show("Invalid Settings", SettingsLoader.ValidationReason);
        }

        /// <summary>
        /// Called from the window's OnLoad, before any sprite or GL object exists: starts the job
        /// workers, audio and the frame clock, and gives the camera its saved follow style and
        /// edge-scroll priority.
        /// </summary>
        public static void InitTime()
        {
            ViewportWidth = Settings.Current.Display.LogicalWidth;
            ViewportHeight = Settings.Current.Display.LogicalHeight;

            JobSystem.Initialize(System.Math.Max(1, Environment.ProcessorCount - 1));
            SoundManager.SetMasterVolume(Settings.Current.Audio.MasterVolume);
            SoundManager.Warmup();

            _lastTickTimestamp = Stopwatch.GetTimestamp();
            _lastRenderTimestamp = _lastTickTimestamp;
        }

        /// <summary>
        /// One update step. The host skips it while paused, while a modal popup is up and on the
        /// tick that starts a new game.
        /// </summary>
        public static void EngineTick(Size viewportSize, IntPoint mousePos, bool isMouseOverMinimap)
        {
            long now = Stopwatch.GetTimestamp();
            double deltaTime = System.Math.Min(
                (now - _lastTickTimestamp) / (double)Stopwatch.Frequency,
                MaxFrameSeconds);
            _lastTickTimestamp = now;
            SetViewport(viewportSize);

            if (Phase == GamePhase.Menu)
            {
                AdvanceLoading();
                return;
            }

            if (Phase == GamePhase.FadeOut)
            {
                _fadeElapsed += (float)deltaTime;
                if (_fadeElapsed >= FadeOutSeconds)
                {
                    Phase = GamePhase.Running;
                    SuppressPauseMenu = false;
                }
                return;
            }

            double scaledDeltaTime = deltaTime * Settings.Current.Gameplay.GameSpeedMultiplier;

            MiniMapRenderer.Tick(deltaTime);
            MiniMapController.Update();
            HandleGlobalKeys();
            AdvanceTimers(scaledDeltaTime);

            if (DragSystem.IsDragging)
                DragSystem.UpdateDrag(InputManager.MousePosition);

            Terrain.Tick(scaledDeltaTime);
            FogOfWar.UpdateVisibility(Settings.Current.FogOfWar.FogMode, PlayerCentre(), GameTime);
            FogOfWar.ClearChangedTiles();

            if (BotSpawnDue && !IsMapEditorActive)
                TrySpawnHostileBot();

            _fixedStepAccumulator += scaledDeltaTime;
            while (_fixedStepAccumulator >= FixedStepSeconds)
            {
                const float step = (float)FixedStepSeconds;
                BotTargetingSystem.Update(step);
                FriendlyBotTargetingSystem.Update(step);
                Player1.Update(step);
                BotMovementSystem.Update(step);
                FriendlyBotMovementSystem.Update(step);
                ArcherTowerSystem.Update(step);
                BulletPool.Update(step, Player1);
                _fixedStepAccumulator -= FixedStepSeconds;
            }

            // CameraSystem.Update starts from CurrentPosition, so the new position is carried
            // over here; nothing else advances it.
            CameraSystem.Instance.Update(
                deltaTime, Player1.WorldPosition, Viewport, mousePos, isMouseOverMinimap);
            Camera.PreviousPosition = Camera.CurrentPosition;
            Camera.CurrentPosition = Camera.Position;

            ChunkSystem.UpdateVisibleChunks(Camera, Viewport);
            ChunkSystem.UpdateChunkVisibilityFromUnits();
            CollectorGpsSystem.Update((float)scaledDeltaTime);
            StarSpawner.TrySpawnPendingStars();

            if (!IsMapEditorActive && HUDVisible)
                _rtsHud.Update(Viewport, mousePos);

            HandleMouseInput();

            // The host marks clicks consumed in its mouse events between ticks, so the flags are
            // cleared only once this tick has read them.
            PlacementSystem.ResetClickConsumed();
            MapPlacementSystem.ResetClickConsumed();
            DragSystem.ResetClickConsumed();
        }

        /// <summary>
        /// Draws one frame; called on every render callback, also while paused.
        /// </summary>
        public static void Render(IRenderer renderer, Size viewportSize)
        {
            if (renderer == null)
                return;

            SetViewport(viewportSize);
            long now = Stopwatch.GetTimestamp();
            float deltaTime = (float)((now - _lastRenderTimestamp) / (double)Stopwatch.Frequency);
            _lastRenderTimestamp = now;

            renderer.BeginFrame();
            if (Phase == GamePhase.Running && renderer is OpenGLRenderer gl)
            {
                RenderGame(gl, deltaTime);
            }
            else
            {
                LoadingScreenRenderer.Render(renderer, ViewportWidth, ViewportHeight);
                if (Phase == GamePhase.FadeOut)
                    renderer.DrawFadeOverlay(Viewport, _fadeElapsed / FadeOutSeconds);
            }

            EngineModalPopup.Render(renderer, ViewportWidth, ViewportHeight);
            renderer.EndFrame();
        }

        /// <summary>
        /// Main menu "New Game": called by the host while the pause menu is open. Builds a fresh
        /// world from the current settings, then closes the menu and unpauses.
        /// </summary>
        public static void StartNewGame()
        {
            NewGameRequested = false;
            BuildNewWorld();
            PauseMenuSystem.Hide();
        }

        /// <summary>
        /// Called by the host after the renderer, terrain and sprites are disposed, so no GL object
        /// is touched here.
        /// </summary>
        public static void DisposeAllSystems()
        {
            JobSystem.Shutdown();
            Renderer = null;
            Player1 = null;
            Terrain = null;
            AboveTerrain = null;
            FogOfWar = null;
        }

        /// <summary>
        /// Replaces the per-world systems with empty ones of the given size. The load path has
        /// already cleared the collectors, world objects, bases and stars, and restores into these
        /// systems afterwards. The player and the camera are kept and restored in place.
        /// </summary>
        public static void RebuildWorldForLoad(int widthInTiles, int heightInTiles)
        {
            FogOfWarMode lastEnabledFogMode = FogOfWar?.LastEnabledFogMode ?? FogOfWarMode.Shroud;

            Terrain?.Dispose();
            Terrain = new TerrainSystem(widthInTiles, heightInTiles);
            Terrain.Initialize();
            AboveTerrain = new AboveTerrainSystem(
                widthInTiles, heightInTiles, TerrainSystem.TileSize);
            FogOfWar = new FogOfWarSystem(widthInTiles, heightInTiles)
            {
                LastEnabledFogMode = lastEnabledFogMode
            };
            TerrainCollision.ResetImpassableOverlay();
            ChunkSystem.Initialize(widthInTiles, heightInTiles, TerrainSystem.TileSize);
            SpatialGrid.Initialize(TerrainSystem.WorldWidth, TerrainSystem.WorldHeight);
            CollectorGpsSystem.Reset();
            BackgroundLayerSystem.BuildBackgroundInstances();

            if (Renderer is OpenGLRenderer gl)
            {
                gl.BuildPersistentBackgroundBuffer(BackgroundLayerSystem.Instances);
                gl.BuildPersistentTerrainChunkStorage(Terrain);
                gl.BuildPersistentHealthBarBuffer();
            }

            MiniMapRenderer.MarkTerrainDirty();
            StartupGraceComplete = false;
            _graceRemaining = StartupGraceSeconds;
            // One full step is left due: the first frame then draws every interpolated object at
            // its current position, and the first tick simulates it at once.
            _fixedStepAccumulator = FixedStepSeconds;
        }

        /// <summary>
        /// Applies the saved session values after the fog restore. Saved pathfinding tiers above
        /// Level6 are clamped to it.
        /// </summary>
        public static void RestorePersistentSessionState(
            long gameTimeTicks,
            int playerPathfindingLevel,
            int aiPathfindingLevel,
            int starsRemaining,
            bool starSpawnDue,
            bool botSpawnDue,
            bool botMoveLocked,
            long botMoveLockEndGameTimeTicks,
            long botMoveLockCooldownEndGameTimeTicks,
            bool hudVisible)
        {
            GameTime = TimeSpan.FromTicks(gameTimeTicks);
            PlayerPathfindingLevel = (PathfindingLevel)System.Math.Min(
                playerPathfindingLevel, (int)PathfindingLevel.Level6);
            AiPathfindingLevel = (PathfindingLevel)System.Math.Min(
                aiPathfindingLevel, (int)PathfindingLevel.Level6);
            StarsRemaining = starsRemaining;
            StarSpawnDue = starSpawnDue;
            BotSpawnDue = botSpawnDue;
            Core.botMoveLocked = botMoveLocked;
            BotMoveLockEndGameTime = TimeSpan.FromTicks(botMoveLockEndGameTimeTicks);
            BotMoveLockCooldownEndGameTime =
                TimeSpan.FromTicks(botMoveLockCooldownEndGameTimeTicks);
            HUDVisible = hudVisible;
            _starSpawnTimer = 0;
            _botSpawnTimer = 0;
        }

        /// <summary>
        /// Adds a friendly harvester at (x, y) and returns it, or null when the pool is full. The
        /// caller sets its harvest state.
        /// </summary>
        public static FriendlyBotCollector SpawnFriendlyBot(float x, float y)
        {
            FriendlyBotCollector bot = new FriendlyBotCollector(Guid.NewGuid().ToString());
            int id = FriendlyBotCollectorPool.SpawnFriendlyBot(x, y);
            if (id < 0)
                return null;

            bot.PoolId = id;
            bot.WorldPosition = new Vector3(x, y, 0f);
            // The pool spawns with size 0; the façade copies the sprite size into its slot.
            bot.Width = bot.Entity.Width;
            bot.Height = bot.Entity.Height;
            FriendlyBotCollectorPool.Instances[id] = bot;
            ChunkSystem.RegisterFriendlyBot(id, x, y);
            FriendlyBotsList.Add(bot);
            return bot;
        }

        /// <summary>
        /// True when the point, in screen pixels, lies on the minimap of the HUD now shown.
        /// </summary>
        public static bool IsMouseOverMinimap(float x, float y)
        {
            return MinimapRect().Contains((int)x, (int)y);
        }

        private static void SetViewport(Size viewportSize)
        {
            if (viewportSize.Width <= 0 || viewportSize.Height <= 0)
                return;

            ViewportWidth = viewportSize.Width;
            ViewportHeight = viewportSize.Height;
        }

        /// <summary>
        /// One loading step per tick, so the loading screen is drawn between them: first the
        /// background sprite, the sprite atlas and the persistent GPU buffers that need it, then
        /// the first world, after which the fade starts.
        /// </summary>
        private static void AdvanceLoading()
        {
            OpenGLRenderer gl = (OpenGLRenderer)Renderer;
            if (!_spriteAtlasBuilt)
            {
                // Sprites loaded after the atlas is built get no atlas UVs, so the background
                // tile is loaded first.
                BackgroundLayerSystem.Initialize();
                gl.RebuildSpriteAtlas();
                gl.BuildPersistentStarBuffer();
                gl.BuildPersistentStructureBuffers();
                gl.BuildPersistentBotBuffer();
                gl.BuildPersistentFriendlyBotBuffer();
                LoadingProgress = 0.5f;
                LoadingText = "Building world...";
                _spriteAtlasBuilt = true;
                return;
            }

            BuildNewWorld();
            LoadingProgress = 1f;
            LoadingText = "Ready";
            Phase = GamePhase.FadeOut;
        }

        /// <summary>
        /// Drops the current match, as the load path does, and builds an empty world at the size
        /// in the settings. The player starts at the map centre with the camera centred on it.
        /// </summary>
        private static void BuildNewWorld()
        {
            DragSystem.ResetForNewGame();
            if (PlacementSystem.IsPlacing)
                PlacementSystem.Cancel();
            MapPlacementSystem.CancelAllTools();
            MapEditorUndoSystem.Clear();
            InputManager.ResetAll();
            BulletPool.Clear();

            CollectorSaveSystem.ClearCollectorsForLoad();
            WorldObjectSaveSystem.ClearWorldObjectsForLoad();
            BaseInfrastructureSystem.Reset();
            StarPool.Clear();
            RebuildWorldForLoad(
                Settings.Current.Terrain.WorldWidthInTiles,
                Settings.Current.Terrain.WorldHeightInTiles);

            Player1 = new Player();
            Player1.WorldPosition = new Vector3(
                (TerrainSystem.WorldWidth - Player1.Width) * 0.5f,
                (TerrainSystem.WorldHeight - Player1.Height) * 0.5f,
                0f);
            FactionEconomySystem.InitializeNewGame();

            GameTime = TimeSpan.Zero;
            StarsRemaining = 0;
            StarSpawnDue = true;
            BotSpawnDue = false;
            botMoveLocked = false;
            BotMoveLockEndGameTime = TimeSpan.Zero;
            BotMoveLockCooldownEndGameTime = TimeSpan.Zero;
            HUDVisible = true;
            PlayerPathfindingLevel = PathfindingLevel.Level0;
            AiPathfindingLevel = PathfindingLevel.Level0;
            StarsPlayer = 0;
            StarsBot = 0;
            _starSpawnTimer = 0;
            _botSpawnTimer = 0;
            NotificationPopupSystem.Reset();

            CameraSystem.Instance.ResetTransient();
            CameraSystem.Instance.State.Reset();
            // The match starts in the follow style and edge-scroll priority the settings menu
            // shows; F5/F6 then change only this match's style.
            CameraSystem.Instance.State.FollowStyle = Settings.Current.Camera.CameraFollow;
            CameraSystem.Instance.State.Priority = Settings.Current.Camera.CameraPriority;
            Camera.SetZoom(1f);
            Camera.Velocity = Vector3.Zero;
            // Centred the way camera follow centres: on the player's position point.
            Camera.Position = new Vector3(
                Player1.WorldPosition.X - ViewportWidth * 0.5f,
                Player1.WorldPosition.Y - ViewportHeight * 0.5f,
                0f);
            Camera.PreviousPosition = Camera.Position;
            Camera.CurrentPosition = Camera.Position;

            OpenGLRenderer gl = (OpenGLRenderer)Renderer;
            gl.BuildPersistentSceneryBuffer();
            gl.InvalidateConstructionArea();
            CollectorGpsSystem.Initialize();
        }

        /// <summary>
        /// Key bindings that only Core reads. Escape is left to the pause menu.
        /// </summary>
        private static void HandleGlobalKeys()
        {
            KeyBindingSettings keys = Settings.Current.KeyBindings;

            if (InputManager.WasBindingJustPressed(keys.ToggleHUD))
            {
                HUDVisible = !HUDVisible;
                if (!HUDVisible && PlacementSystem.IsPlacing)
                    PlacementSystem.Cancel();
            }

            if (InputManager.WasBindingJustPressed(keys.ToggleMapEditor))
                ToggleMapEditor();

            // As in the settings menu, a new follow style also drops the lock a minimap jump or
            // pan left, which only RTS free roam would release.
            if (InputManager.WasBindingJustPressed(keys.CameraModeCentered))
            {
                CameraSystem.Instance.State.FollowStyle = CameraFollowStyle.DiabloCentered;
                CameraSystem.Instance.State.RtsMinimapLock = false;
            }
            if (InputManager.WasBindingJustPressed(keys.CameraModeFreeRoam))
            {
                CameraSystem.Instance.State.FollowStyle = CameraFollowStyle.RTSFree;
                CameraSystem.Instance.State.RtsMinimapLock = false;
            }

            FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
            if (InputManager.WasBindingJustPressed(keys.FogCycle))
            {
                SetFogMode(fogMode switch
                {
                    FogOfWarMode.Shroud => FogOfWarMode.Enabled,
                    FogOfWarMode.Enabled => FogOfWarMode.EnabledSelfHealing,
                    FogOfWarMode.EnabledSelfHealing => FogOfWarMode.Disabled,
                    _ => FogOfWarMode.Shroud
                });
            }
            else if (InputManager.WasBindingJustPressed(keys.FogToggle))
            {
                SetFogMode(fogMode == FogOfWarMode.Disabled
                    ? FogOfWar.LastEnabledFogMode
                    : FogOfWarMode.Disabled);
            }

            if (InputManager.WasBindingJustPressed(keys.ToggleFPS))
                _showFps = !_showFps;

            if (InputManager.WasBindingJustPressed(keys.FreezeBots) &&
                !botMoveLocked &&
                GameTime >= BotMoveLockCooldownEndGameTime)
            {
                botMoveLocked = true;
                BotMoveLockEndGameTime = GameTime + BotFreezeDuration;
                BotMoveLockCooldownEndGameTime = GameTime + BotFreezeCooldown;
            }
        }

        /// <summary>
        /// Entering drops any placement or drag; leaving drops the editor tools and undo history,
        /// keeps the edited terrain as the baseline that healing returns to and refreshes
        /// collector passability.
        /// </summary>
        private static void ToggleMapEditor()
        {
            if (!IsMapEditorActive)
            {
                if (PlacementSystem.IsPlacing)
                    PlacementSystem.Cancel();
                DragSystem.EndDrag();
                IsMapEditorActive = true;
                return;
            }

            MapPlacementSystem.CancelAllTools();
            MapEditorUndoSystem.Clear();
            Terrain.CommitEditorBaseline();
            CollectorGpsSystem.RefreshWorldPassability();
            IsMapEditorActive = false;
        }

        /// <summary>
        /// Same rules as the settings menu's fog control: the mode is saved to settings.ini at
        /// once, and a failed save keeps the old mode.
        /// </summary>
        private static void SetFogMode(FogOfWarMode mode)
        {
            FogOfWarMode previousMode = Settings.Current.FogOfWar.FogMode;
            Settings.Current.FogOfWar.FogMode = mode;
            try
            {
                Settings.PersistValue("FogOfWar", "FogMode", mode);
            }
            catch (Exception exception)
            {
                Settings.Current.FogOfWar.FogMode = previousMode;
                EngineModalPopup.Show("Settings Update Failed", exception.Message);
                return;
            }

            if (mode != FogOfWarMode.Disabled)
                FogOfWar.LastEnabledFogMode = mode;
            if (previousMode == FogOfWarMode.Disabled && mode != FogOfWarMode.Disabled)
                FogOfWar.FullResetAfterFogReenabled();
            MiniMapRenderer.MarkAllFogDirty();
            StarPool.MarkAllActiveStarsDirty();
            FogModePopup.Show($"Fog of War: {mode}");
        }

        /// <summary>
        /// Game clock, spawn timers, startup grace and the end of a bot freeze.
        /// </summary>
        private static void AdvanceTimers(double scaledDeltaTime)
        {
            GameTime += TimeSpan.FromSeconds(scaledDeltaTime);
            GameplaySettings gameplay = Settings.Current.Gameplay;

            _starSpawnTimer += scaledDeltaTime;
            if (_starSpawnTimer >= gameplay.StarSpawnIntervalSeconds)
            {
                _starSpawnTimer = 0;
                StarSpawnDue = true;
            }

            _botSpawnTimer += scaledDeltaTime;
            if (_botSpawnTimer >= gameplay.BotSpawnIntervalSeconds)
            {
                _botSpawnTimer = 0;
                if (BotCollectorPool.Count < gameplay.MaxBots)
                    BotSpawnDue = true;
            }

            if (!StartupGraceComplete)
            {
                _graceRemaining -= scaledDeltaTime;
                StartupGraceComplete = _graceRemaining <= 0;
            }

            if (botMoveLocked && GameTime >= BotMoveLockEndGameTime)
                botMoveLocked = false;
        }

        /// <summary>
        /// Tries one random spot per tick and keeps the request until a spot is passable.
        /// </summary>
        private static void TrySpawnHostileBot()
        {
            float x = (float)(RNG.NextDouble() * TerrainSystem.WorldWidth);
            float y = (float)(RNG.NextDouble() * TerrainSystem.WorldHeight);
            if (TerrainCollision.IsImpassableAtWorld(new Vector3(x, y, 0f)))
                return;

            BotCollector bot = new BotCollector(Guid.NewGuid().ToString());
            int id = BotCollectorPool.SpawnBot(x, y);
            BotSpawnDue = false;
            if (id < 0)
                return;

            bot.PoolId = id;
            bot.WorldPosition = new Vector3(x, y, 0f);
            bot.Width = bot.Entity.Width;
            bot.Height = bot.Entity.Height;
            BotCollectorPool.Instances[id] = bot;
            ChunkSystem.RegisterBot(id, x, y);
            BotsList.Add(bot);
        }

        /// <summary>
        /// Routes this tick's fresh presses: a left press on the pathfinding popup's OK button
        /// closes it and goes no further, a press on the HUD or minimap belongs to the HUD, then
        /// the placement or editor tools see the click, and whatever nothing consumed reaches the
        /// world.
        /// </summary>
        private static void HandleMouseInput()
        {
            bool leftPressed = InputManager.WasMouseJustPressed(MouseButton.Left);
            bool rightPressed = InputManager.WasMouseJustPressed(MouseButton.Right);
            if (leftPressed && PathfindingUnlockPopup.HandleClick(
                    (int)InputManager.MousePosition.X, (int)InputManager.MousePosition.Y))
                return;
            bool hudPress = (leftPressed || rightPressed) && IsMouseOverHud();

            if (hudPress && IsMapEditorActive)
            {
                HandleMapHudClick(leftPressed);
            }
            else if (hudPress)
            {
                if (leftPressed)
                    HandleRtsHudClick();
            }
            else if (IsMapEditorActive)
            {
                // A brush held over the editor bar would paint the world tile under it.
                if (!IsMouseOverHud())
                    MapPlacementSystem.Update();
                if (leftPressed)
                    MapPlacementSystem.HandleClick(MouseButton.Left);
                else if (rightPressed)
                    MapPlacementSystem.HandleClick(MouseButton.Right);
            }
            else
            {
                PlacementSystem.Update();
                if (leftPressed)
                    PlacementSystem.HandleClick(MouseButton.Left);
                else if (rightPressed)
                    PlacementSystem.HandleClick(MouseButton.Right);
            }

            if (hudPress ||
                PlacementSystem.ClickConsumedThisFrame ||
                MapPlacementSystem.ClickConsumedThisFrame ||
                DragSystem.ClickConsumedThisFrame)
                return;

            HandleWorldClick(leftPressed);
        }

        private static void HandleRtsHudClick()
        {
            string type =
                InputManager.IsMouseOver(InputManager.BuildArcherRect) ? "ArcherTower" :
                InputManager.IsMouseOver(InputManager.BuildWallRect) ? "Wall" :
                InputManager.IsMouseOver(InputManager.BuildBarracksRect) ? "Barracks" :
                InputManager.IsMouseOver(InputManager.BuildConstructionYardRect) ? "ConstructionYard" :
                InputManager.IsMouseOver(InputManager.BuildPowerPlantRect) ? "PowerPlant" :
                InputManager.IsMouseOver(InputManager.BuildRadarRect) ? "RadarOutpost" :
                InputManager.IsMouseOver(InputManager.BuildRefineryRect) ? "Refinery" :
                InputManager.IsMouseOver(InputManager.BuildWarFactoryRect) ? "WarFactory" :
                null;
            if (type == null)
                return;

            PlacementSystem.BeginPlacement(type);
            PlacementSystem.ClickConsumedThisFrame = true;
        }

        /// <summary>
        /// Left on a tool icon picks it; on the grass icon, left picks the grass brush and right
        /// the terrain sample brush.
        /// </summary>
        private static void HandleMapHudClick(bool left)
        {
            if (InputManager.IsMouseOver(InputManager.MapGrassBrushRect))
            {
                MapPlacementSystem.BeginBrush(left ? "GrassBrush" : "TerrainSampleBrush");
                return;
            }

            if (!left)
                return;

            if (InputManager.IsMouseOver(InputManager.MapUndoRect))
            {
                MapEditorUndoSystem.Undo();
                // Undo puts mountains and trees back into the lists but does not redraw them.
                ((OpenGLRenderer)Renderer).BuildPersistentSceneryBuffer();
                return;
            }

            string type =
                InputManager.IsMouseOver(InputManager.MapMountainUpRect) ? "MountainUp" :
                InputManager.IsMouseOver(InputManager.MapMountainDownRect) ? "MountainDown" :
                InputManager.IsMouseOver(InputManager.MapMountainLeftRect) ? "MountainLeft" :
                InputManager.IsMouseOver(InputManager.MapMountainRightRect) ? "MountainRight" :
                InputManager.IsMouseOver(InputManager.MapTree1Rect) ? "TreeTall1" :
                InputManager.IsMouseOver(InputManager.MapTree2Rect) ? "TreeTall2" :
                InputManager.IsMouseOver(InputManager.MapTreeBatchRect) ? "TreeBatch1" :
                InputManager.IsMouseOver(InputManager.MapTree3Rect) ? "TreeTall3" :
                null;
            if (type == null)
                return;

            MapPlacementSystem.BeginPlacement(type);
            MapPlacementSystem.ClickConsumedThisFrame = true;
        }

        /// <summary>
        /// In play, a left click sends the tank to the point, DestroyTerrain digs the tile one
        /// layer down, and DropBomb blasts a crater, or raises a mountain with SpeedBoost held.
        /// In the editor, left clicks belong to the sculpt brush; DropBomb ends an active brush,
        /// and with none active makes the crater or mountain, which leaving the editor keeps.
        /// </summary>
        private static void HandleWorldClick(bool leftPressed)
        {
            KeyBindingSettings keys = Settings.Current.KeyBindings;
            Vector3 world = Camera.ScreenToWorld(
                new FloatPoint(InputManager.MousePosition.X, InputManager.MousePosition.Y));

            if (!IsMapEditorActive)
            {
                if (leftPressed)
                {
                    Player1.MoveTarget = new Vector3(
                        world.X - Player1.Width * 0.5f,
                        world.Y - Player1.Height * 0.5f,
                        0f);
                    Player1.HasMoveTarget = true;
                }

                if (InputManager.WasBindingJustPressed(keys.DestroyTerrain))
                {
                    Terrain.WorldToTile(world.X, world.Y, out int tileX, out int tileY);
                    Terrain.DestroySingleLayerAt(tileX, tileY);
                }
            }

            if (!InputManager.WasBindingJustPressed(keys.DropBomb))
                return;

            if (IsMapEditorActive &&
                MapPlacementSystem.CurrentToolMode != MapPlacementSystem.MapToolMode.None)
            {
                MapPlacementSystem.CancelAllTools();
                return;
            }

            if (InputManager.IsKeyDown(InputManager.ParseKey(keys.SpeedBoost)))
                Terrain.RaiseMountain(world);
            else
                Terrain.ExplodeBomb(world);
        }

        private static bool IsMouseOverHud()
        {
            int x = (int)InputManager.MousePosition.X;
            int y = (int)InputManager.MousePosition.Y;
            Rectangle hud = IsMapEditorActive ? MAPHUDLayout.HudRect(Viewport)
                : HUDVisible ? RTSHUDLayout.HudRect(Viewport)
                : Rectangle.Empty;
            return hud.Contains(x, y) || IsMouseOverMinimap(x, y);
        }

        private static Rectangle MinimapRect()
        {
            return IsMapEditorActive
                ? MAPHUDLayout.MinimapRect(Viewport)
                : RTSHUDLayout.MinimapRect(Viewport);
        }

        private static Vector3 PlayerCentre()
        {
            return new Vector3(
                Player1.WorldPosition.X + Player1.Width * 0.5f,
                Player1.WorldPosition.Y + Player1.Height * 0.5f,
                0f);
        }

        /// <summary>
        /// Fog target first (post-FX reads it), GPU sync, the world pass into the world target,
        /// the post-FX composite to the screen, then screen-space layers with the pause menu and
        /// modal popup on top.
        /// </summary>
        private static void RenderGame(OpenGLRenderer gl, float deltaTime)
        {
            int width = ViewportWidth;
            int height = ViewportHeight;
            float alpha = (float)(_fixedStepAccumulator / FixedStepSeconds);

            if (Settings.Current.FogOfWar.FogMode != FogOfWarMode.Disabled)
            {
                FogOfWar.RecomputeWorldFogField();
                FogOfWar.UploadFogMask(gl);
                gl.RenderFog(FogOfWar, Camera, width, height);
            }

            bool showHealthBars = Camera.Zoom >= Settings.Current.Graphics.MinHealthBarZoom;
            gl.SynchronizePersistentStars();
            gl.SynchronizePersistentStructures();
            gl.SynchronizePersistentBots();
            gl.SynchronizePersistentFriendlyBots();
            if (showHealthBars)
                gl.SynchronizePersistentHealthBars();
            SynchronizeConstructionArea(gl);

            gl.BeginWorldPass();
            gl.DrawPersistentBackground();
            TerrainChunkRenderer.Render(gl, Terrain, Camera, width, height);
            gl.DrawPersistentScenery();
            gl.DrawPersistentStars();
            gl.DrawConstructionArea();
            gl.DrawPersistentStructures();
            gl.DrawPersistentBots();
            gl.DrawPersistentFriendlyBots();
            Vector3 playerPosition = Player1.GetInterpolatedPosition(alpha);
            playerPosition.Y -= Player1.GetTerrainBounceOffset();
            gl.DrawSprite(
                Player1.Entity.PlayerImage, playerPosition, Player1.Width, Player1.Height);
            DrawBullets(gl, alpha);
            if (showHealthBars)
                gl.DrawPersistentHealthBars();
            gl.EndWorldPass();
            gl.RenderPostFX();

            DrawPlacementGhosts(gl);
            if (IsMapEditorActive)
                _mapHud.Render(gl, Viewport);
            else if (HUDVisible)
                _rtsHud.Render(gl, Viewport);
            RenderMinimap(gl, deltaTime);
            SaveGameScreenshotSystem.CaptureIfRequested(width, height);

            UpdateFpsText(deltaTime);
            if (_showFps)
                gl.DrawText(_fpsText, 10, 10, FpsTextColor);
            PauseMenuRenderer.Render(gl, width, height);
            // Notices such as "Game Loaded" are raised while the menu is open and show over it.
            FogModePopup.Render(gl, width, height, deltaTime);
            NotificationPopupSystem.Render(gl, width, height, deltaTime);
            PathfindingUnlockPopup.Render(gl, width, height, deltaTime);
        }

        /// <summary>
        /// Full construction bands while an infrastructure building is being placed or a building
        /// is dragged (leaving the dragged one out); otherwise only bases with a power problem.
        /// </summary>
        private static void SynchronizeConstructionArea(OpenGLRenderer gl)
        {
            bool placingInfrastructure = PlacementSystem.IsPlacing &&
                PlacementSystem.Ghost is Building ghost && ghost.ParticipatesInBaseInfrastructure;
            int draggedStructureId =
                DragSystem.IsDragging && DragSystem.CurrentTarget is Building dragged
                    ? dragged.StructureId
                    : -1;
            gl.SynchronizeConstructionArea(
                !placingInfrastructure && draggedStructureId < 0, draggedStructureId);
        }

        /// <summary>
        /// Bullets are found through the visible chunks, which also culls them.
        /// </summary>
        private static void DrawBullets(OpenGLRenderer gl, float alpha)
        {
            foreach (ChunkSystem.Chunk chunk in ChunkSystem.VisibleChunks)
            {
                foreach (int bullet in chunk.BulletIndices)
                {
                    if (BulletPool.TryGetIndex(bullet))
                    {
                        gl.DrawSprite(
                            BulletPool.GetSprite(bullet),
                            BulletPool.GetInterpolatedPosition(bullet, alpha),
                            BulletPool.GetWidth(bullet),
                            BulletPool.GetHeight(bullet));
                    }
                }
            }
        }

        /// <summary>
        /// Placement, wall-line, editor and drag previews tinted by validity: green when the spot
        /// is legal, yellow when bots would be pushed away, red when it is refused.
        /// </summary>
        private static void DrawPlacementGhosts(IRenderer renderer)
        {
            if (IsMapEditorActive)
            {
                if (MapPlacementSystem.IsPlacing && MapPlacementSystem.Ghost != null)
                {
                    DrawGhost(renderer, MapPlacementSystem.Ghost, MapPlacementSystem.Ghost.WorldPosition,
                        MapPlacementSystem.IsPlacementValid, MapPlacementSystem.HasBotOverlap);
                }
                return;
            }

            if (PlacementSystem.IsWallLineActive)
            {
                foreach (PlacementSystem.WallLinePreview piece in PlacementSystem.WallLinePreviews)
                {
                    DrawGhost(renderer, PlacementSystem.Ghost, piece.Position,
                        piece.IsValid, piece.HasBotOverlap);
                }
            }
            else if (PlacementSystem.IsPlacing && PlacementSystem.Ghost != null)
            {
                DrawGhost(renderer, PlacementSystem.Ghost, PlacementSystem.Ghost.WorldPosition,
                    PlacementSystem.IsPlacementValid, PlacementSystem.HasBotOverlap);
            }

            if (DragSystem.IsDragGhostActive && DragSystem.CurrentTarget is IPlaceable dragged)
            {
                DrawGhost(renderer, dragged, dragged.WorldPosition,
                    DragSystem.IsPlacementValid, DragSystem.HasBotOverlap);
            }
        }

        private static void DrawGhost(
            IRenderer renderer, IPlaceable ghost, Vector3 position, bool isValid, bool hasBotOverlap)
        {
            EngineColor tint = !isValid ? GhostInvalidTint
                : hasBotOverlap ? GhostBotOverlapTint
                : GhostValidTint;
            renderer.DrawSpriteTinted(ghost.Sprite, position, ghost.Width, ghost.Height, tint);
        }

        /// <summary>
        /// Redraws the minimap target at Graphics.MinimapUpdateRate times per second and
        /// composites it into the HUD every frame. MiniMapRenderer publishes its own bounds, so
        /// the click bounds are set to the composited rectangle afterwards.
        /// </summary>
        private static void RenderMinimap(OpenGLRenderer gl, float deltaTime)
        {
            _minimapRefreshTimer += deltaTime;
            if (_minimapRefreshTimer >= 1f / Settings.Current.Graphics.MinimapUpdateRate)
            {
                _minimapRefreshTimer = 0f;
                // Prepare redraws dirty chunks into their own targets and then rebinds the
                // screen, so it runs before the minimap pass binds the minimap target.
                MiniMapRenderer.Prepare(gl);
                gl.BeginMinimapPass();
                MiniMapRenderer.Render(gl, ViewportWidth, ViewportHeight, Camera,
                    TerrainSystem.WorldWidth, TerrainSystem.WorldHeight, renderToTarget: true);
                gl.EndMinimapPass();
            }

            Rectangle rect = MinimapRect();
            gl.CompositeMinimap(new Rendering.IntRect(rect.X, rect.Y, rect.Width, rect.Height));
            InputManager.MinimapBounds = new Math.IntRect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// Frames per second averaged over windows of at least one second.
        /// </summary>
        private static void UpdateFpsText(float deltaTime)
        {
            _fpsFrames++;
            _fpsElapsed += deltaTime;
            if (_fpsElapsed < 1f)
                return;

            _fpsText = $"FPS: {_fpsFrames / _fpsElapsed:F0}";
            _fpsFrames = 0;
            _fpsElapsed = 0f;
        }
    }
}
