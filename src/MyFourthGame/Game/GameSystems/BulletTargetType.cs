/*
 * Byte-backed choice of what a bullet targets, the player or enemy bots, with Player as zero and
 * so the default.
 */
using MyFourthGame.Engine.Debug;
using MyFourthGame.Engine.Terrain;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Audio;

namespace MyFourthGame.Game.GameSystems
{
    public enum BulletTargetType : byte
    {
        Player,
        EnemyBots
    }
}
