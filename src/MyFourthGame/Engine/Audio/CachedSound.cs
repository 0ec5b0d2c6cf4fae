/*
 * Decodes a whole audio file into memory once as float samples, in the file's channel layout. It
 * keeps the file's wave format so providers can replay the data without reopening the file.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;

namespace MyFourthGame.Engine.Audio
{
    public class CachedSound
    {
        public float[] AudioData { get; }
        public WaveFormat WaveFormat { get; }

        public CachedSound(string audioFileName)
        {
            using (var reader = new AudioFileReader(audioFileName))
            {
                WaveFormat = reader.WaveFormat;

                // Length is in bytes and each float sample takes four bytes, so this presizes the
                // list to the whole file.
                var samples = new List<float>((int)(reader.Length / 4));
                // One second of samples across all channels per read.
                var buffer = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    samples.AddRange(buffer.AsSpan(0, read).ToArray());
                }

                AudioData = samples.ToArray();
            }
        }
    }
}
