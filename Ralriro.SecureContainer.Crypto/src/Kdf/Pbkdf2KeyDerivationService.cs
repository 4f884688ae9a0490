/*
 * Derives a password key with PBKDF2 over SHA3-512 at a fixed 600,000 iterations. The caller
 * supplies salt and output length, and the derive object is disposed after each call.
 */
using System.Security.Cryptography;
using System.Text;
using Ralriro.SecureContainer.Domain.Abstractions;

namespace Ralriro.SecureContainer.Crypto.Kdf;

public class Pbkdf2KeyDerivationService : IKeyDerivationService
{
    private const int Iterations = 600_000;

    public byte[] DeriveKey(
        string password,
        byte[] salt,
        int keySize)
    {
        using var deriveBytes = new Rfc2898DeriveBytes(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA3_512);

        return deriveBytes.GetBytes(keySize);
    }
}
