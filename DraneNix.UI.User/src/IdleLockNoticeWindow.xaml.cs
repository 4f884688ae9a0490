/*
 * Shows a modal notice that a container was locked after the given number of idle minutes, using a
 * generic name for a blank label; OK closes it with a true dialog result.
 */
using System.Windows;

namespace DraneNix.UI.User.Dialogs;

public partial class IdleLockNoticeWindow : Window
{
    public IdleLockNoticeWindow(string label, int idleMinutes)
    {
        InitializeComponent();
        LabelRun.Text = string.IsNullOrWhiteSpace(label) ? "Encrypted container" : label;
        MinutesRun.Text = idleMinutes.ToString();
        Title = $"Container locked — {LabelRun.Text}";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
