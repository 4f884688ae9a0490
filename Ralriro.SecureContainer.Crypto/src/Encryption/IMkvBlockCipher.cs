namespace Ralriro.SecureContainer.Crypto.Encryption;

/// <summary>
/// One MKV block cipher under one key; each call transforms exactly one block.
/// </summary>
public interface IMkvBlockCipher : IDisposable
{
    int BlockSizeBytes { get; }
    MkvAlgorithm Algorithm { get; }
    void EncryptBlock(ReadOnlySpan<byte> input, Span<byte> output);
    void DecryptBlock(ReadOnlySpan<byte> input, Span<byte> output);
}
