/*
 * Drives the analyzer window: it holds user settings, turns Start, Freeze, minimize and device
 * changes into starts and stops of an audio capture service, and turns captured frames into meter
 * text and display state on each render tick. Every call that starts or stops the capture or the
 * signal generator runs while the one-slot _operations semaphore is held, so they run one at a
 * time. _wantCapture records that the user asked for capture and survives device failures, so a
 * later device change can restart it. Freezing or minimizing stops the underlying capture while
 * IsRunning stays true, and ReconcileAnalysisCoreAsync reopens it when both clear.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using SpectrumAnalyzer.Core;
using SpectrumAnalyzer.Services;

namespace SpectrumAnalyzer.ViewModels;

public sealed class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Source of audio frames, the output list and the OutputsChanged and CaptureFailed events
    /// handled below.
    /// </summary>
    private readonly AudioCaptureService _capture = new();
    private readonly AppSettings _settings;
    /// <summary>
    /// True only when settings came from SettingsStore, so DisposeAsync writes them back only in
    /// that case.
    /// </summary>
    private readonly bool _persistSettings;
    /// <summary>
    /// Serializes start, stop, analysis transitions, device refreshes, failure handling and
    /// disposal; most holders also set IsBusy so the commands are disabled meanwhile.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    private OutputDevice? _selectedDevice;
    private bool _running;
    private bool _frozen;
    private bool _busy;
    private bool _disposed;
    private bool _minimized;
    private bool _analysisSuspended;
    /// <summary>
    /// User intent, distinct from IsRunning: set by both start paths, cleared only by a stop that
    /// does not preserve intent, and left set after failures.
    /// </summary>
    private bool _wantCapture;
    private string _error = "";
    private string _status = "READY TO LISTEN";
    private string _source = "Select an output and start the analyzer";
    private string _peakL = "−∞";
    private string _peakR = "−∞";
    private string _rmsL = "−∞";
    private string _rmsR = "−∞";
    private string _gain = "Auto level";
    private string _renderFps = "60 FPS target";
    /// <summary>
    /// Accumulates render time so meter text changes about ten times a second rather than every
    /// frame.
    /// </summary>
    private double _textElapsed;
    private CancellationTokenSource? _deviceDebounce;
    /// <summary>
    /// Latest SynchronizeAnalysisAsync run; it starts completed so the first freeze or minimize can
    /// queue one.
    /// </summary>
    private Task _analysisTransition = Task.CompletedTask;

    public AsyncCommand CaptureCommand { get; }
    public RelayCommand FreezeCommand { get; }
    public RelayCommand RefreshOutputsCommand { get; }

    public SpectrumFrame Frame { get; } = new(0);
    public PresentationState Display { get; } = new();
    public SignalGeneratorService Generator { get; } = new();
    public ObservableCollection<OutputDevice> Outputs { get; } = [];
    public int[] BandChoices { get; } = [31, 64, 96, 128];
    public int[] FrameChoices { get; } = [30, 60, 120];
    public string[] PaletteChoices { get; } = ["Aurora", "By level", "Amber", "Violet"];
    public string[] VisualIntensityChoices { get; } = ["Subtle", "Studio", "Intense"];

    public bool IsStale { get; private set; } = true;

    public MainViewModel(bool loadSettings = true)
    {
        _settings = loadSettings ? SettingsStore.Load() : new AppSettings();
        _persistSettings = loadSettings;
        Display.BandCount = _settings.Bands;
        Display.AutoScale = _settings.AutoScale;

        // Toggles by IsRunning; failures go to ReportError, and the command is disabled while an
        // operation holds the gate or after disposal.
        CaptureCommand = new AsyncCommand(() => IsRunning ? StopCaptureAsync() : StartCaptureAsync(), ReportError, () => !_busy && !_disposed);
        FreezeCommand = new RelayCommand(() => IsFrozen = !IsFrozen, () => IsRunning && !_busy);
        RefreshOutputsCommand = new RelayCommand(RefreshOutputs, () => !_busy);
        _capture.OutputsChanged += OnOutputsChanged;
        _capture.CaptureFailed += OnCaptureFailed;
        // Fills Outputs and picks a device before any capture starts; nothing is opened here.
        RefreshOutputs();
    }

    public int Bands
    {
        get => _settings.Bands;
        set
        {
            // Values outside BandChoices and repeats are ignored, e.g. 50 or the current count
            // change nothing.
            if (!BandChoices.Contains(value) || _settings.Bands == value) return;
            _settings.Bands = value;
            Display.BandCount = value;
            Display.Reset();
            // Redraws once with a 0.2 s step; when stopped the frame is passed as stale.
            Display.Update(Frame, 0.2, !IsRunning);
            Changed(nameof(Bands));
        }
    }

    public string Palette
    {
        get => _settings.Palette;
        set
        {
            if (PaletteChoices.Contains(value) && _settings.Palette != value)
            {
                _settings.Palette = value;
                Changed(nameof(Palette));
            }
        }
    }

    public string VisualIntensity
    {
        get => _settings.VisualIntensity;
        set
        {
            if (VisualIntensityChoices.Contains(value) && _settings.VisualIntensity != value)
            {
                _settings.VisualIntensity = value;
                Changed(nameof(VisualIntensity));
            }
        }
    }

    public int FramesPerSecond
    {
        get => _settings.FramesPerSecond;
        set
        {
            if (FrameChoices.Contains(value) && _settings.FramesPerSecond != value)
            {
                _settings.FramesPerSecond = value;
                Changed(nameof(FramesPerSecond));
                Changed(nameof(RenderFps));
            }
        }
    }

    public bool AutoScale
    {
        get => _settings.AutoScale;
        set
        {
            if (_settings.AutoScale != value)
            {
                _settings.AutoScale = value;
                Display.AutoScale = value;
                Changed(nameof(AutoScale));
                Changed(nameof(ScaleLabel));
            }
        }
    }

    public bool HoldPeaks
    {
        get => _settings.HoldPeaks;
        set { if (_settings.HoldPeaks != value) { _settings.HoldPeaks = value; Changed(nameof(HoldPeaks)); } }
    }

    public bool Glow
    {
        get => _settings.Glow;
        set { if (_settings.Glow != value) { _settings.Glow = value; Changed(nameof(Glow)); } }
    }

    public bool ShowHistory
    {
        get => _settings.ShowHistory;
        set { if (_settings.ShowHistory != value) { _settings.ShowHistory = value; Changed(nameof(ShowHistory)); } }
    }

    public OutputDevice? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            // Null is stored but leaves the saved device id and the capture alone.
            if (!Set(ref _selectedDevice, value) || value is null) return;
            _settings.DeviceId = value.Id;
            // Only restarts when capture is wanted, and through the 400 ms debounce, so quick
            // successive selections open one device.
            if (_wantCapture) QueueDeviceRefresh();
        }
    }

    public bool IsRunning
    {
        get => _running;
        private set
        {
            if (Set(ref _running, value))
            {
                Changed(nameof(CaptureCaption));
                Changed(nameof(FreezeCaption));
                RefreshCommands();
            }
        }
    }

    public bool IsFrozen
    {
        get => _frozen;
        set
        {
            if (Set(ref _frozen, value))
            {
                Changed(nameof(FreezeCaption));
                Changed(nameof(StatusAccent));
                UpdateStatus();
                // Freeze stops and later reopens the underlying capture, not only the drawing.
                QueueAnalysisTransition();
            }
        }
    }

    public bool IsMinimized
    {
        get => _minimized;
        set
        {
            if (Set(ref _minimized, value)) QueueAnalysisTransition();
        }
    }
    /// <summary>
    /// Blocks frame reads while a device is opening and while frozen or minimized; UpdateFrame
    /// checks it.
    /// </summary>
    public bool IsAnalysisSuspended { get => _analysisSuspended; private set => Set(ref _analysisSuspended, value); }
    public bool HasActiveCapture => _capture.IsRunning;
    public long CaptureSessionId => _capture.SessionId;

    public Task WaitForAnalysisStateAsync() => _analysisTransition;

    public bool IsBusy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) { Changed(nameof(ControlsEnabled)); Changed(nameof(CaptureCaption)); RefreshCommands(); } }
    }

    public bool ControlsEnabled => !IsBusy;
    public string CaptureCaption => IsBusy ? "Connecting…" : IsRunning ? "■  Stop" : "▶  Start";
    public string FreezeCaption => IsFrozen ? "▷  Resume" : "Ⅱ  Freeze";
    public string Status => _status;
    public string StatusAccent => HasError ? "#FF8CA4" : IsFrozen ? "#FFD17D" : IsRunning ? "#7AEAD6" : "#8CA0B7";
    public string Source => _source;
    public string Error => _error;
    public bool HasError => _error.Length != 0;
    public string PeakL => _peakL;
    public string PeakR => _peakR;
    public string RmsL => _rmsL;
    public string RmsR => _rmsR;
    public string ScaleLabel => AutoScale ? "Relative dB · visual scale" : "dBFS · digital level";
    public string GainLabel => _gain;
    public string RenderFps => _renderFps;
    public string DeviceId => SelectedDevice?.Id ?? "";
    public long DroppedPackets => _capture.DroppedPackets;
    public double LastFrameMilliseconds { get; set; }
    /// <summary>
    /// Reads straight from the capture, without the running, frozen and suspended checks
    /// UpdateFrame applies.
    /// </summary>
    public bool TryReadDiagnosticFrame(SpectrumFrame frame) => _capture.TryRead(frame);

    public async Task StartCaptureAsync()
    {
        await _operations.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            IsBusy = true;
            // Set before the attempt and left set if it fails, so a later device change retries
            // the start.
            _wantCapture = true;
            await StartCaptureCoreAsync();
        }
        catch (Exception ex) { ReportError(ex); throw; }
        finally { IsBusy = false; _operations.Release(); }
    }

    private async Task StartCaptureCoreAsync(bool clearFreeze = true)
    {
        SetError("");
        if (clearFreeze) IsFrozen = false;
        // Keeps UpdateFrame from reading until the reconcile loop has opened the device and
        // cleared the flag.
        IsAnalysisSuspended = true;
        Display.Reset();
        IsStale = true;
        // Must be true before reconciling, since the loop exits at once while IsRunning is false.
        IsRunning = true;
        // An output that cannot be opened leaves nothing captured, so the stopped state is restored
        // before the error goes on.
        try { await ReconcileAnalysisCoreAsync(); }
        catch { ResetStoppedPresentation(); throw; }
        UpdateStatus();
    }

    private bool SuspensionRequested => IsFrozen || IsMinimized;

    private void QueueAnalysisTransition()
    {
        // No second transition starts while one is pending; the pending one's loop rereads
        // IsFrozen and IsMinimized on each pass.
        if (_disposed || !_wantCapture || !IsRunning || !_analysisTransition.IsCompleted) return;
        _analysisTransition = SynchronizeAnalysisAsync();
    }

    private async Task SynchronizeAnalysisAsync()
    {
        await _operations.WaitAsync();
        try
        {
            // Rechecked after the wait because a stop or disposal may have held the gate first.
            if (_disposed || !_wantCapture || !IsRunning) return;
            IsBusy = true;
            await ReconcileAnalysisCoreAsync();
            UpdateStatus();
        }
        catch (Exception ex)
        {
            // Stops but keeps intent so a later device change can restart capture; an error from
            // this stop is dropped so the first error is the one shown.
            try { await StopCaptureCoreAsync(preserveIntent: true); }
            catch (Exception) { }
            ReportError(ex);
        }
        finally { IsBusy = false; _operations.Release(); }
    }

    private async Task ReconcileAnalysisCoreAsync()
    {
        while (!_disposed && _wantCapture && IsRunning)
        {
            if (SuspensionRequested)
            {
                IsAnalysisSuspended = true;
                if (_capture.IsRunning) await _capture.StopAsync();
            }
            else
            {
                if (!_capture.IsRunning)
                {
                    IsAnalysisSuspended = true;
                    await _capture.StartAsync(DeviceId);
                    // Each newly opened device starts from an empty display and stale meters.
                    IsStale = true;
                    Display.Reset();
                    var format = _capture.CurrentFormat;
                    // E.g. 48000 Hz and 2 channels give "48 kHz · 2 channels"; 44100 Hz gives
                    // "44.1 kHz".
                    Set(ref _source, $"{_capture.DeviceName}  ·  {format?.SampleRate / 1000.0:0.#} kHz  ·  {format?.Channels} channels", nameof(Source));
                    // A newer suspend request can arrive while WASAPI is opening.
                }
                if (!SuspensionRequested) IsAnalysisSuspended = false;
            }
            // Exits once capture matches the request: stopped while frozen or minimized, running
            // otherwise. If a freeze arrives while StartAsync opens the device, the pass ends with
            // capture running and freeze requested, so another pass stops it.
            if (SuspensionRequested == !_capture.IsRunning) break;
        }
    }

    public async Task StopCaptureAsync(bool preserveIntent = false)
    {
        await _operations.WaitAsync();
        try { IsBusy = true; await StopCaptureCoreAsync(preserveIntent); }
        finally { IsBusy = false; _operations.Release(); }
    }

    private async Task StopCaptureCoreAsync(bool preserveIntent)
    {
        if (!preserveIntent) _wantCapture = false;
        // Generator stops before capture, and the nested finally blocks make the capture stop and
        // presentation reset run even when an earlier step throws.
        try { await Generator.StopAsync(); }
        finally { try { await _capture.StopAsync(); } finally { ResetStoppedPresentation(); } }
    }

    private void ResetStoppedPresentation()
    {
        IsStale = true;
        Display.Reset();
        IsRunning = false;
        // IsRunning is already false, so clearing the freeze here queues no analysis transition.
        IsFrozen = false;
        IsAnalysisSuspended = false;
        Set(ref _peakL, "−∞", nameof(PeakL)); Set(ref _peakR, "−∞", nameof(PeakR));
        Set(ref _rmsL, "−∞", nameof(RmsL)); Set(ref _rmsR, "−∞", nameof(RmsR));
        UpdateStatus();
    }

    public async Task StartGeneratorAsync(SignalOptions options)
    {
        await _operations.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            IsBusy = true;
            _wantCapture = true;
            // The generator plays on the same device id that the capture opens first.
            if (!IsRunning) await StartCaptureCoreAsync(clearFreeze: true);
            await Generator.StartAsync(DeviceId, options);
            // If capture was already running and frozen, this resume queues a transition that
            // reopens capture once this call releases the gate.
            IsFrozen = false;
        }
        catch (Exception ex) { ReportError(ex); throw; }
        finally { IsBusy = false; _operations.Release(); }
    }

    public async Task StopGeneratorAsync()
    {
        // After disposal it returns without touching the gate.
        if (_disposed) return;
        await _operations.WaitAsync();
        try { await Generator.StopAsync(); } finally { _operations.Release(); }
    }

    public void UpdateFrame(double seconds)
    {
        // Called each render tick with the elapsed seconds; while stopped, frozen, minimized or
        // suspended nothing is read and the meter text keeps its last value.
        if (!IsRunning || IsFrozen || IsMinimized || IsAnalysisSuspended) return;
        var hasFrame = _capture.TryRead(Frame);
        // Stale when no frame was read or the newest frame is older than 0.35 s.
        IsStale = !hasFrame || Stopwatch.GetElapsedTime(Frame.Timestamp).TotalSeconds > 0.35;
        Display.Update(Frame, seconds, IsStale);

        _textElapsed += seconds;
        if (_textElapsed < 0.1) return;
        // Keeps the overshoot: at 60 FPS seven ticks of 0.0167 s reach 0.117 and leave 0.017
        // toward the next update.
        _textElapsed %= 0.1;
        Set(ref _peakL, Db(Frame.PeakLeft), nameof(PeakL));
        Set(ref _peakR, Db(Frame.PeakRight), nameof(PeakR));
        Set(ref _rmsL, Db(Frame.RmsLeft), nameof(RmsL));
        Set(ref _rmsR, Db(Frame.RmsRight), nameof(RmsR));
        // The format gives a sign in both directions, e.g. 3.24 shows "+3.2", −1.5 shows "−1.5"
        // and 0 shows "0.0".
        Set(ref _gain, AutoScale ? $"Visual boost {Display.Gain:+0.0;−0.0;0.0} dB" : "Absolute scale", nameof(GainLabel));
        UpdateStatus();
    }

    public void SetActualFps(double fps) => Set(ref _renderFps, $"{fps:0} FPS  ·  {_settings.FramesPerSecond} max.", nameof(RenderFps));

    /// <summary>
    /// Stale frames and levels below −100 show −∞; otherwise one decimal with a typographic minus,
    /// e.g. -12.34 becomes "−12.3".
    /// </summary>
    string Db(double value) => !IsStale && !(value < -100) ? value.ToString("0.0").Replace('-', '−') : "−∞";

    private void UpdateStatus()
    {
        // First match wins, so an error hides the frozen state and a frozen display hides signal
        // state.
        var value = HasError ? "CHECK AUDIO OUTPUT"
            : IsFrozen ? "DISPLAY FROZEN"
            : !IsRunning ? "READY TO LISTEN"
            : IsStale || Display.IsSilent ? "LISTENING · NO SIGNAL"
            : "WINDOWS AUDIO · LIVE";
        Set(ref _status, value, nameof(Status));
        Changed(nameof(StatusAccent));
    }

    private void SetError(string message)
    {
        // The accent and status text depend on HasError, so both are raised with the message.
        Set(ref _error, message, nameof(Error));
        Changed(nameof(HasError));
        Changed(nameof(StatusAccent));
        UpdateStatus();
    }

    public void ReportError(Exception error) => SetError(error.Message);

    private void RefreshCommands()
    {
        CaptureCommand.Refresh();
        FreezeCommand.Refresh();
        RefreshOutputsCommand.Refresh();
    }

    private void RefreshOutputs()
    {
        try
        {
            var selected = _settings.DeviceId;
            var current = _capture.GetOutputs();
            Outputs.Clear();
            foreach (var output in current)
                Outputs.Add(output);
            // Keeps the saved device if it is still listed, else the first one; an empty list
            // throws here, leaving Outputs empty and the error shown. Writing the field skips the
            // setter, so this choice never queues another refresh.
            _selectedDevice = Outputs.FirstOrDefault(d => d.Id == selected) ?? Outputs[0];
            _settings.DeviceId = _selectedDevice.Id;
            Changed(nameof(SelectedDevice));
        }
        catch (Exception ex) { ReportError(ex); }
    }

    private void OnOutputsChanged(object? sender, EventArgs e)
    {
        // Runs the handler on the WPF dispatcher; disposal may have happened by the time it runs.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            QueueDeviceRefresh();
        });
    }

    private async void QueueDeviceRefresh()
    {
        _deviceDebounce?.Cancel();
        _deviceDebounce?.Dispose();
        // Each call cancels the previous wait, so a burst of device changes ends in one refresh
        // 400 ms after the last. The local copy ties this call to its own token after a newer call
        // replaces the field.
        var debounce = _deviceDebounce = new CancellationTokenSource();
        try
        {
            await Task.Delay(400, debounce.Token);
            // The token also covers the wait for the gate, so a superseded refresh never runs.
            await _operations.WaitAsync(debounce.Token);
            try
            {
                if (_disposed) return;
                var wanted = _wantCapture;
                IsBusy = true;
                RefreshOutputs();
                // Restarts only when capture is wanted and not frozen or minimized, and either
                // capture is not running, as after a failure, or the selected id now resolves to a
                // device other than the one captured.
                if (wanted && !SuspensionRequested && (!IsRunning || _capture.CapturedDeviceId != _capture.ResolveDeviceId(DeviceId)))
                {
                    await Generator.StopAsync();
                    await _capture.StopAsync();
                    await StartCaptureCoreAsync(clearFreeze: false);
                }
            }
            finally
            {
                IsBusy = false;
                _operations.Release();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failed restart leaves the stopped state showing along with its error.
            IsRunning = false;
            ReportError(ex);
        }
    }

    private void OnCaptureFailed(object? sender, CaptureFailure failure)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            if (_disposed) return;
            await _operations.WaitAsync();
            try
            {
                // Failures from an earlier session are ignored, e.g. one raised just before a
                // device-change restart opened a new session.
                if (_disposed || _capture.SessionId != failure.SessionId) return;
                IsBusy = true;
                // Intent is kept so a new or returning output restarts capture through
                // QueueDeviceRefresh.
                await StopCaptureCoreAsync(preserveIntent: true);
                SetError("The audio output is no longer available. " + failure.Message);
            }
            catch (Exception ex) { ReportError(ex); }
            finally { IsBusy = false; _operations.Release(); }
        });
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set first so dispatcher callbacks, queued transitions and the reconcile loop stop once
        // they see it.
        _disposed = true;
        _deviceDebounce?.Cancel();
        _capture.OutputsChanged -= OnOutputsChanged;
        _capture.CaptureFailed -= OnCaptureFailed;
        // Waits for any running operation to finish before tearing anything down.
        await _operations.WaitAsync();
        try
        {
            try { await Generator.DisposeAsync(); }
            finally { await _capture.DisposeAsync(); }
            try
            {
                if (_persistSettings) SettingsStore.Save(_settings);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        finally
        {
            _operations.Release();
            _deviceDebounce?.Dispose();
        }
    }
}
