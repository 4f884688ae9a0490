using System.Security.Cryptography;
using Ralriro.SecureContainer.Crypto.Encryption;
using Ralriro.SecureContainer.Crypto.Kdf;

namespace Ralriro.SecureContainer.Persistence;

/// <summary>
/// Creates new container files in the V2 format.
/// </summary>
public static class ContainerWriter
{
    public const int SectorSize = 4096;

    /// <summary>
    /// Sectors the vault keeps for its index at the start of the data region.
    /// </summary>
    public const int ReservedSectors = 256;

    /// <summary>
    /// Creates a container of sizeBytes of data under a fresh DEK wrapped both under the password
    /// and under a new recovery key. The recovery key is returned here once and stored nowhere;
    /// the header keeps only its fingerprint. An existing file is refused with IOException.
    /// </summary>
    public static (Container Container, byte[] RecoveryKey) Create(
        string path, string password, string label, long sizeBytes, MkvAlgorithm algorithm, KdfParameters kdf)
    {
        ArgumentException.ThrowIfNullOrEmpty(password, nameof(password));
        long dataSectorCount = sizeBytes / SectorSize;
        if (dataSectorCount <= ReservedSectors)
            throw new ArgumentOutOfRangeException(nameof(sizeBytes), $"a container needs more than {ReservedSectors * SectorSize} bytes.");

        var envelope = new DekEnvelope(algorithm);
        byte[] dek = envelope.GenerateDek();
        byte[] recoveryKey = DekEnvelope.GenerateRecoveryKey();
        byte[] salt = RandomNumberGenerator.GetBytes(32);
        byte[] kek = envelope.DeriveKekFromPassword(password, salt, kdf);
        byte[] recoveryKek = envelope.DeriveKekFromRecoveryKey(recoveryKey);
        ContainerHeaderV1 header;
        try
        {
            header = new ContainerHeaderV1
            {
                Algorithm = (int)algorithm,
                KeySizeBytes = dek.Length,
                SectorSize = SectorSize,
                DataSectorCount = dataSectorCount,
                CreatedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Label = label,
                KdfSalt = salt,
                KdfMemoryMB = kdf.MemoryMB,
                KdfIterations = kdf.Iterations,
                KdfParallelism = kdf.Parallelism,
                KekWrappedDek = envelope.WrapDek(kek, dek),
                RecoveryKekWrappedDek = envelope.WrapDek(recoveryKek, dek, DekEnvelope.RecoveryWrapLabel),
                RecoveryKeyFingerprint = DekEnvelope.FingerprintRecoveryKey(recoveryKey),
                FormatVersionFound = ContainerFormatV2.FormatVersion,
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
            CryptographicOperations.ZeroMemory(recoveryKek);
        }

        var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        try
        {
            stream.Write(header.Serialize());
            stream.SetLength(header.TotalFileLength);
            var container = new Container(stream, header, dek, algorithm, initializeFooter: true);
            // An all-zero first sector is the vault's empty index.
            container.WriteSector(0, new byte[SectorSize]);
            return (container, recoveryKey);
        }
        catch
        {
            stream.Dispose();
            File.Delete(path);
            throw;
        }
    }
}
