using System;
using System.Collections.Generic;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems;

/// <summary>
/// Maintains a purpose-based index for fast lookup without O(n) Core.BuildingsList scans.
/// </summary>
public static class BuildingPurposeIndex
{
    private static List<int>[] CreateIndexLists()
    {
        int purposeCount = Enum.GetValues<BuildingPurpose>().Length;
        List<int>[] indices = new List<int>[purposeCount];
        for (int i = 0; i < purposeCount; i++)
        {
            indices[i] = new List<int>();
        }

        return indices;
    }

    /// <summary>
    /// One list per enum value, indexed by the value cast to byte, so BuildingPurpose values must
    /// run from 0 without gaps.
    /// </summary>
    private static readonly List<int>[] _indices = CreateIndexLists();

    /// <summary>
    /// Gets read-only structure IDs for a given purpose.
    /// Returns empty list for BuildingPurpose.None.
    /// </summary>
    public static IReadOnlyList<int> Get(BuildingPurpose purpose)
    {
        return _indices[(byte)purpose];
    }

    /// <summary>
    /// Registers a building in the index based on its purpose.
    /// Ignores destroyed buildings and BuildingPurpose.None.
    /// </summary>
    public static void Register(Building building)
    {
        if (building == null || building.IsDestroyed || building.Purpose == BuildingPurpose.None)
            return;

        var list = _indices[(byte)building.Purpose];
        // Contains keeps a building from being listed twice, at the cost of a linear scan.
        if (!list.Contains(building.StructureId))
        {
            list.Add(building.StructureId);
        }
    }

    /// <summary>
    /// Unregisters a building from the index.
    /// </summary>
    public static void Unregister(Building building)
    {
        // Destroyed buildings are still unregistered, unlike Register, so removal after
        // destruction works.
        if (building == null || building.Purpose == BuildingPurpose.None)
            return;

        var list = _indices[(byte)building.Purpose];
        list.Remove(building.StructureId);
    }

    /// <summary>
    /// Clears all purpose index lists.
    /// </summary>
    public static void Clear()
    {
        for (int i = 0; i < _indices.Length; i++)
        {
            _indices[i].Clear();
        }
    }

    /// <summary>
    /// Rebuilds the index from scratch based on current Core.BuildingsList.
    /// </summary>
    public static void Rebuild()
    {
        Clear();

        for (int i = 0; i < Core.BuildingsList.Count; i++)
        {
            var building = Core.BuildingsList[i];
            if (building != null && !building.IsDestroyed)
            {
                // StructureId is rewritten to the list position, so stored ids become stale if
                // BuildingsList is reordered without a rebuild.
                building.StructureId = i;
                Register(building);
            }
        }
    }

    /// <summary>
    /// Returns count of buildings indexed across all purposes.
    /// </summary>
    public static int IndexedBuildingCount()
    {
        int total = 0;
        for (int i = 0; i < _indices.Length; i++)
        {
            total += _indices[i].Count;
        }

        return total;
    }
}
