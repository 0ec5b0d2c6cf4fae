/*
 * Friendly bot entity whose FriendlyBasicBehaviour is just another name for the inherited
 * BasicBehaviour string, so writing either one changes both.
 */
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Entita pro friendly bota - odvozená od BotEntityBase.
    /// </summary>
    public class FriendlyBotEntity : BotEntityBase
    {
        /// <summary>
        /// Chování friendly bota jako string.
        /// </summary>
        public string FriendlyBasicBehaviour 
        { 
            get => BasicBehaviour; 
            set => BasicBehaviour = value; 
        }
    }
}
