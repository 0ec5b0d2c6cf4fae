// Stand-in written for this project, not NAudio's own code. It replaces NAudio.WinMM's WaveOutEvent (the
// Windows sound device, winmm.dll, which Linux lacks) with a null device: a background thread pulls
// the provider's bytes at real-time pace and throws them away, so mixers and timing behave as if heard.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveOutEvent : IWavePlayer
{
    private readonly object gate = new();
    private IWaveProvider? source;
    private Thread? thread;
    private volatile PlaybackState state = PlaybackState.Stopped;
    private float volume = 1f;

    /// <summary>Total latency in ms, split across <see cref="NumberOfBuffers"/> buffers.</summary>
    public int DesiredLatency { get; set; } = 300;
    public int NumberOfBuffers { get; set; } = 2;

    /// <summary>Stored only: nothing is heard, so the value has no effect on the bytes pulled.</summary>
    public float Volume
    {
        get => volume;
        set => volume = value is >= 0f and <= 1f ? value : throw new ArgumentOutOfRangeException(nameof(value), "Volume must be between 0.0 and 1.0");
    }

    public PlaybackState PlaybackState => state;
    public WaveFormat OutputWaveFormat => source?.WaveFormat ?? throw new InvalidOperationException("Must call Init first");

    /// <summary>Raised on the playback thread when it ends (Stop, Dispose, end of the provider, or an error).</summary>
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider)
    {
        if (state != PlaybackState.Stopped) throw new InvalidOperationException("Can't re-initialize during playback");
        source = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
    }

    public void Play()
    {
        if (source == null) throw new InvalidOperationException("Must call Init first");
        lock (gate)
        {
            if (state == PlaybackState.Playing) return;
            bool start = state == PlaybackState.Stopped;
            state = PlaybackState.Playing;
            if (start)
            {
                thread = new Thread(() => PlaybackLoop(source)) { IsBackground = true, Name = "WaveOutEvent (null device)" };
                thread.Start();
            }
            Monitor.PulseAll(gate);
        }
    }

    public void Pause()
    {
        lock (gate)
        {
            if (state == PlaybackState.Playing) state = PlaybackState.Paused;
            Monitor.PulseAll(gate);
        }
    }

    public void Stop()
    {
        Thread? t;
        lock (gate)
        {
            if (state == PlaybackState.Stopped && thread == null) return;
            state = PlaybackState.Stopped;
            t = thread;
            Monitor.PulseAll(gate);
        }
        if (t != null && t != Thread.CurrentThread) t.Join();
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    private void PlaybackLoop(IWaveProvider provider)
    {
        Exception? error = null;
        try
        {
            var format = provider.WaveFormat;
            int bufferMs = Math.Max(1, DesiredLatency / Math.Max(1, NumberOfBuffers));
            var buffer = new byte[Math.Max(format.BlockAlign, format.ConvertLatencyToByteSize(bufferMs))];
            double bufferSeconds = (double)buffer.Length / format.AverageBytesPerSecond;
            double pulledSeconds = 0; // audio handed to the "device" so far
            var clock = new Stopwatch();
            while (true)
            {
                lock (gate)
                {
                    if (state == PlaybackState.Stopped) break;
                    if (state == PlaybackState.Paused) { clock.Stop(); Monitor.Wait(gate); continue; }
                    clock.Start();
                    // Keep at most one buffer queued ahead of real time, like a device draining its buffers.
                    double ahead = pulledSeconds - clock.Elapsed.TotalSeconds;
                    if (ahead >= bufferSeconds) { Monitor.Wait(gate, TimeSpan.FromSeconds(ahead - bufferSeconds + 0.001)); continue; }
                }
                int read = provider.Read(buffer, 0, buffer.Length);
                if (read <= 0) break; // provider finished: the real device stops too
                pulledSeconds += (double)read / format.AverageBytesPerSecond;
            }
        }
        catch (Exception e) { error = e; }
        finally
        {
            lock (gate) { if (thread == Thread.CurrentThread) { thread = null; state = PlaybackState.Stopped; } }
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}
