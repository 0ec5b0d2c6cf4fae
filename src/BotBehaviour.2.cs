/// <summary>
/// Nine byte-backed bot behaviour values, with Normal as zero and so the default.
/// </summary>
public enum BotBehaviour : byte
{
    Normal,
    Speedy,
    Slow,
    Big,
    Small,
    Crazy,
    Behaved,
    Jumpy,
    Diggy
}
