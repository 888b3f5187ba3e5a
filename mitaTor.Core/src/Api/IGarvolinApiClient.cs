using mitaTor.Core.Contracts;
using mitaTor.Core.Models;

namespace mitaTor.Core.Api;

/// <summary>Klient API dysku garvoLin. Ścieżki w postaci <c>a/b.txt</c>, korzeń to <c>""</c>.</summary>
public interface IGarvolinApiClient
{
    bool IsAuthenticated { get; }

    GarvolinSession? Session { get; }

    Task<GarvolinSession> LoginAsync(string email, string password, CancellationToken ct = default);

    /// <summary>Przywraca zapisaną sesję i sprawdza ją na serwerze; <c>false</c>, gdy jej brak albo ją odrzucono.</summary>
    Task<bool> RestoreSessionAsync(CancellationToken ct = default);

    Task LogoutAsync(CancellationToken ct = default);

    /// <summary>Metadane elementu; brak elementu to <see cref="GarvolinApiException"/> z kodem 404.</summary>
    Task<DriveItem> GetMetadataAsync(string path, CancellationToken ct = default);

    Task<DriveListPage> ListAsync(string path, string? pageToken, CancellationToken ct = default);

    Task<DriveItem> CreateFolderAsync(string path, CancellationToken ct = default);

    Task DeleteAsync(string path, CancellationToken ct = default);

    Task<DriveItem> MoveAsync(string fromPath, string toPath, CancellationToken ct = default);

    Task<Stream> DownloadAsync(string path, CancellationToken ct = default);

    Task<Stream> DownloadRangeAsync(string path, long offset, long length, CancellationToken ct = default);

    Task<DriveItem> UploadSimpleAsync(string path, Stream content, CancellationToken ct = default);

    /// <summary>Zaczyna wysyłkę wieloczęściową; zwraca jej identyfikator.</summary>
    Task<string> UploadStartAsync(string path, long length, CancellationToken ct = default);

    Task<UploadPart> UploadPartAsync(string uploadId, int partNumber, Stream content, CancellationToken ct = default);

    Task<DriveItem> UploadCompleteAsync(string uploadId, IReadOnlyList<UploadPart> parts, CancellationToken ct = default);

    Task UploadAbortAsync(string uploadId, CancellationToken ct = default);

    Task<DriveQuota> GetQuotaAsync(CancellationToken ct = default);

    /// <summary>Bieżący kursor delty zmian.</summary>
    Task<long> GetChangesCursorAsync(CancellationToken ct = default);

    Task<DriveChangesPage> GetChangesAsync(long cursor, int limit, CancellationToken ct = default);
}

/// <summary>Sesja zalogowanego konta.</summary>
public sealed class GarvolinSession
{
    public string Token { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;
}

/// <summary>Wysłana część wysyłki wieloczęściowej.</summary>
public sealed class UploadPart
{
    public int PartNumber { get; set; }

    public string? ETag { get; set; }
}

/// <summary>Zajętość i limit konta.</summary>
public sealed class DriveQuota
{
    public long LimitBytes { get; set; }

    public long UsedBytes { get; set; }
}

/// <summary>Błąd wywołania API garvoLin.</summary>
public sealed class GarvolinApiException : Exception
{
    public GarvolinApiException(string message, int? statusCode = null, Exception? inner = null) : base(message, inner)
    {
        StatusCode = statusCode;
    }

    /// <summary>Kod HTTP; <c>null</c>, gdy serwer nie odpowiedział.</summary>
    public int? StatusCode { get; }

    /// <summary>Serwer odrzucił token lub dane logowania (401).</summary>
    public bool IsAuthError => StatusCode == 401;

    /// <summary>Błąd przejściowy: brak połączenia, limit czasu, 408, 429 i 5xx.</summary>
    public bool IsTransient => StatusCode is null or 408 or 429 or >= 500;
}
