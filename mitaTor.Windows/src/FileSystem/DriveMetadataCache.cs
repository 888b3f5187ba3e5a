/*
 * Keeps two in-memory maps keyed by GarvolinPathTools.ToCacheKey: single items and folder
 * listings, each entry with its own expiry. A lookup that found nothing is stored as a null item
 * with the shorter negative TTL. Lookups check memory first and then fall back to an optional
 * PersistentMetadataIndex, reporting through zIndeksu that the hit came from there. Writes go into
 * memory under the lock and then into the index outside it. Invalidation and moves drop the
 * affected entries and parent listings, and PruneIfNeeded bounds both maps once either reaches
 * 4096 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using mitaTor.Core.Cache;
using mitaTor.Core.Contracts;
using mitaTor.Core.Models;

namespace mitaTor.Windows.FileSystem;

/// <summary>
/// Pamięć metadanych: tanie ponowienie tego samego lookupu bez powtarzania zapytania do API.
/// Każdy sukces listowania uzupełnia ten cache, więc następny dostęp do elementów tego folderu
/// nie wymaga kolejnego zapytania.
/// </summary>
internal sealed class DriveMetadataCache
{
    private readonly TimeSpan _itemTtl;
    private readonly TimeSpan _negativeTtl;
    private readonly TimeSpan _listingTtl;
    private readonly PersistentMetadataIndex? _indeks;

    private readonly object _sync = new();
    private readonly Dictionary<string, ItemEntry> _items = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ListingEntry> _listings = new(StringComparer.Ordinal);
    /// <summary>
    /// When either map reaches this size, pruning runs. Any map still above twice this size after
    /// expired entries are removed is cleared.
    /// </summary>
    private const int PruneThreshold = 4096;

    public DriveMetadataCache(TimeSpan itemTtl, TimeSpan negativeTtl, TimeSpan listingTtl,
        PersistentMetadataIndex? indeks = null)
    {
        _itemTtl = itemTtl;
        _negativeTtl = negativeTtl;
        _listingTtl = listingTtl;
        _indeks = indeks;
    }

    public bool TryGetItem(string apiPath, out DriveItem? item) => TryGetItem(apiPath, out item, out _);

    public bool TryGetItem(string apiPath, out DriveItem? item, out bool zIndeksu)
    {
        string key = GarvolinPathTools.ToCacheKey(apiPath);
        zIndeksu = false;
        lock (_sync)
        {
            // Expired entries stay in the map until pruning but are ignored here. A hit may hold a
            // null item, which means the path is cached as absent: the method returns true with
            // item null.
            if (_items.TryGetValue(key, out ItemEntry entry) && entry.ExpiresAt > DateTime.UtcNow)
            {
                item = entry.Item;
                return true;
            }
        }

        // Index hits are not copied into memory, so every such lookup queries the index again.
        if (_indeks is not null && _indeks.TryGetItem(key, out DriveItem? z))
        {
            item = z;
            zIndeksu = true;
            return true;
        }

        item = null;
        return false;
    }

    public void SetItem(string apiPath, DriveItem? item)
    {
        string key = GarvolinPathTools.ToCacheKey(apiPath);
        // A null item is remembered for the negative TTL, and an existing one for the item TTL.
        TimeSpan ttl = item is null ? _negativeTtl : _itemTtl;
        lock (_sync)
        {
            _items[key] = new ItemEntry(item, DateTime.UtcNow + ttl);
            PruneIfNeeded();
        }

        if (_indeks is null)
        {
            return;
        }

        if (item is not null)
        {
            _indeks.SetItem(item);
        }
        else if (_indeks.TryGetItem(key, out _))
        {
            _indeks.Remove(key);
        }
    }

    public bool TryGetListing(string apiPath, out IReadOnlyList<DriveItem> items) =>
        TryGetListing(apiPath, out items, out _);

    public bool TryGetListing(string apiPath, out IReadOnlyList<DriveItem> items, out bool zIndeksu)
    {
        string key = GarvolinPathTools.ToCacheKey(apiPath);
        zIndeksu = false;
        lock (_sync)
        {
            if (_listings.TryGetValue(key, out ListingEntry entry) && entry.ExpiresAt > DateTime.UtcNow)
            {
                items = entry.Items;
                return true;
            }
        }

        if (_indeks is not null && _indeks.TryGetListing(key, out IReadOnlyList<DriveItem>? z))
        {
            items = z;
            zIndeksu = true;
            return true;
        }

        items = Array.Empty<DriveItem>();
        return false;
    }

    public void SetListing(string apiPath, IReadOnlyList<DriveItem> items)
    {
        string key = GarvolinPathTools.ToCacheKey(apiPath);
        DateTime now = DateTime.UtcNow;
        lock (_sync)
        {
            // Each child of the listing is also cached as an item with the item TTL, so a later
            // TryGetItem on a child is answered from memory. Children with an empty Path are
            // skipped.
            _listings[key] = new ListingEntry(items, now + _listingTtl);
            DateTime itemExpiry = now + _itemTtl;
            foreach (DriveItem child in items)
            {
                if (string.IsNullOrEmpty(child.Path))
                {
                    continue;
                }

                _items[GarvolinPathTools.ToCacheKey(child.Path)] = new ItemEntry(child, itemExpiry);
            }

            PruneIfNeeded();
        }

        _indeks?.SetListing(apiPath, items);
    }

    public void InvalidateItem(string apiPath)
    {
        string key = GarvolinPathTools.ToCacheKey(apiPath);
        // The parent's listing contains this item, so it is dropped. The item's own listing is
        // dropped too, in case the path is a folder.
        string parent = GarvolinPathTools.ToCacheKey(GarvolinPathTools.GetParent(apiPath));
        lock (_sync)
        {
            _items.Remove(key);
            _listings.Remove(parent);
            _listings.Remove(key);
        }

        if (_indeks is not null)
        {
            _indeks.Remove(key);
            // In the index the parent is marked stale rather than removed.
            _indeks.MarkStale(parent);
        }
    }

    public void InvalidateSubtree(string apiPathRoot)
    {
        string root = GarvolinPathTools.ToCacheKey(apiPathRoot);
        string parent = GarvolinPathTools.ToCacheKey(GarvolinPathTools.GetParent(apiPathRoot));
        lock (_sync)
        {
            // IsInSubtree on each key removes the root and everything under it from both maps,
            // plus the parent's listing.
            RemoveMatching(_items, root);
            RemoveMatching(_listings, root);
            _listings.Remove(parent);
        }

        if (_indeks is not null)
        {
            _indeks.Remove(root);
            _indeks.MarkStale(parent);
        }
    }

    public void ApplyMove(string apiPathFrom, string apiPathTo)
    {
        // The index is updated first, outside the lock. In memory, both the old and the new
        // subtree are dropped along with both parents' listings, so the next lookup goes to the
        // index or the API.
        _indeks?.Move(GarvolinPathTools.ToCacheKey(apiPathFrom), GarvolinPathTools.ToCacheKey(apiPathTo));
        string from = GarvolinPathTools.ToCacheKey(apiPathFrom);
        string to = GarvolinPathTools.ToCacheKey(apiPathTo);
        lock (_sync)
        {
            RemoveMatching(_items, from);
            RemoveMatching(_listings, from);
            RemoveMatching(_items, to);
            RemoveMatching(_listings, to);
            _listings.Remove(GarvolinPathTools.ToCacheKey(GarvolinPathTools.GetParent(apiPathFrom)));
            _listings.Remove(GarvolinPathTools.ToCacheKey(GarvolinPathTools.GetParent(apiPathTo)));
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            // The persistent index is left untouched.
            _items.Clear();
            _listings.Clear();
        }
    }

    private static void RemoveMatching<TValue>(Dictionary<string, TValue> map, string root)
    {
        List<string>? remove = null;
        foreach (string key in map.Keys)
        {
            if (GarvolinPathTools.IsInSubtree(key, root))
            {
                (remove ??= new List<string>()).Add(key);
            }
        }

        if (remove is null)
        {
            return;
        }

        foreach (string key in remove)
        {
            map.Remove(key);
        }
    }

    private void PruneIfNeeded()
    {
        if (_items.Count < PruneThreshold && _listings.Count < PruneThreshold)
        {
            return;
        }

        // Expired entries are removed from both maps first. For example, 5000 items with 1000
        // expired leave 4000. Only a map still above 8192 entries is then cleared whole.
        DateTime now = DateTime.UtcNow;
        foreach (string key in _items.Where(p => p.Value.ExpiresAt <= now).Select(p => p.Key).ToList())
        {
            _items.Remove(key);
        }

        foreach (string key in _listings.Where(p => p.Value.ExpiresAt <= now).Select(p => p.Key).ToList())
        {
            _listings.Remove(key);
        }

        if (_items.Count > PruneThreshold * 2)
        {
            _items.Clear();
        }

        if (_listings.Count > PruneThreshold * 2)
        {
            _listings.Clear();
        }
    }

    private readonly record struct ItemEntry(DriveItem? Item, DateTime ExpiresAt);

    private readonly record struct ListingEntry(IReadOnlyList<DriveItem> Items, DateTime ExpiresAt);
}
