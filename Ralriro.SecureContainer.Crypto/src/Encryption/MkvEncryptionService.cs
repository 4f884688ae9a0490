using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Ralriro.SecureContainer.Crypto.Encryption;

/// <summary>
/// Authenticated encryption over an MKV block cipher: counter mode for secrecy and CMAC over the
/// associated data, nonce and ciphertext for integrity. Encrypt gives nonce ‖ ciphertext ‖ tag.
/// Sectors are encrypted in counter mode alone, positioned by the sector index.
/// </summary>
public sealed class MkvEncryptionService
{
    /// <summary>
    /// Sectors have no room for a stored nonce, so they share this fixed one and the sector index
    /// picks the counter range; it is non-zero so no counter block is the all-zero CMAC block.
    /// </summary>
    private static readonly byte[] SectorNonceSeed = SHA256.HashData("MKV-SECTOR-NONCE-V1"u8);

    private readonly MkvAlgorithm _algorithm;

    public MkvEncryptionService(MkvAlgorithm algorithm)
    {
        KeySizeBytes = MkvParameters.DefaultKeySizeBytes(algorithm);
        _algorithm = algorithm;
    }

    public int KeySizeBytes { get; }

    public string AlgorithmId => MkvParameters.SuiteId(_algorithm, MkvMode.Ctr);

    public byte[] Encrypt(byte[] key, byte[] plaintext, byte[] aad)
    {
        using var cipher = MkvBlockCipherFactory.Create(_algorithm, key);
        using var ctr = new MkvCtrCipher(cipher);
        int nonceSize = ctr.NonceSizeBytes;
        var output = new byte[nonceSize + plaintext.Length + cipher.BlockSizeBytes];
        RandomNumberGenerator.Fill(output.AsSpan(0, nonceSize));
        ctr.Transform(output.AsSpan(0, nonceSize), 0UL, plaintext, output.AsSpan(nonceSize, plaintext.Length));
        ComputeTag(cipher, aad, output.AsSpan(0, nonceSize + plaintext.Length), output.AsSpan(nonceSize + plaintext.Length));
        return output;
    }

    /// <summary>
    /// Checks the tag in fixed time before anything is decrypted; any mismatch, including a wrong
    /// key or associated data, throws CryptographicException.
    /// </summary>
    public byte[] Decrypt(byte[] key, byte[] data, byte[] aad)
    {
        using var cipher = MkvBlockCipherFactory.Create(_algorithm, key);
        using var ctr = new MkvCtrCipher(cipher);
        int nonceSize = ctr.NonceSizeBytes;
        int tagSize = cipher.BlockSizeBytes;
        if (data is null || data.Length < nonceSize + tagSize)
            throw new CryptographicException("Ciphertext too short.");

        int bodyLength = data.Length - tagSize;
        Span<byte> expected = stackalloc byte[tagSize];
        ComputeTag(cipher, aad, data.AsSpan(0, bodyLength), expected);
        if (!CryptographicOperations.FixedTimeEquals(expected, data.AsSpan(bodyLength)))
            throw new CryptographicException("Authentication tag mismatch.");

        var plaintext = new byte[bodyLength - nonceSize];
        ctr.Transform(data.AsSpan(0, nonceSize), 0UL, data.AsSpan(nonceSize, plaintext.Length), plaintext);
        return plaintext;
    }

    public void EncryptSector(byte[] key, long sectorIndex, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        using var cipher = MkvBlockCipherFactory.Create(_algorithm, key);
        using var ctr = new MkvCtrCipher(cipher);
        ctr.EncryptSector(SectorNonceSeed.AsSpan(0, ctr.NonceSizeBytes), sectorIndex, source, destination);
    }

    /// <summary>
    /// Counter mode is its own inverse, so decrypting runs the same keystream.
    /// </summary>
    public void DecryptSector(byte[] key, long sectorIndex, ReadOnlySpan<byte> source, Span<byte> destination) =>
        EncryptSector(key, sectorIndex, source, destination);

    /// <summary>
    /// The associated data is prefixed with its 8-byte length so its boundary with the nonce is
    /// fixed.
    /// </summary>
    private static void ComputeTag(IMkvBlockCipher cipher, byte[] aad, ReadOnlySpan<byte> nonceAndCiphertext, Span<byte> tag)
    {
        using var cmac = new MkvCmac(cipher);
        Span<byte> aadLength = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(aadLength, (ulong)aad.Length);
        cmac.Update(aadLength);
        cmac.Update(aad);
        cmac.Update(nonceAndCiphertext);
        cmac.Finish(tag);
    }
}
