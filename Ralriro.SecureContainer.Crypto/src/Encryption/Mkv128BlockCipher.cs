/*
 * Wraps a native block cipher with 16-byte blocks behind IMkvBlockCipher. The constructor checks
 * the key length and has the native library expand the key into two round-key tables, one for
 * encryption and one for decryption. It then wipes its own copy of the key. EncryptBlock and
 * DecryptBlock each copy one block into managed arrays, call the matching native routine with the
 * stored key length and table, and copy the result into the caller's span. Dispose clears both
 * tables, and after that the block methods throw ObjectDisposedException.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Ralriro.SecureContainer.Crypto.Encryption;

public sealed partial class Mkv128BlockCipher : IMkvBlockCipher
{
    public const int BlockSize = 16;
    private const int RoundKeyBufferWords = 128;

    private readonly int _keyLenBits;
    private readonly uint[] _encRoundKeys;
    private readonly uint[] _decRoundKeys;
    private bool _disposed;

    public int BlockSizeBytes => BlockSize;
    public MkvAlgorithm Algorithm => MkvAlgorithm.Mkv128;

    public Mkv128BlockCipher(ReadOnlySpan<byte> key)
    {
        // A 16-, 24- or 32-byte key gives 128, 192 or 256 bits; any other length, including empty,
        // throws before anything is allocated.
        var keyBits = key.Length * 8;
        if (keyBits != 128 && keyBits != 192 && keyBits != 256)
            throw new ArgumentException($"MKV128 requires a 128/192/256-bit key (got {keyBits} bits).", nameof(key));

        _keyLenBits = keyBits;
        _encRoundKeys = new uint[RoundKeyBufferWords];
        _decRoundKeys = new uint[RoundKeyBufferWords];

        // Pinvoke works on managed arrays; bounce through one.
        byte[] keyBytes = key.ToArray();
        try
        {
            // Both expansions read the same key copy, and a zero return from either counts as
            // failure. The finally block wipes the copy whether or not that exception is thrown.
            int ke = Mkv128Native.KeyExpansion128(keyBits, keyBytes, _encRoundKeys);
            int ki = Mkv128Native.InvKeyExpansion128(keyBits, keyBytes, _decRoundKeys);
            if (ke == 0 || ki == 0)
                throw new CryptographicException("MKV128 KeyExpansion returned failure.");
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

        // The native imports take arrays, so the input span is copied. The result comes back in a
        // fresh 16-byte array and is then copied into output.
        byte[] inBuf = input.ToArray();
        byte[] outBuf = new byte[BlockSize];
        int rc = Mkv128Native.EncryptOneBlock128(_keyLenBits, _encRoundKeys, inBuf, outBuf);
        if (rc == 0) throw new CryptographicException("MKV128 EncryptOneBlock returned failure.");
        outBuf.CopyTo(output);
        CryptographicOperations.ZeroMemory(inBuf);
    }

    public void DecryptBlock(ReadOnlySpan<byte> input, Span<byte> output)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateBlock(input, output);

        byte[] inBuf = input.ToArray();
        byte[] outBuf = new byte[BlockSize];
        // Decryption passes the inverse-expanded table, not the encryption one; each native call
        // is given the table built for it.
        int rc = Mkv128Native.DecryptOneBlock128(_keyLenBits, _decRoundKeys, inBuf, outBuf);
        if (rc == 0) throw new CryptographicException("MKV128 DecryptOneBlock returned failure.");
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
        // A second call returns early. The block methods check _disposed first, so cleared round
        // keys are never handed to the native code.
        if (_disposed) return;
        Array.Clear(_encRoundKeys);
        Array.Clear(_decRoundKeys);
        _disposed = true;
    }

    internal static partial class Mkv128Native
    {
        /// <summary>
        /// The name has no file extension, and the runtime resolves the platform-specific library
        /// file. Every import returns an int that callers treat as failure when it is zero.
        /// </summary>
        private const string LibName = "mkv128_32";

        [LibraryImport(LibName)]
        internal static partial int KeyExpansion128(int keyLen, byte[] masterKey, uint[] rKey);

        [LibraryImport(LibName)]
        internal static partial int InvKeyExpansion128(int keyLen, byte[] masterKey, uint[] irKey);

        [LibraryImport(LibName)]
        internal static partial int EncryptOneBlock128(int keyLen, uint[] rKey, byte[] inBuf, byte[] outBuf);

        [LibraryImport(LibName)]
        internal static partial int DecryptOneBlock128(int keyLen, uint[] rKey, byte[] inBuf, byte[] outBuf);
    }
}
