/*
 * Keeps drive metadata in two in-memory maps keyed by normalized path: one for whole directory
 * listings and one for single items. Entries carry a UTC timestamp and count as fresh until they
 * are older than Ttl. When memory misses or has expired, lookups fall back to the optional
 * persistent index and report this through fromIndex. Writes and invalidations update memory and
 * the index together, and a removed or moved path also drops its parent's cached listing.
 */
using System.Collections.Concurrent;
using mitaTor.Core.Logging;
using mitaTor.Core.Models;

namespace mitaTor.Core.Cache;

/// <summary>
/// Pamięć podręczna metadanych: plik + katalog (Path → DriveItem).
/// Opcjonalnie wspierana indeksem trwałym (<see cref="PersistentMetadataIndex"/>).
/// </summary>
public sealed class MetadataCache
{
    /// <summary>
    /// Directory listings keyed by normalized path, compared with DrivePathUtil.Comparer so lookups
    /// match the way keys are stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, DirectoryEntry> _directories;
    /// <summary>
    /// Single items; a null Item inside an entry records that the path is known to be absent.
    /// </summary>
    private readonly ConcurrentDictionary<string, ItemEntry> _items;
    private readonly PersistentMetadataIndex? _index;
    private readonly IDriveLogger _log;

    public TimeSpan Ttl { get; }

    public MetadataCache(TimeSpan? ttl = null, IDriveLogger? logger = null, PersistentMetadataIndex? index = null)
    {
        // Defaults to 30 seconds, so an entry stored at time t is still served at t+30s and has
        // expired by t+31s.
        Ttl = ttl ?? TimeSpan.FromSeconds(30);
        _log = logger ?? NullDriveLogger.Instance;
        _index = index;

        _directories = new ConcurrentDictionary<string, DirectoryEntry>(DrivePathUtil.Comparer);
        _items = new ConcurrentDictionary<string, ItemEntry>(DrivePathUtil.Comparer);
    }

    public PersistentMetadataIndex? Index => _index;

    public int DirectoryCount => _directories.Count;

    public int ItemCount => _items.Count;

    public bool TryGetDirectory(string path, out IReadOnlyList<DriveItem> items)
        => TryGetDirectory(path, out items, out _);

    public bool TryGetDirectory(string path, out IReadOnlyList<DriveItem> items, out bool fromIndex)
    {
        var key = DrivePathUtil.Normalize(path);
        fromIndex = false;
        // Expired memory entries are not served; the lookup goes on to the index instead.
        if (_directories.TryGetValue(key, out var entry) && !entry.IsExpired(Ttl))
        {
            items = entry.Items;
            return true;
        }

        if (entry is not null)
        {
            // Removes only if the key still holds this same entry, so a listing stored by another
            // thread in the meantime is kept.
            _directories.TryRemove(new KeyValuePair<string, DirectoryEntry>(key, entry));
        }

        if (_index is not null && _index.TryGetListing(key, out var fromDisk))
        {
            items = fromDisk;
            fromIndex = true;
            return true;
        }

        items = Array.Empty<DriveItem>();
        return false;
    }

    public IReadOnlyList<DriveItem>? GetDirectory(string path)
    {
        return TryGetDirectory(path, out var items) ? items : null;
    }

    public void SetDirectory(string path, IEnumerable<DriveItem> items)
    {
        var key = DrivePathUtil.Normalize(path);
        // Copies the sequence once, so later changes to the caller's collection do not show up in
        // the cache.
        var snapshot = items.ToArray();
        var now = DateTime.UtcNow;

        _directories[key] = new DirectoryEntry(snapshot, now);

        // Each listed child also becomes an item entry with the same timestamp, so TryGetItem can
        // answer without a separate fetch; children without a path are skipped.
        foreach (var item in snapshot)
        {
            if (string.IsNullOrEmpty(item.Path)) continue;
            var itemKey = DrivePathUtil.Normalize(item.Path);
            _items[itemKey] = new ItemEntry(item, now);
        }

        _index?.SetListing(key, snapshot);
    }

    public bool TryGetItem(string path, out DriveItem? item)
        => TryGetItem(path, out item, out _);

    public bool TryGetItem(string path, out DriveItem? item, out bool fromIndex)
    {
        var key = DrivePathUtil.Normalize(path);
        fromIndex = false;
        // A fresh negative entry returns true with a null item and never reaches the index.
        if (_items.TryGetValue(key, out var entry) && !entry.IsExpired(Ttl))
        {
            item = entry.Item;
            return true;
        }

        if (entry is not null)
        {
            _items.TryRemove(new KeyValuePair<string, ItemEntry>(key, entry));
        }

        if (_index is not null && _index.TryGetItem(key, out var fromDisk))
        {
            item = fromDisk;
            fromIndex = true;
            return true;
        }

        item = null;
        return false;
    }

    public void SetItem(DriveItem item)
    {
        // Items without a path have no key and are ignored.
        if (item is null || string.IsNullOrEmpty(item.Path)) return;
        var key = DrivePathUtil.Normalize(item.Path);
        _items[key] = new ItemEntry(item, DateTime.UtcNow);
        _index?.SetItem(item);
    }

    /// <summary>Zapisuje w pamięci stan „brak na serwerze” (negatywny cache).</summary>
    public void SetMissing(string path)
    {
        var key = DrivePathUtil.Normalize(path);
        if (key.Length == 0) return;
        // Stored only in memory, so the absent state is forgotten after Ttl or on restart.
        _items[key] = new ItemEntry(null, DateTime.UtcNow);
    }

    public void Invalidate(string path)
    {
        var key = DrivePathUtil.Normalize(path);
        _items.TryRemove(key, out _);
        _directories.TryRemove(key, out _);

        // Usunięcie listingu katalogu nadrzędnego.
        var parent = DrivePathUtil.GetParent(key);
        _directories.TryRemove(parent, out _);

        if (_index is not null)
        {
            _index.Remove(key);
            _index.MarkStale(parent);
        }
    }

    /// <summary>Unieważnia pamięć oraz indeks dla ścieżki i całego jej poddrzewa.</summary>
    public void InvalidateSubtree(string path)
    {
        var key = DrivePathUtil.Normalize(path);
        // An empty normalized key covers everything, so the whole cache is cleared.
        if (key.Length == 0)
        {
            InvalidateAll();
            return;
        }

        WyczyscPamiecPoddrzewa(key);
        if (_index is not null)
        {
            _index.Remove(key);
            _index.MarkStale(DrivePathUtil.GetParent(key));
        }
    }

    /// <summary>
    /// Walks a snapshot of the keys so entries can be removed during the loop, then drops the
    /// parent listing that names the root.
    /// </summary>
    private void WyczyscPamiecPoddrzewa(string root)
    {
        foreach (var key in _directories.Keys.ToArray())
        {
            if (DrivePathUtil.IsSameOrUnder(key, root))
                _directories.TryRemove(key, out _);
        }

        foreach (var key in _items.Keys.ToArray())
        {
            if (DrivePathUtil.IsSameOrUnder(key, root))
                _items.TryRemove(key, out _);
        }

        // Example: for root "a/b", keys "a/b" and "a/b/c" go above and "a/b"'s parent listing goes
        // here.
        _directories.TryRemove(DrivePathUtil.GetParent(root), out _);
    }

    /// <summary>Tylko katalog (np. po mutacji zawierającej wpisy tego folderu).</summary>
    public void InvalidateDirectory(string path)
    {
        var key = DrivePathUtil.Normalize(path);
        _directories.TryRemove(key, out _);
        // The index keeps the entries but loses the complete mark, so the listing is asked for again.
        _index?.MarkStale(key);
    }

    public void InvalidateAll()
    {
        _directories.Clear();
        _items.Clear();
        _index?.Clear();
        _log.Debug("MetadataCache: wyczyszczono całą pamięć podręczną metadanych.");
    }

    public void ApplyMove(string oldPath, string newPath)
    {
        var oldKey = DrivePathUtil.Normalize(oldPath);
        var newKey = DrivePathUtil.Normalize(newPath);
        // The index moves its entries, while memory for both paths is simply dropped and later
        // refetched.
        _index?.Move(oldKey, newKey);

        // An empty path on either side would make the subtree the whole cache, so everything is
        // cleared.
        if (oldKey.Length == 0 || newKey.Length == 0)
        {
            InvalidateAll();
            return;
        }

        WyczyscPamiecPoddrzewa(oldKey);
        // The destination is cleared too, so nothing cached there before the move outlives it.
        WyczyscPamiecPoddrzewa(newKey);
    }

    /// <summary>Usuwa wygasłe wpisy (maintenance).</summary>
    public int RemoveExpired()
    {
        var removed = 0;
        // Enumerating a ConcurrentDictionary while removing from it is allowed and does not throw.
        foreach (var kvp in _directories)
        {
            // Counts only removals that succeeded, so an entry that another thread replaced is
            // neither removed nor counted.
            if (kvp.Value.IsExpired(Ttl) && _directories.TryRemove(kvp)) removed++;
        }

        foreach (var kvp in _items)
        {
            if (kvp.Value.IsExpired(Ttl) && _items.TryRemove(kvp)) removed++;
        }

        return removed;
    }

    private sealed class DirectoryEntry
    {
        public DirectoryEntry(IReadOnlyList<DriveItem> items, DateTime storedUtc)
        {
            Items = items;
            StoredUtc = storedUtc;
        }

        public IReadOnlyList<DriveItem> Items { get; }
        public DateTime StoredUtc { get; }

        /// <summary>
        /// Uses a strict comparison, so an entry exactly Ttl old is still fresh.
        /// </summary>
        public bool IsExpired(TimeSpan ttl) => DateTime.UtcNow - StoredUtc > ttl;
    }

    private sealed class ItemEntry
    {
        public ItemEntry(DriveItem? item, DateTime storedUtc)
        {
            Item = item;
            StoredUtc = storedUtc;
        }

        /// <summary>Null = zapamiętano, że na serwerze nie ma.</summary>
        public DriveItem? Item { get; }
        public DateTime StoredUtc { get; }

        public bool IsExpired(TimeSpan ttl) => DateTime.UtcNow - StoredUtc > ttl;
    }
}

/// <summary>
/// Passing the pair through ICollection.Remove deletes the entry only when both the key and the
/// stored value match the pair.
/// </summary>
internal static class ConcurrentDictionaryExtensions
{
    /// <summary>Usuwa wpis tylko wtedy, gdy klucz wciąż wskazuje tę samą wartość.</summary>
    public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> map, KeyValuePair<TKey, TValue> pair)
        => ((ICollection<KeyValuePair<TKey, TValue>>)map).Remove(pair);
}
