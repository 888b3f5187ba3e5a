/*
 * Locates the per-user program folder, its index file and its cache folder. It also provides
 * helpers to create them, measure and empty the cache, and format byte counts.
 */
namespace mitaTor.Windows.Ui;

/// <summary>
/// Pliki programu w <c>%LOCALAPPDATA%\garvoLin</c> — tam, gdzie domyślnie szuka ich rdzeń.
/// </summary>
internal static class AppPaths
{
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "garvoLin");

    public static string IndexFile => Path.Combine(Folder, "index.json");

    public static string CacheDirectory => Path.Combine(Folder, "cache");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Folder);
        Directory.CreateDirectory(CacheDirectory);
    }

    public static long GetCacheSizeBytes()
    {
        try
        {
            // Counts every file in all subfolders, not only blobs; any I/O error reports 0.
            return Directory.Exists(CacheDirectory)
                ? new DirectoryInfo(CacheDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static string FormatBytes(long bajty)
    {
        string[] jednostki = { "B", "KB", "MB", "GB", "TB" };
        double wartosc = bajty;
        var i = 0;
        // Divides by 1024 until the value is below 1024 or reaches TB: 1536 gives "1.5 KB", 1023
        // gives "1023 B", and larger amounts stay in TB.
        while (wartosc >= 1024 && i < jednostki.Length - 1)
        {
            wartosc /= 1024;
            i++;
        }

        // Plain bytes print as the exact integer; larger units keep at most one decimal.
        return i == 0 ? $"{bajty} B" : $"{wartosc:0.#} {jednostki[i]}";
    }

    /// <summary>Usuwa pliki pamięci podręcznej; zwraca liczbę plików, których nie udało się usunąć.</summary>
    public static int ClearCache()
    {
        if (!Directory.Exists(CacheDirectory)) return 0;
        var niePowiodlo = 0;
        // ToList takes a snapshot before anything is deleted. Failures such as locked files are
        // counted rather than thrown, and subfolders are left in place.
        foreach (var plik in Directory.EnumerateFiles(CacheDirectory, "*", SearchOption.AllDirectories).ToList())
        {
            try
            {
                File.Delete(plik);
            }
            catch (Exception)
            {
                niePowiodlo++;
            }
        }

        return niePowiodlo;
    }
}
