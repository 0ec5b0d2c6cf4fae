/*
 * Holds a bot's id and three separate string lists for events, stats and environment notes, all
 * empty at creation.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.Behaviours;

namespace MyFourthGame.Game.GameObjects
{
    public class BotMemory
    {
        public string UniqueId { get; }
        public List<string> Events { get; }
        public List<string> Stats { get; }
        public List<string> Environment { get; }

        public BotMemory(string id)
        {
            // A null id throws at once, so every memory has an id.
            UniqueId = id ?? throw new ArgumentNullException(nameof(id));
            Events = new List<string>();
            Stats = new List<string>();
            Environment = new List<string>();
        }
    }
}
