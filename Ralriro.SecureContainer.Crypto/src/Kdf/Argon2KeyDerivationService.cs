/*
 * Derives a fixed-length key from a password with Argon2id. The memory, pass-count and lane
 * settings are captured once at construction and applied on every DeriveKey call.
 */
using System.Text;
using Konscious.Security.Cryptography;
using Ralriro.SecureContainer.Domain.Abstractions;

namespace Ralriro.SecureContainer.Crypto.Kdf;

public class Argon2KeyDerivationService : IKeyDerivationService
{
    public readonly int MemoryMB;
    public readonly int Iterations;
    public readonly int Parallelism;

    public Argon2KeyDerivationService(int memory = 8, int iterations = 60000, int parallelism = 1)
    {
        MemoryMB = memory;
        Iterations = iterations;
        Parallelism = parallelism;
    }

    public byte[] DeriveKey(
        string password,
        byte[] salt,
        int keySize)
    {
        // The password enters Argon2id as its UTF-8 bytes. MemoryMB is multiplied by 1024 for
        // MemorySize, so the default of 8 becomes 8192. The output is exactly keySize bytes.
        var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            MemorySize = MemoryMB * 1024,
            Iterations = Iterations,
            DegreeOfParallelism = Parallelism
        };

        return argon2.GetBytes(keySize);
    }
}
