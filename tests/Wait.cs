/*
 * Polls a condition every 50 ms until it holds or the time limit passes; the tests use it to wait
 * for events raised on other threads. The assembly attribute runs the tests one at a time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

// the library's settings and devices are shared by the whole process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mxLaserDevice.Tests
{
    public static class Wait
    {
        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The limit is checked only after a false result, so the condition is always
                // evaluated at least once, and a call can run about 50 ms past the limit.
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
