/*
 * Shows a modal notice that a container is locked after repeated failed attempts, with its label
 * (or a generic name when the label is blank) and the lockout end time; OK closes it with a true
 * dialog result.
 */
using System.Globalization;
using System.Windows;

namespace DraneNix.UI.User.Dialogs;

public partial class BruteforceLockoutWindow : Window
{
    public BruteforceLockoutWindow(string label, string lockoutUntilIso)
    {
        InitializeComponent();
        LabelRun.Text = string.IsNullOrWhiteSpace(label) ? "Encrypted container" : label;
        Title = $"Container locked — {LabelRun.Text}";
        // A timestamp with no offset is read as UTC, then converted to local time and shown in the
        // current culture's short date and time pattern.
        if (!string.IsNullOrEmpty(lockoutUntilIso) &&
            DateTimeOffset.TryParse(lockoutUntilIso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var until))
        {
            UntilRun.Text = until.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        }
        else
        {
            // Lockout couldn't be parsed — fall back to a generic message.
            UntilRun.Text = "(unknown)";
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
