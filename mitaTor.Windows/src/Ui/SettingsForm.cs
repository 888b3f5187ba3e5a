/*
 * Shows a fixed-size dialog that edits a private clone of the caller's settings, so the caller's
 * object is untouched until it reads UpdatedSettings. The constructor clones the settings and
 * remembers the current drive letter, then builds the controls and fills them from the clone, the
 * autostart state and the current cache size. Saving copies the control values into the clone,
 * applies autostart, writes the clone to the store, then sets RequiresRemount and closes with OK.
 * If the store write throws, the dialog stays open. Clearing the cache acts at once and does not
 * depend on saving.
 */
using mitaTor.Core;

namespace mitaTor.Windows.Ui;

/// <summary>
/// Okno ustawień programu. Pracuje na kopii ustawień, zapisuje je i udostępnia
/// zaktualizowaną wersję — wywołujący decyduje o ewentualnym ponownym montowaniu
/// (zmiana litery wymaga nowego montażu).
/// </summary>
public sealed class SettingsForm : Form
{
    private readonly AppSettings _ustawienia;
    /// <summary>
    /// Zapisz compares the chosen letter with this one to set RequiresRemount, and uses it when
    /// nothing is selected.
    /// </summary>
    private readonly char _literaPrzedZmiana;

    private readonly ComboBox _litery = new();
    private readonly NumericUpDown _limitCache = new();
    private readonly CheckBox _autostart = new();
    private readonly Label _rozmiarCache = new();
    private readonly Button _wyczysc = new();

    public AppSettings UpdatedSettings => _ustawienia;

    /// <summary>Ustawiane na prawdę, gdy wybrana litera różni się od obecnej.</summary>
    public bool RequiresRemount { get; private set; }

    public SettingsForm(AppSettings ustawienia)
    {
        // Cloning keeps edits off the caller's object, and the caller reads the result back
        // through UpdatedSettings.
        _ustawienia = ustawienia.Clone();
        _literaPrzedZmiana = _ustawienia.DriveLetterChar;

        ZbudujUklad();
        // Must run after ZbudujUklad, because the clamp reads the Minimum and Maximum set there.
        WczytajWartosci();
    }

    private void ZbudujUklad()
    {
        Text = "garvoLin — ustawienia";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 290);
        Font = new Font("Segoe UI", 9f);
        Icon = AppIcons.Connected;

        var etLitera = new Label
        {
            Text = "Litera dysku:",
            Location = new Point(20, 22),
            Size = new Size(160, 20)
        };
        _litery.Location = new Point(190, 18);
        _litery.Size = new Size(90, 24);
        _litery.DropDownStyle = ComboBoxStyle.DropDownList;

        var etLiteraInfo = new Label
        {
            Text = "Zmiana litery wymaga ponownego zamontowania dysku.",
            Location = new Point(20, 48),
            Size = new Size(380, 18),
            ForeColor = SystemColors.GrayText
        };

        var etCache = new Label
        {
            Text = "Limit pamięci podręcznej (GB):",
            Location = new Point(20, 84),
            Size = new Size(160, 20)
        };
        _limitCache.Location = new Point(190, 80);
        _limitCache.Size = new Size(90, 24);
        _limitCache.Minimum = 1;
        _limitCache.Maximum = 1024;
        _limitCache.Increment = 1;

        _rozmiarCache.Location = new Point(20, 112);
        _rozmiarCache.Size = new Size(380, 18);
        _rozmiarCache.ForeColor = SystemColors.GrayText;

        _wyczysc.Text = "Wyczyść pamięć podręczną";
        _wyczysc.Location = new Point(20, 136);
        _wyczysc.Size = new Size(200, 30);
        _wyczysc.Click += (_, _) => WyczyscCache();

        _autostart.Text = "Uruchamiaj garvoLin przy starcie Windows";
        _autostart.Location = new Point(20, 184);
        _autostart.Size = new Size(380, 24);

        // With DialogResult None the button does not close the form by itself, so Zapisz can keep
        // the dialog open when saving fails and set OK only on success.
        var zapisz = new Button
        {
            Text = "Zapisz",
            Location = new Point(234, 240),
            Size = new Size(80, 30),
            DialogResult = DialogResult.None
        };
        zapisz.Click += (_, _) => Zapisz();

        var anuluj = new Button
        {
            Text = "Anuluj",
            Location = new Point(320, 240),
            Size = new Size(80, 30),
            DialogResult = DialogResult.Cancel
        };

        Controls.AddRange(new Control[]
        {
            etLitera, _litery, etLiteraInfo,
            etCache, _limitCache, _rozmiarCache, _wyczysc,
            _autostart,
            zapisz, anuluj
        });

        AcceptButton = zapisz;
        CancelButton = anuluj;
    }

    private void WczytajWartosci()
    {
        // Tylko litery wolne w systemie — jedyna zajęta dopuszczona to aktualna,
        // żeby okno ustawień dało się otworzyć bez demontowania dysku.
        foreach (var litera in PobierzDostepneLitery(_literaPrzedZmiana))
            _litery.Items.Add($"{litera}:");

        var wybrana = $"{_literaPrzedZmiana}:";
        // IndexOf gives -1 when the text is missing, and Math.Max turns that into the first item.
        // PobierzDostepneLitery always adds the current letter, so a match is normally found.
        _litery.SelectedIndex = Math.Max(0, _litery.Items.IndexOf(wybrana));

        // Setting NumericUpDown.Value outside its range throws, so the stored value is clamped to
        // 1..1024. For example, a stored 0 shows as 1 and 5000 shows as 1024.
        _limitCache.Value = Math.Clamp(_ustawienia.CacheLimitGb,
            (int)_limitCache.Minimum, (int)_limitCache.Maximum);

        _autostart.Checked = AutostartManager.IsEnabled();

        OdswiezRozmiarCache();
    }

    private static List<char> PobierzDostepneLitery(char biezaca)
    {
        var zajete = new HashSet<char>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                var name = drive.Name;
                // Drive names look like "C:\", so the first character, upper-cased, is the
                // occupied letter.
                if (!string.IsNullOrEmpty(name)) zajete.Add(char.ToUpperInvariant(name[0]));
            }
        }
        catch
        {
            // Traktujemy wtedy litery jak wolne — Dokan i tak zgłosi kolizję.
        }

        var lista = new List<char>();
        // Only D through Z are offered. The current letter stays even when it is occupied, as it
        // is while mounted.
        for (char c = 'D'; c <= 'Z'; c++)
            if (!zajete.Contains(c) || c == biezaca) lista.Add(c);

        // Handles a current letter outside D..Z, such as 'C', by putting it first in the list.
        if (!lista.Contains(biezaca)) lista.Insert(0, biezaca);
        return lista;
    }

    private void OdswiezRozmiarCache()
    {
        var bajty = AppPaths.GetCacheSizeBytes();
        _rozmiarCache.Text = $"Zajęte obecnie: {AppPaths.FormatBytes(bajty)}";
    }

    private void WyczyscCache()
    {
        var odp = MessageBox.Show(this,
            "Usunąć wszystkie pliki z pamięci podręcznej?\n\n" +
            "Pliki pozostaną bezpieczne w chmurze — zostaną pobrane ponownie przy kolejnym otwarciu.",
            "Wyczyść pamięć podręczną",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes leaves the cache untouched.
        if (odp != DialogResult.Yes) return;

        UseWaitCursor = true;
        try
        {
            // The return value counts files that could not be deleted. The size label is refreshed
            // whatever the outcome.
            var niePowiodlo = AppPaths.ClearCache();
            OdswiezRozmiarCache();
            if (niePowiodlo > 0)
                MessageBox.Show(this,
                    $"Nie udało się usunąć {niePowiodlo} plików — prawdopodobnie są w użyciu.\n" +
                    "Odmontuj dysk i spróbuj ponownie.",
                    "Pamięć podręczna", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show(this, "Pamięć podręczna została wyczyszczona.",
                    "Pamięć podręczna", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void Zapisz()
    {
        // Items are stored as "X:", so trimming the colon leaves the bare letter. With no
        // selection, the previous letter is kept.
        var litera = (_litery.SelectedItem as string ?? $"{_literaPrzedZmiana}:").TrimEnd(':');

        _ustawienia.DriveLetter = litera;
        _ustawienia.CacheLimitGb = (int)_limitCache.Value;
        _ustawienia.StartWithWindows = _autostart.Checked;

        // Autostart is applied before the settings are written. On failure the flag is re-read
        // from the actual state, so the saved value matches what really took effect.
        if (!AutostartManager.SetEnabled(_autostart.Checked))
        {
            MessageBox.Show(this,
                "Nie udało się zmienić ustawienia autostartu. Zapis do rejestru może być zablokowany zasadami systemu.",
                "Ustawienia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _ustawienia.StartWithWindows = AutostartManager.IsEnabled();
        }

        try
        {
            // If this throws, the return below skips the remount flag and closing, so the dialog
            // stays open.
            AppSettingsStore.Save(_ustawienia);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Nie udało się zapisać ustawień: {ex.Message}",
                "Ustawienia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Compared through DriveLetterChar after the string was set above. For example, changing
        // "E:" to "F:" gives true.
        RequiresRemount = _ustawienia.DriveLetterChar != _literaPrzedZmiana;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Brings the dialog to the foreground as soon as it appears.
        Activate();
        BringToFront();
    }
}
