using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MyFourthGame.Engine.Audio
{
    /// <summary>
    /// Wraps a CachedSoundRawProvider with a WdlResamplingSampleProvider
    /// to resample to the mixer's sample rate.
    /// </summary>
    public class CachedSoundSampleProvider : ISampleProvider
    {
        /// <summary>
        /// Resampled view of the raw provider; channel count passes through unchanged.
        /// </summary>
        private readonly ISampleProvider source;

        /// <summary>
        /// Volume and pan are applied before resampling, at the file's own rate.
        /// </summary>
        public CachedSoundSampleProvider(CachedSound sound, float volume = 1.0f, float pan = 0.0f)
        {
            // Step 1: produce raw float samples
            var raw = new CachedSoundRawProvider(sound, volume, pan);

            // Step 2: resample to fixed mixer rate (44100 Hz)
            source = new WdlResamplingSampleProvider(raw, 44100);
        }

        /// <summary>
        /// Reports 44100 Hz so the mixer accepts the input; channels still come from the source
        /// file.
        /// </summary>
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            return source.Read(buffer, offset, count);
        }
    }
}
