using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using System.Threading;

namespace Ralriro.SecureContainer.Cli.Commands;

/// <summary>
/// Windows-only idle-watcher daemon. Polls user input idle time via
/// <c>GetLastInputInfo</c> and force-unmounts the specified drive after
/// N minutes of zero keyboard / mouse activity. Intended to be launched
/// by a scheduled task in the user logon session so the daemon has
/// access to the input-desktop APIs that <c>LocalSystem</c> lacks.
/// </summary>
public static class IdleWatcherCommand
{
    public const string Verb = "idle-watcher";

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>
    /// <para><paramref name="args"/> requires <c>--letter L</c> (target mount),
    /// optional <c>--idle-minutes N</c> (default 15, range 1..1440),
    /// optional <c>--poll-seconds S</c> (default 30, range 5..300),
    /// optional <c>--once</c> (single check).</para>
    /// <para>Loop semantics: emit one JSON event <c>started</c> on entry;
    /// then each poll either no-op (probe errors recorded under
    /// <c>probe_failed</c>) or, when idle ≥ threshold, fork an
    /// unmount child and emit <c>idle_lock_triggered</c>.</para>
    /// </summary>
    public static int Run(CliArgs args, bool json)
    {
        // This accepts both "G" and "G:". Every trailing colon is removed.
        string letter = args.Required("letter").TrimEnd(':');
        if (letter.Length != 1 || !char.IsLetter(letter[0]))
        {
            throw new CliUsageException($"--letter must be a drive letter (e.g. G:), got '{letter}'.");
        }
        int idleMinutes = args.OptionalInt("idle-minutes", 15);
        if (idleMinutes < 1 || idleMinutes > 1440)
        {
            throw new CliUsageException("--idle-minutes must be in 1..1440.");
        }
        int pollSeconds = args.OptionalInt("poll-seconds", 30);
        if (pollSeconds < 5 || pollSeconds > 300)
        {
            throw new CliUsageException("--poll-seconds must be in 5..300.");
        }
        bool once = args.Flag("once");

        // On a non-Windows host, "unsupported" is emitted in place of "started".
        if (!OperatingSystem.IsWindows())
        {
            EmitEvent(json, "unsupported", letter, idleMinutes, currentIdleSeconds: 0, "non-Windows host");
            // EX_CONFIG (78) — distinct from KeyNotFound / IO / crypto.
            return 78;
        }

        EmitEvent(json, "started", letter, idleMinutes, currentIdleSeconds: 0);

        // The 60L forces long arithmetic. For example, 15 minutes gives 900,000 ms and the maximum
        // of 1440 gives 86,400,000.
        long thresholdMs = idleMinutes * 60L * 1000L;
        while (true)
        {
            long idleMs = GetIdleMillis();
            if (idleMs < 0)
            {
                // The interpolated string is evaluated before EmitEvent runs, so the error code
                // still comes from GetLastInputInfo.
                EmitEvent(json, "probe_failed", letter, idleMinutes, currentIdleSeconds: 0, $"GetLastInputInfo error: {Marshal.GetLastWin32Error()}");
                // At most 300 s × 1000 = 300,000 ms, so the int product cannot overflow.
                Thread.Sleep(pollSeconds * 1000);
                continue;
            }
            if (idleMs >= thresholdMs)
            {
                // idleMs fits in a uint, so idle seconds stay at or below 4,294,967 and the int
                // cast cannot overflow.
                EmitEvent(json, "idle_lock_triggered", letter, idleMinutes, (int)(idleMs / 1000L), reason: null);
                int unmountExit = SpawnUnmount(letter);
                // This reports the same idle value as the trigger event rather than probing again.
                EmitEvent(json, unmountExit == 0 ? "idle_lock_completed" : "idle_lock_failed", letter, idleMinutes, (int)(idleMs / 1000L), unmountExit == 0 ? null : $"unmount exit={unmountExit}");
                // Stop after a successful lock; after a failed one keep
                // watching unless --once was given.
                if (unmountExit == 0 || once)
                {
                    return unmountExit;
                }
            }
            if (once)
            {
                return 0;
            }
            Thread.Sleep(pollSeconds * 1000);
        }
    }

    [SupportedOSPlatform("windows")]
    private static long GetIdleMillis()
    {
        if (!OperatingSystem.IsWindows())
        {
            return -1;
        }
        // cbSize must hold the struct size (8 bytes), or GetLastInputInfo fails.
        LASTINPUTINFO lii = new LASTINPUTINFO
        {
            cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>(),
        };
        if (!GetLastInputInfo(ref lii))
        {
            return -1;
        }
        // lii.dwTime is a 32-bit tick count, so compare it against the
        // low half of the current tick counter.
        unchecked
        {
            uint tickNow = (uint)(Environment.TickCount64 & 0xFFFFFFFFu);
            // The unchecked uint subtraction stays correct across the 32-bit tick wrap (about
            // every 49.7 days). For example, tickNow 5 and dwTime 0xFFFFFFF0 give 21 ms. The
            // result is never negative, so -1 can only mean failure.
            return tickNow - lii.dwTime;
        }
    }

    /// <summary>
    /// Spawns a child <c>SecureContainer.exe unmount --letter L:</c> and
    /// blocks up to 60s waiting for it to exit.
    /// </summary>
    private static int SpawnUnmount(string letter)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath ?? "SecureContainer.exe",
                Arguments = $"unmount --letter {letter}:",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null)
            {
                // No process was started, so this reports the same exit code as a spawn exception.
                return 1;
            }
            if (!p.WaitForExit(milliseconds: 60_000))
            {
                // Kill errors are ignored because the process may already have exited.
                try { p.Kill(); } catch { }
                return 124;     // GNU timeout convention
            }
            return p.ExitCode;
        }
        catch (Exception)
        {
            // Process spawn failed entirely.
            return 1;
        }
    }

    private static void EmitEvent(bool json, string @event, string letter, int idleMinutes, int currentIdleSeconds, string? reason = null)
    {
        if (json)
        {
            IdleEvent evt = new(@event, letter, idleMinutes, currentIdleSeconds, reason);
            Console.Out.WriteLine(JsonReply.Success(Verb, evt).Serialize());
            return;
        }
        // Only the reason-less text form shows the threshold.
        if (reason is null)
        {
            Console.Out.WriteLine($"idle-watcher [{letter}:] {@event} (idle={currentIdleSeconds}s, threshold={idleMinutes}min)");
        }
        else
        {
            Console.Out.WriteLine($"idle-watcher [{letter}:] {@event} (idle={currentIdleSeconds}s) — {reason}");
        }
    }

    /// <summary>
    /// These JSON property names are the wire format for JSON consumers.
    /// </summary>
    public sealed record IdleEvent(
        [property: JsonPropertyName("event")] string Event,
        [property: JsonPropertyName("letter")] string Letter,
        [property: JsonPropertyName("idle_minutes_threshold")] int IdleMinutesThreshold,
        [property: JsonPropertyName("current_idle_seconds")] int CurrentIdleSeconds,
        [property: JsonPropertyName("reason")] string? Reason);

    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
