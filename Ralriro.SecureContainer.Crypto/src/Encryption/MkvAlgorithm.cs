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
/// Aes128 and Aes256 are the envelope format's names for the same two ciphers. They are kept out
/// of the enum so that its names, which MkvParameters.SuiteId writes, stay unambiguous.
/// </summary>
public static class MkvAlgorithmAliases
{
    extension(MkvAlgorithm)
    {
        public static MkvAlgorithm Aes128 => MkvAlgorithm.Mkv128;
        public static MkvAlgorithm Aes256 => MkvAlgorithm.Mkv256;
    }
}

/// <summary>
/// Modes named by MkvParameters.SuiteId; counter mode is the one the code uses.
/// </summary>
public enum MkvMode
{
    Ctr,
}
