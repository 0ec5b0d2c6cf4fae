// Stand-in written for this project, not NAudio's own code. It replaces the NAudio umbrella package's
// AudioFileReader, which decodes MP3 through Windows Media Foundation (mfplat.dll). Here .wav/.aiff are
// read by NAudio.Core and converted to float by SampleChannel, and .mp3 is decoded by NLayer's MpegFile.
// Output is always 32-bit IEEE float at the file's own sample rate and channel count.
using NAudio.Wave.SampleProviders;
using NLayer;

namespace NAudio.Wave;

public class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly WaveStream? pcmReader;     // .wav / .aiff source
    private readonly ISampleProvider? toFloat;  // SampleChannel over pcmReader
    private readonly MpegFile? mpeg;            // .mp3 source
    private float[] scratch = Array.Empty<float>();

    public AudioFileReader(string fileName)
    {
        string ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (ext == ".mp3")
        {
            mpeg = new MpegFile(fileName);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mpeg.SampleRate, mpeg.Channels);
            return;
        }
        pcmReader = ext switch
        {
            ".wav" => new WaveFileReader(fileName),
            ".aiff" or ".aif" => new AiffFileReader(fileName),
            _ => throw new NotSupportedException($"Unsupported audio file type '{ext}' (stand-in AudioFileReader handles .wav, .aiff, .mp3)"),
        };
        // WAVE_FORMAT_EXTENSIBLE (e.g. 24-bit or multichannel files): relabel as plain PCM/float for SampleChannel.
        IWaveProvider source = pcmReader;
        var f = pcmReader.WaveFormat;
        if (f.Encoding == WaveFormatEncoding.Extensible && f is WaveFormatExtraData x && x.ExtraData.Length >= 8)
            source = new RawSourceWaveStream(pcmReader, BitConverter.ToUInt16(x.ExtraData, 6) == (ushort)WaveFormatEncoding.IeeeFloat
                ? WaveFormat.CreateIeeeFloatWaveFormat(f.SampleRate, f.Channels) : new WaveFormat(f.SampleRate, f.BitsPerSample, f.Channels));
        var channel = new SampleChannel(source, false);
        toFloat = channel;
        WaveFormat = channel.WaveFormat;
    }

    public override WaveFormat WaveFormat { get; }

    /// <summary>Length of the decoded float output, in bytes.</summary>
    public override long Length => mpeg != null ? mpeg.Length : SourceToFloatBytes(pcmReader!.Length);

    /// <summary>Position in the decoded float output, in bytes.</summary>
    public override long Position
    {
        get => mpeg != null ? mpeg.Position : SourceToFloatBytes(pcmReader!.Position);
        set
        {
            if (mpeg != null) mpeg.Position = value;
            else pcmReader!.Position = value / WaveFormat.BlockAlign * pcmReader.WaveFormat.BlockAlign;
        }
    }

    public int Read(float[] buffer, int offset, int count) =>
        mpeg != null ? mpeg.ReadSamples(buffer, offset, count) : toFloat!.Read(buffer, offset, count);

    public override int Read(byte[] buffer, int offset, int count)
    {
        int floats = count / WaveFormat.BlockAlign * WaveFormat.Channels; // whole frames only
        if (scratch.Length < floats) scratch = new float[floats];
        int read = Read(scratch, 0, floats);
        Buffer.BlockCopy(scratch, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    private long SourceToFloatBytes(long sourceBytes) =>
        sourceBytes / pcmReader!.WaveFormat.BlockAlign * WaveFormat.BlockAlign;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            pcmReader?.Dispose();
            mpeg?.Dispose();
        }
        base.Dispose(disposing);
    }
}
