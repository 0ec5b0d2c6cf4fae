/*
 * Parses an INI file into sections of key and value strings, matching section and key names
 * without regard to case. Typed getters read the values back and fall back to the caller's default
 * when a key is absent or its text does not parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MyFourthGame.Engine.Configuration;

public class IniFile
{
    /// <summary>
    /// A repeated key overwrites the earlier value, and [display] and [Display] share one section.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> data =
        new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    public bool HasSection(string section)
    {
        return data.ContainsKey(section);
    }

    public static IniFile Load(string path)
    {
        IniFile ini = new IniFile();
        // A missing file yields an empty instance, so every getter returns its default.
        if (!File.Exists(path))
        {
            return ini;
        }

        string currentSection = null;

        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
            // Only whole lines that start with ';' or '#' are comments; any text after a value
            // stays part of that value.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
            {
                continue;
            }

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                currentSection = line[1..^1].Trim();
                // A repeated header reopens the existing section instead of clearing it.
                if (!ini.data.ContainsKey(currentSection))
                {
                    ini.data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
            }
            else
            {
                int separatorIndex = line.IndexOf('=');
                // Lines with no '=', or with nothing before it, are skipped; the split is at the
                // first '=', so a=b=c stores "b=c" under a.
                if (separatorIndex <= 0)
                {
                    continue;
                }

                string key = line[..separatorIndex].Trim();
                string value = line[(separatorIndex + 1)..].Trim();

                // Pairs that appear before any header go into a section named Default.
                currentSection ??= "Default";
                if (!ini.data.ContainsKey(currentSection))
                {
                    ini.data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                ini.data[currentSection][key] = value;
            }
        }

        return ini;
    }

    public string Get(string section, string key, string defaultValue = "")
    {
        return data.TryGetValue(section, out var values) && values.TryGetValue(key, out var value)
            ? value
            : defaultValue;
    }

    public bool GetBool(string section, string key, bool defaultValue = false)
    {
        // The default is turned into text and passed as Get's fallback, then parsed again; if the
        // stored text fails to parse, the default is returned directly.
        return bool.TryParse(Get(section, key, defaultValue.ToString()), out bool result) ? result : defaultValue;
    }

    public float GetFloat(string section, string key, float defaultValue = 0f)
    {
        return float.TryParse(Get(section, key, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
    }

    public int GetInt(string section, string key, int defaultValue = 0)
    {
        return int.TryParse(Get(section, key, defaultValue.ToString()), out int result) ? result : defaultValue;
    }

    public T GetEnum<T>(string section, string key, T defaultValue) where T : struct
    {
        // Enum names are matched without regard to case.
        return Enum.TryParse(Get(section, key, defaultValue.ToString()), true, out T result) ? result : defaultValue;
    }
}
