/*
 * Opens an encrypted container file as three regions: a 4096-byte header, then DataSectorCount
 * sectors of SectorSize bytes, then a 4096-byte footer. Each sector is encrypted or decrypted on
 * its own with the data key, and every stream access runs under one lock because reads and writes
 * share one seek position. Sector writes mark the container dirty. Close then writes a footer with
 * a CMAC tag that covers the header and the data region, and VerifyIntegrity recomputes that tag
 * to check it. On version-2 files the footer also stores a failed-attempt counter and a lock-until
 * time, which can be rewritten without touching the tag.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Ralriro.SecureContainer.Crypto.Encryption;

namespace Ralriro.SecureContainer.Persistence;

public sealed class Container : IDisposable
{
    private const long HeaderSize = 4096;
    private const int FooterSize = 4096;

    private readonly FileStream _stream;
    /// <summary>
    /// The array passed to the constructor is held by reference and zeroed by Close, so callers
    /// that need the key afterwards must use GetDekCopy.
    /// </summary>
    private readonly byte[] _dek;
    private readonly MkvAlgorithm _algorithm;
    private readonly MkvEncryptionService _aead;
    private readonly object _ioLock = new object();
    private bool _closed;
    /// <summary>
    /// Set by any sector write, or from the start for a new container, so that Close rewrites the
    /// footer with a fresh tag.
    /// </summary>
    private bool _dirty;

    public ContainerHeaderV1 Header { get; }

    public string FilePath => _stream.Name;

    public int SectorSize => Header.SectorSize;

    public long DataSectorCount => Header.DataSectorCount;

    public long DataRegionLength => Header.DataSectorCount * Header.SectorSize;

    public bool IsV2 => Header.FormatVersionFound >= ContainerFormatV2.FormatVersion;

    public uint BruteforceFailedCount { get; private set; }

    public long BruteforceLockedUntilUnix { get; private set; }

    internal MkvAlgorithm Algorithm => _algorithm;

    internal byte[] GetDekCopy() => (byte[])_dek.Clone();

    /// <summary>
    /// When initializeFooter is true, no footer is read and the container starts dirty, so Close
    /// writes the first footer. Otherwise the brute-force counters are read from the footer, and
    /// any failure, such as a short file, leaves both at zero.
    /// </summary>
    internal Container(FileStream stream, ContainerHeaderV1 header, byte[] dek, MkvAlgorithm algorithm, bool initializeFooter = false)
    {
        _stream = stream;
        Header = header;
        _dek = dek;
        _algorithm = algorithm;
        _aead = new MkvEncryptionService(algorithm);
        _dirty = initializeFooter;

        if (!initializeFooter)
        {
            try
            {
                (uint failedCount, long lockedUntilUnix) = ReadFooterBruteforce();
                BruteforceFailedCount = failedCount;
                BruteforceLockedUntilUnix = lockedUntilUnix;
            }
            catch
            {
            }
        }
    }

    public void ReadSector(long sectorIndex, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        if (destination.Length != SectorSize)
            throw new ArgumentException($"destination must be {SectorSize} bytes.", nameof(destination));
        if (sectorIndex < 0 || sectorIndex >= DataSectorCount)
            throw new ArgumentOutOfRangeException(nameof(sectorIndex));

        // Sector sizes up to 4096 use stack memory and larger ones use a heap array. Only the
        // first SectorSize bytes are used, since stored ciphertext is exactly as long as the
        // plaintext.
        Span<byte> cipherText = stackalloc byte[4096];
        if (SectorSize > cipherText.Length)
            cipherText = new byte[SectorSize];

        lock (_ioLock)
        {
            // Sector i starts at 4096 + i * SectorSize. For example, with 4096-byte sectors,
            // sector 3 starts at 4096 + 12288 = 16384.
            _stream.Seek(HeaderSize + sectorIndex * SectorSize, SeekOrigin.Begin);
            int total = 0;
            // Stream.Read may return fewer bytes than asked for, so the loop keeps reading until
            // the sector is full. A zero return before that means the file is shorter than the
            // header says.
            while (total < SectorSize)
            {
                int read = _stream.Read(cipherText.Slice(total, SectorSize - total));
                if (read <= 0)
                    throw new EndOfStreamException();
                total += read;
            }
        }

        // Decryption runs outside the lock; the lock only has to cover the seek and the read.
        _aead.DecryptSector(_dek, sectorIndex, cipherText.Slice(0, SectorSize), destination);
    }

    public void WriteSector(long sectorIndex, ReadOnlySpan<byte> source)
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        if (source.Length != SectorSize)
            throw new ArgumentException($"source must be {SectorSize} bytes.", nameof(source));
        if (sectorIndex < 0 || sectorIndex >= DataSectorCount)
            throw new ArgumentOutOfRangeException(nameof(sectorIndex));

        Span<byte> cipherText = stackalloc byte[4096];
        if (SectorSize > cipherText.Length)
            cipherText = new byte[SectorSize];

        _aead.EncryptSector(_dek, sectorIndex, source, cipherText.Slice(0, SectorSize));

        lock (_ioLock)
        {
            _stream.Seek(HeaderSize + sectorIndex * SectorSize, SeekOrigin.Begin);
            // The write is not flushed here; Flush or Close pushes it to disk.
            _stream.Write(cipherText.Slice(0, SectorSize));
            _dirty = true;
        }
    }

    public void Flush()
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        // Passing true also flushes the operating system's buffers to the disk, not only the
        // stream's own buffer.
        _stream.Flush(true);
    }

    public bool VerifyIntegrity()
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        byte[] computed = ComputeIntegrityTag();
        byte[] stored = ReadFooterTag();
        // The freshly computed tag is compared in constant time against the start of the 32-byte
        // tag field. A bad footer magic throws InvalidDataException instead of returning false.
        return CryptographicOperations.FixedTimeEquals(computed, stored.AsSpan(0, computed.Length));
    }

    public void Close()
    {
        if (_closed)
            return;

        // The finally block zeroes the key and releases the file even when writing the footer
        // fails, and because _closed is set there, a second Close does nothing.
        try
        {
            if (_dirty)
                WriteFooter();
            _stream.Flush(true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(_dek);
            _closed = true;
            _stream.Dispose();
        }
    }

    public void Dispose() => Close();

    private void WriteFooter()
    {
        byte[] tag = ComputeIntegrityTag();
        // Footer layout: magic at 0, tag at 16, write time in Unix seconds at 48, and on version 2
        // the brute-force fields at 64 and 68. All other bytes stay zero.
        byte[] footer = new byte[FooterSize];

        ContainerFormatV1.FooterMagic.CopyTo(footer.AsSpan(0));
        tag.CopyTo(footer.AsSpan(16));
        BinaryPrimitives.WriteInt64LittleEndian(footer.AsSpan(48), DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        if (IsV2)
            ContainerFormatV2.WriteBruteforceIntoFooter(footer, BruteforceFailedCount, BruteforceLockedUntilUnix);

        lock (_ioLock)
        {
            // With 10 sectors of 4096 bytes, the footer starts at 4096 + 40960 = 45056.
            _stream.Seek(HeaderSize + DataRegionLength, SeekOrigin.Begin);
            _stream.Write(footer);
        }
    }

    public (uint FailedCount, long LockedUntilUnix) ReadFooterBruteforce()
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        byte[] footer = new byte[FooterSize];

        lock (_ioLock)
        {
            _stream.Seek(HeaderSize + DataRegionLength, SeekOrigin.Begin);
            int total = 0;
            while (total < footer.Length)
            {
                int read = _stream.Read(footer.AsSpan(total));
                if (read <= 0)
                    throw new EndOfStreamException();
                total += read;
            }
        }

        // The fields are decoded whatever the version; on a version-1 footer they read back as
        // whatever bytes WriteFooter left there, which are zero.
        return ContainerFormatV2.ReadBruteforceFromFooter(footer);
    }

    public void SetFooterBruteforce(uint failedCount, long lockedUntilUnix)
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        // Version-1 files have no room for the counters, so the call changes nothing, not even the
        // properties.
        if (!IsV2)
            return;

        BruteforceFailedCount = failedCount;
        BruteforceLockedUntilUnix = lockedUntilUnix;

        byte[] footer = new byte[FooterSize];
        // This is a read-modify-write under one lock. The magic, tag and timestamp are kept, and
        // only the brute-force fields change. The tag does not cover the footer, so it stays
        // valid, and the container is not marked dirty.
        lock (_ioLock)
        {
            _stream.Seek(HeaderSize + DataRegionLength, SeekOrigin.Begin);
            int total = 0;
            while (total < footer.Length)
            {
                int read = _stream.Read(footer.AsSpan(total));
                if (read <= 0)
                    throw new EndOfStreamException();
                total += read;
            }

            ContainerFormatV2.WriteBruteforceIntoFooter(footer, failedCount, lockedUntilUnix);

            _stream.Seek(HeaderSize + DataRegionLength, SeekOrigin.Begin);
            _stream.Write(footer);
            // Flushed at once so that the count survives even if the process ends before Close.
            _stream.Flush(true);
        }
    }

    private byte[] ReadFooterTag()
    {
        byte[] footer = new byte[FooterSize];
        lock (_ioLock)
        {
            _stream.Seek(HeaderSize + DataRegionLength, SeekOrigin.Begin);
            int total = 0;
            while (total < footer.Length)
            {
                int read = _stream.Read(footer.AsSpan(total));
                if (read <= 0)
                    throw new EndOfStreamException();
                total += read;
            }
        }

        if (!footer.AsSpan(0, ContainerFormatV1.FooterMagic.Length).SequenceEqual(ContainerFormatV1.FooterMagic))
            throw new InvalidDataException("Footer magic mismatch.");

        return footer.AsSpan(16, 32).ToArray();
    }

    private byte[] ComputeIntegrityTag()
    {
        // The tag covers everything from offset 0 up to the start of the footer, meaning the
        // header plus all sector ciphertext.
        long coveredLength = HeaderSize + DataRegionLength;
        byte[] chunk = new byte[1024 * 1024];
        try
        {
            using IMkvBlockCipher cipher = MkvBlockCipherFactory.Create(_algorithm, _dek);
            using var cmac = new MkvCmac(cipher);
            byte[] tag = new byte[cmac.TagSizeBytes];

            lock (_ioLock)
            {
                _stream.Seek(0, SeekOrigin.Begin);
                long remaining = coveredLength;
                while (remaining > 0)
                {
                    // The file is read in chunks of 1 MiB. For example, 45056 covered bytes take
                    // one pass of 45056.
                    int toRead = (int)Math.Min(chunk.Length, remaining);
                    int total = 0;
                    while (total < toRead)
                    {
                        int read = _stream.Read(chunk.AsSpan(total, toRead - total));
                        if (read <= 0)
                            throw new EndOfStreamException();
                        total += read;
                    }
                    cmac.Update(chunk.AsSpan(0, total));
                    remaining -= total;
                }
            }

            cmac.Finish(tag);
            return tag;
        }
        finally
        {
            // The chunk holds file contents, and it is cleared whether hashing finishes or throws.
            CryptographicOperations.ZeroMemory(chunk);
        }
    }
}
