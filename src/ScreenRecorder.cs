using ScreenRecorderLib;

namespace IPSnap;

/// <summary>
/// Enkel skärminspelning med ScreenRecorderLib.
/// MP4 med H.264, musmarkör med, utan ljud. Bildfrekvens 30 fps.
/// </summary>
internal sealed class ScreenRecorder
{
    private Recorder? _rec;
    public bool IsRecording { get; private set; }

    public event Action<string>? Completed;   // temp-sökväg till inspelad MP4
    public event Action<string>? Failed;

    public string Start()
    {
        // The name is stamped to the second, so two recordings started in the same second share a
        // path.
        var path = Path.Combine(Path.GetTempPath(), $"inspelning-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");

        var options = new RecorderOptions
        {
            // Hela den primära skärmen.
            SourceOptions = ScreenRecorderLib.SourceOptions.MainMonitor,
            OutputOptions = new OutputOptions
            {
                RecorderMode = RecorderMode.Video // bara video, inget ljud i denna build
            },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Encoder = new H264VideoEncoder(),       // Windows: MediaFoundation H.264 (HW-accel om tillgängligt)
                Framerate = 30,
                Bitrate = 8_000_000,
                IsHardwareEncodingEnabled = true,
                IsMp4FastStartEnabled = true            // flyttar moov-atomen till filstart för snabb uppladdning
            },
            AudioOptions = new AudioOptions { IsAudioEnabled = false },
            MouseOptions = new MouseOptions { IsMousePointerEnabled = true }
        };

        // The previous recording's recorder is released before a new one is created.
        _rec?.Dispose();
        _rec = Recorder.CreateRecorder(options);
        _rec.OnRecordingComplete += (_, e) =>
        {
            // IsRecording is cleared before the handlers run, so they already see the stopped
            // state.
            IsRecording = false;
            Completed?.Invoke(e.FilePath);
        };
        _rec.OnRecordingFailed += (_, e) =>
        {
            IsRecording = false;
            Failed?.Invoke(e.Error);
        };
        _rec.Record(path);
        // IsRecording is set only after Record returns, so it stays false if Record throws.
        IsRecording = true;
        return path;
    }

    public void Stop()
    {
        // Exceptions from Stop are swallowed. The result is reported only through Completed or
        // Failed.
        try { _rec?.Stop(); } catch { /* ignorera */ }
    }
}
