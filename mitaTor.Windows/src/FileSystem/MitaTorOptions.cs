namespace mitaTor.Windows.FileSystem;

/// <summary>Opcje montowania dysku garvoLin i zarządzania plikami otwartymi.</summary>
public sealed class MitaTorOptions
{
    /// <summary>Litera dysku montowanego pod Dokan, np. <c>'E'</c>.</summary>
    public char DriveLetter { get; set; } = 'E';

    /// <summary>Etykieta wolumenu (nazwa widoczna w Eksploratorze).</summary>
    public string VolumeLabel { get; set; } = "garvoLin";

    /// <summary>Tryb diagnostyczny Dokan (komunikaty debugowania na standardowe wyjście błędów).</summary>
    public bool DebugMode { get; set; }

    /// <summary>Rozmiar bloku odczytu pliku (domyślnie 1 MiB).</summary>
    public int ReadBlockSize { get; set; } = 1024 * 1024;

    /// <summary>Górny limit cache'u lokalnych materializacji plików. Domyślnie 96 MiB.</summary>
    public long ContentCacheMaxBytes { get; set; } = 96 * 1024 * 1024;

    /// <summary>Czas życia dodatniego rozstrzygnięcia metadanych.</summary>
    public TimeSpan MetadataTtl { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>Krótszy czas życia rozstrzygnięcia ujemnego ("pliku nie ma") — krótszy, bo szybko się zdezaktualizuje.</summary>
    public TimeSpan NegativeMetadataTtl { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Czas życia listingu katalogu.</summary>
    public TimeSpan ListingTtl { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>Czas życia informacji o zajętości/limicie kont.</summary>
    public TimeSpan QuotaTtl { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Limit czasu pojedynczego zapytania o metadane lub listing.</summary>
    public TimeSpan MetadataTimeout { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>Limit czasu pojedynczego zadania odczytu bloku pliku.</summary>
    public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Limit czasu pełnej materializacji pliku (domyślnie 15 min).</summary>
    public TimeSpan MaterializeTimeout { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>Limit czasu pojedynczej części wysyłanej metodą wieloczęściową.</summary>
    public TimeSpan UploadPartTimeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Próg (bajty), od którego plik zamykany po zapisie wysyłany jest metodą wieloczęściową zamiast pojedynczym
    /// wysłaniem. Domyślnie 8 MiB.
    /// </summary>
    public long SimpleUploadThreshold { get; set; } = 8 * 1024 * 1024;

    /// <summary>Rozmiar części wysyłanej metodą wieloczęściową. Domyślnie 8 MiB.</summary>
    public int UploadPartSize { get; set; } = 8 * 1024 * 1024;

    /// <summary>Tymczasowy katalog materializacji plików.</summary>
    public string TempDirectory { get; set; } =
        Path.Combine(Path.GetTempPath(), "garvoLin", "pliki");

    /// <summary>Limit czasu operacji Dokan.</summary>
    public TimeSpan DokanTimeout { get; set; } = TimeSpan.FromSeconds(60);
}
