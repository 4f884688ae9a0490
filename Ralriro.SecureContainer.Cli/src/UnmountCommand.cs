/*
 * Turns a drive-letter argument into a root path, asks Dokan to remove the mount point there, and
 * reports the outcome as JSON or text. Exit code 0 means a mount point was removed; 5 means none
 * was.
 */
using DokanNet;
using DokanNet.Logging;

namespace Ralriro.SecureContainer.Cli.Commands;

public static class UnmountCommand
{
    public const string Verb = "unmount";

    public static int Run(CliArgs args, bool json)
    {
        string letter = args.Required("letter");
        // "E" becomes "E:" and then "E:\"; longer inputs pass through unchanged.
        if (letter.Length == 1)
        {
            letter += ":";
        }

        if (letter.Length == 2 && letter[1] == ':')
        {
            letter += "\\";
        }

        bool removed;
        using (var dokan = new Dokan(new NullLogger()))
        {
            removed = dokan.RemoveMountPoint(letter);
        }

        if (json)
        {
            Console.Out.WriteLine(JsonReply.Success(Verb, new { drive = letter, removed }).Serialize());
        }
        else
        {
            Console.Out.WriteLine(removed ? $"Unmounted {letter}." : $"Nothing mounted at {letter}.");
        }

        return removed ? 0 : 5;
    }
}
