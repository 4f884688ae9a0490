/*
 * Reads the create options, builds a new container through ContainerWriter.Create, closes it at
 * once, and prints the path, label, algorithm, Base64 recovery key and lowercase hex fingerprint,
 * either as one JSON reply or as text lines. A bad --algorithm or --kdf name throws
 * CliUsageException before any file is touched. ReadPassword is shared with the mount command.
 */
using Ralriro.SecureContainer.Crypto.Encryption;
using Ralriro.SecureContainer.Crypto.Kdf;
using Ralriro.SecureContainer.Persistence;

namespace Ralriro.SecureContainer.Cli.Commands;

/// <summary>
/// <c>securecontainer create</c> — make a new container and print its recovery key, once.
/// </summary>
public static class CreateCommand
{
    public const string Verb = "create";

    public static int Run(CliArgs args, bool json)
    {
        string path = args.Required("path");
        string password = ReadPassword(args);
        string label = args.Optional("label") ?? "Encrypted container";
        // The size is multiplied in long, so large values do not overflow int. The default of 64
        // gives 67,108,864 bytes, or 16,384 sectors. The writer needs more than 256 sectors, so
        // --size-mb 1 (exactly 256 sectors) or less fails with ArgumentOutOfRangeException, which
        // Program reports as exit 1 rather than 64.
        int sizeMb = args.OptionalInt("size-mb", 64);
        MkvAlgorithm algorithm = (args.Optional("algorithm") ?? "mkv256") switch
        {
            "mkv128" => MkvAlgorithm.Mkv128,
            "mkv256" => MkvAlgorithm.Mkv256,
            var other => throw new CliUsageException($"--algorithm must be mkv128 or mkv256, got '{other}'."),
        };
        KdfParameters kdf = (args.Optional("kdf") ?? "default") switch
        {
            "default" => KdfParameters.Default,
            "strong" => KdfParameters.Strong,
            "fast" => KdfParameters.Fast,
            var other => throw new CliUsageException($"--kdf must be default, strong or fast, got '{other}'."),
        };
        // An existing file at path makes the writer throw IOException. The returned container
        // holds the open file stream, and it is disposed straight away because this command only
        // needs the file on disk and the recovery key.
        var (container, recoveryKey) = ContainerWriter.Create(path, password, label, sizeMb * 1024L * 1024L, algorithm, kdf);
        container.Dispose();

        // The recovery key is shown here and nowhere else; the container keeps only its fingerprint.
        var payload = new
        {
            path,
            label,
            algorithm = algorithm == MkvAlgorithm.Mkv256 ? "MKV256" : "MKV128",
            recovery_key_b64 = Convert.ToBase64String(recoveryKey),
            recovery_key_fingerprint_hex = Convert.ToHexStringLower(DekEnvelope.FingerprintRecoveryKey(recoveryKey)),
        };
        if (json)
        {
            Console.Out.WriteLine(JsonReply.Success(Verb, payload).Serialize());
        }
        else
        {
            Console.Out.WriteLine($"Created {path}");
            Console.Out.WriteLine($"  Label:        {payload.label}");
            Console.Out.WriteLine($"  Algorithm:    {payload.algorithm}");
            Console.Out.WriteLine($"  Recovery key: {payload.recovery_key_b64}");
            Console.Out.WriteLine($"  Recovery FP:  {payload.recovery_key_fingerprint_hex}");
            Console.Out.WriteLine("Store the recovery key offline now; it is not shown again.");
        }
        return 0;
    }

    /// <summary>
    /// <c>--password VALUE</c>, else one line from standard input; an empty password is a usage
    /// error.
    /// </summary>
    public static string ReadPassword(CliArgs args)
    {
        // A bare --password with no value also reads null here, so it falls back to standard input
        // too. ReadLine returns null at end of input, which becomes the usage error below.
        string? password = args.Optional("password") ?? Console.In.ReadLine();
        if (string.IsNullOrEmpty(password))
            throw new CliUsageException("a password is required: --password VALUE or one line on standard input.");
        return password;
    }
}
