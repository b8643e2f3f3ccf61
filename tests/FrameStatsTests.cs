using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

public class FrameStatsTests
{
    private static string StubPresentMon()
    {
        // The stand-in lives in the repository's stubs/, some levels above the test output folder.
        DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "PresentMon")))
        {
            dir = dir.Parent;
        }
        return Path.Combine(dir.FullName, "stubs", "PresentMon");
    }

    [Fact]
    public void ReadsFramesOfALiveProcessUntilItEnds()
    {
        // A long name, as game binaries have, past the 15 characters Linux keeps as the short name.
        string game = "RealOverrideTest" + Process.GetCurrentProcess().Id + "-Win64-Shipping";
        Process process = Process.Start("/bin/bash", "-c \"exec -a " + game + " sleep 30\"");
        UETunerFrameStats stats = new UETunerFrameStats();
        try
        {
            Assert.True(stats.Start(StubPresentMon(), game + ".exe"), stats.LastError);
            Assert.True(Wait.For(() => stats.AverageFps(1, 0) > 0), stats.LastError);
            Assert.Equal("MsBetweenPresents", stats.Column);
            Assert.True(stats.IsRunning);
            Assert.True(stats.SecondsSinceLastFrame < 1);

            process.Kill();
            Assert.True(Wait.For(() => !stats.IsRunning));
        }
        finally
        {
            stats.Stop();
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
    }

    [Fact]
    public void ARestartKeepsTheNewSessionRunning()
    {
        // A frame source whose background child keeps its output open for a second after it is
        // killed, so the replaced session's readers reach the end after the new Start. Only its
        // first run writes an error.
        string source = Path.GetTempFileName();
        File.WriteAllText(source, "#!/bin/sh\n[ -e \"$0.ran\" ] || { touch \"$0.ran\"; echo first run >&2; }\necho MsBetweenPresents\nsleep 1 &\nwhile :; do echo 16.7; sleep 0.05; done\n");
        Process.Start("/bin/chmod", "+x " + source).WaitForExit();
        UETunerFrameStats stats = new UETunerFrameStats();
        try
        {
            Assert.True(stats.Start(source, "Game.exe"), stats.LastError);
            Assert.True(Wait.For(() => stats.SecondsSinceLastFrame < 1), stats.LastError);
            Assert.True(stats.Start(source, "Game.exe"), stats.LastError);
            Thread.Sleep(1500);
            Assert.True(stats.IsRunning);
            Assert.True(stats.SecondsSinceLastFrame < 1);
            Assert.Equal("", stats.LastError);
        }
        finally
        {
            stats.Stop();
            File.Delete(source);
            File.Delete(source + ".ran");
        }
    }

    [Fact]
    public void ReportsAMissingProgramAndOutputWithoutFrameTimes()
    {
        UETunerFrameStats missing = new UETunerFrameStats();
        Assert.False(missing.Start("/nonexistent/PresentMon.exe", "Game.exe"));
        Assert.NotEqual("", missing.LastError);
        Assert.False(missing.IsRunning);

        // echo prints its arguments as one line: a header without a frame-time column.
        UETunerFrameStats echo = new UETunerFrameStats();
        Assert.True(echo.Start("/bin/echo", "Game.exe"));
        Assert.True(Wait.For(() => echo.LastError != ""));
        Assert.StartsWith("No frame-time column in PresentMon output:", echo.LastError);
        Assert.True(Wait.For(() => !echo.IsRunning));
    }

    [Fact]
    public void AveragesFramesOverTotalTimeWithinTheWindow()
    {
        UETunerFrameStats stats = new UETunerFrameStats();
        stats.AddFrame(0.5, 10);
        stats.AddFrame(0.5, 10);
        Assert.Equal(0, stats.AverageFps(2, 0));
        Assert.Equal(0, stats.AverageMs(2, 0));

        stats.AddFrame(0.5, 40);
        // Older than the window, so it must not count.
        stats.AddFrame(5, 1000);
        Assert.Equal(50, stats.AverageFps(2, 0), 6);
        Assert.Equal(20, stats.AverageMs(2, 0), 6);
        Assert.Equal(0, stats.AverageFps(0, 2));
    }

    [Fact]
    public void OnePercentLowAveragesTheSlowestFrames()
    {
        UETunerFrameStats stats = new UETunerFrameStats();
        for (int i = 0; i < 19; i++)
        {
            stats.AddFrame(1, 40);
        }
        Assert.Equal(0, stats.OnePercentLow(60));

        // 500 frames: the slowest 1% is the last 5, whichever order they came in.
        stats = new UETunerFrameStats();
        for (int i = 0; i < 495; i++)
        {
            stats.AddFrame(1, 10);
        }
        foreach (double ms in new double[] { 40, 40, 50, 50, 20 })
        {
            stats.AddFrame(1, ms);
        }
        Assert.Equal(25, stats.OnePercentLow(60), 6);
    }

    [Fact]
    public void SeriesPutsTheOldestBucketFirst()
    {
        UETunerFrameStats stats = new UETunerFrameStats();
        for (int i = 0; i < 3; i++)
        {
            stats.AddFrame(51, 20);
            stats.AddFrame(1, 10);
        }
        double[] series = stats.Series(60, 30);
        Assert.Equal(30, series.Length);
        for (int i = 0; i < series.Length; i++)
        {
            // Bucket 4 covers 52 to 50 seconds ago and bucket 29 the last 2 seconds.
            double expected = i == 4 ? 50 : i == 29 ? 100 : 0;
            Assert.Equal(expected, series[i], 6);
        }
        Assert.Empty(stats.Series(60, 0));
    }

    [Fact]
    public void TryFieldCountsPlainCommasInAnyLocale()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // A comma decimal point here must not change how "12.5" reads.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            double value;
            Assert.True(UETunerFrameStats.TryField("a,b,12.5", 2, out value));
            Assert.Equal(12.5, value);
            Assert.True(UETunerFrameStats.TryField("a,7.25,b", 1, out value));
            Assert.Equal(7.25, value);
            Assert.False(UETunerFrameStats.TryField("a,b", 2, out value));
            Assert.False(UETunerFrameStats.TryField("a,b,x", 2, out value));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
