using Ralriro.SecureContainer.FileSystem.Windows;
using Ralriro.SecureContainer.Persistence;
using Ralriro.SecureContainer.Persistence.Vault;

namespace Ralriro.SecureContainer.Cli.Commands;

/// <summary>
/// <c>securecontainer mount</c> — open a container by password and show its vault as a drive,
/// with the envelope IPC server on the drive's pipe, until the drive is unmounted.
/// </summary>
public static class MountCommand
{
    public const string Verb = "mount";

    public static int Run(CliArgs args, bool json)
    {
        string path = args.Required("path");
        string password = CreateCommand.ReadPassword(args);
        // Takes "L" and "L:" alike, as unmount and idle-watcher do.
        string letter = args.Required("letter").TrimEnd(':');
        if (letter.Length != 1 || !char.IsLetter(letter[0]))
            throw new CliUsageException($"--letter must be a drive letter (e.g. L:), got '{letter}'.");
        bool readOnly = args.Flag("read-only");
        string mountPoint = $"{char.ToUpperInvariant(letter[0])}:\\";

        var vault = new Vault(ContainerReader.OpenWithPassword(path, password));
        MountManager manager;
        try
        {
            manager = MountManager.Mount(vault, mountPoint, readOnly);
        }
        catch
        {
            // No drive came up, so the container is closed as it was opened.
            vault.Dispose();
            throw;
        }

        using (manager)
        using (var ipc = new EnvelopeIpcServer(vault, manager.FileSystem, EnvelopeIpcServer.PipeNameForLetter(letter)))
        {
            ipc.Start();
            if (json)
                Console.Out.WriteLine(JsonReply.Success(Verb, new { path, drive = mountPoint, read_only = readOnly, pipe = EnvelopeIpcServer.PipeNameForLetter(letter) }).Serialize());
            else
                Console.Out.WriteLine($"Mounted {path} at {mountPoint}{(readOnly ? " (read-only)" : "")}; unmount with `SecureContainer unmount --letter {letter}:`.");
            manager.WaitForUnmount();
        }
        return 0;
    }
}
