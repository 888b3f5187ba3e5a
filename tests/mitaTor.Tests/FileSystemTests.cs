/*
 * Drives GarvolinFileSystem through DokanDriver, which makes the create, write, read, move, delete
 * and cleanup calls a mounted drive would receive. Results are checked on the server's data
 * directory. ZamontujAsync signs in and builds a fresh file system over a new client, but every
 * mount shares the same temp and cache directories, so two mounts in one test see the same cache.
 * The tests cover uploads below and above the 1 MiB simple-upload threshold, append, rename and
 * move conflicts, deletes, pattern listing and free space taken from the quota.
 */
using DokanNet;
using DokanStandIn;
using mitaTor.Core.Api;
using mitaTor.Core.Cache;
using mitaTor.Windows.FileSystem;
using Xunit;

namespace mitaTor.Tests;

/// <summary>GarvolinFileSystem wywoływany tak jak przez Dokan, na zastępczym serwerze.</summary>
public sealed class FileSystemTests : IDisposable
{
    /// <summary>
    /// A quota of 1,000,000,000 bytes keeps the free-space figures in the listing test easy to
    /// check.
    /// </summary>
    private readonly TestServer _serwer = new(quotaBytes: 1_000_000_000);

    public void Dispose() => _serwer.Dispose();

    private async Task<(GarvolinFileSystem Fs, DokanDriver Dokan, GarvolinApiClient Klient)> ZamontujAsync()
    {
        var klient = await _serwer.SignedInAsync(TestServer.Anna);
        // Sets the size at which uploads switch from a single request to parts, here 1 MiB
        // (1,048,576 bytes).
        var opcje = new MitaTorOptions { TempDirectory = _serwer.Dir.File("temp"), SimpleUploadThreshold = 1024 * 1024 };
        // The content cache is capped at 1 GiB (1L << 30 bytes).
        var fs = new GarvolinFileSystem(klient, opcje, null, new ContentCache(_serwer.Dir.File("cache"), 1L << 30));
        return (fs, new DokanDriver(fs), klient);
    }

    private static byte[] Losowe(int dlugosc)
    {
        var bajty = new byte[dlugosc];
        // Seeding with the length makes the bytes repeat for the same size across runs.
        new Random(dlugosc).NextBytes(bajty);
        return bajty;
    }

    private static byte[] Czytaj(DokanDriver dokan, string path)
    {
        var wyjscie = new MemoryStream();
        Assert.Equal(DokanResult.Success, dokan.Read(path, wyjscie));
        return wyjscie.ToArray();
    }

    [Fact]
    public async Task NewFile_IsUploadedOnCleanupAndReadsBack()
    {
        var (_, dokan, _) = await ZamontujAsync();
        var tresc = Losowe(150_000);
        // 150,000 bytes stays under the 1,048,576-byte threshold.
        Assert.Equal(DokanResult.Success, dokan.Write("a.bin", new MemoryStream(tresc)));

        // The server file is checked as soon as Write returns, so the driver's write sequence must
        // have finished the upload by then.
        Assert.Equal(tresc, File.ReadAllBytes(_serwer.DataFile("a.bin")));
        // A second mount with a new client reads the file back through the file system's read
        // path.
        var (_, innyDokan, _) = await ZamontujAsync();
        Assert.Equal(tresc, Czytaj(innyDokan, "a.bin"));
    }

    [Fact]
    public async Task FileOverTheThreshold_GoesUpInParts()
    {
        var (_, dokan, _) = await ZamontujAsync();
        // 6 MiB plus 100 bytes is 6,291,556 bytes, which is over the threshold, so this file takes
        // the multipart path.
        var tresc = Losowe(6 * 1024 * 1024 + 100);
        Assert.Equal(DokanResult.Success, dokan.Write("duzy.bin", new MemoryStream(tresc)));
        Assert.Equal(tresc, File.ReadAllBytes(_serwer.DataFile("duzy.bin")));
        // No upload directories may remain on the server once the multipart upload has finished.
        Assert.Empty(Directory.GetDirectories(_serwer.Dir.File(Path.Combine("data", "uploads"))));
    }

    [Fact]
    public async Task Append_KeepsTheExistingContent()
    {
        var (_, dokan, _) = await ZamontujAsync();
        dokan.Write("log.txt", new MemoryStream(new byte[] { 1, 2, 3 }));
        // Append mode keeps the 3 existing bytes and adds 2 after them; both the server file and a
        // read through the mount show all 5.
        Assert.Equal(DokanResult.Success, dokan.Write("log.txt", new MemoryStream(new byte[] { 4, 5 }), FileMode.Append));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(_serwer.DataFile("log.txt")));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, Czytaj(dokan, "log.txt"));
    }

    [Fact]
    public async Task RenameMoveAndDelete_ReachTheServer()
    {
        var (fs, dokan, _) = await ZamontujAsync();
        Assert.Equal(DokanResult.Success, dokan.MakeDirectory("dok"));
        Assert.Equal(DokanResult.Success, dokan.MakeDirectory("archiwum"));
        dokan.Write("dok/a.txt", new MemoryStream(new byte[] { 7 }));
        dokan.Write("dok/b.txt", new MemoryStream(new byte[] { 8 }));

        // Moving onto an existing name is refused with FileExists, and a.txt stays in place for
        // the next move.
        Assert.Equal(DokanResult.FileExists, dokan.Move("dok/a.txt", "dok/b.txt"));
        Assert.Equal(DokanResult.Success, dokan.Move("dok/a.txt", "dok/c.txt"));
        Assert.Equal(DokanResult.Success, dokan.Move("dok/c.txt", "archiwum/c.txt"));
        Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(_serwer.DataFile("archiwum/c.txt")));
        Assert.Equal(DokanResult.Success, dokan.Stat("archiwum/c.txt", out _));
        Assert.Equal(DokanResult.FileNotFound, dokan.Stat("dok/a.txt", out _));

        // A folder that still has content cannot be deleted; it stays on the server until b.txt is
        // gone.
        Assert.Equal(DokanResult.DirectoryNotEmpty, dokan.Delete("dok"));
        Assert.True(Directory.Exists(_serwer.DataFile("dok")));
        Assert.Equal(DokanResult.Success, dokan.Delete("dok/b.txt"));
        Assert.False(File.Exists(_serwer.DataFile("dok/b.txt")));
        Assert.Equal(DokanResult.Success, dokan.Delete("dok"));
        Assert.False(Directory.Exists(_serwer.DataFile("dok")));
        // Reading the deleted path reports FileNotFound rather than returning old content.
        Assert.Equal(DokanResult.FileNotFound, dokan.Read("dok/b.txt", new MemoryStream()));

        // Here the file system is called directly, with backslash paths and one file info object
        // shared across the calls, as the driver would do for a single open handle.
        var nowy = new StandInFileInfo();
        fs.CreateFile(@"\archiwum\nowy.txt", DokanNet.FileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, nowy);
        fs.WriteFile(@"\archiwum\nowy.txt", new byte[] { 9 }, out _, 0, nowy);
        // A rename onto c.txt without the replace flag is refused while the new file is still
        // open.
        Assert.Equal(DokanResult.FileExists, fs.MoveFile(@"\archiwum\nowy.txt", @"\archiwum\c.txt", false, nowy));
        // After Cleanup, the existing c.txt still holds byte 7, so the refused rename did not
        // overwrite it.
        fs.Cleanup(@"\archiwum\nowy.txt", nowy);
        Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(_serwer.DataFile("archiwum/c.txt")));
    }

    [Fact]
    public async Task Listing_FiltersByPatternAndDiskReportsTheQuota()
    {
        var (fs, dokan, _) = await ZamontujAsync();
        foreach (var nazwa in new[] { "raport.txt", "notatki.TXT", "obraz.png" })
        {
            dokan.Write(nazwa, new MemoryStream(new byte[100]));
        }

        // The pattern matches case-insensitively, so notatki.TXT is included and obraz.png is not;
        // names are sorted ordinally before comparing, so the listing order does not matter.
        Assert.Equal(DokanResult.Success, dokan.List("", "*.txt", out var pliki));
        Assert.Equal(new[] { "notatki.TXT", "raport.txt" }, pliki.Select(p => p.FileName).OrderBy(n => n, StringComparer.Ordinal));
        // A null pattern returns all three files.
        Assert.Equal(DokanResult.Success, dokan.List("", null, out var wszystkie));
        Assert.Equal(3, wszystkie.Count);

        Assert.Equal(DokanResult.Success, fs.GetDiskFreeSpace(out var wolne, out var razem, out _, new StandInFileInfo()));
        Assert.Equal(1_000_000_000, razem);
        // Free space is the quota minus the 300 bytes used by three 100-byte files.
        Assert.Equal(1_000_000_000 - 300, wolne);
    }
}
