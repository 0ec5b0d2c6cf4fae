/*
 * Runs queued actions on a fixed set of background threads and lets the main thread wait until all
 * of them have finished. Schedule counts a job, queues it and releases the semaphore. Workers
 * wake, drain the queue and decrement the counter, and the worker that brings it to zero sets the
 * done event. The main thread calls Initialize once, then BeginFrame each frame before scheduling,
 * Complete to join the jobs, and Shutdown at exit.
 */
using System.Threading;
using System.Collections.Concurrent;
using System;

/// <summary>
/// A persistent pool of worker threads that waits for jobs to be submitted.
/// Threads are never created or destroyed during the game loop.
/// </summary>
public static class JobSystem
{
    private static Thread[] _threads;
    private static ConcurrentQueue<Action> _jobQueue;
    private static SemaphoreSlim _jobSemaphore;

    // Tracks how many submitted jobs haven't finished yet
    private static int _pendingJobs;
    /// <summary>
    /// Signalled when no jobs are pending. It starts signalled, BeginFrame resets it, and the
    /// worker that brings the count to zero sets it again.
    /// </summary>
    private static ManualResetEventSlim _allJobsDone;
    private static readonly object _doneLock = new object();

    private static volatile bool _running;
    /// <summary>
    /// Set only on pool threads. Every other thread keeps the default false, which is how Complete
    /// tells them apart.
    /// </summary>
    [ThreadStatic] private static bool _isWorkerThread;

    /// <summary>Spawns worker threads once during game initialization.</summary>
    public static void Initialize(int workerCount)
    {
        _jobQueue = new ConcurrentQueue<Action>();
        _jobSemaphore = new SemaphoreSlim(0, int.MaxValue);
        _allJobsDone = new ManualResetEventSlim(true);
        _running = true;

        _threads = new Thread[workerCount];
        for (int i = 0; i < workerCount; i++)
        {
            // Background threads do not keep the process alive if Shutdown is never called.
            _threads[i] = new Thread(WorkerLoop) { IsBackground = true };
            _threads[i].Start();
        }
    }

    /// <summary>Signals all threads to exit on shutdown.</summary>
    public static void Shutdown()
    {
        _running = false;
        // One release per thread so each waiting worker wakes, sees _running false and returns. A
        // worker that wakes after the flag is cleared returns without draining the queue.
        for (int i = 0; i < _threads.Length; i++)
            _jobSemaphore.Release(); // Wake everyone up so they can exit
        foreach (var thread in _threads)
            thread.Join();
    }

    private static void WorkerLoop()
    {
        _isWorkerThread = true;
        while (true)
        {
            // Each release wakes one worker, and that worker drains the whole queue. Later wakes
            // may therefore find the queue empty and simply wait again.
            _jobSemaphore.Wait();
            if (!_running) return;

            while (_jobQueue.TryDequeue(out var job))
            {
                try { job(); }
                finally
                {
                    // The decrement sits in finally, so a throwing job still counts as finished
                    // even though its exception propagates out of the worker loop.
                    if (Interlocked.Decrement(ref _pendingJobs) == 0)
                        lock (_doneLock) { if (Volatile.Read(ref _pendingJobs) == 0) _allJobsDone.Set(); }
                }
            }
        }
    }

    /// <summary>Sync all threads at the start of the frame (no jobs in flight).</summary>
    public static void BeginFrame()
    {
        // Waits for leftover jobs, then resets the event so it stays unsignaled until this frame's
        // jobs finish.
        if (Volatile.Read(ref _pendingJobs) != 0)
            _allJobsDone.Wait(); // Stragglers still running

        _allJobsDone.Reset();
    }

    /// <summary>
    /// On worker threads, never blocks — avoids deadlock when nested work (e.g. GPU draw buffer builds)
    /// would otherwise wait on jobs that are queued behind the current one. Main thread still joins.
    /// </summary>
    public static void Complete()
    {
        if (_isWorkerThread)
            return;

        // Needed because BeginFrame left the event reset: with nothing scheduled, no worker would
        // ever set it and the wait below would block.
        if (Volatile.Read(ref _pendingJobs) == 0)
        {
            _allJobsDone.Set();
            return;
        }

        _allJobsDone.Wait();
    }

    /// <summary>Schedule a single job for background execution by a worker thread.</summary>
    public static void Schedule(Action job)
    {
        // Counting before enqueueing means a worker never decrements for a job that has not yet
        // been counted, so the count cannot reach zero early.
        lock (_doneLock) { if (Interlocked.Increment(ref _pendingJobs) == 1) _allJobsDone.Reset(); }
        _jobQueue.Enqueue(job);
        _jobSemaphore.Release();
    }

    /// <summary>Schedule a range of work split into chunks across worker threads.</summary>
    public static void ScheduleRange(int total, int chunkSize, Action<int, int> job)
    {
        // Example: total 10 with chunkSize 4 queues (0,4), (4,8) and (8,10). chunkSize must be
        // positive or start never advances, and a total of 0 queues nothing.
        for (int start = 0; start < total; start += chunkSize)
        {
            // Copied on each iteration so every closure keeps its own bounds instead of sharing
            // the loop variable.
            int s = start;
            int e = Math.Min(start + chunkSize, total);
            Schedule(() => job(s, e));
        }
    }
}
