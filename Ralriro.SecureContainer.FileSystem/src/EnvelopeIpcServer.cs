/*
 * Serves vault operations to local processes over a named pipe, with framing of a 4-byte
 * little-endian length followed by a UTF-8 JSON body. Start launches a background listener thread.
 * That thread creates one pipe instance per client, waits for a connection, and hands the
 * connected instance to a thread-pool task before making the next one. Each client task loops
 * through read, Dispatch and write. Dispatch routes on the "cmd" property to handlers that call
 * the Vault, and wraps every result as {ok, payload} or {ok:false, error}. One cancellation
 * source, cancelled by Dispose, stops both the listener and the client loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ralriro.SecureContainer.Persistence;
using Ralriro.SecureContainer.Persistence.Vault;

namespace Ralriro.SecureContainer.FileSystem.Windows;

/// <summary>
/// Named-pipe IPC server bound to a single Vault, so every seal/wrap uses the
/// same DEK as that vault.
///
/// Pipe name per drive letter: <c>\\.\pipe\Ralriro-Mount-{drive-letter}</c>.
///
/// Wire protocol:
/// - 4-byte little-endian length prefix
/// - JSON body in UTF-8
/// - commands: status, list, wrap, unwrap, check_pid, seal_bytes, unseal_bytes
/// </summary>
public sealed class EnvelopeIpcServer : IDisposable
{
    private readonly Vault _vault;
    /// <summary>
    /// Null when built without a file system; status then reports taintedCount 0, and check_pid
    /// answers not tainted with reason "no_fs".
    /// </summary>
    private readonly ContainerFileSystem? _fs;
    private readonly string _pipeName;
    /// <summary>
    /// Also serves as the started flag, so a second Start call returns without creating another
    /// thread.
    /// </summary>
    private Thread? _listener;
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;
    /// <summary>
    /// Lets only the first successful CreatePipe call ask for FirstPipeInstance; later instances
    /// join the same pipe name.
    /// </summary>
    private bool _firstInstanceCreated;

    /// <summary>Construct an IPC server bound to a vault only (no FS reference).</summary>
    public EnvelopeIpcServer(Vault vault, string pipeName)
    {
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));
        _pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
    }

    /// <summary>Construct an IPC server bound to a vault AND a live FS instance —
    /// enables taint-check commands.</summary>
    public EnvelopeIpcServer(Vault vault, ContainerFileSystem fs, string pipeName)
        : this(vault, pipeName)
    {
        _fs = fs;
    }

    /// <summary>Pipe name pattern: derive from drive letter, e.g. "Ralriro-Mount-L".</summary>
    public static string PipeNameForLetter(string driveLetter)
    {
        // Strips trailing backslashes and colons and keeps the first letter, upper-cased. For
        // example "l:\" becomes "Ralriro-Mount-L". Null, "" or ":\" fall back to "SC", giving
        // "Ralriro-Mount-S".
        var clean = (driveLetter ?? "").TrimEnd('\\', ':');
        if (string.IsNullOrEmpty(clean)) clean = "SC";
        return $@"Ralriro-Mount-{char.ToUpperInvariant(clean[0])}";
    }

    public void Start()
    {
        if (_listener != null) return;
        // A background thread does not keep the process alive after the foreground threads end.
        _listener = new Thread(Run)
        {
            IsBackground = true,
            Name = $@"RalriroIpcServer-{_pipeName}",
        };
        _listener.Start();
    }

    private void Run()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe();
                try
                {
                    // Blocks the listener thread until a client connects or the token is
                    // cancelled.
                    pipe.WaitForConnectionAsync(_cts.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    return;
                }
                // Nulling the local hands ownership to the client task, so the catch below cannot
                // dispose a stream that HandleClient is still using.
                var client = pipe;
                pipe = null; // hand off; client thread disposes
                _ = Task.Run(() => HandleClient(client));
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch
            {
                // Any other failure, such as the name already existing on the first instance,
                // drops the instance and pauses 200 ms before retrying, so a lasting error does
                // not spin the loop.
                pipe?.Dispose();
                try { Thread.Sleep(200); } catch { }
            }
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        // SYSTEM: full
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // The user who mounted the drive: connect + read+write, and the next instances of this
        // server; other accounts can neither connect nor add instances of their own.
        using var identity = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new PipeAccessRule(
            identity.User!,
            PipeAccessRights.ReadWrite
                | PipeAccessRights.CreateNewInstance
                | PipeAccessRights.ReadExtendedAttributes
                | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes
                | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions,
            AccessControlType.Allow));

        // The first instance must create the pipe, so a pipe of that name made earlier by
        // someone else makes this fail instead of serving under it.
        var pipe = NamedPipeServerStreamAcl.Create(
            _pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (_firstInstanceCreated ? PipeOptions.None : PipeOptions.FirstPipeInstance),
            inBufferSize: 64 * 1024,
            outBufferSize: 64 * 1024,
            pipeSecurity: security);
        // Set only after Create succeeds, so a failed first attempt retries with FirstPipeInstance
        // again.
        _firstInstanceCreated = true;
        return pipe;
    }

    private void HandleClient(NamedPipeServerStream pipe)
    {
        try
        {
            // One connection can carry many requests, each answered in order before the next is
            // read; cancellation is checked only between messages.
            while (pipe.IsConnected && !_cts.IsCancellationRequested)
            {
                var requestJson = ReadMessage(pipe);
                if (requestJson == null) break; // EOF or malformed
                // Dispatch turns all exceptions into error replies, so a bad request produces an
                // error reply rather than closing the connection.
                var responseJson = Dispatch(requestJson);
                WriteMessage(pipe, responseJson);
            }
        }
        catch
        {
            // Client disconnect or transport error — just close.
        }
        finally
        {
            try { pipe.Disconnect(); } catch { }
            pipe.Dispose();
        }
    }

    private string Dispatch(string requestJson)
    {
        try
        {
            // Handlers read elements of this document, which is valid only until Dispatch returns;
            // they return finished strings, so nothing outlives it.
            using var doc = JsonDocument.Parse(requestJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("cmd", out var cmdEl))
                return JsonReplyErr("cmd_required");
            // A JSON null cmd becomes "" and yields "unknown_cmd:". A non-string cmd makes
            // GetString throw InvalidOperationException, which the general catch reports.
            var cmd = cmdEl.GetString() ?? "";

            return cmd switch
            {
                "status"        => JsonReplyOk(new { vault = _vault.ContainerPath, sectorSize = _vault.SectorSize, fileCount = _vault.Files.Count, taintedCount = _fs?.TaintedPids.Count ?? 0 }),
                "list"          => JsonReplyOk(new { files = FilesPayload() }),
                "wrap"          => HandleWrap(doc.RootElement),
                "unwrap"        => HandleUnwrap(doc.RootElement),
                "check_pid"     => HandleCheckPid(doc.RootElement),
                "seal_bytes"    => HandleSealBytes(doc.RootElement),
                "unseal_bytes"  => HandleUnsealBytes(doc.RootElement),
                _ => JsonReplyErr("unknown_cmd:" + cmd),
            };
        }
        catch (JsonException ex)
        {
            return JsonReplyErr("bad_json:" + ex.Message);
        }
        catch (Exception ex)
        {
            // Reports the exception type name and message, e.g. "FormatException:...", for errors
            // the handlers do not map themselves.
            return JsonReplyErr(ex.GetType().Name + ":" + ex.Message);
        }
    }

    /// <summary>
    /// Projects each vault file to path, size and modified time for the list reply.
    /// </summary>
    private List<object> FilesPayload()
    {
        var files = _vault.Files;
        var list = new List<object>(files.Count);
        foreach (var f in files)
            list.Add(new { path = f.Path, size = f.SizeBytes, modified = f.ModifiedUnix });
        return list;
    }

    private string HandleWrap(JsonElement root)
    {
        // A missing name and an empty name give different errors; vault exceptions other than
        // FileNotFoundException reach Dispatch's general catch.
        if (!root.TryGetProperty("name", out var nameEl))
            return JsonReplyErr("name_required");
        var name = nameEl.GetString() ?? "";
        if (string.IsNullOrEmpty(name))
            return JsonReplyErr("name_empty");

        try
        {
            var envelope = _vault.WrapFileAsEnvelope(name);
            return JsonReplyOk(new
            {
                envelope_b64 = Convert.ToBase64String(envelope),
                size = envelope.Length,
                name = name,
            });
        }
        catch (FileNotFoundException)
        {
            return JsonReplyErr("file_not_in_vault");
        }
    }

    private string HandleUnwrap(JsonElement root)
    {
        if (!root.TryGetProperty("envelope_b64", out var b64El))
            return JsonReplyErr("envelope_b64_required");
        var b64 = b64El.GetString() ?? "";
        byte[] envelope;
        // Malformed base64 is answered with bad_base64 before the vault sees any bytes.
        try { envelope = Convert.FromBase64String(b64); }
        catch { return JsonReplyErr("bad_base64"); }

        var ext = _vault.TryUnwrapIntoVault(envelope);
        if (ext == null)
            return JsonReplyErr("not_envelope_or_wrong_dek");

        // The reply carries only the name and byte count, not the content.
        return JsonReplyOk(new { name = ext.Name, size = ext.Bytes.Length });
    }

    private string HandleCheckPid(JsonElement root)
    {
        if (!root.TryGetProperty("pid", out var pidEl))
            return JsonReplyErr("pid_required");
        // TryGetInt32 fails for fractions or values outside Int32; a string pid throws instead and
        // is reported by Dispatch.
        if (!pidEl.TryGetInt32(out var pid))
            return JsonReplyErr("pid_not_int");
        if (_fs == null)
            return JsonReplyOk(new { tainted = false, reason = "no_fs" });
        return JsonReplyOk(new { tainted = _fs.IsTainted(pid) });
    }

    private string HandleSealBytes(JsonElement root)
    {
        if (!root.TryGetProperty("bytes_b64", out var b64El))
            return JsonReplyErr("bytes_b64_required");
        // The label defaults to "blob" when absent or JSON null.
        var label = root.TryGetProperty("label", out var lb) ? lb.GetString() ?? "blob" : "blob";
        byte[] raw;
        try { raw = Convert.FromBase64String(b64El.GetString() ?? ""); }
        catch { return JsonReplyErr("bad_base64"); }

        var envelope = _vault.SealBytesWithDek(label, raw);
        return JsonReplyOk(new
        {
            envelope_b64 = Convert.ToBase64String(envelope),
            size = envelope.Length,
            label = label,
        });
    }

    private string HandleUnsealBytes(JsonElement root)
    {
        if (!root.TryGetProperty("envelope_b64", out var b64El))
            return JsonReplyErr("envelope_b64_required");
        byte[] envelope;
        try { envelope = Convert.FromBase64String(b64El.GetString() ?? ""); }
        catch { return JsonReplyErr("bad_base64"); }

        var ext = _vault.UnsealBytesWithDek(envelope);
        if (ext == null)
            return JsonReplyErr("not_envelope_or_wrong_dek");
        // Unlike unwrap, this reply returns the unsealed content itself as base64.
        return JsonReplyOk(new
        {
            name = ext.Name,
            bytes_b64 = Convert.ToBase64String(ext.Bytes),
            size = ext.Bytes.Length,
        });
    }

    // ---- Transport: 4-byte LE length prefix + UTF-8 JSON body ----

    private static string? ReadMessage(Stream s)
    {
        var lenBuf = new byte[4];
        int got = 0;
        // Pipe reads can return fewer bytes than asked for, so this loops until all four length
        // bytes arrive; a zero read means the client closed.
        while (got < 4)
        {
            int n = s.Read(lenBuf, got, 4 - got);
            if (n <= 0) return null;
            got += n;
        }
        // Assembles the length little-endian; bytes 2C 01 00 00 give 0x012C = 300.
        int len = lenBuf[0] | (lenBuf[1] << 8) | (lenBuf[2] << 16) | (lenBuf[3] << 24);
        // Zero, negative (top bit of the last byte set) or over 256 MiB returns null, which ends
        // the connection in HandleClient.
        if (len <= 0 || len > 256 * 1024 * 1024) return null; // sanity

        var body = new byte[len];
        int read = 0;
        // Loops the same way over the body; a short stream returns null rather than a partial
        // message.
        while (read < len)
        {
            int n = s.Read(body, read, len - read);
            if (n <= 0) return null;
            read += n;
        }
        return Encoding.UTF8.GetString(body);
    }

    private static void WriteMessage(Stream s, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        Span<byte> header = stackalloc byte[4];
        // Writes the length low byte first, mirroring ReadMessage.
        header[0] = (byte)(bytes.Length & 0xFF);
        header[1] = (byte)((bytes.Length >> 8) & 0xFF);
        header[2] = (byte)((bytes.Length >> 16) & 0xFF);
        header[3] = (byte)((bytes.Length >> 24) & 0xFF);
        s.Write(header);
        s.Write(bytes, 0, bytes.Length);
        // Flushes so the client has the whole reply before the server blocks on the next read.
        s.Flush();
    }

    /// <summary>
    /// Serializes to {"ok":true,"payload":{...}}, with property names kept exactly as declared.
    /// </summary>
    private static string JsonReplyOk(object payload)
        => JsonSerializer.Serialize(new { ok = true, payload });
    private static string JsonReplyErr(string message)
        => JsonSerializer.Serialize(new { ok = false, error = message });

    /// <summary>
    /// Only cancels the listener and client loops; the vault and file system passed in are not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        try { _cts.Dispose(); } catch { }
    }
}
