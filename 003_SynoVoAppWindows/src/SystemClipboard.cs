using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using SynoVo.Core;

namespace SynoVo.App.Windows;

public sealed class SystemClipboard : IClipboardText
{
    public string? Read()
    {
        // A locked clipboard reads as no text rather than throwing.
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (ExternalException) { return null; }
    }

    public void Write(string text)
    {
        // The clipboard can be held by another process; up to three tries 30 ms apart, after which
        // the text is silently dropped.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try { Clipboard.SetText(text); return; }
            catch (ExternalException) { Thread.Sleep(30); }
        }
    }
}
