/*
 * Stores every star in parallel arrays indexed by slot, with Star objects acting as handles that
 * hold only a slot index. Free slots form a singly linked list threaded through Next with freeHead
 * as its top, so Spawn pops a slot and Deactivate pushes it back, both under the Sync lock, while
 * Active and ActiveCount record which slots are in use. Changes that affect drawing, such as
 * spawning, freeing, or setting position, size or sprite, notify StarGpuChangeTracker for that
 * slot, and Clear asks it for a full reset instead. Spawn calls Initialize itself, so no separate
 * setup call is needed first.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;

namespace MyFourthGame.Game.GameObjects
{
	using MyFourthGame.Game.CollisionSystem;
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// SoA storage + pool backing for Star instances.
	/// New code can use StarPool.* methods directly, but the Star class
	/// wrapper ensures old-style code still works.
	/// </summary>
	public static class StarPool
	{
		#region Instrumentation

		public static int MaxPrimaryStars => MyFourthGame.Engine.Configuration.Settings.Current.Gameplay.MaxStars;
		/// <summary>
		/// Slot count is 40 per configured maximum star, e.g. MaxStars 500 gives 20,000 slots; the
		/// arrays below take their length from this value once, when the class is first
		/// initialized.
		/// </summary>
		public static int Capacity => MaxPrimaryStars * 40;

		private const bool TempStarInstrumentationEnabled = false;
		private static float _starInstrumentationTimer;

		#endregion

		// ------------------------------
		// Structure-of-Arrays Star Data
		// ------------------------------
		private static readonly Vector3[] Position = new Vector3[Capacity];
		/// <summary>
		/// Every array here is indexed by the same slot number, so one star's data sits at a single
		/// index across all of them.
		/// </summary>
		private static readonly int[] Width = new int[Capacity];
		private static readonly int[] Height = new int[Capacity];
		private static readonly Sprite[] Sprite = new Sprite[Capacity];
		private static readonly string[] Name = new string[Capacity];
		private static readonly StarType[] Type = new StarType[Capacity];
		private static readonly int[] Value = new int[Capacity];

		// NEW: activity flag per slot
		private static readonly bool[] Active = new bool[Capacity];

		// NEW: previous position buffer (for interpolation / collision logic)
		private static readonly float[] PrevX = new float[Capacity];
		/// <summary>
		/// Previous-position buffers, seeded with the spawn position so a new star's prior and
		/// current positions match.
		/// </summary>
		private static readonly float[] PrevY = new float[Capacity];

		// NEW: free list
		private static readonly int[] Next = new int[Capacity];
		/// <summary>
		/// Top of the free list, or -1 when no slot is free.
		/// </summary>
		private static int freeHead = -1;
		private static bool initialized = false;

		// NEW: active count
		public static int ActiveCount { get; private set; } = 0;
		private static readonly object Sync = new object();

		// ------------------------------
		// Initialization / Free List
		// ------------------------------
		public static void Initialize()
		{
			// Double-checked: the unlocked test skips the lock once set up, and the test inside
			// the lock stops two threads from both building the list.
			if (initialized)
				return;

			lock (Sync)
			{
				if (initialized)
					return;

				// Build free list
				for (int i = 0; i < Capacity - 1; i++)
					Next[i] = i + 1;

				// Chains each slot to the next; with a capacity of 3, Next becomes [1, 2, -1] and
				// freeHead 0, so slot 0 is handed out first.
				Next[Capacity - 1] = -1;
				freeHead = 0;
				initialized = true;
			}
		}

		/// <summary>
		/// Pops the top of the free list; callers hold Sync. Freed slots are pushed back on top, so
		/// the most recently freed slot is reused first.
		/// </summary>
		private static int AllocateSlot()
		{
			if (freeHead == -1)
				return -1; // pool exhausted

			int idx = freeHead;
			freeHead = Next[idx];

			// Mark active
			Active[idx] = true;
			ActiveCount++;

			// Initialize prev position
			PrevX[idx] = Position[idx].X;
			// Seeds the previous position from whatever the slot held before; Spawn overwrites
			// both right after with the new position.
			PrevY[idx] = Position[idx].Y;

			return idx;
		}

		private static void FreeSlot(int index)
		{
			// Skips slots already free, so a repeated free neither decrements ActiveCount twice
			// nor links the slot into the list twice.
			if (!Active[index])
				return;

			Active[index] = false;
			ActiveCount--;

			// Push onto free list
			Next[index] = freeHead;
			freeHead = index;
		}

		// ------------------------------
		// Pool API
		// ------------------------------
		public static int Spawn(
		Vector3 worldPos,
		int width,
		int height,
		Sprite sprite,
		string name,
		StarType type,
		int value)
		{
			// Called outside the lock because Initialize takes Sync itself.
			Initialize(); // ensure free list exists

			lock (Sync)
			{
				int idx = AllocateSlot();
				// Returns -1 when every slot is in use; Star.Create turns that into a null Star.
				if (idx == -1)
					return -1; // no free slots

				// Initialize SoA data for this slot
				Position[idx] = worldPos;
				PrevX[idx] = worldPos.X;
				PrevY[idx] = worldPos.Y;

				Width[idx] = width;
				Height[idx] = height;
				Sprite[idx] = sprite;
				SpriteLoader.EnsureTexture(sprite);

                Name[idx] = name;
				Type[idx] = type;
				Value[idx] = value;

				// ---- NEW: HP FIELDS ----
				float maxHP = 4f;
				// Stars start with 4 resource HP and no regeneration; minerals get 20 HP, also
				// without regeneration.
				float regen = 0f;

				if (type == StarType.Mineral)
				{
					maxHP = 20f;
					regen = 0f;
				}

				ResourceHP[idx] = maxHP;
				MaxResourceHP[idx] = maxHP;
				RegenRate[idx] = regen;

				// Tells the GPU tracker the slot's data changed so its rendered copy is refreshed.
				StarGpuChangeTracker.MarkDirty(idx);

				return idx;
			}
		}

		public static void Deactivate(int index)
		{


            // Out-of-range indices are ignored rather than throwing; the check runs before taking
            // the lock.
            if (index < 0 || index >= Capacity)
				return;

			lock (Sync)
			{
				// Deactivating a slot that is already inactive does nothing, including no GPU
				// update.
				if (!Active[index])
					return;

				FreeSlot(index);
				StarGpuChangeTracker.MarkDirty(index);
			}
		}

		public static void RenderToMinimap(
			IRenderer renderer,
			EngineColor color,
			int offsetX,
			int offsetY,
			float scale,
			FogOfWarSystem fog)
		{
			Initialize();

			var fogSettings = MyFourthGame.Engine.Configuration.Settings.Current.FogOfWar;

			// Walks every slot rather than only active ones, so cost grows with Capacity.
			for (int i = 0; i < Capacity; i++)
			{
				if (!Active[i])
					continue;

				// Stars whose spot has no top terrain palette index are never drawn here.
				if (!IsExposed(i))
					continue;

				Vector3 pos = Position[i];

				// With fog off or no fog system, every exposed star is shown. In Shroud mode only
				// undiscovered tiles hide stars, so stars on explored but unseen tiles still
				// appear; in any other mode only currently visible tiles show them.
				if (fog != null && fogSettings.FogMode != FogOfWarMode.Off)
				{
					FogTileState state = fog.GetStateAtWorld(pos.X, pos.Y);
					if (fogSettings.FogMode == FogOfWarMode.Shroud)
					{
						if (state == FogTileState.Undiscovered)
							continue;
					}
					else if (state != FogTileState.Visible)
						continue;
				}

				// World to minimap pixels with truncation: at scale 0.1 and offset 10, a star at X
				// 1000 lands at 10 + 100 = 110.
				int x = offsetX + (int)(pos.X * scale);
				int y = offsetY + (int)(pos.Y * scale);

				// 4x4 pixel dot
				if (renderer is OpenGLRenderer gl)
				{
					// The OpenGL renderer batches the dot as a queued minimap sprite instance;
					// other renderers draw a filled rectangle directly.
					gl.QueueMinimapInstance(MyFourthGame.Engine.Main.Core.MiniMapSprites.Star, x, y, 4, 4, color);
				}
				else
				{
					renderer.FillRectangle(color, new IntRect(x, y, 4, 4));
				}
			}
		}

		// ---------------------------------------------------------
		// Star wrapper accessors
		// ---------------------------------------------------------

		internal static Vector3 GetPosition(int index) => Position[index];
		/// <summary>
		/// Accessors perform no bounds check, so an index outside 0..Capacity-1 throws
		/// IndexOutOfRangeException. Setters for position, size and sprite mark the slot dirty for
		/// the GPU tracker.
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

		internal static Sprite GetSprite(int index) => Sprite[index];
		internal static void SetSprite(int index, Sprite sprite)
		{
			Sprite[index] = sprite;
			SpriteLoader.EnsureTexture(sprite);
			StarGpuChangeTracker.MarkDirty(index);
		}

		internal static string GetName(int index) => Name[index];
		/// <summary>
		/// Name, type and value setters do not notify the GPU tracker.
		/// </summary>
		internal static void SetName(int index, string name)
		{
			Name[index] = name;
		}

		internal static StarType GetType(int index) => Type[index];
		internal static void SetType(int index, StarType type)
		{
			Type[index] = type;
		}

		internal static int GetValue(int index) => Value[index];
		internal static void SetValue(int index, int value)
		{
			Value[index] = value;
		}

		internal static bool GetActive(int index) => Active[index];
		/// <summary>
		/// True only for an in-range active slot whose world position has a top terrain palette
		/// index above 0.
		/// </summary>
		public static bool IsExposed(int index)
		{
			if (index < 0 || index >= Capacity || !Active[index])
				return false;

			var p = Position[index];
			return MyFourthGame.Engine.Main.Core.Terrain.GetTopPaletteIndexAtWorld(p.X, p.Y) > 0;
		}
		// ---------------------------------------------------------
		// NEW: HP + Regen accessors
		// ---------------------------------------------------------
		internal static float GetResourceHP(int index) => ResourceHP[index];
		/// <summary>
		/// Resource HP setters neither notify the GPU tracker nor clamp to MaxResourceHP.
		/// </summary>
		internal static void SetResourceHP(int index, float v) => ResourceHP[index] = v;

		internal static float GetMaxResourceHP(int index) => MaxResourceHP[index];
		internal static void SetMaxResourceHP(int index, float v) => MaxResourceHP[index] = v;

		internal static float GetRegenRate(int index) => RegenRate[index];
		internal static void SetRegenRate(int index, float v) => RegenRate[index] = v;

        // ---------------------------------------------------------
        // NEW: HP + Regen Fields (Phase B)
        // ---------------------------------------------------------
        private static readonly float[] ResourceHP = new float[Capacity];
        /// <summary>
        /// Per-slot resource HP data; Spawn sets current HP and maximum to the same starting value.
        /// </summary>
        private static readonly float[] MaxResourceHP = new float[Capacity];
        private static readonly float[] RegenRate = new float[Capacity];

        // Clear all slots and reset free list / active state.
        // NOTE: This is a logical clear only; individual SoA arrays are not
        // explicitly zeroed since they will be overwritten on future spawns.
        public static void Clear()
		{
			// Sets the initialized flag first so a later Initialize call does not rebuild the list
			// over the one built here.
			Initialize(); // ensure free list exists

			lock (Sync)
			{
				// Rebuilds the free list in index order, so after Clear slots are reused from 0
				// upward again. Resource HP, regen, positions and other per-slot data stay as they
				// were.
				for (int i = 0; i < Capacity; i++)
				{
					Active[i] = false;
					Next[i] = i + 1;
				}

				Next[Capacity - 1] = -1;
				freeHead = 0;
				ActiveCount = 0;
			}

			// Requests a complete GPU refresh instead of marking slots one by one.
			StarGpuChangeTracker.RequestFullReset();
		}

		public static void MarkTerrainTileStarsDirty(int tileX, int tileY)
		{
			// Terrain tiles are 16 world units square: tile (3, 2) covers the 16×16 rectangle
			// starting at (48, 32).
			var tileRect = new FloatRect(tileX * 16, tileY * 16, 16f, 16f);
			// Only stars listed in chunks overlapping the tile are checked, and each must be
			// active and have its own bounds intersect the tile before it is marked.
			foreach (var chunk in ChunkSystem.GetChunksOverlappingRect(tileRect))
			{
				var indices = chunk.StarIndices;
				for (int i = 0; i < indices.Count; i++)
				{
					int index = indices[i];
					if (!Active[index])
						continue;
					var pos = Position[index];
					if (!tileRect.Intersects(new FloatRect(pos.X, pos.Y, Width[index], Height[index])))
						continue;
					StarGpuChangeTracker.MarkDirty(index);
				}
			}
		}

		/// <summary>
		/// Marks every active slot for GPU refresh without checking what changed.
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

        #region Instrumentation

        public static void ReportTempDebugStarState(float deltaTime)
        {
        }

		/// <summary>
		/// For each active star, counts hostile and friendly collectors whose target or harvest
		/// index points at it, then prints the star when it is depleted yet still referenced, or
		/// when five or more collectors target it. The header is printed before the first flagged
		/// star and the footer only if a header was printed.
		/// </summary>
		private static void ReportTempDebugStarAnomalies()
		{
			bool printedHeader = false;

			for (int s = 0; s < Capacity; s++)
			{
				if (!Active[s])
					continue;

				int hostileTargetCount = 0;
				int friendlyTargetCount = 0;
				int hostileHarvestCount = 0;
				int friendlyHarvestCount = 0;

				for (int b = 0; b < BotCollectorPool.Count; b++)
				{
					if (BotCollectorPool.TargetStarIndex[b] == s)
						hostileTargetCount++;

					if (BotCollectorPool.HarvestStarIndex[b] == s)
						hostileHarvestCount++;
				}

				for (int b = 0; b < FriendlyBotCollectorPool.Count; b++)
				{
					if (FriendlyBotCollectorPool.TargetStarIndex[b] == s)
						friendlyTargetCount++;

					if (FriendlyBotCollectorPool.HarvestStarIndex[b] == s)
						friendlyHarvestCount++;
				}

				// HP at or below zero counts as depleted; any targeting or harvesting collector
				// then makes it an anomaly.
				bool depletedButActive = ResourceHP[s] <= 0f &&
										 (hostileTargetCount > 0 ||
										  friendlyTargetCount > 0 ||
										  hostileHarvestCount > 0 ||
										  friendlyHarvestCount > 0);

				// Target counts from both factions are summed: 3 hostile plus 2 friendly reaches
				// the threshold of 5.
				bool heavyMultiTarget =
					(hostileTargetCount + friendlyTargetCount) >= 5;

				if (!depletedButActive && !heavyMultiTarget)
					continue;

				if (!printedHeader)
				{
					Console.WriteLine("STAR ANOMALIES BEGIN");
					printedHeader = true;
				}

				Console.WriteLine(
					$"STAR {s}: " +
					$"Active={Active[s]}; " +
					$"HP={ResourceHP[s]:F2}/{MaxResourceHP[s]:F2}; " +
					$"Type={Type[s]}; " +
					$"HostileTargets={hostileTargetCount}; " +
					$"FriendlyTargets={friendlyTargetCount}; " +
					$"HostileHarvesters={hostileHarvestCount}; " +
					$"FriendlyHarvesters={friendlyHarvestCount}");
			}

			if (printedHeader)
				Console.WriteLine("STAR ANOMALIES END");
		}

		#endregion
	}
}
