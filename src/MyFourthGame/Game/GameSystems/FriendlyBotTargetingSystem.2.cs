/*
 * Friendly-side entry points for collector targeting that forward to the shared targeting system.
 * Update and ResetFallbackTimer pass the friendly data. The two statistics calls take no faction
 * argument, so this class has no say in which faction their results cover.
 */
using MyFourthGame.Engine.Profiling;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems;

public static class FriendlyBotTargetingSystem
{
    public static void Update(float deltaTime)
    {
        SharedCollectorTargetingSystem.Update(CollectorTargetingFactions.Friendly, deltaTime);
    }

    public static int ConsumeRefinerySearchCalls()
    {
        return SharedCollectorTargetingSystem.ConsumeRefinerySearchCalls();
    }

    public static double GetTargetingAvgMs()
    {
        return SharedCollectorTargetingSystem.GetTargetingAvgMs();
    }

    public static void ResetFallbackTimer(int botIndex)
    {
        SharedCollectorTargetingSystem.ResetFallbackTimer(CollectorTargetingFactions.Friendly, botIndex);
    }
}
