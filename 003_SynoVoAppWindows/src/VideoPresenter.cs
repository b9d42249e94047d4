using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SynoVo.Media;
using SynoVo.Net;

namespace SynoVo.App.Windows;

/// <summary>
/// Turns received frames into pixels, on a thread of its own.
///
/// Decoding happens on one thread, in arrival order: stale pixels must never be put on top of
/// newer ones. A frame that cannot be applied asks the host for a keyframe, one second apart.
/// </summary>
public sealed class VideoPresenter : IDisposable
{
    private readonly LiveSession _session;
    private readonly Dispatcher _dispatcher;
    private readonly Action<WriteableBitmap> _show;
    private readonly Action<string> _log;
    /// <summary>
    /// Unbounded and first-in first-out, so the single consumer sees frames in arrival order.
    /// </summary>
    private readonly BlockingCollection<VideoItem> _queue = new(new ConcurrentQueue<VideoItem>());
    private WriteableBitmap? _canvas;
    private int _width;
    private int _height;
    private int _applied;
    /// <summary>JPEG frames waiting in the queue; all but the newest are skipped.</summary>
    private int _legacyQueued;
    private DateTime _keyframeAskedAt = DateTime.MinValue;
    private static readonly TimeSpan KeyframeRequestGap = TimeSpan.FromSeconds(1);
    private string? _lastError;

    public VideoPresenter(LiveSession session, Dispatcher dispatcher, Action<WriteableBitmap> show, Action<string> log)
    {
        _session = session;
        _dispatcher = dispatcher;
        _show = show;
        _log = log;
        // A background thread does not keep the process alive, and being the only consumer it
        // keeps decoding in order.
        new Thread(Run) { IsBackground = true, Name = "SynoVo video" }.Start();
    }

    /// <summary>The picture's real size, once one has been built.</summary>
    public (int width, int height) Size => (Volatile.Read(ref _width), Volatile.Read(ref _height));

    /// <summary>Frames put on screen since this was last called: zero means pixels are stale.</summary>
    public int TakeApplied() => Interlocked.Exchange(ref _applied, 0);

    public void Enqueue(VideoItem item)
    {
        if (!TileFrame.IsTileFrame(item.Payload))
        {
            // Counted here and decremented in Process, so Process can tell whether a newer JPEG
            // frame waits behind the current one.
            Interlocked.Increment(ref _legacyQueued);
        }
        // Once Dispose has completed adding, TryAdd throws; frames arriving after that are
        // dropped.
        try { _queue.TryAdd(item); } catch (InvalidOperationException) { }
    }

    public void Dispose() => _queue.CompleteAdding();

    private void Run()
    {
        // Ends after Dispose, once the remaining items have been drained.
        foreach (var item in _queue.GetConsumingEnumerable())
        {
            try
            {
                Process(item);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the thread; no later frame is processed.
                return;
            }
            catch (Exception exception)
            {
                // Parallel.For wraps failures in an AggregateException; the inner one names the
                // real cause.
                var cause = exception is AggregateException { InnerException: { } inner } ? inner : exception;
                var message = $"Obraz: {cause.GetType().Name}: {cause.Message}";
                // A failure repeating the previous message is logged once, so a broken stream does
                // not flood the log.
                if (message != _lastError)
                {
                    _log(message);
                }
                _lastError = message;
                // The frame could not be applied; the stream is out of step until a keyframe comes.
                RequestKeyframe();
            }
        }
    }

    private void Process(VideoItem item)
    {
        // A payload holding a tile frame takes the tile path; any other payload is a whole JPEG
        // picture.
        if (TileFrame.IsTileFrame(item.Payload))
        {
            var frame = TileFrame.Decode(item.Payload);
            // The rectangles are disjoint and decode touches only its own, so on a large frame
            // they are decoded in parallel. Small frames stay inline.
            var rects = new (Int32Rect Rect, byte[] Pixels)[frame.Rects.Count];
            // 48 * 1024 is 49,152 bytes of payload data.
            if (rects.Length > 1 && frame.DataBytes > 48 * 1024)
            {
                Parallel.For(0, rects.Length, i =>
                {
                    var part = frame.Rects[i];
                    // Each index writes only its own slot, so the array needs no locking.
                    rects[i] = (new Int32Rect(part.Rect.X, part.Rect.Y, part.Rect.Width, part.Rect.Height),
                        Pixels(part));
                });
            }
            else
            {
                for (var i = 0; i < rects.Length; i++)
                {
                    var part = frame.Rects[i];
                    rects[i] = (new Int32Rect(part.Rect.X, part.Rect.Y, part.Rect.Width, part.Rect.Height),
                        Pixels(part));
                }
            }
            // A freshly built canvas painted by a frame that is not a reset is incomplete, so a
            // keyframe is asked for.
            if (Paint(frame.Width, frame.Height, rects) && !frame.Reset)
            {
                RequestKeyframe();
            }
            // Credit is returned only after the bytes are on screen.
            Observe(_session.SendVideoAckAsync(item.FrameId, CancellationToken.None));
            return;
        }
        // Only the newest queued JPEG frame is ever shown, so a second one already waiting
        // replaces this one. Tile frames are never dropped this way — a rectangle already decoded
        // must reach the canvas, or pixels are lost.
        if (Interlocked.Decrement(ref _legacyQueued) > 0)
        {
            return;
        }
        // The decoder only supplies the picture's size; the pixels come from
        // JpegRectEncoder.Decode.
        var decoder = new JpegBitmapDecoder(new MemoryStream(item.Payload, writable: false),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var width = decoder.Frames[0].PixelWidth;
        var height = decoder.Frames[0].PixelHeight;
        // The whole picture is painted as one rectangle at the origin.
        Paint(width, height, [(new Int32Rect(0, 0, width, height), JpegRectEncoder.Decode(item.Payload, width, height))]);
    }

    private static byte[] Pixels(TileRect rect)
    {
        switch (rect.Format)
        {
            case TileFormat.Jpeg:
                return JpegRectEncoder.Decode(rect.Data, rect.Rect.Width, rect.Rect.Height);
            case TileFormat.RawBgra:
                // Used as is, so the data must already be packed at Width * 4 bytes per row.
                return rect.Data;
            case TileFormat.Solid:
            {
                // One colour across the whole rectangle: flood-filled, not sent or encoded.
                var pixels = new byte[rect.Rect.Area * 4L];
                // The first four bytes of Data are one pixel, repeated; Data shorter than four
                // bytes throws.
                MemoryMarshal.Cast<byte, uint>(pixels.AsSpan()).Fill(BitConverter.ToUInt32(rect.Data));
                return pixels;
            }
            default:
                throw new InvalidDataException("Nieznany format prostokąta.");
        }
    }

    /// <summary>
    /// Returns whether the backing bitmap was (re)created.
    /// </summary>
    private bool Paint(int width, int height, (Int32Rect Rect, byte[] Pixels)[] rects)
    {
        var created = false;
        // Invoke waits for the UI thread, so a frame is fully painted before the next is decoded.
        _dispatcher.Invoke(() =>
        {
            // A new size means a new bitmap.
            if (_canvas is null || _canvas.PixelWidth != width || _canvas.PixelHeight != height)
            {
                _canvas = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                created = true;
                // The host is handed the new bitmap; the old one is not written to again.
                _show(_canvas);
            }
            foreach (var (rect, pixels) in rects)
            {
                // Each rectangle's pixels are packed, so the stride is the rectangle's width.
                _canvas.WritePixels(rect, pixels, rect.Width * 4, 0);
            }
        }, DispatcherPriority.Render);
        // Published after painting, so Size reports the picture actually on screen.
        Volatile.Write(ref _width, width);
        Volatile.Write(ref _height, height);
        Interlocked.Increment(ref _applied);
        return created;
    }

    private void RequestKeyframe()
    {
        // Called only from the video thread, so the timestamp needs no locking.
        if (DateTime.UtcNow - _keyframeAskedAt < KeyframeRequestGap)
        {
            return;
        }
        _keyframeAskedAt = DateTime.UtcNow;
        Observe(_session.RequestKeyframeAsync(CancellationToken.None));
    }

    private static void Observe(Task task)
    {
        // Fire-and-forget; reading the exception keeps a failure from going unobserved.
        task.ContinueWith(t => t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }
}
