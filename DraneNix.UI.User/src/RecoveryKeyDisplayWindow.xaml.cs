/*
 * Presents a newly issued recovery key and its fingerprint, and offers to copy it to the
 * clipboard, save it to a text file or print it. The constructor normalizes the label, key and
 * fingerprint once, and every export path reuses them; a null key or fingerprint becomes an empty
 * string. Done stays disabled until the confirmation box is checked, and Done reports that
 * checkbox state as both UserConfirmedSaved and the dialog result. Clipboard, file and print
 * errors are caught and shown in an error message box.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace DraneNix.UI.User.Dialogs;

public partial class RecoveryKeyDisplayWindow : Window
{
    private readonly string _recoveryKeyB64;
    private readonly string _label;
    private readonly string _fingerprintHex;

    public bool UserConfirmedSaved { get; private set; }

    public RecoveryKeyDisplayWindow(string label, string recoveryKeyB64, string fingerprintHex)
    {
        InitializeComponent();
        _label = string.IsNullOrWhiteSpace(label) ? "Encrypted container" : label;
        _recoveryKeyB64 = recoveryKeyB64 ?? "";
        _fingerprintHex = fingerprintHex ?? "";

        LabelRun.Text = _label;
        Title = $"Recovery key — {_label}";
        KeyTextBox.Text = _recoveryKeyB64;
        // An empty fingerprint is shown as a dash on screen, but the saved file and the printout
        // write the empty value as it is.
        FingerprintRun.Text = string.IsNullOrEmpty(_fingerprintHex) ? "—" : _fingerprintHex;
    }

    private void Confirm_Changed(object sender, RoutedEventArgs e)
    {
        // Runs on every change, so unchecking the box disables Done again.
        DoneBtn.IsEnabled = ConfirmCheck.IsChecked == true;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_recoveryKeyB64);
            MessageBox.Show(this,
                "Recovery key copied to clipboard. Paste it somewhere safe and clear the clipboard when done.",
                "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not access clipboard: {ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name uses the sanitized label; for example, "My Vault!" becomes
        // recovery-key-My_Vault_.txt.
        var dlg = new SaveFileDialog
        {
            Title = "Save recovery key",
            FileName = $"recovery-key-{Sanitize(_label)}.txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = "txt",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Cancelling the file dialog returns without writing anything or showing a message.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Every header line starts with '#', and a blank line separates the header from the
            // key, which is the last line of the file; the generated stamp is the current UTC time
            // in round-trip format.
            var content =
                $"# DraneNix Encrypted Container Recovery Key{Environment.NewLine}"
              + $"# Container: {_label}{Environment.NewLine}"
              + $"# Generated:  {DateTime.UtcNow:O}{Environment.NewLine}"
              + $"# Fingerprint: {_fingerprintHex}{Environment.NewLine}"
              + $"#{Environment.NewLine}"
              + $"# Keep this file offline. Anyone with this key + a copy of the container{Environment.NewLine}"
              + $"# can read its contents.{Environment.NewLine}{Environment.NewLine}"
              + $"{_recoveryKeyB64}{Environment.NewLine}";
            // WriteAllText replaces an existing file; the dialog's OverwritePrompt asks the user
            // first.
            File.WriteAllText(dlg.FileName, content);
            MessageBox.Show(this, $"Saved to {dlg.FileName}.",
                "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Save failed: {ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The document is built before the print dialog opens, then sized to the printable
            // area that the chosen printer reports, with 48-unit padding.
            var doc = BuildPrintDocument();
            var dlg = new System.Windows.Controls.PrintDialog();
            if (dlg.ShowDialog() != true) return;
            doc.PageHeight = dlg.PrintableAreaHeight;
            doc.PageWidth = dlg.PrintableAreaWidth;
            doc.PagePadding = new Thickness(48);
            // PrintDocument needs a paginator, which comes from the FlowDocument's
            // IDocumentPaginatorSource interface; the second argument is the print job
            // description.
            IDocumentPaginatorSource paginatorSource = doc;
            dlg.PrintDocument(paginatorSource.DocumentPaginator, $"DraneNix Recovery Key — {_label}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Print failed: {ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private FlowDocument BuildPrintDocument()
    {
        // An infinite column width keeps the text in a single column that spans the page.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            ColumnWidth = double.PositiveInfinity,
        };
        doc.Blocks.Add(MakeParagraph("DraneNix Encrypted Container — Recovery Key", bold: true, size: 18));
        doc.Blocks.Add(MakeParagraph($"Container: {_label}"));
        doc.Blocks.Add(MakeParagraph($"Generated: {DateTime.UtcNow:O}"));
        doc.Blocks.Add(MakeParagraph($"Fingerprint: {_fingerprintHex}", mono: true));
        doc.Blocks.Add(MakeParagraph("Keep this sheet offline. Anyone with this key plus a copy of the container can read its contents.", italic: true));

        // The key gets its own paragraph in a larger monospace font with extra vertical margin, so
        // it stands apart from the header lines.
        var key = new Paragraph();
        key.Inlines.Add(new Run(_recoveryKeyB64)
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 16,
        });
        key.Margin = new Thickness(0, 12, 0, 12);
        doc.Blocks.Add(key);
        return doc;
    }

    private static Paragraph MakeParagraph(string text, bool bold = false, bool italic = false, bool mono = false, double size = 12)
    {
        var run = new Run(text) { FontSize = size };
        if (bold) run.FontWeight = FontWeights.Bold;
        if (italic) run.FontStyle = FontStyles.Italic;
        if (mono) run.FontFamily = new FontFamily("Consolas");
        return new Paragraph(run) { Margin = new Thickness(0, 4, 0, 4) };
    }

    private static string Sanitize(string s)
    {
        // Trims outer whitespace, then maps each character that is not a letter, digit, hyphen or
        // underscore to an underscore, so the trimmed length is kept.
        var trimmed = s.Trim();
        var sb = new StringBuilder(trimmed.Length);
        foreach (var c in trimmed)
        {
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }
        return sb.ToString();
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // The dialog result is true only when the box is checked, which Done's enabled state
        // already requires.
        UserConfirmedSaved = ConfirmCheck.IsChecked == true;
        DialogResult = UserConfirmedSaved;
        Close();
    }
}
