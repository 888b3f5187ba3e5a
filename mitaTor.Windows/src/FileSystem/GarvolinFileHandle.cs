using System.IO;

namespace mitaTor.Windows.FileSystem;

/// <summary>
/// Uchwyt plikowy mitaTor — stan otwartego pliku wraz z jego lokalną kopią w pliku tymczasowym.
/// </summary>
internal sealed class GarvolinFileHandle : IDisposable
{
    public string ApiPath { get; set; } = string.Empty;
    public bool IsDirectory { get; init; }

    /// <summary>Czy uchwyt otworzono z zapisem.</summary>
    public bool CanWrite { get; init; }
    public bool CanRead { get; init; }

    /// <summary>Czy plik istnieje na serwerze (istotne przy FileMode.CreateNew).</summary>
    public bool ExistedOnServer { get; set; }

    /// <summary>Długość pliku na serwerze w chwili materializacji.</summary>
    public long ServerLength { get; set; }

    /// <summary>Czy uchwyt startuje od pustego pliku tymczasowego, bez pobierania oryginału z serwera
    /// (plik nieistniejący albo obcięty).</summary>
    public bool StartsEmpty { get; init; }

    /// <summary>Czy uchwyt był oznaczany do usunięcia przed zamknięciem.</summary>
    public bool DeleteOnClose { get; init; }

    /// <summary>Pełna lokalna kopia pliku.</summary>
    public FileStream? Temp { get; set; }
    public string? TempPath { get; set; }

    /// <summary>Czy był wprowadzany choćby jeden zapis (i przy zamknięciu należy go wysłać na serwer).</summary>
    public bool Dirty { get; set; }

    /// <summary>Czy plik został już usunięty na serwerze.</summary>
    public bool Deleted { get; set; }

    /// <summary>Czy Cleanup już się zakończyło (flaga jednorazowa).</summary>
    public bool CleanedUp { get; set; }

    /// <summary>Czy lokalna kopia została już utworzona.</summary>
    public bool IsMaterialized => Temp is not null;

    public readonly object Sync = new();

    /// <summary>
    /// Fields are detached under Sync so other code locking Sync sees no stream after this point.
    /// Closing and deleting then happen outside the lock.
    /// </summary>
    public void Dispose()
    {
        FileStream? stream;
        string? path;
        lock (Sync)
        {
            stream = Temp;
            path = TempPath;
            Temp = null;
            TempPath = null;
        }

        try
        {
            // The stream must be closed before File.Delete, because an open handle can block
            // deleting the file.
            stream?.Dispose();
        }
        catch
        {
        }

        // When no temporary file was ever created, there is nothing to delete.
        if (path is null)
        {
            return;
        }

        try
        {
            // Failures while deleting are ignored, so Dispose never throws, and a locked temporary
            // file may stay on disk.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
