/// <summary>
/// Fog-of-war mode choices; Disabled is the zero and default value.
/// </summary>
public enum FogOfWarMode
{
    Disabled = 0,
    Enabled = 1,
    EnabledSelfHealing = 2,
    Shroud = 3,
    Off = Disabled
}
