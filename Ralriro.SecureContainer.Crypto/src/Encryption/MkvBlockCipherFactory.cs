/*
 * Builds the block cipher class matching an MkvAlgorithm value from the key, so key-length checks
 * happen in that class's constructor. Any other value throws ArgumentOutOfRangeException.
 */
using System;

namespace Ralriro.SecureContainer.Crypto.Encryption;

public static class MkvBlockCipherFactory
{
    public static IMkvBlockCipher Create(MkvAlgorithm algorithm, ReadOnlySpan<byte> key) => algorithm switch
    {
        MkvAlgorithm.Mkv128 => new Mkv128BlockCipher(key),
        MkvAlgorithm.Mkv256 => new Mkv256BlockCipher(key),
        _                   => throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, null)
    };
}
