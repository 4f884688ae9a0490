/*
 * Bundles sealed ciphertext with its device fingerprint, key name and algorithm label.
 */
namespace Ralriro.SecureContainer.Crypto.Tpm;

public sealed record SealResult(byte[] Ciphertext, string DeviceFingerprint, string KeyName, string Algorithm);
