/*
 * Shows one WPF dialog chosen by the --dialog option, then writes a single-line JSON reply to
 * standard output describing the outcome. Main parses the arguments into a case-insensitive map,
 * creates and initializes App, and dispatches to a Run method. Each Run method reads its options
 * with fallbacks, shows a window, and reports through EmitSuccess or EmitCancel, while an
 * exception in any of them becomes an error reply. The exit code mirrors the reply: 0 for success,
 * 2 for cancel, 64 for a missing or unknown dialog, and 1 for an exception.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraneNix.UI.User.Dialogs;

namespace DraneNix.UI.User;

public static class Program
{
    /// <summary>
    /// Null properties are left out of the JSON, so a cancel or error reply has no "data" key and a
    /// success reply has no "reason" key, e.g.
    /// {"ok":false,"dialog":"password-prompt","reason":"user-cancelled"}. Snake-case naming only
    /// applies to properties without an explicit JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// WPF windows need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var argMap = ParseArgs(args);
        // The check runs before App is created, so a bad invocation never starts the UI.
        if (!argMap.TryGetValue("dialog", out var dialog) || string.IsNullOrWhiteSpace(dialog))
        {
            EmitError("(none)", "missing required --dialog argument.");
            return 64;
        }

        var app = new App();
        app.InitializeComponent();
        try
        {
            return dialog switch
            {
                "password-prompt"        => RunPasswordPrompt        (app, argMap),
                "recovery-key-display"   => RunRecoveryKeyDisplay    (app, argMap),
                "idle-lock-notice"       => RunIdleLockNotice        (app, argMap),
                "bruteforce-lockout"     => RunBruteforceLockout     (app, argMap),
                "watermark-overlay"      => RunWatermarkOverlay      (app, argMap),
                "windows-hello-prompt"   => RunWindowsHelloPrompt    (app, argMap),
                "self-service-portal"    => RunSelfServicePortal     (app, argMap),
                _ => UnknownDialog(dialog),
            };
        }
        catch (Exception ex)
        {
            // Unknown dialog names are handled by the switch's default arm rather than here; this
            // catch only covers failures inside a Run method.
            EmitError(dialog, ex.Message);
            return 1;
        }
        finally
        {
            // A failing shutdown is swallowed so it cannot replace the exit code already being
            // returned.
            try { app.Shutdown(); } catch { /* ignore */ }
        }
    }

    private static int RunPasswordPrompt(App app, IDictionary<string, string> args)
    {
        // The label falls back through "label", then "workspace-name", then a fixed text.
        var label = GetOpt(args, "label") ?? GetOpt(args, "workspace-name") ?? "Encrypted container";
        var containerId = GetOpt(args, "container-id") ?? "";
        // A missing or non-numeric value such as "abc" gives the default of 8.
        var minLen = ParseInt(GetOpt(args, "min-length"), 8);

        var dialog = new PasswordPromptWindow(label, containerId, minLen);
        // ShowDialog returns a nullable bool, and both false and null count as a cancel.
        if (dialog.ShowDialog() != true)
        {
            EmitCancel("password-prompt", "user-cancelled");
            return 2;
        }

        // The reply carries the entered password itself in the JSON on standard output; a null
        // password is written as an empty string.
        EmitSuccess("password-prompt", new PasswordPromptResult(
            ContainerId: containerId,
            Password: dialog.EnteredPassword ?? "",
            EntropyBits: dialog.EstimatedEntropyBits,
            UserConfirmedTpm: dialog.UserConfirmedTpmBinding));
        return 0;
    }

    private static int RunRecoveryKeyDisplay(App app, IDictionary<string, string> args)
    {
        var recoveryKeyB64 = GetOpt(args, "recovery-key-b64") ?? "";
        var label = GetOpt(args, "container-label") ?? "Encrypted container";
        var fingerprint = GetOpt(args, "recovery-key-fingerprint-hex") ?? "";

        var dialog = new RecoveryKeyDisplayWindow(label, recoveryKeyB64, fingerprint);
        if (dialog.ShowDialog() != true)
        {
            EmitCancel("recovery-key-display", "user-closed-without-confirmation");
            return 2;
        }
        EmitSuccess("recovery-key-display", new RecoveryKeyDisplayResult(
            ContainerLabel: label,
            UserConfirmedSaved: dialog.UserConfirmedSaved));
        return 0;
    }

    private static int RunIdleLockNotice(App app, IDictionary<string, string> args)
    {
        var label = GetOpt(args, "container-label") ?? "Encrypted container";
        var idleMinutes = ParseInt(GetOpt(args, "idle-minutes"), 15);
        var dialog = new IdleLockNoticeWindow(label, idleMinutes);
        // The dialog's result is ignored, so acknowledgement is reported as true however the
        // window was closed.
        dialog.ShowDialog();
        EmitSuccess("idle-lock-notice", new IdleLockNoticeResult(label, UserAcknowledged: true));
        return 0;
    }

    private static int RunBruteforceLockout(App app, IDictionary<string, string> args)
    {
        var label = GetOpt(args, "container-label") ?? "Encrypted container";
        // The lockout time is passed through unparsed and echoed back as lockout_until_iso.
        var until = GetOpt(args, "lockout-until") ?? "";
        var dialog = new BruteforceLockoutWindow(label, until);
        dialog.ShowDialog();
        EmitSuccess("bruteforce-lockout", new BruteforceLockoutResult(label, until, UserAcknowledged: true));
        return 0;
    }

    private static int RunWatermarkOverlay(App app, IDictionary<string, string> args)
    {
        // The default template holds {{user}}, {{timestamp}} and {{label}} placeholders for the
        // window to fill.
        var template = GetOpt(args, "template") ?? "{{user}} · {{timestamp}} · {{label}}";
        var user = GetOpt(args, "user") ?? System.Environment.UserName;
        var label = GetOpt(args, "label") ?? "Encrypted container";
        var workspace = GetOpt(args, "workspace") ?? "";
        // With no value or an unparsable one, autoClose is 0.
        var autoClose = ParseInt(GetOpt(args, "auto-close-seconds"), 0);

        // Overlay runs as a non-modal floating window.
        var dialog = new WatermarkOverlayWindow(template, user, label, workspace, autoClose);
        // Show returns at once without its own message loop, so the loop below has to keep the
        // dispatcher running.
        dialog.Show();

        // Block until the window closes.
        while (dialog.IsVisible)
        {
            // Invoking a no-op at Background priority from the dispatcher's own thread waits until
            // queued higher-priority work has run, which lets the window render and process its
            // close. Polling then repeats every 100 ms until it is hidden.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => { /* keep dispatcher alive */ }));
            Thread.Sleep(100);
        }
        // Closed is reported as true because the loop only exits once the window is no longer
        // visible.
        EmitSuccess("watermark-overlay", new WatermarkResult(user, label, workspace, Closed: true));
        return 0;
    }

    private static int RunWindowsHelloPrompt(App app, IDictionary<string, string> args)
    {
        var label = GetOpt(args, "container-label") ?? "Encrypted container";
        var dialog = new WindowsHelloPromptWindow(label);
        if (dialog.ShowDialog() != true)
        {
            EmitCancel("windows-hello-prompt", "user-cancelled");
            return 2;
        }
        EmitSuccess("windows-hello-prompt", new WindowsHelloResult(
            ContainerLabel: label,
            VerifiedByHello: dialog.VerifiedByHello,
            ManualConfirm: dialog.ManualConfirm,
            VerifierStatus: dialog.VerifierStatus));
        return 0;
    }

    private static int RunSelfServicePortal(App app, IDictionary<string, string> args)
    {
        // Any of these options may be null when absent; they are passed to the window unchanged.
        var cachePath = GetOpt(args, "cache-path");
        var backendUrl = GetOpt(args, "backend-url");
        var authToken = GetOpt(args, "auth-token");
        var dialog = new SelfServicePortalWindow(cachePath, backendUrl, authToken);
        // The exit code is 0 however the portal closed, and only a true result sets
        // ClosedNormally.
        var result = dialog.ShowDialog();
        EmitSuccess("self-service-portal", new SelfServicePortalResult(
            ContainerCount: dialog.Rows.Count,
            ActionsTaken: dialog.Actions.Count,
            ClosedNormally: result == true));
        return 0;
    }

    private static int UnknownDialog(string dialog)
    {
        // The reply names the unrecognized value both as its dialog and inside the message.
        EmitError(dialog, $"unknown --dialog '{dialog}'.");
        return 64;
    }

    // -----------------------------------------------------------
    // CLI scaffolding
    // -----------------------------------------------------------

    private static IDictionary<string, string> ParseArgs(string[] args)
    {
        // Keys are case-insensitive, so "--Dialog" and "--dialog" are the same option. Tokens
        // without a leading "--" that are not taken as a value are ignored.
        var outDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a.StartsWith("--", StringComparison.Ordinal))
            {
                string key, val;
                var eq = a.IndexOf('=');
                // The "--key=value" form splits at the first '=', e.g. "--min-length=12" gives key
                // "min-length" and value "12".
                if (eq > 0)
                {
                    key = a[2..eq];
                    val = a[(eq + 1)..];
                }
                else
                {
                    key = a[2..];
                    // In the "--key value" form, the next token becomes the value unless it starts
                    // with "--". For example, "--label Work" consumes "Work".
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    {
                        val = args[++i];
                    }
                    else
                    {
                        // A bare flag is stored with a null value, so GetOpt returns null and the
                        // caller's fallback applies.
                        val = null!;
                    }
                }
                // When a key repeats, the later occurrence overwrites the earlier one.
                outDict[key] = val;
            }
        }
        return outDict;
    }

    private static string? GetOpt(IDictionary<string, string> args, string key)
        => args.TryGetValue(key, out var v) ? v : null;

    private static int ParseInt(string? s, int defaultValue)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : defaultValue;

    /// <summary>
    /// Each Emit method writes exactly one line, so a caller reading standard output gets one JSON
    /// object per run.
    /// </summary>
    public static void EmitSuccess(string dialog, object? data = null)
    {
        var reply = new Reply(Ok: true, Dialog: dialog, Reason: null, Data: data);
        Console.Out.WriteLine(JsonSerializer.Serialize(reply, _opts));
    }

    /// <summary>
    /// EmitCancel and EmitError produce the same shape; the only difference is what the reason text
    /// describes.
    /// </summary>
    public static void EmitCancel(string dialog, string reason)
    {
        var reply = new Reply(Ok: false, Dialog: dialog, Reason: reason, Data: null);
        Console.Out.WriteLine(JsonSerializer.Serialize(reply, _opts));
    }

    public static void EmitError(string dialog, string error)
    {
        var reply = new Reply(Ok: false, Dialog: dialog, Reason: error, Data: null);
        Console.Out.WriteLine(JsonSerializer.Serialize(reply, _opts));
    }

    /// <summary>
    /// The common reply envelope, where Data holds one of the result records below on success.
    /// </summary>
    public sealed record Reply(
        [property: JsonPropertyName("ok")]     bool Ok,
        [property: JsonPropertyName("dialog")] string Dialog,
        [property: JsonPropertyName("reason")] string? Reason,
        [property: JsonPropertyName("data")]   object? Data);

    /// <summary>
    /// Entropy is a double; its value comes from the password window's estimate.
    /// </summary>
    public sealed record PasswordPromptResult(
        [property: JsonPropertyName("container_id")]      string ContainerId,
        [property: JsonPropertyName("password")]          string Password,
        [property: JsonPropertyName("entropy_bits")]      double EntropyBits,
        [property: JsonPropertyName("user_confirmed_tpm")] bool UserConfirmedTpm);

    public sealed record RecoveryKeyDisplayResult(
        [property: JsonPropertyName("container_label")]      string ContainerLabel,
        [property: JsonPropertyName("user_confirmed_saved")] bool UserConfirmedSaved);

    public sealed record IdleLockNoticeResult(
        [property: JsonPropertyName("container_label")]      string ContainerLabel,
        [property: JsonPropertyName("user_acknowledged")]    bool UserAcknowledged);

    public sealed record BruteforceLockoutResult(
        [property: JsonPropertyName("container_label")]      string ContainerLabel,
        [property: JsonPropertyName("lockout_until_iso")]    string LockoutUntilIso,
        [property: JsonPropertyName("user_acknowledged")]    bool UserAcknowledged);

    public sealed record WatermarkResult(
        [property: JsonPropertyName("user")]                 string User,
        [property: JsonPropertyName("container_label")]      string ContainerLabel,
        [property: JsonPropertyName("workspace")]            string Workspace,
        [property: JsonPropertyName("closed")]               bool Closed);

    public sealed record WindowsHelloResult(
        [property: JsonPropertyName("container_label")]      string ContainerLabel,
        [property: JsonPropertyName("verified_by_hello")]    bool VerifiedByHello,
        [property: JsonPropertyName("manual_confirm")]       bool ManualConfirm,
        [property: JsonPropertyName("verifier_status")]      string VerifierStatus);

    public sealed record SelfServicePortalResult(
        [property: JsonPropertyName("container_count")]      int ContainerCount,
        [property: JsonPropertyName("actions_taken")]        int ActionsTaken,
        [property: JsonPropertyName("closed_normally")]      bool ClosedNormally);
}
