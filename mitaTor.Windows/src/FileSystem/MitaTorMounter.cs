using System.IO;
using mitaTor.Core.Api;
using mitaTor.Core.Cache;
using mitaTor.Core.Logging;
using DokanNet;

namespace mitaTor.Windows.FileSystem;

/// <summary>
/// Montowanie i odmontowywanie wirtualnego dysku mitaTor. Łączy <see cref="GarvolinFileSystem"/> (Dokan.NET) ze wskazaną literą dysku.
/// </summary>
public sealed class MitaTorMounter : IDisposable
{
    private readonly IGarvolinApiClient _api;
    private readonly MitaTorOptions _options;
    private readonly IDriveLogger _logger;
    // Wspólny bufor dyskowy z procesu aplikacji. Nullowy = GarvolinFileSystem tworzy własny.
    private readonly ContentCache? _diskCache;
    private readonly object _sync = new();

    private Dokan? _dokan;
    private DokanInstance? _instance;
    private GarvolinFileSystem? _fileSystem;
    private bool _disposed;

    public MitaTorMounter(IGarvolinApiClient api, MitaTorOptions? options = null, IDriveLogger? logger = null, ContentCache? diskCache = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _options = options ?? new MitaTorOptions();
        _logger = logger ?? NullDriveLogger.Instance;
        _diskCache = diskCache;
    }

    /// <summary>Delegat do logowania komunikatów montowania, ustawiany po konstrukcji.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Zgłaszane po zakończonym montowaniu; parametr to punkt montowania przekazany przez system plików.</summary>
    public event EventHandler<string?>? Mounted;

    /// <summary>Zgłaszane po odmontowaniu.</summary>
    public event EventHandler? Unmounted;

    /// <summary>Czy dysk garvoLin jest zamontowany.</summary>
    public bool IsMounted
    {
        get
        {
            lock (_sync)
            {
                // Mounted means a Dokan instance exists and has not been disposed yet; a disposed
                // leftover instance counts as unmounted, so a new Mount is allowed.
                return _instance is not null && !_instance.IsDisposed;
            }
        }
    }

    /// <summary>Litera, pod którą zamontowano dysk; <c>null</c>, gdy nie jest zamontowany.</summary>
    public char? MountedDriveLetter { get; private set; }

    /// <summary>Ostatnio utworzony system plików.</summary>
    public GarvolinFileSystem? FileSystem
    {
        get
        {
            lock (_sync)
            {
                return _fileSystem;
            }
        }
    }

    /// <summary>Sprawdza, czy sterownik Dokan (wersja 2.x) jest zainstalowany. Sam, bez montowania.</summary>
    public static bool IsDokanDriverInstalled()
    {
        try
        {
            // Instalator Dokan kopiuje dokan2.dll do katalogu System32, a sterownik dokan2.sys do System32\drivers;
            // obecność któregokolwiek z nich traktujemy jako znak instalacji.
            string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (File.Exists(Path.Combine(systemDir, "dokan2.dll")) ||
                File.Exists(Path.Combine(systemDir, "drivers", "dokan2.sys")))
            {
                return true;
            }
        }
        catch
        {
            // ignorowane — brak możliwości sprawdzenia środowiska traktujemy jako niezainstalowane
        }

        return false;
    }

    /// <summary>Sprawdza, czy wskazana litera dysku jest wolna (nie mapowana na żaden wolumen).</summary>
    public static bool IsDriveLetterFree(char letter)
    {
        // Callers may pass lower case; drive names from DriveInfo are compared on their first
        // character, so 'e' and "E:\" match.
        char upper = char.ToUpperInvariant(letter);
        try
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // A drive with an empty name is skipped rather than treated as taken.
                if (drive.Name.Length > 0 && char.ToUpperInvariant(drive.Name[0]) == upper)
                {
                    return false;
                }
            }
        }
        catch
        {
            // Niemożność wyliczenia dysków nie blokuje montowania
        }

        return true;
    }

    /// <summary>
    /// Szuka wolnej litery dysku, zaczynając od preferowanej; <c>null</c>, gdy żadna litera od D do Z nie jest wolna.
    /// </summary>
    public static char? FindFreeDriveLetter(char preferred = 'E')
    {
        char start = char.ToUpperInvariant(preferred);
        // Letters outside D..Z, including A..C and non-letters, fall back to E. Mount itself still
        // accepts A..C when given explicitly.
        if (start < 'D' || start > 'Z')
        {
            start = 'E';
        }

        // Najpierw od preferowanej litery do Z, potem od D do preferowanej.
        for (char candidate = start; candidate <= 'Z'; candidate++)
        {
            if (IsDriveLetterFree(candidate))
            {
                return candidate;
            }
        }

        // Wrap-around pass: with preferred 'G', the order is G..Z, then D, E, F. The letter in use
        // at start was already checked in the first loop, so the bound is strictly below start.
        for (char candidate = 'D'; candidate < start; candidate++)
        {
            if (IsDriveLetterFree(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Montuje dysk garvoLin pod wskazaną literą (albo pod tą z ustawień, gdy argument nie jest podany).
    /// Wyjątek — <see cref="GarvolinMountException"/> — gdy montowanie się nie powiedzie.
    /// </summary>
    public void Mount(char? driveLetter = null)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_instance is not null && !_instance.IsDisposed)
            {
                throw new GarvolinMountException("Dysk garvoLin jest już zamontowany.");
            }

            // A null argument falls back to the configured letter, and the check below runs on its
            // upper-case form.
            char letter = char.ToUpperInvariant(driveLetter ?? _options.DriveLetter);
            if (letter is < 'A' or > 'Z')
            {
                throw new GarvolinMountException($"Nieprawidłowa litera dysku: '{letter}'.");
            }

            // The driver and free-letter checks run before any Dokan object is created, so these
            // failures need no cleanup.
            if (!IsDokanDriverInstalled())
            {
                throw new GarvolinMountException(
                    "Nie znaleziono sterownika Dokan — nie jest zainstalowany." + Environment.NewLine + Environment.NewLine +
                    "garvoLin potrzebuje go, żeby pokazać chmurę jako dysk w Eksploratorze. Pobierz i zainstaluj Dokan w wersji 2.x ze strony " +
                    "https://github.com/dokan-dev/dokany/releases, a następnie uruchom ponownie komputer.");
            }

            if (!IsDriveLetterFree(letter))
            {
                throw new GarvolinMountException($"Litera dysku {letter}: jest już zajęta. Wybierz w ustawieniach inną literę.");
            }

            // Dokan expects a root path such as "E:\", not a bare letter.
            string mountPoint = $"{letter}:\\";
            GarvolinFileSystem? fileSystem = null;
            Dokan? dokan = null;
            try
            {
                // The cache helper may return null, and the file system then creates its own
                // cache. The log delegate is copied now, so a later change to Log does not reach
                // this file system.
                fileSystem = new GarvolinFileSystem(_api, _options, _logger, BezpiecznyBuforDyskowy(letter)) { Log = Log };
                // Handlers are attached before Build so the mount notification raised during Build
                // is not missed.
                fileSystem.VolumeMounted += OnVolumeMounted;
                fileSystem.VolumeUnmounted += OnVolumeUnmounted;

                dokan = new Dokan(new DokanNet.Logging.NullLogger());
                DokanInstanceBuilder builder = new DokanInstanceBuilder(dokan)
                    .ConfigureOptions(o =>
                    {
                        o.MountPoint = mountPoint;
                        o.Options = _options.DebugMode
                            ? DokanOptions.DebugMode | DokanOptions.StderrOutput
                            : default;
                        o.TimeOut = _options.DokanTimeout;
                    });

                // Fields are assigned only after Build succeeds, so a failed mount leaves no
                // half-set state visible through IsMounted or FileSystem.
                _instance = builder.Build(fileSystem);
                _dokan = dokan;
                _fileSystem = fileSystem;
                MountedDriveLetter = letter;

                Write($"Montowanie dysku garvoLin pod {mountPoint}");
            }
            catch (Exception ex)
            {
                // Sprzątanie po nieudanym montowaniu
                try { _instance?.Dispose(); } catch { }
                // Each dispose is guarded so that a failure in cleanup cannot hide the original
                // exception rethrown below.
                try { dokan?.Dispose(); } catch { }
                fileSystem?.Dispose();
                _instance = null;
                _dokan = null;
                _fileSystem = null;
                MountedDriveLetter = null;

                // Every failure leaves Mount as an GarvolinMountException, with the original
                // exception kept as inner.
                throw TranslateMountException(ex, letter);
            }
        }
    }

    /// <summary>
    /// Odmontowuje dysk garvoLin: zwalnia instancję Dokan, w razie potrzeby odmontowuje literę awaryjnie,
    /// a potem zwalnia sterownik i system plików.
    /// </summary>
    public void Unmount()
    {
        DokanInstance? instance;
        Dokan? dokan;
        GarvolinFileSystem? fileSystem;
        char? letter;

        // Fields are taken and cleared under the lock, but the slow teardown runs outside it. A
        // second Unmount, or a Mount on another thread, then sees a clean state at once and does
        // not wait on Dokan.
        lock (_sync)
        {
            instance = _instance;
            dokan = _dokan;
            fileSystem = _fileSystem;
            letter = MountedDriveLetter;
            _instance = null;
            _dokan = null;
            _fileSystem = null;
            MountedDriveLetter = null;
        }

        // There is nothing to tear down when nothing was mounted, so repeated Unmount calls are
        // harmless.
        if (instance is null && dokan is null)
        {
            return;
        }

        // Handlers are detached first so Unmounted is not raised from a file system that is being
        // torn down.
        if (fileSystem is not null)
        {
            fileSystem.VolumeMounted -= OnVolumeMounted;
            fileSystem.VolumeUnmounted -= OnVolumeUnmounted;
        }

        try
        {
            instance?.Dispose();
        }
        catch (Exception ex)
        {
            Write("Błąd przy odmontowywaniu: " + ex.Message);
        }

        // If the letter still appears among drives after the instance is released, Dokan is asked
        // to unmount it by letter. When drive enumeration fails, the letter reads as free and this
        // step is skipped.
        if (letter.HasValue && !IsDriveLetterFree(letter.Value))
        {
            // odmontowanie awaryjne: litera nadal jest zajęta po zwolnieniu instancji
            try
            {
                dokan?.Unmount(letter.Value);
            }
            catch (Exception ex)
            {
                Write($"Awaryjne odmontowanie {letter}: nie powiodło się: {ex.Message}");
            }
        }

        try
        {
            // The Dokan object is released only after the emergency unmount, which uses it.
            dokan?.Dispose();
        }
        catch (Exception ex)
        {
            Write("Błąd przy zwalnianiu sterownika: " + ex.Message);
        }

        // The file system is disposed last, after Dokan can no longer call into it.
        fileSystem?.Dispose();
        Write("Dysk garvoLin został odmontowany.");
    }

    private ContentCache? BezpiecznyBuforDyskowy(char letter)
    {
        // Bufor położony na montowanym dysku zastępowany jest buforem w domyślnym miejscu.
        ContentCache? buffer = _diskCache;
        if (buffer is null)
        {
            // Null tells GarvolinFileSystem to create its own cache.
            return null;
        }

        try
        {
            string? root = buffer.RootPath;
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            string fullRoot = Path.GetFullPath(root);
            // For example, a root of "e:\cache" with letter 'E' would put the cache inside the
            // drive being mounted.
            if (fullRoot.Length >= 2 && fullRoot[1] == ':' && char.ToUpperInvariant(fullRoot[0]) == letter)
            {
                Write($"Bufor dyskowy wskazywał montowany dysk ({root}) — przenoszę go w domyślne miejsce.");
                // A null root means the default location. The size limit of the shared cache is
                // kept.
                return new ContentCache(null, buffer.MaxBytes, _logger);
            }

            return buffer;
        }
        catch (Exception ex)
        {
            Write("Nie udało się sprawdzić bufora dyskowego, pomijam go: " + ex.Message);
            return null;
        }
    }

    private void Write(string message)
    {
        try
        {
            // Logging must never throw into mount or unmount paths, so every failure here is
            // swallowed.
            Log?.Invoke(message);
            _logger.Log(DriveLogLevel.Info, message, null);
        }
        catch
        {
        }
    }

    private void OnVolumeMounted(object? sender, string mountPoint)
    {
        Mounted?.Invoke(this, mountPoint);
    }

    private void OnVolumeUnmounted(object? sender, EventArgs e)
    {
        Unmounted?.Invoke(this, EventArgs.Empty);
    }

    private static GarvolinMountException TranslateMountException(Exception ex, char letter)
    {
        // Messages already written for the user pass through unchanged instead of being wrapped
        // again.
        if (ex is GarvolinMountException already)
        {
            return already;
        }

        // These exceptions arise when the native Dokan library is missing or does not match, so
        // they are reported as a missing driver.
        if (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return new GarvolinMountException(
                "Nie znaleziono sterownika Dokan w wersji 2.x." + Environment.NewLine + Environment.NewLine +
                "Zainstaluj Dokan ze strony https://github.com/dokan-dev/dokany/releases i uruchom ponownie komputer.",
                ex);
        }

        if (ex is DokanException dokanEx)
        {
            string details = dokanEx.ErrorStatus switch
            {
                DokanStatus.VersionError =>
                    "Zainstalowany sterownik Dokan ma nieobsługiwaną wersję. Wymagany jest Dokan 2.x.",
                DokanStatus.MountPointError =>
                    $"Punkt montowania {letter}:\\ jest nieprawidłowy.",
                DokanStatus.MountError =>
                    $"Nie udało się zamontować dysku pod literą {letter}:.",
                DokanStatus.StartError =>
                    "Nie udało się uruchomić systemu plików. Sprawdź, czy usługa Dokan działa.",
                DokanStatus.DriverInstallError =>
                    "Nie udało się uruchomić sterownika Dokan. Zainstaluj go ponownie i zrestartuj komputer.",
                DokanStatus.DriveLetterError =>
                    $"Nie można użyć litery {letter}: — jest zajęta albo zarezerwowana przez system.",
                _ => "Montowanie dysku nie powiodło się: " + dokanEx.Message
            };

            return new GarvolinMountException(details, ex);
        }

        return new GarvolinMountException("Montowanie dysku nie powiodło się: " + ex.Message, ex);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // The flag is set under the lock so only the first Dispose call proceeds. Unmount then
            // runs outside the lock because it takes the lock itself.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        Unmount();
    }
}

/// <summary>Wyjątek montowania dysku garvoLin.</summary>
public sealed class GarvolinMountException : Exception
{
    public GarvolinMountException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
