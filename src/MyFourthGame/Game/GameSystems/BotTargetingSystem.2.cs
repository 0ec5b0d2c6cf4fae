/*
 * Wraps the shared collector targeting system for the hostile faction. The update and
 * fallback-timer reset pass Hostile. The refinery-search counter and average targeting time take
 * no faction argument.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems;

public static class BotTargetingSystem
{
    public static void Update(float deltaTime)
    {
        SharedCollectorTargetingSystem.Update(
            CollectorTargetingFactions.Hostile,
            deltaTime);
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
        SharedCollectorTargetingSystem.ResetFallbackTimer(
            CollectorTargetingFactions.Hostile,
            botIndex);
    }
}
