/*
 * Holds the process-wide settings object and the absolute path it was loaded from, and saves one
 * changed value at a time. Load must run first: it fixes FilePath and replaces Current with what
 * SettingsLoader returns. PersistValue turns the value into culture-independent text and asks
 * SettingsIniWriter to patch that single entry. If the file is missing or its layout cannot take
 * the edit, it falls back to a full rebuild seeded from Current.
 */
using System;
using System.IO;

namespace MyFourthGame.Engine.Configuration;

public static class Settings
{
    /// <summary>
    /// Starts as a default instance, so readers see usable values even before Load runs.
    /// </summary>
    public static GameSettings Current { get; private set; } = new GameSettings();
    /// <summary>
    /// Stays empty until Load, which is what PersistValue checks before touching the disk.
    /// </summary>
    public static string FilePath { get; private set; } = "";

    public static void Load(string path)
    {
        FilePath = Path.GetFullPath(path);
        Current = SettingsLoader.Load(FilePath);
    }

    public static void PersistValue(string section, string key, object value)
    {
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            throw new InvalidOperationException("The settings.ini path has not been initialized.");
        }

        var configuredValue = ConvertSettingValue(value);

        try
        {
            // Current is not updated here, so the rebuild overlays Current's values first and
            // applies the changed value last, letting the new value win. Other exceptions, such as
            // I/O or argument errors, propagate to the caller.
            SettingsIniWriter.WriteValue(FilePath, section, key, configuredValue);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or InvalidDataException)
        {
            Console.WriteLine($"[Settings] settings.ini requires reconstruction: {exception.Message}");
            SettingsIniWriter.RebuildFromTemplate(FilePath, Current, section, key, configuredValue);
            Console.WriteLine("[Settings] settings.ini was reconstructed from the documented factory template.");
        }
    }

    private static string ConvertSettingValue(object? value)
    {
        if (value is null)
        {
            // A null value is written as an empty right-hand side rather than rejected.
            return "";
        }

        if (value is bool boolValue)
        {
            // bool does not implement IFormattable and would otherwise print "True", so it is
            // lowercased explicitly.
            return boolValue ? "true" : "false";
        }

        if (value is IFormattable formattable)
        {
            // The invariant culture keeps 0.6f as "0.6" on machines whose culture uses a decimal
            // comma.
            return formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
        }

        return value.ToString() ?? "";
    }
}
