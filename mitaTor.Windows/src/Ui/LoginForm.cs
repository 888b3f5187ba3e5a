using mitaTor.Core.Api;

namespace mitaTor.Windows.Ui;

/// <summary>
/// Okno logowania: e-mail i hasło. Puste pole albo odrzucone logowanie pokazuje komunikat i
/// zostawia okno otwarte; po udanym logowaniu <see cref="Session"/> i <c>DialogResult.OK</c>.
/// </summary>
public sealed class LoginForm : Form
{
    private readonly IGarvolinApiClient? _klient;
    private readonly TextBox _email = new();
    private readonly TextBox _haslo = new() { UseSystemPasswordChar = true };
    private readonly Button _zaloguj = new();

    public LoginForm(IGarvolinApiClient? klient)
    {
        _klient = klient;

        Text = "garvoLin — logowanie";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(360, 170);
        Font = new Font("Segoe UI", 9f);
        Icon = AppIcons.Connected;

        var etEmail = new Label { Text = "E-mail:", Location = new Point(20, 24), Size = new Size(80, 20) };
        _email.Location = new Point(110, 20);
        _email.Size = new Size(230, 24);
        var etHaslo = new Label { Text = "Hasło:", Location = new Point(20, 64), Size = new Size(80, 20) };
        _haslo.Location = new Point(110, 60);
        _haslo.Size = new Size(230, 24);

        _zaloguj.Text = "Zaloguj";
        _zaloguj.Location = new Point(174, 120);
        _zaloguj.Size = new Size(80, 30);
        // The lambda is async void; ZalogujAsync catches its own exceptions so none escape into
        // the UI loop.
        _zaloguj.Click += async (_, _) => await ZalogujAsync();

        var anuluj = new Button
        {
            Text = "Anuluj",
            Location = new Point(260, 120),
            Size = new Size(80, 30),
            DialogResult = DialogResult.Cancel
        };

        Controls.AddRange(new Control[] { etEmail, _email, etHaslo, _haslo, _zaloguj, anuluj });
        // Enter starts login; Esc and Anuluj close with Cancel through DialogResult alone.
        AcceptButton = _zaloguj;
        CancelButton = anuluj;
    }

    /// <summary>Sesja po udanym logowaniu.</summary>
    public GarvolinSession? Session { get; private set; }

    private async Task ZalogujAsync()
    {
        // A blank e-mail is rejected, but the password is only checked for emptiness and never
        // trimmed, since spaces may belong to it.
        if (string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrEmpty(_haslo.Text))
        {
            Komunikat("Podaj adres e-mail i hasło.");
            return;
        }

        if (_klient is null)
        {
            Komunikat(ApiClientProvider.LastError ?? "Klient API jest niedostępny.");
            return;
        }

        // Disabled to stop a second login starting while the first is pending.
        _zaloguj.Enabled = false;
        try
        {
            Session = await _klient.LoginAsync(_email.Text.Trim(), _haslo.Text);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (GarvolinApiException ex) when (ex.IsAuthError)
        {
            Komunikat("Nieprawidłowy e-mail lub hasło.");
        }
        catch (Exception ex)
        {
            Komunikat($"Nie udało się zalogować: {ex.Message}");
        }
        finally
        {
            // Re-enabled on every path, including success after Close.
            _zaloguj.Enabled = true;
        }
    }

    private void Komunikat(string tresc) =>
        MessageBox.Show(this, tresc, "Logowanie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
