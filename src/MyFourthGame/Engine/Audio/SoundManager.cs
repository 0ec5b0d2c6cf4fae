/*
 * Plays sound effects through one stereo 44.1 kHz float mixer that runs without stopping. Audio
 * files are decoded fully into memory and keyed by their lowercase file name. Each accepted play
 * request builds a fresh provider that applies volume and pan, resamples to the mixer rate, and
 * joins the mixer until its samples run out. Every play helper, the spatial one included, ends in
 * Play, which throttles repeats of a key by comparing a shared stopwatch time with that key's last
 * accepted time. The static constructor runs on the first use of the class, so the device is
 * opened and the sounds folder is preloaded before that call goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

using EngineCore = MyFourthGame.Engine.Main.Core;

namespace MyFourthGame.Engine.Audio
{
    public static class SoundManager
    {
        /// <summary>
        /// Keys come from NormalizeKey, while Play only lowercases the name it is given, so callers
        /// must pass the bare file name.
        /// </summary>
        private static readonly Dictionary<string, CachedSound> cachedSounds = new();
        /// <summary>
        /// Holds the time in milliseconds of the last accepted play for each lowercase name;
        /// entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, double> lastPlay = new();
        private static readonly MixingSampleProvider mixer;
        private static readonly IWavePlayer outputDevice;
        /// <summary>
        /// This value is multiplied in when a provider is created, so a change affects only sounds
        /// started afterwards.
        /// </summary>
        private static float masterVolume = 1.0f;

        // Allowed audio extensions for loading sounds
        private static readonly string[] allowedExtensions = new[] { ".mp3", ".wav", ".ogg" };

        // High-resolution stopwatch to track elapsed time for throttling
        private static readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public static float MasterVolume => masterVolume;

        /// <summary>
        /// The mixer's fixed format is the one every mixer input must match, which is why each
        /// sound is resampled to 44100 Hz before it is added.
        /// </summary>
        static SoundManager()
        {
            // Configure the audio output device for spatial sound playback
            outputDevice = new WaveOutEvent
            {
                DesiredLatency = 80 // Lower latency improves responsiveness for FX
            };

            // Create a mixer that combines multiple sound sources and outputs stereo float samples
            mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2))
            {
                ReadFully = true
            };

            // Initialize and start audio playback
            outputDevice.Init(mixer);
            // ReadFully makes the mixer return silence when it has no inputs, so the device keeps
            // playing and later inputs are heard without a restart.
            outputDevice.Play();

            // Preload all sound files from the specified directory into memory
            PreloadAllSounds("Resources/Media/Sounds");
        }

        /// <summary>
        /// Plays a sound from the sound cache, loading the file into the cache first if needed.
        /// </summary>
        public static void PlaySound(string filePath, float volume = 1.0f)
        {
            try
            {
                // The directory and extension are dropped from the path, so a file whose name
                // matches a sound already cached plays the cached sound instead.
                string key = NormalizeKey(filePath);
                if (!cachedSounds.ContainsKey(key))
                {
                    // A load happens only on demand and only for a file that exists; decoding
                    // errors land in the catch below, and a name that is still missing is reported
                    // by Play.
                    if (File.Exists(filePath))
                        cachedSounds[key] = new CachedSound(filePath);
                }

                // Play with cooldown and pan = 0 (center)
                Play(key, volume, 0f, 50);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error playing sound '{filePath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Preloads all audio files in a folder and its subfolders into the internal sound cache.
        /// </summary>
        private static void PreloadAllSounds(string rootFolder)
        {
            // If the folder is missing the cache stays empty, and only PlaySound can add sounds
            // later.
            if (!Directory.Exists(rootFolder))
            {
                return;
            }

            // Scan all files in the directory tree
            foreach (var file in Directory.GetFiles(rootFolder, "*.*", SearchOption.AllDirectories))
            {
                // Lowercasing makes the extension check ignore case.
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (allowedExtensions.Contains(ext))
                {
                    string key = NormalizeKey(file);
                    // Files with the same name in different folders or with different extensions
                    // share a key, and only the first one enumerated is kept.
                    if (!cachedSounds.ContainsKey(key))
                    {
                        // A file that fails to decode is logged and skipped so the remaining files
                        // still load.
                        try
                        {
                            // Create a CachedSound from the audio file
                            cachedSounds[key] = new CachedSound(file);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Failed to preload sound '{file}': {ex.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the normalized key for a sound file: lowercase file name without extension.
        /// </summary>
        private static string NormalizeKey(string filePath)
        {
            // For example, "Resources/Media/Sounds/Units/Thud.WAV" gives "thud".
            return Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();
        }

        /// <summary>
        /// Plays a sound from the preloaded sound cache.
        /// <p>Cooldown is used to avoid spamming identical sounds too frequently.</p>
        /// </summary>
        public static void Play(string soundName, float volume = 1.0f, float pan = 0f, double cooldownMs = 50)
        {
            // Normalize sound name key to lowercase
            string key = soundName.ToLowerInvariant();

            // Throttle repeated plays to prevent rapid-fire spam
            double now = stopwatch.Elapsed.TotalMilliseconds;
            // Example: if the last play was at 1000 ms with a 50 ms cooldown, a call at 1030 is
            // skipped and one at 1060 plays. Skipped calls do not update the time, and a zero
            // cooldown never skips because the stopwatch does not go backwards.
            if (lastPlay.TryGetValue(key, out var lastTime))
            {
                if (now - lastTime < cooldownMs)
                    return; // skip play if within cooldown period
            }
            // The time is recorded before the cache lookup, so a name missing from the cache also
            // starts a cooldown. A name with an extension, such as "thud.wav", does not match the
            // extension-free keys.
            lastPlay[key] = now;

            // Retrieve the cached sound data
            if (!cachedSounds.TryGetValue(key, out var cached))
            {
                Console.WriteLine($"Sound '{soundName}' not found in cache.");
                return;
            }

            // Create a sample provider combining the raw audio, volume, and panning
            var provider = new CachedSoundSampleProvider(cached, volume * masterVolume, pan);

            // Add the sound to the global mixer for playback
            mixer.AddMixerInput(provider);
        }

        /// <summary>
        /// Sets the global master volume applied to all sounds.
        /// </summary>
        public static void SetMasterVolume(float volume)
        {
            // Out-of-range input is clamped: 1.5 is stored as 1 and -0.2 as 0.
            masterVolume = System.Math.Clamp(volume, 0f, 1f);
        }

        /// <summary>
        /// Plays a popping sound effect when a star is captured.
        /// </summary>
        public static void PlayStarCaptured()
        {
            // These helpers share the 50 ms cooldown with every other call that uses the same key,
            // PlaySpatial included.
            Play("popsound", 1.0f, 0f, 50);
        }

        /// <summary>
        /// Plays a thud sound when an entity is placed into the world.
        /// </summary>
        public static void PlayPlacementSound()
        {
            Play("thud", 1.0f, 0f, 50);
        }

        /// <summary>
        /// Plays a "nah" sound when a placement is canceled.
        /// </summary>
        public static void PlayPlacementCancelSound()
        {
            Play("nah", 1.0f, 0f, 50);
        }

        /// <summary>
        /// Performs a zero-volume warmup play using the popsound asset.
        /// This forces early audio system initialization so the first real voice prompt
        /// or spatial sound does not stutter. Safe to call multiple times.
        /// </summary>
        public static void Warmup()
        {
            // The zero cooldown means this call is always accepted, and volume 0 keeps it silent.
            // It still records the time for popsound, so a PlayStarCaptured within 50 ms
            // afterwards is skipped.
            try
            {
                // Play cached sound silently (volume 0)
                Play("popsound", 0f, 0f, 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Audio warmup failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Plays a sound effect at a world position with distance-based volume attenuation
        /// and stereo panning based on horizontal offset from the camera center.
        /// </summary>
        /// <param name="soundName">The cached sound key, e.g. "archero_fire".</param>
        /// <param name="worldX">The X world position of the sound source.</param>
        /// <param name="worldY">The Y world position of the sound source.</param>
        /// <param name="maxDistance">Maximum distance at which the sound is audible. Defaults to 2000.</param>
        public static void PlaySpatial(string soundName, float worldX, float worldY, float maxDistance = 2000f)
        {
            // Get camera and viewport in world coordinates
            float camX = EngineCore.Camera.Position.X;
            // The camera position is the top-left of the view, and the view rectangle spans
            // ViewportWidth by ViewportHeight units from it.
            float camY = EngineCore.Camera.Position.Y;
            float viewW = EngineCore.ViewportWidth;
            float viewH = EngineCore.ViewportHeight;

            // Determine if the world position is inside the visible viewport rectangle
            float visibleLeft = camX;
            float visibleTop = camY;
            float visibleRight = camX + viewW;
            // All four edges are inclusive, so a sound exactly on the border counts as on screen.
            float visibleBottom = camY + viewH;

            // If the sound is on screen, play it at max volume and center pan, no distance attenuation
            if (worldX >= visibleLeft && worldX <= visibleRight && worldY >= visibleTop && worldY <= visibleBottom)
            {
                // On-screen sounds ignore maxDistance and always use full volume and center pan.
                Play(soundName, 1f, 0f, 50);
                return;
            }

            // Calculate viewport center in world coordinates
            float viewportCenterX = camX + (viewW * 0.5f);
            // Distance and pan are measured from the view center; pan uses only the horizontal
            // offset, so a sound straight below the center stays centered.
            float viewportCenterY = camY + (viewH * 0.5f);

            // Calculate delta vector from viewport center to the sound position
            float deltaX = worldX - viewportCenterX;
            // Example with the camera at (0,0) and a 1280 by 720 view: a sound at (960,800) is off
            // screen, the delta is (320,440), the distance is about 544, volume is 1 - 544/2000 ≈
            // 0.73, raw pan is 320/640 = 0.5 and pan is 0.5^0.75 ≈ 0.59. The 0.05 floor only
            // applies between 95% and 100% of maxDistance. With a maxDistance of zero or less, no
            // off-screen sound plays.
            float deltaY = worldY - viewportCenterY;

            // Calculate Euclidean distance between sound and viewport center
            float distance = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);

            // If the sound is too far away, do not play
            if (distance >= maxDistance)
                return;

            // Calculate volume based on linear distance attenuation.
            // Closer sounds are louder, farther sounds fade out.
            float volume = 1f - (distance / maxDistance);

            // Clamp minimum volume so sounds outside the viewport are still audible but quieter
            if (volume < 0.05f) volume = 0.05f;

            // Calculate pan based only on horizontal (X-axis) offset from viewport center
            // Sounds to the left get negative pan, sounds to the right get positive pan.

            // Normalize delta X by half the viewport width to produce a value between -1 and 1
            float rawPan = deltaX / (viewW * 0.5f);

            // Clamp raw pan to ensure it remains between -1 (full left) and 1 (full right)
            rawPan = System.Math.Clamp(rawPan, -1f, 1f);

            // Apply a power curve to smooth the pan transition.
            // This mimics how the human brain perceives sounds coming from left, center, and right.
            float pan = MathF.Sign(rawPan) * MathF.Pow(MathF.Abs(rawPan), 0.75f);

            // Play the sound with calculated volume and pan.
            // Cooldown is set to 50 ms to prevent multiple overlapping repeats.
            Play(soundName, volume, pan, 50);
        }
    }

    /// <summary>
    /// Holds the full audio data of a sound file cached in memory,
    /// along with the audio format (wave) descriptor required for playback.
    /// </summary>
    public class CachedSound
    {
        /// <summary>
        /// The raw float sample data of the audio file.
        /// All channels are interleaved.
        /// </summary>
        public float[] AudioData { get; }

        /// <summary>
        /// The wave format describing the sample rate, bit depth, and channel count.
        /// Used by the audio engine to correctly interpret the audio data.
        /// </summary>
        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// Constructs a CachedSound by loading and decoding the specified audio file.
        /// Reads the entire file into memory for low-latency playback.
        /// </summary>
        /// <param name="audioFileName">Path to the audio file to load.</param>
        public CachedSound(string audioFileName)
        {
            // AudioFileReader decodes to float samples whatever the file's encoding. The using
            // declaration closes the file when the constructor ends, and a file that cannot be
            // opened or decoded throws to the caller.
            using var audioFileReader = new AudioFileReader(audioFileName);
            // Mono files are widened to stereo so the stereo mixer accepts them.
            ISampleProvider reader = audioFileReader.WaveFormat.Channels == 1 ? new MonoToStereoSampleProvider(audioFileReader) : audioFileReader;

            // Store the audio format descriptor
            WaveFormat = reader.WaveFormat;

            // Create a list to accumulate float sample data, estimated initial size
            var allSamples = new List<float>((int)(audioFileReader.Length / sizeof(float)));

            // Temporary buffer for reading audio data in chunks
            float[] buffer = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];

            // Each read asks for one second of interleaved samples, SampleRate times Channels,
            // which is 88200 floats for 44.1 kHz stereo; the loop ends when Read returns zero.
            int samplesRead;

            // Read the entire audio file into memory in chunks
            while ((samplesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Append read samples to the list
                allSamples.AddRange(buffer.AsSpan(0, samplesRead).ToArray());
            }

            // Convert the list to an array and store it for playback
            AudioData = allSamples.ToArray();
        }
    }

    /// <summary>
    /// An ISampleProvider that outputs audio from a decoded CachedSound sample buffer.
    /// Handles optional volume scaling, panning, and resampling to the output device format.
    /// </summary>
    public class CachedSoundSampleProvider : ISampleProvider
    {
        // The source provider that performs playback and resampling
        private readonly ISampleProvider source;

        /// <summary>
        /// Initializes a new instance of CachedSoundSampleProvider.
        /// Creates a raw sample provider and wraps it with a resampler to match the global output sample rate.
        /// </summary>
        /// <param name="sound">The cached sound data to provide samples from.</param>
        /// <param name="volume">Volume multiplier applied to all samples (0.0 to 1.0).</param>
        /// <param name="pan">Panning position (-1.0 left to 1.0 right).</param>
        public CachedSoundSampleProvider(CachedSound sound, float volume = 1.0f, float pan = 0f)
        {
            // Create the raw sample provider with the requested volume and pan settings
            var raw = new CachedSoundRawProvider(sound, volume, pan);

            // Wrap the raw provider in a resampler to convert sample rate to 44100 Hz required by the mixer
            source = new WdlResamplingSampleProvider(raw, 44100);
        }

        /// <summary>
        /// Returns the wave format of the resampled output.
        /// </summary>
        public WaveFormat WaveFormat => source.WaveFormat;

        /// <summary>
        /// Reads samples from the underlying resampled provider into the provided buffer.
        /// </summary>
        /// <param name="buffer">Destination buffer for samples.</param>
        /// <param name="offset">Offset within buffer to start writing.</param>
        /// <param name="count">Maximum number of samples to read.</param>
        /// <returns>Number of samples actually read.</returns>
        public int Read(float[] buffer, int offset, int count)
        {
            // Delegates to the resampler, which pulls from the raw provider; the mixer drops this
            // input once a read returns fewer samples than it requested.
            return source.Read(buffer, offset, count);
        }
    }

    /// <summary>
    /// A raw ISampleProvider that reads from a CachedSound buffer,
    /// applying volume and panning effects while maintaining internal playback position.
    /// </summary>
    public class CachedSoundRawProvider : ISampleProvider
    {
        private readonly CachedSound sound;
        /// <summary>
        /// The position counts individual samples rather than frames and advances by exactly the
        /// number returned.
        /// </summary>
        private long position; // Current read position within the audio sample buffer
        private readonly float volume; // Volume multiplier applied to samples
        private readonly float pan; // Panning factor (-1 to 1)

        /// <summary>
        /// Initializes a new raw sample provider for the given cached sound.
        /// </summary>
        /// <param name="sound">Cached sound data to provide samples from.</param>
        /// <param name="volume">Volume multiplier for output samples.</param>
        /// <param name="pan">Pan factor (-1 full left to 1 full right).</param>
        public CachedSoundRawProvider(CachedSound sound, float volume = 1.0f, float pan = 0f)
        {
            this.sound = sound;
            this.volume = volume;
            // Clamping keeps each pan multiplier between 0 and 1.
            this.pan = System.Math.Clamp(pan, -1f, 1f);
        }

        /// <summary>
        /// Returns the wave format of the underlying cached sound.
        /// </summary>
        public WaveFormat WaveFormat => sound.WaveFormat;

        /// <summary>
        /// Reads samples from the cached sound buffer, applying volume and pan,
        /// and advances the internal playback position.
        /// </summary>
        /// <param name="buffer">Destination buffer for samples.</param>
        /// <param name="offset">Offset within buffer to start writing.</param>
        /// <param name="count">Maximum number of samples to read.</param>
        /// <returns>Number of samples actually read.</returns>
        public int Read(float[] buffer, int offset, int count)
        {
            // Determine how many samples to read, limited by remaining sample buffer
            int availableSamples = (int)System.Math.Min(sound.AudioData.Length - position, count);
            availableSamples -= availableSamples % 2;

            // Samples are taken as interleaved left and right pairs, two at a time.
            for (int i = 0; i < availableSamples; i += 2) // Iterate stereo pairs: left + right
            {
                float left = sound.AudioData[position + i];
                float right = sound.AudioData[position + i + 1];

                // Apply overall volume scaling
                left *= volume;
                right *= volume;

                // Apply balanced pan, centered at zero: left channel is reduced when panning right,
                // right channel is reduced when panning left.
                float leftPanMultiplier = System.Math.Min(1f, 1 - pan);
                // Example: pan 0.5 gives left times 0.5 and right times 1; pan -1 keeps the
                // left channel and silences the right; pan 0 leaves both at the plain volume.
                float rightPanMultiplier = System.Math.Min(1f, 1 + pan);

                // Write processed samples into output buffer
                buffer[offset + i] = left * leftPanMultiplier;
                buffer[offset + i + 1] = right * rightPanMultiplier;
            }

            // Once the position reaches the end of AudioData, every later read returns zero.
            position += availableSamples;
            return availableSamples;
        }
    }
}
