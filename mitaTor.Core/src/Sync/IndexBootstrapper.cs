using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using mitaTor.Core.Api;
using mitaTor.Core.Cache;
using mitaTor.Core.Logging;
using mitaTor.Core.Models;

namespace mitaTor.Core.Sync;

/// <summary>
/// Wstępny, jednorazowy obchód całego drzewa dysku: wypełnia trwały indeks metadanych
/// i zapisuje w nim kursor delty, od którego <see cref="SyncEngine"/> może kontynuować.
///
/// <para>
/// Obchód przechodzi drzewo poziomami, listując katalogi równolegle ze stronicowaniem.
/// Kursor delty jest pobierany przed obchodem i zapisywany razem z indeksem dopiero
/// po pełnym przejściu drzewa.
/// </para>
///
/// <para>
/// Przerwany obchód zapisuje tylko zebrane fragmenty indeksu, bez kursora. Błąd obchodu
/// jest logowany i nie przerywa działania programu.
/// </para>
/// </summary>
public sealed class IndexBootstrapper
{
    /// <summary>
    /// Checked only after a whole level finishes, so the total can pass this cap by up to one
    /// level's worth of directories.
    /// </summary>
    private const int LimitKatalogow = 200_000;
    /// <summary>
    /// The root is depth 0, so at most 64 levels are listed before the walk stops.
    /// </summary>
    private const int LimitGlebokosci = 64;

    private readonly IGarvolinApiClient _api;
    private readonly PersistentMetadataIndex _index;
    private readonly IDriveLogger _log;
    private readonly int _rownolegle;
    private int _trwa;

    public IndexBootstrapper(
        IGarvolinApiClient api,
        PersistentMetadataIndex index,
        IDriveLogger? logger = null,
        int maxRownoleglychZadan = 5)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _log = logger ?? NullDriveLogger.Instance;
        // Keeps the worker count between 1 and 8; for example 20 becomes 8 and 0 becomes 1.
        _rownolegle = Math.Clamp(maxRownoleglychZadan, 1, 8);
    }

    /// <summary>Trwa obchód (ochrona przed uruchomieniem kilku jednocześnie).</summary>
    public bool IsRunning => Volatile.Read(ref _trwa) != 0;

    /// <summary>
    /// Postęp obchodu: zgłaszany po każdym ukończonym poziomie drzewa.
    /// </summary>
    public event EventHandler<IndexBootstrapProgressEventArgs>? Progress;

    /// <summary>
    /// Czy warto zlecić obchód: tylko gdy indeks nie ma jeszcze linii bazowej.
    /// </summary>
    public static bool PotrzebnyObchod(PersistentMetadataIndex index) => !index.HasBaseline;

    /// <summary>
    /// Jednorazowo przechodzi całe drzewo i zapisuje indeks z kursorem. Wywołanie przy już
    /// trwającym obchodzie zwraca <c>false</c>. Przerwany obchód nie zapisuje kursora.
    /// </summary>
    public async Task<bool> RunAsync(CancellationToken ct = default)
    {
        // Exchange makes the check and the set a single step, so a second caller returns false at
        // once instead of waiting.
        if (Interlocked.Exchange(ref _trwa, 1) != 0)
        {
            _log.Debug("IndexBootstrapper: obchód już trwa — pomijam kolejne żądanie.");
            return false;
        }

        try
        {
            return await ObejdzAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _log.Info("IndexBootstrapper: obchód drzewa przerwany.");
            // Zebrane fragmenty trafiają do indeksu, kursor pozostaje niezapisany.
            _index.SaveIfDirty();
            return false;
        }
        catch (Exception ex)
        {
            _log.Error("IndexBootstrapper: nieoczekiwany błąd obchodu drzewa.", ex);
            return false;
        }
        finally
        {
            // Reset in finally so a failed or cancelled walk does not block every later run.
            Volatile.Write(ref _trwa, 0);
        }
    }

    /// <summary>
    /// Rdzeń obchodu: przechodzi drzewo poziom po poziomie aż do limitu głębokości
    /// lub liczby katalogów.
    /// </summary>
    private async Task<bool> ObejdzAsync(CancellationToken ct)
    {
        if (!_api.IsAuthenticated)
        {
            _log.Debug("IndexBootstrapper: brak sesji — obchód pominięty.");
            return false;
        }

        var start = DateTime.UtcNow;

        // Kursor delty pobrany PRZED obchodem: zmiany wykonane w trakcie obchodu
        // trafią do pierwszej delty po nim.
        var kursor = 0L;
        try
        {
            // If this fails the cursor stays 0, and that 0 is still written to the index when the
            // walk completes.
            kursor = await _api.GetChangesCursorAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warning("IndexBootstrapper: nie udało się pobrać kursora zmian — obchód mimo to ruszy.", ex);
        }

        // The empty string stands for the drive root.
        var poziom = new List<string> { string.Empty };
        // Case-insensitive, so paths that differ only in letter case are listed once. The root is
        // pre-added so it is never queued again.
        var odwiedzone = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };
        var katalogow = 0;
        var elementow = 0;
        var bledow = 0;
        var glebokosc = 0;

        while (poziom.Count > 0 && glebokosc < LimitGlebokosci && !ct.IsCancellationRequested)
        {
            // A concurrent bag because workers add to it in parallel; the order of the next level
            // is not preserved.
            var nastepny = new ConcurrentBag<string>();
            var elementowNaPoziomie = 0;
            var bledowNaPoziomie = 0;

            // Cancelling ct makes this throw OperationCanceledException, which RunAsync catches
            // and handles as an interrupted walk.
            await Parallel.ForEachAsync(
                poziom,
                new ParallelOptions { MaxDegreeOfParallelism = _rownolegle, CancellationToken = ct },
                async (katalog, token) =>
                {
                    List<DriveItem> dzieci;
                    try
                    {
                        dzieci = await PobierzCalyKatalogAsync(katalog, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so cancellation is not counted as a listing error and the
                        // directory is not silently skipped.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Per-level counters are shared by all workers, hence the Interlocked
                        // updates.
                        Interlocked.Increment(ref bledowNaPoziomie);
                        _log.Warning(
                            $"IndexBootstrapper: nie udało się wylistować '{katalog}' — pomijam.", ex);
                        return;
                    }

                    // Called concurrently from several workers for different directories.
                    _index.SetListing(katalog, dzieci);
                    Interlocked.Add(ref elementowNaPoziomie, dzieci.Count);

                    foreach (var dziecko in dzieci)
                    {
                        // Folders without a path cannot be listed, so they are not descended into.
                        if (dziecko.IsFolder && !string.IsNullOrEmpty(dziecko.Path))
                        {
                            nastepny.Add(dziecko.Path);
                        }
                    }
                }).ConfigureAwait(false);

            // Counts every directory attempted on the level, including ones whose listing failed.
            katalogow += poziom.Count;
            elementow += elementowNaPoziomie;
            bledow += bledowNaPoziomie;

            // Saved after each level, so an interrupted walk keeps every finished level.
            _index.SaveIfDirty();
            ZglosPostep(katalogow, elementow);

            if (katalogow >= LimitKatalogow)
            {
                _log.Warning(
                    $"IndexBootstrapper: osiągnięto limit {LimitKatalogow} katalogów — kończę obchód.");
                break;
            }

            var nastepnyPoziom = new List<string>();
            foreach (var kolejny in nastepny)
            {
                // Duplicates are removed here, between levels, not while workers are still
                // running.
                if (odwiedzone.Add(kolejny))
                {
                    nastepnyPoziom.Add(kolejny);
                }
            }

            poziom = nastepnyPoziom;
            glebokosc++;
        }

        // Cancellation seen by the loop condition ends the walk without an exception; this path
        // also saves without the cursor.
        if (ct.IsCancellationRequested)
        {
            _index.SaveIfDirty();
            return false;
        }

        // A directory whose listing failed was skipped with its subtree, so the root loses its
        // complete mark and the next start walks again; the cursor stays unsaved.
        if (bledow > 0)
        {
            _index.MarkStale(string.Empty);
            _index.SaveIfDirty();
            return false;
        }

        // Kursor zapisuje się DOPIERO po pełnym obejściu — przerwany obchód nie zostawia
        // kursora bez kompletnego indeksu.
        _index.Cursor = kursor;
        // Also reached when the depth or directory limit ended the walk, so the cursor is saved in
        // those cases too.
        _index.Save();

        var czas = DateTime.UtcNow - start;
        _log.Info(
            $"IndexBootstrapper: zindeksowano {elementow} elementów w {katalogow} katalogach " +
            $"w {czas.TotalSeconds:0.#} s (błędów: {bledow}, kursor {kursor}).");
        return true;
    }

    /// <summary>
    /// Całość jednego katalogu ze stronicowaniem listingu do wyczerpania.
    /// </summary>
    private async Task<List<DriveItem>> PobierzCalyKatalogAsync(string sciezka, CancellationToken ct)
    {
        var wynik = new List<DriveItem>();
        string? zetonStrony = null;

        do
        {
            // Checked before each page so a long listing stops promptly.
            ct.ThrowIfCancellationRequested();
            var strona = await _api.ListAsync(sciezka, zetonStrony, ct).ConfigureAwait(false);
            if (strona.Items.Count > 0)
            {
                wynik.AddRange(strona.Items);
            }

            zetonStrony = strona.NextPageToken;

            // Bezpiecznik na katalogi z setkami tysięcy pozycji.
            if (!string.IsNullOrEmpty(zetonStrony) && wynik.Count > LimitElementowNaKatalog)
            {
                break;
            }
        }
        while (!string.IsNullOrEmpty(zetonStrony));

        return wynik;
    }

    private const int LimitElementowNaKatalog = 500_000;

    private void ZglosPostep(int katalogow, int elementow)
    {
        try
        {
            // Handler exceptions are logged and swallowed so progress reporting cannot abort the
            // walk.
            Progress?.Invoke(this, new IndexBootstrapProgressEventArgs(katalogow, elementow));
        }
        catch (Exception ex)
        {
            _log.Warning("IndexBootstrapper: błąd w obsłudze zdarzenia Progress.", ex);
        }
    }
}

/// <summary>
/// Postęp wstępnego obchodu drzewa (po zakończeniu poziomu).
/// </summary>
public sealed class IndexBootstrapProgressEventArgs : EventArgs
{
    public IndexBootstrapProgressEventArgs(int katalogow, int elementow)
    {
        Directories = katalogow;
        Items = elementow;
    }

    /// <summary>Liczba obejrzanych katalogów.</summary>
    public int Directories { get; }

    /// <summary>Liczba zindeksowanych elementów.</summary>
    public int Items { get; }
}
