/*
 * Maps the fixed 4096-byte container header to typed properties and back. WriteTo lays out each
 * field at a fixed little-endian offset and checks lengths as it goes, and Serialize does the same
 * into a fresh buffer. Parse checks the magic, the version, the sector geometry and the packet
 * lengths before it copies anything out. Whether the header is version 1 or 2 is carried in
 * FormatVersionFound, which picks the magic and the version number written back.
 */
using System.Buffers.Binary;
using System.Text;

namespace Ralriro.SecureContainer.Persistence;

public sealed class ContainerHeaderV1
{
    public required int Algorithm { get; init; }
    public required int KeySizeBytes { get; init; }
    public required int SectorSize { get; init; }
    public required long DataSectorCount { get; init; }
    public required long CreatedAtUnix { get; init; }
    public required string Label { get; init; }
    public required byte[] KdfSalt { get; init; }
    public required int KdfMemoryMB { get; init; }
    public required int KdfIterations { get; init; }
    public required int KdfParallelism { get; init; }
    public required byte[] KekWrappedDek { get; init; }
    public required byte[] RecoveryKekWrappedDek { get; init; }
    public required byte[] RecoveryKeyFingerprint { get; init; }

    /// <summary>
    /// Parse sets this from the magic, not from the version field at offset 16. WriteTo treats only
    /// the exact value 2 as version 2.
    /// </summary>
    public int FormatVersionFound { get; init; } = ContainerFormatV1.FormatVersion;

    /// <summary>
    /// Header, data region and footer. For example, 10 sectors of 4096 bytes give 4096 + 40960 +
    /// 4096 = 49152.
    /// </summary>
    public long TotalFileLength => 4096L + DataSectorCount * SectorSize + 4096L;

    public byte[] Serialize()
    {
        byte[] buffer = new byte[4096];
        WriteTo(buffer);
        return buffer;
    }

    /// <summary>
    /// Only the listed ranges are written, up to offset 680, and the rest of dest keeps its old
    /// contents. Serialize starts from a zeroed array. A check failing partway leaves dest partly
    /// written.
    /// </summary>
    public void WriteTo(Span<byte> dest)
    {
        if (dest.Length < 4096)
            throw new ArgumentException("Header buffer too small.", nameof(dest));

        bool isV2 = FormatVersionFound == ContainerFormatV2.FormatVersion;
        byte[] magic = isV2 ? ContainerFormatV2.Magic : ContainerFormatV1.Magic;
        magic.CopyTo(dest);

        BinaryPrimitives.WriteInt32LittleEndian(dest[16..], isV2 ? ContainerFormatV2.FormatVersion : ContainerFormatV1.FormatVersion);
        BinaryPrimitives.WriteInt32LittleEndian(dest[20..], Algorithm);
        BinaryPrimitives.WriteInt32LittleEndian(dest[24..], KeySizeBytes);
        BinaryPrimitives.WriteInt32LittleEndian(dest[28..], SectorSize);
        BinaryPrimitives.WriteInt64LittleEndian(dest[32..], DataSectorCount);
        BinaryPrimitives.WriteInt64LittleEndian(dest[40..], CreatedAtUnix);
        // The label is cut to 32 bytes of UTF-8, counting bytes rather than characters, and any
        // unused space is padded with zeros.
        WriteLabel(dest.Slice(48, 32), Label);

        if (KdfSalt.Length != 32)
            throw new InvalidOperationException("KdfSalt must be 32 bytes.");
        KdfSalt.CopyTo(dest.Slice(80, 32));
        BinaryPrimitives.WriteInt32LittleEndian(dest[112..], KdfMemoryMB);
        BinaryPrimitives.WriteInt32LittleEndian(dest[116..], KdfIterations);
        BinaryPrimitives.WriteInt32LittleEndian(dest[120..], KdfParallelism);

        if (KekWrappedDek.Length > 256)
            throw new InvalidOperationException("KekWrappedDek packet larger than reserved field.");
        // The wrapped key packet has 256 bytes reserved at 128 to 383, and its real length is
        // stored at 384. The recovery packet follows the same pattern at 388 and 644.
        KekWrappedDek.CopyTo(dest[128..]);
        BinaryPrimitives.WriteInt32LittleEndian(dest[384..], KekWrappedDek.Length);

        if (RecoveryKekWrappedDek.Length > 256)
            throw new InvalidOperationException("RecoveryKekWrappedDek packet larger than reserved field.");
        RecoveryKekWrappedDek.CopyTo(dest[388..]);
        BinaryPrimitives.WriteInt32LittleEndian(dest[644..], RecoveryKekWrappedDek.Length);

        if (RecoveryKeyFingerprint.Length != 32)
            throw new InvalidOperationException("RecoveryKeyFingerprint must be 32 bytes.");
        // The fingerprint fills 648 to 679, which is the last byte the header uses.
        RecoveryKeyFingerprint.CopyTo(dest[648..]);
    }

    public static ContainerHeaderV1 Parse(ReadOnlySpan<byte> headerBytes)
    {
        if (headerBytes.Length < 4096)
            throw new InvalidDataException("Header buffer too small.");

        // Both magics are compared over the version-1 magic's length.
        ReadOnlySpan<byte> magic = headerBytes.Slice(0, ContainerFormatV1.Magic.Length);
        bool isV1 = magic.SequenceEqual(ContainerFormatV1.Magic);
        bool isV2 = magic.SequenceEqual(ContainerFormatV2.Magic);
        if (!isV1 && !isV2)
            throw new InvalidDataException("Container magic mismatch — not a Ralriro MKV (v1 or v2) container.");

        // The version field must be 1 or 2, but it is not checked against the magic.
        int version = BinaryPrimitives.ReadInt32LittleEndian(headerBytes[16..]);
        if (version != ContainerFormatV1.FormatVersion && version != ContainerFormatV2.FormatVersion)
            throw new InvalidDataException($"Unsupported container version {version}.");

        int sectorSize = BinaryPrimitives.ReadInt32LittleEndian(headerBytes[28..]);
        long dataSectorCount = BinaryPrimitives.ReadInt64LittleEndian(headerBytes[32..]);
        if (sectorSize <= 0)
            throw new InvalidDataException("Invalid sector size.");
        // This bound keeps TotalFileLength from overflowing a long. With 4096-byte sectors the
        // limit is just under 2^51 sectors.
        if (dataSectorCount < 0 || dataSectorCount > (long.MaxValue - 2 * 4096L) / sectorSize)
            throw new InvalidDataException("Invalid data sector count.");

        int kekLength = BinaryPrimitives.ReadInt32LittleEndian(headerBytes[384..]);
        int recoveryLength = BinaryPrimitives.ReadInt32LittleEndian(headerBytes[644..]);
        // A wrapped data key must be present, while a recovery packet of length zero is allowed.
        if (kekLength <= 0 || kekLength > 256)
            throw new InvalidDataException("Invalid KekWrappedDek length.");
        if (recoveryLength < 0 || recoveryLength > 256)
            throw new InvalidDataException("Invalid RecoveryKekWrappedDek length.");

        byte[] kekWrappedDek = headerBytes.Slice(128, kekLength).ToArray();
        // An empty recovery packet becomes an empty array rather than null.
        byte[] recoveryKekWrappedDek = recoveryLength != 0
            ? headerBytes.Slice(388, recoveryLength).ToArray()
            : Array.Empty<byte>();

        return new ContainerHeaderV1
        {
            Algorithm = BinaryPrimitives.ReadInt32LittleEndian(headerBytes[20..]),
            KeySizeBytes = BinaryPrimitives.ReadInt32LittleEndian(headerBytes[24..]),
            SectorSize = sectorSize,
            DataSectorCount = dataSectorCount,
            CreatedAtUnix = BinaryPrimitives.ReadInt64LittleEndian(headerBytes[40..]),
            Label = ReadLabel(headerBytes.Slice(48, 32)),
            KdfSalt = headerBytes.Slice(80, 32).ToArray(),
            KdfMemoryMB = BinaryPrimitives.ReadInt32LittleEndian(headerBytes[112..]),
            KdfIterations = BinaryPrimitives.ReadInt32LittleEndian(headerBytes[116..]),
            KdfParallelism = BinaryPrimitives.ReadInt32LittleEndian(headerBytes[120..]),
            KekWrappedDek = kekWrappedDek,
            RecoveryKekWrappedDek = recoveryKekWrappedDek,
            RecoveryKeyFingerprint = headerBytes.Slice(648, 32).ToArray(),
            FormatVersionFound = isV2 ? ContainerFormatV2.FormatVersion : ContainerFormatV1.FormatVersion,
        };
    }

    private static void WriteLabel(Span<byte> dest, string label)
    {
        dest.Clear();
        byte[] bytes = Encoding.UTF8.GetBytes(label ?? string.Empty);
        int length = Math.Min(bytes.Length, dest.Length);
        bytes.AsSpan(0, length).CopyTo(dest);
    }

    /// <summary>
    /// Reading stops at the first zero byte, or after all 32 bytes if none is found, so a label
    /// that contains a zero byte reads back shortened.
    /// </summary>
    private static string ReadLabel(ReadOnlySpan<byte> src)
    {
        int end = src.IndexOf((byte)0);
        if (end < 0)
            end = src.Length;
        return Encoding.UTF8.GetString(src.Slice(0, end));
    }
}
