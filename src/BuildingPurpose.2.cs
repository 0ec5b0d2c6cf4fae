/// <summary>
/// Byte-backed building roles, with None as zero, the default of an unset field.
/// </summary>
public enum BuildingPurpose : byte
{
    None,
    ConstructionYard,
    ArcherTower,
    Barracks,
    PowerPlant,
    RadarOutpost,
    Refinery,
    WarFactory,
    RepairBay,
    TechnologyCenter
}
