/*
 * Runs the shared collector movement for the Hostile faction, passing Friendly as the second
 * faction, and cancels that faction's harvest return journeys on request.
 */
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game;

namespace MyFourthGame.Game.GameSystems
{
    public static class BotMovementSystem
    {
        /// <summary>
        /// dt is passed through unchanged; all movement work happens in the shared system.
        /// </summary>
        public static void Update(float dt)
        {
            SharedCollectorMovementSystem.Update(
                CollectorMovementFactions.Hostile,
                CollectorMovementFactions.Friendly,
                dt);
        }

        public static void CancelAllHarvestReturnJourneys()
        {
            SharedCollectorMovementSystem.CancelAllHarvestReturnJourneys(
                CollectorMovementFactions.Hostile);
        }
    }
}
