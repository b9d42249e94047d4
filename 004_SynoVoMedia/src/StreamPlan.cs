/*
 * Builds pacing and JPEG settings from a quality profile, a frame-rate limit, a resolution cap and
 * relay use. It then derives the pause to take after sending each frame.
 */
using SynoVo.Core;
using System;

namespace SynoVo.Media;

public sealed record StreamPlan(int MaxHeight, int JpegQuality, int Fps, int BytesPerSecond)
{
    public VideoQuality Quality { get; init; } = new VideoQuality(JpegQuality, false, 0, TimeSpan.Zero);
    public static StreamPlan For(QualityProfile profile, int maxFps, ResolutionCap resolution, bool relay)
    {
        int cap = resolution switch
        {
            ResolutionCap.P1080 => 1080,
            ResolutionCap.P720 => 720,
            _ => 0
        };
        var (height, jpeg, precise, minBlock, frameMs, fps, bps) = profile switch
        {
            QualityProfile.Resource => (720, 55, false, 82, 600, 30, 2_500_000),
            QualityProfile.Quality => (0, 85, true, 95, 250, 24, 8_000_000),
            _ => (1080, 70, false, 90, 300, 30, 4_000_000)
        };
        if (relay) bps /= 2;
        // Height 0 means no limit, so a cap applies only when one is set. Example: the Quality
        // profile (0) with P720 gives 720.
        int maxHeight = cap == 0 ? height : height == 0 ? cap : Math.Min(cap, height);
        // The result stays within 1 to 30 fps, and a non-positive maxFps keeps the profile value.
        int fpsValue = Math.Clamp(Math.Min(fps, maxFps <= 0 ? fps : maxFps), 1, 30);
        return new StreamPlan(maxHeight, jpeg, fpsValue, bps) { Quality = new VideoQuality(jpeg, precise, minBlock, TimeSpan.FromMilliseconds(frameMs)) };
    }
    public TimeSpan FrameInterval => TimeSpan.FromSeconds(1.0 / Fps);
    public TimeSpan PauseAfter(int frameBytes)
    {
        // Example: 400000 bytes at 4000000 B/s takes 100 ms, which is longer than about 33 ms at
        // 30 fps, so the pause is 100 ms.
        var frame = TimeSpan.FromSeconds(frameBytes / (double)BytesPerSecond);
        return frame > FrameInterval ? frame : FrameInterval;
    }
}
