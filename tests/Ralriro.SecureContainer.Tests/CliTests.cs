/*
 * Runs the command-line program in-process through Program.Main and checks its exit codes, stderr
 * lines and JSON output. RunWithInput swaps the process-wide console for string writers and a
 * string reader, then puts the originals back. Create builds a small 2 MiB container with a fast
 * KDF and returns its path and the printed recovery key, which most tests start from. Verbs that
 * reach the Dokan driver go through RunProcess, which starts the built program as a separate
 * dotnet process. The exit codes these tests expect are 0 for success, 1 for errors, 2 for a
 * failed check or wrong password, 3 for a lockout or refused request, 64 for usage errors and 78
 * for the unsupported idle watcher.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Ralriro.SecureContainer.Cli;

namespace Ralriro.SecureContainer.Tests;

/// <summary>
/// Runs the command line through Program.Main with the console captured.
/// </summary>
public class CliTests : TempFolder
{
    private static (int Code, string Out, string Err) RunWithInput(string stdin, params string[] args)
    {
        // The console is shared by the whole process, so the current writers and reader are saved
        // here and restored in the finally block. Otherwise, even when Main throws, later code
        // would keep writing into this call's StringWriters.
        TextWriter stdout = Console.Out, stderr = Console.Error;
        TextReader input = Console.In;
        var outWriter = new StringWriter();
        var errWriter = new StringWriter();
        Console.SetOut(outWriter);
        Console.SetError(errWriter);
        // Gives Main a stdin made from the given text. With Run's empty string, a verb that
        // prompts for a password reads end of input.
        Console.SetIn(new StringReader(stdin));
        try
        {
            int code = Program.Main(args);
            // Both writers are read only after Main returns, so they hold everything the verb
            // printed.
            return (code, outWriter.ToString(), errWriter.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            Console.SetIn(input);
        }
    }

    private static (int Code, string Out, string Err) Run(params string[] args) => RunWithInput("", args);

    /// <summary>
    /// Verbs that reach the Dokan driver run in a process of their own: a DokanNet object whose
    /// constructor failed for want of the driver throws again from its finalizer, which would end
    /// the test host.
    /// </summary>
    internal static (int Code, string Out, string Err) RunProcess(params string[] args)
    {
        // All three streams are redirected. Stdin is closed right after start, so a child that
        // prompts sees end of input instead of waiting forever.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        // Runs the SecureContainer.dll copied next to the test assembly, followed by the verb's
        // arguments.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SecureContainer.dll"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        // Both reads start before WaitForExit. Otherwise a child that fills one pipe would block
        // while the parent waits for it to exit.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(), stderr = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    private static JsonElement Payload(string output)
    {
        // The output must be a JSON object whose "ok" is true. Text output or a failed result
        // makes the test fail here, before "payload" is returned.
        var root = JsonDocument.Parse(output).RootElement;
        Assert.True(root.GetProperty("ok").GetBoolean());
        return root.GetProperty("payload");
    }

    private (string Path, string RecoveryKey) Create(string name = "c.rsc")
    {
        string path = PathOf(name);
        // A 2 MiB container with the "fast" KDF keeps each test quick. --json makes the recovery
        // key readable from payload.recovery_key_b64.
        var result = Run("create", "--path", path, "--password", "pw-right", "--label", "Team", "--size-mb", "2", "--algorithm", "mkv128", "--kdf", "fast", "--json");
        Assert.Equal(0, result.Code);
        return (path, Payload(result.Out).GetProperty("recovery_key_b64").GetString()!);
    }

    private static void ChangeDataByte(string path)
    {
        using var file = File.OpenWrite(path);
        // Seeks past the first 4096 bytes and 400 further 4096-byte sectors, which is byte
        // 1,642,496 of the 2 MiB file, and overwrites one byte there.
        file.Seek(4096 + 400 * 4096, SeekOrigin.Begin);
        file.WriteByte(0xA5);
    }

    [Fact]
    public void Create_then_peek_shows_the_header_and_the_printed_fingerprint()
    {
        string path = PathOf("c.rsc");
        // No --password is given, so the password comes from the stdin text. The label uses the
        // --label=Team form instead of two separate arguments.
        var created = RunWithInput("pw-from-stdin\n", "create", "--path", path, "--label=Team", "--size-mb", "2", "--algorithm", "mkv256", "--kdf", "fast", "--json");
        var peeked = Run("peek", "--path", path, "--json");

        Assert.Equal((0, 0), (created.Code, peeked.Code));
        JsonElement createdPayload = Payload(created.Out), peekPayload = Payload(peeked.Out);
        Assert.Equal("MKV256", peekPayload.GetProperty("algorithm").GetString());
        Assert.Equal("Team", peekPayload.GetProperty("label").GetString());
        // 2 MiB divided into 4096-byte sectors gives 512 data sectors.
        Assert.Equal(512, peekPayload.GetProperty("data_sector_count").GetInt64());
        Assert.Equal(32, Convert.FromBase64String(createdPayload.GetProperty("recovery_key_b64").GetString()!).Length);
        // The fingerprint printed at creation must match the one that peek reads from the header
        // without a password.
        Assert.Equal(createdPayload.GetProperty("recovery_key_fingerprint_hex").GetString(), peekPayload.GetProperty("recovery_key_fingerprint_hex").GetString());
        // verify also takes its password from stdin when --password is missing.
        Assert.Equal(0, RunWithInput("pw-from-stdin\n", "verify", "--path", path).Code);
    }

    [Fact]
    public void Verify_passes_then_fails_with_2_after_a_data_byte_changes()
    {
        var (path, _) = Create();
        Assert.Equal(0, Run("verify", "--path", path, "--password", "pw-right").Code);

        ChangeDataByte(path);
        var tampered = Run("verify", "--path", path, "--password", "pw-right", "--json");

        // Verify reports a damaged container with exit code 2 and integrity_ok false, not with the
        // general error code 1.
        Assert.Equal(2, tampered.Code);
        Assert.False(Payload(tampered.Out).GetProperty("integrity_ok").GetBoolean());
    }

    [Fact]
    public void Verify_password_exits_0_2_and_3_once_locked_out()
    {
        var (path, _) = Create();

        Assert.Equal(0, Run("verify-password", "--path", path, "--password", "pw-right").Code);
        Assert.Equal(2, Run("verify-password", "--path", path, "--password", "pw-wrong").Code);
        // A wrong password gives 2 whether or not lockout options are set. With --max-attempts 1
        // that failure locks the container, so the right password then gets 3 and "locked" in its
        // output.
        Assert.Equal(2, Run("verify-password", "--path", path, "--password", "pw-wrong", "--max-attempts", "1", "--lockout-seconds", "3600").Code);
        var locked = Run("verify-password", "--path", path, "--password", "pw-right", "--max-attempts", "1", "--lockout-seconds", "3600", "--json");
        Assert.Equal(3, locked.Code);
        Assert.Contains("locked", locked.Out);
        // A path with no file behind it is an error, code 1, not a password failure.
        Assert.Equal(1, Run("verify-password", "--path", PathOf("missing.rsc"), "--password", "pw").Code);
    }

    [Fact]
    public void Recover_accepts_the_printed_key_and_refuses_a_new_password_with_3()
    {
        var (path, recoveryKey) = Create();

        Assert.Equal(0, Run("recover", "--path", path, "--recovery-key", recoveryKey).Code);
        // The key is accepted alone, but the same key with --new-password is refused with 3. A
        // well-formed key that does not unwrap gives 1, and text that is not base64 is a usage
        // error, 64.
        Assert.Equal(3, Run("recover", "--path", path, "--recovery-key", recoveryKey, "--new-password", "next").Code);
        Assert.Equal(1, Run("recover", "--path", path, "--recovery-key", Convert.ToBase64String(new byte[32])).Code);
        Assert.Equal(64, Run("recover", "--path", path, "--recovery-key", "not base64!").Code);
    }

    [Fact]
    public void Snapshot_writes_a_copy_with_a_matching_manifest_and_refuses_an_existing_target()
    {
        var (path, _) = Create();
        string copy = PathOf("copy.rsc");

        var result = Run("snapshot", "--path", path, "--output", copy, "--password", "pw-right");

        Assert.Equal(0, result.Code);
        // The snapshot is a byte-for-byte copy. Its manifest sits beside it as
        // OUTPUT.manifest.json and holds the lowercase hex SHA-256 of the copy.
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(copy));
        var manifest = JsonDocument.Parse(File.ReadAllText(copy + ".manifest.json")).RootElement;
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(copy))), manifest.GetProperty("sha256_hex").GetString());
        // A second snapshot to the same output is refused with 1 and "already exists" on stderr.
        // The first copy is not overwritten.
        var again = Run("snapshot", "--path", path, "--output", copy, "--password", "pw-right");
        Assert.Equal(1, again.Code);
        Assert.Contains("already exists", again.Err);
    }

    [Fact]
    public void Usage_errors_exit_64()
    {
        // No verb and an unknown verb both give 64. A verb missing --path names the missing option
        // on stderr.
        Assert.Equal(64, Run().Code);
        Assert.Equal(64, Run("frobnicate").Code);
        var missing = Run("peek");
        Assert.Equal(64, missing.Code);
        Assert.Contains("--path is required", missing.Err);
        // An unknown --kdf value is a usage error. A create with no --password and empty stdin is
        // one too.
        Assert.Equal(64, Run("create", "--path", PathOf("x.rsc"), "--password", "pw", "--kdf", "slow").Code);
        Assert.Equal(64, Run("create", "--path", PathOf("x.rsc")).Code);
    }

    [Fact]
    public void Windows_only_verbs_end_in_their_own_result_or_one_error_line()
    {
        // unmount runs in a child process. With --json it still prints a JSON result with ok
        // false, and without --json it prints exactly one non-empty stderr line.
        var unmount = RunProcess("unmount", "--letter", "L", "--json");
        Assert.Equal(1, unmount.Code);
        Assert.False(JsonDocument.Parse(unmount.Out).RootElement.GetProperty("ok").GetBoolean());

        var unmountText = RunProcess("unmount", "--letter", "L");
        Assert.Single(unmountText.Err.Split('\n', StringSplitOptions.RemoveEmptyEntries));

        var (path, _) = Create();
        byte[] before = File.ReadAllBytes(path);
        // A mount that fails with 1 prints a single error line and leaves every byte of the
        // container as it was.
        var mount = RunProcess("mount", "--path", path, "--password", "pw-right", "--letter", "L:");
        Assert.Equal(1, mount.Code);
        Assert.Single(mount.Err.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(before, File.ReadAllBytes(path));
        // Opening the container exclusively must succeed, so nothing still holds it open after the
        // failed mount.
        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

        // idle-watcher runs in-process and reports an "unsupported" event with exit code 78, while
        // --idle-minutes 0 is a usage error.
        var idle = Run("idle-watcher", "--letter", "L:", "--json");
        Assert.Equal(78, idle.Code);
        Assert.Equal("unsupported", Payload(idle.Out).GetProperty("event").GetString());

        // verify-tpm-marker given these minimal marker inputs ends in a plain error, code 1.
        var tpm = Run("verify-tpm-marker", "--tpm-key-name", "k", "--marker-cipher-b64", "AA==", "--marker-fingerprint-hex", "00");
        Assert.Equal(1, tpm.Code);
        Assert.Equal(64, Run("idle-watcher", "--letter", "L", "--idle-minutes", "0").Code);
    }
}
