/*
 * Plain data classes describing one saved match: a header, presentation data for a save list,
 * world size, game time and one section per live system. Every reference-typed member starts as a
 * new object or an empty array, so a freshly constructed GameSaveData has no null members.
 * GameLoadValidationSystem still null-checks each one, because stored data can carry nulls.
 * GameSaveSnapshotSystem fills these classes from the live world, and GameLoadSystem writes them
 * back.
 */
using System;
using MyFourthGame.Engine.Math;

namespace MyFourthGame.Game.SaveSystem
{
    public sealed class GameSaveData
    {
        /// <summary>
        /// Load accepts only saves whose FormatVersion equals this value, so changing it makes
        /// every existing save fail validation.
        /// </summary>
        public const int CurrentFormatVersion = 3;

        /// <summary>
        /// Defaults to the current version, so a newly built object passes the version check. A
        /// loaded object carries whatever value was stored.
        /// </summary>
        public int FormatVersion { get; set; } = GameSaveData.CurrentFormatVersion;

        public string EngineName { get; set; } = "My4thGame Engine";

        public string GameName { get; set; } = "Ai Command";

        /// <summary>
        /// Set at construction and overwritten with a fresh timestamp by the snapshot. Load
        /// validation does not check it.
        /// </summary>
        public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;

        public SavePresentationData Presentation { get; set; } =
            new SavePresentationData();

        /// <summary>
        /// Both dimensions must be positive. Terrain and fog data are validated against this size,
        /// and the world is rebuilt to it on load.
        /// </summary>
        public int WorldWidthInTiles { get; set; }

        public int WorldHeightInTiles { get; set; }

        /// <summary>
        /// Must be non-negative. Capture takes it from Core.GameTime.Ticks, and the bot lock times
        /// in SessionSaveData are stored as tick counts of the same kind.
        /// </summary>
        public long GameTimeTicks { get; set; }

        public SessionSaveData Session { get; set; } =
            new SessionSaveData();

        public PlayerSaveData Player { get; set; } =
            new PlayerSaveData();

        public CameraSaveData Camera { get; set; } =
            new CameraSaveData();

        public TerrainSaveData Terrain { get; set; } =
            new TerrainSaveData();

        public FogSaveData Fog { get; set; } =
            new FogSaveData();

        /// <summary>
        /// Entries may be null or marked as not existing. The summary statistics skip such entries.
        /// </summary>
        public BuildingSaveData[] Buildings { get; set; } =
            Array.Empty<BuildingSaveData>();

        public WallSaveData[] Walls { get; set; } =
            Array.Empty<WallSaveData>();

        public ScenerySaveData[] Mountains { get; set; } =
            Array.Empty<ScenerySaveData>();

        public ScenerySaveData[] Trees { get; set; } =
            Array.Empty<ScenerySaveData>();

        public StarPoolSaveData Stars { get; set; } =
            new StarPoolSaveData();

        public CollectorPoolSaveData HostileCollectors { get; set; } =
            new CollectorPoolSaveData();

        public CollectorPoolSaveData FriendlyCollectors { get; set; } =
            new CollectorPoolSaveData();
    }

    /// <summary>
    /// For a save to load, the display name must be non-blank, PreviewPng must begin with the PNG
    /// signature and Statistics must be present.
    /// </summary>
    public sealed class SavePresentationData
    {
        public string DisplayName { get; set; } = "";

        /// <summary>
        /// Empty by default, which fails load validation until a preview of at least eight bytes is
        /// assigned.
        /// </summary>
        public byte[] PreviewPng { get; set; } = Array.Empty<byte>();

        public SaveStatisticsData Statistics { get; set; } =
            new SaveStatisticsData();
    }

    /// <summary>
    /// Summary figures computed at save time. Restore never reads them, but load range-checks them:
    /// health 0 to 100, counts non-negative, resources non-negative and finite.
    /// </summary>
    public sealed class SaveStatisticsData
    {
        public int PlayerHealth { get; set; }
        public int FriendlyUnits { get; set; }
        public int HostileUnits { get; set; }
        public int LivingBuildings { get; set; }
        public int ActiveStars { get; set; }
        public float FriendlyStoredResources { get; set; }
        public float HostileStoredResources { get; set; }
    }

    public sealed class SessionSaveData
    {
        /// <summary>
        /// Stored as int but captured through a byte cast, so saved levels fall in 0 to 255. Load
        /// only requires them to be non-negative.
        /// </summary>
        public int PlayerPathfindingLevel { get; set; }
        public int AiPathfindingLevel { get; set; }
        public int PlayerStartingStarCreditsRemaining { get; set; }
        public int AiStartingStarCreditsRemaining { get; set; }
        public int StarsRemaining { get; set; }

        public bool StarSpawnDue { get; set; }
        public bool BotSpawnDue { get; set; }
        public bool BotMoveLocked { get; set; }

        /// <summary>
        /// Absolute game times.  These mirror the
        /// Core.BotMoveLockEndGameTime/Core.BotMoveLockCooldownEndGameTime properties.
        /// </summary>
        public long BotMoveLockEndGameTimeTicks { get; set; }
        /// <summary>
        /// Must be non-negative, like the lock end time above. Load does not compare the two lock
        /// times with each other.
        /// </summary>
        public long BotMoveLockCooldownEndGameTimeTicks { get; set; }
        public bool HudVisible { get; set; }
    }

    /// <summary>
    /// Zoom must be finite and between 0.25 and 4.0 inclusive. FollowStyle holds the int value of a
    /// CameraFollowStyle member.
    /// </summary>
    public sealed class CameraSaveData
    {
        public Vector3 Position { get; set; }

        public Vector3 PreviousPosition { get; set; }

        public Vector3 CurrentPosition { get; set; }

        public Vector3 Velocity { get; set; }

        public float Zoom { get; set; }

        public int FollowStyle { get; set; }
    }

    /// <summary>
    /// Per-tile terrain layers plus the healing queue and clock.
    /// TerrainSystem.ValidateDetachedRestoreData checks them against the saved world size before
    /// restore.
    /// </summary>
    public sealed class TerrainSaveData
    {
        public byte[] TopPaletteIndex { get; set; } = Array.Empty<byte>();

        public byte[] AboveGroundElevation { get; set; } =
            Array.Empty<byte>();

        public bool[] PermanentDamage { get; set; } =
            Array.Empty<bool>();

        public byte[] PopInAlpha { get; set; } = Array.Empty<byte>();
        public byte[] EditorBaselinePalette { get; set; } =
            Array.Empty<byte>();
        public bool[] EditorBaselineHasMemory { get; set; } =
            Array.Empty<bool>();
        public byte[] EditorBaselineElevation { get; set; } =
            Array.Empty<byte>();
        public uint[] HealingGeneration { get; set; } =
            Array.Empty<uint>();

        public bool[] HealingScheduled { get; set; } =
            Array.Empty<bool>();

        public byte[] AboveTerrainTypes { get; set; } =
            Array.Empty<byte>();

        public bool[] ImpassableOverlay { get; set; } =
            Array.Empty<bool>();

        public TerrainHealingEntrySaveData[] HealingQueue { get; set; } =
            Array.Empty<TerrainHealingEntrySaveData>();

        public double TerrainHealingClock { get; set; }
    }

    public sealed class TerrainHealingEntrySaveData
    {
        public int TileIndex { get; set; }
        public uint Generation { get; set; }
        public double DueTime { get; set; }
    }

    /// <summary>
    /// Fog tile states, timers, modes and cached visible-tile lists.
    /// FogOfWarSystem.ValidateDetachedRestoreData checks them against the saved world size before
    /// restore.
    /// </summary>
    public sealed class FogSaveData
    {
        public byte[] TileStates { get; set; } = Array.Empty<byte>();
        public long[] LastSeenTicks { get; set; } = Array.Empty<long>();

        public long LastFowUpdateTicks { get; set; }
        public long NextVisionDebugTimeTicks { get; set; }

        public int LastMode { get; set; }
        public int FogMode { get; set; }
        public int LastEnabledFogMode { get; set; }

        public long SelfHealAccumulatedTimeTicks { get; set; }
        public long LastSeenGlobalTicks { get; set; }

        public Vector3 LastPlayerPosition { get; set; }

        public int[] HealingQueue { get; set; } = Array.Empty<int>();
        public int[] BuildingVisibleTiles { get; set; } =
            Array.Empty<int>();

        public int[] FriendlyUnitVisibleTiles { get; set; } =
            Array.Empty<int>();
        public int HealAuditCursor { get; set; }
    }

    /// <summary>
    /// Exists and IsDestroyed both matter for the summary. Only an entry that exists and is not
    /// destroyed counts as a living building and adds its stored resources.
    /// </summary>
    public sealed class BuildingSaveData
    {
        public bool Exists { get; set; }

        public int StructureId { get; set; }
        public string BuildingType { get; set; }
        public string BuildingId { get; set; }

        public Vector3 WorldPosition { get; set; }
        public float Rotation { get; set; }

        public int Health { get; set; }
        public bool IsDestroyed { get; set; }
        public int SafetyRating { get; set; }

        public float ArcherFireCooldown { get; set; }
        public float ArcherFireInterval { get; set; }

        public float FriendlyStoredStarResources { get; set; }
        public float HostileStoredStarResources { get; set; }

        public long RefineryNextQueueTicket { get; set; }

        public long RefineryHighestIssuedQueueTicket { get; set; }

        public long RefineryDrivewayExitTicket { get; set; }
    }

    public sealed class WallSaveData
    {
        public bool Exists { get; set; }

        public int StructureId { get; set; }
        public string WallId { get; set; }

        public Vector3 WorldPosition { get; set; }
        public float Rotation { get; set; }

        public int Width { get; set; }
        public int Height { get; set; }

        public int Health { get; set; }
        public bool IsDestroyed { get; set; }
    }

    public sealed class ScenerySaveData
    {
        public bool Exists { get; set; }

        public string SceneryType { get; set; }
        public string Name { get; set; }

        public Vector3 WorldPosition { get; set; }
    }

    /// <summary>
    /// Pool layout saved as-is, including the head index and the per-slot Next array.
    /// StarPool.ValidateRestoreData checks its consistency, and ActiveCount also supplies the
    /// ActiveStars summary figure.
    /// </summary>
    public sealed class StarPoolSaveData
    {
        public int Capacity { get; set; }
        public int ActiveCount { get; set; }
        public int FreeHead { get; set; }

        public int[] Next { get; set; } = Array.Empty<int>();
        public StarSlotSaveData[] Slots { get; set; } =
            Array.Empty<StarSlotSaveData>();
    }

    public sealed class StarSlotSaveData
    {
        public bool Active { get; set; }

        public Vector3 Position { get; set; }

        public float PreviousX { get; set; }
        public float PreviousY { get; set; }

        public int Width { get; set; }
        public int Height { get; set; }

        public string SpriteKey { get; set; }
        public string Name { get; set; }

        public int StarType { get; set; }
        public int Value { get; set; }

        public float ResourceHealth { get; set; }
        public float MaximumResourceHealth { get; set; }
        public float RegenerationRate { get; set; }
    }
}
