/*
 * Adapts encoding targets to measured loss and is called once per second. Sustained high loss
 * lowers frame rate, bitrate or resolution in rotation. Sustained low loss reverts the most recent
 * reduction. Each reduction pushes a closure that restores the old value onto a stack, so
 * reversals run in reverse order. The initial targets and the bitrate ceiling depend on the
 * profile.
 */
using SynoVo.Core;
using System;
using System.Collections.Generic;

namespace SynoVo.Media;

public sealed class QualityState
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; }
    public int BitrateKbps { get; set; }
    public bool SuggestH264 { get; set; }
}

public sealed class QualityController(QualityProfile profile, CodecPreference codec)
{
    private readonly CodecPreference _codec = codec;
    public QualityState State { get; } = profile switch
    {
        QualityProfile.Resource => new QualityState { Width = 1280, Height = 720, Fps = 30, BitrateKbps = 2000 },
        QualityProfile.Quality => new QualityState { Width = 1920, Height = 1080, Fps = 60, BitrateKbps = 12000 },
        _ => new QualityState { Width = 1920, Height = 1080, Fps = 30, BitrateKbps = 6000 }
    };
    public int BitrateCeiling { get; } = profile switch { QualityProfile.Resource => 4000, QualityProfile.Quality => 24000, _ => 12000 };
    private int _phase, _high, _low;
    private readonly Stack<Action> _undo = new();
    public void OnSecond(double lossRatio, bool relay)
    {
        if (_codec == CodecPreference.Jpeg && relay && lossRatio > 0.08) State.SuggestH264 = true;
        // Two consecutive seconds above 8% loss step down, and eight consecutive seconds below 1%
        // step up. Any second in between resets both counters.
        if (lossRatio > 0.08) { _low = 0; if (++_high >= 2) { StepDown(); _high = 0; } }
        else if (lossRatio < 0.01) { _high = 0; if (++_low >= 8) { StepUp(); _low = 0; } }
        else { _high = 0; _low = 0; }
    }
    private void StepDown()
    {
        for (int t = 0; t < 3; t++)
        {
            // _phase rotates through fps, bitrate and resolution. If the chosen one is already at
            // its floor, the loop tries the next and gives up after three tries without changing
            // anything.
            int step = _phase++ % 3;
            if (step == 0 && State.Fps > 15)
            {
                int prev = State.Fps;
                State.Fps = State.Fps >= 60 ? 30 : 15;
                _undo.Push(() => State.Fps = prev);
                return;
            }
            if (step == 1 && State.BitrateKbps > 500)
            {
                int prev = State.BitrateKbps;
                // Example: 6000 kbps becomes 4200, then 2940, and never goes below 500.
                State.BitrateKbps = Math.Max(500, (int)(State.BitrateKbps * 0.7));
                _undo.Push(() => State.BitrateKbps = prev);
                return;
            }
            if (step == 2 && State.Width > 640)
            {
                int pw = State.Width, ph = State.Height;
                if (State.Width > 1280)
                {
                    State.Width = 1280;
                    State.Height = 720;
                }
                else
                {
                    State.Width = 640;
                    State.Height = 360;
                }
                _undo.Push(() =>
                {
                    State.Width = pw;
                    State.Height = ph;
                });
                return;
            }
        }
    }
    private void StepUp()
    {
        if (_undo.Count == 0) return;
        _undo.Pop()();
        // Moving _phase back makes the next reduction retry the dimension that was just restored.
        _phase = Math.Max(0, _phase - 1);
    }
}
