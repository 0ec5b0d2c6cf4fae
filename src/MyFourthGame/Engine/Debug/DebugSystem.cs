/*
 * Gates console debug output by comparing enum values: a message is printed only when its level is
 * at or below the current level. That level starts as Verbose and changes only through SetLevel.
 * Each printed line carries a local time stamp to a ten-thousandth of a second plus the class and
 * method names the caller passes in.
 */
using System;
using System.Collections.Generic;

namespace MyFourthGame.Engine.Debug
{
    public static class DebugSystem
    {
        private static HashSet<DebugCategory> enabledCategories
            = new HashSet<DebugCategory>();

        private static DebugLevel currentLevel = DebugLevel.Verbose;

        public static DebugLevel CurrentLevel => currentLevel;

        public static bool IsVerbose => currentLevel == DebugLevel.Verbose;

        public static void Enable(DebugCategory category)
        {
            enabledCategories.Add(category);
        }

        public static void Disable(DebugCategory category)
        {
            enabledCategories.Remove(category);
        }

        public static void SetLevel(DebugLevel level)
        {
            currentLevel = level;
        }

        public static bool IsEnabled(DebugLevel level)
        {
            return level <= currentLevel;
        }

        public static void Log(
            DebugLevel level,
            string className,
            string methodName,
            string message)
        {
            // This is the same comparison as IsEnabled, inverted, so a caller that checks
            // IsEnabled first always agrees with Log.
            if (level > currentLevel)
                return;

            string output =
                $"[{DateTime.Now:HH:mm:ss.ffff}] : " +
                $"({className}) : ({methodName}) : {message}";

            Console.WriteLine(output);
        }
    }
}
