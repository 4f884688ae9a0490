using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralriro.SecureContainer.Persistence;

namespace Ralriro.SecureContainer.Cli.Commands;

/// <summary>
/// Creates a snapshot of a container file for backup purposes.
/// The source is first opened with the supplied password, then copied
/// byte for byte to the requested destination, with SHA-256 integrity
/// captured at snapshot time in a sidecar manifest.
/// </summary>
public static class SnapshotCommand
{
    public const string Verb = "snapshot";

    public static int Run(CliArgs args, bool json)
    {
        string path = args.Required("path");
        string destination = args.Required("output");
        string password = CreateCommand.ReadPassword(args);

        // Sanity: the source container must be openable with the supplied
        // password before we copy.  Otherwise we might silently propagate
        // a corrupt / wrong-password container as a "valid" snapshot.
        if (!File.Exists(path))
        {
            throw new IOException("source container not found: " + path);
        }

        // Fails fast before opening the source or creating the file; the later CreateNew still
        // refuses a target that shows up in between.
        if (File.Exists(destination))
        {
            throw new IOException("snapshot target already exists, refusing to overwrite: " + destination);
        }

        // Confirm the source opens with the supplied password before we
        // copy bytes — surfaces "wrong password" before anything is written.
        using (ContainerReader.OpenWithPassword(path, password))
        {
        }
        // Copy with SHA-256 in one streaming pass.
        long total = 0;
        string hashHex;
        // Hashing the bytes as they are written means the manifest hash describes exactly what
        // landed in the snapshot, with no second read of either file.
        using (SHA256 sha = SHA256.Create())
        using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        using (var dst = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
        {
            // 1 MiB buffer, matching both stream buffer sizes, so each read maps to one underlying
            // read and one write.
            byte[] buffer = new byte[1 << 20];
            int read;
            while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
            {
                dst.Write(buffer, 0, read);
                // Output buffer is null because only the running hash is needed; the block is not
                // copied anywhere.
                sha.TransformBlock(buffer, 0, read, null, 0);
                total += read;
            }
            // Finalises with an empty block; Hash stays null until this call, which is why the
            // later Hash! is valid only after it.
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // Forces the copy to disk before the manifest is written, so a manifest never points
            // at bytes still sitting in the OS cache.
            dst.Flush(flushToDisk: true);
            hashHex = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
        }

        // Emit a sidecar manifest so downstream tools can attest the
        // snapshot without re-reading the ciphertext.
        string manifestPath = destination + ".manifest.json";
        // Whole seconds since the Unix epoch; the same value goes into the manifest and the reply
        // so both agree.
        long createdAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var manifest = new SnapshotManifest(
            SourcePath: path,
            SizeBytes: total,
            Sha256Hex: hashHex,
            SnapshotFormat: "raw-copy-v1",
            CreatedAtUnix: createdAt,
            SnapshotFile: Path.GetFileName(destination));
        // Overwrites any existing manifest beside the snapshot, unlike the snapshot file itself
        // which must not exist.
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions
        {
            WriteIndented = true,
        }));
        var result = new SnapshotResult(path, destination, manifestPath, total, hashHex, createdAt);
        if (json)
        {
            Console.Out.WriteLine(JsonReply.Success(Verb, result).Serialize());
        }
        else
        {
            Console.Out.WriteLine("snapshot OK: " + destination);
            Console.Out.WriteLine($"  size:   {total:N0} bytes");
            Console.Out.WriteLine("  sha256: " + hashHex);
            Console.Out.WriteLine("  manifest: " + manifestPath);
        }
        return 0;
    }

    /// <summary>
    /// Reply payload; JSON names are snake_case and form the machine-readable contract for callers
    /// using json output.
    /// </summary>
    public sealed record SnapshotResult(
        [property: JsonPropertyName("source")]        string Source,
        [property: JsonPropertyName("snapshot")]      string Snapshot,
        [property: JsonPropertyName("manifest")]      string Manifest,
        [property: JsonPropertyName("size_bytes")]    long   SizeBytes,
        [property: JsonPropertyName("sha256_hex")]    string Sha256Hex,
        [property: JsonPropertyName("created_at_unix")] long CreatedAtUnix);

    /// <summary>
    /// Sidecar schema; SnapshotFile holds only the file name, so the manifest stays valid if the
    /// pair is moved together.
    /// </summary>
    public sealed record SnapshotManifest(
        [property: JsonPropertyName("source_path")]    string SourcePath,
        [property: JsonPropertyName("size_bytes")]     long   SizeBytes,
        [property: JsonPropertyName("sha256_hex")]     string Sha256Hex,
        [property: JsonPropertyName("snapshot_format")] string SnapshotFormat,
        [property: JsonPropertyName("created_at_unix")] long CreatedAtUnix,
        [property: JsonPropertyName("snapshot_file")]  string SnapshotFile);
}
