namespace SynoVo.Core;

/// <summary>
/// Remembers the clipboard text last seen locally or applied from the partner, so only a real
/// local change is sent and the partner's text is never echoed back.
/// </summary>
public sealed class ClipboardMirror
{
    private string? _last;

    public void Prime(string? text) => _last = text;

    public void Applied(string text) => _last = text;

    public bool ShouldSend(string? text)
    {
        if (text is null || text == _last) return false;
        _last = text;
        return true;
    }
}
