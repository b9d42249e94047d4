using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SynoVo.Core;
using SynoVo.Net;

namespace SynoVo.App.Windows;

// Wysyłka plików do partnera, po kolei, z postępem i anulowaniem. Naraz biegnie tylko jedna wysyłka.
public sealed class FileSendJob
{
    private readonly LiveSession _session;
    private readonly DiagnosticLog _log;
    private readonly Dispatcher _dispatcher;
    private CancellationTokenSource? _transfer;

    public FileSendJob(LiveSession session, DiagnosticLog log, Dispatcher dispatcher)
    {
        (_session, _log, _dispatcher) = (session, log, dispatcher);
    }

    /// <summary>
    /// Busy is true from the start to the end of a single SendAsync call.
    /// </summary>
    public bool Busy => _transfer is not null;

    public void Cancel() => _transfer?.Cancel();

    // Status: bieżący postęp wysyłki. Zwrot: linie ✔/✘ wyniku dla każdego pliku.
    public async Task<IReadOnlyList<string>> SendAsync(IReadOnlyList<OutgoingFile> files, Action<string> status)
    {
        var lines = new List<string>();
        // An empty list or a send already running returns no lines, so callers treat zero lines as
        // nothing done.
        if (files.Count == 0 || _transfer is not null) return lines;
        using var transfer = new CancellationTokenSource();
        // Set before the first await so a concurrent call sees Busy and Cancel reaches this
        // transfer.
        _transfer = transfer;
        try
        {
            var index = 0;
            foreach (var file in files)
            {
                index++;
                var label = files.Count > 1 ? $"{file.RelativePath} ({index} z {files.Count})" : file.RelativePath;
                // After cancelling, the remaining files are still listed as cancelled so every
                // file gets a result line.
                if (transfer.IsCancellationRequested) { lines.Add($"✘ {file.RelativePath} – anulowano"); continue; }
                FileDeliveredItem result;
                try
                {
                    // FileShare.ReadWrite and Delete let the file stay in use by other programs
                    // while it is read.
                    await using var stream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, useAsync: true);
                    var size = stream.Length;
                    var started = DateTime.UtcNow;
                    // Progress reports are limited to one per 250 ms on the dispatcher so the
                    // status text does not flood the UI.
                    var progress = new ThrottledProgress(_dispatcher, TimeSpan.FromMilliseconds(250), sent =>
                        status(Describe(label, sent, size, started)));
                    status($"Wysyłam {label}...");
                    _log.Write($"Wysyłanie pliku {file.FullPath} ({size} B) jako {file.RelativePath}.");
                    result = await _session.SendFileAsync(file.RelativePath, stream, size, progress, transfer.Token);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    result = new FileDeliveredItem(Guid.Empty, file.RelativePath, false, ex.Message);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from an ended session is reported differently from the user
                    // cancelling.
                    result = new FileDeliveredItem(Guid.Empty, file.RelativePath, false,
                        _session.IsEnded ? "sesja zakończona" : "anulowano");
                }
                var line = result.Ok ? $"✔ {file.RelativePath}" : $"✘ {file.RelativePath} – {result.Error}";
                _log.Write($"Plik: {line}");
                lines.Add(line);
                // Once the session ends the loop stops, so later files get no line at all.
                if (_session.IsEnded) break;
            }
        }
        finally { _transfer = null; }
        return lines;
    }

    private static string Describe(string label, long sent, long size, DateTime started)
    {
        // Elapsed time is floored at 0.1 s to avoid division by zero; e.g. 5 MB sent in 2 s gives
        // 2.5 MB/s, and with 10 MB total 2 s remain, shown as 0:02.
        var speed = sent / Math.Max(0.1, (DateTime.UtcNow - started).TotalSeconds);
        var remaining = speed > 0 ? TimeSpan.FromSeconds((size - sent) / speed) : TimeSpan.Zero;
        var time = remaining.TotalHours >= 1 ? remaining.ToString(@"h\:mm\:ss") : remaining.ToString(@"m\:ss");
        // Max(1, size) keeps an empty file from dividing by zero; it shows 0%.
        return $"Wysyłam {label}: {Format.Size(sent)} z {Format.Size(size)} ({100.0 * sent / Math.Max(1, size):0}%, {Format.Size((long)speed)}/s, zostało {time})";
    }
}
