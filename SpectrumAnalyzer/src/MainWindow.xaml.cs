using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using SpectrumAnalyzer.Rendering;
using SpectrumAnalyzer.ViewModels;

namespace SpectrumAnalyzer;

/// <summary>
/// Joins the view models to the plot, the meter and the history view, and drives them from a
/// render loop paced to the chosen frame rate.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();
    private readonly GeneratorViewModel _generator;
    private readonly SolidColorBrush _ambient = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _lastFrame;
    private double _fpsSeconds, _generatorSeconds;
    private int _fpsFrames;
    private bool _generatorPlaying, _closing, _disposed;

    public MainWindow()
    {
        InitializeComponent();
        Background = SpectrumPalette.BackgroundBrush;
        AmbientLight.Background = _ambient;
        _generator = new GeneratorViewModel(_viewModel);
        DataContext = _viewModel;
        GeneratorPanel.DataContext = _generator;
        _viewModel.PropertyChanged += OnViewModelChanged;
        StateChanged += (_, _) => _viewModel.IsMinimized = WindowState == WindowState.Minimized;
        Closing += OnClosing;
        CompositionTarget.Rendering += OnRendering;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsRunning):
                // The view model resets Display when capture starts or stops; the afterglow goes too.
                Plot.ResetEffects();
                _generator.Refresh();
                break;
            case nameof(MainViewModel.IsBusy) or nameof(MainViewModel.SelectedDevice):
                _generator.Refresh();
                break;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed;
        double elapsed = (now - _lastFrame).TotalSeconds;
        // A little slack keeps a 60 FPS target from skipping every other tick of a 60 Hz display.
        if (elapsed < 0.9 / _viewModel.FramesPerSecond) return;
        _lastFrame = now;
        long start = Stopwatch.GetTimestamp();

        _viewModel.UpdateFrame(elapsed);
        var display = _viewModel.Display;
        bool frozen = _viewModel.IsFrozen;
        // Elapsed 0 while frozen, so the frozen picture holds its afterglow.
        Plot.Present(display, _viewModel.Palette, _viewModel.HoldPeaks, _viewModel.Glow, _viewModel.VisualIntensity, frozen ? 0 : elapsed);
        var frame = _viewModel.Frame;
        bool stale = _viewModel.IsStale;
        Meter.Present(display, stale ? -72 : frame.RmsLeft, stale ? -72 : frame.RmsRight);
        if (_viewModel.ShowHistory && !frozen) History.Present(display, _viewModel.Palette);
        _ambient.Color = Plot.AmbientColor;
        AmbientLight.Opacity = Plot.AmbientLevel;
        _viewModel.LastFrameMilliseconds = Stopwatch.GetElapsedTime(start).TotalMilliseconds;

        _fpsFrames++;
        _fpsSeconds += elapsed;
        if (_fpsSeconds >= 1)
        {
            _viewModel.SetActualFps(_fpsFrames / _fpsSeconds);
            (_fpsFrames, _fpsSeconds) = (0, 0);
        }

        // While the generator plays, its panel follows at the read-outs' 0.1 s pace, so a sweep's
        // status tracks its frequency; one more refresh shows a playback that ended by itself.
        bool playing = _viewModel.Generator.IsRunning;
        if (!playing && !_generatorPlaying) return;
        _generatorSeconds += elapsed;
        if (_generatorSeconds < 0.1) return;
        _generatorSeconds %= 0.1;
        _generatorPlaying = playing;
        _generator.Refresh();
    }

    /// <summary>The window waits for DisposeAsync, which saves the settings, before it goes.</summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_disposed) return;
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        CompositionTarget.Rendering -= OnRendering;
        try { await _viewModel.DisposeAsync(); }
        finally
        {
            _disposed = true;
            Close();
        }
    }
}
