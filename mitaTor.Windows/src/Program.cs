/*
 * Runs the tray application as a single instance. A named mutex decides whether this process is
 * the first; a later process signals the first one through a named event and exits. The first
 * process creates the show and quit events and hands them to the tray context.
 */
using mitaTor.Windows.Ui;

namespace mitaTor.Windows;

internal static class Program
{
    private const string NazwaMuteksu = "mitaTor.Instancja.v1";
    private const string NazwaSygnaluPokaz = "mitaTor.PokazOkno.v1";
    private const string NazwaSygnaluZakoncz = "mitaTor.Zakoncz.v1";

    /// <summary>
    /// Jedna instancja: druga prosi działającą o pokazanie się i kończy pracę. <c>--autostart</c>
    /// oznacza start razem z systemem.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // The using keeps the mutex owned until Main returns, so later processes see it as taken
        // for the whole run.
        using var muteks = new Mutex(true, NazwaMuteksu, out var pierwsza);
        if (!pierwsza)
        {
            if (EventWaitHandle.TryOpenExisting(NazwaSygnaluPokaz, out var sygnal))
            {
                // If the first instance has not yet created the event, nothing is signalled and
                // this process exits quietly.
                using (sygnal) sygnal.Set();
            }

            return;
        }

        // Auto-reset, so each Set releases a single wait and then clears itself.
        using var pokaz = new EventWaitHandle(false, EventResetMode.AutoReset, NazwaSygnaluPokaz);
        using var zakoncz = new EventWaitHandle(false, EventResetMode.AutoReset, NazwaSygnaluZakoncz);
        var autostart = args.Any(a => string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase));

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApplicationContext(autostart, pokaz, zakoncz));
    }
}
