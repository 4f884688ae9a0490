/*
 * Shows the user's containers in a grid and lets them mount, unmount or request recovery of one
 * row. ReloadAsync fills the shared Rows collection from the backend container list. If that gives
 * no list, it reads a JSON cache file instead. Each reload bumps a generation counter so that an
 * overtaken backend call adds nothing. Row buttons carry the container id in their Tag, and every
 * handler records a RowAction before acting. Mount launches a PowerShell script that is given the
 * backend URL and token; Unmount and Recovery post through a fresh HttpClient. All feedback goes
 * to one status line, and each message replaces the last.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DraneNix.UI.User.Dialogs
{
    /// <summary>
    /// Self-Service Portal — the user-facing window for container lifecycle
    /// (mount / unmount / recovery).
    ///
    /// Loads the list of containers from the backend when it is configured and
    /// reachable; otherwise falls back to the local cache at the given path.
    /// Each row has Mount / Unmount / Recovery buttons: Mount launches the
    /// PowerShell script orchestrate-mount.ps1, Unmount posts to the backend,
    /// and Recovery asks for a reason and opens a recovery request.
    /// </summary>
    public partial class SelfServicePortalWindow : Window
    {
        /// <summary>
        /// Set as the grid's ItemsSource in the constructor, so every Clear and Add in ReloadAsync
        /// shows in the grid at once.
        /// </summary>
        public ObservableCollection<ContainerRow> Rows { get; } = new ObservableCollection<ContainerRow>();
        /// <summary>
        /// Each click handler appends here once it has a usable row id and before any other check,
        /// so aborted attempts are recorded too; nothing in this window reads it back.
        /// </summary>
        public List<RowAction> Actions { get; } = new List<RowAction>();

        private readonly string _cachePath;
        /// <summary>
        /// An empty backend URL or token makes CreateBackend return null, which leaves a cache-only
        /// view and makes Mount, Unmount and Recovery refuse to act.
        /// </summary>
        private readonly string _backendUrl;
        private readonly string _authToken;
        /// <summary>
        /// Counts reloads, so one that a newer reload overtook while it awaited the backend adds
        /// nothing to the grid.
        /// </summary>
        private int _reloadGeneration;

        public SelfServicePortalWindow(string cachePath, string backendUrl, string authToken)
        {
            InitializeComponent();
            _cachePath = cachePath;
            _backendUrl = backendUrl;
            _authToken = authToken;

            Grid.ItemsSource = Rows;
            // The first load runs once the window is loaded, so StatusText and the grid exist
            // before any SetStatus call.
            Loaded += async (_, _) => await ReloadAsync();
        }

        // --- Backend + cache load -----------------------------------------

        private HttpClient? CreateBackend()
        {
            // Callers treat null as "backend not configured"; each call builds a new client that
            // the caller disposes with a using declaration.
            if (string.IsNullOrEmpty(_backendUrl) || string.IsNullOrEmpty(_authToken))
                return null;
            return new HttpClient
            {
                BaseAddress = new Uri(_backendUrl.TrimEnd('/') + "/"),
                DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Token", _authToken) },
            };
        }

        /// <summary>
        /// Tries the backend first and returns as soon as it has added rows; otherwise it falls
        /// through to the cache file, and if neither yields rows the grid stays empty.
        /// </summary>
        private async Task ReloadAsync()
        {
            // Any later reload increments the counter, so comparing after the await reveals
            // staleness; e.g. two quick Refresh clicks get 1 and 2, and when call 1's GET returns,
            // 1 != 2 so it adds nothing.
            var generation = ++_reloadGeneration;
            // Cleared before the await, so the grid is empty while the request is in flight.
            Rows.Clear();

            try
            {
                using var http = CreateBackend();
                if (http != null)
                {
                    var resp = await http.GetFromJsonAsync<ContainerListResponse>(
                        "appmanagement/workspaces/containers/");
                    if (generation != _reloadGeneration) return;
                    // A null response or a missing "items" array falls through to the cache
                    // without setting a status.
                    if (resp?.Items != null)
                    {
                        foreach (var c in resp.Items)
                        {
                            Rows.Add(new ContainerRow
                            {
                                Id = c.Id,
                                Label = c.Label ?? "",
                                Workspace = c.WorkspaceName ?? "",
                                State = c.State ?? "",
                                TpmBound = c.TpmBound ? "yes" : "no",
                                LastMount = c.LastMountedAt ?? "",
                            });
                        }
                        SetStatus($"Loaded {Rows.Count} container(s) from backend.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // A stale call's error would otherwise overwrite the status of the newer reload; a
                // current failure sets its message and still goes on to the cache, whose own
                // message replaces it on success.
                if (generation != _reloadGeneration) return;
                SetStatus("Backend unreachable: " + ex.Message);
            }

            // Fallback: agent-cached state (so the SSP works offline).
            if (!string.IsNullOrEmpty(_cachePath) && File.Exists(_cachePath))
            {
                try
                {
                    var json = File.ReadAllText(_cachePath);
                    // The cache uses ContainerRow's own property names (Id, Label, TpmBound as a
                    // string, …), not the backend's snake_case names; a literal "null" document
                    // adds nothing and sets no status.
                    var rows = JsonSerializer.Deserialize<List<ContainerRow>>(json);
                    if (rows != null)
                    {
                        foreach (var r in rows) Rows.Add(r);
                        SetStatus($"Loaded {Rows.Count} container(s) from local cache.");
                        return;
                    }
                }
                catch (Exception ex) { SetStatus("Local cache unreadable: " + ex.Message); }
            }
        }

        // --- Action handlers ----------------------------------------------

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Actions.Add(new RowAction("refresh"));
            await ReloadAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Accepts a boxed int Tag, or any Tag whose text parses as an int, so "42" gives 42; a
        /// null, missing or non-numeric Tag gives null and the calling handler silently returns.
        /// </summary>
        private static int? RowIdFromSender(object sender)
        {
            if (sender is FrameworkElement fe && fe.Tag is int id) return id;
            if (sender is FrameworkElement fe2 && fe2.Tag != null && int.TryParse(fe2.Tag.ToString(), out var parsed))
                return parsed;
            return null;
        }

        /// <summary>
        /// The steps run in order: row id, record action, find script, check backend settings; the
        /// script is only started, not awaited, so success here means "launched".
        /// </summary>
        private void MountRow_Click(object sender, RoutedEventArgs e)
        {
            var id = RowIdFromSender(sender);
            if (id == null) return;

            Actions.Add(new RowAction("mount", id));

            // Locate orchestrate-mount.ps1 and launch it.
            var scriptPath = LocateOrchestrateMountScript();
            if (scriptPath == null)
            {
                SetStatus("orchestrate-mount.ps1 not found under Program Files; mount aborted.");
                return;
            }

            if (string.IsNullOrEmpty(_backendUrl) || string.IsNullOrEmpty(_authToken))
            {
                SetStatus("Mount requires backend URL + token; relaunch SSP with --backend-url / --auth-token.");
                return;
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // Each ArgumentList entry is passed as its own argument with quoting handled by
                // .NET, so a script path under a Program Files folder with spaces stays a single
                // argument.
                psi.ArgumentList.Add("-NoProfile");
                psi.ArgumentList.Add("-ExecutionPolicy");
                psi.ArgumentList.Add("Bypass");
                psi.ArgumentList.Add("-File");
                psi.ArgumentList.Add(scriptPath);
                psi.ArgumentList.Add("-ContainerId");
                psi.ArgumentList.Add(id.Value.ToString());
                psi.ArgumentList.Add("-BackendUrl");
                psi.ArgumentList.Add(_backendUrl);
                psi.ArgumentList.Add("-AuthToken");
                psi.ArgumentList.Add(_authToken);
                // Disposing only releases this process handle; the script keeps running and its
                // exit code is never observed here.
                Process.Start(psi)?.Dispose();
                SetStatus($"Mount script launched for container #{id.Value}. See agent logs for progress.");
            }
            catch (Exception ex)
            {
                SetStatus("Failed to launch orchestrate-mount.ps1: " + ex.Message);
            }
        }

        private async void UnmountRow_Click(object sender, RoutedEventArgs e)
        {
            var id = RowIdFromSender(sender);
            if (id == null) return;
            Actions.Add(new RowAction("unmount", id));

            using var http = CreateBackend();
            if (http == null) { SetStatus("Backend not configured; cannot unmount."); return; }

            try
            {
                // The endpoint takes an empty JSON object as its body; the container id travels
                // only in the URL.
                var resp = await http.PostAsync(
                    $"appmanagement/workspaces/containers/{id.Value}/unmount/",
                    new StringContent("{}", Encoding.UTF8, "application/json"));
                // A failure shows the numeric status and the raw response body, and does not
                // reload.
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    SetStatus($"Unmount failed ({(int)resp.StatusCode}): {body}");
                    return;
                }
                SetStatus($"Unmount dispatched for container #{id.Value}.");
                // The reload's own status message replaces the "dispatched" one as soon as it
                // finishes.
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                SetStatus("Unmount POST error: " + ex.Message);
            }
        }

        private async void RecoverRow_Click(object sender, RoutedEventArgs e)
        {
            var id = RowIdFromSender(sender);
            if (id == null) return;
            Actions.Add(new RowAction("recover", id));

            using var http = CreateBackend();
            // The backend check comes before the prompt, so the user is not asked for a reason
            // that could not be sent.
            if (http == null)
            {
                SetStatus("Backend not configured; cannot initiate recovery.");
                return;
            }

            // Reason prompt — Recovery posts a RecoveryRequest that officers review.
            var prompt = new RecoveryReasonPrompt();
            // Only Submit sets DialogResult to true; Cancel, Escape or closing the window returns
            // false or null and ends the handler quietly.
            if (prompt.ShowDialog() != true) return;
            var reason = prompt.ReasonText;
            if (string.IsNullOrWhiteSpace(reason))
            {
                SetStatus("Recovery reason was empty; aborted.");
                return;
            }

            try
            {
                // Anonymous property names are serialized as written, e.g.
                // {"container_id":7,"reason":"lost key"}.
                var body = JsonSerializer.Serialize(new { container_id = id.Value, reason = reason });
                var resp = await http.PostAsync("appmanagement/recovery-requests/",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                // The body is read before the status check so that a failure can show the server's
                // text; a success triggers no reload.
                var txt = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    SetStatus($"Recovery POST failed ({(int)resp.StatusCode}): {txt}");
                    return;
                }
                SetStatus($"Recovery request opened for container #{id.Value}; wait for officer approvals.");
            }
            catch (Exception ex)
            {
                SetStatus("Recovery POST error: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks three roots times three folders in order and returns the first existing file, so
        /// ProgramFiles(x86)\DraneNix Agent wins over ProgramFiles\DraneNix; unset variables are
        /// skipped.
        /// </summary>
        private static string? LocateOrchestrateMountScript()
        {
            var roots = new[]
            {
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("ProgramData"),
            };
            var folders = new[] { "DraneNix Agent", "DraneNix", @"DraneNix\scripts" };
            foreach (var root in roots)
            {
                if (string.IsNullOrEmpty(root)) continue;
                foreach (var folder in folders)
                {
                    var candidate = Path.Combine(root, folder, "orchestrate-mount.ps1");
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        private void SetStatus(string msg) => StatusText.Text = msg;

        /// <summary>
        /// ContainerId is null for "refresh" and holds the row id for "mount", "unmount" and
        /// "recover".
        /// </summary>
        public sealed record RowAction(string Verb, int? ContainerId = null);

        // --- Backend DTOs (mirror agent's expectations) -------------------

        public sealed class ContainerRow
        {
            /// <summary>
            /// Serves both as the grid row and as the cache file format; ReloadAsync maps backend
            /// nulls to "".
            /// </summary>
            public int Id { get; set; }
            public string Label { get; set; } = "";
            public string Workspace { get; set; } = "";
            public string State { get; set; } = "";
            /// <summary>
            /// Text rather than bool: the backend's bool is rendered as "yes" or "no" for display.
            /// </summary>
            public string TpmBound { get; set; } = "";
            public string LastMount { get; set; } = "";
        }

        private sealed class ContainerListResponse
        {
            /// <summary>
            /// Not read by this window; only Items decides whether the backend result is used.
            /// </summary>
            [JsonPropertyName("count")] public int Count { get; set; }
            [JsonPropertyName("items")] public List<ContainerItem>? Items { get; set; }
        }

        private sealed class ContainerItem
        {
            [JsonPropertyName("id")] public int Id { get; set; }
            [JsonPropertyName("label")] public string? Label { get; set; }
            [JsonPropertyName("workspace_name")] public string? WorkspaceName { get; set; }
            [JsonPropertyName("state")] public string? State { get; set; }
            [JsonPropertyName("last_mounted_at")] public string? LastMountedAt { get; set; }
            [JsonPropertyName("tpm_bound")] public bool TpmBound { get; set; }
            [JsonPropertyName("password_owner")] public string? PasswordOwner { get; set; }
        }
    }

    /// <summary>
    /// Tiny in-line dialog asking the user for the reason they're initiating
    /// a recovery request. Created on every Recovery button click.
    /// </summary>
    internal sealed class RecoveryReasonPrompt : Window
    {
        /// <summary>
        /// Set only by Submit, so it stays "" after a cancel; the caller still rejects
        /// whitespace-only text.
        /// </summary>
        public string ReasonText { get; private set; } = "";
        private readonly TextBox _box;

        public RecoveryReasonPrompt()
        {
            Title = "Recovery — reason";
            Width = 480;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(new TextBlock
            {
                Text = "Why do you need to recover this container?",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8),
            });
            _box = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 60,
                Margin = new Thickness(0, 0, 0, 8),
            };
            sp.Children.Add(_box);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // With AcceptsReturn on the text box, Enter typed there inserts a newline instead of
            // triggering this default button.
            var submit = new Button { Content = "Submit", IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            // IsCancel lets Escape or this button close the dialog with a false result, without
            // any click handler.
            var cancel = new Button { Content = "Cancel", IsCancel = true };
            submit.Click += (_, _) => { ReasonText = _box.Text ?? ""; DialogResult = true; Close(); };
            btnRow.Children.Add(submit);
            btnRow.Children.Add(cancel);
            sp.Children.Add(btnRow);

            Content = sp;
        }
    }
}
