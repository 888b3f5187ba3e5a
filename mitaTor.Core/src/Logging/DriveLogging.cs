/*
 * Defines the logging contract used across the program. It has four levels, per-level extension
 * shortcuts that forward to the single Log method, a silent logger for when none is supplied, and
 * a file logger that appends one timestamped line per entry, with any exception text after an
 * indented line break.
 */
namespace mitaTor.Core.Logging;

/// <summary>Poziom wpisu dziennika operacyjnego.</summary>
public enum DriveLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}

/// <summary>Dziennik operacyjny rdzenia i powłok.</summary>
public interface IDriveLogger
{
    /// <summary>
    /// Entries made through the Debug and Info shortcuts always arrive with a null exception.
    /// </summary>
    void Log(DriveLogLevel level, string message, Exception? exception);
}

/// <summary>Skróty wywołań dziennika dla poszczególnych poziomów.</summary>
public static class DriveLoggerExtensions
{
    public static void Debug(this IDriveLogger log, string message) => log.Log(DriveLogLevel.Debug, message, null);

    public static void Info(this IDriveLogger log, string message) => log.Log(DriveLogLevel.Info, message, null);

    public static void Warning(this IDriveLogger log, string message, Exception? exception = null) => log.Log(DriveLogLevel.Warning, message, exception);

    public static void Error(this IDriveLogger log, string message, Exception? exception = null) => log.Log(DriveLogLevel.Error, message, exception);
}

/// <summary>Dziennik, który milczy.</summary>
public sealed class NullDriveLogger : IDriveLogger
{
    /// <summary>
    /// Shared instance used as the fallback wherever a logger parameter is null, as in
    /// ContentCache.
    /// </summary>
    public static NullDriveLogger Instance { get; } = new();

    public void Log(DriveLogLevel level, string message, Exception? exception)
    {
    }
}

/// <summary>
/// Dziennik w pliku <c>%LOCALAPPDATA%\garvoLin\mitaTor.log</c>, obok pozostałych plików programu.
/// Błąd zapisu nie jest przekazywany dalej.
/// </summary>
public sealed class FileDriveLogger : IDriveLogger
{
    /// <summary>
    /// Process-wide instance at the fixed per-user log path. The lock is per instance, so separate
    /// instances writing to the same file do not coordinate.
    /// </summary>
    public static FileDriveLogger Instance { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "garvoLin", "mitaTor.log"));

    private readonly object _gate = new();

    public FileDriveLogger(string filePath) => FilePath = filePath;

    public string FilePath { get; }

    public void Log(DriveLogLevel level, string message, Exception? exception)
    {
        // Local time with milliseconds, and the level printed by name, for example [Warning].
        var linia = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        if (exception is not null) linia += Environment.NewLine + "    " + exception;
        try
        {
            // The lock keeps lines from concurrent threads of one instance from interleaving. The
            // folder is created on every write in case it has been removed.
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, linia + Environment.NewLine);
            }
        }
        catch
        {
            // dziennik nie może zatrzymać programu
        }
    }
}
