namespace Ralriro.SecureContainer.Crypto.Encryption;

/// <summary>
/// The MKV block ciphers, stored by value in container headers and envelopes: 1 is the 16-byte
/// block, 2 the 32-byte block.
/// </summary>
public enum MkvAlgorithm
{
    Mkv128 = 1,
    Mkv256 = 2,
}

/// <summary>
/// Modes named by MkvParameters.SuiteId; counter mode is the one the code uses.
/// </summary>
public enum MkvMode
{
    Ctr,
}
