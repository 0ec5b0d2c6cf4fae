/// <summary>
/// Building kinds, one byte each; None is the zero default value.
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
