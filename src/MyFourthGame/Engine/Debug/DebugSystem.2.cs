/*
 * Filters console logging by a global level. Log prints only when the message level does not
 * exceed CurrentLevel, comparing the enum values numerically, and stamps each line with local time
 * to a ten-thousandth of a second plus the class and method names. Categories can be switched on
 * and off in a set, but Log and IsEnabled decide by level alone.
 */
using System;
using System.Collections.Generic;

namespace MyFourthGame.Engine.Debug
{
    public static class DebugSystem
    {
       
        private static HashSet<DebugCategory> enabledCategories = new HashSet<DebugCategory>();

        private static DebugLevel currentLevel = DebugLevel.Verbose;

        public static DebugLevel CurrentLevel => currentLevel;

        public static bool IsVerbose => currentLevel == DebugLevel.Verbose;

        // ---------------------------------------------------------
        // ENABLE / DISABLE CATEGORIES
        // ---------------------------------------------------------
        public static void Enable(DebugCategory category)
        {
            // Adding a category that is already enabled, or removing one that is absent, leaves
            // the set unchanged.
            enabledCategories.Add(category);
        }

        public static void Disable(DebugCategory category)
        {
            enabledCategories.Remove(category);
        }

        // ---------------------------------------------------------
        // LEVEL CONTROL
        // ---------------------------------------------------------
        public static void SetLevel(DebugLevel level)
        {
            currentLevel = level;
        }

        // ---------------------------------------------------------
        // CORE LOGGING FUNCTION
        // ---------------------------------------------------------
        public static bool IsEnabled(DebugLevel level)
        {
            // Uses the same rule as the check in Log, so callers can test it before building an
            // expensive message.
            return level <= currentLevel;
        }

        public static void Log(DebugLevel level, string className, string methodName, string message)
        {
            if (level > currentLevel)
                return;

            Console.WriteLine(
                $"[{DateTime.Now:HH:mm:ss.ffff}] : ({className}) : ({methodName}) : {message}"
            );
        }
    }
}
