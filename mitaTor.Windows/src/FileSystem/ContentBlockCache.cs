/*
 * Serves reads of a file by splitting them into fixed-size blocks keyed by the converted path and
 * the block index, and fetches each missing block once through a caller-supplied delegate whose
 * task every concurrent reader of that block shares. ReadAsync walks the requested range block by
 * block through GetBlockAsync, then starts a background fetch of the block after the last byte
 * read. FetchAsync records a finished block's size and evicts the least recently used finished
 * blocks while the total is over the limit. A failed fetch drops its slot so a later read tries
 * again. One lock object guards the dictionary, the byte total and the tick counter.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Buffers;

namespace mitaTor.Windows.FileSystem;

/// <summary>
/// Cache blokowy zawartości pliku. Pozwala odczytom nie generować osobnego zapytania na każdy
/// fragment, a jednocześnie ogranicza zajętość pamięci przez LRU. Tylko do odczytu.
/// </summary>
internal sealed class ContentBlockCache
{
    private readonly int _blockSize;

    /// <summary>
    /// Limit pamięci zajmowanej przez bloki (co najmniej cztery bloki).
    /// </summary>
    private readonly long _maxBytes;
    private readonly object _sync = new();
    private readonly Dictionary<BlockKey, Slot> _slots = new();
    /// <summary>
    /// Sum of Bytes over the slots in _slots; a pending slot counts as zero until its fetch
    /// finishes.
    /// </summary>
    private long _bytes;
    /// <summary>
    /// Counter stamped into Slot.LastUse on every lookup; a lower value means less recently used
    /// when choosing what to evict.
    /// </summary>
    private long _tick;

    public ContentBlockCache(int blockSize, long maxBytes)
    {
        // Blocks are at least 64 KiB, so a blockSize of 4096 becomes 65536.
        _blockSize = Math.Max(64 * 1024, blockSize);
        // The limit is at least four blocks: with 64 KiB blocks, a maxBytes of 100000 becomes
        // 262144. The 4L keeps the multiplication in long.
        _maxBytes = Math.Max(_blockSize * 4L, maxBytes);
    }

    public int BlockSize => _blockSize;
    /// <summary>
    /// Odczytuje dane pliku od podanego przesunięcia do bufora, korzystając z cache bloków.
    /// </summary>
    /// <param name="apiPath">Ścieżka zasobu w API</param>
    /// <param name="fileLength">Długość pliku</param>
    /// <param name="offset">Przesunięcie w pliku</param>
    public async Task<int> ReadAsync(
        string apiPath,
        long fileLength,
        long offset,
        byte[] destination,
        int destinationOffset,
        int count,
        Func<long, long, CancellationToken, Task<byte[]>> fetch,
        CancellationToken ct)
    {
        // A negative offset, an empty count or an offset at or past the end returns 0 without
        // fetching anything.
        if (offset < 0 || count <= 0 || offset >= fileLength)
        {
            return 0;
        }

        // The count is clamped to the request, to the bytes left in the file and to the room in
        // destination. For example, fileLength 100, offset 90, count 50 and 30 free bytes give 10.
        int available = (int)Math.Min(count, Math.Min(fileLength - offset, destination.Length - destinationOffset));
        if (available <= 0)
        {
            return 0;
        }

        string key = GarvolinPathTools.ToCacheKey(apiPath);
        int total = 0;
        long position = offset;
        int remaining = available;
        while (remaining > 0)
        {
            // With 65536-byte blocks, position 70000 gives blockIndex 1 and inBlock 4464.
            long blockIndex = position / _blockSize;
            int inBlock = (int)(position % _blockSize);
            byte[] block = await GetBlockAsync(key, blockIndex, fileLength, fetch, ct).ConfigureAwait(false);
            int fromBlock = block.Length - inBlock;
            // If the fetched block has no bytes at inBlock, the loop stops and returns only what
            // was copied so far.
            if (fromBlock <= 0)
            {
                break;
            }

            int copy = Math.Min(fromBlock, remaining);
            Buffer.BlockCopy(block, inBlock, destination, destinationOffset + total, copy);
            total += copy;
            position += copy;
            remaining -= copy;
        }

        // Position now points just past the copied range. When that lies inside a block that is
        // still cached, the prefetch returns without fetching.
        PrefetchNextBlock(key, position, fileLength, fetch);
        return total;
    }

    /// <param name="apiPath">Ścieżka zasobu w API</param>
    public void Invalidate(string apiPath)
    {
        string key = GarvolinPathTools.ToCacheKey(apiPath);
        lock (_sync)
        {
            // Pending blocks of the file are dropped as well. Their fetch then finds its slot gone
            // and does not add to _bytes.
            RemoveWhere(blockKey => string.Equals(blockKey.Path, key, StringComparison.Ordinal));
        }
    }

    public void InvalidateSubtree(string apiPathRoot)
    {
        string key = GarvolinPathTools.ToCacheKey(apiPathRoot);
        lock (_sync)
        {
            RemoveWhere(blockKey => GarvolinPathTools.IsInSubtree(blockKey.Path, key));
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _slots.Clear();
            _bytes = 0;
        }
    }

    private Task<byte[]> GetBlockAsync(
        string key,
        long blockIndex,
        long fileLength,
        Func<long, long, CancellationToken, Task<byte[]>> fetch,
        CancellationToken ct)
    {
        BlockKey blockKey = new(key, blockIndex);
        Task<byte[]> task;
        lock (_sync)
        {
            if (_slots.TryGetValue(blockKey, out Slot? existing))
            {
                existing.LastUse = ++_tick;
                task = existing.Task;
            }
            else
            {
                long blockOffset = blockIndex * _blockSize;
                long blockLength = Math.Min(_blockSize, fileLength - blockOffset);
                Slot slot = new() { LastUse = ++_tick };
                // The slot is stored under the lock before the fetch starts, so a second caller
                // for the same block finds it and shares the same task.
                _slots[blockKey] = slot;
                slot.Task = FetchAsync(blockKey, slot, blockOffset, blockLength, fetch);
                task = slot.Task;
            }
        }

        // The caller's token only cancels that caller's wait. The shared fetch runs with
        // CancellationToken.None, so other readers still get the block.
        return ct.CanBeCanceled ? task.WaitAsync(ct) : task;
    }

    /// <summary>
    /// Pobiera bajty bloku asynchronicznie przez przekazany delegat.
    /// </summary>
    /// <param name="blockKey">Klucz blokowy.</param>
    /// <param name="slot">Gniazdo (slot).</param>
    /// <param name="blockOffset">Offset bloku.</param>
    /// <param name="blockLength">Długość bloku.</param>
    /// <param name="fetch">Delegat pobierający zakres bajtów.</param>
    private async Task<byte[]> FetchAsync(BlockKey blockKey, Slot slot, long blockOffset, long blockLength,
        Func<long, long, CancellationToken, Task<byte[]>> fetch)
    {
        // Yielding hands the task back to GetBlockAsync before the delegate runs, so fetch never
        // runs while _sync is held and slot.Task is set first.
        await Task.Yield();
        try
        {
            byte[] bytes = await fetch(blockOffset, blockLength, CancellationToken.None).ConfigureAwait(false);
            lock (_sync)
            {
                // Bytes are counted only if this exact slot is still registered; after Invalidate
                // or Clear the bytes go to the caller uncached.
                if (_slots.TryGetValue(blockKey, out Slot? current) && ReferenceEquals(current, slot))
                {
                    slot.Bytes = bytes.Length;
                    _bytes += bytes.Length;
                    // Eviction may remove this very slot if it is the oldest; the caller still
                    // receives the bytes.
                    EvictIfNeeded();
                }
            }

            return bytes;
        }
        catch
        {
            lock (_sync)
            {
                if (_slots.TryGetValue(blockKey, out Slot? current) && ReferenceEquals(current, slot))
                {
                    // Removing the failed slot lets the next read for this block start a new fetch
                    // instead of reusing the faulted task.
                    _slots.Remove(blockKey);
                    _bytes -= slot.Bytes;
                }
            }

            throw;
        }
    }

    private void PrefetchNextBlock(string key, long position, long fileLength,
        Func<long, long, CancellationToken, Task<byte[]>> fetch)
    {
        if (position >= fileLength)
        {
            return;
        }

        long nextIndex = position / _blockSize;
        BlockKey nextKey = new(key, nextIndex);
        lock (_sync)
        {
            // Checking here, rather than calling GetBlockAsync, keeps a cached block's LastUse
            // unchanged, so prefetching does not make it look recently used.
            if (_slots.ContainsKey(nextKey))
            {
                return;
            }
        }

        try
        {
            // The continuation reads the exception of a failed prefetch so it is observed; nothing
            // awaits the result.
            _ = GetBlockAsync(key, nextIndex, fileLength, fetch, CancellationToken.None)
                .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
        catch
        {
        }
    }

    private void EvictIfNeeded()
    {
        // Each pass scans every slot for the finished one with the smallest LastUse. Pending slots
        // (Bytes 0) are skipped, so if only pending ones remain the loop stops even while over the
        // limit.
        while (_bytes > _maxBytes)
        {
            BlockKey victim = default;
            Slot? victimSlot = null;
            foreach (KeyValuePair<BlockKey, Slot> entry in _slots)
            {
                if (entry.Value.Bytes == 0)
                {
                    continue;
                }

                if (victimSlot is null || entry.Value.LastUse < victimSlot.LastUse)
                {
                    victimSlot = entry.Value;
                    victim = entry.Key;
                }
            }

            if (victimSlot is null)
            {
                return;
            }

            _slots.Remove(victim);
            _bytes -= victimSlot.Bytes;
        }
    }

    private void RemoveWhere(Func<BlockKey, bool> predicate)
    {
        // Keys are gathered first because the dictionary cannot be changed while it is being
        // enumerated.
        List<BlockKey>? remove = null;
        foreach (KeyValuePair<BlockKey, Slot> entry in _slots)
        {
            if (predicate(entry.Key))
            {
                (remove ??= new List<BlockKey>()).Add(entry.Key);
            }
        }

        if (remove is null)
        {
            return;
        }

        foreach (BlockKey blockKey in remove)
        {
            if (_slots.Remove(blockKey, out Slot? slot))
            {
                _bytes -= slot.Bytes;
            }
        }
    }

    private readonly record struct BlockKey(string Path, long Index);

    private sealed class Slot
    {
        public Task<byte[]>? Task;
        public long LastUse;
        public int Bytes;
    }
}
