/*
 * Friendly bot entity whose FriendlyBasicBehaviour is a second name for the base BasicBehaviour.
 */
using MyFourthGame.Engine.Enums;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{
    public class FriendlyBotEntity : BotEntityBase
    {
        /// <summary>
        /// Both names read and write the same stored value, so setting either changes both.
        /// </summary>
        public string FriendlyBasicBehaviour
        {
            get => BasicBehaviour;
            set => BasicBehaviour = value;
        }

        public FriendlyBotEntity() { }
    }
}
