/*
 * Declares the hostile bot entity, which adds nothing to BotEntityBase, and the per-bot memory: an
 * id plus three string lists that start empty and are owned by that memory.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using System;
using System.Collections.Generic;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Entita bota
    /// </summary>
    public class BotEntity : BotEntityBase
    {
    }

    /// <summary>
    /// Paměť bota
    /// </summary>
    public class BotMemory
    {
        public string UniqueId { get; }
        public List<string> Events { get; }
        public List<string> Stats { get; }
        public List<string> Environment { get; }

        public BotMemory(string id)
        {
            // A null id throws ArgumentNullException, so every memory has an id.
            UniqueId = id ?? throw new ArgumentNullException(nameof(id));
            Events = new List<string>();
            Stats = new List<string>();
            Environment = new List<string>();
        }
    }
}
