/*
 * Friendly-side entry points for collector movement. Both calls forward to the shared movement
 * system: Update passes the friendly data first and the hostile data second, and the cancel call
 * passes only the friendly data.
 */
using MyFourthGame.Game.GameObjects;
using OpenTK.Mathematics;

namespace MyFourthGame.Game.GameSystems;

public static class FriendlyBotMovementSystem
{
    public static void Update(float dt)
    {
        SharedCollectorMovementSystem.Update(
            CollectorMovementFactions.Friendly,
            CollectorMovementFactions.Hostile,
            dt);
    }

    public static void CancelAllHarvestReturnJourneys()
    {
        SharedCollectorMovementSystem.CancelAllHarvestReturnJourneys(CollectorMovementFactions.Friendly);
    }
}
