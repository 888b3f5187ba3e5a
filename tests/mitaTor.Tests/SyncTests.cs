/*
 * Tests SyncEngine and IndexBootstrapper against an in-process server with two accounts. The
 * engine is checked for starting from the current change cursor and applying the other account's
 * changes to MetadataCache and its index while skipping its own. It is also checked for saving the
 * cursor to disk, resuming from it, and reporting a refused token or an unreachable server as
 * states. The bootstrapper is checked for walking every folder across paged listings and recording
 * the cursor taken before the walk. It must also refuse an overlapping run and leave the index
 * marked as needing a walk when a listing fails.
 */
using mitaTor.Core.Cache;
using mitaTor.Core.Models;
using mitaTor.Core.Sync;
using Xunit;

namespace mitaTor.Tests;

public class SyncTests
{
    private static MemoryStream Tresc(string tekst) => new(System.Text.Encoding.UTF8.GetBytes(tekst));

    [Fact]
    public async Task SyncEngine_AppliesOtherAccountsChangesAndResumesFromSavedCursor()
    {
        using var serwer = new TestServer();
        var anna = await serwer.SignedInAsync(TestServer.Anna);
        var piotr = await serwer.SignedInAsync(TestServer.Piotr);
        await piotr.CreateFolderAsync("stary");
        await piotr.UploadSimpleAsync("stary/x.txt", Tresc("x"));

        var index = new PersistentMetadataIndex(serwer.Dir.File("index.json"));
        var cache = new MetadataCache(index: index);
        // The cache is seeded with the second account's folder, so the later move has entries to
        // rewrite.
        cache.SetDirectory("", new[] { new DriveItem { Path = "stary", IsFolder = true } });
        cache.SetDirectory("stary", new[] { new DriveItem { Path = "stary/x.txt", Size = 1 } });
        var opcje = new SyncEngineOptions { CursorFilePath = serwer.Dir.File("cursor.txt") };
        var silnik = new SyncEngine(anna, cache, options: opcje);
        var zastosowane = new List<SyncChangesAppliedEventArgs>();
        silnik.ChangesApplied += (_, e) => zastosowane.Add(e);

        // The two changes made before this first sync do not raise ChangesApplied; the engine only
        // takes the current cursor, 2.
        await silnik.SyncNowAsync();
        Assert.Equal(2, silnik.Cursor);
        Assert.Empty(zastosowane);

        await piotr.MoveAsync("stary", "nowy");
        // The first account's own upload is the second new change, and it is counted as skipped
        // rather than applied.
        await anna.UploadSimpleAsync("wlasny.txt", Tresc("a"));
        await silnik.SyncNowAsync();

        var zmiana = Assert.Single(Assert.Single(zastosowane).Applied);
        Assert.Equal(DriveChangeKind.Moved, zmiana.ChangeType);
        Assert.Equal("stary", zmiana.OldPath);
        Assert.Equal(1, zastosowane[0].SkippedOwn);
        Assert.False(cache.TryGetItem("stary/x.txt", out _));
        // The moved file is reached at its new path through the index, and the old path is gone.
        Assert.True(cache.TryGetItem("nowy/x.txt", out _, out var zIndeksu) && zIndeksu);
        // The saved cursor is 4: the two earlier changes plus the move and the upload.
        Assert.Equal(4, new SyncCursorStore(opcje.CursorFilePath).Load());

        await piotr.DeleteAsync("nowy");
        // A new engine with an empty cache resumes from cursor 4 in the file, so it sees only the
        // delete.
        var wznowiony = new SyncEngine(anna, new MetadataCache(), options: opcje);
        var nowe = new List<DriveChangeEntry>();
        wznowiony.ChangesApplied += (_, e) => nowe.AddRange(e.Applied);
        await wznowiony.SyncNowAsync();
        Assert.Equal(DriveChangeKind.Deleted, Assert.Single(nowe).ChangeType);
        Assert.Equal(SyncState.Idle, wznowiony.State);
    }

    [Fact]
    public async Task SyncEngine_ReportsRefusedTokenAndUnreachableServer()
    {
        // This server is not in a using block because it is disposed midway to make it
        // unreachable.
        var serwer = new TestServer();
        var anna = await serwer.SignedInAsync(TestServer.Anna);
        // This client restores the same session file, so its logout ends the token that the first
        // client still holds.
        var drugi = serwer.NewClient(TestServer.Anna);
        await drugi.RestoreSessionAsync();
        await drugi.LogoutAsync();
        var odrzucony = new SyncEngine(anna, new MetadataCache(), options: new SyncEngineOptions { CursorFilePath = serwer.Dir.File("c1.txt") });
        await odrzucony.SyncNowAsync();
        Assert.Equal(SyncState.Unauthorized, odrzucony.State);

        var piotr = await serwer.SignedInAsync(TestServer.Piotr);
        var offline = new SyncEngine(piotr, new MetadataCache(), options: new SyncEngineOptions { CursorFilePath = serwer.Dir.File("c2.txt") });
        // With the server stopped, the sync cannot connect and reports Offline.
        serwer.Dispose();
        await offline.SyncNowAsync();
        Assert.Equal(SyncState.Offline, offline.State);
    }

    [Fact]
    public async Task IndexBootstrapper_FillsEveryListingAcrossPagesAndRunsOnce()
    {
        // A page size of 2 forces paging: folder a has four entries, b and three files, and needs
        // two pages.
        using var serwer = new TestServer(pageSize: 2);
        var anna = await serwer.SignedInAsync(TestServer.Anna);
        foreach (var folder in new[] { "a", "a/b", "a/b/c" })
        {
            await anna.CreateFolderAsync(folder);
            for (var i = 0; i < 3; i++) await anna.UploadSimpleAsync($"{folder}/p{i}.txt", Tresc("p"));
        }

        // The cursor is read before the walk, and the index must end up with exactly this value.
        var kursor = await anna.GetChangesCursorAsync();
        var index = new PersistentMetadataIndex(serwer.Dir.File("index.json"));
        index.Load(anna.Session!.UserId);
        var obchod = new IndexBootstrapper(anna, index);
        var pierwszy = obchod.RunAsync();
        // A second run started while the first is still in progress returns false, and the first
        // run still succeeds.
        Assert.False(await obchod.RunAsync());
        Assert.True(await pierwszy);

        Assert.True(index.HasBaseline);
        Assert.Equal(kursor, index.Cursor);
        Assert.True(index.TryGetListing("", out var korzen));
        // The root holds only folder a.
        Assert.Single(korzen!);
        Assert.True(index.TryGetListing("a", out var a));
        Assert.Equal(4, a!.Count);
        Assert.True(index.TryGetListing("a/b/c", out var c));
        Assert.Equal(3, c!.Count);

        var wczytany = new PersistentMetadataIndex(serwer.Dir.File("index.json"));
        Assert.True(wczytany.Load(anna.Session.UserId));
        Assert.Equal(kursor, wczytany.Cursor);

        var niepelny = new PersistentMetadataIndex(serwer.Dir.File("index2.json"));
        var zBledem = new IndexBootstrapper(anna, niepelny);
        // Deleting folder a on a progress event makes the walk fail; the run returns false, and
        // PotrzebnyObchod still reports that the index needs a walk.
        zBledem.Progress += (_, _) => Directory.Delete(serwer.DataFile("a"), true);
        Assert.False(await zBledem.RunAsync());
        Assert.True(IndexBootstrapper.PotrzebnyObchod(niepelny));
    }
}
