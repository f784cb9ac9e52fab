using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using VelteRio.UI.ViewModels;

namespace VelteRio.App;

/// <summary>
/// The shell's window: the page list follows CurrentKey and hands a newly chosen page to
/// NavigateCommand, the preview's player reports its failures, and the licence banner's link opens
/// the shop.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private void OnPageSelected(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ShellViewModel shell && PageList.SelectedItem is NavItem item && item.Key != shell.CurrentKey)
            shell.NavigateCommand.Execute(item);
    }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PreviewViewModel preview)
            preview.PlaybackFailed(e.ErrorException.Message);
    }

    private void OnBuy(object sender, RequestNavigateEventArgs e)
    {
        if (DataContext is ShellViewModel shell) shell.Session.Ui.OpenPath(e.Uri.AbsoluteUri);
    }
}
