/*
 * Runs shared collector targeting for the Hostile faction and forwards its refinery search
 * counter, its average targeting time and the per-bot fallback timer reset.
 */
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;

#nullable enable

namespace MyFourthGame.Game.GameSystems
{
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

        /// <summary>
        /// Resets only the Hostile faction's timer for botIndex, and the index is forwarded without
        /// checks.
        /// </summary>
        public static void ResetFallbackTimer(int botIndex)
        {
            SharedCollectorTargetingSystem.ResetFallbackTimer(
                CollectorTargetingFactions.Hostile,
                botIndex);
        }
    }
}
