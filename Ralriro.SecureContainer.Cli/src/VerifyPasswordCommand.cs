/*
 * Checks whether a password opens a container, either through a plain open or a hardened open that
 * takes attempt and lockout limits. Each failure kind is caught separately and mapped to its exit
 * code. On success the container is disposed at once. EmitFailure writes JSON failures to stdout
 * and text failures to stderr.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Ralriro.SecureContainer.Persistence;

namespace Ralriro.SecureContainer.Cli.Commands;

/// <summary>
/// Confirms that the supplied password successfully opens the container.
/// Distinguishing wrong-password (CLI exit 2) from a missing/corrupt
/// container (exit 1) and a bruteforce lockout (exit 3) lets callers
/// categorise failures accurately.
/// </summary>
public static class VerifyPasswordCommand
{
    public const string Verb = "verify-password";

    public sealed record VerifyResult(
        [property: JsonPropertyName("ok")]    bool   Ok,
        [property: JsonPropertyName("path")]  string Path,
        [property: JsonPropertyName("reason")] string? Reason = null);

    public static int Run(CliArgs args, bool json)
    {
        string path = args.Required("path");
        string password = CreateCommand.ReadPassword(args);

        if (!File.Exists(path))
        {
            // A missing file is reported before any password attempt is made.
            EmitFailure(json, path, "container not found: " + path);
            return 1;
        }

        string? maxAttemptsRaw  = args.Optional("max-attempts");
        string? lockoutSecsRaw = args.Optional("lockout-seconds");
        // Hardened mode depends only on max-attempts; lockout-seconds given on its own is ignored.
        bool hardened   = !string.IsNullOrEmpty(maxAttemptsRaw);

        try
        {
            // Unparsable numbers fall back to 0, so "--max-attempts abc" still selects the
            // hardened open, with 0 attempts. What 0 means is decided by OpenWithPasswordHardened.
            using var container = hardened
                ? ContainerReader.OpenWithPasswordHardened(
                    path,
                    password,
                    uint.TryParse(maxAttemptsRaw, out uint maxAttempts) ? maxAttempts : 0,
                    int.TryParse(lockoutSecsRaw, out int lockoutSeconds) ? lockoutSeconds : 0)
                : ContainerReader.OpenWithPassword(path, password);

            if (json)
            {
                Console.Out.WriteLine(JsonReply.Success(Verb, new VerifyResult(Ok: true, Path: path)).Serialize());
            }
            else
            {
                Console.Out.WriteLine("verify-password: OK (" + path + ")");
            }
            return 0;
        }
        catch (BruteforceLockedException bfx)
        {
            // The reason carries the failure count and unlock time taken from the exception.
            EmitFailure(json, path, $"locked: failed_count={bfx.FailedCount} until_unix={bfx.LockedUntilUnix}", bfx);
            return 3;
        }
        catch (CryptographicException cx)
        {
            // Any CryptographicException raised while opening is reported as a wrong password.
            EmitFailure(json, path, "wrong password", cx);
            return 2;
        }
        catch (UnauthorizedAccessException ux)
        {
            // Access denied on the file makes the container unusable; it says nothing of the password.
            EmitFailure(json, path, ux.Message, ux);
            return 1;
        }
        catch (Exception e)
        {
            // Every other exception exits 1 and reports its message as the reason.
            EmitFailure(json, path, e.Message, e);
            return 1;
        }
    }

    private static void EmitFailure(bool json, string path, string reason, Exception? _ = null)
    {
        if (json)
        {
            Console.Out.WriteLine(JsonReply.Failure(Verb, reason).Serialize());
        }
        else
        {
            Console.Error.WriteLine($"verify-password: {reason} ({path})");
        }
    }

}
