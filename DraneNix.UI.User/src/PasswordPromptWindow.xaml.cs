/*
 * Collects a new container password typed twice, in either masked or plain-text boxes, and keeps
 * the two pairs in sync when the show toggle flips. Every edit recomputes a rough entropy
 * estimate, which drives the strength bar and label and decides whether OK is enabled. OK checks
 * the match again, then exposes the password, the entropy from the last update and the TPM-binding
 * checkbox state through read-only properties for the caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DraneNix.UI.User.Dialogs;

public partial class PasswordPromptWindow : Window
{
    private readonly int _minLength;
    /// <summary>
    /// Set while ShowToggle_Toggled copies text between the masked and visible boxes, so the change
    /// handlers skip their per-edit recompute.
    /// </summary>
    private bool _syncing;

    public string? EnteredPassword { get; private set; }
    public double EstimatedEntropyBits { get; private set; }
    public bool UserConfirmedTpmBinding { get; private set; }

    public PasswordPromptWindow(string label, string containerId, int minLength)
    {
        InitializeComponent();
        // Clamped so that a zero or negative minimum still requires at least one character.
        _minLength = Math.Max(1, minLength);
        LabelRun.Text = string.IsNullOrWhiteSpace(label) ? "Encrypted container" : label;
        Title = $"Set container password — {LabelRun.Text}";

        // Block paste in password fields — both masked (PasswordBox) and visible
        // (TextBox) variants, so the user actually types each password twice.
        Pw1.PreviewKeyDown += BlockPaste;
        Pw2.PreviewKeyDown += BlockPaste;
        Pw1Visible.PreviewKeyDown += BlockPaste;
        Pw2Visible.PreviewKeyDown += BlockPaste;
    }

    // Reject Ctrl+V in any password-entry field. Shift+Insert is the second
    // standard paste shortcut on Windows — also blocked.
    private static void BlockPaste(object sender, KeyEventArgs e)
    {
        // Modifiers are tested with a bit mask, so combinations with extra keys held, such as
        // Ctrl+Shift+V, are caught as well.
        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
        }
        if (e.Key == Key.Insert && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            e.Handled = true;
        }
    }

    private void ShowToggle_Toggled(object sender, RoutedEventArgs e)
    {
        var show = ShowToggle.IsChecked == true;
        _syncing = true;
        try
        {
            // Copies the current text into the pair about to become visible before swapping
            // visibility, so no typed characters are lost in either direction.
            if (show)
            {
                Pw1Visible.Text = Pw1.Password;
                Pw2Visible.Text = Pw2.Password;
                Pw1.Visibility = Visibility.Collapsed;
                Pw2.Visibility = Visibility.Collapsed;
                Pw1Visible.Visibility = Visibility.Visible;
                Pw2Visible.Visibility = Visibility.Visible;
                ShowToggleIcon.Text = "\U0001F648"; // 🙈
            }
            else
            {
                Pw1.Password = Pw1Visible.Text;
                Pw2.Password = Pw2Visible.Text;
                Pw1Visible.Visibility = Visibility.Collapsed;
                Pw2Visible.Visibility = Visibility.Collapsed;
                Pw1.Visibility = Visibility.Visible;
                Pw2.Visibility = Visibility.Visible;
                ShowToggleIcon.Text = "\U0001F441"; // 👁
            }
        }
        finally
        {
            _syncing = false;
        }
        // Runs once after syncing, because the change handlers were suppressed during the copy.
        UpdateStrengthAndOk();
    }

    private void VisibleText_Changed(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        UpdateStrengthAndOk();
    }

    private void Pw_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        UpdateStrengthAndOk();
    }

    private void UpdateStrengthAndOk()
    {
        // Reads whichever pair is currently shown, because the hidden pair is only refreshed at
        // toggle time.
        var pwText = ShowToggle.IsChecked == true ? Pw1Visible.Text : Pw1.Password;
        var confirmText = ShowToggle.IsChecked == true ? Pw2Visible.Text : Pw2.Password;
        var match = string.Equals(pwText, confirmText, StringComparison.Ordinal);

        var entropy = EstimateEntropyBits(pwText);
        EstimatedEntropyBits = entropy;
        StrengthBar.Value = Math.Clamp(entropy, 0, 100);
        StrengthLabel.Text = entropy switch
        {
            < 28 => "very weak",
            < 50 => "weak",
            < 75 => "ok",
            < 100 => "strong",
            _ => "excellent",
        };

        // Example: "abcdef" scores 6 × log2(26) ≈ 28.2 bits and passes the floor, while "abcde"
        // scores about 23.5 and keeps OK disabled even when both boxes match.
        OkBtn.IsEnabled = match
                          && pwText.Length >= _minLength
                          && entropy >= 28; // hard floor
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var pw = ShowToggle.IsChecked == true ? Pw1Visible.Text : Pw1.Password;
        var confirm = ShowToggle.IsChecked == true ? Pw2Visible.Text : Pw2.Password;
        // Checks the match again on click, even though OK is only enabled for matching input.
        if (pw != confirm)
        {
            MessageBox.Show(this, "Passwords do not match.", "Mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        EnteredPassword = pw;
        UserConfirmedTpmBinding = ConfirmTpmBox.IsChecked == true;
        DialogResult = true;
        Close();
    }

    // Cheap heuristic: log2(charset^length) for the character categories present.
    // Not a real strength meter; we only use this to nudge users away from "a" or "123".
    private static double EstimateEntropyBits(string pw)
    {
        if (string.IsNullOrEmpty(pw)) return 0;
        bool lower = false, upper = false, digit = false, other = false;
        foreach (var ch in pw)
        {
            // char.IsLower, IsUpper and IsDigit go by Unicode categories, so non-ASCII letters
            // count toward the letter sets, while spaces and punctuation fall into the other set.
            if (char.IsLower(ch)) lower = true;
            else if (char.IsUpper(ch)) upper = true;
            else if (char.IsDigit(ch)) digit = true;
            else other = true;
        }
        // Each category present adds its size to the assumed alphabet; for example, "Abc12345" has
        // lower, upper and digits, giving 8 × log2(62) ≈ 47.6 bits, which is rated weak.
        int charset = (lower ? 26 : 0) + (upper ? 26 : 0) + (digit ? 10 : 0) + (other ? 32 : 0);
        if (charset == 0) return 0;
        return pw.Length * Math.Log2(charset);
    }
}
