/*
 * Names the profiled engine sections, grouped by blank lines into tick, input, simulation,
 * placement, terrain and render stages. Members take implicit values starting at zero with
 * EngineTick. Because Count is declared last, its value equals the number of sections before it,
 * so it can size arrays indexed by this enum.
 */
namespace MyFourthGame.Engine.Debug
{
    public enum EngineProfileSection
    {
        EngineTick,

        UnifiedDelta,
        MinimapTick,
        SettingsLookup,
        LoadingUpdate,
        FadeOutUpdate,
        ModalPopupUpdate,
        PendingPauseMenu,

        MinimapInput,
        GlobalInput,
        EditorTransition,
        CameraModeInput,
        FogModeInput,
        FpsInput,

        TimeAndSpawnScheduling,
        BotFreeze,
        DragSystem,
        TerrainTick,
        FogVisibility,
        FogMinimapDirtying,
        BotSpawning,
        WallUpdates,

        FixedStepTotal,
        BotTargeting,
        GameplaySimulation,
        PlayerSimulation,
        BotMovement,
        TowerSimulation,
        BulletSimulation,
        CameraIntentDetection,
        CameraOwnership,
        CameraEdgeScroll,
        CameraSimulation,
        CameraClamp,
        CameraInterpolation,
        VisibleChunks,
        TerrainRefresh,
        StarSpawning,
        RenderSurfaceUpdate,
        MapHudUpdate,
        RtsHudUpdate,

        RtsHudInput,
        MapHudInput,
        PlacementInput,
        TerrainDamageInput,
        CraterInput,

        PlacementUpdate,
        MapPlacementUpdate,
        TerrainPopIn,
        TerrainHealing,
        TerrainPaletteUpdates,
        TerrainChunkDirtying,
        TerrainMinimapDirtying,

        /// <summary>
        /// Render and the Render* members after it cover the drawing stage, with EndFrame closing
        /// the frame.
        /// </summary>
        Render,

        RenderFogUpdate,
        RenderBackground,
        RenderTerrain,
        RenderWorldPass,
        RenderPostFX,
        RenderFog,
        RenderHud,
        RenderMinimap,
        RenderPlacementGrid,
        RenderGhosts,
        RenderOverlays,
        RenderMinimapFbo,

        EndFrame,

        /// <summary>
        /// Count keeps that meaning only while it stays last; a member declared after it would not
        /// be counted.
        /// </summary>
        Count
    }
}
