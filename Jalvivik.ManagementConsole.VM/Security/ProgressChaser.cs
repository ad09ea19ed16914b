using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Moves a progress bar from its last value to a new one in single steps, so a jump of the
    /// reported percentage shows as a short sweep instead of a leap.
    /// </summary>
    public static class ProgressChaser
    {
        private const int StepDelayMilliseconds = 10;
        /// <summary>
        /// Shared by every caller, so a call for one bar also stops a sweep running for another.
        /// </summary>
        private static int _generation;

        /// <summary>
        /// Calls setValue with every value from just past 'from' up to 'to' (or down to it), on a
        /// worker thread. A newer call supersedes a sweep still running, so the values never run
        /// backwards past the latest report. Equal values set 'to' once.
        /// </summary>
        public static void ChaseProgress(int from, int to, Action<int> setValue)
        {
            // Incremented before the equality check, so a call with from equal to to still stops a
            // running sweep.
            int generation = Interlocked.Increment(ref _generation);
            if (from == to)
            {
                // In this case setValue runs on the caller's thread, not on a worker.
                setValue(to);
                return;
            }

            Task.Run(() =>
            {
                int step = to > from ? 1 : -1;
                // From 30 to 33 this sets 31, 32, 33. From 33 to 30 it sets 32, 31, 30.
                for (int value = from + step; ; value += step)
                {
                    if (generation != Volatile.Read(ref _generation))
                        return;

                    setValue(value);
                    if (value == to)
                        return;

                    // At 10 ms a step, a jump of 100 points takes about one second.
                    Thread.Sleep(StepDelayMilliseconds);
                }
            });
        }
    }
}
