/*
 * Reads and writes save files. Every save lives in one folder, "Saves", beside settings.ini (the
 * folder of Settings.FilePath once settings are loaded, the program folder before that), as
 * "<display name>.json": the GameSaveData written by System.Text.Json. SaveCurrentGame captures
 * the live match through GameSaveSnapshotSystem, names it, and writes it to a temporary file in the
 * same folder that is then moved over the target, so a failed write never leaves a half-written
 * save. ReadSave only parses; the format version and every other content check belong to
 * GameLoadValidationSystem, which GameLoadSystem.PrepareLoad runs right after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MyFourthGame.Engine.Configuration;

namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// File side of Save Game and Load Game. The only state it keeps is the path of the last file
    /// written.
    /// </summary>
    public static class GameSaveSystem
    {
        private const string SaveFolderName = "Saves";

        private const string SaveFileExtension = ".json";

        /// <summary>
        /// Same limit as SaveGameMenuSystem.MaximumSaveNameLength.
        /// </summary>
        private const int MaximumSaveNameLength = 80;

        /// <summary>
        /// Compact output: the terrain and fog sections hold one entry per tile, and indenting
        /// them would multiply the file size. Writing and reading use the same options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        /// <summary>
        /// Names Windows reserves for devices. "CON.json" cannot be created there, so such names
        /// are refused on every platform and a save stays portable.
        /// </summary>
        private static readonly HashSet<string> ReservedDeviceNames = new HashSet<string>(
            new[]
            {
                "CON", "PRN", "AUX", "NUL",
                "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
                "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9"
            },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Full path of the last save written by SaveCurrentGame; empty until the first successful
        /// save.
        /// </summary>
        public static string SaveFilePath { get; private set; } = "";

        /// <summary>
        /// Captures the live match, stores saveName as its display name and writes it to
        /// "&lt;saveName&gt;.json", replacing an existing save of that name. The caller has already
        /// asked about overwriting. Throws before writing anything if the name is not a valid save
        /// name or the preview screenshot is missing, because a save without a preview fails load
        /// validation.
        /// </summary>
        public static void SaveCurrentGame(string saveName)
        {
            string targetPath = GetSaveFilePath(saveName);

            // Capture throws InvalidOperationException when a live system is missing, before any
            // file is touched.
            GameSaveData saveData = GameSaveSnapshotSystem.Capture();
            saveData.Presentation.DisplayName = saveName;

            if (!HasPngSignature(saveData.Presentation.PreviewPng))
                throw new InvalidOperationException(
                    "The save preview screenshot has not been captured yet. Please try again.");

            string folder = Path.GetDirectoryName(targetPath);
            Directory.CreateDirectory(folder);

            // The temporary name ends in .tmp, so GetAvailableSaveFiles never lists it, and the
            // random part keeps two writes of the same name apart.
            string temporaryPath = Path.Combine(
                folder,
                saveName + "." + Guid.NewGuid().ToString("N") + ".tmp");

            try
            {
                using (FileStream stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    JsonSerializer.Serialize(stream, saveData, JsonOptions);

                    // Forced to disk before the move, so the file that replaces an older save is
                    // complete even if the machine stops right after.
                    stream.Flush(true);
                }

                File.Move(temporaryPath, targetPath, true);
            }
            catch
            {
                TryDeleteTemporaryFile(temporaryPath);
                throw;
            }

            SaveFilePath = targetPath;
        }

        /// <summary>
        /// True when a save with this display name is already on disk, which is when the menu asks
        /// before overwriting. Invalid names throw ArgumentException, like SaveCurrentGame.
        /// </summary>
        public static bool SaveFileExists(string saveName)
        {
            return File.Exists(GetSaveFilePath(saveName));
        }

        /// <summary>
        /// Full paths of every "*.json" file in the save folder, newest first by last write time
        /// (index 0 is the newest, as the load menu expects), ties broken by file name. A missing
        /// folder gives an empty array. The files are not opened here, so an unreadable save is
        /// still listed and only fails when ReadSave parses it.
        /// </summary>
        public static string[] GetAvailableSaveFiles()
        {
            string folder = GetSaveFolder();

            if (!Directory.Exists(folder))
                return Array.Empty<string>();

            // The extension is compared again, because a search pattern alone can also match
            // longer extensions on some platforms.
            return Directory.GetFiles(folder, "*" + SaveFileExtension, SearchOption.TopDirectoryOnly)
                .Where(path => string.Equals(
                    Path.GetExtension(path),
                    SaveFileExtension,
                    StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                .ThenBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Parses one save file into a GameSaveData without checking its content. A missing file
        /// raises FileNotFoundException; text that is not JSON of this shape, and a file holding
        /// only "null", raise InvalidDataException naming the file.
        /// </summary>
        public static GameSaveData ReadSave(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException(
                    "An Ai Command save-file path is required.",
                    nameof(path));

            string fileName = Path.GetFileName(path);
            GameSaveData saveData;

            try
            {
                using FileStream stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                saveData = JsonSerializer.Deserialize<GameSaveData>(stream, JsonOptions);
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException(
                    $"The save file `{fileName}` is not a readable Ai Command save: {ex.Message}",
                    ex);
            }

            if (saveData == null)
                throw new InvalidDataException(
                    $"The save file `{fileName}` contains no save data.");

            return saveData;
        }

        /// <summary>
        /// The "Saves" folder beside settings.ini. Settings.FilePath stays empty until settings are
        /// loaded, and settings.ini lives in the program folder, so that folder is the fallback.
        /// </summary>
        private static string GetSaveFolder()
        {
            string settingsFolder = string.IsNullOrWhiteSpace(Settings.FilePath)
                ? null
                : Path.GetDirectoryName(Settings.FilePath);

            if (string.IsNullOrEmpty(settingsFolder))
                settingsFolder = AppContext.BaseDirectory;

            return Path.Combine(settingsFolder, SaveFolderName);
        }

        private static string GetSaveFilePath(string saveName)
        {
            ValidateSaveName(saveName);
            return Path.Combine(GetSaveFolder(), saveName + SaveFileExtension);
        }

        /// <summary>
        /// The menu has already trimmed and checked the name; this repeats its rules, because the
        /// name becomes a file name. Only ASCII letters and digits, space, underscore, dash, period
        /// and ampersand are allowed, at most 80 characters, with no leading or trailing space and
        /// no trailing period (Windows drops those from file names). Windows device names such as
        /// "CON" or "nul.backup" are refused too.
        /// </summary>
        private static void ValidateSaveName(string saveName)
        {
            if (string.IsNullOrWhiteSpace(saveName))
                throw new ArgumentException("Enter a save name.", nameof(saveName));

            if (saveName.Length > MaximumSaveNameLength)
                throw new ArgumentException(
                    $"Save names are limited to {MaximumSaveNameLength} characters.",
                    nameof(saveName));

            for (int i = 0; i < saveName.Length; i++)
            {
                if (!IsAllowedSaveNameCharacter(saveName[i]))
                    throw new ArgumentException(
                        "Use letters, numbers, spaces, periods, dashes, underscores or ampersands.",
                        nameof(saveName));
            }

            if (saveName[0] == ' ' ||
                saveName[saveName.Length - 1] == ' ' ||
                saveName[saveName.Length - 1] == '.')
            {
                throw new ArgumentException(
                    "Save names cannot start with a space or end with a space or period.",
                    nameof(saveName));
            }

            // Windows treats "NUL", "nul.txt" and "NUL .x" alike, so the part before the first
            // period is compared with its trailing spaces removed.
            int periodIndex = saveName.IndexOf('.');
            string baseName = (periodIndex < 0 ? saveName : saveName.Substring(0, periodIndex)).TrimEnd(' ');

            if (ReservedDeviceNames.Contains(baseName))
                throw new ArgumentException(
                    $"`{baseName}` is reserved by the operating system and cannot be used as a save name.",
                    nameof(saveName));
        }

        /// <summary>
        /// The same character set as SaveGameMenuSystem's filter: ASCII letters and digits, space,
        /// underscore, dash, period and ampersand.
        /// </summary>
        private static bool IsAllowedSaveNameCharacter(char character)
        {
            bool letter = (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z');
            bool digit = character >= '0' && character <= '9';

            return letter || digit ||
                   character == ' ' ||
                   character == '_' ||
                   character == '-' ||
                   character == '.' ||
                   character == '&';
        }

        /// <summary>
        /// The same eight-byte test load validation applies to PreviewPng.
        /// </summary>
        private static bool HasPngSignature(byte[] png)
        {
            return png != null &&
                   png.Length >= 8 &&
                   png[0] == 137 &&
                   png[1] == 80 &&
                   png[2] == 78 &&
                   png[3] == 71 &&
                   png[4] == 13 &&
                   png[5] == 10 &&
                   png[6] == 26 &&
                   png[7] == 10;
        }

        /// <summary>
        /// Cleanup after a failed write. A failure to delete is only logged, so the original error
        /// is the one the caller sees.
        /// </summary>
        private static void TryDeleteTemporaryFile(string temporaryPath)
        {
            try
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SAVE GAME TEMPORARY FILE NOT REMOVED: {temporaryPath}; {ex.Message}");
            }
        }
    }
}
