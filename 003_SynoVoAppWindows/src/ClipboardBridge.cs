using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using SynoVo.Core;
using SynoVo.Net;

namespace SynoVo.App.Windows;

// Kierowca schowka: lokalny tekst idzie do partnera, tekst zdalny ląduje w schowku. Pętlę echa
// zamyka ClipboardMirror. Jeden odczyt co 700 ms (schowek nie ma powiadomień bez okna podsłuchu).
public sealed class ClipboardBridge
{
    private readonly LiveSession _session;
    private readonly IClipboardText _clipboard;
    private readonly DispatcherTimer _timer;
    private readonly ClipboardMirror _mirror = new();

    public ClipboardBridge(LiveSession session, Dispatcher dispatcher, IClipboardText? clipboard = null)
    {
        _session = session;
        _clipboard = clipboard ?? new SystemClipboard();
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(700)
        };
        _timer.Tick += (_, _) => Poll();
        // The timer stays stopped until Start so nothing is polled before the mirror is primed.
        _timer.Stop();
    }

    // Zawartość schowka sprzed startu nie jest wysyłana.
    public void Start()
    {
        // Priming records the current clipboard so text present before Start is not sent to the
        // partner.
        _mirror.Prime(_clipboard.Read());
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    public void Apply(string text)
    {
        // Marking the text as applied before writing it keeps the next poll from echoing it back
        // to the partner.
        _mirror.Applied(text);
        _clipboard.Write(text);
    }

    private void Poll()
    {
        // Polling stops itself once the session ends, even if Stop is never called.
        if (_session.IsEnded) { _timer.Stop(); return; }
        var text = _clipboard.Read();
        // ShouldSend returns true only for text, so the null-forgiving operator holds; the send is
        // not awaited so the tick returns at once.
        if (_mirror.ShouldSend(text)) _ = SendAsync(text!);
    }

    private async Task SendAsync(string text)
    {
        // Cancellation from an ending session is swallowed; other exceptions stay in the discarded
        // task.
        try { await _session.SendClipboardAsync(text); }
        catch (OperationCanceledException) { }
    }
}
