/*
 * Runs the tray icon that controls the virtual drive's lifecycle on the UI thread. A short startup
 * timer calls InicjalizujAsync once the message loop is running; it restores the session, prepares
 * the persistent metadata index, and then either mounts or asks for login. Menu clicks, a double
 * click and named wait handles polled by a timer all lead into the same login, mount, remount,
 * logout and exit methods. Every visible state change goes through UstawStan. Reports from worker
 * or Dokan threads are marshalled back through a hidden control first. The index is saved every
 * minute, on logout, on exit and when the session ends.
 */
using System.Diagnostics;
using System.Threading;
using mitaTor.Core;
using mitaTor.Core.Api;
using mitaTor.Core.Cache;
using mitaTor.Core.Logging;
using mitaTor.Core.Sync;
using mitaTor.Windows.FileSystem;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Microsoft.Win32;

namespace mitaTor.Windows.Ui;

/// <summary>
/// Główna logika aplikacji w zasobniku systemowym: montowanie, rozłączanie, logowanie, ustawienia i menu.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Aktualnie działający kontekst instancji.
    /// </summary>
    public static TrayApplicationContext? Current { get; private set; }

    /// <summary>
    /// Polled without blocking by the signal timer; when set, it triggers the same action as a
    /// double click on the icon.
    /// </summary>
    private readonly EventWaitHandle _sygnalPokazOkno;
    /// <summary>
    /// Optional; when set, it triggers ZakonczAsync from the signal timer. Its check runs before
    /// the show-window check.
    /// </summary>
    private readonly EventWaitHandle? _sygnalZakoncz;
    /// <summary>
    /// Chooses how InicjalizujAsync asks for login when no session is restored: a clickable balloon
    /// when true, the login dialog at once when false.
    /// </summary>
    private readonly bool _startAutomatyczny;

    private readonly IDriveLogger _log = FileDriveLogger.Instance;
    private readonly NotifyIcon _ikona;
    private readonly DriveMountService _mount = new();
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _pozycjaStan = new();
    private readonly ToolStripMenuItem _pozycjaOtworz = new();
    private readonly ToolStripMenuItem _pozycjaUstawienia = new();
    private readonly ToolStripMenuItem _pozycjaZaloguj = new();
    private readonly ToolStripMenuItem _pozycjaWyloguj = new();
    private readonly ToolStripMenuItem _pozycjaZakoncz = new();
    private readonly System.Windows.Forms.Timer _timerStartu = new();
    private readonly System.Windows.Forms.Timer _timerSygnalu = new();
    private readonly System.Windows.Forms.Timer _timerIndeksu = new();
    /// <summary>
    /// Never shown; it only provides a UI-thread handle for InvokeRequired and BeginInvoke from
    /// background threads.
    /// </summary>
    private readonly Control _marshaller = new();

    private AppSettings _ustawienia;
    private IGarvolinApiClient? _klient;
    private PersistentMetadataIndex? _indeks;
    /// <summary>
    /// Token source of the background index walk that is running now; it is cancelled when a new
    /// walk starts, on logout and on exit.
    /// </summary>
    private CancellationTokenSource? _obchodCts;
    /// <summary>
    /// Last state passed to UstawStan. ObsluzGlowneKlikniecie reads it to avoid starting a second
    /// mount while one is in progress.
    /// </summary>
    private ConnectionState _stan = ConnectionState.Rozlaczony;
    /// <summary>
    /// One-shot action for the balloon shown most recently; each PokazDymek call replaces it, even
    /// with null.
    /// </summary>
    private Action? _akcjaPoKlikniecuDymka;
    private LoginForm? _oknoLogowania;
    private SettingsForm? _oknoUstawien;
    /// <summary>
    /// Set once by ZakonczAsync; it makes exit run only once and makes ReportSyncing ignore later
    /// reports.
    /// </summary>
    private bool _zamykanie;

    public TrayApplicationContext(bool startAutomatyczny, EventWaitHandle sygnalPokazOkno, EventWaitHandle? sygnalZakoncz = null)
    {
        // Published through the static Current so that other code can reach this instance, for
        // example to call ReportSyncing; Dispose clears it.
        Current = this;
        _startAutomatyczny = startAutomatyczny;
        _sygnalPokazOkno = sygnalPokazOkno;
        _sygnalZakoncz = sygnalZakoncz;

        AppPaths.EnsureCreated();
        _ustawienia = AppSettingsStore.Load();

        // Uchwyt Control tworzymy od razu w wątku UI, aby BeginInvoke działało z wątków tła.
        _ = _marshaller.Handle;

        _ikona = new NotifyIcon
        {
            Icon = AppIcons.Disconnected,
            Text = "garvoLin — rozłączono",
            Visible = true,
            ContextMenuStrip = _menu
        };
        // Double click and the show-window signal share one handler, so they behave the same way.
        _ikona.DoubleClick += (_, _) => ObsluzGlowneKlikniecie();
        _ikona.BalloonTipClicked += (_, _) =>
        {
            // The action is cleared before it is invoked, so a balloon click runs it at most once,
            // and any new action set by the invoked code is not overwritten.
            var akcja = _akcjaPoKlikniecuDymka;
            _akcjaPoKlikniecuDymka = null;
            akcja?.Invoke();
        };

        ZbudujMenu();

        _mount.MountFaulted += ObsluzAwarieDysku;
        SystemEvents.SessionEnding += ObsluzKoniecSesji;

        // Inicjalizacja odbywa się już po wejściu w pętlę komunikatów aplikacji.
        _timerStartu.Interval = 100;
        // Stop comes first so that the 100 ms timer cannot tick again while the asynchronous
        // initialization is still awaiting.
        _timerStartu.Tick += async (_, _) =>
        {
            _timerStartu.Stop();
            await InicjalizujAsync();
        };
        _timerStartu.Start();

        // Okresowy zapis indeksu metadanych.
        _timerIndeksu.Interval = 60_000;
        // Fires every 60 000 ms, or once a minute. The timer only starts after PrzygotujIndeks has
        // loaded an index, and it is stopped on logout and exit.
        _timerIndeksu.Tick += async (_, _) => await ZapiszIndeksAsync();

        // Watcher pokazania okna i żądań zamknięcia. W jednym ticku sprawdzane są oba zdarzenia.
        if (_sygnalPokazOkno is not null || _sygnalZakoncz is not null)
        {
            _timerSygnalu.Interval = 700;
            _timerSygnalu.Tick += async (_, _) =>
            {
                try
                {
                    // Both checks use a zero timeout, so a tick never blocks the UI thread. If
                    // both handles are set, only exit is handled in that tick.
                    if (_sygnalZakoncz is not null && _sygnalZakoncz.WaitOne(0))
                    {
                        // Awaited inside the try, so a failure after the first await is also
                        // swallowed here and does not escape the timer's event handler.
                        await ZakonczAsync();
                    }
                    else if (_sygnalPokazOkno is not null && _sygnalPokazOkno.WaitOne(0))
                    {
                        ObsluzGlowneKlikniecie();
                    }
                }
                catch
                {
                    // Uchwyt mógł być w tym czasie usunięty przez deinstalator.
                }
            };
            _timerSygnalu.Start();
        }
    }

    /// <summary>
    /// Order of the menu: a disabled status line, drive actions, account actions, then exit, with
    /// separators between the groups.
    /// </summary>
    private void ZbudujMenu()
    {
        _pozycjaStan.Enabled = false;
        _pozycjaStan.Text = "Rozłączono";

        _pozycjaOtworz.Text = "Otwórz dysk";
        _pozycjaOtworz.Click += (_, _) => OtworzDysk();

        _pozycjaUstawienia.Text = "Ustawienia";
        _pozycjaUstawienia.Click += (_, _) => PokazUstawienia();

        _pozycjaZaloguj.Text = "Zaloguj";
        _pozycjaZaloguj.Click += async (_, _) => await PokazLogowanieAsync();

        _pozycjaWyloguj.Text = "Wyloguj";
        _pozycjaWyloguj.Click += async (_, _) => await WylogujAsync();

        _pozycjaZakoncz.Text = "Zakończ";
        _pozycjaZakoncz.Click += async (_, _) => await ZakonczAsync();

        _menu.Items.Add(_pozycjaStan);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_pozycjaOtworz);
        _menu.Items.Add(_pozycjaUstawienia);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_pozycjaZaloguj);
        _menu.Items.Add(_pozycjaWyloguj);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_pozycjaZakoncz);
    }

    /// <summary>
    /// Single place that maps a state onto the status text, enabled and visible menu items, icon
    /// and tooltip. "Active" means Polaczony or Synchronizacja, so during Laczenie the menu still
    /// offers Zaloguj and the icon shows as disconnected.
    /// </summary>
    private void UstawStan(ConnectionState stan)
    {
        _stan = stan;
        var zalogowany = _klient?.Session?.Email;
        var aktywny = stan is ConnectionState.Polaczony or ConnectionState.Synchronizacja;

        var opis = stan switch
        {
            ConnectionState.Polaczony => string.IsNullOrWhiteSpace(zalogowany) ? "Połączono" : $"Połączono jako {zalogowany}",
            ConnectionState.Synchronizacja => "Synchronizacja...",
            ConnectionState.Laczenie => "Łączenie...",
            _ => "Rozłączono"
        };

        _pozycjaStan.Text = opis;
        // Opening the drive depends on whether it is mounted, not on the state passed in.
        _pozycjaOtworz.Enabled = _mount.IsMounted;
        _pozycjaZaloguj.Visible = !aktywny;
        _pozycjaWyloguj.Visible = aktywny;
        _ikona.Icon = aktywny ? AppIcons.Connected : AppIcons.Disconnected;

        var tekst = _mount.IsMounted ? $"garvoLin ({_mount.MountedLetter}:) — {opis}" : $"garvoLin — {opis}";
        // Long tooltips are cut down. For example, a 70-character text becomes its first 60
        // characters plus "..." for 63 in total; a 63-character text is kept unchanged.
        _ikona.Text = tekst.Length > 63 ? tekst[..60] + "..." : tekst;
    }

    /// <summary>
    /// Raportuje zmianę stanu synchronizacji zwrotnej dysku wirtualnego (wywoływane z wątków roboczych).
    /// </summary>
    public void ReportSyncing(bool trwa)
    {
        if (_zamykanie)
        {
            return;
        }

        if (_marshaller.InvokeRequired)
        {
            // The mount check runs inside the queued callback, at the moment it executes, so a
            // report that arrives after an unmount cannot switch the status back to connected.
            _marshaller.BeginInvoke(() =>
            {
                if (!_mount.IsMounted)
                {
                    return;
                }

                UstawStan(trwa ? ConnectionState.Synchronizacja : ConnectionState.Polaczony);
            });
            return;
        }

        if (!_mount.IsMounted)
        {
            return;
        }

        UstawStan(trwa ? ConnectionState.Synchronizacja : ConnectionState.Polaczony);
    }

    /// <summary>
    /// Prefers the non-blank UserId and falls back to Email. For example, UserId "" with Email
    /// "a@b" gives "a@b"; with no session the result is null.
    /// </summary>
    private string? TozsamoscKonta() => _klient?.Session is { } sesja
        ? (string.IsNullOrWhiteSpace(sesja.UserId) ? sesja.Email : sesja.UserId)
        : null;

    private void PrzygotujIndeks()
    {
        // Without an account identity, no index is loaded and the periodic save timer is not
        // started.
        var tozsamosc = TozsamoscKonta();
        if (string.IsNullOrWhiteSpace(tozsamosc))
        {
            return;
        }

        try
        {
            // Created once and reused; WylogujAsync sets the field to null, so the next login
            // creates a new instance. Load receives the identity, so the index is loaded for that
            // account.
            _indeks ??= new PersistentMetadataIndex(AppPaths.IndexFile, _log);
            _indeks.Load(tozsamosc);
            MetadataIndexProvider.Ustaw(_indeks);
            _timerIndeksu.Interval = 60_000;
            _timerIndeksu.Start();
        }
        catch (Exception ex)
        {
            // Failure only disables the persistent index; login and mounting go on without it.
            _log.Warning("Nie udało się przygotować trwałego indeksu metadanych.", ex);
        }
    }

    private void UruchomIndeksowanieWTle()
    {
        if (_indeks is null || _klient is null || !_klient.IsAuthenticated)
        {
            return;
        }

        // Skips the tree walk when the index already loaded from disk is judged enough.
        if (!IndexBootstrapper.PotrzebnyObchod(_indeks))
        {
            _log.Info("Indeks metadanych wczytany z dysku — obchód drzewa niepotrzebny.");
            return;
        }

        var cts = new CancellationTokenSource();
        // Any earlier walk is cancelled before its source is replaced, so only the newest walk
        // keeps a live token.
        _obchodCts?.Cancel();
        _obchodCts = cts;
        var token = cts.Token;
        var bootstrapper = new IndexBootstrapper(_klient, _indeks, _log, 5);

        // CancellationToken.None lets the task always start; cancellation reaches the bootstrapper
        // only through its own token. Errors are logged rather than left unobserved.
        _ = Task.Run(
            async () =>
            {
                try
                {
                    await bootstrapper.RunAsync(token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.Warning("Wstępne indeksowanie zakończyło się błędem.", ex);
                }
            },
            CancellationToken.None);
    }

    private Task ZapiszIndeksAsync()
    {
        // Captured into a local, so when WylogujAsync or ZakonczAsync changes the field later, the
        // save already queued still works on this instance.
        var indeks = _indeks;
        if (indeks is null)
        {
            return Task.CompletedTask;
        }

        // Saving runs on the thread pool to keep the UI responsive. Errors are logged, so the
        // returned task never faults and callers can await it without a try.
        return Task.Run(() =>
        {
            try
            {
                indeks.SaveIfDirty();
            }
            catch (Exception ex)
            {
                _log.Warning("Nie udało się zapisać indeksu metadanych.", ex);
            }
        });
    }

    private async Task InicjalizujAsync()
    {
        // A missing driver only produces a warning; initialization continues so that login still
        // works, and mounting reports the problem again later.
        if (!MitaTorMounter.IsDokanDriverInstalled())
        {
            PokazBrakDokana();
        }

        _klient = ApiClientProvider.GetOrCreate(_ustawienia);
        if (_klient is null)
        {
            UstawStan(ConnectionState.Rozlaczony);
            PokazDymek("garvoLin", ApiClientProvider.LastError ?? "Klient API jest niedostępny.", ToolTipIcon.Warning);
            return;
        }

        UstawStan(ConnectionState.Laczenie);

        var sesjaWazna = false;
        try
        {
            // An exception here is treated the same as an expired session, so the user is then
            // asked to log in.
            sesjaWazna = await _klient.RestoreSessionAsync();
        }
        catch (Exception ex)
        {
            _log.Warning("Nie udało się przywrócić sesji.", ex);
        }

        if (sesjaWazna)
        {
            _log.Info($"Przywrócono sesję: {_klient.Session?.Email}");
            PrzygotujIndeks();
            if (_ustawienia.AutoMount)
            {
                await ZamontujAsync(pokazDymekPoSukcesie: true);
            }
            else
            {
                UstawStan(ConnectionState.Polaczony);
            }

            return;
        }

        UstawStan(ConnectionState.Rozlaczony);
        if (_startAutomatyczny)
        {
            // On an automatic start, the dialog is not opened unasked; the login opens only if the
            // balloon is clicked.
            PokazDymek("garvoLin", "Zaloguj się, aby zamontować dysk.", ToolTipIcon.Info, () => _ = PokazLogowanieAsync());
        }
        else
        {
            await PokazLogowanieAsync();
        }
    }

    private async Task PokazLogowanieAsync()
    {
        // A login window that is still open is brought to the front instead of opening a second
        // one. The finally block clears the field when the dialog closes.
        if (_oknoLogowania is not null && !_oknoLogowania.IsDisposed)
        {
            _oknoLogowania.Activate();
            return;
        }

        _klient ??= ApiClientProvider.GetOrCreate(_ustawienia);

        using var okno = new LoginForm(_klient);
        _oknoLogowania = okno;

        try
        {
            if (okno.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // The address from the dialog's session is preferred, then the client's session, then
            // an empty string, so the log and balloon always get a value.
            var email = okno.Session?.Email ?? _klient?.Session?.Email ?? string.Empty;
            _log.Info($"Zalogowano: {email}");
            PokazDymek("garvoLin", $"Zalogowano jako {email}.", ToolTipIcon.Info);

            PrzygotujIndeks();
            // No success balloon here, because the login balloon has just been shown.
            await ZamontujAsync(pokazDymekPoSukcesie: false);
        }
        finally
        {
            _oknoLogowania = null;
        }
    }

    private async Task WylogujAsync()
    {
        // Shown as an active state while the index is saved and the drive is unmounted, so the
        // Wyloguj item stays visible until the logout completes.
        UstawStan(ConnectionState.Synchronizacja);

        // Metadane mają zostać także po wylogowaniu, aby kolejne logowanie było szybkie, ale po kliknięciu
        // "Wyloguj" przerywana jest trwająca indeksacja i indeks trafia na dysk.
        _obchodCts?.Cancel();
        _timerIndeksu.Stop();
        await ZapiszIndeksAsync();
        // The index is saved before it is detached from the provider and before the drive is
        // unmounted, so changes made up to this point are written to disk.
        MetadataIndexProvider.Ustaw(null);
        _indeks = null;

        await _mount.UnmountAsync();

        try
        {
            if (_klient is not null)
            {
                // A failed server logout is only logged; the state below still returns to
                // disconnected, because the drive is already unmounted.
                await _klient.LogoutAsync();
            }
        }
        catch (Exception ex)
        {
            _log.Warning("Błąd przy wylogowywaniu.", ex);
        }

        _log.Info("Wylogowano.");
        UstawStan(ConnectionState.Rozlaczony);
        PokazDymek("garvoLin", "Wylogowano. Dysk został odmontowany.", ToolTipIcon.Info);
    }

    /// <summary>
    /// Sets the state to Laczenie for the whole mount, and every failure path ends in Rozlaczony
    /// with a balloon. Because of this, callers may start it without awaiting it.
    /// </summary>
    private async Task ZamontujAsync(bool pokazDymekPoSukcesie)
    {
        if (_klient is null || !_klient.IsAuthenticated)
        {
            UstawStan(ConnectionState.Rozlaczony);
            return;
        }

        UstawStan(ConnectionState.Laczenie);

        try
        {
            await _mount.MountAsync(_klient, _ustawienia);
            UstawStan(ConnectionState.Polaczony);
            // The index walk starts only after a successful mount, using the client that was just
            // authenticated.
            UruchomIndeksowanieWTle();
            if (pokazDymekPoSukcesie)
            {
                PokazDymek("garvoLin", $"Dysk {_mount.MountedLetter}: jest gotowy.", ToolTipIcon.Info, OtworzDysk);
            }
        }
        catch (DokanMissingException)
        {
            UstawStan(ConnectionState.Rozlaczony);
            PokazBrakDokana();
        }
        catch (GarvolinApiException ex) when (ex.IsTransient)
        {
            UstawStan(ConnectionState.Rozlaczony);
            _log.Error("Błąd sieci przy montowaniu dysku.", ex);
            PokazDymek("garvoLin — błąd sieci", "Brak połączenia z serwerem garvoLin. Dysk nie został zamontowany.", ToolTipIcon.Error);
        }
        catch (Exception ex)
        {
            UstawStan(ConnectionState.Rozlaczony);
            _log.Error("Nie udało się zamontować dysku.", ex);
            PokazDymek("garvoLin", ex.Message, ToolTipIcon.Error);
        }
    }

    private void ObsluzAwarieDysku(Exception ex)
    {
        // Zdarzenie może przyjść z wątku Dokan — UI aktualizujemy w wątku UI.
        if (_marshaller.InvokeRequired)
        {
            // Both branches do the same thing; the queued one runs later on the UI thread, and ex
            // is captured for it.
            _marshaller.BeginInvoke(() =>
            {
                UstawStan(ConnectionState.Rozlaczony);
                PokazDymek("garvoLin", $"Dysk został odłączony: {ex.Message}", ToolTipIcon.Error);
            });
            return;
        }

        UstawStan(ConnectionState.Rozlaczony);
        PokazDymek("garvoLin", $"Dysk został odłączony: {ex.Message}", ToolTipIcon.Error);
    }

    /// <summary>
    /// A double click, or a show-window signal, opens the drive when it is mounted. Otherwise it
    /// mounts when signed in and no mount is under way, or asks for login when not signed in.
    /// </summary>
    private void ObsluzGlowneKlikniecie()
    {
        if (_mount.IsMounted)
        {
            OtworzDysk();
        }
        else if (_klient?.IsAuthenticated == true)
        {
            // This is fire-and-forget, because ZamontujAsync catches and reports its own failures.
            // While "Łączenie..." a mount is already in progress, so no second one is started.
            if (_stan != ConnectionState.Laczenie)
            {
                _ = ZamontujAsync(pokazDymekPoSukcesie: true);
            }
        }
        else
        {
            _ = PokazLogowanieAsync();
        }
    }

    private void OtworzDysk()
    {
        if (!_mount.IsMounted)
        {
            PokazDymek("garvoLin", "Dysk nie jest zamontowany.", ToolTipIcon.Warning);
            return;
        }

        try
        {
            // Opens Explorer at the drive root; for example, the letter G gives the argument
            // "G:\".
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"{_mount.MountedLetter}:\\",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _log.Warning("Nie udało się otworzyć Eksploratora.", ex);
            PokazDymek("garvoLin", $"Nie udało się otworzyć dysku: {ex.Message}", ToolTipIcon.Error);
        }
    }

    private void PokazUstawienia()
    {
        // Same pattern as the login window: an open settings window is activated, and the field is
        // cleared when the dialog closes.
        if (_oknoUstawien is not null && !_oknoUstawien.IsDisposed)
        {
            _oknoUstawien.Activate();
            return;
        }

        using var okno = new SettingsForm(_ustawienia);
        _oknoUstawien = okno;

        try
        {
            if (okno.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // The new settings are always stored. A remount happens only if the dialog asks for
            // one and a drive is mounted; otherwise, the next mount uses the new settings.
            var przemontowanie = okno.RequiresRemount;
            _ustawienia = okno.UpdatedSettings;

            if (przemontowanie && _mount.IsMounted)
            {
                _ = PrzemontujAsync();
            }
            else
            {
                // Reapplies the current state so that the menu and tooltip are refreshed without a
                // state change.
                UstawStan(_stan);
            }
        }
        finally
        {
            _oknoUstawien = null;
        }
    }

    private async Task PrzemontujAsync()
    {
        UstawStan(ConnectionState.Laczenie);
        // Unmounts first, then mounts again with the settings that PokazUstawienia has just
        // stored.
        await _mount.UnmountAsync();
        await ZamontujAsync(pokazDymekPoSukcesie: true);
    }

    /// <summary>
    /// Sprawdza, czy deinstalator zasygnalizował trwającą deinstalację.
    /// </summary>
    private static bool TrwaDeinstalacja()
    {
        try
        {
#pragma warning disable CA1416 // Uchwyty kernel używane wyłącznie w Windows.
            // A handle that does not exist means no uninstall is in progress. A handle that exists
            // but is not set also returns false.
            if (!EventWaitHandle.TryOpenExisting("mitaTor.Odinstalowanie.v1", out var uchwyt))
            {
                return false;
            }
#pragma warning restore CA1416

            using (uchwyt)
            {
#pragma warning disable CA1416
                return uchwyt.WaitOne(0);
#pragma warning restore CA1416
            }
        }
        catch
        {
            // Any failure to open or poll the handle is treated as "no uninstall".
            return false;
        }
    }

    private async Task ZakonczAsync()
    {
        // A second exit request, from the menu or the signal timer, returns at once.
        if (_zamykanie)
        {
            return;
        }

        _zamykanie = true;
        _pozycjaZakoncz.Enabled = false;
        _pozycjaStan.Text = "Kończenie pracy...";

        // The timers are stopped first, so no new tick can start initialization, a save, a mount
        // or another exit while shutting down.
        _timerSygnalu.Stop();
        _timerStartu.Stop();
        _timerIndeksu.Stop();
        _obchodCts?.Cancel();

        // Przed odmontowaniem dysku zapisujemy indeks.
        await ZapiszIndeksAsync();

        await _mount.UnmountAsync();

        // Podczas deinstalacji wyłączamy autostart.
        if (TrwaDeinstalacja())
        {
            try
            {
                AutostartManager.SetEnabled(false);
            }
            catch
            {
                // Wpis mógł już zostać usunięty.
            }
        }

        // The icon is hidden before ExitThread ends the message loop, so no icon is left in the
        // tray.
        _ikona.Visible = false;
        _log.Info("Zamknięto aplikację.");
        ExitThread();
    }

    /// <summary>
    /// Works synchronously because the handler has to finish its work before it returns. Every step
    /// is inside one try, so a failure skips the remaining steps quietly.
    /// </summary>
    private void ObsluzKoniecSesji(object sender, SessionEndingEventArgs e)
    {
        try
        {
            // Windows daje aplikacji ograniczony czas na reakcję na wyłączenie systemu.
            _indeks?.SaveIfDirty();
            _mount.UnmountAsync().GetAwaiter().GetResult();
            _ikona.Visible = false;
        }
        catch
        {
            // System może zabić proces w dowolnym momencie.
        }
    }

    /// <summary>
    /// Pokazuje powiadomienie balonowe; opcjonalna akcja wykonuje się po kliknięciu w nie.
    /// </summary>
    private void PokazDymek(string tytul, string tresc, ToolTipIcon ikona, Action? poKlikniecu = null)
    {
        try
        {
            // Stores the click action before the balloon is shown. A newer balloon replaces the
            // action of an earlier one that was not clicked.
            _akcjaPoKlikniecuDymka = poKlikniecu;
            _ikona.BalloonTipTitle = tytul;
            _ikona.BalloonTipText = tresc;
            _ikona.BalloonTipIcon = ikona;
            // Requests a display time of 8000 ms. Failures are only logged, so a notification can
            // never interrupt the calling flow.
            _ikona.ShowBalloonTip(8000);
        }
        catch (Exception ex)
        {
            _log.Warning("Nie udało się pokazać powiadomienia.", ex);
        }
    }

    private void PokazBrakDokana()
    {
        // Clicking the balloon opens the driver download page.
        PokazDymek(
            "garvoLin — brak sterownika Dokan",
            "Zainstaluj sterownik Dokan, aby zamontować dysk. Kliknij, aby otworzyć stronę pobierania.",
            ToolTipIcon.Warning,
            OtworzStroneDokana);
    }

    private void OtworzStroneDokana()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://github.com/dokan-dev/dokany/releases",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _log.Warning("Nie udało się otworzyć strony sterownika Dokan.", ex);
            // If the browser cannot be started, the address is shown in a message box instead.
            MessageBox.Show(
                "Pobierz sterownik Dokan ze strony:\nhttps://github.com/dokan-dev/dokany/releases",
                "garvoLin",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // SystemEvents is static and holds the handler, so without unsubscribing, this
            // instance would stay reachable and its handler could still run after disposal.
            SystemEvents.SessionEnding -= ObsluzKoniecSesji;
            _timerStartu.Dispose();
            _timerSygnalu.Dispose();
            _timerIndeksu.Dispose();
            _obchodCts?.Dispose();
            _marshaller.Dispose();
            _mount.Dispose();
            // Hidden before it is disposed, so that no icon is left in the tray.
            _ikona.Visible = false;
            _ikona.Dispose();
            _menu.Dispose();
            Current = null;
        }

        base.Dispose(disposing);
    }
}
