/*
 * Presents a remote file store as a local drive by answering each Dokan callback with calls to the
 * server API. Opening a file stores a GarvolinFileHandle in info.Context. Reads use the handle's
 * local temp copy when it has one, and otherwise go through the block cache as ranged downloads. A
 * write, a truncate or a new file first copies the whole file into a temp file and marks the
 * handle dirty; Cleanup then uploads it in one piece, either simple or multipart, or carries out a
 * pending delete. Metadata and listings come from a cache that returns stale entries while
 * refreshing them in the background, and each synchronous API call runs under a timeout linked to
 * the shutdown token.
 */
using System.Collections.Concurrent;
using System.Security.AccessControl;
using DokanNet;
using mitaTor.Core.Api;
using mitaTor.Core.Cache;
using mitaTor.Core.Logging;
using mitaTor.Core.Models;
using FileAccess = DokanNet.FileAccess;

namespace mitaTor.Windows.FileSystem;

/// <summary>
/// System plików DokanY (.NET) udostępniający magazyn garvoLin jako dysk lokalny.
///
/// <para>
/// Treść otwartych do zapisu plików trzymamy w plikach tymczasowych w
/// <see cref="MitaTorOptions.TempDirectory"/> i wysyłamy na serwer przy sprzątaniu uchwytu.
/// Metadane i listingi buforuje <see cref="DriveMetadataCache"/>, a odczyty bez lokalnej kopii
/// przechodzą blokami przez <see cref="ContentBlockCache"/>.
/// </para>
/// </summary>
public sealed class GarvolinFileSystem : IDokanOperations, IDisposable
{
    // Prawa dostępu wymagające danych, brane pod uwagę przy wyborze trybu otwarcia.
    private const FileAccess DataAccess = FileAccess.ReadData | FileAccess.WriteData | FileAccess.AppendData | FileAccess.Execute | FileAccess.GenericRead | FileAccess.GenericWrite | FileAccess.GenericExecute;
    /// <summary>
    /// Any of these rights makes the handle writable. Delete is included, so a handle opened only
    /// to delete also gets CanWrite = true, although nothing is copied locally until a write or
    /// truncate needs it.
    /// </summary>
    private const FileAccess DataWriteAccess = FileAccess.WriteData | FileAccess.AppendData | FileAccess.Delete | FileAccess.GenericWrite;

    /// <summary>
    /// Suffix of every temp file EnsureMaterialized creates. PrepareTempDirectory matches this
    /// suffix when it purges old leftovers, so files with any other suffix are never purged.
    /// </summary>
    private const string TempExtension = ".edtmp";

    private readonly IGarvolinApiClient _api;
    private readonly MitaTorOptions _options;
    private readonly IDriveLogger _logger;
    /// <summary>
    /// Optional persistent cache of whole files, keyed by path and ETag. Every use is null-checked
    /// and wrapped in a try, so its failures are only logged and never fail a callback.
    /// </summary>
    private readonly ContentCache? _diskCache;
    /// <summary>
    /// In-memory block cache for reads of files that have no local copy. The block size and the
    /// total byte budget come from the options.
    /// </summary>
    private readonly ContentBlockCache _content;
    /// <summary>
    /// Holds item metadata and folder listings with separate TTLs, including negative entries for
    /// paths the server reported as missing.
    /// </summary>
    private readonly DriveMetadataCache _metadata;

    private DriveQuota? _quota;
    /// <summary>
    /// Either 0 or 1. Interlocked.Exchange in Dispose flips it so the disposal body runs only once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Optional extra sink for the same messages. Write calls it before the injected logger.
    /// </summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Sends the message to both sinks and swallows any exception, so a failing sink cannot turn a
    /// Dokan callback or a background refresh into an error.
    /// </summary>
    private void Write(string message)
    {
        try
        {
            Log?.Invoke(message);
            _logger.Log(DriveLogLevel.Info, message, null);
        }
        catch
        {
        }
    }

    /// <summary>Zgłaszane po zamontowaniu dysku. Argument: ścieżka montowania reportowana przez DokanY.</summary>
    public event EventHandler<string>? VolumeMounted;

    /// <summary>Zgłaszane po odmontowaniu dysku.</summary>
    public event EventHandler? VolumeUnmounted;

    /// <summary>
    /// Dispose cancels it. Each RunSync token is linked to it and background refreshes pass it
    /// directly, so disposal aborts server calls that are in flight.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
    private readonly object _quotaSync = new object();
    /// <summary>
    /// UTC time of the last successful quota fetch. MinValue makes the next GetQuotaCached call
    /// fetch again, and InvalidateQuota relies on that.
    /// </summary>
    private DateTime _quotaFetchedAt = DateTime.MinValue;
    /// <summary>
    /// Keys of background refreshes in flight. Listings use the prefix "L:" and items use "E:", so
    /// the two kinds for one path do not block each other. A failed TryAdd means a refresh is
    /// already running.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _odswiezane = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

    /// <summary>
    /// Only the API client is required; every other dependency falls back to a default. The temp
    /// directory is created and pruned here, before any handle can need it.
    /// </summary>
    public GarvolinFileSystem(IGarvolinApiClient api, MitaTorOptions? options = null, IDriveLogger? logger = null, ContentCache? diskCache = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _options = options ?? new MitaTorOptions();
        _logger = logger ?? NullDriveLogger.Instance;
        _diskCache = diskCache;
        _content = new ContentBlockCache(_options.ReadBlockSize, _options.ContentCacheMaxBytes);
        _metadata = new DriveMetadataCache(_options.MetadataTtl, _options.NegativeMetadataTtl, _options.ListingTtl, MetadataIndexProvider.Current);
        PrepareTempDirectory();
    }

    /// <summary>
    /// Clears both in-memory caches only. The disk cache and open handles keep their contents,
    /// including temp copies and ServerLength.
    /// </summary>
    public void InvalidateCaches()
    {
        _metadata.Clear();
        _content.Clear();
    }

    /// <summary>
    /// Drops the entry for exactly this path, not its subtree, and leaves the disk cache alone.
    /// </summary>
    public void InvalidatePath(string apiPath)
    {
        _metadata.InvalidateItem(apiPath);
        _content.Invalidate(apiPath);
    }

    #region IDokanOperations — obsługa plików

    /// <summary>
    /// Decides between directory and file, applies FileMode against the server's current metadata,
    /// and stores a handle in info.Context. Only creating a missing folder writes to the server
    /// here; new or truncated files exist just locally until Cleanup uploads them.
    /// </summary>
    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
    {
        if (!GarvolinPathTools.TryToApiPath(fileName, out var path))
        {
            return DokanResult.InvalidName;
        }

        try
        {
            // The root always exists and is a directory, so CreateNew fails on it and every other
            // mode opens it.
            if (GarvolinPathTools.IsRoot(path))
            {
                if (mode == FileMode.CreateNew)
                {
                    return DokanResult.FileExists;
                }

                info.IsDirectory = true;
                info.Context = new GarvolinFileHandle { ApiPath = path, IsDirectory = true, CanRead = true, ExistedOnServer = true };
                return DokanResult.Success;
            }

            // GetItem may return a stale cached entry or a cached "not found", so the existence
            // checks below can lag behind the server.
            var existing = GetItem(path);
            var exists = existing is not null;
            var wantsWrite = (access & DataWriteAccess) != 0;

            // The directory branch is taken when the caller asked for a directory or the path
            // already is a folder. An existing file opened as a directory is rejected.
            if (info.IsDirectory || (exists && existing!.IsFolder))
            {
                if (exists && !existing!.IsFolder)
                {
                    return DokanResult.NotADirectory;
                }

                if (exists && mode == FileMode.CreateNew)
                {
                    return DokanResult.FileExists;
                }

                if (!exists)
                {
                    // A missing folder is created for any creating mode, while Open, Truncate and
                    // Append report PathNotFound. The item entry is invalidated so the next
                    // GetItem fetches the new folder.
                    if (mode is FileMode.Create or FileMode.CreateNew or FileMode.OpenOrCreate)
                    {
                        RunSync(ct => _api.CreateFolderAsync(path, ct), _options.MetadataTimeout);
                        _metadata.InvalidateItem(path);
                    }
                    else
                    {
                        return DokanResult.PathNotFound;
                    }
                }

                info.IsDirectory = true;
                // CanWrite is recorded, but directory handles never get a temp copy: WriteFile
                // refuses them with AccessDenied and SetEndOfFile with InvalidHandle.
                info.Context = new GarvolinFileHandle
                {
                    ApiPath = path,
                    IsDirectory = true,
                    CanRead = true,
                    CanWrite = wantsWrite,
                    ExistedOnServer = true,
                    DeleteOnClose = (options & FileOptions.DeleteOnClose) != 0
                };
                return DokanResult.Success;
            }

            // Plik
            var startsEmpty = false;
            // startsEmpty means the local copy begins at zero bytes instead of the server content.
            // For example, OpenOrCreate on a missing file sets it to true; on an existing file it
            // stays false, and the content is downloaded only when a write first needs it.
            switch (mode)
            {
                case FileMode.CreateNew:
                    if (exists)
                    {
                        return DokanResult.FileExists;
                    }

                    startsEmpty = true;
                    break;
                case FileMode.Create:
                    startsEmpty = true;
                    break;
                case FileMode.Open:
                    if (!exists)
                    {
                        return DokanResult.FileNotFound;
                    }

                    break;
                case FileMode.OpenOrCreate:
                    startsEmpty = !exists;
                    break;
                case FileMode.Truncate:
                    if (!exists)
                    {
                        return DokanResult.FileNotFound;
                    }

                    startsEmpty = true;
                    break;
                case FileMode.Append:
                    break;
            }

            // Uchwyt bez praw zapisu traktujemy jako uchwyt do odczytu.
            var handle = new GarvolinFileHandle
            {
                ApiPath = path,
                IsDirectory = false,
                CanRead = (access & DataAccess) != 0 || !wantsWrite,
                CanWrite = wantsWrite,
                StartsEmpty = startsEmpty,
                ExistedOnServer = exists,
                ServerLength = existing?.Size ?? 0L,
                DeleteOnClose = (options & FileOptions.DeleteOnClose) != 0
            };

            // Materializing now creates a zero-length temp file without any download, because
            // StartsEmpty is set. Dirty makes Cleanup upload it even if nothing is ever written,
            // so the empty or truncated file reaches the server.
            if (startsEmpty)
            {
                // Pusty plik materializujemy od razu i oznaczamy do wysłania przy Cleanup.
                lock (handle.Sync)
                {
                    EnsureMaterialized(handle);
                    handle.Dirty = true;
                }
            }

            info.Context = handle;
            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(CreateFile), path);
        }
    }

    /// <summary>
    /// Commits the handle's outcome to the server. A pending delete takes precedence over an
    /// upload; otherwise a dirty handle is uploaded. The work runs under the handle lock, so it
    /// cannot interleave with reads or writes on the same handle.
    /// </summary>
    public void Cleanup(string fileName, IDokanFileInfo info)
    {
        if (info.Context is not GarvolinFileHandle handle)
        {
            return;
        }

        try
        {
            lock (handle.Sync)
            {
                // CleanedUp makes the commit happen at most once per handle, even if Cleanup is
                // called again.
                if (handle.CleanedUp)
                {
                    return;
                }

                handle.CleanedUp = true;

                // Either the delete disposition Dokan holds for this open or the DeleteOnClose
                // option leads to DeleteOnServer. The return skips uploading any unsent changes.
                if (info.DeletePending || handle.DeleteOnClose)
                {
                    DeleteOnServer(handle, info);
                    return;
                }

                // Uploads only when something was written or the file started empty. Upload
                // exceptions reach the catch below and are only logged, because Cleanup has no
                // status to return.
                if (handle.Dirty && !handle.Deleted)
                {
                    UploadHandle(handle, info);
                }
            }
        }
        catch (Exception ex)
        {
            Write($"Cleanup '{handle.ApiPath}' nie powiódł się: {ex.Message}");
        }
    }

    public void CloseFile(string fileName, IDokanFileInfo info)
    {
        // Uchwyt zwalniamy dopiero przy zamknięciu, nie w Cleanup.
        if (info.Context is GarvolinFileHandle handle)
        {
            handle.Dispose();
        }

        // Clearing the context means any later callback for this open sees no handle and falls
        // back to the server paths.
        info.Context = null;
    }

    /// <summary>
    /// Reads from the handle's temp copy when one exists. Otherwise it reads through the block
    /// cache, which fetches missing blocks with FetchBlockAsync as ranged downloads.
    /// </summary>
    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        bytesRead = 0;
        if (!GarvolinPathTools.TryToApiPath(fileName, out var path))
        {
            return DokanResult.InvalidName;
        }

        try
        {
            // Lokalna kopia otwartego pliku ma pierwszeństwo przed treścią z serwera.
            var handle = info.Context as GarvolinFileHandle;
            if (handle is not null)
            {
                lock (handle.Sync)
                {
                    var stream = handle.Temp;
                    if (stream is not null)
                    {
                        // A read at or past the end of the local copy is a successful read of zero
                        // bytes, not an error.
                        if (offset >= stream.Length)
                        {
                            return DokanResult.Success;
                        }

                        stream.Position = offset;
                        var read = 0;
                        // Read may return fewer bytes than requested, so the loop keeps going
                        // until the buffer is full or the end is reached. Example: temp length 10,
                        // offset 6 and an 8-byte buffer give bytesRead 4.
                        while (read < buffer.Length)
                        {
                            var n = stream.Read(buffer, read, buffer.Length - read);
                            if (n == 0)
                            {
                                break;
                            }

                            read += n;
                        }

                        bytesRead = read;
                        return DokanResult.Success;
                    }
                }
            }

            // Without a temp copy, the length comes from the handle or from metadata. An unknown
            // or zero length ends the read with zero bytes and no download.
            var length = ResolveLength(handle, path);
            if (length <= 0 || offset >= length)
            {
                return DokanResult.Success;
            }

            // The ReadTimeout token covers the whole block-cache read, including every block it
            // has to fetch to fill this buffer.
            bytesRead = RunSync(ct => _content.ReadAsync(path, length, offset, buffer, 0, buffer.Length,
                (blockOffset, blockLength, innerCt) => FetchBlockAsync(path, blockOffset, blockLength, innerCt), ct), _options.ReadTimeout);
            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(ReadFile), path);
        }
    }

    /// <summary>
    /// Every write lands in the temp copy, and an existing file is copied in full first. So a
    /// one-byte write to a large existing file downloads all of it before writing.
    /// </summary>
    public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
    {
        bytesWritten = 0;
        if (!GarvolinPathTools.TryToApiPath(fileName, out var path))
        {
            return DokanResult.InvalidName;
        }

        try
        {
            if (info.Context is not GarvolinFileHandle handle)
            {
                return DokanResult.InvalidHandle;
            }

            if (handle.IsDirectory)
            {
                return DokanResult.AccessDenied;
            }

            lock (handle.Sync)
            {
                EnsureMaterialized(handle);
                var stream = handle.Temp!;
                // WriteToEndOfFile ignores offset and appends. Writing past the end first extends
                // the stream. Example: length 100 and offset 150 set the length to 150, then write
                // from there.
                var writeOffset = info.WriteToEndOfFile ? stream.Length : offset;
                if (writeOffset > stream.Length)
                {
                    stream.SetLength(writeOffset);
                }

                stream.Position = writeOffset;
                stream.Write(buffer, 0, buffer.Length);
                // The whole buffer is always reported as written. Dirty schedules the upload for
                // Cleanup.
                bytesWritten = buffer.Length;
                handle.Dirty = true;
            }

            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(WriteFile), path);
        }
    }

    /// <summary>
    /// Only forces the temp file to disk. A handle without a temp copy has nothing to flush, and
    /// the call still succeeds.
    /// </summary>
    public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
    {
        try
        {
            if (info.Context is GarvolinFileHandle handle)
            {
                lock (handle.Sync)
                {
                    handle.Temp?.Flush(true);
                    // Nic nie wysyłamy — wysyłka następuje przy Cleanup. Wielu odbiorców wykonuje
                    // Flush po kilku kilobajtach, a wysyłanie na każdy Flush obciążałoby serwer.
                }
            }

            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(FlushFileBuffers), fileName);
        }
    }

    /// <summary>
    /// The root is built locally. A file open with a temp copy reports the copy's length so callers
    /// see unsent writes. Everything else comes from metadata, which may be stale.
    /// </summary>
    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        fileInfo = default;
        if (!GarvolinPathTools.TryToApiPath(fileName, out var path))
        {
            return DokanResult.InvalidName;
        }

        try
        {
            if (GarvolinPathTools.IsRoot(path))
            {
                fileInfo = new FileInformation
                {
                    FileName = "\\",
                    Attributes = FileAttributes.Directory,
                    CreationTime = null,
                    LastAccessTime = null,
                    LastWriteTime = null,
                    Length = 0
                };
                return DokanResult.Success;
            }

            // Dla pliku z otwartą kopią lokalną zwracamy jej bieżącą długość.
            if (info.Context is GarvolinFileHandle handle && !handle.IsDirectory)
            {
                lock (handle.Sync)
                {
                    if (handle.Temp is { } tmp)
                    {
                        // The temp copy carries no server timestamps, so all three times are set
                        // to the current local time.
                        var now = DateTime.Now;
                        fileInfo = new FileInformation
                        {
                            FileName = GarvolinPathTools.GetName(path),
                            Attributes = FileAttributes.Normal,
                            CreationTime = now,
                            LastAccessTime = now,
                            LastWriteTime = now,
                            Length = tmp.Length
                        };
                        return DokanResult.Success;
                    }
                }
            }

            // GetItem has already stored a null result in the metadata cache, so repeated lookups
            // of a missing path do not go to the server again until that entry expires.
            var item = GetItem(path);
            if (item is null)
            {
                return DokanResult.FileNotFound;
            }

            fileInfo = ToFileInformation(item);
            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(GetFileInformation), path);
        }
    }

    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
    {
        return FindFilesWithPattern(fileName, "*", out files, info);
    }

    /// <summary>
    /// Lists the whole folder, paged and cached, and filters the names locally; an empty pattern or
    /// "*" skips matching. An item without a Name takes the last segment of its path, and an item
    /// with neither is dropped. The pattern match ignores case.
    /// </summary>
    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
    {
        files = new List<FileInformation>();
        if (!GarvolinPathTools.TryToApiPath(fileName, out var path))
        {
            return DokanResult.InvalidName;
        }

        try
        {
            var items = ListFolder(path);
            var match = string.IsNullOrEmpty(searchPattern) || searchPattern == "*";
            var result = new List<FileInformation>(items.Count);
            foreach (var item in items)
            {
                var name = string.IsNullOrEmpty(item.Name) ? GarvolinPathTools.GetName(item.Path) : item.Name;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                if (match || DokanHelper.DokanIsNameInExpression(searchPattern, name, true))
                {
                    result.Add(ToFileInformation(item, name));
                }
            }

            files = result;
            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(FindFilesWithPattern), path);
        }
    }

    /// <summary>
    /// No alternate data streams are reported for any path.
    /// </summary>
    public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
    {
        streams = Array.Empty<FileInformation>();
        return DokanResult.NotImplemented;
    }

    public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
    {
        // Atrybuty nie istnieją w modelu garvoLin — sygnalizujemy sukces, aby narzędzia kopiujące pliki nie przerywały pracy.
        return DokanResult.Success;
    }

    public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
    {
        // Podobnie jak atrybuty: nie modyfikujemy stron zdalnych.
        return DokanResult.Success;
    }

    /// <summary>
    /// Byte-range locks are accepted without any bookkeeping, so nothing enforces them between
    /// handles; UnlockFile matches this.
    /// </summary>
    public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
    {
        return DokanResult.Success;
    }

    public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
    {
        return DokanResult.Success;
    }

    /// <summary>
    /// No security descriptors are kept; both getting and setting them return NotImplemented.
    /// </summary>
    public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity? security, AccessControlSections sections, IDokanFileInfo info)
    {
        security = null;
        return DokanResult.NotImplemented;
    }

    public NtStatus SetFileSecurity(string fileName, FileSystemSecurity? security, AccessControlSections sections, IDokanFileInfo info)
    {
        return DokanResult.NotImplemented;
    }

    /// <summary>
    /// Only checks whether the file may be deleted; the server delete happens in Cleanup once the
    /// open carries a pending delete. A dirty handle that was never uploaded passes without any
    /// server lookup.
    /// </summary>
    public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
    {
        if (!GarvolinPathTools.TryToApiPath(fileName, out var path))
        {
            return DokanResult.InvalidName;
        }

        try
        {
            if (GarvolinPathTools.IsRoot(path))
            {
                return DokanResult.AccessDenied;
            }

            if (info.Context is GarvolinFileHandle handle && handle.Dirty && !handle.ExistedOnServer)
            {
                // Dopiero utworzony, jeszcze nie wysłany: nie ma co usuwać zdalnie.
                return DokanResult.Success;
            }

            var item = GetItem(path);
            if (item is null)
            {
                return DokanResult.FileNotFound;
            }

            // A folder reached through DeleteFile is refused here, since folders go through
            // DeleteDirectory.
            return item.IsFolder ? DokanResult.AccessDenied : DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(DeleteFile), path);
        }
    }

    /// <summary>
    /// Also only a check: it refuses non-empty folders based on the possibly cached listing, and
    /// Cleanup performs the delete.
    /// </summary>
    public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
    {
        if (!GarvolinPathTools.TryToApiPath(fileName, out var path))
        {
            return DokanResult.InvalidName;
        }

        try
        {
            if (GarvolinPathTools.IsRoot(path))
            {
                return DokanResult.AccessDenied;
            }

            var content = ListFolder(path);
            return content.Count > 0 ? DokanResult.DirectoryNotEmpty : DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(DeleteDirectory), path);
        }
    }

    /// <summary>
    /// Renames on the server, or only on the handle when the file exists just locally. With replace
    /// set, an existing target file is deleted first; a folder target is never replaced.
    /// </summary>
    public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
    {
        if (!GarvolinPathTools.TryToApiPath(oldName, out var from) || !GarvolinPathTools.TryToApiPath(newName, out var to))
        {
            return DokanResult.InvalidName;
        }

        if (GarvolinPathTools.IsRoot(from) || GarvolinPathTools.IsRoot(to))
        {
            return DokanResult.AccessDenied;
        }

        // Identical paths compared ordinally succeed without a server call. A rename that only
        // changes letter case still goes to the server.
        if (string.Equals(from, to, StringComparison.Ordinal))
        {
            return DokanResult.Success;
        }

        try
        {
            var handle = info.Context as GarvolinFileHandle;

            if (handle is not null)
            {
                lock (handle.Sync)
                {
                    // Dirty together with not ExistedOnServer means the file lives only in the
                    // temp copy, so nothing has to move remotely.
                    if (handle.Dirty && !handle.ExistedOnServer)
                    {
                        // Without replace an existing target is kept, as Cleanup would upload over it.
                        if (!replace && GetItem(to) is not null)
                        {
                            return DokanResult.FileExists;
                        }

                        // Plik utworzony lokalnie i jeszcze niewysłany: wystarczy zmienić ścieżkę w uchwycie,
                        // wysyłka nastąpi od razu pod nową nazwą.
                        handle.ApiPath = to;
                        _metadata.InvalidateItem(from);
                        _metadata.InvalidateItem(to);
                        return DokanResult.Success;
                    }
                }
            }

            var existing = GetItem(to);
            if (existing is not null)
            {
                if (!replace)
                {
                    return DokanResult.FileExists;
                }

                if (existing.IsFolder)
                {
                    return DokanResult.AccessDenied;
                }

                // The target file is deleted in a separate call before the move, and its cache
                // entries are dropped right away.
                RunSyncVoid(ct => _api.DeleteAsync(to, ct), _options.MetadataTimeout);
                InvalidateAfterChange(to, existing.IsFolder);
            }

            RunSync(ct => _api.MoveAsync(from, to, ct), _options.MetadataTimeout);
            // Whether the path is a folder comes from the handle, or from info.IsDirectory when no
            // handle is attached. It decides whether content caches are cleared for one path or
            // for whole subtrees.
            var isFolder = handle?.IsDirectory ?? info.IsDirectory;
            _metadata.ApplyMove(from, to);
            if (isFolder)
            {
                _content.InvalidateSubtree(from);
                _content.InvalidateSubtree(to);
            }
            else
            {
                _content.Invalidate(from);
                _content.Invalidate(to);
            }

            try
            {
                _diskCache?.Invalidate(from);
                _diskCache?.Invalidate(to);
            }
            catch (Exception ex)
            {
                Write($"Nie udało się wyczyścić pamięci podręcznej po przeniesieniu '{from}': {ex.Message}");
            }

            // The handle follows the new path, so a later upload at Cleanup goes to the renamed
            // file.
            if (handle is not null)
            {
                lock (handle.Sync)
                {
                    handle.ApiPath = to;
                }
            }

            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(MoveFile), from);
        }
    }

    /// <summary>
    /// Changing the length needs the full content locally, so the file is copied first (downloaded
    /// if it exists on the server) before SetLength. Dirty then schedules the upload.
    /// </summary>
    public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
    {
        if (!GarvolinPathTools.TryToApiPath(fileName, out var path))
        {
            return DokanResult.InvalidName;
        }

        try
        {
            if (info.Context is not GarvolinFileHandle handle || handle.IsDirectory)
            {
                return DokanResult.InvalidHandle;
            }

            lock (handle.Sync)
            {
                EnsureMaterialized(handle);
                handle.Temp!.SetLength(length);
                handle.Dirty = true;
            }

            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(SetEndOfFile), path);
        }
    }

    /// <summary>
    /// Without a temp copy nothing happens, so a shrink request on a file not yet copied locally
    /// causes no download.
    /// </summary>
    public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
    {
        try
        {
            if (info.Context is GarvolinFileHandle handle && !handle.IsDirectory)
            {
                lock (handle.Sync)
                {
                    // Ograniczamy rozmiar wyłącznie przy skracaniu; zwiększanie ignorujemy (plik jest
                    // i tak wysyłany z rzeczywistą długością).
                    if (handle.Temp is { } stream && length < stream.Length)
                    {
                        stream.SetLength(length);
                        handle.Dirty = true;
                    }
                }
            }

            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            return MapException(ex, nameof(SetAllocationSize), fileName);
        }
    }

    #endregion

    #region IDokanOperations — informacje o woluminie

    /// <summary>
    /// The quota is cached. When it is missing, has no limit (LimitBytes &lt;= 0) or the fetch
    /// threw, fixed values are reported, so this callback always succeeds.
    /// </summary>
    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        try
        {
            var quota = GetQuotaCached();
            if (quota is null || quota.LimitBytes <= 0)
            {
                // Brak limitu (lub błąd odpytania) — podajemy stałe wartości zastępcze.
                totalNumberOfBytes = 1099511627776L; // 1 TB
                freeBytesAvailable = 549755813888L; // 512 GB
                totalNumberOfFreeBytes = freeBytesAvailable;
                return DokanResult.Success;
            }

            totalNumberOfBytes = quota.LimitBytes;
            // Usage above the limit clamps free space to zero. Example: limit 100 and used 120
            // give 0.
            var free = Math.Max(0L, quota.LimitBytes - quota.UsedBytes);
            freeBytesAvailable = free;
            totalNumberOfFreeBytes = free;
            return DokanResult.Success;
        }
        catch
        {
            totalNumberOfBytes = 1099511627776L;
            freeBytesAvailable = 549755813888L;
            totalNumberOfFreeBytes = freeBytesAvailable;
            return DokanResult.Success;
        }
    }

    /// <summary>
    /// The label comes from the options. The component length limit is shared with
    /// GarvolinPathTools, and the features report case-preserved Unicode names.
    /// </summary>
    public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
    {
        volumeLabel = _options.VolumeLabel;
        fileSystemName = "NTFS";
        maximumComponentLength = GarvolinPathTools.MaxComponentLength;
        features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
        return DokanResult.Success;
    }

    /// <summary>
    /// Subscriber exceptions are caught and logged, so they cannot fail the mount callback;
    /// Unmounted does the same.
    /// </summary>
    public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
    {
        Write($"Dysk garvoLin zamontowany w {mountPoint}");
        try
        {
            VolumeMounted?.Invoke(this, mountPoint);
        }
        catch (Exception ex)
        {
            Write($"Powiadomienie o zamontowaniu zgłosiło błąd: {ex.Message}");
        }

        return DokanResult.Success;
    }

    public NtStatus Unmounted(IDokanFileInfo info)
    {
        Write("Dysk garvoLin odmontowany");
        try
        {
            VolumeUnmounted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Write($"Powiadomienie o odmontowaniu zgłosiło błąd: {ex.Message}");
        }

        return DokanResult.Success;
    }

    #endregion

    #region Dostęp do serwera (z pamięcią podręczną)

    /// <summary>
    /// Returns cached metadata, including a cached null that means "not found". A stale entry is
    /// returned as it is while a background refresh is queued. On a miss it fetches synchronously
    /// and treats 404 as null, which is cached too; other errors propagate and nothing is cached.
    /// </summary>
    private DriveItem? GetItem(string apiPath)
    {
        if (_metadata.TryGetItem(apiPath, out var item, out var stale))
        {
            if (stale)
            {
                // Przeterminowany wpis zwracamy od razu, a odświeżamy go w tle.
                ZaplanujOdswiezenieElementu(apiPath);
            }

            return item;
        }

        try
        {
            item = RunSync(ct => _api.GetMetadataAsync(apiPath, ct), _options.MetadataTimeout);
        }
        catch (GarvolinApiException ex) when (ex.StatusCode == 404)
        {
            item = null;
        }

        _metadata.SetItem(apiPath, item);
        return item;
    }

    /// <summary>
    /// Same strategy as GetItem for listings: a stale listing is returned at once and refreshed in
    /// the background, and a miss loads every page synchronously.
    /// </summary>
    private IReadOnlyList<DriveItem> ListFolder(string apiPath)
    {
        if (_metadata.TryGetListing(apiPath, out var items, out var stale))
        {
            if (stale)
            {
                ZaplanujOdswiezenieListy(apiPath);
            }

            return items;
        }

        var all = PobierzCalyKatalog(apiPath);
        _metadata.SetListing(apiPath, all);
        return all;
    }

    /// <summary>
    /// Follows NextPageToken until it is null or empty, appending each page. If more than 500000
    /// items are collected while another page remains, it stops early and returns a partial
    /// listing. Each page gets its own MetadataTimeout.
    /// </summary>
    private List<DriveItem> PobierzCalyKatalog(string apiPath)
    {
        var all = new List<DriveItem>();
        string? next = null;
        do
        {
            // Copies the current token for the lambda, because next is reassigned after each call.
            var token = next;
            var page = RunSync(ct => _api.ListAsync(apiPath, token, ct), _options.MetadataTimeout);
            if (page.Items.Count > 0)
            {
                all.AddRange(page.Items);
            }

            next = page.NextPageToken;
            if (next != null && all.Count > 500000)
            {
                break;
            }
        }
        while (!string.IsNullOrEmpty(next));

        return all;
    }

    /// <summary>
    /// Same paging as PobierzCalyKatalog, but awaited for background refreshes. The shutdown token
    /// is checked before each page, and there is no per-page timeout.
    /// </summary>
    private async Task<List<DriveItem>> PobierzCalyKatalogAsync(string apiPath, CancellationToken ct)
    {
        var all = new List<DriveItem>();
        string? next = null;
        do
        {
            ct.ThrowIfCancellationRequested();
            var page = await _api.ListAsync(apiPath, next, ct).ConfigureAwait(false);
            if (page.Items.Count > 0)
            {
                all.AddRange(page.Items);
            }

            next = page.NextPageToken;
            if (next != null && all.Count > 500000)
            {
                break;
            }
        }
        while (!string.IsNullOrEmpty(next));

        return all;
    }

    /// <summary>
    /// Queues at most one background listing refresh per path. On failure nothing is written to the
    /// cache, and the key is removed in finally, so the next stale hit can try again.
    /// </summary>
    private void ZaplanujOdswiezenieListy(string apiPath)
    {
        var klucz = "L:" + GarvolinPathTools.ToCacheKey(apiPath);
        if (!_odswiezane.TryAdd(klucz, 0))
        {
            return;
        }

        // Task.Run gets CancellationToken.None so the task always starts and its finally always
        // clears the key; cancellation reaches only the API calls.
        Task.Run(async () =>
        {
            try
            {
                var items = await PobierzCalyKatalogAsync(apiPath, _shutdown.Token).ConfigureAwait(false);
                _metadata.SetListing(apiPath, items);
            }
            catch (Exception ex)
            {
                Write($"Odświeżanie listingu '{apiPath}' w tle nie powiodło się: {ex.Message}");
            }
            finally
            {
                _odswiezane.TryRemove(klucz, out _);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Item counterpart of ZaplanujOdswiezenieListy. A 404 stores null, so an item deleted on the
    /// server becomes a negative entry.
    /// </summary>
    private void ZaplanujOdswiezenieElementu(string apiPath)
    {
        var klucz = "E:" + GarvolinPathTools.ToCacheKey(apiPath);
        if (!_odswiezane.TryAdd(klucz, 0))
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                var token = _shutdown.Token;
                DriveItem? item;
                try
                {
                    item = await _api.GetMetadataAsync(apiPath, token).ConfigureAwait(false);
                }
                catch (GarvolinApiException ex) when (ex.StatusCode == 404)
                {
                    item = null;
                }

                _metadata.SetItem(apiPath, item);
            }
            catch (Exception ex)
            {
                Write($"Odświeżanie metadanych '{apiPath}' w tle nie powiodło się: {ex.Message}");
            }
            finally
            {
                _odswiezane.TryRemove(klucz, out _);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Długość pliku na serwerze: najpierw zapamiętana w uchwycie, w razie braku pobrana z metadanych
    /// i zapisana w uchwycie.
    /// </summary>
    private long ResolveLength(GarvolinFileHandle? handle, string apiPath)
    {
        if (handle is not null)
        {
            lock (handle.Sync)
            {
                // A ServerLength of zero counts as unknown, so a zero-length file looks up
                // metadata on each read. Only a positive length is stored back into the handle.
                if (handle.ServerLength > 0)
                {
                    return handle.ServerLength;
                }
            }
        }

        var length = GetItem(apiPath)?.Size ?? 0L;
        if (handle is not null && length > 0)
        {
            lock (handle.Sync)
            {
                handle.ServerLength = length;
            }
        }

        return length;
    }

    /// <summary>
    /// Downloads one block range into memory. The initial capacity is capped at int.MaxValue, and
    /// the returned array holds whatever the server sent, which may be shorter than requested.
    /// </summary>
    private async Task<byte[]> FetchBlockAsync(string apiPath, long offset, long length, CancellationToken ct)
    {
        if (length <= 0)
        {
            return Array.Empty<byte>();
        }

        using var stream = await _api.DownloadRangeAsync(apiPath, offset, length, ct).ConfigureAwait(false);
        using var memory = new MemoryStream((int)Math.Min(length, int.MaxValue));
        await stream.CopyToAsync(memory, 81920, ct).ConfigureAwait(false);
        return memory.ToArray();
    }

    #endregion

    #region Pliki tymczasowe i wysyłka

    /// <summary>
    /// Creates the handle's temp file at most once; callers hold handle.Sync. An existing file that
    /// does not start empty is filled from the disk cache when its ETag matches, otherwise from a
    /// full download that is then stored in the disk cache. On any failure the stream is closed and
    /// the file deleted before rethrowing.
    /// </summary>
    private void EnsureMaterialized(GarvolinFileHandle handle)
    {
        if (handle.Temp is not null)
        {
            return;
        }

        var tempPath = Path.Combine(_options.TempDirectory, $"{Guid.NewGuid():N}{TempExtension}");
        // FileShare.None means the temp file cannot be opened by anyone else while this stream
        // holds it.
        var stream = new FileStream(tempPath, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.SequentialScan);
        try
        {
            if (!handle.StartsEmpty && handle.ExistedOnServer)
            {
                // The ETag ties a disk cache entry to one server version. Without an ETag the disk
                // cache is skipped for both reading and storing.
                var etag = GetItem(handle.ApiPath)?.ETag;
                if (TryCopyFromDiskCache(handle.ApiPath, etag, stream))
                {
                    Write($"Treść '{handle.ApiPath}' wzięta z pamięci podręcznej na dysku");
                }
                else
                {
                    // The download uses MaterializeTimeout, which has to cover the whole file
                    // rather than one block.
                    RunSync(async ct =>
                    {
                        using var source = await _api.DownloadAsync(handle.ApiPath, ct).ConfigureAwait(false);
                        await source.CopyToAsync(stream, 81920, ct).ConfigureAwait(false);
                        return true;
                    }, _options.MaterializeTimeout);
                    StoreInDiskCache(handle.ApiPath, etag, stream);
                }

                stream.Flush();
            }

            stream.Position = 0;
            // Temp and TempPath are set only after success, so a failed materialization leaves the
            // handle as it was and the next call tries again.
            handle.Temp = stream;
            handle.TempPath = tempPath;
        }
        catch
        {
            stream.Dispose();
            TryDeleteFile(tempPath);
            throw;
        }
    }

    /// <summary>
    /// On success the destination holds an exact copy of the cached file. On any error it is
    /// truncated back to zero, so the caller can download into the same stream instead.
    /// </summary>
    private bool TryCopyFromDiskCache(string apiPath, string? etag, FileStream destination)
    {
        if (_diskCache is null || string.IsNullOrEmpty(etag))
        {
            return false;
        }

        try
        {
            if (!_diskCache.TryGetFile(apiPath, etag, out var cachedPath))
            {
                return false;
            }

            using var source = new FileStream(cachedPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
            // Truncating first ensures no earlier bytes remain after the copy.
            destination.SetLength(0);
            source.CopyTo(destination, 81920);
            return true;
        }
        catch (Exception ex)
        {
            Write($"Nie udało się odczytać '{apiPath}' z pamięci podręcznej: {ex.Message}");
            try
            {
                destination.SetLength(0);
            }
            catch
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Flushes and rewinds before handing the stream to the disk cache, then rewinds again in
    /// finally, so the caller's stream is left at position 0 whether or not storing succeeded.
    /// </summary>
    private void StoreInDiskCache(string apiPath, string? etag, FileStream source)
    {
        if (_diskCache is null || string.IsNullOrEmpty(etag))
        {
            return;
        }

        try
        {
            source.Flush();
            source.Position = 0;
            _diskCache.StoreFile(apiPath, etag, source);
        }
        catch (Exception ex)
        {
            Write($"Nie udało się zapisać '{apiPath}' w pamięci podręcznej: {ex.Message}");
        }
        finally
        {
            try
            {
                source.Position = 0;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Uploads the whole temp copy, as one request up to SimpleUploadThreshold and as multipart
    /// above it. Handle state and caches change only after the upload returns, so an exception
    /// leaves Dirty set and ExistedOnServer unchanged.
    /// </summary>
    private void UploadHandle(GarvolinFileHandle handle, IDokanFileInfo info)
    {
        var temp = handle.Temp;
        if (temp is null)
        {
            return;
        }

        temp.Flush(true);
        var length = temp.Length;
        var path = handle.ApiPath;
        // Asks Dokan to extend this callback's timeout by one UploadPartTimeout before the upload
        // starts.
        info.TryResetTimeout((int)_options.UploadPartTimeout.TotalMilliseconds);

        DriveItem? uploaded;
        // Example: with a threshold of 8 MiB, a 3 MiB file goes as one request and a 20 MiB file
        // goes multipart.
        if (length <= _options.SimpleUploadThreshold)
        {
            temp.Position = 0;
            uploaded = RunSync(ct => _api.UploadSimpleAsync(path, temp, ct), _options.UploadPartTimeout);
        }
        else
        {
            uploaded = UploadMultipart(handle, temp, length, info);
        }

        handle.Dirty = false;
        handle.ExistedOnServer = true;
        handle.ServerLength = length;
        // Invalidation runs before the returned item is stored, so the metadata cache ends up
        // holding the uploaded version and the disk cache gets the copy under its new ETag.
        InvalidateAfterChange(path, false);
        InvalidateQuota();

        var etag = uploaded?.ETag;
        if (!string.IsNullOrEmpty(etag))
        {
            _metadata.SetItem(path, uploaded);
            StoreInDiskCache(path, etag, temp);
        }

        Write($"Wysłano '{path}' ({length} B)");
    }

    /// <summary>
    /// Starts an upload session, sends the temp file in parts numbered from 1, then completes the
    /// upload with the collected part list. Any failure aborts the session (abort errors are only
    /// logged) and rethrows the original exception.
    /// </summary>
    private DriveItem UploadMultipart(GarvolinFileHandle handle, FileStream temp, long length, IDokanFileInfo info)
    {
        var path = handle.ApiPath;
        var uploadId = RunSync(ct => _api.UploadStartAsync(path, length, ct), _options.MetadataTimeout);
        try
        {
            var parts = new List<UploadPart>();
            // Parts are at least 5 MiB: an UploadPartSize of 2 MiB still gives 5 MiB parts. The
            // buffer is reused for every part.
            var buffer = new byte[Math.Max(5 * 1024 * 1024, _options.UploadPartSize)];
            temp.Position = 0;
            var nextNumber = 1;
            while (true)
            {
                var read = ReadFully(temp, buffer);
                if (read <= 0)
                {
                    break;
                }

                info.TryResetTimeout((int)_options.UploadPartTimeout.TotalMilliseconds);
                var number = nextNumber++;
                // The chunk wraps the shared buffer without copying. This works because each part
                // is sent and awaited before the next read overwrites the buffer.
                using var chunk = new MemoryStream(buffer, 0, read, false);
                var part = RunSync(ct => _api.UploadPartAsync(uploadId, number, chunk, ct), _options.UploadPartTimeout);
                parts.Add(part);
            }

            return RunSync(ct => _api.UploadCompleteAsync(uploadId, parts, ct), _options.UploadPartTimeout);
        }
        catch
        {
            try
            {
                RunSyncVoid(ct => _api.UploadAbortAsync(uploadId, ct), _options.MetadataTimeout);
            }
            catch (Exception ex)
            {
                Write($"Nie udało się przerwać wysyłki '{path}': {ex.Message}");
            }

            throw;
        }
    }

    /// <summary>
    /// Deletes on the server only if the item existed there, and a 404 counts as already deleted.
    /// Setting Deleted and clearing Dirty keeps any upload from following. The root is never
    /// deleted.
    /// </summary>
    private void DeleteOnServer(GarvolinFileHandle handle, IDokanFileInfo info)
    {
        var path = handle.ApiPath;
        if (GarvolinPathTools.IsRoot(path))
        {
            return;
        }

        if (handle.ExistedOnServer)
        {
            try
            {
                RunSyncVoid(ct => _api.DeleteAsync(path, ct), _options.MetadataTimeout);
            }
            catch (GarvolinApiException ex) when (ex.StatusCode == 404)
            {
            }
        }

        handle.Deleted = true;
        handle.Dirty = false;
        InvalidateAfterChange(path, handle.IsDirectory);
        InvalidateQuota();
        Write($"Usunięto '{path}'");
    }

    /// <summary>
    /// Clears the metadata and block caches for the path, or for its whole subtree when it is a
    /// folder. The disk cache is cleared for the path itself, and its errors are only logged.
    /// </summary>
    private void InvalidateAfterChange(string apiPath, bool isFolder)
    {
        if (isFolder)
        {
            _metadata.InvalidateSubtree(apiPath);
            _content.InvalidateSubtree(apiPath);
        }
        else
        {
            _metadata.InvalidateItem(apiPath);
            _content.Invalidate(apiPath);
        }

        try
        {
            _diskCache?.Invalidate(apiPath);
        }
        catch (Exception ex)
        {
            Write($"Nie udało się wyczyścić pamięci podręcznej dla '{apiPath}': {ex.Message}");
        }
    }

    #endregion

    #region Zajętość dysku

    /// <summary>
    /// Returns the cached quota while it is younger than QuotaTtl. The fetch runs outside the lock,
    /// so concurrent callers may each fetch. On failure the last known quota is returned, which may
    /// be null.
    /// </summary>
    private DriveQuota? GetQuotaCached()
    {
        lock (_quotaSync)
        {
            if (_quota is not null && DateTime.UtcNow - _quotaFetchedAt < _options.QuotaTtl)
            {
                return _quota;
            }
        }

        DriveQuota quota;
        try
        {
            quota = RunSync(ct => _api.GetQuotaAsync(ct), _options.MetadataTimeout);
        }
        catch (Exception ex)
        {
            Write($"Nie udało się pobrać zajętości dysku: {ex.Message}");
            lock (_quotaSync)
            {
                return _quota;
            }
        }

        lock (_quotaSync)
        {
            _quota = quota;
            _quotaFetchedAt = DateTime.UtcNow;
            return _quota;
        }
    }

    /// <summary>
    /// Resets only the timestamp and keeps the old value, so it remains available when the next
    /// fetch fails.
    /// </summary>
    private void InvalidateQuota()
    {
        lock (_quotaSync)
        {
            _quotaFetchedAt = DateTime.MinValue;
        }
    }

    #endregion

    #region Pomocnicze

    /// <summary>
    /// Blocks the calling Dokan thread until the async call finishes. The token fires on timeout or
    /// on shutdown. A cancellation while shutdown is not requested becomes a TimeoutException;
    /// during shutdown the original cancellation propagates.
    /// </summary>
    private T RunSync<T>(Func<CancellationToken, Task<T>> action, TimeSpan timeout)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        cts.CancelAfter(timeout);
        try
        {
            return action(cts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested)
        {
            throw new TimeoutException($"Operacja przekroczyła limit {timeout.TotalSeconds:0} s.");
        }
    }

    /// <summary>
    /// Same as RunSync, for calls without a result.
    /// </summary>
    private void RunSyncVoid(Func<CancellationToken, Task> action, TimeSpan timeout)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        cts.CancelAfter(timeout);
        try
        {
            action(cts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested)
        {
            throw new TimeoutException($"Operacja przekroczyła limit {timeout.TotalSeconds:0} s.");
        }
    }

    /// <summary>
    /// Fills the buffer unless the stream ends first, and returns 0 only at the end, which ends the
    /// multipart loop. Example: 12 MiB with a 5 MiB buffer reads 5, 5, 2, then 0.
    /// </summary>
    private static int ReadFully(Stream stream, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var n = stream.Read(buffer, total, buffer.Length - total);
            if (n == 0)
            {
                break;
            }

            total += n;
        }

        return total;
    }

    /// <summary>
    /// Only a modification time is known, so it is used as the creation, access and write time.
    /// Folders report length 0, and a file without Size also reports 0.
    /// </summary>
    private static FileInformation ToFileInformation(DriveItem item, string? name = null)
    {
        var modified = ToLocalTime(item.ModifiedUtc);
        return new FileInformation
        {
            FileName = name ?? (string.IsNullOrEmpty(item.Name) ? GarvolinPathTools.GetName(item.Path) : item.Name),
            Attributes = item.IsFolder ? FileAttributes.Directory : FileAttributes.Normal,
            CreationTime = modified,
            LastAccessTime = modified,
            LastWriteTime = modified,
            Length = item.IsFolder ? 0L : item.Size ?? 0L
        };
    }

    /// <summary>
    /// Both null and default(DateTime) mean no timestamp. The value is tagged as UTC whatever its
    /// Kind, then converted to local time.
    /// </summary>
    private static DateTime? ToLocalTime(DateTime? utc)
    {
        if (!utc.HasValue)
        {
            return null;
        }

        var value = utc.Value;
        if (value == default)
        {
            return null;
        }

        return DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
    }

    /// <summary>
    /// Logs the failure, then maps API status codes to NT statuses, for example 409 to FileExists
    /// and 413 or 507 to DiskFull. Unmapped codes, timeouts and other exceptions become a generic
    /// Error.
    /// </summary>
    private NtStatus MapException(Exception ex, string operation, string path)
    {
        Write($"{operation}('{path}') → {ex.GetType().Name}: {ex.Message}");
        switch (ex)
        {
            case GarvolinApiException apiEx:
                return apiEx.StatusCode switch
                {
                    400 => DokanResult.InvalidName,
                    401 or 403 => DokanResult.AccessDenied,
                    404 => DokanResult.FileNotFound,
                    409 => DokanResult.FileExists,
                    413 or 507 => DokanResult.DiskFull,
                    _ => DokanResult.Error
                };
            case UnauthorizedAccessException:
                return DokanResult.AccessDenied;
            case FileNotFoundException or DirectoryNotFoundException:
                return DokanResult.FileNotFound;
            case TimeoutException or OperationCanceledException:
                return DokanResult.Error;
            default:
                return DokanResult.Error;
        }
    }

    /// <summary>
    /// Creates the temp directory and deletes temp files last written more than a day ago. Errors
    /// for single files are ignored, so a file still in use is simply kept; any other failure is
    /// only logged.
    /// </summary>
    private void PrepareTempDirectory()
    {
        try
        {
            Directory.CreateDirectory(_options.TempDirectory);
            var threshold = DateTime.UtcNow.AddDays(-1);
            foreach (var file in Directory.EnumerateFiles(_options.TempDirectory, "*" + TempExtension))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < threshold)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            Write($"Nie udało się przygotować katalogu tymczasowego: {ex.Message}");
        }
    }

    /// <summary>
    /// Best-effort delete: it skips missing files and ignores every error.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancelling the shutdown token aborts RunSync calls and background refreshes in flight. The
    /// in-memory caches are then cleared; open handles and their temp files are not touched here.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _shutdown.Cancel();
        }
        catch
        {
        }

        _shutdown.Dispose();
        _content.Clear();
        _metadata.Clear();
    }

    #endregion
}
