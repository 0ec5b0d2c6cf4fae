/*
 * Keeps an undo history for map editor edits. A caller opens an action with BeginAction and makes
 * changes while CaptureTile, CaptureTileArea and the Record methods note prior tile state and
 * created or removed features. It then closes the action with CommitAction or discards it with
 * CancelAction; outside an open action every capture call does nothing. Committed actions that
 * changed something join a history capped at ten. Undo takes the newest action, takes out features
 * it created, returns features it removed and writes back each tile's captured state.
 */
using System.Collections.Generic;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Terrain;

namespace MyFourthGame.Game.GameSystems;

public static class MapEditorUndoSystem
{
    /// <summary>
    /// When an eleventh action is committed, the oldest one is dropped.
    /// </summary>
    private const int MaximumUndoActions = 10;

    private sealed class TileSnapshot
    {
        public int X;
        public int Y;
        public byte Palette;
        public byte PopInAlpha;
        public bool Permanent;
        public AboveTileType AboveType;
        public bool OverlayImpassable;
    }

    private sealed class FeatureSnapshot
    {
        public int ListIndex;
        public IPlaceable Feature;
        public bool WasTree;
    }

    private sealed class EditorAction
    {
        /// <summary>
        /// Keyed by y*WidthInTiles + x, so each tile has one snapshot: with a 100-tile width, tile
        /// (3,2) has key 203.
        /// </summary>
        public readonly Dictionary<int, TileSnapshot> Tiles = new();
        public readonly List<IPlaceable> CreatedFeatures = new();
        public readonly List<FeatureSnapshot> RemovedFeatures = new();
    }

    private static readonly List<EditorAction> _history = new();
    private static EditorAction _currentAction;

    public static bool HasUndo => _history.Count > 0;
    public static bool IsRecording => _currentAction != null;

    /// <summary>
    /// A call while an action is open keeps that action, so nested begins merge into one undo step.
    /// </summary>
    public static void BeginAction()
    {
        if (_currentAction != null)
        {
            return;
        }

        _currentAction = new EditorAction();
    }

    public static void CaptureTile(int x, int y)
    {
        if (_currentAction == null)
        {
            return;
        }

        if (x < 0 ||
            y < 0 ||
            x >= TerrainSystem.WidthInTiles ||
            y >= TerrainSystem.HeightInTiles)
        {
            return;
        }

        int index =
            y * TerrainSystem.WidthInTiles + x;

        // The first capture wins, so a tile painted many times in one action is restored to its
        // state before the first change.
        if (_currentAction.Tiles.ContainsKey(index))
        {
            return;
        }

        _currentAction.Tiles.Add(
            index,
            new TileSnapshot
            {
                X = x,
                Y = y,
                Palette = Core.Terrain.GetTopPaletteIndex(x, y),
                PopInAlpha = Core.Terrain.GetPopInAlpha(x, y),
                Permanent = Core.Terrain.IsTilePermanent(x, y),
                AboveType = Core.AboveTerrain.GetTypeAt(x, y),
                OverlayImpassable = TerrainCollision.GetOverlayImpassable(x, y)
            });
    }

    /// <summary>
    /// Bounds are inclusive on both ends; if start exceeds end on an axis, nothing is captured.
    /// </summary>
    public static void CaptureTileArea(
        int startX,
        int startY,
        int endX,
        int endY)
    {
        for (int y = startY; y <= endY; y++)
        {
            for (int x = startX; x <= endX; x++)
            {
                CaptureTile(x, y);
            }
        }
    }

    public static void RecordCreatedFeature(IPlaceable feature)
    {
        if (_currentAction == null || feature == null)
        {
            return;
        }

        // Each feature is listed once, compared by reference.
        if (!_currentAction.CreatedFeatures.Contains(feature))
        {
            _currentAction.CreatedFeatures.Add(
                feature);
        }
    }

    public static void RecordRemovedFeature(
        int listIndex,
        IPlaceable feature)
    {
        if (_currentAction == null || feature == null)
        {
            return;
        }

        foreach (FeatureSnapshot existing in
                 _currentAction.RemovedFeatures)
        {
            if (existing.Feature == feature)
            {
                return;
            }
        }

        // WasTree is worked out now, so this must be called while the feature is still in
        // TreesList; MapBrushSystem calls it before nulling the slot.
        _currentAction.RemovedFeatures.Add(
            new FeatureSnapshot
            {
                ListIndex = listIndex,
                Feature = feature,
                WasTree = Core.TreesList.Contains(feature)
            });
    }

    public static void CommitAction()
    {
        if (_currentAction == null)
        {
            return;
        }

        // An action with no captures is dropped instead of becoming an empty undo step.
        bool hasChanges =
            _currentAction.Tiles.Count > 0 ||
            _currentAction.CreatedFeatures.Count > 0 ||
            _currentAction.RemovedFeatures.Count > 0;

        if (hasChanges)
        {
            _history.Add(_currentAction);

            if (_history.Count > MaximumUndoActions)
            {
                _history.RemoveAt(0);
            }
        }

        _currentAction = null;
    }

    public static void CancelAction()
    {
        _currentAction = null;
    }

    public static void Undo()
    {
        // An open action is committed first, so Undo reverts the edit still in progress.
        if (_currentAction != null)
        {
            CommitAction();
        }

        if (_history.Count == 0)
        {
            return;
        }

        int lastIndex =
            _history.Count - 1;

        EditorAction action =
            _history[lastIndex];

        _history.RemoveAt(lastIndex);

        // --------------------------------------------------------
        // Remove features created by the action.
        // --------------------------------------------------------

        foreach (IPlaceable feature in
                 action.CreatedFeatures)
        {
            // The owning list is not recorded for created features, so both lists are tried;
            // List.Remove does nothing when the feature is absent.
            Core.MountainsList.Remove(
                feature);

            Core.TreesList.Remove(
                feature);
        }

        // --------------------------------------------------------
        // Restore removed details.
        // --------------------------------------------------------

        foreach (FeatureSnapshot snapshot in
                 action.RemovedFeatures)
        {
            // The owning list was noted when the removal was recorded, so a tree whose slot was
            // nulled still returns to the trees list.
            if (snapshot.WasTree ||
                Core.TreesList.Contains(
                    snapshot.Feature))
            {
                // The saved slot is overwritten when it is still within the list, which puts the
                // feature back where it was; otherwise the feature is appended.
                if (snapshot.ListIndex >= 0 &&
                    snapshot.ListIndex <
                        Core.TreesList.Count)
                {
                    Core.TreesList[
                        snapshot.ListIndex] =
                        snapshot.Feature;
                }
                else
                {
                    Core.TreesList.Add(
                        snapshot.Feature);
                }
            }
            else
            {
                if (snapshot.ListIndex >= 0 &&
                    snapshot.ListIndex <
                        Core.MountainsList.Count)
                {
                    Core.MountainsList[
                        snapshot.ListIndex] =
                        snapshot.Feature;
                }
                else
                {
                    Core.MountainsList.Add(
                        snapshot.Feature);
                }
            }
        }

        // --------------------------------------------------------
        // Restore terrain tiles.
        // --------------------------------------------------------

        foreach (TileSnapshot tile in
                 action.Tiles.Values)
        {
            // Palette, pop-in alpha and permanence come back together, then the above-tile type
            // and the collision flag, and the chunk is marked for redraw.
            Core.Terrain.RestoreEditorTileState(
                tile.X,
                tile.Y,
                tile.Palette,
                tile.PopInAlpha,
                tile.Permanent);

            Core.AboveTerrain.SetTypeAt(
                tile.X,
                tile.Y,
                tile.AboveType);

            TerrainCollision.SetImpassable(
                tile.X,
                tile.Y,
                tile.OverlayImpassable);

            Core.Terrain.MarkChunkDirtyForTile(
                tile.X,
                tile.Y);
        }

        MiniMapRenderer.MarkTerrainDirty();
    }

    /// <summary>
    /// Drops the open action and the whole history without applying anything.
    /// </summary>
    public static void Clear()
    {
        _currentAction = null;
        _history.Clear();
    }
}
