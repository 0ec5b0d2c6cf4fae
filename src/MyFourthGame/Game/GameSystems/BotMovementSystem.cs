/*
 * Runs the shared collector movement for the Hostile faction, passing Friendly as the second
 * faction, and cancels that faction's harvest return journeys on request.
 */
using MyFourthGame.Engine.Collision;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Pathfinding;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game;
using MyFourthGame.Game.GameObjects.Effects;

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
