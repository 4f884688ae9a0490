/*
 * Seals and unseals short payloads with a persistent, non-exportable RSA-2048 machine key held by
 * name in the Windows platform crypto provider, so ciphertext opens only where that named key
 * exists. SealPayload opens or creates the key, encrypts with RSA-OAEP-SHA256 and returns a
 * fingerprint of the public key. UnsealPayload needs the same name and fails if the key is absent.
 */
using System.Security.Cryptography;

namespace Ralriro.SecureContainer.Crypto.Tpm;

public static class PlatformCryptoSeal
{
    public const string ProviderName = "Microsoft Platform Crypto Provider";

    /// <summary>
    /// Only reports whether the OS is Windows; ProbePlatformProvider is what actually tries to
    /// create a key.
    /// </summary>
    public static bool IsAvailable => OperatingSystem.IsWindows();

    /// <summary>
    /// With a 2048-bit key and OAEP-SHA256, a payload can be at most 256 - 2·32 - 2 = 190 bytes,
    /// and anything longer makes Encrypt throw. Reusing a keyName reopens the existing key rather
    /// than replacing it.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static SealResult SealPayload(string keyName, ReadOnlySpan<byte> payload)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("TPM sealing requires Windows.");
        if (string.IsNullOrWhiteSpace(keyName))
            throw new ArgumentException("keyName must not be empty.", nameof(keyName));
        if (payload.IsEmpty)
            throw new ArgumentException("payload must not be empty.", nameof(payload));

        using var rsa = OpenOrCreatePlatformKey(keyName);
        var ciphertext = rsa.Encrypt(payload.ToArray(), RSAEncryptionPadding.OaepSHA256);
        var fingerprint = ComputeDeviceFingerprint(rsa);
        return new SealResult(
            Ciphertext: ciphertext,
            DeviceFingerprint: fingerprint,
            KeyName: keyName,
            Algorithm: "rsa-oaep-sha256/tpm-platform");
    }

    /// <summary>
    /// The key handle is disposed in finally whether decryption succeeds or throws. A mismatched
    /// key or an altered ciphertext surfaces as an exception from Decrypt.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static byte[] UnsealPayload(string keyName, ReadOnlySpan<byte> ciphertext)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("TPM unsealing requires Windows.");
        if (string.IsNullOrWhiteSpace(keyName))
            throw new ArgumentException("keyName must not be empty.", nameof(keyName));

        var rsa = OpenPlatformKey(keyName)
            ?? throw new CryptographicException(
                $"TPM-backed key '{keyName}' not found in platform crypto provider — this container was sealed on a different device and cannot be opened here.");
        try
        {
            return rsa.Decrypt(ciphertext.ToArray(), RSAEncryptionPadding.OaepSHA256);
        }
        finally
        {
            rsa.Dispose();
        }
    }

    /// <summary>
    /// A missing key or a CryptographicException leaves nothing deleted, and off Windows the call
    /// just returns.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void DeleteKey(string keyName)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            using var key = OpenPlatformKey(keyName);
            if (key is RSACng rsaCng)
                rsaCng.Key.Delete();
        }
        catch (CryptographicException)
        {
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool KeyExists(string keyName)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var key = OpenPlatformKey(keyName);
        return key != null;
    }

    /// <summary>
    /// Creates and then deletes a throwaway key, and any failure yields false. A probe key left
    /// from an earlier run is reopened and deleted instead.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool ProbePlatformProvider()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using var key = OpenOrCreatePlatformKey("_ralriro_tpm_probe_");
            if (key is RSACng rsaCng)
                rsaCng.Key.Delete();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// MachineKey puts the key in the machine-wide store rather than the user's, and ExportPolicy
    /// None keeps the private key inside the provider.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static RSA OpenOrCreatePlatformKey(string name)
    {
        var key = OpenPlatformKey(name);
        if (key != null)
            return key;

        var creationParameters = new CngKeyCreationParameters
        {
            Provider = new CngProvider(ProviderName),
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None,
        };
        creationParameters.Parameters.Add(
            new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        // RSACng takes its own copy of the key handle, so this one is released here.
        using var cngKey = CngKey.Create(CngAlgorithm.Rsa, name, creationParameters);
        return new RSACng(cngKey);
    }

    /// <summary>
    /// Both absence and any CryptographicException while checking or opening map to null, which
    /// callers read as no key.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static RSA? OpenPlatformKey(string name)
    {
        try
        {
            var provider = new CngProvider(ProviderName);
            if (!CngKey.Exists(name, provider, CngKeyOpenOptions.MachineKey))
                return null;
            using var cngKey = CngKey.Open(name, provider, CngKeyOpenOptions.MachineKey);
            return new RSACng(cngKey);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Hashes the modulus followed by the exponent with SHA-256 and strips base-64 padding. The
    /// 32-byte digest becomes a 43-character string that stays fixed for as long as the key exists.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string ComputeDeviceFingerprint(RSA rsa)
    {
        var parameters = rsa.ExportParameters(false);
        using var ms = new System.IO.MemoryStream(512);
        ms.Write(parameters.Modulus!, 0, parameters.Modulus!.Length);
        ms.Write(parameters.Exponent!, 0, parameters.Exponent!.Length);
        var hash = SHA256.HashData(ms.ToArray());
        return Convert.ToBase64String(hash).TrimEnd('=');
    }
}
