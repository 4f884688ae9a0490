/*
 * Exposes a vault as a Windows drive through Dokan callbacks, mapping backslash paths to
 * slash-separated vault paths and treating folders as implied by the path prefixes of stored
 * files. Reads come from the vault, or from an in-memory WriteSession when one exists for the
 * path. Writes, truncations and new files fill that per-path session buffer, which is committed to
 * the vault in Cleanup or, best effort, in Unmounted. Vault enumeration and changes go through
 * _vaultLock, while each session is locked on itself whenever its buffer or length changes.
 * Processes that read stored content get a timestamp so IsTainted can report recent vault access
 * for five minutes.
 */
using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Principal;
using DokanNet;
using Ralriro.SecureContainer.Persistence;
using Ralriro.SecureContainer.Persistence.Vault;
using DokanFileAccess = DokanNet.FileAccess;

namespace Ralriro.SecureContainer.FileSystem.Windows;

public sealed class ContainerFileSystem : IDokanOperations
{
    /// <summary>
    /// Exposes the raw map, so it can still hold entries past the TTL; only IsTainted prunes an
    /// expired pid, and only when that pid is queried.
    /// </summary>
    internal IReadOnlyDictionary<int, long> TaintedPids => _taintedPids;
    internal Vault Vault => _vault;

    private readonly Vault _vault;
    private readonly bool _readOnly;
    /// <summary>
    /// Guards enumeration and mutation of _vault. FindFile and IsDirectory take it themselves, and
    /// because Monitor locks are re-entrant the calls nested inside already-locked blocks
    /// (CommitWriteSession, MoveFile) do not deadlock.
    /// </summary>
    private readonly object _vaultLock = new();

    // In-memory write sessions per vault path.
    private readonly ConcurrentDictionary<string, WriteSession> _writeSessions =
        new(StringComparer.OrdinalIgnoreCase);

    // PID → UTC unix-seconds of last vault file access. Cleared on expiry.
    // Taint lives ~5 minutes after last access, NOT container lifetime — once
    // a process exits or is idle, it's allowed to autolock again.
    private readonly ConcurrentDictionary<int, long> _taintedPids = new();
    /// <summary>
    /// Compared with &lt;=, so the window is inclusive: last seen at 1000 means still tainted at
    /// 1300 and cleared at 1301.
    /// </summary>
    private const int TaintTtlSeconds = 300;
    /// <summary>
    /// Set by Mounted; UnmountedSignal is set only after Unmounted has tried to commit every
    /// pending session.
    /// </summary>
    internal ManualResetEventSlim MountedSignal { get; } = new();
    internal ManualResetEventSlim UnmountedSignal { get; } = new();

    public ContainerFileSystem(Vault vault, bool readOnly = false)
    {
        _vault = vault;
        _readOnly = readOnly;
    }

    /// <summary>
    /// Non-positive ids are skipped. Each call overwrites the timestamp, so the TTL restarts from
    /// the latest access rather than the first.
    /// </summary>
    private void Taint(int pid)
    {
        if (pid <= 0) return;
        _taintedPids[pid] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// A pid with no entry is not tainted. An expired entry is removed on this read, which makes
    /// the check self-cleaning per pid.
    /// </summary>
    internal bool IsTainted(int pid)
    {
        if (!_taintedPids.TryGetValue(pid, out var lastSeen)) return false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (now - lastSeen <= TaintTtlSeconds) return true;
        // Expired — clear so the process can be autolocked again.
        _taintedPids.TryRemove(pid, out _);
        return false;
    }

    /// <summary>
    /// Normalises a Dokan-style file path (e.g. "\\folder\\file.txt")
    /// to a vault-relative path ("folder/file.txt").
    /// </summary>
    private static string ToVaultPath(string fileName)
    {
        // For example, "\\docs\\a.txt" becomes "docs/a.txt", and "\\" becomes "", which every
        // caller treats as the root. Letter case is kept as sent.
        if (string.IsNullOrEmpty(fileName))
            return string.Empty;

        // Dokan always sends leading backslash
        return fileName.Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// A folder exists only if some stored file path starts with the path plus "/". The ordinal
    /// comparison is case-sensitive, so "docs" matches "docs/a.txt" but not "Docs/a.txt" or
    /// "docsx/a.txt". Files still in a write session do not count until they are committed.
    /// </summary>
    private bool IsDirectory(string vaultPath)
    {
        if (string.IsNullOrEmpty(vaultPath))
            return true; // root

        var prefix = vaultPath + "/";
        lock (_vaultLock)
        {
            return _vault.Files.Any(f => f.Path.StartsWith(prefix, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against committed entries only. Pending write sessions are
    /// looked up separately by the callers.
    /// </summary>
    private VaultIndexEntry? FindFile(string vaultPath)
    {
        if (string.IsNullOrEmpty(vaultPath))
            return null;

        lock (_vaultLock)
        {
            return _vault.Files.FirstOrDefault(f =>
                string.Equals(f.Path, vaultPath, StringComparison.Ordinal));
        }
    }

    // ---------------------------------------------------------------

    public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
    {
        MountedSignal.Set();
        return NtStatus.Success;
    }

    public NtStatus Unmounted(IDokanFileInfo info)
    {
        // Commit any pending write sessions before unmounting
        foreach (var kvp in _writeSessions.ToArray())
        {
            try { CommitWriteSession(kvp.Key, kvp.Value); } catch { /* best effort */ }
        }

        UnmountedSignal.Set();
        return NtStatus.Success;
    }

    public NtStatus GetVolumeInformation(
        out string volumeLabel,
        out FileSystemFeatures features,
        out string fileSystemName,
        out uint maximumComponentLength,
        IDokanFileInfo info)
    {
        volumeLabel = "Ralriro";
        features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
        // The ReadOnlyVolume flag is reported only when the instance was constructed read-only.
        if (_readOnly)
            features |= FileSystemFeatures.ReadOnlyVolume;
        fileSystemName = "RalriroMKV";
        maximumComponentLength = 255;
        return NtStatus.Success;
    }

    public NtStatus GetDiskFreeSpace(
        out long freeBytesAvailable,
        out long totalNumberOfBytes,
        out long totalNumberOfFreeBytes,
        IDokanFileInfo info)
    {
        // Capacity is derived from index entries only. For example, 4096-byte sectors, 900 data
        // sectors left after the reservation and files using 100 sectors report 800 × 4096 free
        // bytes. Bytes held in uncommitted sessions are not counted.
        var sectorSize = _vault.SectorSize;
        var dataSectors = _vault.DataSectorCount - ContainerWriter.ReservedSectors; // minus the vault index sectors
        var usedSectors = 0L;

        lock (_vaultLock)
        {
            foreach (var entry in _vault.Files)
                usedSectors += entry.SectorCount;
        }

        // Clamped so an over-full index reports zero free space rather than a negative value.
        var freeSectors = Math.Max(0, dataSectors - usedSectors);
        totalNumberOfBytes = dataSectors * sectorSize;
        totalNumberOfFreeBytes = freeSectors * sectorSize;
        freeBytesAvailable = totalNumberOfFreeBytes;
        return NtStatus.Success;
    }

    public NtStatus CreateFile(
        string fileName,
        DokanFileAccess access,
        FileShare share,
        FileMode mode,
        FileOptions options,
        FileAttributes attributes,
        IDokanFileInfo info)
    {
        // Resolution order is root, then folder, then file by mode. Opening a file never reads its
        // content here; content is loaded only by ReadFile or by the first WriteFile or
        // SetEndOfFile.
        var vaultPath = ToVaultPath(fileName);

        // Root directory always exists
        if (string.IsNullOrEmpty(vaultPath))
        {
            info.IsDirectory = true;
            return NtStatus.Success;
        }

        var existing = FindFile(vaultPath);

        // Directory creation (folder objects only exist if we add them,
        // but vault path prefixes imply directories). A folder is often opened without the
        // directory flag, so a path that names no file but prefixes some is a folder too.
        if (info.IsDirectory || (existing is null && IsDirectory(vaultPath)))
        {
            // A directory request for a path with no stored files beneath it gets
            // ObjectPathNotFound, because a folder cannot exist without a file under it.
            if (!IsDirectory(vaultPath))
                return NtStatus.ObjectPathNotFound;
            info.IsDirectory = true;
            return NtStatus.Success;
        }

        // Opening a real vault entry with read-type access taints the caller.
        const DokanFileAccess readFlags = DokanFileAccess.GenericRead | DokanFileAccess.GenericAll | DokanFileAccess.MaximumAllowed | DokanFileAccess.Execute | DokanFileAccess.ReadData;
        // Only opens of a committed entry with one of these access bits taint the caller, so
        // write-only or attribute-only opens leave it untainted. ReadFile taints again on every
        // actual read.
        if (existing is not null && (access & readFlags) != 0)
            Taint(info.ProcessId);

        switch (mode)
        {
            // A file still in its write session exists too, before its first commit.
            case FileMode.Open:
                // A pending session counts as an existing file, so a file created but not yet
                // committed can be reopened.
                if (existing is null && !_writeSessions.ContainsKey(vaultPath))
                    return NtStatus.ObjectNameNotFound;
                return NtStatus.Success;

            case FileMode.OpenOrCreate:
                // Only a path with neither a stored entry nor a session gets a fresh empty
                // session. An existing stored file gets none here, so a later WriteFile seeds one
                // from its stored bytes through StoredContentSession.
                if (existing is null && !_writeSessions.ContainsKey(vaultPath))
                {
                    if (_readOnly) return NtStatus.MediaWriteProtected;
                    StartWriteSession(vaultPath);
                }
                return NtStatus.Success;

            case FileMode.CreateNew:
            case FileMode.Create:
            case FileMode.Truncate:
                if (_readOnly) return NtStatus.MediaWriteProtected;
                // The collision check looks only at committed entries. Create and Truncate replace
                // any existing session with an empty one, so the stored content is overwritten
                // with whatever is written before Cleanup.
                if (mode == FileMode.CreateNew && existing is not null)
                    return NtStatus.ObjectNameCollision;
                // Start a write session that will commit on file close
                StartWriteSession(vaultPath);
                return NtStatus.Success;

            case FileMode.Append:
                // Append is accepted only for a path with no committed entry, which then starts as
                // an empty session.
                if (existing is not null)
                    return NtStatus.MediaWriteProtected; // can't easily append to existing
                StartWriteSession(vaultPath);
                return NtStatus.Success;

            default:
                return NtStatus.NotImplemented;
        }
    }

    public void Cleanup(string fileName, IDokanFileInfo info)
    {
        // Removal happens here, not in DeleteFile. Dropping the session first means the TryRemove
        // below finds nothing, so no commit recreates the file.
        if (info.DeletePending)
        {
            // A pending write session is dropped too, or its commit would bring the file back.
            _writeSessions.TryRemove(ToVaultPath(fileName), out _);
            DeleteFileInternal(ToVaultPath(fileName));
        }

        // Commit write session if any
        var vaultPath = ToVaultPath(fileName);
        if (_writeSessions.TryRemove(vaultPath, out var session))
        {
            var len = session.Length;
            // The envelope attempt's result is not used. The written bytes are committed under
            // this path either way.
            if (len > 0)
            {
                // Written content that looks like an envelope is unwrapped into the vault.
                TryUnwrapEnvelope(session.Data, len);
            }
            CommitWriteSession(vaultPath, session);
        }
    }

    private bool TryUnwrapEnvelope(byte[] data, int length)
    {
        // Only the first 16 bytes, or fewer for a shorter write, are checked for the envelope
        // signature. Any exception from unwrapping becomes false, and success means the vault
        // returned a non-null result.
        if (!EnvelopeCodec.LooksLikeEnvelope(data.AsSpan(0, Math.Min(length, 16))))
            return false;
        try { return _vault.TryUnwrapIntoVault(data.AsSpan(0, length)) is not null; }
        catch { return false; }
    }

    public void CloseFile(string fileName, IDokanFileInfo info)
    {
        // Nothing persistent needs closing at the Dokan level for now
    }

    public NtStatus ReadFile(
        string fileName,
        byte[] buffer,
        out int bytesRead,
        long offset,
        IDokanFileInfo info)
    {
        bytesRead = 0;
        var vaultPath = ToVaultPath(fileName);
        // A file still being written reads back what has been written so far.
        if (_writeSessions.TryGetValue(vaultPath, out var pending))
        {
            Taint(info.ProcessId);
            // Locked on the session because a concurrent WriteFile may swap Data for a larger
            // array. For example, length 10 with offset 4 and a 4096-byte buffer copies 6 bytes;
            // an offset at or past the length returns Success with 0 bytes.
            lock (pending)
            {
                var available = pending.Length - offset;
                if (available > 0)
                {
                    bytesRead = (int)Math.Min(buffer.Length, available);
                    Array.Copy(pending.Data, offset, buffer, 0, bytesRead);
                }
            }
            return NtStatus.Success;
        }

        var entry = FindFile(vaultPath);
        if (entry is null)
            return NtStatus.ObjectNameNotFound;

        Taint(info.ProcessId);

        // A fresh stream is opened for every call and read under the vault lock. An offset at or
        // past the end returns Success with bytesRead left at 0, which callers read as end of
        // file.
        lock (_vaultLock)
        {
            using var stream = _vault.OpenRead(vaultPath);
            if (offset >= stream.Length)
                return NtStatus.Success;

            stream.Position = offset;
            bytesRead = stream.Read(buffer, 0, buffer.Length);
        }

        return NtStatus.Success;
    }

    public NtStatus WriteFile(
        string fileName,
        byte[] buffer,
        out int bytesWritten,
        long offset,
        IDokanFileInfo info)
    {
        if (_readOnly)
        {
            bytesWritten = 0;
            return NtStatus.MediaWriteProtected;
        }

        var vaultPath = ToVaultPath(fileName);
        // An existing file opened without truncation is loaded in full on its first write, so a
        // write at an offset keeps the bytes around it. ConcurrentDictionary may run the factory
        // more than once in a race, but only one session is stored.
        var session = _writeSessions.GetOrAdd(vaultPath, StoredContentSession);

        var newEnd = offset + buffer.Length;
        // The limit is enforced by throwing rather than returning a status. For example, offset
        // 2,147,483,000 plus 1,000 bytes exceeds int.MaxValue.
        if (newEnd > int.MaxValue)
            throw new IOException("V1 does not support files > 2 GiB through Dokan.");

        // Driver threads may write to one file at once; the buffer swap and length go together.
        lock (session)
        {
            session.EnsureLength((int)newEnd);
            Array.Copy(buffer, 0, session.Data, (int)offset, buffer.Length);
            // The length only grows here, so writing 5 bytes at offset 0 of a 100-byte file keeps
            // its length at 100.
            if (newEnd > session.LengthOverride)
                session.LengthOverride = (int)newEnd;
        }
        bytesWritten = buffer.Length;
        return NtStatus.Success;
    }

    public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
    {
        // In-memory session; flush happens on close/commit.
        return NtStatus.Success;
    }

    public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
    {
        if (_readOnly)
            return NtStatus.MediaWriteProtected;

        var vaultPath = ToVaultPath(fileName);
        // Sets the exact logical length, either growing or shrinking it. The backing array never
        // shrinks; only LengthOverride moves, and Length reports that override.
        var session = _writeSessions.GetOrAdd(vaultPath, StoredContentSession);
        if (length > int.MaxValue)
            throw new IOException("V1 file size limit (2 GiB).");

        lock (session)
        {
            session.EnsureLength((int)length);
            session.LengthOverride = (int)length;
        }
        return NtStatus.Success;
    }

    public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
    {
        // Allocation requests are treated as end-of-file changes, so they also set the logical
        // length of the session.
        return SetEndOfFile(fileName, length, info);
    }

    public NtStatus GetFileInformation(
        string fileName,
        out FileInformation fileInfo,
        IDokanFileInfo info)
    {
        var vaultPath = ToVaultPath(fileName);

        // Root directory
        if (string.IsNullOrEmpty(vaultPath))
        {
            // Times for the root, for pending files and for implied folders are the current time,
            // since nothing stores them.
            fileInfo = new FileInformation
            {
                FileName = "\\",
                Attributes = FileAttributes.Directory,
                CreationTime = DateTime.UtcNow,
                LastAccessTime = DateTime.UtcNow,
                LastWriteTime = DateTime.UtcNow
            };
            return NtStatus.Success;
        }

        // A file still being written has the length written so far, and exists before its commit.
        if (_writeSessions.TryGetValue(vaultPath, out var pending))
        {
            fileInfo = new FileInformation
            {
                FileName = Path.GetFileName(vaultPath),
                Attributes = FileAttributes.Normal,
                Length = pending.Length,
                CreationTime = DateTime.UtcNow,
                LastWriteTime = DateTime.UtcNow,
                LastAccessTime = DateTime.UtcNow
            };
            return NtStatus.Success;
        }

        var entry = FindFile(vaultPath);
        if (entry is not null)
        {
            fileInfo = new FileInformation
            {
                FileName = Path.GetFileName(vaultPath),
                Attributes = _readOnly ? FileAttributes.ReadOnly : FileAttributes.Normal,
                Length = entry.SizeBytes,
                CreationTime = DateTimeOffset.FromUnixTimeSeconds(entry.CreatedUnix).UtcDateTime,
                LastWriteTime = DateTimeOffset.FromUnixTimeSeconds(entry.ModifiedUnix).UtcDateTime,
                LastAccessTime = DateTimeOffset.FromUnixTimeSeconds(entry.ModifiedUnix).UtcDateTime
            };
            return NtStatus.Success;
        }

        if (IsDirectory(vaultPath))
        {
            fileInfo = new FileInformation
            {
                FileName = Path.GetFileName(vaultPath),
                Attributes = FileAttributes.Directory,
                CreationTime = DateTime.UtcNow,
                LastWriteTime = DateTime.UtcNow,
                LastAccessTime = DateTime.UtcNow
            };
            return NtStatus.Success;
        }

        fileInfo = default;
        return NtStatus.ObjectNameNotFound;
    }

    public NtStatus FindFiles(
        string fileName,
        out IList<FileInformation> files,
        IDokanFileInfo info)
    {
        return FindFilesWithPattern(fileName, "*", out files, info);
    }

    public NtStatus FindFilesWithPattern(
        string fileName,
        string searchPattern,
        out IList<FileInformation> files,
        IDokanFileInfo info)
    {
        // Lists committed entries only, so files still in a write session do not appear until
        // Cleanup commits them.
        var vaultPath = ToVaultPath(fileName);
        var prefix = string.IsNullOrEmpty(vaultPath) ? "" : vaultPath + "/";
        // Each entry below the prefix is either a direct file, with no further slash, or
        // contributes its first segment as a subfolder. For example, listing "docs" with
        // "docs/a.txt", "docs/x/b.txt" and "docs/x/c.txt" yields "a.txt" and a single "x".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<FileInformation>();

        lock (_vaultLock)
        {
            foreach (var entry in _vault.Files)
            {
                if (!entry.Path.StartsWith(prefix, StringComparison.Ordinal))
                    continue;

                var rel = entry.Path[prefix.Length..];
                if (rel.Length == 0)
                    continue;

                var slash = rel.IndexOf('/');
                if (slash < 0)
                {
                    // Direct child file
                    if (!DokanHelper.DokanIsNameInExpression(searchPattern, rel, true))
                        continue;
                    list.Add(new FileInformation
                    {
                        FileName = rel,
                        Attributes = _readOnly ? FileAttributes.ReadOnly : FileAttributes.Normal,
                        Length = entry.SizeBytes,
                        CreationTime = DateTimeOffset.FromUnixTimeSeconds(entry.CreatedUnix).UtcDateTime,
                        LastWriteTime = DateTimeOffset.FromUnixTimeSeconds(entry.ModifiedUnix).UtcDateTime,
                        LastAccessTime = DateTimeOffset.FromUnixTimeSeconds(entry.ModifiedUnix).UtcDateTime
                    });
                }
                else
                {
                    // Subdirectory
                    var dirName = rel[..slash];
                    // The name is recorded before the pattern test. A name that fails the pattern
                    // would fail it again anyway, so this does not change the result.
                    if (!seen.Add(dirName))
                        continue; // already emitted
                    if (!DokanHelper.DokanIsNameInExpression(searchPattern, dirName, true))
                        continue;
                    list.Add(new FileInformation
                    {
                        FileName = dirName,
                        Attributes = FileAttributes.Directory,
                        CreationTime = DateTime.UtcNow,
                        LastWriteTime = DateTime.UtcNow,
                        LastAccessTime = DateTime.UtcNow
                    });
                }
            }
        }

        files = list;
        return NtStatus.Success;
    }

    public NtStatus FindStreams(
        string fileName,
        out IList<FileInformation> streams,
        IDokanFileInfo info)
    {
        // No alternate data streams are reported for any file.
        streams = [];
        return NtStatus.Success;
    }

    /// <summary>
    /// Only validates the target. The removal itself happens in Cleanup once the delete is pending.
    /// </summary>
    public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
    {
        if (_readOnly)
            return NtStatus.MediaWriteProtected;

        var vaultPath = ToVaultPath(fileName);
        var entry = FindFile(vaultPath);
        return entry is not null || _writeSessions.ContainsKey(vaultPath) ? NtStatus.Success : NtStatus.ObjectNameNotFound;
    }

    public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
    {
        if (_readOnly)
            return NtStatus.MediaWriteProtected;

        // Nothing is removed, since a folder is only a prefix. Any file under it yields
        // DirectoryNotEmpty, and for the root the empty prefix matches every entry, so the root is
        // non-empty whenever the vault holds files.
        var vaultPath = ToVaultPath(fileName);
        var prefix = string.IsNullOrEmpty(vaultPath) ? "" : vaultPath + "/";
        lock (_vaultLock)
        {
            // Only delete if empty
            foreach (var entry in _vault.Files)
            {
                if (entry.Path.StartsWith(prefix, StringComparison.Ordinal))
                    return NtStatus.DirectoryNotEmpty;
            }
        }

        return NtStatus.Success;
    }

    public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
    {
        if (_readOnly)
            return NtStatus.MediaWriteProtected;

        var oldPath = ToVaultPath(oldName);
        var newPath = ToVaultPath(newName);

        if (string.Equals(oldPath, newPath, StringComparison.Ordinal))
            return NtStatus.Success;

        var sourceEntry = FindFile(oldPath);
        if (sourceEntry is null)
        {
            // A folder exists only as its files' path prefix, so moving it moves each file in it.
            if (!IsDirectory(oldPath))
                return NtStatus.ObjectNameNotFound;
            if (IsDirectory(newPath) || FindFile(newPath) is not null)
                return NtStatus.ObjectNameCollision;
            var prefix = oldPath + "/";
            foreach (var file in _vault.Files.Where(f => f.Path.StartsWith(prefix, StringComparison.Ordinal)))
                MoveFile(file.Path, newPath + "/" + file.Path[prefix.Length..], replace, info);
            return NtStatus.Success;
        }

        // The replace flag is checked here, before the lock; inside the lock the destination is
        // looked up again before it is removed.
        var destEntry = FindFile(newPath);
        if (destEntry is not null && !replace)
            return NtStatus.ObjectNameCollision;

        lock (_vaultLock)
        {
            // Simple implementation: read source, write to dest, remove source.
            var sourceBytes = _vault.ReadAllBytes(oldPath);

            if (FindFile(newPath) is not null)
                _vault.TryRemove(newPath);

            using var ms = new MemoryStream(sourceBytes);
            _vault.AddFile(newPath, ms, sourceBytes.Length);
            _vault.TryRemove(oldPath);
        }

        return NtStatus.Success;
    }

    /// <summary>
    /// Byte-range locks and unlocks report success without recording anything.
    /// </summary>
    public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
    {
        // No file locking in V1
        return NtStatus.Success;
    }

    public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
    {
        return NtStatus.Success;
    }

    public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
    {
        // V1: ignore attribute changes; always report consistent state.
        return NtStatus.Success;
    }

    /// <summary>
    /// Times shown for stored files always come from the index entry, so requested times are not
    /// kept.
    /// </summary>
    public NtStatus SetFileTime(
        string fileName,
        DateTime? creationTime,
        DateTime? lastAccessTime,
        DateTime? lastWriteTime,
        IDokanFileInfo info)
    {
        return NtStatus.Success;
    }

    public NtStatus GetFileSecurity(
        string fileName,
        out FileSystemSecurity? security,
        AccessControlSections sections,
        IDokanFileInfo info)
    {
        try
        {
            FileSystemSecurity sec;
            // A new descriptor is built on every call, with the type chosen by info.IsDirectory.
            // The sections argument is not consulted. Owner and group are set to the built-in
            // Administrators group.
            if (!info.IsDirectory)
            {
                sec = new FileSecurity();
            }
            else
            {
                sec = new DirectorySecurity();
            }

            // Full control for SYSTEM and the user who mounted the drive, and no one else.
            using var identity = WindowsIdentity.GetCurrent();
            sec.SetSecurityDescriptorSddlForm($"O:BAG:BAD:(A;;FA;;;SY)(A;;FA;;;{identity.User!.Value})");

            security = sec;
            return NtStatus.Success;
        }
        catch
        {
            // Any failure, such as a missing user SID, returns NotImplemented with a null
            // descriptor.
            security = null;
            return NtStatus.NotImplemented;
        }
    }

    public NtStatus SetFileSecurity(
        string fileName,
        FileSystemSecurity security,
        AccessControlSections sections,
        IDokanFileInfo info)
    {
        // V1: acknowledge but ignore ACL changes
        return NtStatus.Success;
    }

    // ---------------------------------------------------------------
    // Write session helpers
    // ---------------------------------------------------------------

    private void StartWriteSession(string vaultPath)
    {
        // Replaces any existing session for the path, discarding its uncommitted bytes. A new
        // session has Length 0 because Data is empty and the override is unset.
        _writeSessions[vaultPath] = new WriteSession();
    }

    /// <summary>
    /// A write session for a file that was opened rather than created starts from its stored
    /// content, so a write at some offset keeps the bytes around it.
    /// </summary>
    private WriteSession StoredContentSession(string vaultPath)
    {
        var session = new WriteSession();
        if (FindFile(vaultPath) is null)
            return session;
        lock (_vaultLock)
        {
            session.Data = _vault.ReadAllBytes(vaultPath);
        }
        session.LengthOverride = session.Data.Length;
        return session;
    }

    private void CommitWriteSession(string vaultPath, WriteSession session)
    {
        // Commits replace the entry wholesale: the old entry is removed and the first len bytes
        // are added. A zero-length session therefore commits an empty file.
        var len = session.Length;
        if (len < 0)
            return;

        lock (_vaultLock)
        {
            // Remove existing file if any
            if (FindFile(vaultPath) is not null)
                _vault.TryRemove(vaultPath);

            // Bounded by len, so spare capacity is excluded. For example, an 8192-byte Data with
            // LengthOverride 5000 stores 5000 bytes.
            using var ms = new MemoryStream(session.Data, 0, len, writable: false);
            _vault.AddFile(vaultPath, ms, len);
        }
    }

    private void DeleteFileInternal(string vaultPath)
    {
        lock (_vaultLock)
        {
            // Runs under the lock; the result of TryRemove is ignored.
            _vault.TryRemove(vaultPath);
        }
    }

    // ---------------------------------------------------------------
    // Write session state
    // ---------------------------------------------------------------
    private sealed class WriteSession
    {
        /// <summary>
        /// This is a capacity buffer, so it can be longer than the logical file.
        /// </summary>
        public byte[] Data = [];
        /// <summary>
        /// A value of -1 means no override is set, and Length falls back to Data.Length.
        /// </summary>
        public int LengthOverride = -1;
        public int Length => LengthOverride >= 0 ? LengthOverride : Data.Length;

        /// <summary>
        /// Grows to the larger of the need and either 4096 (when empty) or double the current size.
        /// For example, empty needing 10 gives 4096, 4096 needing 5000 gives 8192, and 4096 needing
        /// 20000 gives 20000. Old bytes are copied and new space is zero-filled.
        /// </summary>
        public void EnsureLength(int needed)
        {
            if (Data.Length >= needed)
                return;

            var newSize = Math.Max(needed, Data.Length == 0 ? 4096 : Data.Length * 2);
            var buf = new byte[newSize];
            Buffer.BlockCopy(Data, 0, buf, 0, Data.Length);
            Data = buf;
        }
    }
}
