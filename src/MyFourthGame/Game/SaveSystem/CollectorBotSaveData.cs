/*
 * Plain settable-property classes that System.Text.Json can fill through their parameterless
 * constructors. One object per collector unit holds that unit's scalar state, and a separate
 * object holds the movement runtime values as arrays. Neither class has logic or validation, so
 * value ranges and consistency between fields must be kept by the code that fills and reads them.
 * Array properties start empty, so saved data that leaves one out loads as a zero-length array
 * instead of null.
 */
namespace MyFourthGame.Game.SaveSystem;

/// <summary>
/// One unit's saved state. Properties without an initializer keep their type default when the saved
/// data leaves them out, so BotId is then null.
/// </summary>
public sealed class CollectorSlotSaveData
{
    public string BotId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float VelocityX { get; set; }
    public float VelocityY { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float Speed { get; set; }
    public int TargetId { get; set; }
    /// <summary>
    /// Stored as a byte, so any state value written here has to fit in 0 to 255.
    /// </summary>
    public byte State { get; set; }
    public bool Visible { get; set; }
    public float Health { get; set; }
    public float MaximumHealth { get; set; }
    public float AttackCooldown { get; set; }
    public int BasicBehaviour { get; set; }
    public int TargetStarIndex { get; set; }
    public bool HasTarget { get; set; }
    public bool IsHarvesting { get; set; }
    public int HarvestStarIndex { get; set; }
    public float StarCargo { get; set; }
    public float StarCargoCapacity { get; set; }
    public int HarvestState { get; set; }
    public int TargetBuildingIndex { get; set; }
    public float RetargetTimer { get; set; }
    public float FallbackTimer { get; set; }
    public bool GlobalScanUsedThisWindow { get; set; }
    public float RetargetDelay { get; set; }
    public bool WaitingToRetarget { get; set; }
    public bool IsMoving { get; set; }
    public bool IsTurning { get; set; }
    public byte RenderFrameIndex { get; set; }
    public byte DesiredFrameIndex { get; set; }
    public float TurnStepAccumulator { get; set; }
    public int LastRenderTerrainLevel { get; set; }
    public float TerrainBounceTimer { get; set; }
    public float VisionRadius { get; set; }
    public float RefinerySearchCooldown { get; set; }
    public float RefineryQueueRecheckTimer { get; set; }
    /// <summary>
    /// Kept as a long, so a ticket number of any 64-bit size saves and restores unchanged.
    /// </summary>
    public long RefineryQueueTicket { get; set; }
    public float RefineryExitDirectionX { get; set; }
    public float RefineryExitDirectionY { get; set; }
    public float RefineryExitDistanceRemaining { get; set; }
    public bool HasReachedRefineryApproach { get; set; }
    public float HarvestReturnX { get; set; }
    public float HarvestReturnY { get; set; }
    public bool HasHarvestReturnLocation { get; set; }
    public bool HasReachedReturnField { get; set; }
    public bool IsLevel1Pathfinding { get; set; }
    public float Level1PathDistanceRemaining { get; set; }
    public float Level1PathDirectionX { get; set; }
    public float Level1PathDirectionY { get; set; }
    public byte Level1PathAttempt { get; set; }
    public byte Level1PathBaseDirection { get; set; }
    public byte Level1PathCurrentDirection { get; set; }
    public byte Level1PathDash { get; set; }
    public bool IsLevel2Pathfinding { get; set; }
    /// <summary>
    /// A signed byte, so unlike the byte fields above it can hold negative values, from -128 to
    /// 127.
    /// </summary>
    public sbyte Level2BoundarySide { get; set; }
    public bool IsLevel3Pathfinding { get; set; }
    public float Level3TargetX { get; set; }
    public float Level3TargetY { get; set; }
    public float PushDirectionX { get; set; }
    public float PushDirectionY { get; set; }
    public float PushTimeRemaining { get; set; }
    public bool IsBeingPushed { get; set; }
    public bool PushFromPlacement { get; set; }
    /// <summary>
    /// The three memory logs default to empty arrays, not null, so readers can loop over them
    /// without a null check when the saved data omits them. An explicit null in the JSON would
    /// still replace the default.
    /// </summary>
    public string[] MemoryEvents { get; set; } = Array.Empty<string>();
    public string[] MemoryStats { get; set; } = Array.Empty<string>();
    public string[] MemoryEnvironment { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Holds arrays plus one scalar. Nothing here ties the array lengths to each other, so code that
/// reads them side by side must check each length itself.
/// </summary>
public sealed class CollectorMovementRuntimeSaveData
{
    /// <summary>
    /// One value for the whole object, not one per entry like the arrays below.
    /// </summary>
    public float BotStateDebugTimer { get; set; }
    public bool[] IsLevel4Pathfinding { get; set; } = Array.Empty<bool>();
    public float[] Level4TargetX { get; set; } = Array.Empty<float>();
    public float[] Level4TargetY { get; set; } = Array.Empty<float>();
    public byte[] Level4RotationOffset { get; set; } = Array.Empty<byte>();
    public float[] NextX { get; set; } = Array.Empty<float>();
    public float[] NextY { get; set; } = Array.Empty<float>();
    public float[] StuckTurnAnchorX { get; set; } = Array.Empty<float>();
    public float[] StuckTurnAnchorY { get; set; } = Array.Empty<float>();
    public float[] StuckTurnTime { get; set; } = Array.Empty<float>();
    public bool[] StuckTurnTracking { get; set; } = Array.Empty<bool>();
    public float[] RefineryApproachAnchorX { get; set; } = Array.Empty<float>();
    public float[] RefineryApproachAnchorY { get; set; } = Array.Empty<float>();
    public float[] RefineryApproachBlockedTime { get; set; } = Array.Empty<float>();
    public bool[] RefineryApproachTracking { get; set; } = Array.Empty<bool>();
    public bool[] MovedByLocalSeparation { get; set; } = Array.Empty<bool>();
    public bool[] MovedByPlacementPush { get; set; } = Array.Empty<bool>();
}
