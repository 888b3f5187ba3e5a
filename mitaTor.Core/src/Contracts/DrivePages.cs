using mitaTor.Core.Models;

namespace mitaTor.Core.Contracts;

/// <summary>Strona listingu folderu.</summary>
public sealed class DriveListPage
{
    public IReadOnlyList<DriveItem> Items { get; set; } = Array.Empty<DriveItem>();

    /// <summary>Żeton następnej strony; <c>null</c> — to ostatnia strona.</summary>
    public string? NextPageToken { get; set; }
}

/// <summary>Strona delty zmian.</summary>
public sealed class DriveChangesPage
{
    public IReadOnlyList<DriveChangeEntry> Changes { get; set; } = Array.Empty<DriveChangeEntry>();

    /// <summary>Kursor, od którego pobiera się następną stronę.</summary>
    public long NextCursor { get; set; }

    public bool HasMore { get; set; }
}
