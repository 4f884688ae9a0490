using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Ralriro.SecureContainer.Crypto.Tpm;

namespace Ralriro.SecureContainer.Cli.Commands;

/// <summary>
/// Asserts that a TPM marker unseals to the expected fingerprint on this
/// host.  The marker is unsealed with the named persistent TPM key and its
/// SHA-256 fingerprint is compared with the expected one.
///
/// Exit code: 0 = marker unsealed AND fingerprint matches; 2 = unseal
/// failed or fingerprint differs; 3 = TPM key not found on this device;
/// 1 = TPM unavailable or marker not valid base64.
/// </summary>
public static class VerifyTpmMarkerCommand
{
    public const string Verb = "verify-tpm-marker";

    /// <summary>
    /// DeviceFingerprint is always written as null by this command.
    /// </summary>
    public sealed record VerifyResult(
        [property: JsonPropertyName("ok")]                bool   Ok,
        [property: JsonPropertyName("matched")]            bool   Matched,
        [property: JsonPropertyName("device_fingerprint")] string? DeviceFingerprint = null,
        [property: JsonPropertyName("reason")]             string? Reason = null);

    public static int Run(CliArgs args, bool json)
    {
        string keyName = args.Required("tpm-key-name");
        string cipherB64 = args.Required("marker-cipher-b64");
        // Lower-cased so the ordinal comparison later matches hex regardless of the caller's case.
        string expectedFpHex = args.Required("marker-fingerprint-hex").ToLowerInvariant();

        // The OS check also lets the analyser accept the call into the Windows-only RunInternal.
        if (!OperatingSystem.IsWindows() || !PlatformCryptoSeal.IsAvailable)
        {
            EmitFailure(json, matched: false, reason: "TPM platform crypto provider not available on this host.");
            return 1;
        }

        RunInternal(keyName, cipherB64, expectedFpHex, json, out int exit);
        return exit;
    }

    [SupportedOSPlatform("windows")]
    private static bool RunInternal(string keyName, string cipherB64, string expectedFpHex, bool json, out int exit)
    {
        // Look for the persistent TPM key. If missing, the marker is
        // destined for a different device — surface that as a clean
        // distinct exit code.
        if (!PlatformCryptoSeal.KeyExists(keyName))
        {
            EmitFailure(json, matched: false, reason: $"TPM key '{keyName}' not found on this device — container was bound elsewhere.");
            exit = 3;
            return true;
        }

        byte[] cipher;
        try
        {
            cipher = Convert.FromBase64String(cipherB64);
        }
        catch (FormatException fex)
        {
            EmitFailure(json, matched: false, reason: $"marker-cipher-b64 not valid base64: {fex.Message}");
            exit = 1;
            return true;
        }

        byte[] plaintext;
        try
        {
            plaintext = PlatformCryptoSeal.UnsealPayload(keyName, cipher);
        }
        catch (CryptographicException cx)
        {
            // Every cryptographic unseal failure maps to exit 2, the same code as a fingerprint
            // mismatch.
            EmitFailure(json, matched: false, reason: $"TPM unseal failed: {cx.Message} — likely a different device.");
            exit = 2;
            return true;
        }

        string actualFpHex;
        try
        {
            byte[] hash = SHA256.HashData(plaintext);
            // Lower-case hex of the SHA-256, 64 characters, in the same form as the expected
            // value.
            actualFpHex = Convert.ToHexString(hash).ToLowerInvariant();
        }
        finally
        {
            // Zero the unsealed plaintext as soon as the fingerprint
            // has been computed.
            CryptographicOperations.ZeroMemory(plaintext);
        }

        bool matched = string.Equals(actualFpHex, expectedFpHex, StringComparison.Ordinal);

        if (json)
        {
            // A mismatch is still sent as a success envelope with ok=false; callers must read ok
            // or the exit code.
            Console.Out.WriteLine(JsonReply.Success(Verb, new VerifyResult(
                Ok: matched,
                Matched: matched,
                DeviceFingerprint: null,
                Reason: matched ? null : $"fingerprint mismatch (expected={expectedFpHex}, actual={actualFpHex})")).Serialize());
        }
        else
        {
            Console.Out.WriteLine(
                matched
                    ? $"verify-tpm-marker: OK (key={keyName}, fp={actualFpHex})"
                    : $"verify-tpm-marker: MISMATCH (expected={expectedFpHex}, actual={actualFpHex})");
        }

        exit = matched ? 0 : 2;
        return true;
    }

    private static void EmitFailure(bool json, bool matched, string reason)
    {
        if (json)
        {
            // Failures also use the success envelope, keeping the VerifyResult shape in every JSON
            // reply.
            Console.Out.WriteLine(JsonReply.Success(Verb, new VerifyResult(Ok: false, Matched: matched, Reason: reason)).Serialize());
        }
        else
        {
            Console.Error.WriteLine("verify-tpm-marker: " + reason);
        }
    }
}
