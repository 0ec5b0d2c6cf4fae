/*
 * Groups map editor changes into undoable actions. BeginAction opens an action, and the Capture
 * and Record calls store snapshots of the state before each change; they are ignored while no
 * action is open. CommitAction pushes a non-empty action onto a history capped at ten entries.
 * Undo pops the newest action: it removes the features that action created, puts removed features
 * back into their old slots, then reapplies the tile snapshots and marks chunks and the minimap
 * dirty. All state is static and shared by every caller.
 */
using System.Collections.Generic;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Terrain;

namespace MyFourthGame.Game.GameSystems;

public static class MapEditorUndoSystem
{
    /// <summary>
    /// Once an eleventh action is committed, the oldest one is dropped.
    /// </summary>
    private const int MaximumUndoActions = 10;

    private sealed class TileSnapshot
    {
        public int X;
        public int Y;
        public byte Palette;
        public byte PopInAlpha;
        public bool Permanent;
        public byte Elevation;
        public AboveTileType AboveType;
        public bool OverlayImpassable;
    }

    private sealed class FeatureSnapshot
    {
        public int ListIndex;
        public IPlaceable Feature;
        public bool IsTree;
    }

    private sealed class EditorAction
    {
        /// <summary>
        /// Keyed by y * WidthInTiles + x, so each tile is captured at most once per action; with a
        /// width of 128, tile (5,2) gets key 261.
        /// </summary>
        public readonly Dictionary<int, TileSnapshot> Tiles = new();
        public readonly List<IPlaceable> CreatedFeatures = new();
        public readonly List<FeatureSnapshot> RemovedFeatures = new();
    }

    private static readonly List<EditorAction> _history = new();
    private static EditorAction _currentAction;

    public static bool HasUndo => _history.Count > 0;
    public static bool IsRecording => _currentAction != null;

    public static void BeginAction()
    {
        // A second BeginAction keeps the open action, so further captures build up into one undo
        // step.
        if (_currentAction != null)
            return;
        _currentAction = new EditorAction();
    }

    public static void CaptureTile(int x, int y)
    {
        if (_currentAction == null)
            return;
        if (x < 0 || y < 0 || x >= TerrainSystem.WidthInTiles || y >= TerrainSystem.HeightInTiles)
            return;

        // The first capture wins and keeps the state from before the action's first change to that
        // tile.
        int key = (y * TerrainSystem.WidthInTiles) + x;
        if (_currentAction.Tiles.ContainsKey(key))
            return;

        _currentAction.Tiles.Add(key, new TileSnapshot
        {
            X = x,
            Y = y,
            Palette = Core.Terrain.GetTopPaletteIndex(x, y),
            PopInAlpha = Core.Terrain.GetPopInAlpha(x, y),
            Permanent = Core.Terrain.IsTilePermanent(x, y),
            Elevation = Core.Terrain.GetAboveGroundElevation(x, y),
            AboveType = Core.AboveTerrain.GetTypeAt(x, y),
            OverlayImpassable = TerrainCollision.GetOverlayImpassable(x, y),
        });
    }

    /// <summary>
    /// Both bounds are inclusive. Tiles outside the map are dropped by CaptureTile.
    /// </summary>
    public static void CaptureTileArea(int startX, int startY, int endX, int endY)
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
            return;
        if (!_currentAction.CreatedFeatures.Contains(feature))
            _currentAction.CreatedFeatures.Add(feature);
    }

    public static void RecordRemovedFeature(int listIndex, IPlaceable feature)
    {
        if (_currentAction == null || feature == null)
            return;

        // Duplicates are matched by reference, so a feature recorded twice keeps its first index.
        foreach (FeatureSnapshot existing in _currentAction.RemovedFeatures)
        {
            if (ReferenceEquals(existing.Feature, feature))
                return;
        }

        _currentAction.RemovedFeatures.Add(new FeatureSnapshot
        {
            ListIndex = listIndex,
            Feature = feature,
            IsTree = Core.TreesList.Contains(feature)
        });
    }

    public static void CommitAction()
    {
        if (_currentAction == null)
            return;

        // Actions that recorded nothing are thrown away, so Undo never spends a step on a no-op.
        bool changed = _currentAction.Tiles.Count > 0
            || _currentAction.CreatedFeatures.Count > 0
            || _currentAction.RemovedFeatures.Count > 0;
        if (changed)
        {
            _history.Add(_currentAction);
            if (_history.Count > MaximumUndoActions)
                _history.RemoveAt(0);
        }
        _currentAction = null;
    }

    public static void CancelAction()
    {
        _currentAction = null;
    }

    public static void Undo()
    {
        // An open action is committed first, so Undo also reverts edits still in progress.
        if (_currentAction != null)
            CommitAction();
        if (_history.Count == 0)
            return;

        int lastIndex = _history.Count - 1;
        EditorAction action = _history[lastIndex];
        _history.RemoveAt(lastIndex);

        // Remove objects created by this action first.
        foreach (IPlaceable feature in action.CreatedFeatures)
        {
            // Created features are removed from both lists because the action does not record
            // which list holds them.
            Core.MountainsList.Remove(feature);
            Core.TreesList.Remove(feature);
        }

        // Restore deleted objects before the tiles so tile restoration can overwrite any
        // stone overlay the object occupied.
        foreach (FeatureSnapshot removed in action.RemovedFeatures)
        {
            if (removed.IsTree)
            {
                // An index still in range goes back into its old slot, usually the null left by
                // the brush. Otherwise the feature is appended.
                if (removed.ListIndex >= 0 && removed.ListIndex < Core.TreesList.Count)
                    Core.TreesList[removed.ListIndex] = removed.Feature;
                else
                    Core.TreesList.Add(removed.Feature);
            }
            else
            {
                if (removed.ListIndex >= 0 && removed.ListIndex < Core.MountainsList.Count)
                    Core.MountainsList[removed.ListIndex] = removed.Feature;
                else
                    Core.MountainsList.Add(removed.Feature);
            }
        }

        // Restore captured tiles as well (palette, elevation, popIn, permanence).
        foreach (TileSnapshot tileSnapshot in action.Tiles.Values)
        {
            Core.Terrain.RestoreEditorTileState(
                tileSnapshot.X,
                tileSnapshot.Y,
                tileSnapshot.Palette,
                tileSnapshot.PopInAlpha,
                tileSnapshot.Permanent,
                tileSnapshot.Elevation);
            Core.AboveTerrain.SetTypeAt(
                tileSnapshot.X,
                tileSnapshot.Y,
                tileSnapshot.AboveType);
            TerrainCollision.SetImpassable(
                tileSnapshot.X,
                tileSnapshot.Y,
                tileSnapshot.OverlayImpassable);
            Core.Terrain.MarkChunkDirtyForTile(tileSnapshot.X, tileSnapshot.Y);
        }

        MiniMapRenderer.MarkTerrainDirty();
    }

    public static void Clear()
    {
        _currentAction = null;
        _history.Clear();
    }
}
