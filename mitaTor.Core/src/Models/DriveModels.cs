namespace mitaTor.Core.Models;

/// <summary>Metadane pliku lub folderu na dysku garvoLin.</summary>
public sealed class DriveItem
{
    /// <summary>Ścieżka w API, np. <c>a/b.txt</c>; korzeń to <c>""</c>.</summary>
    public string Path { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsFolder { get; set; }

    public long? Size { get; set; }

    public DateTime? ModifiedUtc { get; set; }

    public string? ETag { get; set; }
}

/// <summary>Rodzaj zmiany w delcie serwera.</summary>
public enum DriveChangeKind
{
    Created,
    Modified,
    Deleted,
    Moved,
}

/// <summary>Pojedyncza zmiana z delty serwera.</summary>
public sealed class DriveChangeEntry
{
    public string Path { get; set; } = string.Empty;

    /// <summary>Dawna ścieżka przeniesionego elementu.</summary>
    public string? OldPath { get; set; }

    public DriveChangeKind ChangeType { get; set; }

    /// <summary>Konto, które wykonało zmianę.</summary>
    public string? ActorUserId { get; set; }
}

/// <summary>
/// Ścieżki dysku: <c>\</c> staje się <c>/</c>, puste segmenty znikają, wielkość liter zostaje
/// (porównania jej nie rozróżniają). Korzeń to <c>""</c>.
/// </summary>
public static class DrivePathUtil
{
    public static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;

    public static string Normalize(string? path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        var segmenty = path!.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Join("/", segmenty);
    }

    public static string GetParent(string? path)
    {
        var n = Normalize(path);
        var i = n.LastIndexOf('/');
        return i < 0 ? string.Empty : n.Substring(0, i);
    }

    public static string GetName(string? path)
    {
        var n = Normalize(path);
        return n.Substring(n.LastIndexOf('/') + 1);
    }

    /// <summary>Czy <paramref name="path"/> to <paramref name="root"/> albo leży pod nim (granica na <c>/</c>).</summary>
    public static bool IsSameOrUnder(string? path, string? root)
    {
        var p = Normalize(path);
        var r = Normalize(root);
        if (r.Length == 0) return true;
        return p.StartsWith(r, StringComparison.OrdinalIgnoreCase) && (p.Length == r.Length || p[r.Length] == '/');
    }
}
