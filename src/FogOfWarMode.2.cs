/// <summary>
/// Fog of war setting, with Disabled pinned to zero so a default-initialised value means no fog.
/// </summary>
public enum FogOfWarMode
{
    Disabled = 0,
    Enabled,
    EnabledSelfHealing,
    Shroud
}
