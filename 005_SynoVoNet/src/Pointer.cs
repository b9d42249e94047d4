namespace SynoVo.Net;

/// <summary>Co robi wskaźnik; wartości idą przez sieć jako liczby.</summary>
public enum PointerAction { Move, Down, Up, Wheel, HorizontalWheel }

/// <summary>
/// Orders pointer samples across the reliable input channel and the unreliable move channel. Every
/// reliable sample is applied; an unreliable move is applied only when it is newer than every
/// sample seen so far, so a late move cannot drag the pointer back.
/// </summary>
public sealed class PointerOrder
{
    private long _newest;

    public bool Accept(long sequence, bool reliable)
    {
        if (!reliable && sequence <= _newest) return false;
        _newest = Math.Max(_newest, sequence);
        return true;
    }
}
