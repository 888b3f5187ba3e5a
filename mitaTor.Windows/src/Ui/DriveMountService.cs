/*
 * Owns at most one mounted drive and its sync engine at a time. MountAsync checks the driver,
 * unmounts any previous drive and mounts on a pool thread. Only after that does it build the
 * caches and sync engine, route applied changes to path invalidation, store both under the lock
 * and start syncing. UnmountAsync takes both out under the lock, stops the engine before disposing
 * the mounter, and detaches the handler first so a requested unmount does not raise MountFaulted.
 */
using mitaTor.Core;
using mitaTor.Core.Api;
using mitaTor.Core.Cache;
using mitaTor.Core.Logging;
using mitaTor.Core.Sync;
using mitaTor.Windows.FileSystem;

namespace mitaTor.Windows.Ui;

/// <summary>
/// Montowanie dysku dla zasobnika: buduje <see cref="MitaTorMounter"/> przez <see cref="LateBinding"/>,
/// montuje poza wątkiem UI i uruchamia <see cref="SyncEngine"/>, którego zmiany unieważniają
/// ścieżki zamontowanego systemu plików.
/// </summary>
internal sealed class DriveMountService : IDisposable
{
    private readonly IDriveLogger _log = FileDriveLogger.Instance;
    private readonly object _gate = new();
    /// <summary>
    /// Both fields are read and swapped only under _gate; the objects themselves are disposed
    /// outside it.
    /// </summary>
    private MitaTorMounter? _mounter;
    private SyncEngine? _silnik;

    /// <summary>Dysk odmontowano bez prośby programu.</summary>
    public event Action<Exception>? MountFaulted;

    public bool IsMounted
    {
        get { lock (_gate) return _mounter?.IsMounted == true; }
    }

    public char? MountedLetter
    {
        get { lock (_gate) return _mounter?.MountedDriveLetter; }
    }

    public async Task MountAsync(IGarvolinApiClient client, AppSettings settings)
    {
        if (!MitaTorMounter.IsDokanDriverInstalled())
        {
            throw new DokanMissingException();
        }

        // Mounting again replaces the current drive instead of adding a second one.
        await UnmountAsync().ConfigureAwait(false);

        var mounter = (MitaTorMounter)LateBinding.Utworz(typeof(MitaTorMounter), new LateBindingContext(settings, client, _log));
        mounter.Unmounted += ObsluzOdmontowanie;
        try
        {
            // Mount runs on the thread pool, off the caller's thread. On failure the mounter is
            // unhooked and disposed before the exception propagates, and nothing is stored in the
            // fields.
            await Task.Run(() => mounter.Mount()).ConfigureAwait(false);
        }
        catch
        {
            mounter.Unmounted -= ObsluzOdmontowanie;
            mounter.Dispose();
            throw;
        }

        var cache = new MetadataCache(logger: _log, index: MetadataIndexProvider.Current);
        var silnik = new SyncEngine(client, cache, new ContentCache(AppPaths.CacheDirectory, settings.CacheLimitBytes, _log), logger: _log);
        silnik.ChangesApplied += (_, e) =>
        {
            foreach (var zmiana in e.Applied)
            {
                // Both the new and the old path of a moved item are passed to InvalidatePath.
                mounter.FileSystem?.InvalidatePath(zmiana.Path);
                if (!string.IsNullOrEmpty(zmiana.OldPath)) mounter.FileSystem?.InvalidatePath(zmiana.OldPath!);
            }
        };
        silnik.StateChanged += (_, e) => TrayApplicationContext.Current?.ReportSyncing(e.State == SyncState.Syncing);

        lock (_gate)
        {
            _mounter = mounter;
            _silnik = silnik;
        }

        // The fields are set before StartAsync, so if starting fails, UnmountAsync can still
        // release the engine and the mounter.
        await silnik.StartAsync().ConfigureAwait(false);
    }

    public async Task UnmountAsync()
    {
        MitaTorMounter? mounter;
        SyncEngine? silnik;
        lock (_gate)
        {
            mounter = _mounter;
            silnik = _silnik;
            _mounter = null;
            _silnik = null;
        }

        if (silnik is not null)
        {
            await silnik.DisposeAsync().ConfigureAwait(false);
        }

        if (mounter is not null)
        {
            mounter.Unmounted -= ObsluzOdmontowanie;
            await Task.Run(mounter.Dispose).ConfigureAwait(false);
        }
    }

    private void ObsluzOdmontowanie(object? sender, EventArgs e)
    {
        _log.Warning("Dysk został odmontowany poza programem.");
        // Cleanup runs in the background; MountFaulted is raised without waiting for it.
        _ = Task.Run(UnmountAsync);
        MountFaulted?.Invoke(new GarvolinMountException("system odmontował dysk."));
    }

    /// <summary>
    /// Blocks the calling thread until unmounting has finished.
    /// </summary>
    public void Dispose() => UnmountAsync().GetAwaiter().GetResult();
}
