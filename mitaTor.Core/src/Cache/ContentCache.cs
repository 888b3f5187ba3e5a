/*
 * Keeps whole downloaded files on local disk, one blob per path and ETag version. TryGetFile looks
 * up a version and refreshes its access time, and StoreFile writes a new version through a
 * temporary file and drops older ones. Invalidate drops all versions of a path, and CleanupAsync
 * deletes the least recently accessed blobs until the total fits MaxBytes. Names are hashes, so
 * any path maps to a valid file name regardless of letter case, and a single lock serializes the
 * checks, renames and deletions.
 */
using System.Security.Cryptography;
using System.Text;
using mitaTor.Core.Logging;
using mitaTor.Core.Models;

namespace mitaTor.Core.Cache;

/// <summary>
/// Pamięć podręczna całych plików na dysku, kluczowana ścieżką i ETagiem. Każdy plik leży jako
/// <c>{skrót ścieżki}_{skrót ETagu}.blob</c>; porządkowanie usuwa najdawniej używane.
/// </summary>
public sealed class ContentCache
{
    private const string Rozszerzenie = ".blob";

    private readonly IDriveLogger _log;
    /// <summary>
    /// Shared by all members. The copy into the temporary file in StoreFile runs outside it, so a
    /// slow source stream does not hold up lookups.
    /// </summary>
    private readonly object _gate = new();

    /// <param name="cacheDirectory">Katalog pamięci podręcznej; <c>null</c> — domyślny w LocalAppData.</param>
    /// <param name="maxBytes">Górny limit zajętości.</param>
    public ContentCache(string? cacheDirectory, long maxBytes, IDriveLogger? logger = null)
    {
        RootPath = cacheDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "garvoLin", "cache");
        MaxBytes = maxBytes;
        _log = logger ?? NullDriveLogger.Instance;
    }

    public string RootPath { get; }

    public long MaxBytes { get; }

    public bool TryGetFile(string path, string etag, out string localPath)
    {
        // localPath is set even when false is returned, and points where the blob would be.
        localPath = Path.Combine(RootPath, NazwaPliku(path, etag));
        lock (_gate)
        {
            if (!File.Exists(localPath)) return false;
            // Czas dostępu ustawiany wprost — od niego zależy kolejność usuwania.
            File.SetLastAccessTimeUtc(localPath, DateTime.UtcNow);
            return true;
        }
    }

    public void StoreFile(string path, string etag, Stream content)
    {
        var cel = Path.Combine(RootPath, NazwaPliku(path, etag));
        var tmp = cel + ".tmp";
        Directory.CreateDirectory(RootPath);
        using (var plik = File.Create(tmp))
        {
            // Writing under a .tmp name first means a partly copied file never carries the .blob
            // extension that lookup, invalidation and cleanup match.
            content.CopyTo(plik);
        }

        lock (_gate)
        {
            // Older versions are removed first, so at most one blob per path remains. With an
            // unchanged ETag the existing blob is removed too, which lets File.Move succeed, since
            // it does not overwrite.
            UsunWersje(path);
            File.Move(tmp, cel);
            File.SetLastAccessTimeUtc(cel, DateTime.UtcNow);
        }
    }

    /// <summary>Usuwa wszystkie wersje pliku o tej ścieżce.</summary>
    public void Invalidate(string path)
    {
        lock (_gate)
        {
            UsunWersje(path);
        }
    }

    /// <summary>Usuwa najdawniej używane pliki, aż zajętość spadnie do <see cref="MaxBytes"/>.</summary>
    public Task CleanupAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        if (!Directory.Exists(RootPath)) return;
        lock (_gate)
        {
            // Oldest access time comes first. With MaxBytes at 10 GB and 12 GB stored, files are
            // deleted in that order until the remaining total is 10 GB or less.
            var pliki = new DirectoryInfo(RootPath).GetFiles("*" + Rozszerzenie)
                .OrderBy(f => f.LastAccessTimeUtc).ToList();
            var razem = pliki.Sum(f => f.Length);
            foreach (var plik in pliki)
            {
                if (razem <= MaxBytes) break;
                ct.ThrowIfCancellationRequested();
                try
                {
                    var dlugosc = plik.Length;
                    plik.Delete();
                    razem -= dlugosc;
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is logged and its size still counts, so
                    // cleanup can end above the limit.
                    _log.Warning($"ContentCache: nie udało się usunąć '{plik.FullName}'.", ex);
                }
            }
        }
    }, ct);

    private void UsunWersje(string path)
    {
        if (!Directory.Exists(RootPath)) return;
        // The pattern uses only the path hash, matching every ETag version of that path.
        foreach (var plik in Directory.GetFiles(RootPath, Skrot(Klucz(path)) + "_*" + Rozszerzenie))
        {
            File.Delete(plik);
        }
    }

    /// <summary>
    /// Paths that differ only in slashes or letter case share a key: "A\b.txt" and "a/B.txt" both
    /// become "a/b.txt".
    /// </summary>
    private static string Klucz(string path) => DrivePathUtil.Normalize(path).ToLowerInvariant();

    private static string NazwaPliku(string path, string etag) => Skrot(Klucz(path)) + "_" + Skrot(etag) + Rozszerzenie;

    private static string Skrot(string tekst)
    {
        using var sha = SHA256.Create();
        var bajty = sha.ComputeHash(Encoding.UTF8.GetBytes(tekst));
        // The first 16 bytes of SHA-256, as 32 lower-case hex characters.
        return BitConverter.ToString(bajty, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
    }
}
