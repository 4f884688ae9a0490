/*
 * Reads a container's unencrypted header from the required path argument and reports its metadata
 * without asking for a password. Both output modes read from one anonymous payload object, so the
 * JSON field names and the text lines share the same derived values. Returns 0 when it completes;
 * errors from argument parsing or header reading are not caught here.
 */
using Ralriro.SecureContainer.Crypto.Encryption;
using Ralriro.SecureContainer.Persistence;

namespace Ralriro.SecureContainer.Cli.Commands;

/// <summary>
/// <c>securecontainer peek</c> — read container metadata from the
/// unencrypted header. No password required.
/// </summary>
public static class PeekCommand
{
    public const string Verb = "peek";

    public static int Run(CliArgs args, bool json)
    {
        var path = args.Required("path");
        // Only the plain header is read, so no key or password is involved.
        var header = ContainerReader.PeekHeader(path);

        // Any algorithm id other than MKV256's is labelled MKV128, so an unknown id still reads as
        // MKV128; algorithm_id carries the raw value for that case.
        var payload = new
        {
            path,
            algorithm = header.Algorithm == (int)MkvAlgorithm.Mkv256 ? "MKV256" : "MKV128",
            algorithm_id = header.Algorithm,
            key_size_bytes = header.KeySizeBytes,
            sector_size = header.SectorSize,
            data_sector_count = header.DataSectorCount,
            data_size_bytes = header.DataSectorCount * header.SectorSize,
            label = header.Label,
            created_at_unix = header.CreatedAtUnix,
            kdf_memory_mb = header.KdfMemoryMB,
            kdf_iterations = header.KdfIterations,
            kdf_parallelism = header.KdfParallelism,
            recovery_key_fingerprint_hex = Convert.ToHexString(header.RecoveryKeyFingerprint).ToLowerInvariant(),
        };

        if (json)
        {
            // JSON mode writes the whole payload as one serialized success reply on stdout.
            Console.Out.WriteLine(JsonReply.Success(Verb, payload).Serialize());
        }
        else
        {
            Console.Out.WriteLine($"Container: {path}");
            Console.Out.WriteLine($"  Algorithm:    {payload.algorithm}");
            Console.Out.WriteLine($"  Key size:     {payload.key_size_bytes} bytes");
            Console.Out.WriteLine($"  Sector size:  {payload.sector_size}");
            // The byte total is sector count times sector size, so 1024 sectors of 4096 bytes
            // shows as 4,194,304 with N0 digit grouping.
            Console.Out.WriteLine($"  Sector count: {payload.data_sector_count} ({payload.data_size_bytes:N0} data bytes)");
            Console.Out.WriteLine($"  Label:        {payload.label}");
            // The creation time is stored as Unix seconds and printed in the "u" universal
            // sortable format.
            Console.Out.WriteLine($"  Created:      {DateTimeOffset.FromUnixTimeSeconds(payload.created_at_unix):u}");
            Console.Out.WriteLine($"  KDF:          Argon2id m={payload.kdf_memory_mb}MiB t={payload.kdf_iterations} p={payload.kdf_parallelism}");
            // The fingerprint was already lowercased hex when the payload was built.
            Console.Out.WriteLine($"  Recovery FP:  {payload.recovery_key_fingerprint_hex}");
        }

        return 0;
    }
}
