/*
 * Holds one shared metadata index for the process; Current returns null until Ustaw stores one,
 * and both go through the same lock.
 */
using mitaTor.Core.Cache;

namespace mitaTor.Windows.FileSystem;

public static class MetadataIndexProvider
{
    private static readonly object Sync = new object();
    private static PersistentMetadataIndex? _indeks;

    public static PersistentMetadataIndex? Current
    {
        get
        {
            lock (Sync)
            {
                return _indeks;
            }
        }
    }

    public static void Ustaw(PersistentMetadataIndex indeks)
    {
        lock (Sync)
        {
            _indeks = indeks;
        }
    }
}
