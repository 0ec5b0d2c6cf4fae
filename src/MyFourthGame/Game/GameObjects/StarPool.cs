/*
 * Stores every star as one slot index across parallel arrays of length Capacity, so all data for a
 * star sits at the same index in each array. Spawn pops a slot off a singly linked free list
 * threaded through Next, and Deactivate pushes it back, both under the Sync lock. Any change that
 * alters how a star is drawn calls StarGpuChangeTracker.MarkDirty so only those slots are re-sent,
 * while Clear and restore request a full reset instead. Saving copies every slot plus the free
 * list. Restoring validates first, resizes the arrays if the saved capacity differs, copies the
 * slots back, then re-registers active stars with SpatialGrid and ChunkSystem.
 */
using System;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.Math;
using IntRect = MyFourthGame.Engine.Rendering.IntRect;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Static primary star pool.
    /// 
    /// Design:
    /// - Pre-allocated fixed-size arrays; no GC pressure during gameplay.
    /// - Free-list stack (Next[] / freeHead) for O(1) alloc & dealloc.
    /// </summary>
    public static class StarPool
    {
        // ── Capacity ─────────────────────────────────────────────────────────
        public const int MaxStars = 50000;

        /// <summary>
        /// Only RebuildForRestore changes this value, and it reallocates every array to the new
        /// length at the same time.
        /// </summary>
        public static int Capacity { get; private set; } = 50000;

        /// <summary>
        /// Reads the current gameplay setting on every access; Spawn itself is bounded only by
        /// Capacity, not by this value.
        /// </summary>
        public static int MaxPrimaryStars => Engine.Configuration.Settings.Current.Gameplay.MaxStars;

        // ── Data arrays ───────────────────────────────────────
        private static Vector3[] Position = new Vector3[Capacity];
        private static int[] Width = new int[Capacity];
        private static int[] Height = new int[Capacity];
        private static Sprite[] Sprite = new Sprite[Capacity];
        private static string[] Name = new string[Capacity];

        private static StarType[] Type = new StarType[Capacity];
        private static int[] Value = new int[Capacity];
        /// <summary>
        /// Active is the only record of whether a slot holds a star; the other arrays keep the old
        /// values of a freed slot until Spawn or a restore overwrites them.
        /// </summary>
        private static bool[] Active = new bool[Capacity];

        // PrevX/PrevY: last known position used to decide if spatial grid needs updating.
        private static float[] PrevX = new float[Capacity];
        private static float[] PrevY = new float[Capacity];

        // Free-list: Next[i] holds the index of the next free slot after i.
        private static int[] Next = new int[Capacity];
        /// <summary>
        /// Holds -1 both when the pool is full and before Initialize has run, so AllocateSlot hands
        /// out no slot until the free list is built.
        /// </summary>
        private static int freeHead = -1;
        /// <summary>
        /// RebuildForRestore sets this back to false so that the next Initialize threads a fresh
        /// free list through the newly allocated Next array.
        /// </summary>
        private static bool initialized = false;

        // ── Public counters ───────────────────────────────────────────────────
        public static int ActiveCount { get; private set; } = 0;

        /// <summary>
        /// Guards allocation, freeing, save, restore and Clear; the accessors, RenderToMinimap and
        /// the dirty-marking scans read the arrays without taking it.
        /// </summary>
        private static readonly object Sync = new object();

        // ── Resource fields ──────
        private static float[] ResourceHP = new float[Capacity];
        /// <summary>
        /// Spawn gives ResourceHP and MaxResourceHP the same starting value, so every new star
        /// starts at full health.
        /// </summary>
        private static float[] MaxResourceHP = new float[Capacity];
        private static float[] RegenRate = new float[Capacity];

        /// <summary>
        /// Used for every star type except Mineral, which Spawn gives 20 instead; the regen default
        /// of 0 applies to all types.
        /// </summary>
        private const float DefaultResourceHP = 4f;
        private const float DefaultResourceRegenRate = 0f;

        private static float _starInstrumentationTimer = 0f;

        /// <summary>
        /// Reallocates every array for a saved capacity that differs from the current one and
        /// leaves the pool empty with a rebuilt free list.
        /// </summary>
        private static void RebuildForRestore(int savedCapacity)
        {
            // A zero capacity would make Initialize write Next[-1] and throw, so it is rejected
            // before any state changes.
            if (savedCapacity <= 0)
            {
                throw new System.IO.InvalidDataException(
                    "Saved StarPool capacity must be greater than zero");
            }

            lock (Sync)
            {
                // The arrays are kept when the size already matches; RestoreSaveState then
                // overwrites every slot and requests its own full reset.
                if (Capacity == savedCapacity && Position.Length == savedCapacity)
                {
                    return;
                }

                Capacity = savedCapacity;
                Position = new Vector3[Capacity];
                Width = new int[Capacity];
                Height = new int[Capacity];
                Sprite = new Sprite[Capacity];
                Name = new string[Capacity];
                Type = new StarType[Capacity];
                Value = new int[Capacity];
                Active = new bool[Capacity];
                PrevX = new float[Capacity];
                PrevY = new float[Capacity];
                Next = new int[Capacity];
                ResourceHP = new float[Capacity];
                MaxResourceHP = new float[Capacity];
                RegenRate = new float[Capacity];
                // Clearing freeHead, ActiveCount and initialized together leaves nothing pointing
                // into the discarded arrays.
                freeHead = -1;
                ActiveCount = 0;
                initialized = false;
            }

            // Initialize runs after the lock is released and takes Sync itself; because
            // initialized is now false, it builds the free list for the new arrays.
            Initialize();
            StarGpuChangeTracker.RequestFullReset();
        }

        // ── Initialization ────────────────────────────────────────────────────
        public static void Initialize()
        {
            // The first check skips the lock once the list is built; the second check inside the
            // lock stops two threads from both building it.
            if (initialized) return;

            lock (Sync)
            {
                if (initialized) return;

                // Build the free list.
                for (int i = 0; i < Capacity - 1; i++) Next[i] = i + 1;
                // The last slot ends the chain; with Capacity 3 this gives Next = [1, 2, -1] and
                // freeHead 0, so slots are handed out as 0, 1, 2 and then -1.
                Next[Capacity - 1] = -1;
                freeHead = 0;

                initialized = true;
            }
        }

        // ── Internal alloc / free ──────────────────
        private static int AllocateSlot()
        {
            // The caller must hold Sync, and Spawn is the only caller.
            if (freeHead == -1) return -1;  // pool exhausted

            int idx = freeHead;
            // Pops the head: with freeHead 0 and Next[0] 1, slot 0 is returned and freeHead
            // becomes 1.
            freeHead = Next[idx];

            Active[idx] = true;
            ActiveCount++;

            // Reset previous-position tracking so the grid always gets a fresh entry.
            PrevX[idx] = Position[idx].X;
            PrevY[idx] = Position[idx].Y;

            return idx;
        }

        /// <summary>
        /// Pushes the slot onto the head of the free list, so the slot freed most recently is the
        /// next one Spawn reuses: with freeHead 5, freeing 2 sets Next[2] to 5 and freeHead to 2.
        /// </summary>
        private static void FreeSlot(int index)
        {
            // This check stops a double free from linking the same slot into the list twice and
            // from lowering ActiveCount twice.
            if (!Active[index]) return;

            Active[index] = false;
            ActiveCount--;

            Next[index] = freeHead;
            freeHead = index;
        }

        // ── Spawn ─────────────────────────────────────────────────────────────
        /// <summary>
        /// Claims one slot, initialises resource fields, and returns the index.
        /// Returns -1 when the pool is full.
        /// </summary>
        public static int Spawn(
            Vector3 worldPos,
            int width, int height,
            Sprite sprite,
            string name,
            StarType type,
            int value)
        {
            // Runs before the lock so that the first Spawn ever made builds the free list.
            Initialize();

            lock (Sync)
            {
                int index = AllocateSlot();
                if (index == -1) return -1;

                // Geometry / identity fields
                Position[index] = worldPos;
                // Overwrites the previous-position values that AllocateSlot took from the slot's
                // last occupant with the new spawn point.
                PrevX[index] = worldPos.X;
                PrevY[index] = worldPos.Y;
                Width[index] = width;
                Height[index] = height;
                Sprite[index] = sprite;
                // The texture is ensured on every spawn, so a sprite never drawn before is loaded
                // before the renderer uses this slot.
                SpriteLoader.EnsureTexture(sprite);
                Name[index] = name;
                Type[index] = type;
                Value[index] = value;

                // Resource fields
                float startHp = DefaultResourceHP;
                float startRegen = DefaultResourceRegenRate;

                // Minerals start with 20 HP and no regeneration; every other type keeps the
                // defaults of 4 and 0.
                if (type == StarType.Mineral)
                {
                    startHp = 20.0f;
                    startRegen = 0.0f;
                }

                ResourceHP[index] = startHp;
                MaxResourceHP[index] = startHp;
                RegenRate[index] = startRegen;

                // Marking the slot dirty lets the renderer pick up the new star without a full
                // rebuild.
                StarGpuChangeTracker.MarkDirty(index);

                return index;
            }
        }

        // ── Deactivate ────────────────────────────────────────────────────────
        public static void Deactivate(int index)
        {
            // An out-of-range index returns without an error, and the Active check inside the lock
            // makes a second call for the same index do nothing.
            if (index < 0 || index >= Capacity) return;

            lock (Sync)
            {
                if (!Active[index]) return;

                FreeSlot(index);
                // Marking the freed slot dirty lets the renderer drop its drawn copy.
                StarGpuChangeTracker.MarkDirty(index);
            }
        }

        // ── Render ────────────────────────────────────────────────────────────
        public static void RenderToMinimap(IRenderer renderer, EngineColor color, int offsetX, int offsetY, float scale, FogOfWarSystem fog)
        {
            Initialize();

            Engine.Configuration.FogSettings fogSettings = Engine.Configuration.Settings.Current.FogOfWar;

            // Scans all Capacity slots on every call without taking Sync, so its cost follows
            // Capacity rather than ActiveCount.
            for (int i = 0; i < Capacity; i++)
            {
                if (!Active[i]) continue;

                // Drops stars whose top terrain palette index is zero (see IsExposed) before any
                // fog lookup is made.
                if (!IsExposed(i)) continue;       // underground → hide from minimap

                Vector3 pos = Position[i];

                // With no fog system, or with fog disabled, every exposed star is drawn.
                if (fog != null && fogSettings.FogMode != FogOfWarMode.Disabled)
                {
                    FogTileState state = fog.GetStateAtWorld(pos.X, pos.Y);

                    // Shroud mode hides stars only on Hidden tiles; every other fog mode needs the
                    // tile to be Visible right now.
                    if (fogSettings.FogMode == FogOfWarMode.Shroud)
                    {
                        if (state == FogTileState.Hidden) continue;
                    }
                    else
                    {
                        if (state != FogTileState.Visible) continue;
                    }
                }

                // Scales world coordinates to minimap pixels and truncates them: offsetX 10, pos.X
                // 320 and scale 0.25 give drawX = 10 + 80 = 90.
                int drawX = offsetX + (int)(pos.X * scale);
                int drawY = offsetY + (int)(pos.Y * scale);
                
                // The OpenGL renderer batches the 4×4 marker as a minimap instance; any other
                // renderer fills a 4×4 rectangle directly.
                if (renderer is OpenGLRenderer glRenderer)
                {
                    glRenderer.QueueMinimapInstance(Engine.Main.Core.MiniMapSprites.Star, drawX, drawY, 4, 4, color);
                }
                else
                {
                    renderer.FillRectangle(color, new IntRect(drawX, drawY, 4, 4));
                }
            }
        }

        // ── Accessors ──
        internal static Vector3 GetPosition(int index) => Position[index];
        /// <summary>
        /// The position, size and sprite setters mark the slot dirty because they change what is
        /// drawn; the name, type, value and resource setters do not. No accessor checks its index,
        /// so it must lie in [0, Capacity).
        /// </summary>
        internal static void SetPosition(int index, Vector3 p)
        {
            Position[index] = p;
            StarGpuChangeTracker.MarkDirty(index);
        }

        internal static int GetWidth(int index) => Width[index];
        internal static void SetWidth(int index, int v)
        {
            Width[index] = v;
            StarGpuChangeTracker.MarkDirty(index);
        }

        internal static int GetHeight(int index) => Height[index];
        internal static void SetHeight(int index, int v)
        {
            Height[index] = v;
            StarGpuChangeTracker.MarkDirty(index);
        }

        internal static Engine.Rendering.Sprite GetSprite(int index) => Sprite[index];
        
        internal static void SetSprite(int index, Engine.Rendering.Sprite sprite) 
        {
            Sprite[index] = sprite;
            // Ensures the texture as Spawn does, so a sprite swapped in here is loaded before it
            // is drawn.
            SpriteLoader.EnsureTexture(sprite);
            StarGpuChangeTracker.MarkDirty(index);
        }

        internal static string GetName(int index) => Name[index];
        internal static void SetName(int index, string name) => Name[index] = name;

        internal static StarType GetType(int index) => Type[index];
        internal static void SetType(int index, StarType type) => Type[index] = type;

        internal static int GetValue(int index) => Value[index];
        internal static void SetValue(int index, int value) => Value[index] = value;

        internal static bool GetActive(int index) => Active[index];

        /// <summary>Returns true when the star slot is claimed AND resting on a non-Void terrain tile.</summary>
        public static bool IsExposed(int index)
        {
            // Unlike the plain accessors, this returns false for an out-of-range or inactive index
            // instead of throwing.
            if (index < 0 || index >= Capacity || !Active[index])
                return false;

            Vector3 pos = Position[index];
            // Any palette index of zero or less counts as not exposed, so such stars are skipped
            // on the minimap.
            return Engine.Main.Core.Terrain.GetTopPaletteIndexAtWorld(pos.X, pos.Y) > 0;
        }

        // Resource field accessors.
        internal static float GetResourceHP(int index) => ResourceHP[index];
        /// <summary>
        /// These setters do not clamp, so ResourceHP can be set above MaxResourceHP or below zero.
        /// </summary>
        internal static void SetResourceHP(int index, float v) => ResourceHP[index] = v;

        internal static float GetMaxResourceHP(int index) => MaxResourceHP[index];
        internal static void SetMaxResourceHP(int index, float v) => MaxResourceHP[index] = v;

        internal static float GetRegenRate(int index) => RegenRate[index];
        internal static void SetRegenRate(int index, float v) => RegenRate[index] = v;

        /// <summary>
        /// Copies all Capacity slots, inactive ones included, so that a restore reproduces the same
        /// slot indices and the exact free-list order.
        /// </summary>
        public static Game.SaveSystem.StarPoolSaveData CaptureSaveState()
        {
            Initialize();

            lock (Sync)
            {
                Game.SaveSystem.StarSlotSaveData[] slots =
                    new Game.SaveSystem.StarSlotSaveData[Capacity];

                for (int i = 0; i < Capacity; i++)
                {
                    Game.SaveSystem.StarSlotSaveData slot =
                        new Game.SaveSystem.StarSlotSaveData
                        {
                            Active = Active[i],
                            Position = Position[i],
                            PreviousX = PrevX[i],
                            PreviousY = PrevY[i],
                            Width = Width[i],
                            Height = Height[i],
                            Name = Name[i],
                            StarType = (int)Type[i],
                            Value = Value[i],
                            ResourceHealth = ResourceHP[i],
                            MaximumResourceHealth = MaxResourceHP[i],
                            RegenerationRate = RegenRate[i]
                        };

                    // Only active slots get a sprite key, because inactive slots can still hold
                    // the sprite of a star that has since been removed.
                    if (Active[i])
                    {
                        slot.SpriteKey = GetPersistentSpriteKey(Sprite[i]);
                    }

                    slots[i] = slot;
                }

                // Next is cloned so that later Spawn or Deactivate calls cannot change the
                // returned save data.
                return new Game.SaveSystem.StarPoolSaveData
                {
                    Capacity = Capacity,
                    ActiveCount = ActiveCount,
                    FreeHead = freeHead,
                    Next = (int[])Next.Clone(),
                    Slots = slots
                };
            }
        }

        /// <summary>
        /// Compares by reference with the registry's gold star instance, so a null sprite or any
        /// other Sprite object throws and aborts the whole save rather than writing an unknown key.
        /// </summary>
        private static string GetPersistentSpriteKey(Engine.Rendering.Sprite sprite)
        {
            if (sprite == null)
            {
                throw new System.IO.InvalidDataException(
                    "An active StarPool slot has no sprite and cannot be saved.");
            }

            // Only the primary star sprite is assigned by current spawn rules.
            Sprite goldStar = SpriteRegistry.Get("goldstar.png");
            if (ReferenceEquals(sprite, goldStar))
            {
                return "goldstar.png";
            }

            throw new System.IO.InvalidDataException(
                "An active StarPool slot uses an unsupported persistent sprite. Add its registry key to StarPool persistence before saving."
            );
        }

        /// <summary>
        /// Runs every check before RestoreSaveState touches pool state, so a rejected save leaves
        /// the current pool exactly as it was.
        /// </summary>
        public static void ValidateRestoreData(
            Game.SaveSystem.StarPoolSaveData saveData)
        {
            if (saveData == null)
            {
                throw new System.ArgumentNullException("saveData");
            }

            if (saveData.Capacity <= 0)
            {
                throw new System.IO.InvalidDataException(
                    "Saved StarPool capacity must be greater than zero");
            }

            if (saveData.Next == null)
            {
                throw new System.IO.InvalidDataException(
                    "Saved StarPool free-list array is missing."
                );
            }

            // Restore indexes Next and Slots for every i below Capacity, so with a capacity of 4 a
            // Next array of length 3 must be rejected here.
            if (saveData.Next.Length != saveData.Capacity)
            {
                throw new System.IO.InvalidDataException(
                    $"Saved StarPool free-list length {saveData.Next.Length} " +
                    $"does not match saved capacity {saveData.Capacity}."
                );
            }

            if (saveData.Slots == null)
            {
                throw new System.IO.InvalidDataException(
                    "Saved StarPool slot array is missing."
                );
            }

            if (saveData.Slots.Length != saveData.Capacity)
            {
                throw new System.IO.InvalidDataException(
                    $"Saved StarPool slot-array length {saveData.Slots.Length} " +
                    $"does not match saved capacity {saveData.Capacity}."
                );
            }

            // -1 is allowed because it marks a save taken while the pool was full.
            if (saveData.FreeHead < -1 ||
                saveData.FreeHead >= saveData.Capacity)
            {
                throw new System.IO.InvalidDataException(
                    "Saved StarPool contains an invalid free-list head."
                );
            }

            int activeSlotCount = 0;

            for (int i = 0; i < saveData.Capacity; i++)
            {
                int next = saveData.Next[i];
                // Every link must be -1 or a valid slot index so that later pops never index
                // outside the arrays.
                if (next < -1 || next >= saveData.Capacity)
                {
                    throw new System.IO.InvalidDataException(
                        $"Saved StarPool slot {i} contains an invalid free-list link."
                    );
                }

                Game.SaveSystem.StarSlotSaveData slot =
                    saveData.Slots[i];

                if (slot == null)
                {
                    throw new System.IO.InvalidDataException(
                        $"Saved StarPool slot {i} is missing."
                    );
                }

                // StarType is stored as an int, and IsDefined rejects any number that is not a
                // declared StarType value.
                if (!System.Enum.IsDefined(typeof(StarType), slot.StarType))
                {
                    throw new System.IO.InvalidDataException(
                        $"Saved StarPool slot {i} contains " +
                        $"invalid StarType {slot.StarType}."
                    );
                }

                // Size and sprite rules apply only to active slots; inactive slots may carry any
                // width, height or key.
                if (slot.Active)
                {
                    if (slot.Width <= 0 || slot.Height <= 0)
                    {
                        throw new System.IO.InvalidDataException(
                            $"Saved active StarPool slot {i} has invalid dimensions."
                        );
                    }

                    if (string.IsNullOrWhiteSpace(slot.SpriteKey))
                    {
                        throw new System.IO.InvalidDataException(
                            $"Saved active StarPool slot {i} has no persistent sprite key."
                        );
                    }

                    activeSlotCount++;
                }
            }

            // The saved count must equal the counted active slots because restore copies
            // ActiveCount as is rather than recounting it.
            if (activeSlotCount != saveData.ActiveCount)
            {
                throw new System.IO.InvalidDataException(
                    "Saved StarPool active count does not match its active slots."
                );
            }
        }

        public static void RestoreSaveState(
            Game.SaveSystem.StarPoolSaveData saveData)
        {
            ValidateRestoreData(saveData);

            // This replaces the arrays only when the saved capacity differs, so after this call
            // Capacity equals saveData.Capacity.
            RebuildForRestore(saveData.Capacity);

            // The free list built here, if any, is overwritten by the saved links and head below.
            Initialize();

            lock (Sync)
            {
                for (int i = 0; i < Capacity; i++)
                {
                    Game.SaveSystem.StarSlotSaveData slot =
                        saveData.Slots[i];

                    Position[i] = slot.Position;
                    PrevX[i] = slot.PreviousX;
                    PrevY[i] = slot.PreviousY;
                    Width[i] = slot.Width;
                    Height[i] = slot.Height;
                    Name[i] = slot.Name;
                    Type[i] = (StarType)slot.StarType;
                    Value[i] = slot.Value;
                    Active[i] = slot.Active;

                    ResourceHP[i] = slot.ResourceHealth;
                    MaxResourceHP[i] = slot.MaximumResourceHealth;
                    RegenRate[i] = slot.RegenerationRate;

                    Next[i] = saveData.Next[i];

                    if (slot.Active)
                    {
                        // Each active slot must map to a known key; RestorePersistentSprite throws
                        // on any other key, and by then the earlier slots have already been
                        // copied.
                        Sprite[i] =
                            RestorePersistentSprite(slot.SpriteKey);

                        SpriteLoader.EnsureTexture(Sprite[i]);
                    }
                    else
                    {
                        Sprite[i] = null;
                    }
                }

                freeHead = saveData.FreeHead;
                ActiveCount = saveData.ActiveCount;
            }

            // SpatialGrid and ChunkSystem are cleared and refilled from the restored Active and
            // Position arrays.
            RebuildWorldRegistrations();
            StarGpuChangeTracker.RequestFullReset();
            // After the full reset, every active slot is marked dirty so the renderer re-sends all
            // restored stars.
            MarkAllActiveStarsDirty();
        }

        /// <summary>
        /// Clears both world indexes and re-adds each active star under its slot index at its
        /// current position; inactive slots are left out.
        /// </summary>
        private static void RebuildWorldRegistrations()
        {
            Engine.Simulation.SpatialGrid.ClearStars();
            ChunkSystem.ClearStars();

            for (int i = 0; i < Capacity; i++)
            {
                if (!Active[i])
                {
                    continue;
                }

                Vector3 position = Position[i];

                Engine.Simulation.SpatialGrid.AddStar(
                    i,
                    position.X,
                    position.Y);

                ChunkSystem.RegisterStar(
                    i,
                    position.X,
                    position.Y);
            }
        }

        /// <summary>
        /// Mirrors GetPersistentSpriteKey: a key accepted here must be produced there, and any
        /// other key throws.
        /// </summary>
        private static Engine.Rendering.Sprite RestorePersistentSprite(
            string spriteKey)
        {
            if (spriteKey == "goldstar.png")
            {
                return SpriteRegistry.Get("goldstar.png");
            }

            throw new System.IO.InvalidDataException(
                $"Unsupported persisted StarPool sprite key `{spriteKey}`."
            );
        }

        /// <summary>
        /// Rewrites only Active and the free list, so other arrays keep their old values until
        /// Spawn reuses the slot; SpatialGrid and ChunkSystem are not touched here.
        /// </summary>
        public static void Clear()
        {
            Initialize();

            lock (Sync)
            {
                for (int i = 0; i < Capacity; i++)
                {
                    Active[i] = false;
                    Next[i] = i + 1;
                }

                // Rebuilds the same order as Initialize, so the next spawns take slots 0, 1, 2 and
                // so on.
                Next[Capacity - 1] = -1;
                freeHead = 0;
                ActiveCount = 0;
            }

            StarGpuChangeTracker.RequestFullReset();
        }

        /// <summary>
        /// Marks dirty each active star whose rectangle overlaps one 16-unit terrain tile: tile (3,
        /// 2) covers x 48–64 and y 32–48, so a 16×16 star at (40, 30) overlaps it and is marked.
        /// </summary>
        public static void MarkTerrainTileStarsDirty(int tileX, int tileY)
        {
            FloatRect tileBounds = new FloatRect(
                tileX * 16,
                tileY * 16,
                16f,
                16f);

            // Chunks narrow the search to stars registered near the tile, and the exact rectangle
            // test below then keeps only stars that touch it.
            foreach (ChunkSystem.Chunk chunk in ChunkSystem.GetChunksOverlappingRect(tileBounds))
            {
                System.Collections.Generic.List<int> indices =
                    chunk.StarIndices;

                for (int starIndex = 0; starIndex < indices.Count; starIndex++)
                {
                    int index = indices[starIndex];

                    if (!Active[index])
                    {
                        continue;
                    }

                    Vector3 position = Position[index];
                    // Treats the star position as the top-left corner of a Width × Height
                    // rectangle.
                    FloatRect starBounds = new FloatRect(
                        position.X,
                        position.Y,
                        Width[index],
                        Height[index]);

                    if (tileBounds.Intersects(starBounds))
                    {
                        StarGpuChangeTracker.MarkDirty(index);
                    }
                }
            }
        }

        /// <summary>
        /// Walks every slot without taking Sync and marks each active one dirty.
        /// </summary>
        public static void MarkAllActiveStarsDirty()
        {
            for (int i = 0; i < Capacity; i++)
            {
                if (Active[i])
                {
                    StarGpuChangeTracker.MarkDirty(i);
                }
            }
        }

        public static void ReportTempDebugStarState(float deltaTime)
        {
        }

        /// <summary>
        /// Counts, for each active star, the collector bots in the hostile and friendly pools that
        /// target or harvest it, and prints it if it has no HP left while still referenced, or if
        /// at least five bots target it.
        /// </summary>
        private static void ReportTempDebugStarAnomalies()
        {
            bool foundAnomaly = false;

            for (int i = 0; i < Capacity; i++)
            {
                if (!Active[i])
                {
                    continue;
                }

                int hostileTargeters = 0;
                int friendlyTargeters = 0;
                int hostileHarvesters = 0;
                int friendlyHarvesters = 0;

                // This inner loop runs for every active star, so the cost is active stars times
                // the number of bots.
                for (int b = 0; b < BotCollectorPool.Count; b++)
                {
                    if (BotCollectorPool.TargetStarIndex[b] == i)
                    {
                        hostileTargeters++;
                    }

                    if (BotCollectorPool.HarvestStarIndex[b] == i)
                    {
                        hostileHarvesters++;
                    }
                }

                for (int b = 0; b < FriendlyBotCollectorPool.Count; b++)
                {
                    if (FriendlyBotCollectorPool.TargetStarIndex[b] == i)
                    {
                        friendlyTargeters++;
                    }

                    if (FriendlyBotCollectorPool.HarvestStarIndex[b] == i)
                    {
                        friendlyHarvesters++;
                    }
                }

                // Flags a star whose ResourceHP is at or below zero while any bot still targets or
                // harvests it.
                bool hpAnomaly =
                    ResourceHP[i] <= 0f &&
                    (
                        hostileTargeters > 0 ||
                        friendlyTargeters > 0 ||
                        hostileHarvesters > 0 ||
                        friendlyHarvesters > 0
                    );

                // Harvesters do not count here: 3 hostile targeters plus 2 friendly ones give 5
                // and flag the star.
                bool clusterAnomaly =
                    hostileTargeters + friendlyTargeters >= 5;

                if (!hpAnomaly && !clusterAnomaly)
                {
                    continue;
                }

                // The header is printed once, before the first flagged star, and the END line only
                // when something was printed.
                if (!foundAnomaly)
                {
                    System.Console.WriteLine(
                        "STAR ANOMALIES BEGIN"
                    );

                    foundAnomaly = true;
                }

                System.Console.WriteLine(
                    $"STAR {i}: " +
                    $"Active={Active[i]}; " +
                    $"HP={ResourceHP[i]:F2}/{MaxResourceHP[i]:F2}; " +
                    $"Type={Type[i]}; " +
                    $"HostileTargets={hostileTargeters}; " +
                    $"FriendlyTargets={friendlyTargeters}; " +
                    $"HostileHarvesters={hostileHarvesters}; " +
                    $"FriendlyHarvesters={friendlyHarvesters}"
                );
            }

            if (foundAnomaly)
            {
                System.Console.WriteLine(
                    "STAR ANOMALIES END"
                );
            }
        }
    }
}
