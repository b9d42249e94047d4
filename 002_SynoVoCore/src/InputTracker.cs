/*
 * Tracks held keys by virtual key and scan code so they can all be released at once as key-up
 * events. Releasing also empties the set. A repeated key-down for the same pair stays a single
 * entry.
 */
namespace SynoVo.Core;

public readonly record struct KeyEvent(int VirtualKey, int ScanCode, bool Down);

public sealed class InputTracker
{
    readonly HashSet<(int VirtualKey, int ScanCode)> _held = [];

    public void KeyDown(int virtualKey, int scanCode) => _held.Add((virtualKey, scanCode));

    public void KeyUp(int virtualKey, int scanCode) => _held.Remove((virtualKey, scanCode));

    public IReadOnlyList<KeyEvent> ReleaseAll()
    {
        var events = _held.Select(key => new KeyEvent(key.VirtualKey, key.ScanCode, false)).ToArray();
        _held.Clear();
        return events;
    }
}
