using System.Windows;
using System.Windows.Controls;
using VelteRio.UI.ViewModels;

namespace VelteRio.App;

/// <summary>The shell's window: the page list hands the chosen page to NavigateCommand.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private void OnPageSelected(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ShellViewModel shell && PageList.SelectedItem is NavItem item)
            shell.NavigateCommand.Execute(item);
    }
}
