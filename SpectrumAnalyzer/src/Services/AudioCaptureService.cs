using System.Buffers;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Dmo;
using NAudio.Wave;
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Services;

/// <summary>
/// Lists the render endpoints and listens to one through WASAPI loopback. Captured packets go to
/// a single analysis worker that feeds the SpectrumProcessor.
/// </summary>
public sealed class AudioCaptureService : IAsyncDisposable
{
    /// <summary>About a second of 10 ms packets may wait for the worker before packets drop.</summary>
    private const int QueuedPackets = 100;
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly NotificationClient _notifications;
    private WasapiLoopbackCapture? _recording;
    private TaskCompletionSource? _recordingStopped;
    private Channel<(byte[] Buffer, int Length)>? _packets;
    private Task _worker = Task.CompletedTask;
    private SpectrumProcessor? _processor;
    private long _dropped;

    public event EventHandler? OutputsChanged;
    public event EventHandler<CaptureFailure>? CaptureFailed;

    public bool IsRunning { get; private set; }
    public long SessionId { get; private set; }
    public AudioFormat? CurrentFormat { get; private set; }
    public string DeviceName { get; private set; } = "";
    public string CapturedDeviceId { get; private set; } = "";
    public long DroppedPackets => Interlocked.Read(ref _dropped);

    public AudioCaptureService()
    {
        _notifications = new NotificationClient(() => OutputsChanged?.Invoke(this, EventArgs.Empty));
        _enumerator.RegisterEndpointNotificationCallback(_notifications);
    }

    /// <summary>The active outputs, led by the system default (Id "").</summary>
    public IReadOnlyList<OutputDevice> GetOutputs()
    {
        var outputs = new List<OutputDevice> { new("", "Default output") };
        foreach (var device in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (device) outputs.Add(new OutputDevice(device.ID, device.FriendlyName));
        return outputs;
    }

    public string ResolveDeviceId(string id)
    {
        if (id.Length != 0) return id;
        using var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        return device.ID;
    }

    public async Task StartAsync(string deviceId)
    {
        if (IsRunning) return;
        // WASAPI activation can block for a while, so it runs off the UI thread.
        await Task.Run(() =>
        {
            var device = _enumerator.GetDevice(ResolveDeviceId(deviceId));
            var recording = new WasapiLoopbackCapture(device);
            try
            {
                var format = ToAudioFormat(recording.WaveFormat);
                format.Validate();
                // One processor per sample rate: a reused one restarts its window, so no sample of
                // an earlier session is analysed.
                if (_processor?.SampleRate == format.SampleRate) _processor.ResetWindow();
                else _processor = new SpectrumProcessor(format.SampleRate);

                var processor = _processor;
                var packets = Channel.CreateBounded<(byte[] Buffer, int Length)>(
                    new BoundedChannelOptions(QueuedPackets) { SingleReader = true, SingleWriter = true });
                var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                long session = SessionId + 1;
                recording.DataAvailable += (_, e) => Enqueue(packets.Writer, e);
                recording.RecordingStopped += (_, e) =>
                {
                    stopped.TrySetResult();
                    if (e.Exception is not null) CaptureFailed?.Invoke(this, new CaptureFailure(session, e.Exception.Message));
                };
                _worker = Task.Run(() => AnalyseAsync(packets.Reader, processor, format));
                (_recording, _recordingStopped, _packets) = (recording, stopped, packets);
                (CurrentFormat, DeviceName, CapturedDeviceId, SessionId) = (format, device.FriendlyName, device.ID, session);
                recording.StartRecording();
                IsRunning = true;
            }
            catch
            {
                _packets?.Writer.TryComplete();
                recording.Dispose();
                _recording = null;
                throw;
            }
        });
    }

    /// <summary>The packet is copied, since NAudio reuses its buffer; a full queue drops it.</summary>
    private void Enqueue(ChannelWriter<(byte[] Buffer, int Length)> writer, WaveInEventArgs e)
    {
        if (e.BytesRecorded == 0) return;
        var buffer = ArrayPool<byte>.Shared.Rent(e.BytesRecorded);
        Buffer.BlockCopy(e.Buffer, 0, buffer, 0, e.BytesRecorded);
        if (writer.TryWrite((buffer, e.BytesRecorded))) return;
        ArrayPool<byte>.Shared.Return(buffer);
        Interlocked.Increment(ref _dropped);
    }

    private static async Task AnalyseAsync(ChannelReader<(byte[] Buffer, int Length)> reader,
        SpectrumProcessor processor, AudioFormat format)
    {
        await foreach (var (buffer, length) in reader.ReadAllAsync())
        {
            processor.PushPcm(buffer.AsSpan(0, length), format);
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public bool TryRead(SpectrumFrame frame) => _processor?.CopyLatest(frame) ?? false;

    public async Task StopAsync()
    {
        if (!IsRunning || _recording is null) return;
        var recording = _recording;
        recording.StopRecording();
        // NAudio reports the stop from its capture thread; after it no packet arrives, so the
        // worker can drain the queue and end.
        await _recordingStopped!.Task;
        _packets!.Writer.TryComplete();
        await _worker;
        recording.Dispose();
        _recording = null;
        IsRunning = false;
    }

    /// <summary>Converts WASAPI's mix format to the Core's, extensible formats by sub-format.</summary>
    private static AudioFormat ToAudioFormat(WaveFormat format)
    {
        var encoding = format.Encoding;
        if (format is WaveFormatExtensible extensible)
            encoding = extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT ? WaveFormatEncoding.IeeeFloat
                : extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_PCM ? WaveFormatEncoding.Pcm
                : encoding;
        SampleEncoding sample = (encoding, format.BitsPerSample) switch
        {
            (WaveFormatEncoding.IeeeFloat, 32) => SampleEncoding.Float32,
            (WaveFormatEncoding.Pcm, 8) => SampleEncoding.Pcm8,
            (WaveFormatEncoding.Pcm, 16) => SampleEncoding.Pcm16,
            (WaveFormatEncoding.Pcm, 24) => SampleEncoding.Pcm24,
            (WaveFormatEncoding.Pcm, 32) => SampleEncoding.Pcm32,
            _ => throw new NotSupportedException($"The output's format is not supported: {format}.")
        };
        return new AudioFormat(format.SampleRate, format.Channels, sample);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _enumerator.UnregisterEndpointNotificationCallback(_notifications);
        _enumerator.Dispose();
    }

    /// <summary>Turns the endpoint notifications that change the output list into one callback.</summary>
    private sealed class NotificationClient(Action changed) : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => changed();
        public void OnDeviceAdded(string pwstrDeviceId) => changed();
        public void OnDeviceRemoved(string deviceId) => changed();

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            if (flow == DataFlow.Render) changed();
        }

        /// <summary>Property changes (volume, names, formats) don't change the list: ignored.</summary>
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }
}
