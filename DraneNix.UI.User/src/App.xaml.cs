using System.Windows;

namespace DraneNix.UI.User;

/// <summary>
/// The WPF application object; Program creates it and picks the dialog to show.
/// </summary>
public partial class App : Application
{
}
