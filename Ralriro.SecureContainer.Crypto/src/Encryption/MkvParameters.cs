/*
 * Maps each MkvAlgorithm value to its block size and default key size in bytes, and throws for
 * other values. It also builds a suite identifier string from the algorithm and mode names.
 */
using System;

namespace Ralriro.SecureContainer.Crypto.Encryption;

public static class MkvParameters
{
    public static int BlockSizeBytes(MkvAlgorithm a) => a switch
    {
        MkvAlgorithm.Mkv128 => 16,
        MkvAlgorithm.Mkv256 => 32,
        _ => throw new ArgumentOutOfRangeException(nameof(a))
    };

    public static int DefaultKeySizeBytes(MkvAlgorithm a) => a switch
    {
        MkvAlgorithm.Mkv128 => 32,
        MkvAlgorithm.Mkv256 => 64,
        _ => throw new ArgumentOutOfRangeException(nameof(a))
    };

    /// <summary>
    /// Enum values format as their names, so Mkv256 gives a string starting with "Mkv256-" and
    /// ending with "-CMAC".
    /// </summary>
    public static string SuiteId(MkvAlgorithm a, MkvMode mode) => $"{a}-{mode}-CMAC";
}
