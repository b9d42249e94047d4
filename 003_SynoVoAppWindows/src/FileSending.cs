using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SynoVo.Core;

namespace SynoVo.App.Windows;

// UI wysyłki plików: wybór przez OpenFileDialog i OpenFolderDialog, potwierdzenie i podsumowanie.
public static class FileSending
{
    public const string SendLabel = "Wyślij pliki";
    public const string FolderLabel = "Wyślij folder";
    public const string CancelLabel = "Anuluj wysyłanie";

    private const int MaxFiles = 5000;

    public static async Task RunAsync(Window owner, FileSendJob job, bool folder, Action<string> status)
    {
        var picked = folder ? PickFolder(owner) : PickFiles(owner);
        if (picked.Count > 0) await SendAsync(owner, job, picked, status);
    }

    public static async Task SendAsync(Window owner, FileSendJob job, IReadOnlyList<string> picked, Action<string> status)
    {
        // Expansion is capped at MaxFiles; truncated reports that the rest was dropped.
        var files = FileSelection.Expand(picked, out var truncated, MaxFiles);
        if (files.Count == 0)
        {
            MessageBox.Show(owner, "Nie znaleziono plików do wysłania.", "SynoVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A single file is sent without confirmation.
        if (files.Count > 1 && !Confirm(owner, files, truncated)) return;
        var lines = await job.SendAsync(files, status);
        // Zero lines means nothing was attempted, e.g. another send was already running.
        if (lines.Count == 0) return;
        status(lines[^1]);
        // Every line that is not a success mark counts as failed, including cancelled files.
        var failed = lines.Count(l => !l.StartsWith('✔'));
        var summary = failed == 0
            ? $"Wysłano {lines.Count} {Plural(lines.Count)}."
            : $"Wysłano {lines.Count - failed} z {lines.Count}, nie udało się {failed}.";
        // Only the first 30 result lines are listed, with an ellipsis for the rest.
        MessageBox.Show(owner, $"{summary}\n\n{string.Join("\n", lines.Take(30))}{(lines.Count > 30 ? "\n..." : "")}\n\nPliki trafiają do folderu odbioru u partnera.",
            "SynoVo – pliki", MessageBoxButton.OK, failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private static bool Confirm(Window owner, IReadOnlyList<OutgoingFile> files, bool truncated)
    {
        var text = $"Wysłać {files.Count} {Plural(files.Count)} o rozmiarze {Format.Size(FileSelection.TotalSize(files))}?";
        if (truncated) text += $"\n\nWybór jest większy niż {MaxFiles} plików; reszta zostanie pominięta.";
        return MessageBox.Show(owner, text, "SynoVo", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Polish plural forms: 1 plik; pliki when the count ends in 2 to 4 but not in 12 to 14, e.g.
    /// 2, 23 or 104; plików for the rest, e.g. 5, 12 or 25.
    /// </summary>
    internal static string Plural(int count) => count == 1 ? "plik"
        : count % 10 is >= 2 and <= 4 && count % 100 is not (>= 12 and <= 14) ? "pliki" : "plików";

    private static IReadOnlyList<string> PickFiles(Window owner)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Wyślij pliki do partnera" };
        return dialog.ShowDialog(owner) == true ? dialog.FileNames : Array.Empty<string>();
    }

    private static IReadOnlyList<string> PickFolder(Window owner)
    {
        var dialog = new OpenFolderDialog { Title = "Wyślij folder do partnera" };
        return dialog.ShowDialog(owner) == true ? [dialog.FolderName] : Array.Empty<string>();
    }
}
