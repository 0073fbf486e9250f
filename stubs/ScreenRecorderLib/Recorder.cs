// Stand-in for ScreenRecorderLib, which NuGet here doesn't serve and which needs Windows' Media Foundation.
// Only the members that src/ScreenRecorder.cs calls. Recording hands on to ffmpeg: x11grab of $DISPLAY
// into an H.264 MP4, without audio.
using System.Diagnostics;

namespace ScreenRecorderLib;

public sealed class Recorder : IDisposable
{
    private readonly RecorderOptions _options;
    private Process? _ffmpeg;
    private string? _lastError;

    private Recorder(RecorderOptions options) => _options = options;

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public static Recorder CreateRecorder(RecorderOptions options) => new(options);

    /// <summary>Startar ffmpeg; kastar om det inte går att starta.</summary>
    public void Record(string path)
    {
        var video = _options.VideoEncoderOptions ?? new VideoEncoderOptions();
        var mouse = _options.MouseOptions?.IsMousePointerEnabled ?? true;
        var args = $"-y -nostats -loglevel error -f x11grab -draw_mouse {(mouse ? 1 : 0)} -framerate {video.Framerate} " +
                   $"-i {Environment.GetEnvironmentVariable("DISPLAY")} -an -c:v libx264 -pix_fmt yuv420p -b:v {video.Bitrate} " +
                   (video.IsMp4FastStartEnabled ? "-movflags +faststart " : "") + $"\"{path}\"";
        var ffmpeg = new Process
        {
            StartInfo = new ProcessStartInfo("ffmpeg", args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            },
            EnableRaisingEvents = true,
        };
        ffmpeg.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _lastError = e.Data; };
        // Exited comes on a background thread, as the real library's events do.
        ffmpeg.Exited += (_, _) =>
        {
            ffmpeg.WaitForExit(); // stderr is read to its end
            if (ffmpeg.ExitCode == 0 && File.Exists(path))
                OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(path));
            else
                OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(_lastError ?? $"ffmpeg avslutades med kod {ffmpeg.ExitCode}"));
        };
        ffmpeg.Start();
        ffmpeg.BeginErrorReadLine();
        _ffmpeg = ffmpeg;
    }

    /// <summary>Ber ffmpeg avsluta filen (q på dess standard in).</summary>
    public void Stop()
    {
        _ffmpeg?.StandardInput.Write("q");
        _ffmpeg?.StandardInput.Flush();
    }

    /// <summary>Släpper ffmpeg-processens resurser.</summary>
    public void Dispose() => _ffmpeg?.Dispose();
}

public sealed class RecordingCompleteEventArgs(string filePath) : EventArgs
{
    public string FilePath { get; } = filePath;
}

public sealed class RecordingFailedEventArgs(string error) : EventArgs
{
    public string Error { get; } = error;
}

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public OutputOptions? OutputOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public MouseOptions? MouseOptions { get; set; }
}

/// <summary>x11grab tar hela X-skärmen, som här är den primära.</summary>
public sealed class SourceOptions
{
    public static SourceOptions MainMonitor { get; } = new();
}

public enum RecorderMode { Video }

public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
}

public sealed class H264VideoEncoder;

public sealed class VideoEncoderOptions
{
    public H264VideoEncoder? Encoder { get; set; }
    public int Framerate { get; set; } = 30;
    public int Bitrate { get; set; } = 8_000_000;
    /// <summary>Här kodar libx264 alltid i mjukvara.</summary>
    public bool IsHardwareEncodingEnabled { get; set; }
    public bool IsMp4FastStartEnabled { get; set; }
}

/// <summary>Ljud spelas aldrig in här (-an).</summary>
public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
}

public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; } = true;
}
