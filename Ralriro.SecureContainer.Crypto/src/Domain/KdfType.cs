namespace Ralriro.SecureContainer.Domain.Enums;

/// <summary>
/// Password KDFs; KeyDerivationFactory uses Argon2id and falls back to PBKDF2 for anything else.
/// </summary>
public enum KdfType
{
    Argon2id,
    Pbkdf2,
}
