/*
 * Formats byte counts, transfer speeds and remaining time as short Portuguese texts, using
 * Brazilian number formatting and 1024-based units. Transfer joins the other three into one
 * progress line. SpeedMeter turns a series of (seconds, cumulative bytes) samples into a rate
 * averaged over roughly the last three seconds, so the speed passed to Transfer does not jump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LorbeMex
{
    /// <summary>Humanized byte and speed texts.</summary>
    public static class Fmt
    {
        /// <summary>
        /// pt-BR culture makes the decimal separator a comma, so 1.5 GB prints as "1,5 GB".
        /// </summary>
        static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Picks the largest unit the value reaches. GB keeps one optional decimal, MB and KB are
        /// whole numbers, and anything below 1024, including negatives, prints as plain bytes.
        /// </summary>
        public static string Size(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.#", Br) + " GB";
            if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("0", Br) + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0", Br) + " KB";
            return bytes + " B";
        }

        public static string Speed(double bytesPerSec)
        {
            if (bytesPerSec >= 1024 * 1024) return (bytesPerSec / (1024.0 * 1024)).ToString("0.0", Br) + " MB/s";
            return (bytesPerSec / 1024.0).ToString("0", Br) + " KB/s";
        }

        public static string Eta(double seconds)
        {
            if (seconds < 60) return "menos de 1 min";
            // Math.Round rounds midpoints to even, so 150 s gives 2.5, which becomes "~2 min".
            if (seconds < 3600) return "~" + Math.Round(seconds / 60.0) + " min";
            return "~" + Math.Round(seconds / 3600.0, 1).ToString("0.#", Br) + " h";
        }

        /// <summary>
        /// A total of zero or less means the size is unknown, so only the done amount shows. For
        /// example 50 MB of 100 MB at 512 KB/s gives "50 MB de 100 MB · 512 KB/s · ~2 min", because
        /// the 100 s left round to 2 min.
        /// </summary>
        public static string Transfer(long done, long total, double speed)
        {
            string s = total > 0 ? Size(done) + " de " + Size(total) : Size(done);
            if (speed > 0)
            {
                s += " · " + Speed(speed);
                if (total > done) s += " · " + Eta((total - done) / speed);
            }
            return s;
        }
    }

    /// <summary>Speed smoothed over the last 3s, so the label does not jump.</summary>
    public class SpeedMeter
    {
        readonly Queue<(double t, long bytes)> _samples = new Queue<(double, long)>();

        /// <summary>
        /// Keeps at least two samples and drops those older than 3 s. Samples at 0 s/0 MB, 1 s/1 MB
        /// and 4 s/4 MB drop the first, giving 3 MB over 3 s. A window under 0.2 s, including the
        /// very first call, returns 0.
        /// </summary>
        public double Add(double t, long totalBytes)
        {
            _samples.Enqueue((t, totalBytes));
            while (_samples.Count > 2 && t - _samples.Peek().t > 3) _samples.Dequeue();
            var (t0, b0) = _samples.Peek();
            return t - t0 < 0.2 ? 0 : (totalBytes - b0) / (t - t0);
        }
    }
}
