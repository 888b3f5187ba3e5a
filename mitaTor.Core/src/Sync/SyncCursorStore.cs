using System;
using System.Globalization;
using System.IO;
using mitaTor.Core.Logging;

namespace mitaTor.Core.Sync;

/// <summary>
/// Trwałe przechowanie kursora delty synchronizacji między sesjami.
///
/// <para>
/// Lokalizacja domyślna: <c>%LocalAppData%\garvoLin\cursor.txt</c>; wartość zapisywana
/// i parsowana w kulturze niezmiennej.
/// </para>
///
/// <para>
/// Odczyt/zapis jest odporny na brak uprawnień i blokady pliku: błąd pliku nie
/// zatrzymuje synchronizacji — jest logowany, a przy odczycie traktowany jako brak kursora.
/// </para>
/// </summary>
public sealed class SyncCursorStore
{
    private readonly string _filePath;
    private readonly IDriveLogger _log;
    /// <summary>
    /// The lock is per instance; two instances on the same file do not serialize against each
    /// other.
    /// </summary>
    private readonly object _gate = new();

    /// <param name="filePath">Ścieżka pliku; <c>null</c> — domyślna w LocalAppData.</param>
    public SyncCursorStore(string? filePath = null, IDriveLogger? logger = null)
    {
        _log = logger ?? NullDriveLogger.Instance;
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "garvoLin", "cursor.txt");
    }

    /// <summary>Ścieżka pliku kursora.</summary>
    public string FilePath => _filePath;

    /// <summary>
    /// Wczytuje zapisany kursor. Brak pliku, pusty plik lub plik uszkodzony dają
    /// <c>null</c>.
    /// </summary>
    public long? Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return null;
                }

                var text = File.ReadAllText(_filePath).Trim();
                if (text.Length == 0)
                {
                    return null;
                }

                // Negative values are rejected the same way as unparsable text.
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cursor)
                    && cursor >= 0)
                {
                    return cursor;
                }

                _log.Warning($"SyncCursorStore: plik '{_filePath}' zawiera nieprawidłową wartość '{text}' — ignoruję.");
                return null;
            }
            catch (Exception ex)
            {
                _log.Warning($"SyncCursorStore: nie udało się odczytać kursora z '{_filePath}'.", ex);
                // Any read failure yields null, so the caller falls back to another cursor source.
                return null;
            }
        }
    }

    /// <summary>
    /// Zapisuje kursor (zapis atomowy przez plik tymczasowy). Błędy zapisu są
    /// logowane i
    /// nie przerywają synchronizacji — wtedy kursor żyje tylko w pamięci sesji.
    /// </summary>
    public void Save(long cursor)
    {
        lock (_gate)
        {
            // Fixed temp name beside the target, so it lands on the same volume for the move.
            var tmp = _filePath + ".tmp";
            try
            {
                var directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(tmp, cursor.ToString(CultureInfo.InvariantCulture));
                // Replacing the target in one move means readers see either the old value or the
                // new one, never a half-written file.
                File.Move(tmp, _filePath, overwrite: true);
            }
            catch (Exception ex)
            {
                _log.Warning($"SyncCursorStore: nie udało się zapisać kursora do '{_filePath}'.", ex);
                // Temp cleanup is best effort; its own failures are ignored.
                try
                {
                    if (File.Exists(tmp))
                    {
                        File.Delete(tmp);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Usuwa zapisany kursor.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }
            }
            catch (Exception ex)
            {
                _log.Warning($"SyncCursorStore: nie udało się usunąć '{_filePath}'.", ex);
            }
        }
    }
}
