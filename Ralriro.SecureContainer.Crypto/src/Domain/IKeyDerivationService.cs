namespace Ralriro.SecureContainer.Domain.Abstractions;

/// <summary>
/// Derives a key of keySize bytes from a password and salt; the same inputs always give the same
/// key.
/// </summary>
public interface IKeyDerivationService
{
    byte[] DeriveKey(string password, byte[] salt, int keySize);
}
