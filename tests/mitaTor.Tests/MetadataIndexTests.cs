/*
 * Tests PersistentMetadataIndex and MetadataCache on their own, without a server. The index is
 * checked for saving and loading against the account and the stored format, for pruning when a
 * folder is listed again, and for moving whole subtrees. The cache is checked for expiry with
 * fallback to the index, path normalisation, missing-item entries, and invalidation and moves that
 * reach both memory and the index. Plik and Folder build minimal items whose name is the last path
 * segment.
 */
using mitaTor.Core.Cache;
using mitaTor.Core.Models;
using Xunit;

namespace mitaTor.Tests;

public class MetadataIndexTests
{
    private static DriveItem Plik(string path) => new() { Path = path, Name = DrivePathUtil.GetName(path), Size = 1, ETag = "e" };

    private static DriveItem Folder(string path) => new() { Path = path, Name = DrivePathUtil.GetName(path), IsFolder = true };

    [Fact]
    public void Index_IsLoadedOnlyForTheSameAccountAndFormat()
    {
        using var tmp = new TempDir();
        var plik = tmp.File("index.json");
        // Load sets the account that the saved file is tied to; its result is not checked here
        // because the file does not exist yet.
        var index = new PersistentMetadataIndex(plik);
        index.Load("Konto-A");
        index.SetListing("", new[] { Folder("Docs"), Plik("a.txt") });
        index.Cursor = 42;
        Assert.True(index.Save());

        var ponownie = new PersistentMetadataIndex(plik);
        // The account is matched case-insensitively: it was saved as Konto-A and loads as konto-a.
        Assert.True(ponownie.Load("konto-a"));
        Assert.True(ponownie.HasBaseline);
        Assert.Equal(42, ponownie.Cursor);
        // Item lookup ignores case as well, so Docs is found as DOCS.
        Assert.True(ponownie.TryGetItem("DOCS", out var docs));
        Assert.True(docs!.IsFolder);
        // A freshly loaded index is not dirty, so it has nothing new to save.
        Assert.False(ponownie.IsDirty);

        // Loading for a different account fails and empties the index instead of mixing two
        // accounts' data.
        Assert.False(ponownie.Load("konto-b"));
        Assert.Equal(0, ponownie.ItemCount);

        // Changing the stored format version from 1 to 2 makes Load reject the file, which again
        // leaves an empty index.
        File.WriteAllText(plik, File.ReadAllText(plik).Replace("\"Wersja\":1", "\"Wersja\":2"));
        Assert.False(ponownie.Load("konto-a"));
        Assert.Equal(0, ponownie.ItemCount);

        // Unparseable JSON is rejected the same way and also clears the baseline.
        File.WriteAllText(plik, "{ to nie jest json");
        Assert.False(ponownie.Load("konto-a"));
        Assert.Equal(0, ponownie.ItemCount);
        Assert.False(ponownie.HasBaseline);
    }

    [Fact]
    public void SetListing_DropsMissingChildrenWithTheirSubtrees()
    {
        var index = new PersistentMetadataIndex(Path.Combine(Path.GetTempPath(), "nieuzywany.json"));
        index.SetListing("", new[] { Folder("stary"), Plik("zostaje.txt") });
        index.SetListing("stary", new[] { Plik("stary/x.txt") });
        // Listing the root again without stary removes stary, its listing and its child;
        // inny/gleboko.txt is not a direct child of the root and is not stored.
        index.SetListing("", new[] { Plik("zostaje.txt"), Plik("inny/gleboko.txt") });

        Assert.False(index.TryGetItem("stary", out _));
        Assert.False(index.TryGetItem("stary/x.txt", out _));
        Assert.False(index.TryGetListing("stary", out _));
        Assert.False(index.TryGetItem("inny/gleboko.txt", out _));
        Assert.True(index.TryGetListing("", out var korzen));
        Assert.Equal("zostaje.txt", Assert.Single(korzen!).Path);
    }

    [Fact]
    public void Move_CarriesSubtreeAndCompleteMarks()
    {
        var index = new PersistentMetadataIndex(Path.Combine(Path.GetTempPath(), "nieuzywany.json"));
        index.SetListing("", new[] { Folder("A") });
        index.SetListing("A", new[] { Folder("A/B"), Plik("A/c.txt") });
        index.SetListing("A/B", new[] { Plik("A/B/d.txt") });

        // The source path is matched ignoring case. Descendants get the new prefix but keep their
        // own name casing, as the path of d.txt shows.
        index.Move("a", "Nowy/Z");

        Assert.False(index.TryGetItem("A/c.txt", out _));
        Assert.True(index.TryGetItem("nowy/z/b/d.txt", out var d));
        Assert.Equal("Nowy/Z/B/d.txt", d!.Path);
        // Complete listings move with the subtree: Nowy/Z lists B and c.txt, and Nowy/Z/B lists
        // d.txt.
        Assert.True(index.TryGetListing("Nowy/Z/B", out var b));
        Assert.Single(b!);
        Assert.True(index.TryGetListing("Nowy/Z", out var z));
        Assert.Equal(2, z!.Count);
        Assert.True(index.TryGetListing("", out var korzen));
        // The root listing stays complete but is now empty, because A has left it and Nowy is not
        // added to it.
        Assert.Empty(korzen!);
    }

    [Fact]
    public async Task MetadataCache_ServesFreshEntriesThenFallsBackToIndex()
    {
        var index = new PersistentMetadataIndex(Path.Combine(Path.GetTempPath(), "nieuzywany.json"));
        // Entries in memory live for 200 ms; once they expire, the index serves as the fallback.
        var cache = new MetadataCache(TimeSpan.FromMilliseconds(200), index: index);
        cache.SetDirectory("a", new[] { Plik("a/b") });

        // Backslashes, case and leading or trailing slashes are normalised, so both A\B and /a/b/
        // find a/b in memory.
        Assert.True(cache.TryGetItem(@"A\B", out var item, out var zIndeksu));
        Assert.False(zIndeksu);
        Assert.Equal("a/b", item!.Path);
        Assert.True(cache.TryGetItem("/a/b/", out _, out zIndeksu));
        Assert.False(zIndeksu);

        // 400 ms is twice the lifetime, so the listing held in memory has expired.
        await Task.Delay(400);
        Assert.True(cache.TryGetDirectory("A", out var lista, out zIndeksu));
        // The listing now comes from the index, and a DirectoryCount of 0 shows it was not copied
        // back into memory.
        Assert.True(zIndeksu);
        Assert.Single(lista);
        Assert.Equal(0, cache.DirectoryCount);

        // A missing mark counts as a cached answer: TryGetItem succeeds with a null item instead
        // of reporting a miss.
        cache.SetMissing("brak");
        Assert.True(cache.TryGetItem("BRAK", out var brak));
        Assert.Null(brak);
    }

    [Fact]
    public void MetadataCache_InvalidationAndMoveReachMemoryAndIndex()
    {
        var index = new PersistentMetadataIndex(Path.Combine(Path.GetTempPath(), "nieuzywany.json"));
        var cache = new MetadataCache(index: index);
        cache.SetDirectory("", new[] { Folder("a"), Folder("q") });
        cache.SetDirectory("a", new[] { Folder("a/b"), Plik("a/plik.txt") });
        cache.SetDirectory("a/b", new[] { Plik("a/b/c.txt") });

        // Invalidating a file also drops its parent listing a, but not the sibling listing a/b.
        cache.Invalidate("a/plik.txt");
        Assert.False(cache.TryGetItem("a/plik.txt", out _));
        Assert.False(cache.TryGetDirectory("a", out _));
        Assert.True(cache.TryGetDirectory("a/b", out _));
        cache.InvalidateDirectory("a/b");
        Assert.False(cache.TryGetDirectory("a/b", out _));

        // The moved item is found at its new path through the index, with its Path rewritten to
        // match.
        cache.ApplyMove("a/b", "q/b");
        Assert.False(cache.TryGetItem("a/b/c.txt", out _));
        Assert.True(cache.TryGetItem("q/b/c.txt", out var przeniesiony, out var zIndeksu));
        Assert.True(zIndeksu);
        Assert.Equal("q/b/c.txt", przeniesiony!.Path);

        // Invalidating a subtree, even when its path is given in different case, drops everything
        // under q together with the parent listing; the item a outside the subtree remains.
        cache.InvalidateSubtree("Q");
        Assert.False(cache.TryGetItem("q/b/c.txt", out _));
        Assert.False(cache.TryGetDirectory("q/b", out _));
        Assert.False(cache.TryGetDirectory("", out _));
        Assert.True(cache.TryGetItem("a", out _));
    }
}
