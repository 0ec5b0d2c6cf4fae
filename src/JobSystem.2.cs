/*
 * Runs actions on a fixed set of background worker threads that pull from one shared queue, and
 * counts outstanding jobs so the caller can wait for all of them. Schedule raises the pending
 * count and releases the semaphore once per job; workers drain the queue, and the job that brings
 * the count to zero sets the done event. Initialize must run before Schedule, Complete or
 * BeginFrame. BeginFrame and Complete block the caller until the count reaches zero, and Shutdown
 * wakes and joins every worker.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

public static class JobSystem
{
    private static Thread[] _threads;
    private static ConcurrentQueue<Action> _jobQueue;
    /// <summary>
    /// Released once per scheduled job and once per thread on shutdown.
    /// </summary>
    private static SemaphoreSlim _jobSemaphore;
    /// <summary>
    /// Decremented in a finally block, so a job that throws still counts as finished.
    /// </summary>
    private static int _pendingJobs = 0;
    /// <summary>
    /// Reset when the count goes from 0 to 1 and set when it returns to 0.
    /// </summary>
    private static ManualResetEventSlim _allJobsDone;
    private static readonly object _doneLock = new object();
    private static volatile bool _running = false;

    /// <summary>
    /// True only on worker threads, so Complete called from inside a job returns at once instead of
    /// waiting for a count that includes that job.
    /// </summary>
    [ThreadStatic]
    private static bool _isWorkerThread;

    public static void Initialize(int workerCount)
    {
        _jobQueue = new ConcurrentQueue<Action>();
        _jobSemaphore = new SemaphoreSlim(0, int.MaxValue);
        _allJobsDone = new ManualResetEventSlim(true);

        _running = true;
        _threads = new Thread[workerCount];

        for (int i = 0; i < workerCount; i++)
        {
            _threads[i] = new Thread(WorkerLoop)
            {
                IsBackground = true
            };
            _threads[i].Start();
        }
    }

    public static void Shutdown()
    {
        // One release per thread wakes each blocked worker, which then sees _running false and
        // exits.
        _running = false;

        for (int i = 0; i < _threads.Length; i++)
        {
            _jobSemaphore.Release();
        }

        foreach (var t in _threads)
        {
            t.Join();
        }
    }

    private static void WorkerLoop()
    {
        _isWorkerThread = true;

        while (true)
        {
            _jobSemaphore.Wait();

            if (!_running)
                return;

            // A single wake drains everything queued, so later releases may find the queue empty.
            while (_jobQueue.TryDequeue(out Action job))
            {
                try
                {
                    job();
                }
                finally
                {
                    if (Interlocked.Decrement(ref _pendingJobs) == 0)
                    {
                        lock (_doneLock) { if (Volatile.Read(ref _pendingJobs) == 0) _allJobsDone.Set(); }
                    }
                }
            }
        }
    }

    public static void BeginFrame()
    {
        if (Volatile.Read(ref _pendingJobs) != 0)
        {
            _allJobsDone.Wait();
        }

        _allJobsDone.Reset();
    }

    public static void Complete()
    {
        if (_isWorkerThread)
        {
            return;
        }

        if (Volatile.Read(ref _pendingJobs) == 0)
        {
            _allJobsDone.Set();
            return;
        }

        _allJobsDone.Wait();
    }

    public static void Schedule(Action job)
    {
        // Under the lock with the worker's Set, so the Reset for a new batch and the Set for a
        // finished one don't interleave.
        lock (_doneLock) { if (Interlocked.Increment(ref _pendingJobs) == 1) _allJobsDone.Reset(); }
        _jobQueue.Enqueue(job);
        _jobSemaphore.Release();
    }

    /// <summary>
    /// With total 10 and chunkSize 4, jobs get (0, 4), (4, 8) and (8, 10); from and to are copied
    /// per pass so each closure keeps its own range.
    /// </summary>
    public static void ScheduleRange(int total, int chunkSize, Action<int, int> job)
    {
        for (int start = 0; start < total; start += chunkSize)
        {
            int from = start;
            int to = Math.Min(start + chunkSize, total);

            Schedule(() => job(from, to));
        }
    }
}
