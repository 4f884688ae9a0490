using Ralriro.SecureContainer.Persistence;

namespace Ralriro.SecureContainer.Cli.Commands;

/// <summary>
/// <c>securecontainer recover</c> — validate a container's recovery key.
///
/// Opens the container with the Base64-encoded recovery key and checks the
/// global integrity tag. Re-binding the recovery slot to a new password
/// (<c>--new-password</c>) is not supported in v1 and exits with code 3.
/// </summary>
public static class RecoverCommand
{
    public const string Verb = "recover";

    public static int Run(CliArgs args, bool json)
    {
        var path = args.Required("path");
        var recoveryKeyBase64 = args.Required("recovery-key");

        byte[] recoveryKey;
        try
        {
            // Only a Base64 format error becomes a usage error; a key that decodes but fails to
            // unwrap the recovery slot fails inside OpenWithRecoveryKey instead.
            recoveryKey = Convert.FromBase64String(recoveryKeyBase64);
        }
        catch (FormatException ex)
        {
            throw new CliUsageException($"--recovery-key is not valid Base64: {ex.Message}");
        }

        // Validate against the container header — this checks recovery-slot
        // unwrap and global integrity tag.
        using (var container = ContainerReader.OpenWithRecoveryKey(path, recoveryKey))
        {
            // Integrity is checked before any new-password handling, so exit code 3 always means
            // the key and the integrity tag were both valid.
            if (!container.VerifyIntegrity())
                throw new IOException("Recovery succeeded but global integrity tag mismatch — container may be tampered.");
        }

        // Re-binding to a new password is reported as unsupported in v1
        // rather than silently writing a copy under the same key.
        var newPassword = args.Optional("new-password");
        // An empty --new-password is treated the same as leaving it out, and the command then
        // reports success.
        if (!string.IsNullOrEmpty(newPassword))
        {
            if (json)
                Console.Out.WriteLine(JsonReply.Failure(Verb, "Re-binding to a new password from recovery is not yet supported in v1 (planned for v2)." ).Serialize());
            else
                Console.Error.WriteLine("Recovery validated, but rotating to a new password from the recovery slot is not yet supported in v1." +
                    "\n" +
                    "Workaround: open the container in your tool of choice, export the data, create a new container with `securecontainer create`, and copy data over.");
            // Exit code 3 tells scripts the key was valid but the password change was refused,
            // apart from 0 for plain success.
            return 3;
        }

        if (json)
            Console.Out.WriteLine(JsonReply.Success(Verb, new { path, valid = true }).Serialize());
        else
            Console.Out.WriteLine($"Recovery key valid for {path}.");

        return 0;
    }
}
