/// <summary>
/// Bot behaviour variants, one byte each; Normal is the zero default.
/// </summary>
public enum BotBehaviour : byte
{
    Normal = 0,
    Speedy = 1,
    Slow = 2,
    Big = 3,
    Small = 4,
    Crazy = 5,
    Behaved = 6,
    Jumpy = 7,
    Diggy = 8
}
