/*
 * Collects per-section timings over one-second report windows and prints them to the console as a
 * table. Callers bracket each frame with BeginFrame and EndFrame and each measured section with
 * Begin and End, passing Begin's timestamp back to End. The frame itself is recorded as the
 * EngineTick section. The accumulators are arrays indexed by the section's integer value, and
 * after each report every accumulator and the window timer are reset.
 */
using System;
using System.Diagnostics;

namespace MyFourthGame.Engine.Debug
{
    public static class EngineProfiler
    {
        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// All five accumulator arrays share this length, and End indexes them with the section
        /// cast to int. A section value of 67 or more, or a negative one, throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static readonly long[] _totalTicks = new long[67];

        private static readonly long[] _maximumTicks = new long[67];

        private static readonly int[] _callCounts = new int[67];

        private static readonly int[] _activeFrames = new int[67];

        /// <summary>
        /// Cleared at each BeginFrame. EndFrame turns every true entry into one more active frame,
        /// so a section called five times in one frame still counts as a single active frame.
        /// </summary>
        private static readonly bool[] _calledThisFrame = new bool[67];

        private static readonly Stopwatch _reportTimer = Stopwatch.StartNew();

        private const double ReportIntervalSeconds = 1.0;

        private static int _frameCount;

        // =====================================================
        // TIMING API
        // =====================================================

        public static long Begin()
        {
            // Zero doubles as a "not measuring" marker. End ignores a start of 0, so a measurement
            // begun while profiling was disabled is dropped even if profiling is enabled before
            // End.
            if (!Enabled)
                return 0;

            return Stopwatch.GetTimestamp();
        }

        public static void End(
            EngineProfileSection section,
            long startTimestamp)
        {
            if (!Enabled || startTimestamp == 0)
                return;

            // Elapsed time stays in Stopwatch timestamp units here and is converted to
            // milliseconds only when the report is printed.
            long elapsedTicks =
                Stopwatch.GetTimestamp() - startTimestamp;

            int index = (int)section;

            _totalTicks[index] += elapsedTicks;
            _callCounts[index]++;

            _calledThisFrame[index] = true;

            if (elapsedTicks > _maximumTicks[index])
                _maximumTicks[index] = elapsedTicks;
        }

        // =====================================================
        // FRAME API
        // =====================================================

        public static long BeginFrame()
        {
            if (!Enabled)
                return 0;

            Array.Clear(_calledThisFrame, 0, _calledThisFrame.Length);

            return Stopwatch.GetTimestamp();
        }

        public static void EndFrame(long frameStartTimestamp)
        {
            if (!Enabled || frameStartTimestamp == 0)
                return;

            // The whole frame, from BeginFrame to this point, is stored as one EngineTick call, so
            // that row's AvgCall is the mean frame time.
            End(
                EngineProfileSection.EngineTick,
                frameStartTimestamp);

            _frameCount++;

            for (int i = 0; i < _calledThisFrame.Length; i++)
            {
                if (_calledThisFrame[i])
                    _activeFrames[i]++;
            }

            // The window is checked only at frame end, so a report can cover slightly more than
            // one second. No report is printed while EndFrame is not being called.
            if (_reportTimer.Elapsed.TotalSeconds >= ReportIntervalSeconds)
            {
                PrintReport();
                ResetReportWindow();
            }
        }

        // =====================================================
        // REPORT
        // =====================================================

        private static void PrintReport()
        {
            Console.WriteLine();
            Console.WriteLine(
                $"ENGINE PROFILE | Frames={_frameCount} | " +
                $"Window={_reportTimer.Elapsed.TotalSeconds:F2}s");

            for (int i = 0; i < 67; i++)
            {
                int calls = _callCounts[i];

                if (calls == 0)
                {
                    // Sections with no calls in the window are still listed, with the name
                    // left-aligned in 22 characters, so the table keeps one row per index.
                    Console.WriteLine(
                        $"{(EngineProfileSection)i,-22} " +
                        $"Calls=0 | INACTIVE");

                    continue;
                }

                // Ticks become milliseconds by multiplying by 1000 and dividing by
                // Stopwatch.Frequency: at a frequency of 10,000,000, 25,000 ticks give 2.5 ms. For
                // a section with 240 calls totalling 60 ms over 120 frames, this gives AvgCall
                // 0.25 ms, AvgFrame 0.5 ms and Calls/Frame 2.00. If it was called in 90 of those
                // frames, Active shows 75.0%.
                double totalMilliseconds =
                    _totalTicks[i] * 1000.0 /
                    Stopwatch.Frequency;

                double maximumMilliseconds =
                    _maximumTicks[i] * 1000.0 /
                    Stopwatch.Frequency;

                double averageCallMilliseconds =
                    totalMilliseconds / calls;

                double averageFrameMilliseconds =
                    _frameCount > 0
                        ? totalMilliseconds / _frameCount
                        : 0;

                double callsPerFrame =
                    _frameCount > 0
                        ? calls / (double)_frameCount
                        : 0;

                double activeFramePercent =
                    _frameCount > 0
                        ? _activeFrames[i] * 100.0 / _frameCount
                        : 0;

                Console.WriteLine(
                    $"{(EngineProfileSection)i,-22} " +
                    $"AvgCall={averageCallMilliseconds,8:F4}ms | " +
                    $"AvgFrame={averageFrameMilliseconds,8:F4}ms | " +
                    $"Max={maximumMilliseconds,8:F4}ms | " +
                    $"Calls/Frame={callsPerFrame,6:F2} | " +
                    $"Active={activeFramePercent,6:F1}%");
            }
        }

        private static void ResetReportWindow()
        {
            Array.Clear(_totalTicks, 0, _totalTicks.Length);
            Array.Clear(_maximumTicks, 0, _maximumTicks.Length);
            Array.Clear(_callCounts, 0, _callCounts.Length);
            Array.Clear(_activeFrames, 0, _activeFrames.Length);
            Array.Clear(_calledThisFrame, 0, _calledThisFrame.Length);

            _frameCount = 0;
            _reportTimer.Restart();
        }
    }
}
