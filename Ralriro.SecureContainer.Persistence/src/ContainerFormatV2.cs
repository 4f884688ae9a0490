/*
 * Defines the version-2 magic and the footer offsets of the brute-force counters, and reads and
 * writes those counters little-endian in a footer of at least 4096 bytes. The header parser and
 * Container use it alongside the version-1 format.
 */
using System.Buffers.Binary;

namespace Ralriro.SecureContainer.Persistence;

public static class ContainerFormatV2
{
    public const int FormatVersion = 2;

    /// <summary>
    /// 15 bytes: a u8 literal's terminator is not part of it, so byte 15 of the header stays zero.
    /// </summary>
    public static readonly byte[] Magic = "RALRIRO-MKV-V2\0"u8.ToArray();

    /// <summary>
    /// The count takes 4 bytes at 64 and the lock time 8 bytes at 68, ending at 76, after the
    /// fields Container writes at 0, 16 and 48.
    /// </summary>
    public static class FooterOffsets
    {
        public const int BruteforceFailedCount = 64;
        public const int BruteforceLockedUntilUnix = 68;
    }

    public static bool IsKnownMagic(ReadOnlySpan<byte> headerStart)
    {
        // At least 16 bytes are required even though each comparison uses only its magic's own
        // length. Either version's magic is accepted.
        return headerStart.Length >= 16
            && (headerStart.Slice(0, ContainerFormatV1.Magic.Length).SequenceEqual(ContainerFormatV1.Magic)
                || headerStart.Slice(0, Magic.Length).SequenceEqual(Magic));
    }

    public static (uint FailedCount, long LockedUntilUnix) ReadBruteforceFromFooter(ReadOnlySpan<byte> footer)
    {
        if (footer.Length < 4096)
            throw new ArgumentException("footer must be at least 4 KiB.", nameof(footer));

        uint failedCount = BinaryPrimitives.ReadUInt32LittleEndian(footer[FooterOffsets.BruteforceFailedCount..]);
        long lockedUntilUnix = BinaryPrimitives.ReadInt64LittleEndian(footer[FooterOffsets.BruteforceLockedUntilUnix..]);
        return (failedCount, lockedUntilUnix);
    }

    public static void WriteBruteforceIntoFooter(Span<byte> footer, uint failedCount, long lockedUntilUnix)
    {
        if (footer.Length < 4096)
            throw new ArgumentException("footer must be at least 4 KiB.", nameof(footer));

        BinaryPrimitives.WriteUInt32LittleEndian(footer[FooterOffsets.BruteforceFailedCount..], failedCount);
        BinaryPrimitives.WriteInt64LittleEndian(footer[FooterOffsets.BruteforceLockedUntilUnix..], lockedUntilUnix);
    }
}
