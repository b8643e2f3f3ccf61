/*
 * Tests the engine version scan by writing zero-filled temp files with a "+Release-" marker at
 * chosen offsets and checking which major.minor string comes back, or null. ScanText joins Binary
 * to the static Scan call and deletes the file afterwards. The other tests pass Scan a byte limit,
 * a cancel callback or a past deadline, or drive an instance's Start while Wait.For polls Done.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class EngineScanTests
{
    /// <summary>
    /// One megabyte, which the first test treats as the size of the first read.
    /// </summary>
    private const int Chunk = 1024 * 1024;

    /// <summary>
    /// A file of zeros with the text at offset, so the marker has bytes after it as in a real
    /// binary.
    /// </summary>
    private static string Binary(int size, int offset, byte[] text)
    {
        byte[] data = new byte[size];
        // offset plus the text length must fit within size, or BlockCopy throws.
        Buffer.BlockCopy(text, 0, data, offset, text.Length);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        return path;
    }

    private static string ScanText(string text, Encoding encoding, int size, int offset, long maxBytes)
    {
        string path = Binary(size, offset, encoding.GetBytes(text));
        try
        {
            return UETunerEngineScan.Scan(path, maxBytes, 30000, null);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void FindsTheVersionInAsciiAndUtf16AcrossTheChunkEdge()
    {
        foreach (Encoding encoding in new Encoding[] { Encoding.ASCII, Encoding.Unicode })
        {
            // "+Release-5.3.2" gives "5.3": the patch number is dropped.
            Assert.Equal("5.3", ScanText("+Release-5.3.2", encoding, 4096, 100, Chunk));
            // The marker starts a few bytes before the first 1 MB read ends.
            Assert.Equal("5.3", ScanText("+Release-5.3.2", encoding, 2 * Chunk, Chunk - 6, 4 * Chunk));
        }
    }

    [Fact]
    public void AcceptsOnlyFourOrFiveWithDigitsAfterTheDot()
    {
        Assert.Equal("4.27", ScanText("+Release-4.27", Encoding.ASCII, 4096, 100, Chunk));
        // A major version of 3 is rejected, and so is a dot with no digits after it.
        Assert.Null(ScanText("+Release-3.1", Encoding.ASCII, 4096, 100, Chunk));
        Assert.Null(ScanText("+Release-5.", Encoding.ASCII, 4096, 100, Chunk));
    }

    [Fact]
    public void StopsAtMaxBytesOnCancelAndAtTheDeadline()
    {
        // The marker sits at 3 MB, so any limit below that must miss it.
        string path = Binary(4 * Chunk, 3 * Chunk, Encoding.ASCII.GetBytes("+Release-5.3.2"));
        try
        {
            Assert.Null(UETunerEngineScan.Scan(path, Chunk, 30000, null));
            Assert.Null(UETunerEngineScan.Scan(path, 8 * Chunk, 30000, () => true));
            // A negative deadline has already passed when the scan starts.
            Assert.Null(UETunerEngineScan.Scan(path, 8 * Chunk, -1000, null));
            // The same file still yields "5.3" with wide limits, so the three nulls above come
            // from the limits alone.
            Assert.Equal("5.3", UETunerEngineScan.Scan(path, 8 * Chunk, 30000, null));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void StartScansAFileInTheBackground()
    {
        string path = Binary(4096, 100, Encoding.ASCII.GetBytes("+Release-5.3.2"));
        string other = Binary(4096, 100, Encoding.ASCII.GetBytes("+Release-4.27.2"));
        try
        {
            UETunerEngineScan scan = new UETunerEngineScan();
            scan.Start(path, 512L * 1024 * 1024, 30000);
            Assert.True(Wait.For(() => scan.Done));
            Assert.Equal("5.3", scan.Result);

            // The same instance scans again after a finished scan, and after Cancel.
            scan.Start(other, 512L * 1024 * 1024, 30000);
            Assert.True(Wait.For(() => scan.Done));
            Assert.Equal("4.27", scan.Result);
            // Cancel after a finished scan must not stop the next Start from working.
            scan.Cancel();
            scan.Start(path, 512L * 1024 * 1024, 30000);
            Assert.True(Wait.For(() => scan.Done));
            Assert.Equal("5.3", scan.Result);
        }
        finally
        {
            File.Delete(path);
            File.Delete(other);
        }
    }
}
