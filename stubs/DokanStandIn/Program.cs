// Zastępstwo sterownika Dokan (stand-in): tworzy GarvolinFileSystem tak jak program zasobnika
// i wykonuje na nim polecenia, wywołując IDokanOperations w kolejności Dokan. Uruchomienie:
//   mono DokanStandIn.exe [--email E --password P] "ls PATH [WZORZEC]" "stat PATH" "cat PATH"
//       "put LOKALNY PATH" "mkdir PATH" "mv Z DO" "rm PATH" "df"
// Bez --email przywraca sesję zapisaną przez program zasobnika.
using DokanNet;
using mitaTor.Core;
using mitaTor.Core.Api;
using mitaTor.Core.Logging;
using mitaTor.Windows.FileSystem;
using mitaTor.Windows.Ui;

namespace DokanStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        var ustawienia = AppSettingsStore.Load();
        var klient = new GarvolinApiClient(new Uri(ustawienia.ApiBaseUrl));
        var polecenia = new List<string>();
        string? email = null, haslo = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--email" && i + 1 < args.Length) email = args[++i];
            else if (args[i] == "--password" && i + 1 < args.Length) haslo = args[++i];
            else polecenia.Add(args[i]);
        }

        if (email is not null)
        {
            klient.LoginAsync(email, haslo ?? string.Empty).GetAwaiter().GetResult();
        }
        else if (!klient.RestoreSessionAsync().GetAwaiter().GetResult())
        {
            Console.Error.WriteLine("Brak zapisanej sesji — zaloguj się w programie albo podaj --email i --password.");
            return 1;
        }

        using var fs = (GarvolinFileSystem)LateBinding.Utworz(typeof(GarvolinFileSystem), new LateBindingContext(ustawienia, klient, FileDriveLogger.Instance));
        fs.Mounted($"{ustawienia.DriveLetterChar}:\\", new StandInFileInfo());
        var sterownik = new DokanDriver(fs);
        var kod = 0;
        foreach (var polecenie in polecenia)
        {
            var wynik = Wykonaj(fs, sterownik, polecenie.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (wynik != DokanResult.Success)
            {
                Console.WriteLine($"{polecenie}: {wynik}");
                kod = 1;
            }
        }

        fs.Unmounted(new StandInFileInfo());
        return kod;
    }

    private static NtStatus Wykonaj(GarvolinFileSystem fs, DokanDriver sterownik, string[] a)
    {
        NtStatus wynik;
        switch (a.Length > 0 ? a[0] : string.Empty)
        {
            case "ls" when a.Length >= 2:
                wynik = sterownik.List(a[1], a.Length > 2 ? a[2] : null, out var pliki);
                foreach (var plik in pliki)
                {
                    Console.WriteLine($"{(plik.Attributes.HasFlag(FileAttributes.Directory) ? "d" : "-")} {plik.Length,12} {plik.FileName}");
                }

                return wynik;
            case "stat" when a.Length == 2:
                wynik = sterownik.Stat(a[1], out var info);
                if (wynik == DokanResult.Success)
                {
                    Console.WriteLine($"{info.FileName}: {info.Attributes}, {info.Length} B, zmieniony {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
                }

                return wynik;
            case "cat" when a.Length == 2:
                var wyjscie = Console.OpenStandardOutput();
                wynik = sterownik.Read(a[1], wyjscie);
                wyjscie.Flush();
                return wynik;
            case "put" when a.Length == 3:
                using (var wejscie = File.OpenRead(a[1]))
                {
                    return sterownik.Write(a[2], wejscie);
                }
            case "mkdir" when a.Length == 2:
                return sterownik.MakeDirectory(a[1]);
            case "mv" when a.Length == 3:
                return sterownik.Move(a[1], a[2]);
            case "rm" when a.Length == 2:
                return sterownik.Delete(a[1]);
            case "df" when a.Length == 1:
                var dokanInfo = new StandInFileInfo();
                wynik = fs.GetDiskFreeSpace(out var wolne, out var razem, out _, dokanInfo);
                fs.GetVolumeInformation(out var etykieta, out _, out var nazwaSystemu, out _, dokanInfo);
                Console.WriteLine($"{etykieta} ({nazwaSystemu}): wolne {wolne} B z {razem} B");
                return wynik;
            default:
                Console.Error.WriteLine($"Nieznane polecenie: {string.Join(" ", a)}");
                return DokanResult.InvalidParameter;
        }
    }
}
