/*
 * Holds a fixed pool of 5000 bullets as parallel arrays indexed by slot, with free slots chained
 * through Next starting at freeHead. Spawning takes a slot, records position, fixed target and
 * target type, and registers the bullet with ChunkSystem. Update moves each active bullet straight
 * toward its target and expires it on lifetime or arrival. It then tests hits, removing the bullet
 * from ChunkSystem before freeing its slot on every exit. PrevX and PrevY keep the last-frame
 * position for render interpolation. Initialization is lazy and runs from the public entry points.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using System;

namespace MyFourthGame.Game.GameSystems;

public enum BulletTargetType : byte
{
    Player = 0,
    EnemyBots = 1
}

public static class BulletPool
{
    /// <summary>
    /// Caps how many bullets can be live at once; a spawn while all slots are in use is dropped.
    /// </summary>
    private const int Capacity = 5000;

    public static void Initialize()
    {
        // Runs only once, so repeated calls from Spawn and Update cost nothing.
        if (initialized) return;
        
        // Initialize free list
        for (int i = 0; i < Capacity - 1; i++) Next[i] = i + 1;
        // -1 ends the chain, giving 0→1→…→4999→-1 after initialization.
        Next[Capacity - 1] = -1;
        freeHead = 0;
        initialized = true;
    }

    private static int AllocateSlot()
    {
        // An empty free list returns -1, which spawners treat as "do not spawn".
        if (freeHead == -1) return -1;
        int idx = freeHead;
        freeHead = Next[idx];
        // Only Active and Lifetime are reset here. Every other array keeps the previous occupant's
        // values, so each spawner must overwrite them all.
        Active[idx] = true;
        Lifetime[idx] = 0f;
        return idx;
    }

    private static void FreeSlot(int index)
    {
        // The slot is pushed onto the head of the list, so the most recently freed slot is reused
        // first. ChunkSystem is not touched here, so callers remove the bullet there beforehand.
        Active[index] = false;
        Next[index] = freeHead;
        freeHead = index;
    }

    public static void Spawn(FloatPoint worldPos, FloatPoint targetWorld, float speed, float damage, int width, int height, float maxLifetime, Sprite sprite)
    {
        Initialize();
        int idx = AllocateSlot();
        if (idx == -1) return;

        Position[idx] = new Vector3(worldPos.X, worldPos.Y, 0f);
        Target[idx] = new Vector3(targetWorld.X, targetWorld.Y, 0f);
        TargetType[idx] = BulletTargetType.Player;

        // Prev is set to the spawn point so the first interpolated frame does not blend from a
        // stale position left in the slot.
        ChunkSystem.RegisterBullet(idx, Position[idx].X, Position[idx].Y);
        PrevX[idx] = Position[idx].X;
        PrevY[idx] = Position[idx].Y;

        Speed[idx] = speed;
        Damage[idx] = damage;
        Width[idx] = width;
        Height[idx] = height;
        MaxLifetime[idx] = maxLifetime;
        Sprite[idx] = sprite;
    }

    /// <summary>
    /// Identical to Spawn except the target type, which routes hit tests to bots (and, with
    /// friendly fire, to the player and friendly bots).
    /// </summary>
    public static void SpawnAgainstBots(FloatPoint worldPos, FloatPoint targetWorld, float speed, float damage, int width, int height, float maxLifetime, Sprite sprite)
    {
        Initialize();
        int idx = AllocateSlot();
        if (idx == -1) return;

        Position[idx] = new Vector3(worldPos.X, worldPos.Y, 0f);
        Target[idx] = new Vector3(targetWorld.X, targetWorld.Y, 0f);
        TargetType[idx] = BulletTargetType.EnemyBots;

        ChunkSystem.RegisterBullet(idx, Position[idx].X, Position[idx].Y);
        PrevX[idx] = Position[idx].X;
        PrevY[idx] = Position[idx].Y;

        Speed[idx] = speed;
        Damage[idx] = damage;
        Width[idx] = width;
        Height[idx] = height;
        MaxLifetime[idx] = maxLifetime;
        Sprite[idx] = sprite;
    }

    public static void Update(float deltaTime, Player player)
    {
        Initialize();

        // Every slot is visited each frame, whether or not it is active.
        for (int i = 0; i < Capacity; i++)
        {
            if (!Active[i]) continue;
            
            Lifetime[i] += deltaTime;
            // Lifetime is checked before moving, so a bullet expiring this frame neither moves nor
            // hits anything.
            if (Lifetime[i] >= MaxLifetime[i])
            {
                ChunkSystem.RemoveBullet(i, Position[i].X, Position[i].Y);
                FreeSlot(i);
                continue;
            }

            Vector3 pos = Position[i];
            Vector3 targ = Target[i];
            // Prev captures the position before this frame's move; interpolation blends from it.
            PrevX[i] = pos.X;
            PrevY[i] = pos.Y;

            float dirX = targ.X - pos.X;
            float dirY = targ.Y - pos.Y;
            float distSqr = dirX * dirX + dirY * dirY;

            // A bullet within 0.01 units of its target (squared 1e-4) does not move, but it still
            // runs the hit tests below.
            if (distSqr > 1e-4f)
            {
                float dist = (float)Math.Sqrt(distSqr);
                float travel = Speed[i] * deltaTime;
                
                float dirNormX = dirX / dist;
                float dirNormY = dirY / dist;

                // If this frame's step reaches or passes the target, the bullet is removed with no
                // hit test. At speed 400 and dt 1/60 the step is about 6.67, so a bullet vanishes
                // once it is closer than that. Removal uses pos because ChunkSystem still has the
                // bullet registered there.
                if (travel >= dist)
                {
                    Position[i] = targ;
                    ChunkSystem.RemoveBullet(i, pos.X, pos.Y);
                    FreeSlot(i);
                    continue;
                }

                Vector3 newPos = new Vector3(pos.X + dirNormX * travel, pos.Y + dirNormY * travel, 0f);
                Position[i] = newPos;
                // ChunkSystem receives both old and new coordinates so it can move the bullet
                // between chunks.
                ChunkSystem.MoveBullet(i, PrevX[i], PrevY[i], newPos.X, newPos.Y);
            }

            // The hit box uses Position as its corner, so a 4×4 bullet covers Position to Position
            // + 4 on each axis.
            FloatRect bounds = new FloatRect(Position[i].X, Position[i].Y, Width[i], Height[i]);

            // Hit player
            if (TargetType[i] == BulletTargetType.Player && player != null)
            {
                FloatRect pBounds = player.CollisionBounds;
                if (pBounds.Intersects(bounds))
                {
                    // Damage is truncated to an integer, so 10.9 deals 10.
                    player.TakeDamage((int)Damage[i]);
                    ChunkSystem.RemoveBullet(i, Position[i].X, Position[i].Y);
                    FreeSlot(i);
                    continue;
                }
            }

            // Hit bots
            if (TargetType[i] == BulletTargetType.EnemyBots)
            {
                bool hit = false;

                // Order of checks under friendly fire: the player first (only while in the world),
                // then friendly bots, then hostile bots. The first overlap consumes the bullet.
                if (Settings.Current.Combat.FriendlyFireEnabled
                    && player != null
                    && player.IsInWorld)
                {
                    var targetCollisionBounds = player.CollisionBounds;
                    if (targetCollisionBounds.Intersects(bounds))
                    {
                        player.TakeDamage((int)Damage[i]);
                        ChunkSystem.RemoveBullet(i, Position[i].X, Position[i].Y);
                        FreeSlot(i);
                        hit = true;
                    }
                }

                // The hit flag keeps a bullet already freed by the player check from being tested
                // and freed again.
                if (!hit && Settings.Current.Combat.FriendlyFireEnabled)
                {
                    for (int b = 0; b < FriendlyBotCollectorPool.Count; b++)
                    {
                        if (FriendlyBotCollectorPool.Instances[b] == null || FriendlyBotCollectorPool.Health[b] <= 0f)
                            continue;

                        FloatRect botBounds = Game.CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                            FriendlyBotCollectorPool.X[b],
                            FriendlyBotCollectorPool.Y[b],
                            FriendlyBotCollectorPool.Width[b],
                            FriendlyBotCollectorPool.Height[b]);

                        if (bounds.Intersects(botBounds))
                        {
                            FriendlyBotSystem.ApplyDamage(b, Damage[i]);
                            ChunkSystem.RemoveBullet(i, Position[i].X, Position[i].Y);
                            FreeSlot(i);
                            hit = true;
                            break;
                        }
                    }
                }

                // Hostile bots are checked last, so with friendly fire a bullet overlapping both
                // the player and a hostile bot damages only the player.
                if (!hit)
                {
                    for (int b = 0; b < BotCollectorPool.Count; b++)
                    {
                        if (BotCollectorPool.Instances[b] == null || BotCollectorPool.Health[b] <= 0f) continue;

                        FloatRect botBounds = Game.CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                            BotCollectorPool.X[b],
                            BotCollectorPool.Y[b],
                            BotCollectorPool.Width[b],
                            BotCollectorPool.Height[b]);

                        if (bounds.Intersects(botBounds))
                        {
                            BotSystem.ApplyDamage(b, Damage[i]);
                            ChunkSystem.RemoveBullet(i, Position[i].X, Position[i].Y);
                            FreeSlot(i);
                            hit = true;
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Linear blend between last and current position. For example, Prev 10, current 16 and alpha
    /// 0.5 gives 13. There is no index or active check.
    /// </summary>
    public static Vector3 GetInterpolatedPosition(int index, float alpha)
    {
        float x = PrevX[index] * (1 - alpha) + Position[index].X * alpha;
        float y = PrevY[index] * (1 - alpha) + Position[index].Y * alpha;
        return new Vector3(x, y, 0f);
    }

    // --- compatibility helpers ---
    internal static bool TryGetIndex(int index) => index >= 0 && index < Capacity && Active[index];
    /// <summary>
    /// Slots taken this way get Lifetime 0 but no ChunkSystem registration or target type, so the
    /// caller sets those through the accessors.
    /// </summary>
    internal static int AllocateForWrapper() { Initialize(); return AllocateSlot(); }
    /// <summary>
    /// Out-of-range indices are ignored. Only the free list changes; any ChunkSystem removal is
    /// left to the caller.
    /// </summary>
    internal static void FreeFromWrapper(int index) { if (index < 0 || index >= Capacity) return; FreeSlot(index); }
    public static void Clear()
    {
        // Initialize runs first so the flag is set, and a later Initialize call will not rebuild
        // the list this method produces.
        Initialize();
        for (int i = 0; i < Capacity; i++)
        {
            Active[i] = false;
            // The free list is rebuilt in index order. Arrays other than Active, and any
            // ChunkSystem registrations, are left as they were.
            Next[i] = i + 1;
        }
        Next[Capacity - 1] = -1;
        freeHead = 0;
    }

    internal static Vector3 GetPosition(int index) => Position[index];
    internal static void SetPosition(int index, Vector3 p) { Position[index] = p; }

    internal static Vector3 GetTarget(int index) => Target[index];
    internal static void SetTarget(int index, Vector3 p) { Target[index] = p; }

    internal static float GetSpeed(int index) => Speed[index];
    internal static void SetSpeed(int index, float v) { Speed[index] = v; }

    internal static float GetDamage(int index) => Damage[index];
    internal static void SetDamage(int index, float v) { Damage[index] = v; }

    internal static int GetWidth(int index) => Width[index];
    internal static void SetWidth(int index, int v) { Width[index] = v; }

    internal static int GetHeight(int index) => Height[index];
    internal static void SetHeight(int index, int v) { Height[index] = v; }

    internal static float GetMaxLifetime(int index) => MaxLifetime[index];
    internal static void SetMaxLifetime(int index, float v) { MaxLifetime[index] = v; }

    /// <summary>
    /// No setter is provided, so only allocation and freeing change a slot's active state.
    /// </summary>
    internal static bool GetActive(int index) => Active[index];

    internal static Sprite GetSprite(int index) => Sprite[index];
    internal static void SetSprite(int index, Sprite img) { Sprite[index] = img; }

    private static readonly Vector3[] Position = new Vector3[Capacity];
    private static readonly Vector3[] Target = new Vector3[Capacity];
    private static readonly float[] Speed = new float[Capacity];
    private static readonly float[] Damage = new float[Capacity];
    private static readonly int[] Width = new int[Capacity];
    private static readonly int[] Height = new int[Capacity];
    private static readonly float[] Lifetime = new float[Capacity];
    private static readonly float[] MaxLifetime = new float[Capacity];
    private static readonly bool[] Active = new bool[Capacity];
    private static readonly Sprite[] Sprite = new Sprite[Capacity];
    
    /// <summary>
    /// Holds the next free slot; it is meaningful only while a slot is free.
    /// </summary>
    private static readonly int[] Next = new int[Capacity];
    /// <summary>
    /// Stays -1 until Initialize runs, so allocation fails until then.
    /// </summary>
    private static int freeHead = -1;
    private static bool initialized = false;

    private static readonly float[] PrevX = new float[Capacity];
    private static readonly float[] PrevY = new float[Capacity];
    /// <summary>
    /// Defaults to Player (0) for slots never written by a spawner.
    /// </summary>
    private static readonly BulletTargetType[] TargetType = new BulletTargetType[Capacity];
}
