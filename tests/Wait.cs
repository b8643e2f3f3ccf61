using System;
using System.Diagnostics;
using System.Threading;

static class Wait
{
    /// <summary>
    /// Polls a condition that a background thread makes true, for ten seconds at most.
    /// </summary>
    public static bool For(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > 10000)
            {
                return false;
            }
            Thread.Sleep(50);
        }
        return true;
    }
}
