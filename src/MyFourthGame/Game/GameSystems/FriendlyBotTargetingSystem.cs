using MyFourthGame.Engine.Input;

namespace MyFourthGame.Game.GameSystems;

/// <summary>
/// Delegates to <see cref="SharedCollectorTargetingSystem"/> for the friendly (player-owned) side.
/// </summary>
public static class FriendlyBotTargetingSystem
{
    /// <summary>
    /// Runs the shared collector targeting for the friendly side.
    /// </summary>
    public static void Update(float deltaTime)
        => SharedCollectorTargetingSystem.Update(CollectorTargetingFactions.Friendly, deltaTime);

    /// <summary>See <see cref="SharedCollectorTargetingSystem.ConsumeRefinerySearchCalls"/>.</summary>
    public static int ConsumeRefinerySearchCalls()
        => SharedCollectorTargetingSystem.ConsumeRefinerySearchCalls();

    /// <summary>See <see cref="SharedCollectorTargetingSystem.GetTargetingAvgMs"/>.</summary>
    public static double GetTargetingAvgMs()
        => SharedCollectorTargetingSystem.GetTargetingAvgMs();

    /// <summary>See <see cref="SharedCollectorTargetingSystem.ResetFallbackTimer(CollectorTargetingFactions, int)"/>.</summary>
    public static void ResetFallbackTimer(int botIndex)
        => SharedCollectorTargetingSystem.ResetFallbackTimer(CollectorTargetingFactions.Friendly, botIndex);
}
