/*
 * Records per-bot memory entries as timestamped text lines in three lists (events, stats,
 * environment) and saves them to one text file per memory. StoreMemory formats an entry, adds it
 * to the list chosen by type, then rewrites the whole file. LoadMemory starts from a fresh
 * BotMemory and refills its lists from that file. The file puts each list under a header line, and
 * the loader switches lists whenever it meets a header, so the header strings written and matched
 * have to stay identical.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Engine.Simulation
{
    public static class BotMemorySystem
    {
        public static BotMemory CreateMemory(string botId)
        {
            return new BotMemory(botId);
        }

        /// <summary>
        /// Returns without storing when bot or memory is null. An unknown type throws
        /// ArgumentException before the file is touched. Every call rewrites the complete file, so
        /// the cost grows with the number of stored entries.
        /// </summary>
        public static void StoreMemory(BotCollector bot, BotMemory memory, string type, string subtype, string data)
        {
            if (bot == null || memory == null)
            {
                return;
            }

            string currentTime = DateTime.Now.ToString("yyyy-MMM-dd_HH-mm-ss_fff");
            // The type is not part of the line; it is kept only as the section the line is saved
            // under. The id here comes from bot.BotId, while the file name comes from
            // memory.UniqueId.
            string memoryEntry = $"{currentTime}: ID : {bot.BotId} : SUBTYPE : {subtype} : DATA : {data}";

            switch (type)
            {
                case "event":
                    memory.Events.Add(memoryEntry);
                    break;
                case "stats":
                    memory.Stats.Add(memoryEntry);
                    break;
                case "environment":
                    memory.Environment.Add(memoryEntry);
                    break;
                default:
                    throw new ArgumentException("Invalid memory type", nameof(type));
            }

            // Save memory to file
            SaveMemoryToFile(memory);
        }

        /// <summary>
        /// If no file exists yet, the returned memory has empty lists.
        /// </summary>
        public static BotMemory LoadMemory(string botId)
        {
            BotMemory memory = new BotMemory(botId);
            LoadMemoryFromFile(memory);
            return memory;
        }

        /// <summary>
        /// The folder is built under Environment.CurrentDirectory, so where files land depends on
        /// the process working directory. CreateDirectory does nothing when the folder already
        /// exists.
        /// </summary>
        private static string GetMemoryFilePath(string uniqueId)
        {
            string directoryPath = System.IO.Path.Combine(
                Environment.CurrentDirectory,
                "Game Development", "MyFourthGame", "bin", "Debug",
                "Memories", "BotCollectors"
            );

            System.IO.Directory.CreateDirectory(directoryPath);
            return System.IO.Path.Combine(directoryPath, uniqueId + "_botMemory.txt");
        }

        private static void SaveMemoryToFile(BotMemory memory)
        {
            string filePath = GetMemoryFilePath(memory.UniqueId);
            // Passing false truncates any existing file instead of appending to it.
            using (var memoryFile = new System.IO.StreamWriter(filePath, false))
            {
                WriteSectionToFile(memoryFile, "Events:", memory.Events);
                WriteSectionToFile(memoryFile, "Stats:", memory.Stats);
                WriteSectionToFile(memoryFile, "Environment:", memory.Environment);
            }
        }

        private static void LoadMemoryFromFile(BotMemory memory)
        {
            string filePath = GetMemoryFilePath(memory.UniqueId);
            if (!System.IO.File.Exists(filePath))
            {
                return;
            }

            using (var memoryFile = new System.IO.StreamReader(filePath))
            {
                // Non-blank lines before the first header match no case and are dropped. Reading
                // is line by line, so an entry whose data contained a newline comes back as
                // several entries.
                string currentSection = string.Empty;
                while (!memoryFile.EndOfStream)
                {
                    string? line = memoryFile.ReadLine();

                    if (line == "Events:")
                    {
                        currentSection = "event";
                    }
                    else if (line == "Stats:")
                    {
                        currentSection = "stats";
                    }
                    else if (line == "Environment:")
                    {
                        currentSection = "environment";
                    }
                    else if (!string.IsNullOrWhiteSpace(line))
                    {
                        switch (currentSection)
                        {
                            case "event":
                                memory.Events.Add(line);
                                break;
                            case "stats":
                                memory.Stats.Add(line);
                                break;
                            case "environment":
                                memory.Environment.Add(line);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An empty list still writes its header, so a saved file always has all three headers.
        /// </summary>
        private static void WriteSectionToFile(System.IO.StreamWriter writer, string sectionName, List<string> dataList)
        {
            writer.WriteLine(sectionName);
            foreach (var data in dataList)
            {
                writer.WriteLine(data);
            }
        }
    }
}
