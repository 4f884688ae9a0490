/*
 * Wraps a native block cipher with 32-byte blocks behind the same IMkvBlockCipher shape as the
 * 16-byte variant, but with 64-bit round-key words. Construction validates the key, fills separate
 * encryption and decryption round-key tables through the native library, and then zeroes the
 * temporary key array. Each block call checks disposal and exact 32-byte lengths, then goes
 * through managed arrays to the native routine. Dispose empties both tables.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Ralriro.SecureContainer.Crypto.Encryption;

public sealed partial class Mkv256BlockCipher : IMkvBlockCipher
{
    public const int BlockSize = 32;
    private const int RoundKeyBufferQwords = 128;

    private readonly int _keyLenBits;
    private readonly ulong[] _encRoundKeys;
    private readonly ulong[] _decRoundKeys;
    private bool _disposed;

    public int BlockSizeBytes => BlockSize;
    public MkvAlgorithm Algorithm => MkvAlgorithm.Mkv256;

    public Mkv256BlockCipher(ReadOnlySpan<byte> key)
    {
        // Keys must be 32, 48 or 64 bytes (256, 384 or 512 bits); for example, a 16-byte key
        // yields 128 bits and is rejected.
        var keyBits = key.Length * 8;
        if (keyBits != 256 && keyBits != 384 && keyBits != 512)
            throw new ArgumentException($"MKV256 requires a 256/384/512-bit key (got {keyBits} bits).", nameof(key));

        _keyLenBits = keyBits;
        _encRoundKeys = new ulong[RoundKeyBufferQwords];
        _decRoundKeys = new ulong[RoundKeyBufferQwords];

        byte[] keyBytes = key.ToArray();
        try
        {
            // A zero from either expansion throws CryptographicException, and the key copy is
            // wiped in finally on both the success path and the failure path.
            int ke = Mkv256Native.KeyExpansion256(keyBits, keyBytes, _encRoundKeys);
            int ki = Mkv256Native.InvKeyExpansion256(keyBits, keyBytes, _decRoundKeys);
            if (ke == 0 || ki == 0)
                throw new CryptographicException("MKV256 KeyExpansion returned failure.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyBytes);
        }
    }

    public void EncryptBlock(ReadOnlySpan<byte> input, Span<byte> output)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateBlock(input, output);

        // The span is copied into an array for the import. The native result lands in outBuf
        // before it reaches output, so output is written only after a nonzero return code.
        byte[] inBuf = input.ToArray();
        byte[] outBuf = new byte[BlockSize];
        int rc = Mkv256Native.EncryptOneBlock256(_keyLenBits, _encRoundKeys, inBuf, outBuf);
        if (rc == 0) throw new CryptographicException("MKV256 EncryptOneBlock returned failure.");
        outBuf.CopyTo(output);
        CryptographicOperations.ZeroMemory(inBuf);
    }

    public void DecryptBlock(ReadOnlySpan<byte> input, Span<byte> output)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateBlock(input, output);

        byte[] inBuf = input.ToArray();
        byte[] outBuf = new byte[BlockSize];
        // Uses _decRoundKeys, which InvKeyExpansion256 filled, and not the encryption table.
        int rc = Mkv256Native.DecryptOneBlock256(_keyLenBits, _decRoundKeys, inBuf, outBuf);
        if (rc == 0) throw new CryptographicException("MKV256 DecryptOneBlock returned failure.");
        outBuf.CopyTo(output);
        CryptographicOperations.ZeroMemory(inBuf);
    }

    private static void ValidateBlock(ReadOnlySpan<byte> input, Span<byte> output)
    {
        if (input.Length != BlockSize) throw new ArgumentException($"input must be {BlockSize} bytes.", nameof(input));
        if (output.Length != BlockSize) throw new ArgumentException($"output must be {BlockSize} bytes.", nameof(output));
    }

    public void Dispose()
    {
        // Repeat calls do nothing. Once the tables are cleared, ThrowIf in the block methods stops
        // any further native calls.
        if (_disposed) return;
        Array.Clear(_encRoundKeys);
        Array.Clear(_decRoundKeys);
        _disposed = true;
    }

    internal static partial class Mkv256Native
    {
        private const string LibName = "mkv256_64";

        [LibraryImport(LibName)]
        internal static partial int KeyExpansion256(int keyLen, byte[] masterKey, ulong[] rKey);

        [LibraryImport(LibName)]
        internal static partial int InvKeyExpansion256(int keyLen, byte[] masterKey, ulong[] irKey);

        [LibraryImport(LibName)]
        internal static partial int EncryptOneBlock256(int keyLen, ulong[] rKey, byte[] inBuf, byte[] outBuf);

        [LibraryImport(LibName)]
        internal static partial int DecryptOneBlock256(int keyLen, ulong[] rKey, byte[] inBuf, byte[] outBuf);
    }
}
