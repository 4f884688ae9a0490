using System.Security.Cryptography;
using Ralriro.SecureContainer.Crypto.Encryption;
using Ralriro.SecureContainer.Crypto.Kdf;

namespace Ralriro.SecureContainer.Persistence;

/// <summary>
/// Opens container files: the header alone without a key, or the whole container by password or
/// recovery key. A wrong password or recovery key surfaces as CryptographicException.
/// </summary>
public static class ContainerReader
{
    private const int HeaderSize = 4096;
    private const int FooterSize = 4096;

    public static ContainerHeaderV1 PeekHeader(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return ReadHeader(stream);
    }

    public static Container OpenWithPassword(string path, string password) =>
        Open(path, (_, header) => UnwrapWithPassword(header, password));

    /// <summary>
    /// The key's fingerprint is checked against the header before the recovery slot is unwrapped.
    /// </summary>
    public static Container OpenWithRecoveryKey(string path, byte[] recoveryKey) =>
        Open(path, (_, header) =>
        {
            if (!CryptographicOperations.FixedTimeEquals(DekEnvelope.FingerprintRecoveryKey(recoveryKey), header.RecoveryKeyFingerprint))
                throw new CryptographicException("Recovery key does not match this container.");
            var envelope = new DekEnvelope((MkvAlgorithm)header.Algorithm);
            byte[] kek = envelope.DeriveKekFromRecoveryKey(recoveryKey);
            try { return envelope.UnwrapDek(kek, header.RecoveryKekWrappedDek, DekEnvelope.RecoveryWrapLabel); }
            finally { CryptographicOperations.ZeroMemory(kek); }
        });

    /// <summary>
    /// Password unlock under the V2 footer lockout. While the lockout runs nothing is tried; a
    /// wrong password is counted in the footer, which needs no key, and once the count reaches
    /// maxAttempts the container locks for lockoutSeconds. A right password clears both fields.
    /// </summary>
    public static Container OpenWithPasswordHardened(string path, string password, uint maxAttempts, int lockoutSeconds)
    {
        Container container = Open(path, (stream, header) =>
        {
            byte[] footer = new byte[FooterSize];
            long footerOffset = header.TotalFileLength - FooterSize;
            stream.Seek(footerOffset, SeekOrigin.Begin);
            stream.ReadExactly(footer);
            (uint failedCount, long lockedUntilUnix) = ContainerFormatV2.ReadBruteforceFromFooter(footer);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (lockedUntilUnix > now)
                throw new BruteforceLockedException(failedCount, lockedUntilUnix);

            try
            {
                return UnwrapWithPassword(header, password);
            }
            catch (CryptographicException) when (header.FormatVersionFound >= ContainerFormatV2.FormatVersion)
            {
                failedCount++;
                if (failedCount >= maxAttempts)
                    lockedUntilUnix = now + lockoutSeconds;
                ContainerFormatV2.WriteBruteforceIntoFooter(footer, failedCount, lockedUntilUnix);
                stream.Seek(footerOffset, SeekOrigin.Begin);
                stream.Write(footer);
                stream.Flush(true);
                throw;
            }
        });
        if (container.BruteforceFailedCount != 0 || container.BruteforceLockedUntilUnix != 0)
            container.SetFooterBruteforce(0, 0);
        return container;
    }

    private static byte[] UnwrapWithPassword(ContainerHeaderV1 header, string password)
    {
        var envelope = new DekEnvelope((MkvAlgorithm)header.Algorithm);
        var kdf = new KdfParameters(header.KdfMemoryMB, header.KdfIterations, header.KdfParallelism);
        byte[] kek = envelope.DeriveKekFromPassword(password, header.KdfSalt, kdf);
        try { return envelope.UnwrapDek(kek, header.KekWrappedDek); }
        finally { CryptographicOperations.ZeroMemory(kek); }
    }

    /// <summary>
    /// The stream stays open inside the returned Container, and is closed if anything fails.
    /// </summary>
    private static Container Open(string path, Func<FileStream, ContainerHeaderV1, byte[]> unwrapDek)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        try
        {
            ContainerHeaderV1 header = ReadHeader(stream);
            byte[] dek = unwrapDek(stream, header);
            return new Container(stream, header, dek, (MkvAlgorithm)header.Algorithm);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static ContainerHeaderV1 ReadHeader(FileStream stream)
    {
        byte[] header = new byte[HeaderSize];
        stream.Seek(0, SeekOrigin.Begin);
        stream.ReadExactly(header);
        return ContainerHeaderV1.Parse(header);
    }
}
