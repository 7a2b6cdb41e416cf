/*
 * Backs the about dialog: loads the logo from an application resource, opens the link through the
 * shell and closes on either button.
 */
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;

namespace InspectResource;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        try { Logo.Source = new BitmapImage(new System.Uri("pack://application:,,,/Assets/inspect.png")); }
        catch { }
    }
    private void Link_Navigate(object sender, RequestNavigateEventArgs e)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
        // Marking it handled stops WPF from navigating the window itself.
        e.Handled = true;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
