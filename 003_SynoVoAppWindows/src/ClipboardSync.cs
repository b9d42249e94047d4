using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SynoVo.Core;
using SynoVo.Net;

namespace SynoVo.App.Windows;

// Synchronizacja schowka z partnerem. Odczyt schowka co 700 ms zastępuje WM_CLIPBOARDUPDATE;
// odebrany tekst ustawiamy z Applied(), bo inaczej ucieknie z powrotem do drugiej strony.
public sealed class ClipboardSync : IDisposable
{
    private readonly LiveSession _session;
    private readonly DiagnosticLog _log;
    private readonly DispatcherTimer _timer;
    private readonly ClipboardMirror _mirror = new();

    public ClipboardSync(LiveSession session, DiagnosticLog log)
    {
        _session = session;
        _log = log;
        // Priming in the constructor means clipboard text present at creation is never sent.
        _mirror.Prime(Read());
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    public void Apply(string text)
    {
        // Applied must run before SetText, otherwise the next poll sees the partner's text as a
        // local change and sends it back.
        _mirror.Applied(text);
        // Three attempts 30 ms apart on the UI thread, then the failure is only logged; at most
        // about 90 ms of blocking.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try { Clipboard.SetText(text); return; }
            catch (System.Runtime.InteropServices.ExternalException) { System.Threading.Thread.Sleep(30); }
        }
        _log.Write("Schowek zajęty, nie ustawiono tekstu od partnera.");
    }

    /// <summary>
    /// Dispose only stops the timer; the session is not owned here.
    /// </summary>
    public void Dispose() => _timer.Stop();

    private void Poll()
    {
        if (_session.IsEnded) { _timer.Stop(); return; }
        var text = Read();
        // ShouldSend rejects null, so text is non-null past this point.
        if (!_mirror.ShouldSend(text)) return;
        _ = SendAsync(text!);
    }

    private async Task SendAsync(string text)
    {
        try { await _session.SendClipboardAsync(text); }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
    }

    private static string? Read()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (System.Runtime.InteropServices.ExternalException) { return null; }
    }
}
