/*
 * Opens the container with the supplied password, runs its integrity check and reports the result,
 * exiting 0 on a match and 2 on a mismatch. Exceptions from opening are not caught here.
 */
using Ralriro.SecureContainer.Persistence;

namespace Ralriro.SecureContainer.Cli.Commands;

public static class VerifyCommand
{
    public const string Verb = "verify";

    public static int Run(CliArgs args, bool json)
    {
        string path = args.Required("path");
        string password = CreateCommand.ReadPassword(args);

        bool ok;
        // The container is disposed before any output is written.
        using (Container container = ContainerReader.OpenWithPassword(path, password))
        {
            ok = container.VerifyIntegrity();
        }

        if (json)
        {
            Console.Out.WriteLine(JsonReply.Success(Verb, new { path, integrity_ok = ok }).Serialize());
        }
        else
        {
            Console.Out.WriteLine(ok ? "OK: integrity tag matches." : "FAIL: integrity tag mismatch.");
        }

        return ok ? 0 : 2;
    }
}
