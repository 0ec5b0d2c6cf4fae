/// <summary>
/// Byte-backed harvester states; Idle is an alias of SeekingStars, so both have value zero and
/// compare equal.
/// </summary>
public enum HarvesterState : byte
{
    SeekingStars,
    Harvesting,
    CargoFull,
    ReturningToRefinery,
    WaitingForRefinery,
    Unloading,
    LeavingRefinery,
    ReturningToField,
    ReturningToBase,
    SeekingRepairBay,
    Repairing,
    Idle = SeekingStars
}
