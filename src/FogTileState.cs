/// <summary>
/// Per-tile fog visibility, one byte each; Unseen is the default.
/// </summary>
public enum FogTileState : byte
{
    Unseen = 0,
    Explored = 1,
    Visible = 2,
    Hidden = Unseen,
    Unexplored = Unseen,
    Unknown = Unseen
}
