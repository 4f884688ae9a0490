using System.Security.Cryptography;
using System.Text;
using Ralriro.SecureContainer.Crypto.Kdf;
using Ralriro.SecureContainer.Domain.Abstractions;

namespace Ralriro.SecureContainer.Crypto.Encryption;

/// <summary>
/// V2 DEK-wrapping envelope. The Data Encryption Key (DEK) is what the body
/// records are encrypted with; the DEK itself is wrapped under a Key
/// Encryption Key (KEK) produced either from the container password (via
/// Argon2id) or from a recovery key (via HKDF-SHA256).
///
/// Wrap-time AAD is the static literal <see cref="DekWrapLabel"/>
/// or <see cref="RecoveryWrapLabel"/>.
/// </summary>
public sealed class DekEnvelope
{
    public const string DekWrapLabel = "DEK-WRAP-V1";
    public const string RecoveryWrapLabel = "DEK-WRAP-RECOVERY-V1";

    private readonly MkvEncryptionService _aead;

    public DekEnvelope(MkvAlgorithm algorithm)
    {
        _aead = new MkvEncryptionService(algorithm);
    }

    /// <summary>
    /// Generates a uniformly random DEK sized to the configured MKV algorithm's key width.
    /// </summary>
    public byte[] GenerateDek()
    {
        // The DEK length always equals the AEAD key width, which WrapDek and UnwrapDek both
        // enforce.
        var dek = new byte[_aead.KeySizeBytes];
        RandomNumberGenerator.Fill(dek);
        return dek;
    }

    /// <summary>
    /// Generates a 32-byte recovery key. The caller is responsible for handing
    /// the bytes back to the user EXACTLY ONCE (e.g. hex-encoding into a printed
    /// vault card) — the key is never persisted by this method.
    /// </summary>
    public static byte[] GenerateRecoveryKey()
    {
        var key = new byte[32];
        RandomNumberGenerator.Fill(key);
        return key;
    }

    /// <summary>
    /// Password-rooted KEK derivation. Uses Argon2id with the supplied
    /// memory/iteration/parallelism parameters.
    /// </summary>
    public byte[] DeriveKekFromPassword(string password, byte[] salt, KdfParameters kdfParams)
    {
        // The KEK length equals the AEAD key width, so the same kdfParams and salt must be stored
        // to rebuild it at unlock.
        var kdf = KeyDerivationFactory.Create(kdfParams);
        return kdf.DeriveKey(password, salt, _aead.KeySizeBytes);
    }

    /// <summary>
    /// Recovery-key KEK derivation via HKDF-SHA256. The recovery key is a
    /// 32-byte random secret already, so HKDF (not a slow KDF) is the right
    /// tool — we just stretch/extract from the IKM into the AEAD key width.
    ///
    /// Salt = "MKV-RECOVERY-KEK-V1" so a leaked recovery key cannot be reused
    /// against a non-MKV scheme that also uses HKDF.
    /// </summary>
    public byte[] DeriveKekFromRecoveryKey(byte[] recoveryKey)
    {
        // A recovery key of any non-zero length is accepted; only null or empty is rejected.
        if (recoveryKey == null || recoveryKey.Length == 0)
            throw new ArgumentException("Recovery key required.", nameof(recoveryKey));

        // Changing the salt literal or the info bytes makes every existing recovery-wrapped DEK
        // impossible to unwrap.
        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            ikm: recoveryKey,
            outputLength: _aead.KeySizeBytes,
            salt: Encoding.UTF8.GetBytes("MKV-RECOVERY-KEK-V1"),
            // Bind the derived key to the algorithm so a recovery key bound to
            // an MKV128 container cannot be replayed against an MKV256 container.
            info: Encoding.UTF8.GetBytes(_aead.AlgorithmId ?? string.Empty));
    }

    /// <summary>
    /// Stable, non-secret fingerprint of the recovery key — HMAC-SHA256 under a
    /// constant key, enough to let the unlocker verify the right recovery key has
    /// been supplied without storing the key itself.
    /// </summary>
    public static byte[] FingerprintRecoveryKey(byte[] recoveryKey)
    {
        // HMAC-SHA256 with a constant pad rather than raw SHA-256 — applies
        // a defense-in-depth separator that survives any accidental reuse of
        // the same bytes elsewhere (e.g. in a body-record context).
        return HMACSHA256.HashData(
            Encoding.UTF8.GetBytes("RALRIRO-RECOVERY-FP-V1"),
            recoveryKey);
    }

    /// <summary>
    /// Wrap a DEK under a KEK. Output is the MKV envelope produced by the
    /// AEAD service. The wrap-time AAD is the
    /// supplied <paramref name="label"/> bytes — callers SHOULD use
    /// <see cref="DekWrapLabel"/> for password-derived KEKs and
    /// <see cref="RecoveryWrapLabel"/> for recovery-derived KEKs.
    /// </summary>
    public byte[] WrapDek(byte[] kek, byte[] dek, string label = DekWrapLabel)
    {
        // Rejecting a wrong-length DEK at wrap time keeps the unwrap length check from failing on
        // data that was already stored.
        if (dek.Length != _aead.KeySizeBytes)
            throw new ArgumentException(
                $"DEK must be {_aead.KeySizeBytes} bytes for {_aead.AlgorithmId}.",
                nameof(dek));

        // The label is bound as associated data, so unwrapping with a different label fails
        // authentication even under the correct KEK.
        return _aead.Encrypt(kek, dek, Encoding.UTF8.GetBytes(label));
    }

    /// <summary>
    /// Unwrap a DEK using the supplied KEK. Throws
    /// <see cref="CryptographicException"/> if the unwrapped DEK has an
    /// unexpected length. Returns the raw DEK bytes — caller owns the
    /// buffer and should zero it after use.
    /// </summary>
    public byte[] UnwrapDek(byte[] kek, byte[] wrapped, string label = DekWrapLabel)
    {
        var dek = _aead.Decrypt(kek, wrapped, Encoding.UTF8.GetBytes(label));
        // A KEK can authenticate yet yield a DEK of the wrong length, for example under a
        // different algorithm's width, so the length is checked again here.
        if (dek.Length != _aead.KeySizeBytes)
            throw new CryptographicException(
                "Unwrapped DEK has unexpected length.");
        return dek;
    }
}
