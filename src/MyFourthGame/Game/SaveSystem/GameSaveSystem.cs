/*
 * Reads and writes save files. Every save lives in one folder, "Saves", beside settings.ini, as
 * "<display name>.json": the GameSaveData written by System.Text.Json. SaveCurrentGame captures
 * the live match through GameSaveSnapshotSystem, names it and writes it. ReadSave only parses; the
 * format version and every other content check belong to GameLoadValidationSystem, which
 * GameLoadSystem.PrepareLoad runs right after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using MyFourthGame.Engine.Configuration;

namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// File side of Save Game and Load Game. Save names come checked by
    /// SaveGameMenuSystem.TryGetValidatedSaveName and are used as file names as they are.
    /// </summary>
    public static class GameSaveSystem
    {
        /// <summary>
        /// Full path of the last save written by SaveCurrentGame.
        /// </summary>
        public static string SaveFilePath { get; private set; } = "";

        private static string SaveFolder =>
            Path.Combine(Path.GetDirectoryName(Settings.FilePath), "Saves");

        /// <summary>
        /// Captures the live match, stores saveName as its display name and writes it to
        /// "&lt;saveName&gt;.json", replacing a save of that name (the caller has already asked).
        /// The whole file is serialized before the disk is touched, so a capture or serialization
        /// failure leaves an existing save as it was.
        /// </summary>
        public static void SaveCurrentGame(string saveName)
        {
            GameSaveData saveData = GameSaveSnapshotSystem.Capture();
            saveData.Presentation.DisplayName = saveName;
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(saveData);

            string path = GetSaveFilePath(saveName);
            Directory.CreateDirectory(SaveFolder);
            File.WriteAllBytes(path, json);
            SaveFilePath = path;
        }

        /// <summary>
        /// True when a save with this display name is on disk; the menu then asks before
        /// overwriting.
        /// </summary>
        public static bool SaveFileExists(string saveName)
        {
            return File.Exists(GetSaveFilePath(saveName));
        }

        /// <summary>
        /// Full paths of the saves, newest first by last write time (index 0 is the newest, as the
        /// load menu expects). The files are not opened here, so an unreadable save is still
        /// listed and fails only when ReadSave parses it.
        /// </summary>
        public static string[] GetAvailableSaveFiles()
        {
            if (!Directory.Exists(SaveFolder))
                return Array.Empty<string>();

            return Directory.GetFiles(SaveFolder, "*.json")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToArray();
        }

        /// <summary>
        /// Parses one save file without checking its content. Text that is not JSON of this shape
        /// throws JsonException.
        /// </summary>
        public static GameSaveData ReadSave(string path)
        {
            using FileStream stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<GameSaveData>(stream);
        }

        private static string GetSaveFilePath(string saveName)
        {
            return Path.Combine(SaveFolder, saveName + ".json");
        }
    }
}
