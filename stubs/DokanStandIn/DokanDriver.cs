// Zastępstwo sterownika Dokan (stand-in): wywołuje IDokanOperations w tej kolejności, w jakiej
// robi to Dokan dla danego żądania. Nie montuje niczego i nie jest prawdziwym sterownikiem.
using System.Security.Principal;
using DokanNet;
using FileAccess = DokanNet.FileAccess;

namespace DokanStandIn;

/// <summary>Stan jednego otwartego uchwytu, tak jak Dokan przekazuje go operacjom.</summary>
public sealed class StandInFileInfo : IDokanFileInfo
{
    public object? Context { get; set; }
    public bool DeletePending { get; set; }
    public bool IsDirectory { get; set; }
    public bool WriteToEndOfFile { get; set; }
    public bool NoCache => false;
    public bool PagingIo => false;
    /// <summary>
    /// Always 0 in this stub; Dokan reports the ID of the process that made the request.
    /// </summary>
    public int ProcessId => 0;
    public bool SynchronousIo => true;

    /// <summary>
    /// Returns the identity running this code, where Dokan gives the requesting process's identity.
    /// </summary>
    public WindowsIdentity GetRequestor() => WindowsIdentity.GetCurrent();

    /// <summary>
    /// Always true and resets nothing, unlike Dokan, which asks the driver to extend the request's
    /// timeout.
    /// </summary>
    public bool TryResetTimeout(int milliseconds) => true;
}

/// <summary>Żądania plikowe wykonywane przez <see cref="IDokanOperations"/> jak przez Dokan.</summary>
public sealed class DokanDriver
{
    private const int RozmiarBloku = 64 * 1024;
    private readonly IDokanOperations _fs;

    public DokanDriver(IDokanOperations fs) => _fs = fs;

    public NtStatus List(string path, string? pattern, out IList<FileInformation> files)
    {
        files = new List<FileInformation>();
        var info = new StandInFileInfo { IsDirectory = true };
        var wynik = _fs.CreateFile(Nazwa(path), FileAccess.ReadData, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
        if (wynik != DokanResult.Success) return wynik;
        wynik = pattern is null
            ? _fs.FindFiles(Nazwa(path), out files, info)
            : _fs.FindFilesWithPattern(Nazwa(path), pattern, out files, info);
        Zamknij(path, info);
        return wynik;
    }

    public NtStatus Stat(string path, out FileInformation file)
    {
        file = default;
        var info = new StandInFileInfo();
        var wynik = _fs.CreateFile(Nazwa(path), FileAccess.ReadAttributes, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
        if (wynik != DokanResult.Success) return wynik;
        wynik = _fs.GetFileInformation(Nazwa(path), out file, info);
        Zamknij(path, info);
        return wynik;
    }

    public NtStatus Read(string path, Stream output)
    {
        var info = new StandInFileInfo();
        var wynik = _fs.CreateFile(Nazwa(path), FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
        if (wynik != DokanResult.Success) return wynik;
        var bufor = new byte[RozmiarBloku];
        for (long pozycja = 0; ; )
        {
            wynik = _fs.ReadFile(Nazwa(path), bufor, out var przeczytane, pozycja, info);
            if (wynik != DokanResult.Success || przeczytane == 0) break;
            output.Write(bufor, 0, przeczytane);
            pozycja += przeczytane;
        }

        Zamknij(path, info);
        return wynik;
    }

    /// <summary>Zapis zawartości; <see cref="FileMode.Append"/> dopisuje na końcu pliku.</summary>
    public NtStatus Write(string path, Stream input, FileMode mode = FileMode.Create)
    {
        var info = new StandInFileInfo { WriteToEndOfFile = mode == FileMode.Append };
        var wynik = _fs.CreateFile(Nazwa(path), FileAccess.GenericWrite, FileShare.None, mode, FileOptions.None, FileAttributes.Normal, info);
        if (wynik != DokanResult.Success) return wynik;
        var bufor = new byte[RozmiarBloku];
        long pozycja = 0;
        int n;
        while ((n = input.Read(bufor, 0, bufor.Length)) > 0)
        {
            var kawalek = n == bufor.Length ? bufor : bufor.Take(n).ToArray();
            wynik = _fs.WriteFile(Nazwa(path), kawalek, out var zapisane, pozycja, info);
            if (wynik != DokanResult.Success) break;
            pozycja += zapisane;
        }

        Zamknij(path, info);
        return wynik;
    }

    public NtStatus MakeDirectory(string path)
    {
        var info = new StandInFileInfo { IsDirectory = true };
        var wynik = _fs.CreateFile(Nazwa(path), FileAccess.GenericRead, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, info);
        if (wynik == DokanResult.Success) Zamknij(path, info);
        return wynik;
    }

    public NtStatus Move(string from, string to, bool replace = false)
    {
        var info = new StandInFileInfo();
        var wynik = _fs.CreateFile(Nazwa(from), FileAccess.Delete, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
        if (wynik != DokanResult.Success) return wynik;
        wynik = _fs.MoveFile(Nazwa(from), Nazwa(to), replace, info);
        Zamknij(to, info);
        return wynik;
    }

    /// <summary>Usunięcie: pytanie o zgodę (DeleteFile/DeleteDirectory), potem Cleanup z DeletePending.</summary>
    public NtStatus Delete(string path)
    {
        var info = new StandInFileInfo();
        var wynik = _fs.CreateFile(Nazwa(path), FileAccess.Delete, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
        if (wynik != DokanResult.Success) return wynik;
        wynik = info.IsDirectory ? _fs.DeleteDirectory(Nazwa(path), info) : _fs.DeleteFile(Nazwa(path), info);
        info.DeletePending = wynik == DokanResult.Success;
        Zamknij(path, info);
        return wynik;
    }

    private void Zamknij(string path, StandInFileInfo info)
    {
        _fs.Cleanup(Nazwa(path), info);
        _fs.CloseFile(Nazwa(path), info);
    }

    /// <summary>Ścieżka dysku w postaci Dokan: <c>\a\b.txt</c>.</summary>
    private static string Nazwa(string path) => "\\" + path.Replace('/', '\\').Trim('\\');
}
