/// <summary>
/// Same nine byte-backed members in the same order as BotBehaviour, so equal names share equal
/// values.
/// </summary>
public enum FriendlyBotBehaviour : byte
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
