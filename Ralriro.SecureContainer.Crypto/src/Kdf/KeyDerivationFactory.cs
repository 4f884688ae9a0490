/*
 * Picks an IKeyDerivationService. A KdfType of Argon2id yields Argon2id with
 * KdfParameters.Default, and every other KdfType yields PBKDF2. An explicit KdfParameters always
 * yields Argon2id with those settings.
 */
using Ralriro.SecureContainer.Domain.Abstractions;
using Ralriro.SecureContainer.Domain.Enums;

namespace Ralriro.SecureContainer.Crypto.Kdf;

public static class KeyDerivationFactory
{
    public static IKeyDerivationService Create(KdfType type)
    {
        return type switch
        {
            KdfType.Argon2id => Create(KdfParameters.Default),
            _ => new Pbkdf2KeyDerivationService()
        };
    }

    public static IKeyDerivationService Create(KdfParameters p) =>
        new Argon2KeyDerivationService(p.MemoryMB, p.Iterations, p.Parallelism);
}
