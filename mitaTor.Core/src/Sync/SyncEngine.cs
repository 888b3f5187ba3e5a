using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using mitaTor.Core.Api;
using mitaTor.Core.Cache;
using mitaTor.Core.Logging;
using mitaTor.Core.Models;

namespace mitaTor.Core.Sync;

/// <summary>
/// Pasywna synchronizacja w tle: pętla odpytuje delty zmian z serwera i aplikuje je
/// do pamięci podręcznych; powłoki odbierają raporty przez zdarzenia i odpytują stan.
///
/// <para>
/// Sekwencja: przy pierwszym cyklu ustala kursor delty (lokalny plik kursora, potem
/// kursor trwałego indeksu, a w ostateczności bieżący kursor z serwera), potem w pętli
/// pobiera strony zmian i aplikuje je do pamięci podręcznych. Zmiany wykonane przez
/// tego samego użytkownika są pomijane.
/// </para>
///
/// <para>
/// Cykl jest serializowany (cykl wywołany w trakcie innego jest pomijany), a błędy API
/// powodują wykładnicze wydłużanie odstępu między próbami.
/// </para>
/// </summary>
public sealed class SyncEngine : IAsyncDisposable
{
    private readonly IGarvolinApiClient _api;
    private readonly MetadataCache _metadataCache;
    private readonly ContentCache? _contentCache;
    private readonly SyncCursorStore _cursorStore;
    private readonly SyncEngineOptions _options;
    private readonly IDriveLogger _log;

    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private long _cursor;
    private bool _hasCursor;
    private SyncState _state;
    private int _consecutiveFailures;

    /// <summary>Zastosowano zmiany z delty.</summary>
    public event EventHandler<SyncChangesAppliedEventArgs>? ChangesApplied;

    /// <summary>Zmiana stanu synchronizacji.</summary>
    public event EventHandler<SyncStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Max count 1, so several wake requests made before the loop waits collapse into one.
    /// </summary>
    private readonly SemaphoreSlim _wakeSignal = new(0, 1);
    /// <summary>
    /// Admits one cycle at a time, from the loop or from SyncNowAsync.
    /// </summary>
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    private readonly object _lifecycleGate = new();
    private DateTime _lastMaintenanceUtc = DateTime.UtcNow;

    /// <param name="contentCache">Opcjonalnie: usuwane/zmienione pliki są unieważniane
    /// w pamięci podręcznej zawartości. <c>null</c> = tylko metadane.</param>
    /// <param name="options">Parametry silnika; <c>null</c> — domyślne.</param>
    public SyncEngine(
        IGarvolinApiClient api,
        MetadataCache metadataCache,
        ContentCache? contentCache = null,
        SyncEngineOptions? options = null,
        IDriveLogger? logger = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _metadataCache = metadataCache ?? throw new ArgumentNullException(nameof(metadataCache));
        _contentCache = contentCache;
        _options = options ?? new SyncEngineOptions();
        _log = logger ?? NullDriveLogger.Instance;
        _cursorStore = new SyncCursorStore(_options.CursorFilePath, _log);
    }

    /// <summary>Bieżący stan synchronizacji.</summary>
    public SyncState State
    {
        get { lock (_lifecycleGate) { return _state; } }
    }

    /// <summary>Bieżący kursor delty (0, gdy linia bazowa jeszcze nie ustalona).</summary>
    public long Cursor => Interlocked.Read(ref _cursor);

    /// <summary>Czy pętla synchronizacji działa.</summary>
    public bool IsRunning
    {
        get
        {
            lock (_lifecycleGate)
            {
                return _loopTask is { IsCompleted: false };
            }
        }
    }

    /// <summary>
    /// Uruchamia pętlę synchronizacji w tle (idempotentne).
    /// Zwraca po uruchomieniu pętli — nie czeka na pierwszy cykl.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        lock (_lifecycleGate)
        {
            if (_loopTask is { IsCompleted: false })
            {
                return Task.CompletedTask;
            }

            // Linked so that cancelling the caller's token also stops the loop.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = _cts.Token;
            // CancellationToken.None so the task always starts; the loop observes cancellation
            // itself.
            _loopTask = Task.Run(() => RunLoopAsync(token), CancellationToken.None);
        }

        // Called outside the lock because it raises StateChanged.
        SetState(SyncState.Idle);
        _log.Info($"SyncEngine: uruchomiono (odstęp {_options.PollInterval.TotalSeconds:0} s).");
        return Task.CompletedTask;
    }

    /// <summary>Zatrzymuje pętlę synchronizacji (czeka na nią do 10 s).</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        Task? task;
        CancellationTokenSource? cts;
        lock (_lifecycleGate)
        {
            task = _loopTask;
            cts = _cts;
            // Cleared under the lock so a new StartAsync can launch a fresh loop while this one is
            // stopping.
            _loopTask = null;
            _cts = null;
        }

        if (cts is null)
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        if (task is not null)
        {
            try
            {
                // Waits at most 10 s; after a timeout the old loop may still be running when this
                // returns.
                await task.WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (TimeoutException)
            {
                _log.Warning("SyncEngine: pętla nie zakończyła się w 10 s — zamykam mimo to.");
            }
            catch (Exception ex)
            {
                _log.Warning("SyncEngine: błąd przy zatrzymywaniu pętli.", ex);
            }
        }

        cts.Dispose();
        SetState(SyncState.Stopped);
        _log.Info("SyncEngine: zatrzymano.");
    }

    /// <summary>
    /// Natychmiast wybudza pętlę (np. po zalogowaniu lub na żądanie użytkownika).
    /// Gdy pętla nie działa, wykonuje jeden cykl bezpośrednio.
    /// </summary>
    public async Task SyncNowAsync(CancellationToken ct = default)
    {
        if (IsRunning)
        {
            try
            {
                // SemaphoreFullException only means a wake is already pending.
                _wakeSignal.Release();
            }
            catch (SemaphoreFullException)
            {
            }

            return;
        }

        // With no loop running, the cycle runs on the caller's token.
        await RunCycleSafeAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Czyści linię bazową: kursor, zapisany plik kursora i metadane w pamięci podręcznej,
    /// po czym ustala kursor od nowa.
    /// </summary>
    public async Task ResetBaselineAsync(CancellationToken ct = default)
    {
        // Waits for a running cycle, so it cannot write its cursor over the reset.
        await _cycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _hasCursor = false;
            Interlocked.Exchange(ref _cursor, 0);
            _cursorStore.Clear();
            _metadataCache.InvalidateAll();
            await EnsureCursorAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _cycleGate.Release();
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var delay = _options.PollInterval;
            try
            {
                var ok = await RunCycleSafeAsync(ct).ConfigureAwait(false);
                // Failures switch to the backoff delay. Maintenance runs only after cycles that
                // did not throw.
                delay = ok ? _options.PollInterval : GetRetryDelay();
                await RunMaintenanceIfDueAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break; // zatrzymanie
            }
            catch (Exception ex)
            {
                _log.Error("SyncEngine: nieoczekiwany błąd pętli.", ex);
                delay = GetRetryDelay();
            }

            try
            {
                // Returns early when woken, so SyncNowAsync cuts the wait short.
                await _wakeSignal.WaitAsync(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _log.Debug("SyncEngine: pętla zakończona.");
    }

    /// <summary>
    /// Jeden cykl synchronizacji z obsługą błędów i ustawieniem stanu. Zwraca <c>false</c>
    /// po błędzie; anulowanie przy zatrzymaniu jest propagowane. Cykl wywołany w trakcie
    /// innego jest pomijany.
    /// </summary>
    private async Task<bool> RunCycleSafeAsync(CancellationToken ct)
    {
        // A zero timeout never blocks. The skipped call reports true so it does not trigger
        // backoff.
        if (!await _cycleGate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return true; // inny cykl właśnie trwa
        }

        try
        {
            if (!_api.IsAuthenticated)
            {
                SetState(SyncState.Unauthorized, "Brak aktywnej sesji — zaloguj się ponownie.");
                return false;
            }

            SetState(SyncState.Syncing);
            await ProcessChangesAsync(ct).ConfigureAwait(false);
            // The failure count resets only after a successful cycle.
            _consecutiveFailures = 0;
            SetState(SyncState.Idle);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // zatrzymanie — propagacja poza cykl
        }
        catch (GarvolinApiException ex) when (ex.IsAuthError)
        {
            _consecutiveFailures++;
            SetState(SyncState.Unauthorized, "Sesja wygasła — zaloguj się ponownie.");
            _log.Warning("SyncEngine: serwer odrzucił token (401).", ex);
            return false;
        }
        catch (GarvolinApiException ex)
        {
            _consecutiveFailures++;
            SetState(SyncState.Offline, ex.Message);
            _log.Warning($"SyncEngine: błąd pobierania zmian ({(ex.IsTransient ? "przejściowy" : "trwały")}).", ex);
            return false;
        }
        catch (Exception ex)
        {
            _consecutiveFailures++;
            SetState(SyncState.Offline, "Brak łączności z serwerem.");
            _log.Error("SyncEngine: nieoczekiwany błąd cyklu synchronizacji.", ex);
            return false;
        }
        finally
        {
            _cycleGate.Release();
        }
    }

    /// <summary>Opóźnienie po błędzie: wykładniczo od <c>InitialRetryDelay</c> do <c>MaxRetryDelay</c>.</summary>
    private TimeSpan GetRetryDelay()
    {
        // Exponent capped at 10. With a 5 s start: failures 1→5 s, 2→10 s, 3→20 s, 4→40 s, 5→80 s,
        // 6→160 s, and 7→320 s is clamped to the 5 min maximum.
        var exponent = Math.Min(_consecutiveFailures, 10);
        if (exponent <= 1)
        {
            return _options.InitialRetryDelay;
        }

        var ticks = _options.InitialRetryDelay.Ticks * (long)Math.Pow(2, exponent - 1);
        // ticks <= 0 catches a multiplication that overflowed.
        if (ticks <= 0 || ticks > _options.MaxRetryDelay.Ticks)
        {
            return _options.MaxRetryDelay;
        }

        return TimeSpan.FromTicks(ticks);
    }

    /// <summary>
    /// Linia bazowa: zapisany plik kursora (wznowienie między sesjami), potem kursor
    /// trwałego indeksu z <see cref="IndexBootstrapper"/>, a w ostateczności bieżący kursor
    /// z serwera — inaczej pętla odpytywałaby od 0 i pobierała całą historię.
    /// </summary>
    private async Task EnsureCursorAsync(CancellationToken ct)
    {
        if (_hasCursor)
        {
            return;
        }

        var fromStore = _cursorStore.Load();
        if (fromStore is not null)
        {
            Interlocked.Exchange(ref _cursor, fromStore.Value);
            _hasCursor = true;
            _log.Info($"SyncEngine: wczytano zapisany kursor {fromStore.Value}.");
            return;
        }

        // A cursor of 0 in the index is treated as absent.
        var fromIndex = _metadataCache.Index?.Cursor ?? 0L;
        if (fromIndex > 0)
        {
            Interlocked.Exchange(ref _cursor, fromIndex);
            _hasCursor = true;
            // Persisted so the next session takes the file path and skips the index lookup.
            _cursorStore.Save(fromIndex);
            _log.Info($"SyncEngine: podjąłem kursor {fromIndex} z trwałego indeksu.");
            return;
        }

        // Pierwsze uruchomienie: kotwica = bieżący kursor z serwera.
        var cursor = await _api.GetChangesCursorAsync(ct).ConfigureAwait(false);
        Interlocked.Exchange(ref _cursor, cursor);
        _hasCursor = true;
        _cursorStore.Save(cursor);
        _log.Info($"SyncEngine: założono linię bazową na kursorze {cursor}.");
    }

    /// <summary>
    /// Sekwencja cyklu: pobiera kolejne strony delty (do <c>MaxPagesPerCycle</c>), aplikuje
    /// cudze zmiany, przesuwa i zapisuje kursor oraz zgłasza zastosowane zmiany.
    /// </summary>
    private async Task ProcessChangesAsync(CancellationToken ct)
    {
        await EnsureCursorAsync(ct).ConfigureAwait(false);

        // Read once per cycle; a null or empty id means no change counts as own.
        string? ownUserId = _api.Session?.UserId;
        var pages = 0;

        while (pages < _options.MaxPagesPerCycle)
        {
            ct.ThrowIfCancellationRequested();
            // Cursor is read again on every page, so each request starts after the page before it.
            var page = await _api.GetChangesAsync(Cursor, _options.ChangesPageLimit, ct).ConfigureAwait(false);
            pages++;
            if (page is null)
            {
                break;
            }

            var applied = new List<DriveChangeEntry>();
            var ownCount = 0;
            foreach (var entry in page.Changes)
            {
                if (entry is null)
                {
                    continue;
                }

                if (IsOwnChange(entry, ownUserId))
                {
                    ownCount++;
                }
                else
                {
                    ApplyChange(entry);
                    applied.Add(entry);
                }
            }

            // The cursor only moves forward; a page that does not advance it changes nothing.
            if (page.NextCursor > Cursor)
            {
                Interlocked.Exchange(ref _cursor, page.NextCursor);
                // Saved after every page, so a failure later in the cycle resumes after the last
                // applied page.
                _cursorStore.Save(page.NextCursor);
                if (_metadataCache.Index is not null)
                {
                    _metadataCache.Index.Cursor = page.NextCursor;
                }
            }

            if (applied.Count > 0)
            {
                _log.Info($"SyncEngine: zastosowano {applied.Count} zmian(y) (pominięto własnych: {ownCount}).");
                RaiseChangesApplied(new SyncChangesAppliedEventArgs(applied, ownCount, Cursor));
            }
            else if (ownCount > 0)
            {
                _log.Debug($"SyncEngine: pominięto {ownCount} własnych zmian.");
            }

            // An empty page also ends the cycle even if HasMore is set, so the loop cannot spin on
            // empty pages.
            if (!page.HasMore || page.Changes.Count == 0)
            {
                break;
            }
        }

        if (pages >= _options.MaxPagesPerCycle)
        {
            _log.Info("SyncEngine: osiągnięto limit stron w cyklu — reszta delty w następnym przebiegu.");
        }
    }

    /// <summary>
    /// Czy zmianę wykonał bieżący użytkownik (porównanie identyfikatorów bez rozróżniania
    /// wielkości liter; brak któregoś z nich = zmiana cudza).
    /// </summary>
    private static bool IsOwnChange(DriveChangeEntry change, string? ownUserId)
    {
        if (string.IsNullOrEmpty(ownUserId) || string.IsNullOrEmpty(change.ActorUserId))
        {
            return false;
        }

        return string.Equals(change.ActorUserId, ownUserId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Aplikuje pojedynczą zmianę do pamięci podręcznych metadanych i zawartości.
    /// Błąd jest logowany i nie przerywa cyklu.
    /// </summary>
    private void ApplyChange(DriveChangeEntry change)
    {
        try
        {
            switch (change.ChangeType)
            {
                case DriveChangeKind.Created:
                case DriveChangeKind.Modified:
                    _metadataCache.Invalidate(change.Path);
                    _contentCache?.Invalidate(change.Path);
                    break;
                case DriveChangeKind.Deleted:
                    // A deletion drops the whole subtree because entries below the path no longer
                    // exist.
                    _metadataCache.InvalidateSubtree(change.Path);
                    _contentCache?.Invalidate(change.Path);
                    break;
                case DriveChangeKind.Moved:
                    if (!string.IsNullOrEmpty(change.OldPath))
                    {
                        // With a known old path the entries are moved, and content is invalidated
                        // at both the old and new paths.
                        _metadataCache.ApplyMove(change.OldPath, change.Path);
                        _contentCache?.Invalidate(change.OldPath);
                    }
                    else
                    {
                        // Without an old path, only the new location is known, so its subtree is
                        // invalidated.
                        _metadataCache.InvalidateSubtree(change.Path);
                    }

                    _contentCache?.Invalidate(change.Path);
                    break;
                default:
                    _metadataCache.Invalidate(change.Path);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Warning($"SyncEngine: nie udało się zastosować zmiany dla '{change.Path}'.", ex);
        }
    }

    /// <summary>
    /// Okresowa konserwacja pamięci podręcznych (co <c>MaintenanceInterval</c>): usuwa
    /// przeterminowane metadane i porządkuje pamięć podręczną zawartości.
    /// </summary>
    private async Task RunMaintenanceIfDueAsync(CancellationToken ct)
    {
        // The first maintenance happens one interval after construction, not at start.
        if (DateTime.UtcNow - _lastMaintenanceUtc < _options.MaintenanceInterval)
        {
            return;
        }

        _lastMaintenanceUtc = DateTime.UtcNow;

        try
        {
            var removed = _metadataCache.RemoveExpired();
            if (removed > 0)
            {
                _log.Debug($"SyncEngine: usunięto {removed} przeterminowanych wpisów metadanych.");
            }

            if (_contentCache is not null)
            {
                await _contentCache.CleanupAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.Warning("SyncEngine: błąd konserwacji pamięci podręcznych.", ex);
        }
    }

    /// <summary>
    /// Ustawia stan i zgłasza <see cref="StateChanged"/> tylko przy faktycznej zmianie.
    /// </summary>
    private void SetState(SyncState state, string? message = null)
    {
        bool changed;
        lock (_lifecycleGate)
        {
            // Compared and set under the lock; the event is raised outside it so handlers can read
            // State.
            changed = _state != state;
            _state = state;
        }

        if (!changed)
        {
            return;
        }

        try
        {
            StateChanged?.Invoke(this, new SyncStateChangedEventArgs(state, message));
        }
        catch (Exception ex)
        {
            _log.Warning("SyncEngine: błąd w obsłudze zdarzenia StateChanged.", ex);
        }
    }

    /// <summary>
    /// Zgłasza <see cref="ChangesApplied"/>; błąd obsługi zdarzenia nie przerywa cyklu.
    /// </summary>
    private void RaiseChangesApplied(SyncChangesAppliedEventArgs args)
    {
        try
        {
            ChangesApplied?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            _log.Warning("SyncEngine: błąd w obsłudze zdarzenia ChangesApplied.", ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warning("SyncEngine: błąd przy zwalnianiu zasobów.", ex);
        }

        // Disposed only after StopAsync, which has already signalled the loop to end.
        _wakeSignal.Dispose();
        _cycleGate.Dispose();
    }
}
