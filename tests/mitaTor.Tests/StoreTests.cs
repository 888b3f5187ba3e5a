/*
 * Tests the file-backed stores. SyncCursorStore keeps one non-negative cursor in a text file.
 * AppSettingsStore round-trips settings as JSON and falls back to defaults. ContentCache keys
 * files by path and ETag and, when over its byte limit, evicts by last access time.
 */
using mitaTor.Core;
using mitaTor.Core.Cache;
using mitaTor.Core.Sync;
using Xunit;

namespace mitaTor.Tests;

public class StoreTests
{
    [Fact]
    public void SyncCursorStore_ReadsSavedCursorAndRejectsInvalidFiles()
    {
        using var tmp = new TempDir();
        var plik = tmp.File("cursor.txt");
        // A missing file, a negative number and non-numeric text all load as null.
        Assert.Null(new SyncCursorStore(plik).Load());
        new SyncCursorStore(plik).Save(1234);
        Assert.Equal(1234, new SyncCursorStore(plik).Load());

        File.WriteAllText(plik, "-5");
        Assert.Null(new SyncCursorStore(plik).Load());
        File.WriteAllText(plik, "abc");
        Assert.Null(new SyncCursorStore(plik).Load());
    }

    [Fact]
    public void AppSettingsStore_RoundTripsAndFallsBackToDefaults()
    {
        using var tmp = new TempDir();
        var plik = tmp.File("settings.json");
        var domyslne = AppSettingsStore.Load(plik);
        // With no settings file, the defaults are drive E, auto-mount on and mount root E:\.
        Assert.Equal('E', domyslne.DriveLetterChar);
        Assert.True(domyslne.AutoMount);
        Assert.Equal(@"E:\", domyslne.MountRoot);

        AppSettingsStore.Save(new AppSettings { DriveLetter = "g", CacheLimitGb = 3, StartWithWindows = true }, plik);
        var wczytane = AppSettingsStore.Load(plik);
        // The lowercase letter comes back uppercase, and a limit of 3 becomes 3 << 30 =
        // 3,221,225,472 bytes.
        Assert.Equal('G', wczytane.DriveLetterChar);
        Assert.Equal(3L << 30, wczytane.CacheLimitBytes);
        Assert.True(wczytane.StartWithWindows);

        // Truncated JSON loads as the defaults instead of throwing.
        File.WriteAllText(plik, "{\"DriveLetter\": ");
        Assert.Equal("E", AppSettingsStore.Load(plik).DriveLetter);
    }

    [Fact]
    public async Task ContentCache_MatchesPathAndETagAndEvictsLeastRecentlyUsed()
    {
        using var tmp = new TempDir();
        // Three 100-byte files total 300 bytes against a 250-byte limit, so cleanup has to remove
        // one of them.
        var cache = new ContentCache(tmp.Path, 250);
        foreach (var nazwa in new[] { "a.bin", "b.bin", "c.bin" })
        {
            cache.StoreFile(nazwa, "v1", new MemoryStream(new byte[100]));
        }

        // Lookup normalises the leading backslash and the case; a different ETag or an unknown
        // path is a miss.
        Assert.True(cache.TryGetFile(@"\A.BIN", "v1", out var lokalny));
        Assert.Equal(100, new FileInfo(lokalny).Length);
        Assert.False(cache.TryGetFile("a.bin", "v2", out _));
        Assert.False(cache.TryGetFile("d.bin", "v1", out _));

        // Moving the access time of a.bin five minutes ahead makes b.bin the least recently used,
        // so cleanup removes b.bin and leaves 200 bytes.
        File.SetLastAccessTimeUtc(lokalny, DateTime.UtcNow.AddMinutes(5));
        await cache.CleanupAsync();
        Assert.True(cache.TryGetFile("a.bin", "v1", out _));
        Assert.False(cache.TryGetFile("b.bin", "v1", out _));
        Assert.True(cache.TryGetFile("c.bin", "v1", out _));

        cache.Invalidate("c.bin");
        Assert.False(cache.TryGetFile("c.bin", "v1", out _));
    }
}
