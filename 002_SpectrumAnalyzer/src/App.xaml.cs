using System.Windows;

namespace SpectrumAnalyzer;

/// <summary>The program's start: App.xaml opens the main window.</summary>
public partial class App : Application;
