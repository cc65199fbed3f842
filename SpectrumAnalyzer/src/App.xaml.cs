using System.Windows;

namespace SpectrumAnalyzer;

public partial class App : Application
{
    /// <summary>
    /// Opens the main window from code: a relative StartupUri would be looked up at the root of
    /// the assembly's resources, not in src/ beside App.xaml.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
