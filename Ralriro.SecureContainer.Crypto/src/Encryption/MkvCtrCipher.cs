/*
 * Encrypts or decrypts in counter mode with any IMkvBlockCipher; the same Transform does both
 * directions. Each counter block is the nonce followed by a 64-bit big-endian counter that rises
 * by one per block. Each keystream block is the encryption of a counter block and is XORed into
 * the input. EncryptSector derives the starting counter from a sector index so that every sector
 * uses its own counter range.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Ralriro.SecureContainer.Crypto.Encryption;

public sealed class MkvCtrCipher : IDisposable
{
    private readonly IMkvBlockCipher _cipher;
    private readonly int _blockSize;
    private bool _disposed;

    public MkvCtrCipher(IMkvBlockCipher cipher)
    {
        _cipher = cipher ?? throw new ArgumentNullException(nameof(cipher));
        _blockSize = cipher.BlockSizeBytes;
    }

    /// <summary>
    /// The last 8 bytes of the block hold the counter, so the nonce is 8 bytes for 16-byte blocks
    /// and 24 bytes for 32-byte blocks.
    /// </summary>
    public int NonceSizeBytes => _blockSize - 8;
    public int BlockSizeBytes => _blockSize;

    public void Transform(ReadOnlySpan<byte> nonce, ulong startCounter, ReadOnlySpan<byte> input, Span<byte> output)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (nonce.Length != NonceSizeBytes)
            throw new ArgumentException($"nonce must be {NonceSizeBytes} bytes for {_cipher.Algorithm}.", nameof(nonce));
        if (input.Length != output.Length)
            throw new ArgumentException("input and output must be the same length.");

        Span<byte> counterBlock = stackalloc byte[_blockSize];
        Span<byte> keystreamBlock = stackalloc byte[_blockSize];
        nonce.CopyTo(counterBlock);
        ulong counter = startCounter;

        int offset = 0;
        while (offset < input.Length)
        {
            BinaryPrimitives.WriteUInt64BigEndian(counterBlock.Slice(NonceSizeBytes), counter);
            _cipher.EncryptBlock(counterBlock, keystreamBlock);

            // A trailing partial block uses only the first n keystream bytes, so the input length
            // need not be a multiple of the block size.
            int n = Math.Min(_blockSize, input.Length - offset);
            for (int i = 0; i < n; i++)
                output[offset + i] = (byte)(input[offset + i] ^ keystreamBlock[i]);

            offset += n;
            counter++;
        }
        CryptographicOperations.ZeroMemory(keystreamBlock);
    }

    public void EncryptSector(ReadOnlySpan<byte> nonce, long sectorIndex, ReadOnlySpan<byte> input, Span<byte> output)
    {
        if (input.Length % _blockSize != 0)
            throw new ArgumentException($"sector size must be a multiple of {_blockSize} bytes.", nameof(input));
        // Starting counter equals sectorIndex times blocks per sector; for example, 512-byte
        // sectors with 16-byte blocks give 32 blocks, so sector 3 starts at 96. Inside checked, a
        // negative index or an overflowing product throws OverflowException.
        ulong counter = checked((ulong)sectorIndex * (ulong)(input.Length / _blockSize));
        Transform(nonce, counter, input, output);
    }

    /// <summary>
    /// Only sets the flag; the wrapped cipher stays with its owner and is not disposed.
    /// </summary>
    public void Dispose() => _disposed = true;
}
