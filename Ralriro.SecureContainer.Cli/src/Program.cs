/*
 * Removes every --json wherever it appears, takes the first remaining word as the verb, passes the
 * rest to CliArgs and dispatches to that command's Run. Usage errors print the usage line to
 * standard error and exit 64. Other exceptions become a JSON failure on standard output under
 * --json, or a one-line error on standard error, and exit 1.
 */
using Ralriro.SecureContainer.Cli.Commands;

namespace Ralriro.SecureContainer.Cli;

/// <summary>
/// <c>SecureContainer VERB [--option value ...] [--json]</c>. Usage errors exit 64; any other
/// failure prints one error line and exits 1; otherwise the command's own exit code stands.
/// </summary>
public static class Program
{
    private const string Usage =
        "usage: SecureContainer <create|mount|unmount|peek|verify|verify-password|recover|snapshot|idle-watcher|verify-tpm-marker> [--option value ...] [--json]";

    public static int Main(string[] args)
    {
        // Because --json is stripped before the verb is chosen, "--json create --path x" still
        // finds the verb create.
        bool json = args.Contains("--json");
        string[] rest = args.Where(a => a != "--json").ToArray();
        string verb = rest.Length > 0 ? rest[0] : "";
        var cliArgs = new CliArgs(rest.Skip(1).ToArray());
        try
        {
            // The match is exact and case-sensitive, so "Create" falls through to the unknown-verb
            // usage error.
            return verb switch
            {
                CreateCommand.Verb => CreateCommand.Run(cliArgs, json),
                MountCommand.Verb => MountCommand.Run(cliArgs, json),
                UnmountCommand.Verb => UnmountCommand.Run(cliArgs, json),
                PeekCommand.Verb => PeekCommand.Run(cliArgs, json),
                VerifyCommand.Verb => VerifyCommand.Run(cliArgs, json),
                VerifyPasswordCommand.Verb => VerifyPasswordCommand.Run(cliArgs, json),
                RecoverCommand.Verb => RecoverCommand.Run(cliArgs, json),
                SnapshotCommand.Verb => SnapshotCommand.Run(cliArgs, json),
                IdleWatcherCommand.Verb => IdleWatcherCommand.Run(cliArgs, json),
                VerifyTpmMarkerCommand.Verb => VerifyTpmMarkerCommand.Run(cliArgs, json),
                _ => throw new CliUsageException(verb.Length == 0 ? "no verb given." : $"unknown verb '{verb}'."),
            };
        }
        catch (CliUsageException ex)
        {
            // Usage errors are always plain text on standard error, even under --json.
            Console.Error.WriteLine($"{Usage}\n{ex.Message}");
            return 64;
        }
        catch (Exception ex)
        {
            if (json)
                Console.Out.WriteLine(JsonReply.Failure(verb, ex.Message).Serialize());
            else
                Console.Error.WriteLine($"error: {ex.Message.ReplaceLineEndings(" ").Trim()}");
            return 1;
        }
    }
}
