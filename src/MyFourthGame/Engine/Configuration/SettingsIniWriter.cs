/*
 * Changes one key=value entry in INI text while keeping every other line, the line-ending style
 * and any trailing newline. It writes the result to a temporary file and moves that over the
 * target. WriteValue patches an existing file. RebuildFromTemplate starts from an embedded
 * template, overlays every value from the settings' Dump text and then applies the changed value.
 * Both go through ReplaceValue, whose InvalidDataException for a missing section or a missing or
 * duplicated key is what Settings catches to switch to a rebuild.
 */
using System;
using System.IO;
using System.Text;

namespace MyFourthGame.Engine.Configuration;

public static class SettingsIniWriter
{
    /// <summary>
    /// Output is always written without a byte-order mark; File.ReadAllText still accepts files
    /// that have one.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    public static void WriteValue(string path, string section, string key, string value)
    {
        ValidateArguments(path, section, key);

        if (!File.Exists(path))
        {
            // Thrown explicitly so the caller's rebuild path catches it instead of a later read
            // failure.
            throw new FileNotFoundException("The settings.ini file does not exist.", path);
        }

        var text = File.ReadAllText(path, Encoding.UTF8);
        var replacement = ReplaceValue(text, section, key, value ?? "");
        WriteAtomically(path, replacement);
    }

    public static void RebuildFromTemplate(string path, GameSettings currentSettings, string changedSection, string changedKey, string changedValue)
    {
        ValidateArguments(path, changedSection, changedKey);

        if (currentSettings is null)
        {
            throw new ArgumentNullException(nameof(currentSettings));
        }

        var template = ReadEmbeddedFactoryTemplate();
        // Every section and key in the Dump text must exist exactly once in the template, or
        // ReplaceValue throws from inside the rebuild itself.
        var rebuilt = OverlayDumpValues(template, currentSettings.Dump());
        rebuilt = ReplaceValue(rebuilt, changedSection, changedKey, changedValue ?? "");
        WriteAtomically(path, rebuilt);
    }

    private static string ReadEmbeddedFactoryTemplate()
    {
        const string resourceName = "MyFourthGame.Resources.Defaults.settings.ini";
        var assembly = typeof(SettingsIniWriter).Assembly;

        using var resourceStream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded factory settings resource `{resourceName}` could not be found.");
        // Byte-order-mark detection is on, so a template saved with one still reads cleanly.
        using var reader = new StreamReader(resourceStream, Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    private static string OverlayDumpValues(string templateText, string settingsDump)
    {
        var overlaid = templateText;
        var currentSection = "";
        // All line endings are reduced to \n so a single Split handles CRLF, CR and LF dumps.
        var dumpLines = settingsDump.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

        foreach (var rawLine in dumpLines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                // Brackets are stripped because ReplaceValue adds them back when it compares
                // sections.
                currentSection = line[1..^1].Trim();
                continue;
            }

            // Lines with no '=' or before any section header are skipped rather than treated as
            // errors.
            var separator = rawLine.IndexOf('=');
            if (separator < 0 || string.IsNullOrWhiteSpace(currentSection))
            {
                continue;
            }

            var key = rawLine[..separator].Trim();
            var value = rawLine[(separator + 1)..].Trim();
            overlaid = ReplaceValue(overlaid, currentSection, key, value);
        }

        return overlaid;
    }

    private static string ReplaceValue(string text, string section, string key, string value)
    {
        // The style is captured before normalizing so the rejoined text keeps the file's original
        // line endings.
        var newLine = DetectNewLine(text);
        var endsWithNewLine = text.EndsWith("\r\n", StringComparison.Ordinal) ||
                              text.EndsWith("\r", StringComparison.Ordinal) ||
                              text.EndsWith("\n", StringComparison.Ordinal);
        var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
        var lines = normalized.Split('\n');
        // "a=1\n" splits into ["a=1", ""]; dropping the empty tail and re-adding newLine at the
        // end gives back "a=1\n" instead of a doubled newline.
        if (endsWithNewLine && lines.Length > 0 && lines[^1].Length == 0)
        {
            Array.Resize(ref lines, lines.Length - 1);
        }

        var currentSection = "";
        var sectionFound = false;
        var matches = 0;

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var trimmed = line.Trim();

            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                currentSection = trimmed;
                // Headers are compared case-insensitively, so "[fog]" matches section "Fog". A
                // section that appears twice is scanned both times.
                if (string.Equals(currentSection, $"[{section}]", StringComparison.OrdinalIgnoreCase))
                {
                    sectionFound = true;
                }

                continue;
            }

            if (!string.Equals(currentSection, $"[{section}]", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Commented-out entries such as "; Key = 1" never count as matches.
            if (trimmed.Length == 0 || trimmed.StartsWith(";", StringComparison.Ordinal) || trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            var separator = line.IndexOf('=');
            if (separator < 0)
            {
                continue;
            }

            var lineKey = line[..separator].Trim();
            if (!string.Equals(lineKey, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The loop keeps going after the first hit so that a second entry anywhere in the
            // section is reported as a duplicate.
            matches++;
            if (matches > 1)
            {
                throw new InvalidDataException($"The settings.ini file contains duplicate [{section}] {key} entries.");
            }

            // The key text and the whitespace after '=' are kept, and everything after them is
            // replaced, including any trailing comment. "Speed =  5.0 ; fast" with value 7 becomes
            // "Speed =  7", and "Speed=5" becomes "Speed= 7".
            var prefix = line[..(separator + 1)];
            var currentRhs = line[(separator + 1)..];
            var leadingWhitespace = currentRhs.Length - currentRhs.TrimStart().Length;
            var spacing = leadingWhitespace > 0 ? currentRhs[..leadingWhitespace] : " ";
            lines[index] = prefix + spacing + value;
        }

        if (!sectionFound)
        {
            throw new InvalidDataException($"The settings.ini file does not contain the [{section}] section.");
        }

        // This also covers the case where the section exists but has no matching key.
        if (matches != 1)
        {
            throw new InvalidDataException($"The settings.ini file does not contain exactly one [{section}] {key} entry.");
        }

        var joined = string.Join(newLine, lines);
        if (endsWithNewLine)
        {
            joined += newLine;
        }

        return joined;
    }

    private static void ValidateArguments(string path, string section, string key)
    {
        // Whitespace-only arguments are rejected the same way as empty ones.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A settings.ini path is required.", nameof(path));
        }

        if (string.IsNullOrWhiteSpace(section))
        {
            throw new ArgumentException("A settings.ini section is required.", nameof(section));
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("A settings.ini key is required.", nameof(key));
        }
    }

    private static string DetectNewLine(string text)
    {
        // CRLF is checked before a lone CR because every CRLF also contains a CR. Mixed files are
        // rejoined in the single style found.
        if (text.Contains("\r\n", StringComparison.Ordinal))
        {
            return "\r\n";
        }

        if (text.Contains('\r'))
        {
            return "\r";
        }

        return "\n";
    }

    private static void WriteAtomically(string path, string text)
    {
        var fullPath = Path.GetFullPath(path);
        // GetDirectoryName returns null for a root path, so the application's base directory is
        // used instead.
        var directory = Path.GetDirectoryName(fullPath) ?? AppContext.BaseDirectory;
        // The temporary file sits in the same directory as the target, so the move replaces the
        // target in one step and readers never see a half-written file.
        var temporaryPath = Path.Combine(directory, Path.GetFileName(fullPath) + ".tmp");

        // Recreating a missing directory is what lets the rebuild recover after a
        // DirectoryNotFoundException.
        Directory.CreateDirectory(directory);

        try
        {
            File.WriteAllText(temporaryPath, text, Utf8WithoutBom);
            File.Move(temporaryPath, fullPath, true);
        }
        finally
        {
            // A successful Move has already consumed the temporary file, so this only removes one
            // left behind by a failed write or move.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
