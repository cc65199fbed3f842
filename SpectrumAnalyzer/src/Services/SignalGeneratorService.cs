using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SpectrumAnalyzer.Services;

/// <summary>Plays the test signal on an output through WASAPI in shared mode.</summary>
public sealed class SignalGeneratorService : IAsyncDisposable
{
    private readonly MMDeviceEnumerator _enumerator = new();
    private WasapiOut? _output;
    private TaskCompletionSource? _playbackStopped;

    public bool IsRunning { get; private set; }
    public TestSignal? Signal { get; private set; }

    /// <summary>Hands the options to the playing signal; a new play takes its own.</summary>
    public void Configure(SignalOptions options) => Signal?.Configure(options);

    /// <summary>Plays on deviceId, "" being the default output, at the output's mix rate.</summary>
    public async Task StartAsync(string deviceId, SignalOptions options)
    {
        if (IsRunning) return;
        // Releases a playback that ended by itself.
        await StopAsync();
        await Task.Run(() =>
        {
            var device = deviceId.Length == 0
                ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : _enumerator.GetDevice(deviceId);
            var mix = device.AudioClient.MixFormat;
            var signal = new TestSignal(mix.SampleRate, mix.Channels, options);
            var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
            var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Playback that ends by itself (device lost) leaves the generator stopped.
            output.PlaybackStopped += (_, _) => { IsRunning = false; stopped.TrySetResult(); };
            try
            {
                output.Init(signal);
                (_output, _playbackStopped, Signal) = (output, stopped, signal);
                IsRunning = true;
                output.Play();
            }
            catch
            {
                output.Dispose();
                (_output, Signal, IsRunning) = (null, null, false);
                throw;
            }
        });
    }

    public async Task StopAsync()
    {
        if (_output is not { } output) return;
        output.Stop();
        await _playbackStopped!.Task;
        output.Dispose();
        (_output, Signal, IsRunning) = (null, null, false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _enumerator.Dispose();
    }
}
