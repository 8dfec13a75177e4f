/*
 * Converts successive readings of a growing byte total into a bytes-per-second rate, taking the
 * time as a parameter instead of reading a clock, and formats rates for display.
 */
using System;

namespace WelviRo
{
    /// <summary>
    /// Turns a byte counter into a human transfer rate ("12.3 MB/s") by differencing successive
    /// samples. Pure and clock-injectable so it is unit-testable.
    /// </summary>
    public sealed class ByteRateMeter
    {
        private long _lastBytes;
        private DateTime _lastUtc;
        /// <summary>
        /// False until Reset or the first Sample, which only records the starting point.
        /// </summary>
        private bool _primed;

        /// <summary>Starts a measurement window at the given total (for example after the caller has
        /// already synced the known existing bytes).</summary>
        public void Reset(long totalBytes, DateTime utcNow)
        {
            _lastBytes = totalBytes;
            _lastUtc = utcNow;
            _primed = true;
        }

        /// <summary>
        /// Records a new total and returns the rate over the interval since the last sample, in
        /// bytes per second. The first call only primes the window and returns 0. A negative delta
        /// (a counter that moved backwards) is clamped to 0; a non-positive interval returns 0
        /// without disturbing the window.
        /// </summary>
        public double Sample(long totalBytes, DateTime utcNow)
        {
            if (!_primed)
            {
                // First sample primes the window.
                Reset(totalBytes, utcNow);
                return 0;
            }

            double seconds = (utcNow - _lastUtc).TotalSeconds;
            // Returning before the fields are updated keeps the earlier sample as the start of the
            // window, so a repeated timestamp loses no bytes.
            if (seconds <= 0) return 0;

            long delta = totalBytes - _lastBytes;
            _lastBytes = totalBytes;
            _lastUtc = utcNow;
            // Example: after Reset(1000, t), a sample of 3048 bytes two seconds later gives 2048 /
            // 2 = 1024 B/s.
            if (delta <= 0) return 0;

            return delta / seconds;
        }

        /// <summary>Formats a bytes-per-second rate as a compact human string in B/s, KB/s or MB/s.</summary>
        public static string Format(double bytesPerSec)
        {
            // Example: 1536 becomes 1.5 KB/s; the number uses the current culture's decimal
            // separator.
            if (bytesPerSec < 1024) return $"{bytesPerSec:0.#} B/s";
            if (bytesPerSec < 1024 * 1024) return $"{(bytesPerSec / 1024):0.#} KB/s";
            return $"{(bytesPerSec / (1024 * 1024)):0.#} MB/s";
        }
    }
}
