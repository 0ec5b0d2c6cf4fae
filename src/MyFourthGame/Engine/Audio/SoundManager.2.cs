/*
 * Plays sound effects through one NAudio output device that keeps running. The static constructor
 * starts a 44.1 kHz stereo float mixer and preloads every .mp3, .wav and .ogg under the sounds
 * folder. Clips are cached under their lowercase file name. Play looks a clip up by that key,
 * drops repeats that fall inside a per-key cooldown, and adds a fresh provider to the mixer.
 * PlaySound decodes a file on demand before playing. PlaySpatial turns a world position relative
 * to the camera view into a volume and pan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MyFourthGame.Engine.Audio
{
    public static class SoundManager
    {
        /// <summary>
        /// Keyed by lowercase file name without folder or extension, so same-named files in
        /// different folders share one entry and only the first one loaded is kept.
        /// </summary>
        private static readonly Dictionary<string, CachedSound> cachedSounds = new();
        /// <summary>
        /// Last accepted play time per key in stopwatch milliseconds; it is set even when the sound
        /// then turns out to be missing from the cache.
        /// </summary>
        private static readonly Dictionary<string, double> lastPlay = new();
        
        private static readonly MixingSampleProvider mixer; // single mixer
        private static readonly IWavePlayer outputDevice;   // single output device

        private static readonly string[] allowedExtensions = { ".mp3", ".wav", ".ogg" }; // all allowed file types
        
        /// <summary>
        /// Monotonic clock for cooldowns, started when the class initialises.
        /// </summary>
        private static readonly Stopwatch stopwatch = Stopwatch.StartNew();

        static SoundManager()
        {
            // Initialize a single output device
            outputDevice = new WaveOutEvent { DesiredLatency = 80 };

            // Create a single mixer with a floating-point format
            mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2))
            {
                ReadFully = true
            };

            // ReadFully makes the mixer fill every buffer with silence when it has no inputs, so
            // the device keeps playing and later AddMixerInput calls sound without restarting
            // playback.
            outputDevice.Init(mixer); // attach mixer
            outputDevice.Play();      // start playback

            // A missing folder leaves the cache empty; sounds then come only from PlaySound
            // loading them on demand.
            PreloadAllSounds("Resources/Media/Sounds");
        }

        /// <summary>
        /// Plays a sound from a specific file path. Automatically caches if not already cached.
        /// </summary>
        public static void PlaySound(string filePath, float volume = 1.0f)
        {
            try
            {
                string key = NormalizeKey(filePath);

                // If the file does not exist nothing is cached and Play logs the sound as not
                // found; decode errors are caught and logged below.
                if (!cachedSounds.ContainsKey(key) && File.Exists(filePath))
                {
                    cachedSounds[key] = new CachedSound(filePath);
                }

                // Passes the normalized key, so PlaySound on a path ending in Pop.wav plays the
                // entry "pop".
                Play(key, volume);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error playing sound '{filePath}': {ex.Message}");
            }
        }

        private static void PreloadAllSounds(string rootFolder)
        {
            if (!Directory.Exists(rootFolder))
                return;

            // Recursive scan; the extension test is case-insensitive because it is lowercased
            // first.
            foreach (var filePath in Directory.GetFiles(rootFolder, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (allowedExtensions.Contains(ext))
                {
                    string key = NormalizeKey(filePath);
                    if (!cachedSounds.ContainsKey(key))
                    {
                        try
                        {
                            cachedSounds[key] = new CachedSound(filePath);
                        }
                        catch (Exception ex)
                        {
                            // A file that fails to decode is logged and skipped, and the scan goes
                            // on with the rest.
                            Console.WriteLine($"Failed to preload sound '{filePath}': {ex.Message}");
                        }
                    }
                }
            }
        }

        private static string NormalizeKey(string filePath)
        {
            // Use filename only, lowercased
            return Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();
        }

        /// <summary>
        /// Plays a cached sound by key. Optional volume and pan. Respects cooldown to prevent spam.
        /// </summary>
        public static void Play(string soundName, float volume = 1.0f, float pan = 0f, double cooldownMs = 50.0)
        {
            // Matches the lowercase keys, so Play("PopSound") finds a file named popsound with any
            // allowed extension.
            string key = soundName.ToLowerInvariant();

            double now = stopwatch.Elapsed.TotalMilliseconds;

            // Check last play time
            if (lastPlay.TryGetValue(key, out double last))
            {
                // Example: with the default 50 ms, a request 30 ms after the last accepted one is
                // dropped and one 60 ms after plays; dropped requests do not refresh the stored
                // time.
                if (now - last < cooldownMs)
                    return; // skip if within cooldown
            }

            lastPlay[key] = now;

            if (!cachedSounds.TryGetValue(key, out var sound))
            {
                Console.WriteLine($"Sound '{soundName}' not found in cache.");
                return;
            }

            // Each play gets its own provider, so overlapping plays of one clip mix independently;
            // the provider resamples to 44100 Hz to match the mixer.
            var provider = new CachedSoundSampleProvider(sound, volume, pan);
            ISampleProvider input = provider;
            // The mixer is stereo and MixingSampleProvider rejects inputs whose channel count
            // differs, so mono clips are widened first.
            if (input.WaveFormat.Channels == 1)
                input = new MonoToStereoSampleProvider(input);
            mixer.AddMixerInput(input);
        }

        public static void PlayStarCaptured()
        {
            Play("popsound", 1f);
        }

        public static void PlayPlacementSound()
        {
            // Uses the default 50 ms cooldown, so placements within that window produce one thud.
            Play("thud", 1f, 0f);
        }

        public static void PlayPlacementCancelSound()
        {
            Play("nah", 1f, 0f);
        }

        public static void Warmup()
        {
            // The zero cooldown forces the play, but it also stamps popsound's last play time, so
            // a PlayStarCaptured within the next 50 ms is skipped.
            try
            {
                // Silent warmup sound play to initialize audio subsystem
                Play("popsound", volume: 0.0f, pan: 0.0f, cooldownMs: 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Audio warmup failed: {ex.Message}");
            }
        }

        public static void PlaySpatial(
            string soundName,
            float worldX,
            float worldY,
            float maxDistance = 2000f)
        {
            // The camera and viewport come from Core, so this reflects the view at the moment of
            // the call.
            float camX = MyFourthGame.Engine.Main.Core.Camera.Position.X;
            float camY = MyFourthGame.Engine.Main.Core.Camera.Position.Y;

            float viewW = MyFourthGame.Engine.Main.Core.ViewportWidth;
            float viewH = MyFourthGame.Engine.Main.Core.ViewportHeight;

            // View rectangle in world units with its top-left at the camera position; points on
            // the edges count as on screen.
            float left = camX;
            float right = camX + viewW;
            float top = camY;
            float bottom = camY + viewH;

            // ----- FULL VOLUME if on screen -----
            if (worldX >= left && worldX <= right &&
                worldY >= top && worldY <= bottom)
            {
                // Anything inside the view plays centered at full volume, wherever it sits in the
                // view.
                Play(soundName, 1f, 0f);
                return;
            }

            // ----- Off screen: attenuate based on distance & pan -----
            float centerX = camX + viewW * 0.5f;
            float centerY = camY + viewH * 0.5f;

            // Offsets are measured from the view center, not from the nearest edge.
            float dx = worldX - centerX;
            float dy = worldY - centerY;

            float dist = MathF.Sqrt(dx * dx + dy * dy);

            // ----- Far away → silent -----
            if (dist >= maxDistance)
                return;

            // ----- Linear falloff -----
            float volume = 1f - (dist / maxDistance);
            // Example: with maxDistance 2000, a sound 1500 units from the center gets volume 0.25;
            // at 1950 the raw 0.025 is raised to the 0.05 floor; at 2000 or more it was skipped
            // above.
            if (volume < 0.05f)
                volume = 0.05f;

            // Normalize horizontal position to screen dimensions for panning
            float pan = dx / (viewW * 0.5f);

            // Clamp panning to the valid range
            pan = Math.Clamp(pan, -1f, 1f);

            // Curved panning instead of linear
            pan = MathF.Sign(pan) * MathF.Pow(MathF.Abs(pan), 0.75f);

            // Example: in a 1280-wide view, dx 320 gives pan 0.5, curved to about 0.59, so the
            // right side is louder; any dx beyond 640 either way clamps to full pan.
            Play(soundName, volume, pan);
        }
    }
}
