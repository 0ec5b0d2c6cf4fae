/// <summary>
/// Per-tile fog state stored in one byte, with Unseen as zero and the default.
/// </summary>
public enum FogTileState : byte
{
    Unseen,
    Explored,
    Visible
}
