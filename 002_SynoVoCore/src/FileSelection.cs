namespace SynoVo.Core;

/// <summary>Plik do wysłania: pełna ścieżka u nas i ścieżka względna (z '/') u partnera.</summary>
public sealed record OutgoingFile(string FullPath, string RelativePath);

public static class FileSelection
{
    /// <summary>
    /// Picked files go by their names; a picked folder expands to all its files, with relative
    /// paths that start with the folder's name. At most [max] files, [truncated] says more were
    /// found.
    /// </summary>
    public static List<OutgoingFile> Expand(IEnumerable<string> picked, out bool truncated, int max)
    {
        var files = new List<OutgoingFile>();
        truncated = false;
        foreach (var path in picked)
        {
            var entries = Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Select(file =>
                    new OutgoingFile(file, Path.Combine(Path.GetFileName(Path.TrimEndingDirectorySeparator(path)),
                        Path.GetRelativePath(path, file)).Replace(Path.DirectorySeparatorChar, '/')))
                : File.Exists(path) ? [new OutgoingFile(path, Path.GetFileName(path))] : [];
            foreach (var entry in entries)
            {
                if (files.Count == max)
                {
                    truncated = true;
                    return files;
                }
                files.Add(entry);
            }
        }
        return files;
    }

    public static long TotalSize(IEnumerable<OutgoingFile> files) =>
        files.Sum(file => new FileInfo(file.FullPath).Length);
}

/// <summary>Rozmiar do pokazania użytkownikowi.</summary>
public static class Format
{
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };
}

/// <summary>Folder odbieranych plików: pusty wpis w ustawieniach oznacza domyślny.</summary>
public static class IncomingFolder
{
    public static string Default { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SynoVo");

    public static bool IsUsable(string? text) =>
        !string.IsNullOrWhiteSpace(text) && Path.IsPathFullyQualified(text.Trim());

    public static string Resolve(string? text) => IsUsable(text) ? text!.Trim() : Default;
}
