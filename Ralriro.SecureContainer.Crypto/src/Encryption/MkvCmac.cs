/*
 * Computes a CMAC tag of one cipher block in size with any IMkvBlockCipher, and supports both
 * 16-byte and 32-byte blocks. The constructor encrypts an all-zero block to get L, doubles L to
 * get K1, and doubles K1 to get K2. Update chains each full block into the running value _x, but
 * it holds back the final block, even a full one, until Finish chooses K1 or K2. _x, _buffer and
 * _bufferLen carry state between Update and Finish, so one instance handles one message at a time.
 * The wrapped cipher is not disposed here; its caller owns it.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Ralriro.SecureContainer.Crypto.Encryption;

public sealed class MkvCmac : IDisposable
{
    private readonly IMkvBlockCipher _cipher;
    private readonly byte[] _k1;
    private readonly byte[] _k2;
    private readonly int _blockSize;
    /// <summary>
    /// Running chaining value: after each processed block it holds the encryption of that block XOR
    /// the previous value.
    /// </summary>
    private readonly byte[] _x;
    /// <summary>
    /// Up to one block of input not yet chained; _bufferLen counts its valid bytes, from 0 to the
    /// block size.
    /// </summary>
    private readonly byte[] _buffer;
    private int _bufferLen;
    private bool _disposed;

    public MkvCmac(IMkvBlockCipher cipher)
    {
        _cipher = cipher ?? throw new ArgumentNullException(nameof(cipher));
        _blockSize = cipher.BlockSizeBytes;

        // The zero block relies on stackalloc zero-initializing the span.
        Span<byte> zero = stackalloc byte[_blockSize];
        Span<byte> l = stackalloc byte[_blockSize];
        cipher.EncryptBlock(zero, l);

        _k1 = new byte[_blockSize];
        _k2 = new byte[_blockSize];
        DeriveSubkey(l, _k1, _blockSize);
        DeriveSubkey(_k1, _k2, _blockSize);

        _x = new byte[_blockSize];
        _buffer = new byte[_blockSize];
        _bufferLen = 0;
    }

    public int TagSizeBytes => _blockSize;
    public int BlockSizeBytes => _blockSize;

    public void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Array.Clear(_x);
        Array.Clear(_buffer);
        _bufferLen = 0;
    }

    public void Update(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Span<byte> xored = stackalloc byte[_blockSize];
        while (!data.IsEmpty)
        {
            // Takes only what fits into the rest of the buffer, so a block is never overfilled
            // however Update calls split the data.
            int take = Math.Min(_blockSize - _bufferLen, data.Length);
            data.Slice(0, take).CopyTo(_buffer.AsSpan(_bufferLen));
            _bufferLen += take;
            data = data.Slice(take);

            // A full buffer is chained only when more data follows, so the last block always stays
            // behind for Finish. For example, with 16-byte blocks, Update of 32 bytes chains the
            // first block and leaves the second buffered, which then gets K1.
            if (_bufferLen == _blockSize && !data.IsEmpty)
            {
                for (int i = 0; i < _blockSize; i++) xored[i] = (byte)(_buffer[i] ^ _x[i]);
                _cipher.EncryptBlock(xored, _x);
                _bufferLen = 0;
            }
        }
    }

    /// <summary>
    /// Completes the tag over everything passed to Update: a full last block is mixed with K1,
    /// a short or empty one is padded with 0x80 then zeros and mixed with K2. Resets afterwards.
    /// </summary>
    public void Finish(Span<byte> tag)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (tag.Length != _blockSize)
            throw new ArgumentException($"tag must be {_blockSize} bytes.", nameof(tag));

        Span<byte> last = stackalloc byte[_blockSize];
        _buffer.AsSpan(0, _bufferLen).CopyTo(last);
        byte[] subkey = _k1;
        // Example: with 5 bytes buffered, last[5] becomes 0x80 and bytes 6 to 15 stay zero from
        // stackalloc, so K2 is used; an empty message takes the same path with 0x80 at index 0.
        if (_bufferLen < _blockSize)
        {
            last[_bufferLen] = 0x80;
            subkey = _k2;
        }
        // Subkey and chaining value are XORed into the padded block in one pass before the final
        // encryption.
        for (int i = 0; i < _blockSize; i++) last[i] ^= (byte)(subkey[i] ^ _x[i]);
        _cipher.EncryptBlock(last, tag);
        CryptographicOperations.ZeroMemory(last);
        // Resetting lets the same instance start a new message without an explicit Reset call.
        Reset();
    }

    public byte[] ComputeTag(ReadOnlySpan<byte> message)
    {
        var tag = new byte[_blockSize];
        ComputeTag(message, tag);
        return tag;
    }

    public void ComputeTag(ReadOnlySpan<byte> message, Span<byte> tag)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Reset();
        Update(message);
        Finish(tag);
    }

    public bool VerifyTag(ReadOnlySpan<byte> message, ReadOnlySpan<byte> expectedTag)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A tag of the wrong length returns false without computing anything, and no exception is
        // thrown.
        if (expectedTag.Length != _blockSize) return false;
        Span<byte> computed = stackalloc byte[_blockSize];
        // ComputeTag resets first, so any data already passed to Update is discarded and not
        // included.
        ComputeTag(message, computed);
        return CryptographicOperations.FixedTimeEquals(computed, expectedTag);
    }

    /// <summary>
    /// Shifts the whole block left by one bit, treated as a big-endian number, and carries each
    /// byte's top bit into the byte before it. For example, a last byte of 0x81 becomes 0x02 and
    /// passes carry 1 to the next byte up.
    /// </summary>
    private static void DeriveSubkey(ReadOnlySpan<byte> src, Span<byte> dst, int blockSize)
    {
        bool msbSet = (src[0] & 0x80) != 0;
        int carry = 0;
        for (int i = blockSize - 1; i >= 0; i--)
        {
            int b = (src[i] << 1) | carry;
            carry = (b >> 8) & 1;
            dst[i] = (byte)(b & 0xFF);
        }

        // When the bit shifted out of src[0] was set, the reduction constant is XORed into the low
        // bytes; the 32-byte constant 0x425 spans the last two bytes as 0x04 and 0x25.
        if (msbSet)
        {
            // GF(2^n) reduction poly: 0x87 for 128-bit, 0x425 for 256-bit
            switch (blockSize)
            {
                case 16:
                    dst[blockSize - 1] ^= 0x87;
                    break;
                case 32:
                    dst[blockSize - 2] ^= 0x04;
                    dst[blockSize - 1] ^= 0x25;
                    break;
                default:
                    // Other block sizes throw, so constructing MkvCmac around such a cipher fails
                    // inside the constructor.
                    throw new NotSupportedException($"CMAC sub-key derivation is not defined for {blockSize}-byte blocks.");
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        CryptographicOperations.ZeroMemory(_k1);
        CryptographicOperations.ZeroMemory(_k2);
        CryptographicOperations.ZeroMemory(_x);
        CryptographicOperations.ZeroMemory(_buffer);
        _disposed = true;
    }
}
