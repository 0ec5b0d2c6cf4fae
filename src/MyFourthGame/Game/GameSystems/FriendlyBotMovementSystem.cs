/*
 * Runs the shared collector movement update for the friendly side, with Hostile as the opposing
 * side, and cancels harvest return journeys for the friendly side only.
 */

namespace MyFourthGame.Game.GameSystems;

/// <summary>
/// Thin player-owned wrapper around shared collector (bot) movement logic.
/// </summary>
public static class FriendlyBotMovementSystem
{
    public static void Update(float dt)
        => SharedCollectorMovementSystem.Update(CollectorMovementFactions.Friendly, CollectorMovementFactions.Hostile, dt);

    /// <summary>Cancels all player-owned harvest return journeys.</summary>
    public static void CancelAllHarvestReturnJourneys()
        => SharedCollectorMovementSystem.CancelAllHarvestReturnJourneys(CollectorMovementFactions.Friendly);
}
