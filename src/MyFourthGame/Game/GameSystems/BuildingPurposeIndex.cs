/*
 * Keeps one list of structure ids per BuildingPurpose, indexed by the enum's numeric value.
 * Register and Unregister update the lists as buildings change, and Rebuild refills them from
 * Core.BuildingsList, rewriting each StructureId to the building's list position on the way.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;

#nullable enable

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Index of the structure ids of live <see cref="Building"/>s,
    /// grouped by their purpose.
    /// </summary>
    public static class BuildingPurposeIndex
    {
        /// <summary>
        /// The array index is (byte)purpose, so the enum values must run from 0 to one less than
        /// the value count.
        /// </summary>
        private static readonly List<int>[] _indices = CreateIndexLists();

        private static List<int>[] CreateIndexLists()
        {
            int purposeCount = Enum.GetValues<BuildingPurpose>().Length;
            List<int>[] indices = new List<int>[purposeCount];

            for (int i = 0; i < purposeCount; i++)
                indices[i] = new List<int>();

            return indices;
        }

        public static IReadOnlyList<int> Get(BuildingPurpose purpose)
        {
            // Returns the internal list itself, so later Register, Unregister or Clear calls
            // change what the caller sees.
            return _indices[(byte)purpose];
        }

        public static void Register(Building building)
        {
            if (building == null || building.IsDestroyed || building.Purpose == BuildingPurpose.None)
                return;

            List<int> indices = _indices[(byte)building.Purpose];

            // The linear check keeps each id at most once per list.
            if (!indices.Contains(building.StructureId))
                indices.Add(building.StructureId);
        }

        public static void Unregister(Building building)
        {
            if (building == null || building.Purpose == BuildingPurpose.None)
                return;

            // Removes the id from the list of the building's current Purpose, so that purpose must
            // match the one used at registration; destroyed buildings can still be removed.
            _indices[(byte)building.Purpose].Remove(building.StructureId);
        }

        public static void Clear()
        {
            for (int i = 0; i < _indices.Length; i++)
                _indices[i].Clear();
        }

        public static void Rebuild()
        {
            Clear();

            for (int i = 0; i < Core.BuildingsList.Count; i++)
            {
                Building? building = Core.BuildingsList[i];
                if (building == null || building.IsDestroyed)
                    continue;

                // Ids are renumbered to list positions here, and the base system's
                // Core.BuildingsList lookups by StructureId depend on that.
                building.StructureId = i;
                Register(building);
            }
        }

        public static int IndexedBuildingCount()
        {
            int total = 0;
            for (int i = 0; i < _indices.Length; i++)
                total += _indices[i].Count;

            return total;
        }
    }
}
