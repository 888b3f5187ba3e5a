using System;
using System.Collections.Generic;
using mitaTor.Core.Models;

namespace mitaTor.Core.Sync;

/// <summary>
/// Zastosowano zmiany z delty: tylko zmiany innych użytkowników, które weszły do
/// pamięci podręcznych.
/// </summary>
public sealed class SyncChangesAppliedEventArgs : EventArgs
{
    /// <summary>
    /// One instance is raised per delta page, not per cycle.
    /// </summary>
    public SyncChangesAppliedEventArgs(
        IReadOnlyList<DriveChangeEntry> applied,
        int skippedOwn,
        long cursor)
    {
        // Holds the list built for a single page, in server order, with own changes already
        // removed.
        Applied = applied;
        // Counts own changes skipped on the same page only.
        SkippedOwn = skippedOwn;
        // The cursor value after this page moved it forward.
        Cursor = cursor;
    }

    /// <summary>Zmiany zastosowane do pamięci podręcznych.</summary>
    public IReadOnlyList<DriveChangeEntry> Applied { get; }

    /// <summary>Liczba pominiętych własnych zmian użytkownika.</summary>
    public int SkippedOwn { get; }

    /// <summary>Kursor delty po zastosowaniu zmian.</summary>
    public long Cursor { get; }
}

/// <summary>
/// Stan pracy silnika synchronizacji.
/// </summary>
public enum SyncState
{
    /// <summary>Silnik zatrzymany.</summary>
    Stopped,

    /// <summary>Silnik czeka na kolejny cykl.</summary>
    Idle,

    /// <summary>Trwa cykl synchronizacji.</summary>
    Syncing,

    /// <summary>Brak sesji lub sesja wygasła — potrzebne ponowne logowanie.</summary>
    Unauthorized,

    /// <summary>Błąd połączenia lub serwera podczas pobierania zmian.</summary>
    Offline,
}

/// <summary>
/// Zmiana stanu silnika synchronizacji.
/// </summary>
public sealed class SyncStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Raised only when the state actually changes; a repeated state with a new message raises
    /// nothing.
    /// </summary>
    public SyncStateChangedEventArgs(SyncState state, string? message = null)
    {
        State = state;
        Message = message;
    }

    /// <summary>Nowy stan synchronizacji.</summary>
    public SyncState State { get; }

    /// <summary>Opcjonalny komunikat dla użytkownika.</summary>
    public string? Message { get; }
}
