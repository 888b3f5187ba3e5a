using System;

namespace mitaTor.Core.Sync;

/// <summary>
/// Parametry pasywnego silnika synchronizacji.
/// </summary>
public sealed class SyncEngineOptions
{
    /// <summary>
    /// Odstęp między kolejnymi cyklami odpytywania delty.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Maksymalna liczba zmian na stronę delty.
    /// </summary>
    public int ChangesPageLimit { get; set; } = 500;

    /// <summary>
    /// Maksymalna liczba stron delty pobieranych w jednym cyklu.
    /// </summary>
    public int MaxPagesPerCycle { get; set; } = 20;

    /// <summary>Pierwsze opóźnienie ponowienia po błędzie.</summary>
    public TimeSpan InitialRetryDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Górna granica opóźnienia ponowienia po błędzie.</summary>
    public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Minimalny odstęp między konserwacjami pamięci podręcznych.</summary>
    public TimeSpan MaintenanceInterval { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>Ścieżka pliku kursora; <c>null</c> — domyślna.</summary>
    public string? CursorFilePath { get; set; }
}
