using System.Diagnostics;

namespace Agilent.ModularInstruments.Common.IO
{
    /// <summary>
    /// High resolution time stamps for the flash polling loops, on the Stopwatch counter.
    /// </summary>
    internal static class HiPerfTimer
    {
        internal static long TimeStamp
        {
            get { return Stopwatch.GetTimestamp(); }
        }

        /// <summary>
        /// Seconds elapsed since a TimeStamp reading.
        /// </summary>
        internal static double ElapsedTime(long start)
        {
            return (Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency;
        }
    }
}
