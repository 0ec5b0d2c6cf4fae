/*
 * Declares three delegate shapes for collectors. The first is a nearby query that takes a world
 * point and an integer radius and returns a list of bot ids. The second is a per-bot operation
 * taking only an id, and the third is a per-bot move carrying both old and new coordinates.
 */
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Debug;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.UI;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using System.Collections.Generic;
using System.Net.Http.Headers;
using MyFourthGame.Engine.Terrain;
using MyFourthGame.Engine.Simulation;
using System.Collections.Concurrent;

namespace MyFourthGame.Game.GameSystems
{
    public delegate List<int> CollectorNearbyQuery(
        float worldX,
        float worldY,
        int radius);

    public delegate void CollectorOperation(
        int botId);

    public delegate void CollectorPositionOperation(
        int botId,
        float oldX,
        float oldY,
        float newX,
        float newY);
}
