/*
 * Feeds a CachedSound's samples into NAudio's pull-based pipeline. It scales each left and right
 * sample by a fixed volume and pan gain, and advances a read position until the data runs out.
 */
using NAudio.Wave;
using System;

namespace MyFourthGame.Engine.Audio
{
    public class CachedSoundRawProvider : ISampleProvider
    {
        private readonly CachedSound sound;
        /// <summary>
        /// Index of the next sample in AudioData; it is never reset, so an instance plays its sound
        /// once.
        /// </summary>
        private long position = 0;
        private readonly float volume;
        private readonly float pan;

        public CachedSoundRawProvider(CachedSound sound, float volume = 1.0f, float pan = 0.0f)
        {
            this.sound = sound;
            this.volume = volume;
            // Clamping keeps both gains computed in Read between 0 and 1.
            this.pan = Math.Clamp(pan, -1f, 1f);
        }

        /// <summary>
        /// Reports the cached file's own format and sample rate, not the mixer's.
        /// </summary>
        public WaveFormat WaveFormat => sound.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            // Near the end this returns fewer than count, and once the data is used up it returns
            // zero, which ends the source for NAudio readers.
            int samplesAvailable = (int)Math.Min(sound.AudioData.Length - position, count);

            for (int i = 0; i < samplesAvailable; i += 2) // stereo pairs
            {
                float left = sound.AudioData[position + i];
                float right = sound.AudioData[position + i + 1];

                left *= volume;
                right *= volume;

                // Example: pan 0.5 gives left gain 0.5 and right gain 1.0, so the louder side stays
                // at unity.
                float gainLeft = Math.Min(1.0f, 1.0f - pan);   // pan = 0 → full volume
                float gainRight = Math.Min(1.0f, 1.0f + pan);

                buffer[offset + i]     = left * gainLeft;
                buffer[offset + i + 1] = right * gainRight;
            }

            // Advances by the samples written, so the next call continues where this one stopped.
            position += samplesAvailable;
            return samplesAvailable;
        }
    }
}
