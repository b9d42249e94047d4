using SynoVo.Capture;
using SynoVo.Core;
using SynoVo.Media;

namespace SynoVo.Net;

/// <summary>The host's picture: captures the display, sends what changed as tile frames at the
/// pace of the viewer's requested plan, and with a current-protocol peer keeps within what the
/// viewer has acknowledged.</summary>
public sealed class ScreenStreamer(LiveSession session, IDisplaySource display, IRectEncoder encoder)
{
    /// <summary>How long one wait lasts while flow control holds a frame back.</summary>
    private static readonly TimeSpan HoldStep = TimeSpan.FromMilliseconds(5);

    private readonly DeltaEncoder _delta = new(encoder);
    private readonly VideoFlowControl _flow = new();
    private readonly QualityGovernor _governor = new();
    // The settings defaults hold until the viewer asks for something else.
    private QualityItem _requested = new(QualityProfile.Balanced, 30, ResolutionCap.P1080);
    private int _keyframe;
    private byte[] _bgra = [], _scaled = [];

    /// <summary>Takes effect from the next frame.</summary>
    public void Apply(QualityItem item) => Volatile.Write(ref _requested, item);

    public void RequestKeyframe() => Volatile.Write(ref _keyframe, 1);

    /// <summary>Runs until the token fires or the session ends; neither is an error.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        session.VideoAckReceived = ack => _flow.OnAck(ack, DateTimeOffset.UtcNow);
        List<uint> confirmed = [], lost = [];
        try
        {
            while (!cancellationToken.IsCancellationRequested && !session.IsEnded)
            {
                QualityItem requested = Volatile.Read(ref _requested);
                StreamPlan plan = StreamPlan.For(requested.Profile, requested.MaxFps, requested.Resolution, session.Path == SessionPathKind.Relay);
                // An older peer sends no acknowledgements, so only a current one is held to them.
                bool modern = session.Modern, held = false;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                while (modern)
                {
                    // Frames that went unanswered are repaired with a whole picture, as the viewer
                    // cannot apply anything drawn on top of them.
                    _flow.Collect(now, confirmed, lost);
                    if (lost.Count > 0) RequestKeyframe();
                    confirmed.Clear();
                    lost.Clear();
                    if (_flow.CanSend(now)) break;
                    held = true;
                    await Task.Delay(HoldStep, cancellationToken).ConfigureAwait(false);
                    if (session.IsEnded) return;
                    now = DateTimeOffset.UtcNow;
                }
                if (modern) _governor.Sample(held, now);

                var (frame, width, height) = Capture(plan.MaxHeight);
                VideoQuality quality = plan.Quality.WithMotionOffset(_governor.Offset);
                TileUpdate? update = _delta.Encode(frame, width, height, quality, Interlocked.Exchange(ref _keyframe, 0) == 1, now);
                int bytes = 0;
                if (update is not null)
                {
                    byte[] encoded = update.Frame.Encode();
                    await session.SendVideoAsync(encoded, update.Keyframe, update.FrameId, CodecPreference.Jpeg, cancellationToken).ConfigureAwait(false);
                    if (modern) _flow.OnSent(update.FrameId, encoded.Length, DateTimeOffset.UtcNow);
                    bytes = encoded.Length;
                }
                // With nothing to send the pause is one frame interval.
                await Task.Delay(plan.PauseAfter(bytes), cancellationToken).ConfigureAwait(false);
            }
        }
        // A send racing the session's teardown meets a disposed link rather than a cancellation.
        catch (Exception failure) when (failure is OperationCanceledException || session.IsEnded) { }
    }

    /// <summary>The primary display as BGRA, scaled down to <paramref name="maxHeight"/> when it
    /// is taller (0 means no cap). The buffers are reused, as the encoder keeps its own copy.</summary>
    private (byte[] Frame, int Width, int Height) Capture(int maxHeight)
    {
        RawFrame raw = display.Capture(0);
        byte[] bgra = Fit(ref _bgra, raw.Width * raw.Height * 4);
        for (int i = 0, o = 0; o < bgra.Length; i += 3, o += 4)
        {
            bgra[o] = raw.Pixels[i + 2];
            bgra[o + 1] = raw.Pixels[i + 1];
            bgra[o + 2] = raw.Pixels[i];
            bgra[o + 3] = 255;
        }
        if (maxHeight == 0 || raw.Height <= maxHeight) return (bgra, raw.Width, raw.Height);
        // The width keeps the aspect ratio and is rounded down to even, as the codecs prefer; for
        // example 2000 x 1500 under a 720 cap gives 960 x 720.
        int height = maxHeight;
        int width = Math.Max(1, (int)((long)raw.Width * height / raw.Height) & ~1);
        byte[] scaled = Fit(ref _scaled, width * height * 4);
        BoxScaler.Downscale(bgra, raw.Width, raw.Height, scaled, width, height);
        return (scaled, width, height);
    }

    private static byte[] Fit(ref byte[] buffer, int length) => buffer.Length == length ? buffer : buffer = new byte[length];
}
