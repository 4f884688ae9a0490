/*
 * Shows a line of watermark text at the top centre of the primary screen's work area, filled from
 * a template with user, time, label and workspace. The constructor stores the values with
 * defaults, renders once, and starts a ten-second timer that re-renders so the minute stamp stays
 * current. An optional second timer closes the window, and both timers are stopped on Closed.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace DraneNix.UI.User.Dialogs
{
    /// <summary>
    /// Watermark overlay window placed at the top of the primary screen.
    /// The format string supports the placeholders {{user}}, {{timestamp}},
    /// {{label}} and {{workspace}}.
    /// </summary>
    public partial class WatermarkOverlayWindow : Window
    {
        private readonly DispatcherTimer _refreshTimer;
        private readonly DispatcherTimer? _autoCloseTimer;
        private readonly string _template;
        private readonly string _user;
        private readonly string _label;
        private readonly string _workspace;

        public WatermarkOverlayWindow(
            string template,
            string user,
            string label,
            string workspace,
            int autoCloseSeconds = 0)
        {
            InitializeComponent();
            _template = string.IsNullOrEmpty(template)
                ? "{{user}} · {{timestamp}} · {{label}}"
                : template;
            // An empty or null user falls back to the Windows account name of the current process.
            _user = string.IsNullOrEmpty(user) ? Environment.UserName : user;
            _label = label ?? "";
            _workspace = workspace ?? "";

            Loaded += OnLoaded;

            // Refresh the timestamp every 10 seconds.
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10),
            };
            _refreshTimer.Tick += (_, _) => RenderText();
            _refreshTimer.Start();

            // Zero or a negative value leaves the overlay open until something else closes it.
            if (autoCloseSeconds > 0)
            {
                _autoCloseTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(autoCloseSeconds),
                };
                _autoCloseTimer.Tick += (_, _) => Close();
                _autoCloseTimer.Start();
            }

            Closed += (_, _) =>
            {
                _refreshTimer.Stop();
                _autoCloseTimer?.Stop();
            };

            RenderText();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Place at top-center of the primary screen.
            var wa = SystemParameters.WorkArea;
            // Centres using the window's set Width; e.g. a 1920-wide work area at left 0 and Width
            // 600 gives Left 660.
            Left = wa.Left + (wa.Width - Width) / 2;
            Top = wa.Top + 12;
        }

        private void RenderText()
        {
            // The stamp has minute precision, so the ten-second refresh shows a new minute at most
            // about ten seconds late.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            // Replacements run in this order, so an inserted value that itself contains a later
            // placeholder, such as "{{label}}" inside the user name, is replaced too; unknown
            // placeholders stay as literal text.
            WmText.Text = _template
                .Replace("{{user}}", _user)
                .Replace("{{timestamp}}", stamp)
                .Replace("{{label}}", _label)
                .Replace("{{workspace}}", _workspace);
        }
    }
}
