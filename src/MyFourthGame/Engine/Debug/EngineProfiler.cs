/*
 * Accumulates per-section timings from Stopwatch timestamps and prints a summary table to the
 * console about once a second. Callers pair Begin with End around a section and wrap each frame in
 * BeginFrame and EndFrame; the whole frame is recorded as the EngineTick section. Five arrays
 * indexed by section hold totals, maxima, call counts, active-frame counts and this frame's flags,
 * and all of them start afresh after each report. A returned timestamp of 0 means profiling was
 * off, and the matching End or EndFrame then records nothing.
 */
using System;
using System.Diagnostics;

namespace MyFourthGame.Engine.Debug
{
    public static class EngineProfiler
    {
        private const double ReportIntervalSeconds = 1.0;

        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// Every array is sized by EngineProfileSection.Count and indexed by casting a section to
        /// int, so each section's value must be below Count.
        /// </summary>
        private static readonly long[] _totalTicks = new long[
            (int)EngineProfileSection.Count];

        private static readonly long[] _maximumTicks = new long[
            (int)EngineProfileSection.Count];

        private static readonly int[] _callCounts = new int[
            (int)EngineProfileSection.Count];

        private static readonly int[] _activeFrames = new int[
            (int)EngineProfileSection.Count];

        private static readonly bool[] _calledThisFrame = new bool[
            (int)EngineProfileSection.Count];

        private static readonly Stopwatch _reportTimer = Stopwatch.StartNew();

        private static int _frameCount;

        public static long Begin()
        {
            if (!Enabled)
                return 0;

            return Stopwatch.GetTimestamp();
        }

        public static void End(EngineProfileSection section, long startTimestamp)
        {
            // Checking Enabled as well as the zero start drops any measurement that was begun
            // while profiling was off or ended after it was switched off.
            if (!Enabled || startTimestamp == 0)
                return;

            long elapsedTicks =
                Stopwatch.GetTimestamp() - startTimestamp;

            int index = (int)section;

            _totalTicks[index] += elapsedTicks;
            _callCounts[index]++;
            // Only a flag is set here, so a section called several times in one frame still adds
            // just one to its active-frame count in EndFrame.
            _calledThisFrame[index] = true;

            if (elapsedTicks > _maximumTicks[index])
                _maximumTicks[index] = elapsedTicks;
        }

        public static long BeginFrame()
        {
            if (!Enabled)
                return 0;

            // Clearing the flags here keeps a section that ran last frame from counting as active
            // in this one.
            Array.Clear(
                _calledThisFrame,
                0,
                _calledThisFrame.Length);

            return Stopwatch.GetTimestamp();
        }

        public static void EndFrame(long frameStartTimestamp)
        {
            if (!Enabled || frameStartTimestamp == 0)
                return;

            End(EngineProfileSection.EngineTick, frameStartTimestamp);

            _frameCount++;

            for (int index = 0;
                 index < _calledThisFrame.Length;
                 index++)
            {
                if (_calledThisFrame[index])
                    _activeFrames[index]++;
            }

            // This is checked only at frame end, so a window lasts at least one second and usually
            // a little longer; the report prints the real window length.
            if (_reportTimer.Elapsed.TotalSeconds < ReportIntervalSeconds)
                return;

            PrintReport();
            ResetReportWindow();
        }

        private static void PrintReport()
        {
            System.Console.WriteLine();
            System.Console.WriteLine(
                $"ENGINE PROFILE | Frames={_frameCount} " +
                $"| Window={_reportTimer.Elapsed.TotalSeconds:F2}s");

            for (int index = 0;
                 index < (int)EngineProfileSection.Count;
                 index++)
            {
                int calls = _callCounts[index];

                if (calls == 0)
                {
                    System.Console.WriteLine(
                        $"{(EngineProfileSection)index,-22} " +
                        $"Calls=0 | INACTIVE");
                    continue;
                }

                // Stopwatch ticks become milliseconds here. With a frequency of 10,000,000 per
                // second, 25,000 ticks over 5 calls and 60 frames give AvgCall 0.5000 ms and
                // AvgFrame 0.0417 ms.
                double totalMilliseconds =
                    _totalTicks[index] * 1000.0 / Stopwatch.Frequency;

                double maximumMilliseconds =
                    _maximumTicks[index] * 1000.0 / Stopwatch.Frequency;

                double averagePerCall =
                    totalMilliseconds / calls;

                double averagePerFrame =
                    _frameCount > 0
                        ? totalMilliseconds / _frameCount
                        : 0;

                double callsPerFrame =
                    _frameCount > 0
                        ? (double)calls / _frameCount
                        : 0;

                // This is the share of frames in which the section ran at least once: 30 of 60
                // frames prints 50.0%.
                double activePercentage =
                    _frameCount > 0
                        ? _activeFrames[index] * 100.0 / _frameCount
                        : 0;

                System.Console.WriteLine(
                    $"{(EngineProfileSection)index,-22} " +
                    $"AvgCall={averagePerCall,8:F4}ms | " +
                    $"AvgFrame={averagePerFrame,8:F4}ms | " +
                    $"Max={maximumMilliseconds,8:F4}ms | " +
                    $"Calls/Frame={callsPerFrame,6:F2} | " +
                    $"Active={activePercentage,6:F1}%");
            }
        }

        /// <summary>
        /// Maxima are cleared along with the totals, so each report's Max is the worst single call
        /// within that window only.
        /// </summary>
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
