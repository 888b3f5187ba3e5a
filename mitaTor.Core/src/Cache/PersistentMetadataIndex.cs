using System.Text.Json;
using System.Text.Json.Serialization;

using mitaTor.Core.Logging;
using mitaTor.Core.Models;

namespace mitaTor.Core.Cache;

/// <summary>
/// Trwałe (między restartami programu) lustro metadanych — wpisy wartości
/// <see cref="DriveItem"/>, „ten folder jest kompletny" oraz kursor sync-feedu.
/// <para>
/// Lokalny plik indeksu jest wyłącznie pomocniczy i wyrzucalny: brak, uszkodzenie, nieobsługiwana
/// wersja albo inny właściciel pliku oznaczają start od pustego indeksu. Zapis jest atomowy
/// (plik tymczasowy → <c>File.Move</c>).
/// </para>
/// </summary>
/// <remarks>
/// Dostęp do stanu w pamięci chroni blokada; operacje na pliku są serializowane osobną blokadą
/// w obrębie instancji. Jedna instancja powinna obsługiwać jeden plik.
/// </remarks>
public sealed class PersistentMetadataIndex {
    /// <summary>
    /// A file whose version differs from this one is discarded on load.
    /// </summary>
    private const int WersjaFormatu = 1;

    /// <summary>
    /// Matching ignores case when reading, and null values are left out when writing to keep the
    /// file small.
    /// </summary>
    private static readonly JsonSerializerOptions Opcje = new() {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _filePath;
    private readonly IDriveLogger _log;

    private string? _wlasciciel;
    private long _kursor;

    private long _licznikZmian;
    private long _zapisanyLicznik;

    private readonly object _gate = new();
    private readonly object _ioGate = new();

    private readonly Dictionary<string, Wpis> _wpisy = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> _dzieci = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pelne = new(StringComparer.Ordinal);

    /// <param name="filePath">Pełna ścieżka pliku indeksu; <c>null</c> — domyślna lokalizacja
    /// w <c>%LOCALAPPDATA%</c>.</param>
    /// <param name="logger">Dziennik operacyjny; <c>null</c> — milczy.</param>
    public PersistentMetadataIndex(string? filePath = null, IDriveLogger? logger = null) {
        _log = logger ?? NullDriveLogger.Instance;
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "garvoLin", "index.json");
    }

    /// <summary>Pełna ścieżka pliku indeksu.</summary>
    public string FilePath => _filePath;

    /// <summary>Identyfikator właściciela indeksu (klucz konta) lub <c>null</c> dla indeksu sesyjnego.</summary>
    public string? Owner { get { lock (_gate) return _wlasciciel; } }

    /// <summary>Kursor sync-feedu — trwały między restartami; ustawienie faktycznie zmienionej
    /// wartości oznacza indeks do zapisu. Ustawienie tej samej wartości nie zmienia stanu zapisu.</summary>
    public long Cursor {
        get { lock (_gate) return _kursor; }
        set {
            lock (_gate) {
                if (_kursor != value) {
                    _kursor = value;
                    _licznikZmian++;
                }
            }
        }
    }

    /// <summary>Czy od ostatniego udanego zapisu (lub wczytania) wystąpiły zmiany.</summary>
    public bool IsDirty { get { lock (_gate) return _licznikZmian != _zapisanyLicznik; } }

    /// <summary>Liczba znanych wpisów.</summary>
    public int ItemCount { get { lock (_gate) return _wpisy.Count; } }

    /// <summary>Liczba katalogów oznaczonych jako kompletne.</summary>
    public int DirectoryCount { get { lock (_gate) return _pelne.Count; } }

    /// <summary>Czy indeks zna kompletną listę poziomu <b>głównego</b> konta.</summary>
    public bool HasBaseline { get { lock (_gate) return _pelne.Contains(string.Empty); } }

    /// <summary>
    /// Wczytuje indeks z pliku. Brak pliku, plik uszkodzony, wersja nieobsługiwana lub właściciel
    /// inny niż żądany — zaczyna od zera i zwraca <c>false</c> (indeks pozostaje pusty).
    /// Wywołanie resetuje kursor.
    /// </summary>
    /// <param name="ownerUserId">Żądany właściciel (klucz konta) albo <c>null</c> dla indeksu sesyjnego.</param>
    /// <returns>Czy wczytano dane zgodne z żądaniem.</returns>
    public bool Load(string? ownerUserId) {
        var owner = string.IsNullOrWhiteSpace(ownerUserId) ? null : ownerUserId.Trim();
        lock (_gate) {
            // The in-memory state is reset before any file access, so every early return below
            // leaves an empty index that belongs to the requested owner.
            WyczyscBezBlokady();
            _wlasciciel = owner;
            _kursor = 0;
            _licznikZmian = 0;
            _zapisanyLicznik = 0;
        }

        // A session index without an owner is never read from the file; Save refuses it as well.
        if (owner is null) {
            _log.Debug("PersistentMetadataIndex: brak identyfikatora konta — zaczynam od pustego indeksu.");
            return false;
        }

        PlikIndeksu? plik;
        try {
            lock (_ioGate) {
                if (!File.Exists(_filePath)) {
                    return false;
                }
                using var stream = File.OpenRead(_filePath);
                plik = JsonSerializer.Deserialize<PlikIndeksu>(stream, Opcje);
            }
        } catch (Exception ex) {
            _log.Warning("PersistentMetadataIndex: nie udało się odczytać '" + _filePath + "' — zaczynam od zera.", ex);
            return false;
        }

        if (plik is null || plik.Wersja != WersjaFormatu) {
            _log.Warning("PersistentMetadataIndex: plik indeksu ma nieznany format — zaczynam od zera.");
            return false;
        }

        // Porównanie właściciela bez rozróżniania wielkości liter.
        if (!string.Equals(plik.Wlasciciel, owner, StringComparison.OrdinalIgnoreCase)) {
            _log.Info("PersistentMetadataIndex: zapisany indeks należy do innego konta — zaczynam od zera.");
            return false;
        }

        try {
            lock (_gate) {
                // Entries from the file are accepted only when their stored path is already
                // normalized. Anything else is skipped rather than repaired, so the keys built
                // from the file match the keys built at runtime.
                foreach (var dto in plik.Wpisy ?? new List<WpisDto>()) {
                    if (dto is null || string.IsNullOrEmpty(dto.Path)) {
                        continue;
                    }
                    if (!JestKanoniczna(dto.Path)) {
                        continue; // pomiń wpis o niekanonicznej ścieżce
                    }

                    DodajBezBlokady(dto.Path, dto.IsFolder, dto.Size, NaUtc(dto.ModifiedUtc), dto.ETag);
                }

                foreach (var klucz in plik.PelneKatalogi ?? new List<string>()) {
                    // The empty string is the root key behind HasBaseline. It is accepted
                    // directly, and any other mark must already equal its own lowercase normalized
                    // key.
                    if (klucz is not null && JestKluczemKanonicznym(klucz)) {
                        _pelne.Add(klucz);
                    }
                }

                // The loaded state counts as saved. The counters are zeroed so IsDirty is false
                // right after a successful load.
                _kursor = plik.Kursor;
                _licznikZmian = 0;
                _zapisanyLicznik = 0;
            }
        } catch (Exception ex) {
            // A failure halfway through filling the index could leave partial data, so everything
            // is wiped to keep the empty-on-failure rule. Owner and cursor from the reset above
            // remain.
            lock (_gate) {
                WyczyscBezBlokady();
            }
            _log.Warning("PersistentMetadataIndex: zapisany indeks jest niespójny — zaczynam od zera.", ex);
            return false;
        }

        _log.Info($"PersistentMetadataIndex: wczytano {ItemCount} wpisów, {DirectoryCount} katalogów, kursor {Cursor}.");
        return true;
    }

    /// <summary>
    /// Zapisuje indeks atomowo (temp → <c>File.Move</c>).
    /// Błąd nie jest przekazywany dalej: utrata pliku indeksu jest operacyjnie niegroźna.
    /// </summary>
    /// <returns>Czy zapis się powiódł.</returns>
    public bool Save() {
        PlikIndeksu snap;
        long migawka;
        string tmpPath;
        lock (_gate) {
            if (_wlasciciel is null) {
                return false; // indeks sesyjny — nie ma gdzie zapisać
            }

            // The change counter is taken under the same lock as the snapshot, so it describes
            // exactly the state that goes to disk.
            migawka = _licznikZmian;
            snap = new PlikIndeksu {
                Wersja = WersjaFormatu,
                Wlasciciel = _wlasciciel,
                Kursor = _kursor,
                ZapisanoUtc = DateTime.UtcNow,
                Wpisy = _wpisy.Values.Select(w => new WpisDto {
                    Path = w.Sciezka,
                    IsFolder = w.Folder,
                    Size = w.Rozmiar,
                    ModifiedUtc = w.Zmodyfikowano,
                    ETag = w.ETag,
                }).ToList(),
                PelneKatalogi = _pelne.ToList(),
            };
            tmpPath = _filePath + ".tmp";
        }

        // Only the file operations run under _ioGate, so readers and writers of the in-memory
        // state are not blocked by disk I/O. Two concurrent saves still cannot interleave on the
        // same .tmp file.
        lock (_ioGate) {
            try {
                var katalog = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(katalog)) {
                    Directory.CreateDirectory(katalog);
                }

                using (var stream = File.Create(tmpPath)) {
                    JsonSerializer.Serialize(stream, snap, Opcje);
                }

                // Write to a temporary file first, then replace the target. A crash mid-write then
                // leaves either the old index or the new one, never a truncated file.
                File.Move(tmpPath, _filePath, overwrite: true);
            } catch (Exception ex) {
                _log.Warning("PersistentMetadataIndex: nie udało się zapisać '" + _filePath + "'.", ex);
                try {
                    if (File.Exists(tmpPath)) {
                        File.Delete(tmpPath);
                    }
                } catch (IOException) {
                    // osierocony plik tymczasowy jest nieszkodliwy
                } catch (UnauthorizedAccessException) {
                    // j.w.
                }

                return false;
            }
        }

        // Domknięcie statusu brudu tylko przy zgodności migawki licznika ze stanem tuż po zapisie
        // — zmiana wykonana w trakcie zapisu musi zostawić indeks brudnym.
        lock (_gate) {
            if (_licznikZmian == migawka) {
                _zapisanyLicznik = migawka;
            }
        }

        return true;
    }

    /// <summary>Zapisuje indeks tylko wtedy, gdy ma niezapisane zmiany.</summary>
    /// <returns>Czy wykonano zapis</returns>
    public bool SaveIfDirty() => IsDirty && Save();

    /// <summary>
    /// Czyści indeks w pamięci, ustawia właściciela i resetuje kursor. Plik nie jest zmieniany.
    /// </summary>
    /// <param name="ownerUserId">Właściciel indeksu na nowo lub <c>null</c> — indeks sesyjny.</param>
    public void Reset(string? ownerUserId) {
        lock (_gate) {
            WyczyscBezBlokady();
            _wlasciciel = string.IsNullOrWhiteSpace(ownerUserId) ? null : ownerUserId.Trim();
            _kursor = 0;
            // This counts as a change, but Save does nothing while the owner is null.
            _licznikZmian++;
        }
    }

    /// <summary>Usuwa plik indeksu z dysku. Brak pliku nie jest błędem.</summary>
    public void DeleteFile() {
        lock (_ioGate)
        try {
            if (File.Exists(_filePath)) {
                File.Delete(_filePath);
            }
        } catch (Exception ex) {
            _log.Warning("PersistentMetadataIndex: nie udało się usunąć '" + _filePath + "'.", ex);
        }
    }

    // ------------------------------------------------------------------
    // Odczyt i zasilanie: pojedyncza kopia stanu w pamięci, struktura dzieci
    // (do Move/Remove) i zestaw katalogów «kompletnych».
    // ------------------------------------------------------------------

    /// <summary>Odczytuje metadane pojedynczego wpisu (ścieżka kanoniczna, bez zależności od wielkości liter).</summary>
    /// <param name="path">Ścieżka wpisu.</param>
    /// <param name="item">Metadane lub <c>null</c>, jeśli wpisu nie ma.</param>
    /// <returns><c>true</c>, gdy wpis jest w indeksie.</returns>
    public bool TryGetItem(string path, out DriveItem? item) {
        string key = Klucz(path);
        lock (_gate) {
            // An empty key means the root, which never has an entry of its own, so it is rejected
            // here.
            if (key.Length > 0 && _wpisy.TryGetValue(key, out var wpis)) {
                item = NaElement(wpis);
                return true;
            }
        }

        item = null;
        return false;
    }

    /// <summary>Odczytuje bezpośrednie dzieci katalogu.</summary>
    /// <param name="path">Ścieżka katalogu.</param>
    /// <param name="items">Dzieci albo pusta lista, gdy <b>folder nie jest zanotowany jako «kompletny»</b>.</param>
    /// <returns><c>true</c> — folder jest «kompletny» i <paramref name="items"/> jest autorytatywną listą;
    /// <c>false</c> — listę trzeba pobrać od dostawcy.</returns>
    public bool TryGetListing(string path, out IReadOnlyList<DriveItem>? items) {
        string key = Klucz(path);
        lock (_gate) {
            if (_pelne.Contains(key)) {
                // A complete folder with no _dzieci set is a valid empty listing. It returns true
                // with zero items and does not fall through to "ask the provider".
                if (!_dzieci.TryGetValue(key, out var kids) || kids.Count == 0) {
                    items = Array.Empty<DriveItem>();
                    return true;
                }

                var lista = new List<DriveItem>(kids.Count);
                foreach (var dzieckoKlucz in kids) {
                    // This skips a child key that has no entry instead of failing. Every in-memory
                    // path that removes an entry also removes it from its parent's set, so this
                    // only covers inconsistent loaded data.
                    if (_wpisy.TryGetValue(dzieckoKlucz, out var wpis)) {
                        lista.Add(NaElement(wpis));
                    }
                }

                items = lista;
                return true;
            }
        }

        items = Array.Empty<DriveItem>();
        return false;
    }

    /// <summary>Zapisuje pojedynczy wpis łącznie z jego rodzicem w strukturze dzieci.</summary>
    /// <param name="item">Metadane (<c>null</c> nic nie robi).</param>
    /// <remarks>
    /// Pojedyncza wartość <b>nie</b> czyni rodzica kompletnym folderem.
    /// </remarks>
    public void SetItem(DriveItem item) {
        if (item is null || string.IsNullOrEmpty(item.Path)) {
            return;
        }

        lock (_gate) {
            if (DodajBezBlokady(item.Path, item.IsFolder, item.Size, item.ModifiedUtc, item.ETag)) {
                _licznikZmian++;
            }
        }
    }

    /// <summary>
    /// Ustawia pełną prawdę o katalogu <paramref name="path"/>: zapisuje bezpośrednie dzieci z
    /// <paramref name="items"/>, usuwa dotychczasowe dzieci (wraz z poddrzewami) nieobecne na liście
    /// i oznacza katalog jako kompletny. Wpisy, które nie są bezpośrednimi dziećmi, są pomijane.
    /// </summary>
    public void SetListing(string path, IEnumerable<DriveItem?>? items) {
        var parentKey = Klucz(path);
        IReadOnlyList<DriveItem?> lista = items as IReadOnlyList<DriveItem?> ?? items?.ToList() ?? (IReadOnlyList<DriveItem?>)Array.Empty<DriveItem>();
        lock (_gate) {
            List<string> staliDzieci;
            if (_dzieci.TryGetValue(parentKey, out var staliDzieciExisting) && staliDzieciExisting.Count > 0) {
                staliDzieci = new List<string>(staliDzieciExisting);
            } else {
                staliDzieci = [];
            }

            var now = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in lista) {
                if (item is null || string.IsNullOrEmpty(item.Path)) {
                    continue;
                }

                var childKey = Klucz(item.Path);
                // Only direct children of this folder are accepted. An item whose parent key
                // differs, including one deeper down, would otherwise be filed under another
                // folder while this one is marked complete.
                if (childKey.Length == 0 || !string.Equals(KluczRodzica(childKey), parentKey, StringComparison.Ordinal)) {
                    continue;
                }

                DodajBezBlokady(item.Path, item.IsFolder, item.Size, item.ModifiedUtc, item.ETag);
                now.Add(childKey);
            }

            // The old children are copied before new entries are added. Any old child missing from
            // the new listing is dropped together with its whole subtree, because its descendants
            // can no longer be reached.
            foreach (var stalyKey in staliDzieci) {
                if (!now.Contains(stalyKey)) {
                    UsunPoddrzewoBezBlokady(stalyKey);
                }
            }

            _pelne.Add(parentKey);
            _licznikZmian++;
        }
    }

    /// <summary>Usuwa wpis i wszystkie wpisy pod nim.</summary>
    /// <param name="path">Ścieżka.</param>
    public void Remove(string path) {
        var key = Klucz(path);
        if (key.Length == 0) {
            return;
        }

        lock (_gate) {
            UsunPoddrzewoBezBlokady(key);
            _licznikZmian++;
        }
    }

    /// <summary>Przenosi poddrzewo <paramref name="oldPath"/> (z potomnymi) pod <paramref name="newPath"/>.</summary>
    /// <param name="oldPath">Dawna ścieżka.</param>
    /// <param name="newPath">Nowa ścieżka.</param>
    public void Move(string oldPath, string newPath) {
        var oldKey = Klucz(oldPath);
        var newKey = Klucz(newPath);
        // Moving the root, into the root, or onto itself does nothing. Keys that differ only by
        // case also count as the same place.
        if (oldKey.Length == 0 || newKey.Length == 0 || string.Equals(oldKey, newKey, StringComparison.Ordinal)) {
            // Przeniesienie korzenia, do korzenia lub w to samo miejsce — nic do zrobienia.
            return;
        }

        var noweSystemowe = DrivePathUtil.Normalize(newPath);
        lock (_gate) {
            // Rewritten entries are collected before anything is removed. Removing first would
            // empty _dzieci, and the subtree walk would then find only the root.
            var poddrzewo = ZbierzPoddrzewoBezBlokady(oldKey);
            var przepisane = new List<Wpis>(poddrzewo.Count);
            foreach (var kluczStary in poddrzewo) {
                if (_wpisy.TryGetValue(kluczStary, out var wpis)) {
                    // Entries keep their original casing while keys are lowercase. The tail is
                    // therefore cut by length, for example oldKey "a/b" and entry "A/B/c.txt" give
                    // "c.txt". This relies on Normalize keeping the length and on ToLowerInvariant
                    // not changing lengths.
                    var ogonekStary = wpis.Sciezka.Length > oldKey.Length
                        ? wpis.Sciezka.Substring(oldKey.Length + 1)
                        : string.Empty;
                    var nowaSciezka = ogonekStary.Length == 0 ? noweSystemowe : noweSystemowe + "/" + ogonekStary;
                    przepisane.Add(wpis with { Sciezka = nowaSciezka });
                }
            }

            var pelnePod = _pelne.Where(k => JestPod(k, oldKey)).ToList();
            UsunPoddrzewoBezBlokady(oldKey);

            foreach (var wpis in przepisane) {
                DodajBezBlokady(wpis.Sciezka, wpis.Folder, wpis.Rozmiar, wpis.Zmodyfikowano, wpis.ETag);
            }

            foreach (var stary in pelnePod) {
                var ogonek = stary.Length > oldKey.Length ? stary.Substring(oldKey.Length + 1) : string.Empty;
                // A mark that was on the moved root itself maps to newKey. Deeper marks get the
                // tail appended to the normalized new path and are keyed again, so the result is
                // lowercase like every other key.
                _pelne.Add(ogonek.Length == 0 ? newKey : Klucz(noweSystemowe + "/" + ogonek));
            }

            _licznikZmian++;
        }
    }

    /// <summary>Zdejmuje z folderu etykietę «kompletny» (wpisy zostają).</summary>
    /// <param name="path">Ścieżka.</param>
    public void MarkStale(string path) {
        var key = Klucz(path);
        lock (_gate) {
            if (_pelne.Remove(key)) {
                _licznikZmian++;
            }
        }
    }

    /// <summary>Zrzuca całą zawartość; zostawia kursor i właściciela.</summary>
    public void Clear() {
        lock (_gate) {
            WyczyscBezBlokady();
            _licznikZmian++;
        }
    }

    /// <summary>
    /// The lookup key is the normalized path in lowercase invariant form, so lookups ignore case.
    /// The root becomes "".
    /// </summary>
    private static string Klucz(string path) => DrivePathUtil.Normalize(path).ToLowerInvariant();

    private static bool JestKanoniczna(string sciezka) => string.Equals(sciezka, DrivePathUtil.Normalize(sciezka), StringComparison.Ordinal);

    private static bool JestKluczemKanonicznym(string klucz) => klucz.Length == 0 || string.Equals(klucz, Klucz(klucz), StringComparison.Ordinal);

    private static string KluczRodzica(string klucz) {
        var indeks = klucz.LastIndexOf('/');
        return indeks >= 0 ? klucz.Substring(0, indeks) : string.Empty;
    }

    /// <summary>
    /// A boundary check stops "a/bc" from counting as under "a/b". The empty ancestor, meaning the
    /// root, contains everything.
    /// </summary>
    private static bool JestPod(string kandydat, string przodek) {
        if (przodek.Length == 0) {
            return true;
        }

        if (kandydat.Length < przodek.Length || !kandydat.StartsWith(przodek, StringComparison.Ordinal)) {
            return false;
        }

        return kandydat.Length == przodek.Length || kandydat[przodek.Length] == '/';
    }

    /// <summary>
    /// An unspecified Kind is taken as already being UTC. Local or UTC values are converted.
    /// </summary>
    private static DateTime? NaUtc(DateTime? wartosc) => wartosc is null
        ? null
        : wartosc.Value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(wartosc.Value, DateTimeKind.Utc)
            : wartosc.Value.ToUniversalTime();

    private static DriveItem NaElement(Wpis wpis) => new() {
        Path = wpis.Sciezka,
        Name = DrivePathUtil.GetName(wpis.Sciezka),
        IsFolder = wpis.Folder,
        Size = wpis.Rozmiar,
        ModifiedUtc = wpis.Zmodyfikowano,
        ETag = wpis.ETag,
    };

    /// <summary>Wstawia lub zastępuje wpis i dopisuje go do dzieci rodzica; zwraca <c>false</c>
    /// dla pustej ścieżki.</summary>
    private bool DodajBezBlokady(string sciezka, bool folder, long? rozmiar, DateTime? zmodyfikowano, string? etag) {
        // Entries store the normalized path with its casing kept for display. The dictionary key
        // is the lowercase form, so paths that differ only in case collide and the last one
        // written wins.
        var system = DrivePathUtil.Normalize(sciezka);
        if (system.Length == 0) {
            return false;
        }

        var key = system.ToLowerInvariant();

        _wpisy[key] = new Wpis(system, folder, rozmiar, zmodyfikowano, etag);

        // The parent's child set is created on demand. It is keyed by the parent key even when the
        // parent has no entry yet, for example the root "".
        var rodzic = KluczRodzica(key);
        if (!_dzieci.TryGetValue(rodzic, out var rodzenstwo)) {
            rodzenstwo = new HashSet<string>(StringComparer.Ordinal);
            _dzieci[rodzic] = rodzenstwo;
        }

        rodzenstwo.Add(key);
        return true;
    }

    /// <summary>
    /// This walks _dzieci iteratively with a stack, so deep trees cannot overflow the call stack.
    /// The result always includes the root key, even when it has no entry.
    /// </summary>
    private List<string> ZbierzPoddrzewoBezBlokady(string korzen) {
        var wynik = new List<string>();
        var stos = new Stack<string>();
        stos.Push(korzen);
        while (stos.Count > 0) {
            var biezacy = stos.Pop();
            wynik.Add(biezacy);
            if (_dzieci.TryGetValue(biezacy, out var dzieci)) {
                foreach (var dziecko in dzieci) {
                    stos.Push(dziecko);
                }
            }
        }

        return wynik;
    }

    private void UsunPoddrzewoBezBlokady(string korzen) {
        foreach (var key in ZbierzPoddrzewoBezBlokady(korzen)) {
            _wpisy.Remove(key);
            _dzieci.Remove(key);
            _pelne.Remove(key);
        }

        // The removed root is also unlinked from its parent's child set, so a listing of the
        // parent no longer returns it.
        if (_dzieci.TryGetValue(KluczRodzica(korzen), out var rodzenstwo)) {
            rodzenstwo.Remove(korzen);
        }
    }

    private void WyczyscBezBlokady() {
        _wpisy.Clear();
        _dzieci.Clear();
        _pelne.Clear();
    }

    private sealed record Wpis(string Sciezka, bool Folder, long? Rozmiar, DateTime? Zmodyfikowano, string? ETag);

    private sealed class PlikIndeksu {
        public int Wersja { get; set; }

        public string? Wlasciciel { get; set; }

        public long Kursor { get; set; }

        public DateTime ZapisanoUtc { get; set; }

        public List<WpisDto>? Wpisy { get; set; }

        public List<string>? PelneKatalogi { get; set; }
    }

    private sealed class WpisDto {
        /// <summary>
        /// Short property names keep the file small when it holds many entries. Renaming them
        /// breaks reading of existing files, which would then load as empty.
        /// </summary>
        [JsonPropertyName("F")]
        public bool IsFolder { get; set; }

        [JsonPropertyName("S")]
        public long? Size { get; set; }

        [JsonPropertyName("M")]
        public DateTime? ModifiedUtc { get; set; }

        [JsonPropertyName("E")]
        public string? ETag { get; set; }

        [JsonPropertyName("P")]
        public string Path { get; set; } = string.Empty;
    }
}
