/*
 * Wraps the drive's HTTP JSON API behind IGarvolinApiClient. Every request builds a relative URL
 * with escaped query values and goes through the one non-generic WyslijAsync, which attaches the
 * bearer token from the in-memory session and turns failures into GarvolinApiException; the
 * generic overload then deserializes the body. The session is the shared state: LoginAsync sets it
 * and saves it to a file, RestoreSessionAsync reloads it and checks it on the server, and
 * LogoutAsync clears both. The session is read and written through Volatile so other threads see
 * the latest value.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using mitaTor.Core.Contracts;
using mitaTor.Core.Models;

namespace mitaTor.Core.Api;

/// <summary>
/// Klient HTTP API garvoLin (JSON, token okaziciela). Sesję trzyma w pliku
/// <c>%LOCALAPPDATA%\garvoLin\session.json</c>, obok pozostałych plików programu.
/// </summary>
public sealed class GarvolinApiClient : IGarvolinApiClient
{
    /// <summary>
    /// Shared serializer settings for request bodies, responses and the saved session file:
    /// camelCase names going out, case-insensitive names coming in, enums as strings. Because the
    /// session file uses the same settings, what LoginAsync writes reads back in
    /// RestoreSessionAsync.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// One HttpClient per instance, and every request URL is relative to its BaseAddress. The base
    /// should end with '/' so that "auth/login" is appended to it rather than replacing the last
    /// segment.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _sessionFile;
    /// <summary>
    /// Current session or null; when it is null, requests go out without an Authorization header.
    /// </summary>
    private GarvolinSession? _session;

    /// <param name="baseAddress">Adres serwera API, np. <c>http://127.0.0.1:5780/</c>.</param>
    /// <param name="sessionFilePath">Plik sesji; <c>null</c> — domyślny w LocalAppData.</param>
    public GarvolinApiClient(Uri baseAddress, string? sessionFilePath = null)
    {
        // A request that runs past the ten-minute timeout surfaces as a GarvolinApiException with
        // no status code, which IsTransient counts as transient.
        _http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromMinutes(10) };
        _sessionFile = sessionFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "garvoLin", "session.json");
    }

    public bool IsAuthenticated => Volatile.Read(ref _session) is not null;

    public GarvolinSession? Session => Volatile.Read(ref _session);

    public async Task<GarvolinSession> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // A rejected login throws from WyslijAsync before anything is saved or published.
        var sesja = await WyslijAsync<GarvolinSession>(HttpMethod.Post, "auth/login", JsonContent(new { email, password }), ct).ConfigureAwait(false);
        // The folder may not exist on first run. The file is written before the session is
        // published, so a failed write leaves the client unauthenticated.
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionFile)!);
        File.WriteAllText(_sessionFile, JsonSerializer.Serialize(sesja, Json));
        Volatile.Write(ref _session, sesja);
        return sesja;
    }

    public async Task<bool> RestoreSessionAsync(CancellationToken ct = default)
    {
        // A missing file, malformed JSON, a null document or an empty token all count as no
        // session, and the server is never contacted.
        if (!File.Exists(_sessionFile)) return false;
        GarvolinSession? zapisana;
        try
        {
            zapisana = JsonSerializer.Deserialize<GarvolinSession>(File.ReadAllText(_sessionFile), Json);
        }
        catch (JsonException)
        {
            return false;
        }

        if (zapisana is null || string.IsNullOrEmpty(zapisana.Token)) return false;
        // Published before the check because WyslijAsync takes the token from the current session;
        // auth/me is called only to see whether the server still accepts it.
        Volatile.Write(ref _session, zapisana);
        try
        {
            await WyslijAsync<GarvolinSession>(HttpMethod.Get, "auth/me", null, ct).ConfigureAwait(false);
            return true;
        }
        catch (GarvolinApiException ex)
        {
            // Any API failure drops the in-memory session, but the saved file stays. Only a 401
            // gives false; connection errors, timeouts and other status codes propagate to the
            // caller.
            Volatile.Write(ref _session, null);
            if (ex.IsAuthError) return false;
            throw;
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // The server is told only when a session exists. The finally block clears memory and
            // deletes the file even if this call fails or is cancelled.
            if (IsAuthenticated) (await WyslijAsync(HttpMethod.Post, "auth/logout", null, ct).ConfigureAwait(false)).Dispose();
        }
        finally
        {
            Volatile.Write(ref _session, null);
            if (File.Exists(_sessionFile)) File.Delete(_sessionFile);
        }
    }

    public Task<DriveItem> GetMetadataAsync(string path, CancellationToken ct = default)
        => WyslijAsync<DriveItem>(HttpMethod.Get, "items?path=" + E(path), null, ct);

    /// <summary>
    /// A null pageToken is sent as an empty value, because E maps null to "".
    /// </summary>
    public Task<DriveListPage> ListAsync(string path, string? pageToken, CancellationToken ct = default)
        => WyslijAsync<DriveListPage>(HttpMethod.Get, $"list?path={E(path)}&pageToken={E(pageToken)}", null, ct);

    public Task<DriveItem> CreateFolderAsync(string path, CancellationToken ct = default)
        => WyslijAsync<DriveItem>(HttpMethod.Post, "folders?path=" + E(path), null, ct);

    /// <summary>
    /// No response data is needed, so the response is disposed at once to release the connection.
    /// </summary>
    public async Task DeleteAsync(string path, CancellationToken ct = default)
        => (await WyslijAsync(HttpMethod.Delete, "items?path=" + E(path), null, ct).ConfigureAwait(false)).Dispose();

    public Task<DriveItem> MoveAsync(string fromPath, string toPath, CancellationToken ct = default)
        => WyslijAsync<DriveItem>(HttpMethod.Post, $"move?from={E(fromPath)}&to={E(toPath)}", null, ct);

    /// <summary>
    /// The caller owns the returned stream. Because only headers are awaited, the body is read from
    /// the network as the caller consumes it.
    /// </summary>
    public async Task<Stream> DownloadAsync(string path, CancellationToken ct = default)
    {
        var odpowiedz = await WyslijAsync(HttpMethod.Get, "content?path=" + E(path), null, ct).ConfigureAwait(false);
        return await odpowiedz.Content.ReadAsStreamAsync().ConfigureAwait(false);
    }

    public async Task<Stream> DownloadRangeAsync(string path, long offset, long length, CancellationToken ct = default)
    {
        // The Range end is inclusive: offset 100 with length 50 asks for bytes 100-149. Length
        // must be at least 1 so the end does not fall before the start.
        var odpowiedz = await WyslijAsync(HttpMethod.Get, "content?path=" + E(path), null, ct,
            new RangeHeaderValue(offset, offset + length - 1)).ConfigureAwait(false);
        return await odpowiedz.Content.ReadAsStreamAsync().ConfigureAwait(false);
    }

    public async Task<DriveItem> UploadSimpleAsync(string path, Stream content, CancellationToken ct = default)
        => await WyslijAsync<DriveItem>(HttpMethod.Put, "content?path=" + E(path), await BajtyAsync(content, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>
    /// Multipart order: this call returns the id, UploadPartAsync sends each numbered part and
    /// returns an UploadPart to keep, and UploadCompleteAsync sends the collected list as
    /// {"parts":[...]}. UploadAbortAsync discards the upload instead.
    /// </summary>
    public async Task<string> UploadStartAsync(string path, long length, CancellationToken ct = default)
        => (await WyslijAsync<UploadStart>(HttpMethod.Post, $"uploads?path={E(path)}&length={length}", null, ct).ConfigureAwait(false)).UploadId;

    public async Task<UploadPart> UploadPartAsync(string uploadId, int partNumber, Stream content, CancellationToken ct = default)
        => await WyslijAsync<UploadPart>(HttpMethod.Put, $"uploads/{E(uploadId)}/parts/{partNumber}", await BajtyAsync(content, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    public Task<DriveItem> UploadCompleteAsync(string uploadId, IReadOnlyList<UploadPart> parts, CancellationToken ct = default)
        => WyslijAsync<DriveItem>(HttpMethod.Post, $"uploads/{E(uploadId)}/complete", JsonContent(new { parts }), ct);

    public async Task UploadAbortAsync(string uploadId, CancellationToken ct = default)
        => (await WyslijAsync(HttpMethod.Delete, $"uploads/{E(uploadId)}", null, ct).ConfigureAwait(false)).Dispose();

    public Task<DriveQuota> GetQuotaAsync(CancellationToken ct = default)
        => WyslijAsync<DriveQuota>(HttpMethod.Get, "quota", null, ct);

    public async Task<long> GetChangesCursorAsync(CancellationToken ct = default)
        => (await WyslijAsync<ChangesCursor>(HttpMethod.Get, "changes/cursor", null, ct).ConfigureAwait(false)).Cursor;

    public Task<DriveChangesPage> GetChangesAsync(long cursor, int limit, CancellationToken ct = default)
        => WyslijAsync<DriveChangesPage>(HttpMethod.Get, $"changes?cursor={cursor}&limit={limit}", null, ct);

    /// <summary>
    /// Escapes the whole value, so '/' becomes %2F too: "a b/c.txt" becomes "a%20b%2Fc.txt", and
    /// null becomes "".
    /// </summary>
    private static string E(string? tekst) => Uri.EscapeDataString(tekst ?? string.Empty);

    private static HttpContent JsonContent(object wartosc)
        => new StringContent(JsonSerializer.Serialize(wartosc, Json), Encoding.UTF8, "application/json");

    /// <summary>Treść kopiowana do tablicy, bo klient HTTP zamyka strumień treści po wysłaniu.</summary>
    private static async Task<HttpContent> BajtyAsync(Stream zrodlo, CancellationToken ct)
    {
        // The whole stream is held in memory, and ToArray makes a second copy, so peak use is
        // about twice the part size.
        using var bufor = new MemoryStream();
        await zrodlo.CopyToAsync(bufor, 81920, ct).ConfigureAwait(false);
        return new ByteArrayContent(bufor.ToArray());
    }

    private async Task<T> WyslijAsync<T>(HttpMethod metoda, string adres, HttpContent? tresc, CancellationToken ct)
    {
        // The response is disposed once its body is read as text. A JSON body of null produces the
        // exception below, carrying the success status code.
        using var odpowiedz = await WyslijAsync(metoda, adres, tresc, ct).ConfigureAwait(false);
        var tekst = await odpowiedz.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(tekst, Json)
            ?? throw new GarvolinApiException($"Pusta odpowiedź serwera dla '{adres}'.", (int)odpowiedz.StatusCode);
    }

    /// <summary>Wysyła żądanie; kod spoza 2xx i brak połączenia zamienia na <see cref="GarvolinApiException"/>.</summary>
    private async Task<HttpResponseMessage> WyslijAsync(HttpMethod metoda, string adres, HttpContent? tresc, CancellationToken ct, RangeHeaderValue? zakres = null)
    {
        using var zadanie = new HttpRequestMessage(metoda, adres) { Content = tresc };
        // Set only when a session exists, which is why RestoreSessionAsync publishes the saved
        // session before calling auth/me.
        if (Session is { } sesja) zadanie.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sesja.Token);
        // Null means no Range header; only DownloadRangeAsync passes a value.
        zadanie.Headers.Range = zakres;

        HttpResponseMessage odpowiedz;
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so on success the caller owns
            // the response and its unread body.
            odpowiedz = await _http.SendAsync(zadanie, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new GarvolinApiException("Brak połączenia z serwerem garvoLin.", null, ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new GarvolinApiException("Serwer garvoLin nie odpowiedział w wyznaczonym czasie.", null, ex);
        }

        if (odpowiedz.IsSuccessStatusCode) return odpowiedz;
        // On a non-2xx status the body text goes into the message and the response is disposed.
        // StatusCode keeps the code, so for example 401 sets IsAuthError.
        using (odpowiedz)
        {
            var kod = (int)odpowiedz.StatusCode;
            var opis = await odpowiedz.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new GarvolinApiException($"Serwer garvoLin odpowiedział {kod} ({odpowiedz.ReasonPhrase}) dla '{adres}': {opis}", kod);
        }
    }

    /// <summary>
    /// Private response shapes that only unwrap a single field from the uploads and changes/cursor
    /// responses.
    /// </summary>
    private sealed class UploadStart
    {
        public string UploadId { get; set; } = string.Empty;
    }

    private sealed class ChangesCursor
    {
        public long Cursor { get; set; }
    }
}
