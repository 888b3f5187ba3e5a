// Zastępczy serwer garvoLin (stand-in, nie prawdziwa usługa): dysk trzymany jako zwykłe pliki
// w katalogu danych, konta podane w wierszu poleceń. Uruchomienie:
//   mono GarvolinServer.exe --data DIR [--port 5780] --user email:hasło [--user ...] [--quota BAJTY] [--page-size N]
namespace GarvolinServer;

internal static class Program
{
    private static int Main(string[] args)
    {
        var dane = "garvolin-data";
        var port = 5780;
        var limit = 10L * 1024 * 1024 * 1024;
        var strona = 200;
        var konta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--data": dane = args[i + 1]; break;
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--quota": limit = long.Parse(args[i + 1]); break;
                case "--page-size": strona = int.Parse(args[i + 1]); break;
                case "--user":
                    var para = args[i + 1].Split(new[] { ':' }, 2);
                    konta[para[0]] = para.Length > 1 ? para[1] : string.Empty;
                    break;
                default:
                    Console.Error.WriteLine($"Nieznany argument: {args[i]}");
                    return 2;
            }
        }

        using var serwer = new DriveServer(dane, port, konta, limit, strona);
        serwer.Start();
        Console.WriteLine($"Zastępczy serwer garvoLin słucha na {serwer.BaseAddress} (dane: {Path.GetFullPath(dane)}, konta: {string.Join(", ", konta.Keys)}).");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
