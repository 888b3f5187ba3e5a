/*
 * Lazily creates one API client under a lock and returns that same client afterwards. A failure
 * leaves it null and records a message in LastError, so the next call tries again.
 */
using mitaTor.Core;
using mitaTor.Core.Api;
using mitaTor.Core.Logging;

namespace mitaTor.Windows.Ui;

/// <summary>Tworzy (przez <see cref="LateBinding"/>) i przechowuje jeden klient API.</summary>
internal static class ApiClientProvider
{
    private static readonly object Sync = new();
    private static IGarvolinApiClient? _klient;

    /// <summary>Opis ostatniego niepowodzenia utworzenia klienta.</summary>
    public static string? LastError { get; private set; }

    public static IGarvolinApiClient? GetOrCreate(AppSettings settings)
    {
        lock (Sync)
        {
            // Once a client exists, settings passed on later calls have no effect.
            if (_klient is not null) return _klient;
            try
            {
                var typ = LateBinding.ZnajdzImplementacje(typeof(IGarvolinApiClient), "GarvolinApiClient");
                if (typ is null)
                {
                    // A missing implementation is only recorded here, while a construction failure
                    // below is also written to the log.
                    LastError = "Nie znaleziono implementacji klienta API garvoLin.";
                    return null;
                }

                _klient = (IGarvolinApiClient)LateBinding.Utworz(typ, new LateBindingContext(settings, null, FileDriveLogger.Instance));
                LastError = null;
            }
            catch (Exception ex)
            {
                // _klient stays null, so null is returned and the next call retries.
                LastError = $"Nie udało się utworzyć klienta API: {ex.Message}";
                FileDriveLogger.Instance.Warning(LastError, ex);
            }

            return _klient;
        }
    }
}
