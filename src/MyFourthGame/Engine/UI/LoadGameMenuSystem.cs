/*
 * Holds the load menu's list of save files, the selection, the focused control, and a cache of
 * parsed save data, preview sprites and load errors. Open and RefreshAfterDelete rebuild
 * everything from the files on disk and cache only the 25-save batch that holds the selection.
 * Stepping one save uses SelectPrevious or SelectNext when the neighbour is already cached, and
 * the Cache...WindowAndSelect methods when the ...RequiresCaching properties say it is not. Those
 * methods reposition a window of up to 75 cached saves and drop the rest. SelectCachedPresentation
 * copies the selected slot into the fields the renderer reads, so every selection change ends by
 * calling it.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.SaveSystem;
using System;
using System.IO;

namespace MyFourthGame.Engine.UI
{
    public static class LoadGameMenuSystem
    {
        public static int SaveCount => availableSaveFiles.Length;

        /// <summary>
        /// 1-based for display; 0 when nothing is selected.
        /// </summary>
        public static int SelectedSaveNumber => selectedSaveIndex < 0 ? 0 : selectedSaveIndex + 1;

        public static bool HasSelection => selectedSaveIndex >= 0 && selectedSaveIndex < availableSaveFiles.Length;

        public static string SelectedSavePath => HasSelection ? availableSaveFiles[selectedSaveIndex] : "";

        public static string SelectedFileName => HasSelection ? Path.GetFileName(availableSaveFiles[selectedSaveIndex]) : "";

        public static string DisplayName => selectedSaveData?.Presentation?.DisplayName ?? "";

        /// <summary>
        /// The stored time is UTC and is shown in local time on a 12-hour clock with an AM/PM
        /// marker.
        /// </summary>
        public static string SavedDateText => selectedSaveData != null ? selectedSaveData.SavedAtUtc.ToLocalTime().ToString("dd MMM yyyy - hh.mm.ss tt") : "";

        public static string GameTimeText => selectedSaveData != null ? FormatGameTime(TimeSpan.FromTicks(selectedSaveData.GameTimeTicks)) : "";

        public static string WorldSizeText => selectedSaveData != null ? $"{selectedSaveData.WorldWidthInTiles} x {selectedSaveData.WorldHeightInTiles} tiles" : "";

        public static SaveStatisticsData Statistics => selectedSaveData?.Presentation?.Statistics;

        public static Sprite PreviewSprite => previewSprite;

        public static string LoadError => loadError;

        /// <summary>
        /// Saves are loaded in aligned batches of 25. The limit of 75 below is three such batches,
        /// the most the rolling window keeps at once.
        /// </summary>
        private const int PresentationCacheBatchSize = 25;

        const int MaximumCachedPresentations = 75;

        /// <summary>
        /// Parallel arrays, each the length of availableSaveFiles and indexed by save index. A
        /// ready slot holds either data and a sprite, or null data with an error message when
        /// loading failed. An unready slot is all null.
        /// </summary>
        private static string[] availableSaveFiles = Array.Empty<string>();
        private static GameSaveData[] cachedSaveData = Array.Empty<GameSaveData>();
        private static Sprite[] cachedPreviewSprites = Array.Empty<Sprite>();
        private static string[] cachedLoadErrors = Array.Empty<string>();
        private static bool[] cachedPresentationReady = Array.Empty<bool>();

        private static int selectedSaveIndex = -1;
        /// <summary>
        /// Half-open range [start, end) of the indices currently cached. All caching goes through
        /// code that sets this range, so releasing only needs to scan it.
        /// </summary>
        private static int cachedWindowStartIndex;
        private static int cachedWindowEndIndex;

        /// <summary>
        /// Published copies of the selected slot, refreshed by SelectCachedPresentation.
        /// </summary>
        private static GameSaveData selectedSaveData;
        private static Sprite previewSprite;
        private static string loadError = "";

        public enum LoadGameFocus { Previous, Next, LoadGame, Cancel, Delete }

        public static LoadGameFocus FocusedControl { get; private set; } = LoadGameFocus.Previous;

        /// <summary>
        /// True when an older save exists but is not cached. In that case SelectPrevious would do
        /// nothing, and CachePreviousWindowAndSelect is the call that loads the save and moves to
        /// it. The bound checks run first, so the array is never indexed out of range.
        /// </summary>
        public static bool PreviousSelectionRequiresCaching =>
            selectedSaveIndex >= 0 &&
            selectedSaveIndex < availableSaveFiles.Length - 1 &&
            !cachedPresentationReady[selectedSaveIndex + 1];

        /// <summary>
        /// Mirror check for the newer save; selectedSaveIndex &gt; 0 guarantees that index - 1
        /// exists.
        /// </summary>
        public static bool NextSelectionRequiresCaching =>
            selectedSaveIndex > 0 &&
            !cachedPresentationReady[selectedSaveIndex - 1];

        /// <summary>
        /// Starts at index 0, caching the first batch.
        /// </summary>
        public static void Open() { RebuildPresentationCache(0); SetFocus(LoadGameFocus.Previous); }

        public static void MoveFocus(bool backwards)
        {
            // Adding total before the modulo keeps the result non-negative. Moving backwards from
            // Previous (0) gives (0 - 1 + 5) % 5 = 4, which is Delete.
            int total = Enum.GetValues<LoadGameFocus>().Length;
            int direction = backwards ? -1 : 1;
            SetFocus((LoadGameFocus)(((int)FocusedControl + direction + total) % total));
        }

        public static void SetFocus(LoadGameFocus focus) => FocusedControl = focus;

        /// <summary>
        /// Requests the older save (the next higher index).
        /// Mutates state ONLY when the requested index is already cached;
        /// uncached transitions are silently rejected.  When `SaveCount == 0`
        /// or the oldest save is selected, returns silently.
        /// </summary>
        public static void SelectPrevious()
        {
            if (availableSaveFiles.Length == 0 || selectedSaveIndex >= availableSaveFiles.Length - 1)
                return;
            int targetIndex = selectedSaveIndex + 1;
            if (!cachedPresentationReady[targetIndex])
                return;
            selectedSaveIndex = targetIndex;
            SelectCachedPresentation();
        }

        /// <summary>
        /// Requests the newer save (the next lower index).
        /// Same cached-only contract as <see cref="SelectPrevious"/>.
        /// </summary>
        public static void SelectNext()
        {
            if (availableSaveFiles.Length == 0 || selectedSaveIndex <= 0)
                return;
            int targetIndex = selectedSaveIndex - 1;
            if (!cachedPresentationReady[targetIndex])
                return;
            selectedSaveIndex = targetIndex;
            SelectCachedPresentation();
        }

        /// <summary>
        /// Moves the cached window of batches around the older save,
        /// releasing presentations outside it, then selects that save.
        /// </summary>
        public static void CachePreviousWindowAndSelect()
        {
            if (availableSaveFiles.Length == 0 || selectedSaveIndex >= availableSaveFiles.Length - 1)
                return;
            int targetIndex = selectedSaveIndex + 1;
            // Loads first and then moves the index, so the selected slot is ready before
            // SelectCachedPresentation reads it.
            CacheRollingWindowForTarget(targetIndex);
            selectedSaveIndex = targetIndex;
            SelectCachedPresentation();
        }

        /// <summary>
        /// Inverse of <see cref="CachePreviousWindowAndSelect"/>: moves the
        /// cached window around the newer save, then selects that save.
        /// </summary>
        public static void CacheNextWindowAndSelect()
        {
            if (availableSaveFiles.Length == 0 || selectedSaveIndex <= 0)
                return;
            int targetIndex = selectedSaveIndex - 1;
            CacheRollingWindowForTarget(targetIndex);
            selectedSaveIndex = targetIndex;
            SelectCachedPresentation();
        }

        /// <summary>Deletes the selected save file without reading it.</summary>
        public static int DeleteSelectedSaveFile()
        {
            if (!HasSelection)
                throw new InvalidOperationException("No saved game is selected.");

            string path = SelectedSavePath;
            int deletedIndex = selectedSaveIndex;
            if (!File.Exists(path))
                throw new FileNotFoundException("The selected saved game no longer exists.", path);

            // Only removes the file; the list and cache keep the old entries until
            // RefreshAfterDelete is called with the returned index.
            File.Delete(path);
            return deletedIndex;
        }

        /// <summary>Rebuilds the save list and cache, keeping the selection near the deleted save.</summary>
        public static void RefreshAfterDelete(int deletedIndex)
        {
            // Discards the whole cache and reloads the batch around the clamped index. Deleting
            // the last of 5 saves (index 4) leaves 4 files and selects index 3; otherwise the save
            // now at the deleted index is selected.
            RebuildPresentationCache(deletedIndex);
        }

        private static void RebuildPresentationCache(int preferredIndex)
        {
            // The new arrays match the fresh file count, which drops every earlier cached entry.
            availableSaveFiles = GameSaveSystem.GetAvailableSaveFiles();
            cachedSaveData = new GameSaveData[availableSaveFiles.Length];
            cachedPreviewSprites = new Sprite[availableSaveFiles.Length];
            cachedLoadErrors = new string[availableSaveFiles.Length];
            cachedPresentationReady = new bool[availableSaveFiles.Length];
            // Clamping pulls a preferred index that lies past the end back inside the list; an
            // empty list gives -1, meaning no selection.
            selectedSaveIndex = availableSaveFiles.Length == 0
                ? -1
                : System.Math.Clamp(preferredIndex, 0, availableSaveFiles.Length - 1);
            // The window is reset to empty before caching, so the release code never scans stale
            // bounds.
            cachedWindowStartIndex = 0;
            cachedWindowEndIndex = 0;

            if (selectedSaveIndex >= 0)
                CacheInitialBatchContaining(selectedSaveIndex);
            // Called even with no selection, so the published fields are cleared.
            SelectCachedPresentation();
        }

        private static void CacheInitialBatchContaining(int targetIndex)
        {
            // Rounds down to a multiple of 25. A target of 37 gives the batch 25..50, which is cut
            // to 25..30 if only 30 files exist.
            int batchStart = (targetIndex / PresentationCacheBatchSize) * PresentationCacheBatchSize;
            int endExclusive = System.Math.Min(batchStart + PresentationCacheBatchSize, availableSaveFiles.Length);
            CachePresentationRange(batchStart, endExclusive);
            cachedWindowStartIndex = batchStart;
            cachedWindowEndIndex = endExclusive;
        }

        private static void CacheRollingWindowForTarget(int targetIndex)
        {
            if (targetIndex < 0 || targetIndex >= availableSaveFiles.Length)
                return;

            // Keeps the target's batch plus one batch on each side. With 200 files and a target of
            // 60, the batch starts at 50 and the window is 25..100, which is 75 entries.
            int targetBatchStart = (targetIndex / PresentationCacheBatchSize) * PresentationCacheBatchSize;
            int retainedStart = System.Math.Max(0, targetBatchStart - PresentationCacheBatchSize);
            int retainedEndExclusive = System.Math.Min(availableSaveFiles.Length, targetBatchStart + (PresentationCacheBatchSize * 2));

            // Prefer a full three-batch window, also when the
            // target lies in the first or last batch.
            int fullTrailingWindowSize = MaximumCachedPresentations;
            int retainedSize = retainedEndExclusive - retainedStart;
            // With a target of 10 out of 200, the window 0..50 is short and starts at 0, so it
            // grows to 0..75. With a target of 190 out of 200, the window 150..200 touches the
            // end, so it starts at 125. With only 40 files, every target gives 0..40.
            if (retainedSize < fullTrailingWindowSize && retainedStart == 0)
                retainedEndExclusive = System.Math.Min(availableSaveFiles.Length, fullTrailingWindowSize);
            else if (retainedSize < fullTrailingWindowSize && retainedEndExclusive == availableSaveFiles.Length)
                retainedStart = System.Math.Max(0, retainedEndExclusive - fullTrailingWindowSize);

            // Release happens first, against the old window bounds, and keeps indices inside the
            // new window so they are not reloaded.
            ReleasePresentationsOutsideWindow(retainedStart, retainedEndExclusive);
            CachePresentationRange(retainedStart, retainedEndExclusive);
            cachedWindowStartIndex = retainedStart;
            cachedWindowEndIndex = retainedEndExclusive;
        }

        private static void CachePresentationRange(int startIndex, int endIndex)
        {
            for (int saveIndex = startIndex; saveIndex < endIndex; saveIndex++)
            {
                // Ready slots are skipped, failed ones included, so a broken file is not parsed
                // again on every move.
                if (cachedPresentationReady[saveIndex])
                    continue;

                CachePresentation(saveIndex);
            }
        }

        /// <summary>
        /// Drops the previously retained window except for indices that remain.
        /// </summary>
        private static void ReleasePresentationsOutsideWindow(int retainedStartIndex, int retainedEndIndex)
        {
            for (int saveIndex = cachedWindowStartIndex; saveIndex < cachedWindowEndIndex; saveIndex++)
            {
                if (saveIndex >= retainedStartIndex && saveIndex < retainedEndIndex)
                    continue;

                cachedSaveData[saveIndex] = null;
                cachedPreviewSprites[saveIndex] = null;
                cachedLoadErrors[saveIndex] = null;
                cachedPresentationReady[saveIndex] = false;
            }
        }

        private static void CachePresentation(int saveIndex)
        {
            string path = availableSaveFiles[saveIndex];
            try
            {
                // If parsing or building the sprite throws, the catch clears both fields, so a
                // slot never holds data alongside an error.
                GameSaveData saveData = GameLoadSystem.PrepareLoad(path);
                cachedSaveData[saveIndex] = saveData;
                cachedPreviewSprites[saveIndex] = BuildPreviewSprite(saveData.Presentation.PreviewPng);
                cachedLoadErrors[saveIndex] = "";
            }
            catch (Exception ex)
            {
                // The full exception is written to the console; only its message is kept for
                // display.
                Console.WriteLine($"LOAD MENU PREVIEW FAILED: {path}; {ex}");
                cachedSaveData[saveIndex] = null;
                cachedPreviewSprites[saveIndex] = null;
                cachedLoadErrors[saveIndex] = ex.Message;
            }

            // Set after either outcome, which marks the slot as attempted.
            cachedPresentationReady[saveIndex] = true;
        }

        /// <summary>
        /// Publishes the already-cached presentation for the selected save.
        /// </summary>
        private static void SelectCachedPresentation()
        {
            // Cleared first, so a missing selection never shows the previous save's details.
            selectedSaveData = null;
            previewSprite = null;
            loadError = "";

            if (!HasSelection)
                return;

            selectedSaveData = cachedSaveData[selectedSaveIndex];
            previewSprite = cachedPreviewSprites[selectedSaveIndex];
            // A null error becomes an empty string, so LoadError is never null.
            loadError = cachedLoadErrors[selectedSaveIndex] ?? "";
        }

        /// <summary>
        /// Converts cached PNG bytes into a sprite with a texture.
        /// </summary>
        private static Sprite BuildPreviewSprite(byte[] previewPng)
        {
            // Missing bytes give a null sprite, and the renderer then shows text instead of a
            // picture.
            if (previewPng == null || previewPng.Length == 0)
                return null;

            using var stream = new MemoryStream(previewPng, writable: false);
            using var decodedImage = new System.Drawing.Bitmap(stream);
            // A Bitmap read from a stream needs that stream to stay open. The copy does not depend
            // on it, so the stream and the decoded image can both be disposed when the method
            // returns.
            var previewImage = new System.Drawing.Bitmap(decodedImage);
            var sprite = new Sprite(previewImage, previewImage.Width, previewImage.Height, "LoadGamePreview");
            // Both loader steps run inside CachePresentation's try block, so a failure here marks
            // the save as failed instead of escaping.
            SpriteLoader.LoadPixelDataFromBitmap(sprite);
            SpriteLoader.EnsureTexture(sprite);
            return sprite;
        }

        /// <summary>
        /// Hours come from TotalHours, so they keep counting past a day: 26 h 5 min 9 s gives
        /// '26:05:09'.
        /// </summary>
        private static string FormatGameTime(TimeSpan gameTime) => $"{(int)gameTime.TotalHours:00}:{gameTime.Minutes:00}:{gameTime.Seconds:00}";
    }
}
