/*
 * Subclass of BotEntityBase with no added members, giving hostile bots their own entity type.
 */
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Enums;
using MyFourthGame.Engine.GameStructures;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{
    public class BotEntity : BotEntityBase
    {
        public BotEntity() { }
    }
}
