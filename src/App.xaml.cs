using System.Windows;

namespace InstallerSweeper;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
