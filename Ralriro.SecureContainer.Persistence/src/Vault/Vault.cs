using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ralriro.SecureContainer.Persistence.Vault;

/// <summary>
/// Files kept inside an open Container. Each file fills a run of consecutive encrypted data
/// sectors; the index of files, a length-prefixed JSON list, lives in the first
/// <see cref="ContainerWriter.ReservedSectors"/> data sectors, so an all-zero first sector is an
/// empty vault. Disposing the vault closes the container.
/// </summary>
public sealed class Vault : IDisposable
{
    private readonly Container _container;
    private readonly List<VaultIndexEntry> _entries;
    private readonly object _lock = new();

    public Vault(Container container)
    {
        _container = container ?? throw new ArgumentNullException(nameof(container));
        if (container.DataSectorCount <= ContainerWriter.ReservedSectors)
            throw new InvalidDataException("Container too small to hold a vault.");
        _entries = ReadIndex();
    }

    public IReadOnlyList<VaultIndexEntry> Files
    {
        get { lock (_lock) return _entries.ToArray(); }
    }

    public int SectorSize => _container.SectorSize;

    public long DataSectorCount => _container.DataSectorCount;

    public string ContainerPath => _container.FilePath;

    /// <summary>
    /// Stores length bytes from stream under path, replacing a file of the same path once the new
    /// content is written.
    /// </summary>
    public void AddFile(string path, Stream stream, long length)
    {
        ArgumentException.ThrowIfNullOrEmpty(path, nameof(path));
        ArgumentNullException.ThrowIfNull(stream, nameof(stream));
        ArgumentOutOfRangeException.ThrowIfNegative(length, nameof(length));

        lock (_lock)
        {
            long sectorCount = (length + SectorSize - 1) / SectorSize;
            long start = FindFreeRun(sectorCount);
            byte[] sector = new byte[SectorSize];
            for (long i = 0; i < sectorCount; i++)
            {
                int count = (int)Math.Min(SectorSize, length - i * SectorSize);
                stream.ReadExactly(sector, 0, count);
                Array.Clear(sector, count, SectorSize - count);
                _container.WriteSector(start + i, sector);
            }
            CryptographicOperations.ZeroMemory(sector);

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int existing = _entries.FindIndex(e => e.Path == path);
            var entry = new VaultIndexEntry(path, length, start, sectorCount, existing >= 0 ? _entries[existing].CreatedUnix : now, now);
            if (existing >= 0)
                _entries[existing] = entry;
            else
                _entries.Add(entry);
            WriteIndex();
        }
    }

    /// <summary>
    /// Drops path from the index; its sectors are free for the next file.
    /// </summary>
    public bool TryRemove(string path)
    {
        lock (_lock)
        {
            if (_entries.RemoveAll(e => e.Path == path) == 0)
                return false;
            WriteIndex();
            return true;
        }
    }

    public byte[] ReadAllBytes(string path)
    {
        lock (_lock)
        {
            VaultIndexEntry entry = _entries.Find(e => e.Path == path)
                ?? throw new FileNotFoundException("File not in vault.", path);
            byte[] content = new byte[entry.SizeBytes];
            byte[] sector = new byte[SectorSize];
            for (long i = 0; i < entry.SectorCount; i++)
            {
                _container.ReadSector(entry.StartSector + i, sector);
                int count = (int)Math.Min(SectorSize, entry.SizeBytes - i * SectorSize);
                sector.AsSpan(0, count).CopyTo(content.AsSpan((int)(i * SectorSize)));
            }
            CryptographicOperations.ZeroMemory(sector);
            return content;
        }
    }

    public Stream OpenRead(string path) => new MemoryStream(ReadAllBytes(path), writable: false);

    /// <summary>
    /// Seals a vault file into an envelope under this container's DEK, named by its file name.
    /// </summary>
    public byte[] WrapFileAsEnvelope(string name) =>
        SealBytesWithDek(Path.GetFileName(name), ReadAllBytes(name));

    /// <summary>
    /// Stores an envelope's payload under its embedded name; null when the bytes are no envelope
    /// or were sealed under another DEK.
    /// </summary>
    public EnvelopeCodec.Extracted? TryUnwrapIntoVault(ReadOnlySpan<byte> envelope)
    {
        EnvelopeCodec.Extracted? extracted = UnsealBytesWithDek(envelope);
        if (extracted is not null)
            AddFile(extracted.Name, new MemoryStream(extracted.Bytes), extracted.Bytes.Length);
        return extracted;
    }

    public byte[] SealBytesWithDek(string label, byte[] bytes)
    {
        byte[] dek = _container.GetDekCopy();
        try { return EnvelopeCodec.Wrap(dek, _container.Algorithm, label, bytes); }
        finally { CryptographicOperations.ZeroMemory(dek); }
    }

    public EnvelopeCodec.Extracted? UnsealBytesWithDek(ReadOnlySpan<byte> envelope)
    {
        byte[] dek = _container.GetDekCopy();
        try { return EnvelopeCodec.TryUnwrap(dek, envelope); }
        finally { CryptographicOperations.ZeroMemory(dek); }
    }

    public void Dispose() => _container.Dispose();

    /// <summary>
    /// First fit among the gaps between the files, past the index sectors.
    /// </summary>
    private long FindFreeRun(long sectorCount)
    {
        long candidate = ContainerWriter.ReservedSectors;
        foreach (VaultIndexEntry entry in _entries.Where(e => e.SectorCount > 0).OrderBy(e => e.StartSector))
        {
            if (entry.StartSector - candidate >= sectorCount)
                break;
            candidate = Math.Max(candidate, entry.StartSector + entry.SectorCount);
        }
        if (DataSectorCount - candidate < sectorCount)
            throw new IOException("Not enough free space in the vault.");
        return candidate;
    }

    private List<VaultIndexEntry> ReadIndex()
    {
        byte[] sector = new byte[SectorSize];
        _container.ReadSector(0, sector);
        int length = BinaryPrimitives.ReadInt32LittleEndian(sector);
        if (length == 0)
            return [];
        if (length < 0 || length > (long)ContainerWriter.ReservedSectors * SectorSize - 4)
            throw new InvalidDataException("Vault index is corrupt.");

        byte[] index = new byte[4 + length];
        for (int i = 0; i * SectorSize < index.Length; i++)
        {
            _container.ReadSector(i, sector);
            sector.AsSpan(0, Math.Min(SectorSize, index.Length - i * SectorSize)).CopyTo(index.AsSpan(i * SectorSize));
        }
        return JsonSerializer.Deserialize<List<VaultIndexEntry>>(index.AsSpan(4))
            ?? throw new InvalidDataException("Vault index is corrupt.");
    }

    private void WriteIndex()
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(_entries);
        if (4 + json.Length > (long)ContainerWriter.ReservedSectors * SectorSize)
            throw new IOException("Vault index is full.");

        byte[] index = new byte[(4 + json.Length + SectorSize - 1) / SectorSize * SectorSize];
        BinaryPrimitives.WriteInt32LittleEndian(index, json.Length);
        json.CopyTo(index, 4);
        for (int i = 0; i * SectorSize < index.Length; i++)
            _container.WriteSector(i, index.AsSpan(i * SectorSize, SectorSize));
    }
}
