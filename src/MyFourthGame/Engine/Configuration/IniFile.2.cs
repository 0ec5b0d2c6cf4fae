/*
 * Parses an INI-style text file into a two-level map of section, then key, then value, and offers
 * typed getters that fall back to a caller-supplied default. Load trims every line, skips blanks
 * and comments, opens a section on each bracketed line and files key=value pairs under the section
 * most recently opened. All typed getters go through Get: they format the default as text, then
 * parse whatever comes back, so a missing key and an unparsable value both end up as the default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MyFourthGame.Engine.Configuration
{
    public class IniFile
    {
    /// <summary>
    /// Section lookup ignores case, and every inner dictionary is created ignoring case too, so
    /// "camera"/"CAMERA" and "maxbots"/"MaxBots" resolve to the same entries.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> data =
        new(StringComparer.OrdinalIgnoreCase);
        public bool HasSection(string section)
        {
            return data.ContainsKey(section);
        }

        // Load INI file from disk
        public static IniFile Load(string path)
        {
            IniFile ini = new IniFile();

            // A missing file is not an error: the empty instance makes every Get return its
            // default and HasSection return false.
            if (!File.Exists(path))
                return ini;

            string currentSection = null;

            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Ignore comments
                if (line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                // Section header
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // "[ Camera ]" becomes "Camera"; naming a section that already exists reopens
                    // it, so later keys are merged into the earlier entries.
                    currentSection = line.Substring(1, line.Length - 2).Trim();

                    if (!ini.data.ContainsKey(currentSection))
                        ini.data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    continue;
                }

                // Key-value pair
                int equalsIndex = line.IndexOf('=');
                // Requiring the '=' past index 0 drops lines with no '=' and lines whose key would
                // be empty; only the first '=' splits, so "a=b=c" stores key "a" with value "b=c".
                if (equalsIndex > 0)
                {
                    string key = line.Substring(0, equalsIndex).Trim();
                    string value = line.Substring(equalsIndex + 1).Trim();

                    // Pairs that appear before any section header are filed under "Default".
                    if (currentSection == null)
                        currentSection = "Default";

                    if (!ini.data.ContainsKey(currentSection))
                        ini.data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    // A repeated key in the same section overwrites the earlier value.
                    ini.data[currentSection][key] = value;
                }
            }

            return ini;
        }

        // Get string
        public string Get(string section, string key, string defaultValue = "")
        {
            if (data.TryGetValue(section, out var sec) &&
                sec.TryGetValue(key, out var value))
                return value;

            return defaultValue;
        }

        // Get bool
        public bool GetBool(string section, string key, bool defaultValue = false)
        {
            // bool.TryParse accepts "true"/"false" in any case; anything else, such as "yes",
            // returns the default.
            string raw = Get(section, key, defaultValue.ToString());

            return bool.TryParse(raw, out bool result) ? result : defaultValue;
        }

        // Get float
        public float GetFloat(string section, string key, float defaultValue = 0f)
        {
            // Invariant culture on both the default and the parse means "3.0" reads as three
            // whatever the machine's locale.
            string raw = Get(section, key, defaultValue.ToString(CultureInfo.InvariantCulture));

            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
        }

        // Get int
        public int GetInt(string section, string key, int defaultValue = 0)
        {
            string raw = Get(section, key, defaultValue.ToString());

            return int.TryParse(raw, out int result) ? result : defaultValue;
        }

        // Get enum (case-insensitive)
        public T GetEnum<T>(string section, string key, T defaultValue) where T : struct
        {
            string raw = Get(section, key, defaultValue.ToString());

            // Matching ignores case, so "slowreturn" yields the SlowReturn member.
            return Enum.TryParse<T>(raw, true, out var result) ? result : defaultValue;
        }
    }
}
