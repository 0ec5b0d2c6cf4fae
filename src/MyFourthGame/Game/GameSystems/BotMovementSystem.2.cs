/*
 * Runs shared collector movement with Hostile as the moving faction and Friendly as the second
 * faction. Harvest-return cancellation applies to Hostile only.
 */
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems;

public static class BotMovementSystem
{
    public static void Update(float dt)
    {
        SharedCollectorMovementSystem.Update(
            CollectorMovementFactions.Hostile,
            CollectorMovementFactions.Friendly,
            dt);
    }

    public static void CancelAllHarvestReturnJourneys()
    {
        SharedCollectorMovementSystem.CancelAllHarvestReturnJourneys(CollectorMovementFactions.Hostile);
    }
}
