using System;
using System.Diagnostics;
using System.Threading;
using App.Text;

namespace Automation
{
    internal static class DelayHelper
    {
        /// <summary>
        /// Waits for a fixed time, or a random time between two bounds, and throws when cancelled.
        /// </summary>
        /// <param name="cancellationToken">The token that ends the wait.</param>
        /// <param name="random">Supplies the wait when a range is given.</param>
        /// <param name="milliseconds">The wait, or one bound of the range.</param>
        /// <param name="maxMilliseconds">0 for a fixed wait, or the other bound of the range.</param>
        internal static void Delay(CancellationToken cancellationToken, Random random, double milliseconds, double maxMilliseconds = 0d)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The bounds may be given in either order. Example: 800 and 500 gives 500 plus up to
            // 300.
            double total = maxMilliseconds > 0d
                ? Math.Min(milliseconds, maxMilliseconds) + random.NextDouble() * Math.Abs(maxMilliseconds - milliseconds)
                : milliseconds;
            // A total of zero or less returns without waiting. NaN passes this test and is
            // rejected below.
            if (total <= 0d)
            {
                return;
            }
            // WaitOne takes whole milliseconds as an int.
            if (double.IsNaN(total) || double.IsInfinity(total) || total > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(StringTable.LoadString413());
            }
            int whole = (int)Math.Floor(total);
            // WaitOne returns true once the token is signalled, which ends the wait early.
            if (whole > 0 && cancellationToken.WaitHandle.WaitOne(whole))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            double fraction = total - whole;
            // The sub-millisecond remainder is spun, because WaitOne cannot wait less than 1 ms.
            if (fraction > 0d)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                while (stopwatch.Elapsed.TotalMilliseconds < fraction)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Thread.SpinWait(10);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
