using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Channels;
using System.Runtime.InteropServices;

namespace TextObserver.Wpf.Capture;

/// <summary>
/// Handles asynchronous capturing and encoding of animation frames.
/// </summary>
public sealed class ScreenshotSequenceRecorder : IDisposable
{
    private readonly Visual _target;
    private readonly Func<(int Width, int Height)> _getSize;
    private readonly DispatcherTimer _timer;
    
    private Channel<(int FrameIndex, BitmapSource Bitmap)> _channel;
    private CancellationTokenSource _cts;
    private Task _writerTask;

    private string _basePath = Strings.TmpDefaultBasePath;
    private readonly List<string> _tempFramePaths = new();
    private SequenceImageFormat _format;
    private int _frameIndex;
    private TimeSpan? _maxDuration;
    private DateTime _startedAt;

    /// <summary>
    /// Gets a value indicating whether the recorder is currently active.
    /// </summary>
    public bool IsRecording { get; private set; }

    /// <summary>
    /// Raised periodically while recording to signal progress.
    /// </summary>
    public event Action<int, TimeSpan> ProgressChanged;

    /// <summary>
    /// Raised when recording has finished and the output is fully assembled.
    /// </summary>
    public event Action<string> Completed;

    /// <summary>
    /// Raised when an error occurs during capture or encoding.
    /// </summary>
    public event Action<Exception> Failed;

    /// <summary>
    /// Initializes a new instance of the <see cref="ScreenshotSequenceRecorder"/> class.
    /// </summary>
    /// <param name="target">The WPF visual element to capture.</param>
    /// <param name="getSize">A function returning the current width and height of the visual.</param>
    public ScreenshotSequenceRecorder(Visual target, Func<(int Width, int Height)> getSize)
    {
        _target = target;
        _getSize = getSize;
        _timer = new DispatcherTimer(DispatcherPriority.Render);
        _timer.Tick += OnTick;
    }

    /// <summary>
    /// Starts recording a new sequence.
    /// </summary>
    /// <param name="basePath">The output base path.</param>
    /// <param name="format">The image format to output.</param>
    /// <param name="fps">The target framerate.</param>
    /// <param name="maxDuration">Maximum duration of the recording, or null for unlimited.</param>
    public void Start(string basePath, SequenceImageFormat format, double fps, TimeSpan? maxDuration)
    {
        if (IsRecording) return;

        _basePath = basePath;
        _format = format;
        _frameIndex = 0;
        _maxDuration = maxDuration;
        _startedAt = DateTime.UtcNow;
        _tempFramePaths.Clear();

        string? dir = Path.GetDirectoryName(basePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Setup channel to queue captured bitmaps
        _channel = Channel.CreateBounded<(int, BitmapSource)>(new BoundedChannelOptions(30)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleWriter = true,
            SingleReader = true
        });

        _cts = new CancellationTokenSource();
        // Encoding runs off the UI thread. The ticks only render and enqueue frames.
        _writerTask = Task.Run(() => WriterLoopAsync(_channel.Reader, _cts.Token));

        // Setup logical dispatcher timer
        _timer.Interval = TimeSpan.FromSeconds(1.0 / Math.Max(0.1, fps));
        _timer.Start();
        IsRecording = true;
    }

    private void OnTick(object sender, EventArgs e)
    {
        // The limit is checked before capturing, so no frame is taken once it is reached. About
        // fps × duration frames are recorded.
        if (_maxDuration.HasValue && DateTime.UtcNow - _startedAt >= _maxDuration.Value)
        {
            _ = StopAsync();
            return;
        }

        try
        {
            BitmapSource bitmap = CaptureFrame();
            // The index advances even when the write is dropped, so ProgressChanged counts capture
            // attempts rather than frames saved.
            _channel.Writer.TryWrite((_frameIndex, bitmap));
            _frameIndex++;

            ProgressChanged?.Invoke(_frameIndex, DateTime.UtcNow - _startedAt);
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex);
            // Any failed capture, such as a zero size, stops the whole recording.
            _ = StopAsync();
        }
    }

    private BitmapSource CaptureFrame()
    {
        var (width, height) = _getSize();
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException(Strings.FrameInvalidSize);
        }

        var rtb = new RenderTargetBitmap(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        
        rtb.Render(_target);
        rtb.Freeze(); // Freeze to make it cross-thread safe for channel transport
        return rtb;
    }

    private async Task WriterLoopAsync(ChannelReader<(int FrameIndex, BitmapSource Bitmap)> reader, CancellationToken ct)
    {
        try
        {
            await foreach (var (index, bitmap) in reader.ReadAllAsync(ct))
            {
                // Five-digit padding keeps ordinal name order equal to capture order for up to
                // 99999 frames. AssembleGifAsync relies on that order.
                string path = $"{_basePath}.{index:D5}.png";
                await using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(stream);
                }

                if (_format == SequenceImageFormat.AnimatedGif)
                {
                    // This list is filled on the writer thread. StopAsync reads it only after the
                    // writer task has finished.
                    _tempFramePaths.Add(path);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected during cancellation
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex);
        }
    }

    /// <summary>
    /// Stops capture and finishes assembling output files asynchronously.
    /// </summary>
    public async Task StopAsync()
    {
        // IsRecording is cleared first, so a second call from a tick or the caller returns right
        // away and does not complete the channel twice.
        if (!IsRecording) return;
        IsRecording = false;
        _timer.Stop();

        // Signal writer to complete
        _channel.Writer.Complete();

        if (_writerTask != null)
        {
            try
            {
                await _writerTask;
            }
            catch { }
        }

        string finalOutputPath = _basePath;

        try
        {
            if (_format == SequenceImageFormat.AnimatedGif)
            {
                finalOutputPath = await AssembleGifAsync();
            }

            // For PNG sequences the base path is reported as given, without a frame suffix.
            Completed?.Invoke(finalOutputPath);
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex);
        }
    }

    private async Task<string> AssembleGifAsync()
    {
        return await Task.Run(() =>
        {
            string gifPath = _basePath + Strings.RecordSequenceDefaultExtGif;
            var gifEncoder = new GifBitmapEncoder();

            // Ordinal sorting of the zero-padded names restores frame order.
            foreach (var path in _tempFramePaths.OrderBy(p => p, StringComparer.Ordinal))
            {
                using var fs = File.OpenRead(path);
                var decoder = new PngBitmapDecoder(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                gifEncoder.Frames.Add(BitmapFrame.Create(decoder.Frames[0]));
            }

            using (var gifFs = new FileStream(gifPath, FileMode.Create))
            {
                gifEncoder.Save(gifFs);
            }

            // Patch raw GIF to enable infinite loop (NETSCAPE 2.0 extension)
            PatchGifForInfiniteLoop(gifPath);

            // Cleanup frames
            foreach (var path in _tempFramePaths)
            {
                try { File.Delete(path); } catch { }
            }

            return gifPath;
        });
    }

    private static void PatchGifForInfiniteLoop(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length < 14) return;

        // Verify GIF89a or GIF87a header
        if (bytes[0] != (byte)'G' || bytes[1] != (byte)'I' || bytes[2] != (byte)'F')
            return;

        // 13 is the 6-byte signature plus the 7-byte logical screen descriptor. Byte 10 is the
        // descriptor's packed field: bit 0x80 flags a global colour table, and its low three bits
        // n give 2^(n+1) RGB entries. For example, n = 7 gives 256 × 3 = 768 bytes, so the offset
        // is 781.
        int offset = 13;
        if ((bytes[10] & 0x80) != 0)
        {
            int gctSize = 2 << (bytes[10] & 0x07);
            offset += gctSize * 3;
        }

        if (offset >= bytes.Length) return;

        byte[] netscapeExt = {
            0x21, 0xFF, 0x0B, // extension intro
            0x4E, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50, 0x45, 0x32, 0x2E, 0x30, // "NETSCAPE2.0"
            0x03, // block size
            0x01, // sub-block ID
            0x00, 0x00, // loop count 0 = infinite
            0x00 // block terminator
        };

        // Insert Application Extension block
        byte[] newBytes = new byte[bytes.Length + netscapeExt.Length];
        // The extension goes right after the header and colour table, ahead of the first image or
        // other block, where viewers look for it.
        Array.Copy(bytes, 0, newBytes, 0, offset);
        Array.Copy(netscapeExt, 0, newBytes, offset, netscapeExt.Length);
        Array.Copy(bytes, offset, newBytes, offset + netscapeExt.Length, bytes.Length - offset);

        File.WriteAllBytes(path, newBytes);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _timer.Stop();
        // Cancelling makes the writer stop with frames still queued. Completed is not raised and
        // temporary PNGs are left on disk.
        _cts?.Cancel();
    }
}
