using mitaTor.Core;
using mitaTor.Core.Api;
using mitaTor.Core.Logging;

namespace mitaTor.Windows.Ui;

/// <summary>Zależności, z których <see cref="LateBinding"/> wypełnia parametry konstruktorów.</summary>
internal sealed class LateBindingContext
{
    public LateBindingContext(AppSettings settings, IGarvolinApiClient? client, IDriveLogger? logger)
    {
        Settings = settings;
        Client = client;
        Logger = logger;
    }

    public AppSettings Settings { get; }

    public IGarvolinApiClient? Client { get; }

    public IDriveLogger? Logger { get; }
}

/// <summary>Brak sterownika Dokan — dysku nie da się zamontować.</summary>
public sealed class DokanMissingException : Exception
{
    public DokanMissingException() : base("Nie znaleziono sterownika Dokan.")
    {
    }
}
