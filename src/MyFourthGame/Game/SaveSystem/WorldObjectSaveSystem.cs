/*
 * Converts the shared world-object lists on Core into flat save records and rebuilds those lists
 * from such records. The capture methods walk each list by index and write one record per slot,
 * including placeholder records for empty slots, so list positions survive a save and load. The
 * restore methods check a whole array before clearing any live list. They then rebuild the list
 * slot by slot and register live buildings and walls with the purpose index, the chunk grid and
 * the GPU change tracker. RestoreWorldObjects checks all four arrays up front, so one bad array
 * fails before anything is replaced.
 */
using System;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using OpenTK.Mathematics;

namespace MyFourthGame.Game.SaveSystem;

/// <summary>
/// Holds no state of its own: every method reads or rewrites the lists on Core and the static
/// BuildingPurposeIndex, ChunkSystem and StructureGpuChangeTracker registries, so each call changes
/// game-wide state.
/// </summary>
public static class WorldObjectSaveSystem
{
    /// <summary>
    /// Produces one record per entry of Core.BuildingsList, at the same index, with StructureId set
    /// to that index. Subtype fields are filled only for archer towers and refineries; for other
    /// buildings they are left unset.
    /// </summary>
    public static BuildingSaveData[] CaptureBuildings()
    {
        // Sized to the list so array index and list index match; ValidateBuildings later rejects
        // any record whose StructureId differs from its position.
        var snapshot = new BuildingSaveData[Core.BuildingsList.Count];

        for(int buildingIndex = 0; buildingIndex < Core.BuildingsList.Count; buildingIndex++)
        {
            var building = Core.BuildingsList[buildingIndex];

            // A null slot becomes an Exists=false record instead of being skipped. For a list [A,
            // null, B] the snapshot has slots 0, 1 and 2 with slot 1 empty, so restoring puts B
            // back at index 2.
            if(building == null)
            {
                snapshot[buildingIndex] = new BuildingSaveData
                {
                    Exists = false,
                    StructureId = buildingIndex
                };

                continue;
            }

            var saveData = new BuildingSaveData
            {
                Exists = true,
                StructureId = buildingIndex,
                BuildingType = building.GetType().Name,
                BuildingId = building.BuildingID,
                WorldPosition = building.WorldPosition,
                Rotation = building.Rotation,
                Health = building.Health,
                IsDestroyed = building.IsDestroyed,
                SafetyRating = building.SafetyRating
            };

            // The tower reports its cooldown clamped to zero or more, which keeps the captured
            // value within what ValidateArcherTowerState accepts.
            if(building is ArcherTower archerTower)
            {
                archerTower.CapturePersistentState(
                    out float fireCooldown,
                    out float fireInterval
                );

                saveData.ArcherFireCooldown = fireCooldown;
                saveData.ArcherFireInterval = fireInterval;
            }

            // Both sides' stored resources and the three queue ticket counters are copied as they
            // are, so Refinery.RestorePersistentState receives the same values on load.
            if(building is Refinery refinery)
            {
                saveData.FriendlyStoredStarResources =
                    refinery.FriendlyStoredStarResources;

                saveData.HostileStoredStarResources =
                    refinery.HostileStoredStarResources;

                saveData.RefineryNextQueueTicket =
                    refinery.NextQueueTicket;

                saveData.RefineryHighestIssuedQueueTicket =
                    refinery.HighestIssuedQueueTicket;

                saveData.RefineryDrivewayExitTicket =
                    refinery.DrivewayExitTicket;
            }

            snapshot[buildingIndex] = saveData;
        }

        return snapshot;
    }

    /// <summary>
    /// Uses the same slot-per-index scheme as CaptureBuildings, with StructureId written even on
    /// empty slots. Width and height are recorded because RestoreWalls hands them back to the
    /// rebuilt wall.
    /// </summary>
    public static WallSaveData[] CaptureWalls()
    {
        var snapshot = new WallSaveData[Core.WallsList.Count];

        for(int wallIndex = 0; wallIndex < Core.WallsList.Count; wallIndex++)
        {
            var wall = Core.WallsList[wallIndex];

            if(wall == null)
            {
                snapshot[wallIndex] = new WallSaveData
                {
                    Exists = false,
                    StructureId = wallIndex
                };

                continue;
            }

            snapshot[wallIndex] = new WallSaveData
            {
                Exists = true,
                StructureId = wallIndex,
                WallId = wall.WallID,
                WorldPosition = wall.WorldPosition,
                Rotation = wall.Rotation,
                Width = wall.Width,
                Height = wall.Height,
                Health = wall.Health,
                IsDestroyed = wall.IsDestroyed
            };
        }

        return snapshot;
    }

    /// <summary>
    /// Mountain records carry no StructureId and ValidateScenery checks none, so the array position
    /// alone keeps each mountain's index. Empty slots still produce an Exists=false record, so
    /// RestoreMountains re-adds a null there.
    /// </summary>
    public static ScenerySaveData[] CaptureMountains()
    {
        var snapshot = new ScenerySaveData[Core.MountainsList.Count];

        for(int mountainIndex = 0; mountainIndex < Core.MountainsList.Count; mountainIndex++)
        {
            var mountain = Core.MountainsList[mountainIndex];

            if(mountain == null)
            {
                snapshot[mountainIndex] = new ScenerySaveData
                {
                    Exists = false
                };

                continue;
            }

            snapshot[mountainIndex] = new ScenerySaveData
            {
                Exists = true,
                SceneryType = mountain.GetType().Name,
                Name = GetSceneryName(mountain),
                WorldPosition = mountain.WorldPosition
            };
        }

        return snapshot;
    }

    /// <summary>
    /// Mirrors CaptureMountains for Core.TreesList, with the same null-slot placeholders and the
    /// same reliance on GetSceneryName.
    /// </summary>
    public static ScenerySaveData[] CaptureTrees()
    {
        var snapshot = new ScenerySaveData[Core.TreesList.Count];

        for(int treeIndex = 0; treeIndex < Core.TreesList.Count; treeIndex++)
        {
            var tree = Core.TreesList[treeIndex];

            if(tree == null)
            {
                snapshot[treeIndex] = new ScenerySaveData
                {
                    Exists = false
                };

                continue;
            }

            snapshot[treeIndex] = new ScenerySaveData
            {
                Exists = true,
                SceneryType = tree.GetType().Name,
                Name = GetSceneryName(tree),
                WorldPosition = tree.WorldPosition
            };
        }

        return snapshot;
    }

    /// <summary>
    /// Checks all four arrays without touching any game state. A null array throws
    /// ArgumentNullException, and any bad slot throws InvalidOperationException naming the category
    /// and slot index. Empty arrays pass and later restore to empty lists.
    /// </summary>
    public static void ValidateRestoreData(
        BuildingSaveData[] savedBuildings,
        WallSaveData[] savedWalls,
        ScenerySaveData[] savedMountains,
        ScenerySaveData[] savedTrees)
    {
        if(savedBuildings == null)
        {
            throw new ArgumentNullException(nameof(savedBuildings));
        }

        if(savedWalls == null)
        {
            throw new ArgumentNullException(nameof(savedWalls));
        }

        if(savedMountains == null)
        {
            throw new ArgumentNullException(nameof(savedMountains));
        }

        if(savedTrees == null)
        {
            throw new ArgumentNullException(nameof(savedTrees));
        }

        // The order only decides which error is reported first, because each validator reads only
        // its own array.
        ValidateBuildings(savedBuildings);
        ValidateWalls(savedWalls);
        ValidateScenery(savedMountains, "mountain");
        ValidateScenery(savedTrees, "tree");
    }

    /// <summary>
    /// Every slot must be non-null and have a StructureId equal to its index. Only existing slots
    /// then get the content checks: a supported type, a non-blank id, non-negative health, a safety
    /// rating from 0 to 10 and finite coordinates.
    /// </summary>
    private static void ValidateBuildings(BuildingSaveData[] savedBuildings)
    {
        for(int buildingIndex = 0; buildingIndex < savedBuildings.Length; buildingIndex++)
        {
            var saveData = savedBuildings[buildingIndex];

            if(saveData == null)
            {
                throw new InvalidOperationException(
                    $"Saved building slot {buildingIndex} is missing."
                );
            }

            // RestoreBuildings appends each building at its array index and hands it the saved
            // StructureId, so the two are required to agree.
            if(saveData.StructureId != buildingIndex)
            {
                throw new InvalidOperationException(
                    $"Saved building slot {buildingIndex} contains mismatched StructureId {saveData.StructureId}."
                );
            }

            // Empty slots skip every content check; their other fields are never read during
            // restore.
            if(!saveData.Exists)
            {
                continue;
            }

            if(string.IsNullOrWhiteSpace(saveData.BuildingType))
            {
                throw new InvalidOperationException(
                    $"Saved building slot {buildingIndex} has no building type."
                );
            }

            // The type must be one that CreateSavedBuilding can construct, so restore never
            // reaches its throwing default after the list has been cleared.
            if(!IsSupportedBuildingType(saveData.BuildingType))
            {
                throw new InvalidOperationException(
                    $"Saved building slot {buildingIndex} contains unsupported building type `{saveData.BuildingType}`."
                );
            }

            if(string.IsNullOrWhiteSpace(saveData.BuildingId))
            {
                throw new InvalidOperationException(
                    $"Saved building slot {buildingIndex} has no persistent BuildingId."
                );
            }

            if(saveData.Health < 0)
            {
                throw new InvalidOperationException(
                    $"Saved building slot {buildingIndex} contains invalid health {saveData.Health}."
                );
            }

            // The range is inclusive: 0 and 10 pass, while -1 and 11 throw.
            if(saveData.SafetyRating < 0 || saveData.SafetyRating > 10)
            {
                throw new InvalidOperationException(
                    $"Saved building slot {buildingIndex} contains invalid safety rating {saveData.SafetyRating}."
                );
            }

            // NaN or infinite coordinates are rejected here because otherwise they would pass
            // straight into RestorePersistentState and ChunkSystem.RegisterBuilding.
            if(!IsFinite(saveData.WorldPosition.X) ||
               !IsFinite(saveData.WorldPosition.Y) ||
               !IsFinite(saveData.WorldPosition.Z) ||
               !IsFinite(saveData.Rotation))
            {
                throw new InvalidOperationException(
                    $"Saved building slot {buildingIndex} contains invalid position or rotation."
                );
            }

            // Type-specific checks run only after the common ones, so a tower or refinery record
            // already has a valid type, id and position at this point.
            if(saveData.BuildingType == nameof(ArcherTower))
            {
                ValidateArcherTowerState(saveData, buildingIndex);
            }

            if(saveData.BuildingType == nameof(Refinery))
            {
                ValidateRefineryState(saveData, buildingIndex);
            }
        }
    }

    /// <summary>
    /// The cooldown may be 0 but not negative. The interval must be strictly positive, so a stored
    /// 0 throws here even though ArcherTower.RestorePersistentState would fall back to 0.2 for it.
    /// </summary>
    private static void ValidateArcherTowerState(
        BuildingSaveData savedBuilding,
        int listIndex)
    {
        if(!IsFinite(savedBuilding.ArcherFireCooldown) ||
           savedBuilding.ArcherFireCooldown < 0f)
        {
            throw new InvalidOperationException(
                $"Saved Archer Tower slot {listIndex} contains invalid fire cooldown {savedBuilding.ArcherFireCooldown}."
            );
        }

        if(!IsFinite(savedBuilding.ArcherFireInterval) ||
           savedBuilding.ArcherFireInterval <= 0f)
        {
            throw new InvalidOperationException(
                $"Saved Archer Tower slot {listIndex} contains invalid fire interval {savedBuilding.ArcherFireInterval}."
            );
        }
    }

    /// <summary>
    /// Resource amounts must be finite and not negative. The next queue ticket must be at least 1,
    /// while the highest-issued and driveway-exit tickets may be 0; the three tickets are not
    /// checked against one another.
    /// </summary>
    private static void ValidateRefineryState(
        BuildingSaveData savedBuilding,
        int listIndex)
    {
        if(!IsFinite(savedBuilding.FriendlyStoredStarResources) ||
           savedBuilding.FriendlyStoredStarResources < 0f)
        {
            throw new InvalidOperationException(
                $"Saved refinery slot {listIndex} contains invalid friendly stored resources."
            );
        }

        if(!IsFinite(savedBuilding.HostileStoredStarResources) ||
           savedBuilding.HostileStoredStarResources < 0f)
        {
            throw new InvalidOperationException(
                $"Saved refinery slot {listIndex} contains invalid hostile stored resources."
            );
        }

        if(savedBuilding.RefineryNextQueueTicket < 1L)
        {
            throw new InvalidOperationException(
                $"Saved refinery slot {listIndex} contains invalid next queue ticket {savedBuilding.RefineryNextQueueTicket}."
            );
        }

        if(savedBuilding.RefineryHighestIssuedQueueTicket < 0L)
        {
            throw new InvalidOperationException(
                $"Saved refinery slot {listIndex} contains invalid highest issued queue ticket {savedBuilding.RefineryHighestIssuedQueueTicket}."
            );
        }

        if(savedBuilding.RefineryDrivewayExitTicket < 0L)
        {
            throw new InvalidOperationException(
                $"Saved refinery slot {listIndex} contains invalid driveway exit ticket {savedBuilding.RefineryDrivewayExitTicket}."
            );
        }
    }
    /// <summary>
    /// Applies the same slot and StructureId rules as buildings. There is no type check, because
    /// every existing slot restores as a plain Wall.
    /// </summary>
    private static void ValidateWalls(WallSaveData[] savedWalls)
    {
        for(int wallIndex = 0; wallIndex < savedWalls.Length; wallIndex++)
        {
            var saveData = savedWalls[wallIndex];

            if(saveData == null)
            {
                throw new InvalidOperationException(
                    $"Saved wall slot {wallIndex} is missing."
                );
            }

            if(saveData.StructureId != wallIndex)
            {
                throw new InvalidOperationException(
                    $"Saved wall slot {wallIndex} contains mismatched StructureId {saveData.StructureId}."
                );
            }

            if(!saveData.Exists)
            {
                continue;
            }

            if(string.IsNullOrWhiteSpace(saveData.WallId))
            {
                throw new InvalidOperationException(
                    $"Saved wall slot {wallIndex} has no persistent WallId."
                );
            }

            // Both dimensions must be strictly positive: a width or height of 0 throws.
            if(saveData.Width <= 0 || saveData.Height <= 0)
            {
                throw new InvalidOperationException(
                    $"Saved wall slot {wallIndex} contains invalid dimensions."
                );
            }

            if(saveData.Health < 0)
            {
                throw new InvalidOperationException(
                    $"Saved wall slot {wallIndex} contains invalid health {saveData.Health}."
                );
            }

            if(!IsFinite(saveData.WorldPosition.X) ||
               !IsFinite(saveData.WorldPosition.Y) ||
               !IsFinite(saveData.WorldPosition.Z) ||
               !IsFinite(saveData.Rotation))
            {
                throw new InvalidOperationException(
                    $"Saved wall slot {wallIndex} contains invalid position or rotation."
                );
            }
        }
    }

    /// <summary>
    /// Shared by mountains and trees: sceneryName chooses the accepted type list and appears in
    /// error messages. Unlike buildings and walls, no StructureId is checked.
    /// </summary>
    private static void ValidateScenery(
        ScenerySaveData[] savedScenery,
        string sceneryName)
    {
        for(int sceneryIndex = 0; sceneryIndex < savedScenery.Length; sceneryIndex++)
        {
            var saveData = savedScenery[sceneryIndex];

            if(saveData == null)
            {
                throw new InvalidOperationException(
                    $"Saved {sceneryName} slot {sceneryIndex} is missing."
                );
            }

            if(!saveData.Exists)
            {
                continue;
            }

            if(string.IsNullOrWhiteSpace(saveData.SceneryType))
            {
                throw new InvalidOperationException(
                    $"Saved {sceneryName} slot {sceneryIndex} has no scenery type."
                );
            }

            // Only the strings "mountain" and "tree" have type lists, so any other sceneryName
            // rejects every existing slot.
            if(!IsSupportedSceneryType(saveData.SceneryType, sceneryName))
            {
                throw new InvalidOperationException(
                    $"Saved {sceneryName} slot {sceneryIndex} contains unsupported scenery type `{saveData.SceneryType}`."
                );
            }

            if(string.IsNullOrWhiteSpace(saveData.Name))
            {
                throw new InvalidOperationException(
                    $"Saved {sceneryName} slot {sceneryIndex} has no persistent name."
                );
            }

            // There is no rotation check, because scenery records store only a position.
            if(!IsFinite(saveData.WorldPosition.X) ||
               !IsFinite(saveData.WorldPosition.Y) ||
               !IsFinite(saveData.WorldPosition.Z))
            {
                throw new InvalidOperationException(
                    $"Saved {sceneryName} slot {sceneryIndex} contains an invalid position."
                );
            }
        }
    }

    /// <summary>
    /// Returns false for NaN and for both positive and negative infinity; every other value,
    /// including 0, counts as finite.
    /// </summary>
    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The accepted names must match the cases in CreateSavedMountain, CreateSavedTree and
    /// GetSceneryName; adding a scenery type means updating all of them.
    /// </summary>
    private static bool IsSupportedSceneryType(string sceneryType,
                                               string sceneryName)
    {
        if(string.Equals(sceneryName, "mountain", StringComparison.Ordinal))
        {
            return sceneryType == nameof(MountainUp) ||
                   sceneryType == nameof(MountainDown) ||
                   sceneryType == nameof(MountainLeft) ||
                   sceneryType == nameof(MountainRight);
        }

        if(string.Equals(sceneryName, "tree", StringComparison.Ordinal))
        {
            return sceneryType == nameof(TreeGreenTall1) ||
                   sceneryType == nameof(TreeGreenTall2) ||
                   sceneryType == nameof(TreeGreenTall3) ||
                   sceneryType == nameof(TreeGreenBatch1);
        }

        return false;
    }

    /// <summary>
    /// Must list exactly the types CreateSavedBuilding can build. A name allowed here but missing
    /// there would pass validation and then throw partway through a restore, after the building
    /// list has been cleared.
    /// </summary>
    private static bool IsSupportedBuildingType(string buildingType)
    {
        return
            buildingType == nameof(ArcherTower) ||
            buildingType == nameof(Barracks) ||
            buildingType == nameof(ConstructionYard) ||
            buildingType == nameof(PowerPlant) ||
            buildingType == nameof(RadarOutpost) ||
            buildingType == nameof(Refinery) ||
            buildingType == nameof(WarFactory);
    }

    /// <summary>
    /// Maps the stored type name back to a constructor, reusing the saved BuildingId and creating
    /// each building as not movable.
    /// </summary>
    private static Building CreateSavedBuilding(BuildingSaveData saveData)
    {
        return saveData.BuildingType switch
        {
            nameof(ArcherTower) => new ArcherTower(saveData.BuildingId, movable: false),
            nameof(Barracks) => new Barracks(saveData.BuildingId, movable: false),
            nameof(ConstructionYard) => new ConstructionYard(saveData.BuildingId, movable: false),
            nameof(PowerPlant) => new PowerPlant(saveData.BuildingId, movable: false),
            nameof(RadarOutpost) => new RadarOutpost(saveData.BuildingId, movable: false),
            nameof(Refinery) => new Refinery(saveData.BuildingId, movable: false),
            nameof(WarFactory) => new WarFactory(saveData.BuildingId, movable: false),
            _ => throw new InvalidOperationException(
                 $"Unsupported persisted building type `{saveData.BuildingType}`."
             )
        };
    }

    /// <summary>
    /// Each mountain variant is rebuilt with its saved name and a sprite looked up in
    /// SpriteRegistry by asset path; the caller sets the position afterwards.
    /// </summary>
    private static IPlaceable CreateSavedMountain(ScenerySaveData saveData)
    {
        return saveData.SceneryType switch
        {
            nameof(MountainUp) => new MountainUp(
                                             saveData.Name,
                                             Engine.Rendering.SpriteRegistry.Get("Assets/Terrain/mountain-up.png")
                                         ),
            nameof(MountainDown) => new MountainDown(
                                                 saveData.Name,
                                                 Engine.Rendering.SpriteRegistry.Get("Assets/Terrain/mountain-down.png")
                                             ),
            nameof(MountainLeft) => new MountainLeft(
                                                 saveData.Name,
                                                 Engine.Rendering.SpriteRegistry.Get("Assets/Terrain/mountain-left.png")
                                             ),
            nameof(MountainRight) => new MountainRight(
                                                  saveData.Name,
                                                  Engine.Rendering.SpriteRegistry.Get("Assets/Terrain/mountain-right.png")
                                              ),
            _ => throw new InvalidOperationException(
                 $"Unsupported persisted mountain type `{saveData.SceneryType}`."
             )
        };
    }

    /// <summary>
    /// Works like CreateSavedMountain, with one tree sprite asset per supported tree type.
    /// </summary>
    private static IPlaceable CreateSavedTree(ScenerySaveData saveData)
    {
        return saveData.SceneryType switch
        {
            nameof(TreeGreenTall1) => new TreeGreenTall1(
                                              saveData.Name,
                                              Engine.Rendering.SpriteRegistry.Get("Assets/Terrain/tree_green_tall_1.png")
                                          ),
            nameof(TreeGreenTall2) => new TreeGreenTall2(
                                              saveData.Name,
                                              Engine.Rendering.SpriteRegistry.Get("Assets/Terrain/tree_green_tall_2.png")
                                          ),
            nameof(TreeGreenTall3) => new TreeGreenTall3(
                                              saveData.Name,
                                              Engine.Rendering.SpriteRegistry.Get("Assets/Terrain/tree_green_tall_3.png")
                                          ),
            nameof(TreeGreenBatch1) => new TreeGreenBatch1(
                                               saveData.Name,
                                               Engine.Rendering.SpriteRegistry.Get("Assets/Terrain/tree_green_batch_1.png")
                                           ),
            _ => throw new InvalidOperationException(
                 $"Unsupported persisted tree type `{saveData.SceneryType}`."
             )
        };
    }

    /// <summary>
    /// Validates before clearing, so a bad array throws while the current mountains are still in
    /// place.
    /// </summary>
    public static void RestoreMountains(ScenerySaveData[] savedMountains)
    {
        if(savedMountains == null)
        {
            throw new ArgumentNullException(nameof(savedMountains));
        }

        ValidateScenery(savedMountains, "mountain");

        Core.MountainsList.Clear();
    
        for(int mountainIndex = 0; mountainIndex < savedMountains.Length; mountainIndex++)
        {
            var saveData = savedMountains[mountainIndex];
    
            // Appending null for an empty slot keeps every later mountain at the index it had when
            // captured.
            if(!saveData.Exists)
            {
                Core.MountainsList.Add(null);
                continue;
            }
    
            IPlaceable mountain = CreateSavedMountain(saveData);
            // The position is assigned after construction because the constructors shown take only
            // a name and a sprite.
            mountain.WorldPosition = saveData.WorldPosition;
    
            Core.MountainsList.Add(mountain);
        }
    }

    /// <summary>
    /// Mirrors RestoreMountains for Core.TreesList: validate, clear, then append each tree or a
    /// null placeholder in saved slot order.
    /// </summary>
    public static void RestoreTrees(ScenerySaveData[] savedTrees)
    {
        if(savedTrees == null)
        {
            throw new ArgumentNullException(nameof(savedTrees));
        }

        ValidateScenery(savedTrees, "tree");

        Core.TreesList.Clear();
    
        for(int treeIndex = 0; treeIndex < savedTrees.Length; treeIndex++)
        {
            var saveData = savedTrees[treeIndex];
    
            if(!saveData.Exists)
            {
                Core.TreesList.Add(null);
                continue;
            }
    
            IPlaceable tree = CreateSavedTree(saveData);
            tree.WorldPosition = saveData.WorldPosition;
    
            Core.TreesList.Add(tree);
        }
    }

    /// <summary>
    /// Rebuilds Core.BuildingsList and the purpose index from scratch in saved slot order, then
    /// schedules GPU updates for the live buildings.
    /// </summary>
    public static void RestoreBuildings(BuildingSaveData[] savedBuildings)
    {
        if(savedBuildings == null)
        {
            throw new ArgumentNullException(nameof(savedBuildings));
        }

        // Runs before the clears, so invalid data throws while the previous buildings and purpose
        // index are still intact.
        ValidateBuildings(savedBuildings);

        Core.BuildingsList.Clear();
        // Cleared together with the list, so after the loop the index holds only buildings
        // registered below.
        GameSystems.BuildingPurposeIndex.Clear();

        for(int buildingIndex = 0; buildingIndex < savedBuildings.Length; buildingIndex++)
        {
            var saveData = savedBuildings[buildingIndex];

            // A null placeholder keeps list index equal to StructureId for every building after
            // this slot.
            if(!saveData.Exists)
            {
                Core.BuildingsList.Add(null);
                continue;
            }

            Building building = CreateSavedBuilding(saveData);
            // The common state is restored first, and StructureId comes from the record, which
            // validation has tied to this slot's index.
            building.RestorePersistentState(
                saveData.StructureId,
                saveData.WorldPosition,
                saveData.Rotation,
                saveData.Health,
                saveData.IsDestroyed,
                saveData.SafetyRating
            );

            // Subtype state is applied after the base state. Validation has already ensured a
            // finite, non-negative cooldown and a positive interval here.
            if(building is ArcherTower archerTower)
            {
                archerTower.RestorePersistentState(
                    saveData.ArcherFireCooldown,
                    saveData.ArcherFireInterval
                );
            }

            if(building is Refinery refinery)
            {
                refinery.RestorePersistentState(
                    saveData.FriendlyStoredStarResources,
                    saveData.HostileStoredStarResources,
                    saveData.RefineryNextQueueTicket,
                    saveData.RefineryHighestIssuedQueueTicket,
                    saveData.RefineryDrivewayExitTicket
                );
            }

            // Added before registration, so the building already sits at its StructureId index
            // when the index and chunk grid learn of it.
            Core.BuildingsList.Add(building);

            // Destroyed buildings keep their slot in the list but are left out of the purpose
            // index and the chunk grid.
            if(!building.IsDestroyed)
            {
                GameSystems.BuildingPurposeIndex.Register(building);
                ChunkSystem.RegisterBuilding(
                    building.StructureId,
                    building.WorldPosition.X,
                    building.WorldPosition.Y
                );
            }
        }

        // The full reset is requested first. Then every non-null, non-destroyed building is marked
        // dirty by its list index, skipping the same slots that registration skipped.
        Engine.Rendering.StructureGpuChangeTracker.RequestFullReset();

        for(int buildingIndex = 0; buildingIndex < Core.BuildingsList.Count; buildingIndex++)
        {
            if(Core.BuildingsList[buildingIndex] == null ||
               Core.BuildingsList[buildingIndex].IsDestroyed)
            {
                continue;
            }

            Engine.Rendering.StructureGpuChangeTracker.MarkBuildingDirty(buildingIndex);
        }
    }

    /// <summary>
    /// Follows the RestoreBuildings pattern for Core.WallsList, without a purpose index: validate,
    /// clear, append each wall or a null placeholder, register live walls with the chunk grid, then
    /// reset and mark GPU state.
    /// </summary>
    public static void RestoreWalls(WallSaveData[] savedWalls)
    {
        if(savedWalls == null)
        {
            throw new ArgumentNullException(nameof(savedWalls));
        }

        ValidateWalls(savedWalls);

        Core.WallsList.Clear();

        for(int wallIndex = 0; wallIndex < savedWalls.Length; wallIndex++)
        {
            var saveData = savedWalls[wallIndex];

            if(!saveData.Exists)
            {
                Core.WallsList.Add(null);
                continue;
            }

            // Every existing slot becomes a plain Wall that reuses its saved WallId and is not
            // movable.
            var wall = new Wall(saveData.WallId, movable: false);

            wall.RestorePersistentState(
                saveData.StructureId,
                saveData.WorldPosition,
                saveData.Rotation,
                saveData.Width,
                saveData.Height,
                saveData.Health,
                saveData.IsDestroyed
            );

            Core.WallsList.Add(wall);

            // As with buildings, destroyed walls keep their slot but are not registered with the
            // chunk grid.
            if(!wall.IsDestroyed)
            {
                ChunkSystem.RegisterWall(
                    wall.StructureId,
                    wall.WorldPosition.X,
                    wall.WorldPosition.Y
                );
            }
        }

        Engine.Rendering.StructureGpuChangeTracker.RequestFullReset();

        for (int wallIndex = 0; wallIndex < Core.WallsList.Count; wallIndex++)
        {
            if(Core.WallsList[wallIndex] == null ||
               Core.WallsList[wallIndex].IsDestroyed)
            {
                continue;
            }

            Engine.Rendering.StructureGpuChangeTracker.MarkWallDirty(wallIndex);
        }
    }

    /// <summary>
    /// Validating all four arrays first means a bad tree array fails before any buildings are
    /// replaced. Each Restore call then validates its own array again.
    /// </summary>
    public static void RestoreWorldObjects(BuildingSaveData[] savedBuildings,
                                           WallSaveData[] savedWalls,
                                           ScenerySaveData[] savedMountains,
                                           ScenerySaveData[] savedTrees)
    {
        ValidateRestoreData(
            savedBuildings,
            savedWalls,
            savedMountains,
            savedTrees
        );

        // Each call clears and rebuilds only its own list, in the order buildings, walls,
        // mountains, trees.
        RestoreBuildings(savedBuildings);
        RestoreWalls(savedWalls);
        RestoreMountains(savedMountains);
        RestoreTrees(savedTrees);
    }

    /// <summary>
    /// Empties all four world-object lists and the purpose index and requests a full GPU reset.
    /// Unlike the Restore methods, it also clears the building and wall entries in the chunk grid.
    /// </summary>
    public static void ClearWorldObjectsForLoad()
    {
        Core.BuildingsList.Clear();
        Core.WallsList.Clear();
        Core.MountainsList.Clear();
        Core.TreesList.Clear();

        GameSystems.BuildingPurposeIndex.Clear();

        ChunkSystem.ClearBuildings();
        ChunkSystem.ClearWalls();

        Engine.Rendering.StructureGpuChangeTracker.RequestFullReset();
    }

    /// <summary>
    /// Reads Name through each concrete scenery type. Any IPlaceable outside these eight types
    /// throws an exception that names its full type name.
    /// </summary>
    private static string GetSceneryName(IPlaceable scenery)
    {
        return scenery switch
        {
            MountainUp mountainUp => mountainUp.Name,
            MountainDown mountainDown => mountainDown.Name,
            MountainLeft mountainLeft => mountainLeft.Name,
            MountainRight mountainRight => mountainRight.Name,
            TreeGreenTall1 treeGreenTall1 => treeGreenTall1.Name,
            TreeGreenTall2 treeGreenTall2 => treeGreenTall2.Name,
            TreeGreenTall3 treeGreenTall3 => treeGreenTall3.Name,
            TreeGreenBatch1 treeGreenBatch1 => treeGreenBatch1.Name,
            _ => throw new InvalidOperationException(
                $"Unsupported persistent scenery type {scenery.GetType().FullName}."
            )
        };
    }
}
