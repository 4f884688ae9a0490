/*
 * Shows a modal prompt that asks Windows Hello to confirm unlocking a labelled container and
 * reports the outcome through three read-only properties. Verify first checks that the verifier is
 * available, then requests verification. Success or an unavailable verifier both end the dialog
 * with a true result, and VerifiedByHello and ManualConfirm tell the two apart. A declined request
 * or an exception keeps the window open for a retry, while Cancel ends it with a false result.
 */
using System;
using System.Windows;

namespace DraneNix.UI.User.Dialogs;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
public partial class WindowsHelloPromptWindow : Window
{
    private readonly string _label;

    public bool VerifiedByHello { get; private set; }
    public bool ManualConfirm { get; private set; }
    /// <summary>
    /// Holds "verified", "failed:&lt;result&gt;", "verifier-unavailable:&lt;availability&gt;" or
    /// "exception:&lt;type name&gt;", and stays null until Verify runs.
    /// </summary>
    public string VerifierStatus { get; private set; }

    public WindowsHelloPromptWindow(string label)
    {
        InitializeComponent();
        // A null or blank label falls back to a fixed name, used in the title, the text and the
        // Hello message.
        _label = string.IsNullOrWhiteSpace(label) ? "Encrypted container" : label;
        LabelRun.Text = _label;
        Title = "Windows Hello — " + _label;
        StatusRun.Text = "";
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled during the awaits, so no second request or cancel can start,
        // and the finally block enables them again.
        VerifyBtn.IsEnabled = false;
        CancelBtn.IsEnabled = false;
        StatusRun.Text = "Waiting for Windows Hello…";

        try
        {
            var avail = await Windows.Security.Credentials.UI.UserConsentVerifier.CheckAvailabilityAsync();
            if (avail != Windows.Security.Credentials.UI.UserConsentVerifierAvailability.Available)
            {
                // An unavailable verifier still returns true, so callers must check ManualConfirm
                // to know Hello did not confirm.
                VerifiedByHello = false;
                ManualConfirm = true;
                VerifierStatus = "verifier-unavailable:" + avail;
                DialogResult = true;
                Close();
                return;
            }

            var result = await Windows.Security.Credentials.UI.UserConsentVerifier.RequestVerificationAsync(
                $"Confirm to unlock the container “{_label}”.");

            if (result == Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified)
            {
                VerifiedByHello = true;
                ManualConfirm = false;
                VerifierStatus = "verified";
                DialogResult = true;
                Close();
            }
            else
            {
                // The window stays open and VerifiedByHello keeps its earlier value.
                VerifierStatus = "failed:" + result;
                StatusRun.Text = "Hello declined: " + result + ". Try again or cancel.";
            }
        }
        catch (Exception ex)
        {
            VerifierStatus = "exception:" + ex.GetType().Name;
            StatusRun.Text = "Windows Hello error: " + ex.Message;
        }
        finally
        {
            VerifyBtn.IsEnabled = true;
            CancelBtn.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
