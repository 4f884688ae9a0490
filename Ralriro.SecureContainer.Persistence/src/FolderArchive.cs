using System.Buffers.Binary;
using System.Text;

namespace Ralriro.SecureContainer.Persistence;

/// <summary>
/// Pack a directory tree into a single byte buffer and unpack it on the other side.
/// </summary>
/// <remarks>
///   RALRIRO-FLDR v1 layout:
///       magic    15 bytes  "RALRIRO-FLDRv1\0"
///       count     4 bytes  uint32 LE — number of entries
///       entries   variable: uint16 pathLen, relPath UTF-8, uint64 payloadLen, payload bytes
///   Empty folders are entries whose payload is empty AND relative path ends in '/'. So walking trees stays a single-pass forward read — no central directory, no random access.
/// </remarks>
public static class FolderArchive
{
    /// <summary>
    /// One packed folder entry — relative path inside the folder (uses forward slashes, ends with '/' for directories) plus the raw bytes.
    /// </summary>
    public sealed class Entry
    {
        public required string RelativePath { get; init; }
        public required byte[] Content { get; init; }
        public bool IsDirectory => RelativePath.EndsWith("/", StringComparison.Ordinal);
    }

    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("RALRIRO-FLDRv1\0");

    /// <summary>
    /// Hard cap on the archive size we will pack/unpack in one in-memory pass.
    /// </summary>
    public const long MaxArchiveBytes = 2L * 1024 * 1024 * 1024;     // 2 GiB

    /// <summary>Pack the contents of <paramref name="sourceDir"/> into a folder archive. Returns the bytes.</summary>
    public static byte[] PackDirectory(string sourceDir)
    {
        if (!Directory.Exists(sourceDir)) throw new DirectoryNotFoundException(sourceDir);

        // Trailing separators are trimmed so GetRelativePath yields paths without a leading
        // separator.
        var rootFull = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var entries = new List<Entry>();
        var totalPayload = 0L;

        foreach (var path in Directory.EnumerateFileSystemEntries(rootFull, "*", SearchOption.AllDirectories))
        {
            var attrs = File.GetAttributes(path);
            // Skip symlinks / reparse points -- following them risks loops + can punch outside the picked root.
            if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
            var rel = Path.GetRelativePath(rootFull, path).Replace('\\', '/');
            // Defense-in-depth: never accept '..' segments in the archive -- such entries are dropped silently.
            if (rel.StartsWith("../", StringComparison.Ordinal) || rel == "..") continue;

            if ((attrs & FileAttributes.Directory) != 0)
            {
                // Only empty directories get their own entry; non-empty ones are recreated from
                // their files' parent paths on unpack.
                if (!Directory.EnumerateFileSystemEntries(path).Any())
                    entries.Add(new Entry { RelativePath = rel + "/", Content = [] });
                continue;
            }

            byte[] content;
            try { content = File.ReadAllBytes(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }      // locked / inaccessible -- skip rather than abort whole pack

            entries.Add(new Entry { RelativePath = rel, Content = content });
            // The running total adds 10 bytes per entry for the uint16 path length and uint64
            // payload length; it uses the character count, not UTF-8 bytes, so it is an estimate.
            totalPayload += (long)content.Length + rel.Length + 10;
            if (totalPayload > MaxArchiveBytes)
                throw new InvalidDataException($"archive exceeds {MaxArchiveBytes} bytes before sealing");
        }

        // The estimate only sizes the initial buffer; the stream still grows if UTF-8 paths are
        // longer than counted.
        using var ms = new MemoryStream((int)Math.Min(totalPayload + 64, int.MaxValue));
        using var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        bw.Write(Magic);
        bw.Write((uint)entries.Count);
        foreach (var e in entries)
        {
            var pathBytes = Encoding.UTF8.GetBytes(e.RelativePath);
            if (pathBytes.Length > ushort.MaxValue) throw new InvalidDataException("relpath too long: " + e.RelativePath);
            bw.Write((ushort)pathBytes.Length);
            bw.Write(pathBytes);
            bw.Write((ulong)e.Content.Length);
            bw.Write(e.Content);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Reverse of <see cref="PackDirectory"/> — materialise the archive's contents under <paramref name="destDir"/>. Path-traversal entries are skipped, not rejected — a hostile archive cannot escape destDir, but it can also leave some entries unwritten.
    /// </summary>
    public static IReadOnlyList<Entry> UnpackToDirectory(byte[] archive, string destDir)
    {
        if (archive is null || archive.Length < Magic.Length + 4) throw new InvalidDataException("archive too short");
        for (var i = 0; i < Magic.Length; i++)
            if (archive[i] != Magic[i]) throw new InvalidDataException("archive magic mismatch");

        Directory.CreateDirectory(destDir);
        var rootFull = Path.GetFullPath(destDir);
        var rootPrefix = Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        var entries = new List<Entry>();

        using var ms = new MemoryStream(archive);
        using var br = new BinaryReader(ms);
        _ = br.ReadBytes(Magic.Length);
        // Entry count is trusted as read; a short or truncated archive makes the reader throw
        // EndOfStreamException partway through, after earlier entries were already written to
        // disk.
        var count = (int)br.ReadUInt32();

        for (var i = 0; i < count; i++)
        {
            var pathLen = br.ReadUInt16();
            var pathBytes = br.ReadBytes(pathLen);
            var rel = Encoding.UTF8.GetString(pathBytes);
            var payloadLen = br.ReadUInt64();
            if (payloadLen > (ulong)MaxArchiveBytes) throw new InvalidDataException($"payload length {payloadLen} > max");
            // ReadBytes returns fewer bytes at end of stream without throwing, so a truncated
            // final payload is written short.
            var payload = br.ReadBytes((int)payloadLen);

            // Any path containing "..", even inside a file name, is skipped, as are rooted and
            // blank paths.
            if (string.IsNullOrWhiteSpace(rel) || rel.Contains("..", StringComparison.Ordinal) || rel.StartsWith("/")) continue;
            if (rel.Length > 1 && rel[1] == ':') continue;   // Windows drive-qualified path -- skip

            var normalized = rel.Replace('/', Path.DirectorySeparatorChar);
            var fullTarget = Path.GetFullPath(Path.Combine(rootFull, normalized));
            // The prefix carries a trailing separator so a sibling such as "dest2" does not pass
            // as inside "dest". Comparison ignores case, which also admits paths differing only by
            // case on case-sensitive file systems.
            if (!fullTarget.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;       // path traversal: relPath resolved outside the destination root

            // A trailing '/' marks a directory entry; its payload is ignored.
            if (rel.EndsWith("/"))
                Directory.CreateDirectory(fullTarget);
            else
            {
                var parent = Path.GetDirectoryName(fullTarget);
                // Parent folders are created on demand because non-empty directories have no
                // entries of their own.
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                // An existing file at the target is overwritten; a later duplicate path wins.
                File.WriteAllBytes(fullTarget, payload);
            }

            entries.Add(new Entry { RelativePath = rel, Content = payload });
        }

        return entries;
    }
}
