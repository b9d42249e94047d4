namespace SynoVo.Core;

/// <summary>
/// Ścieżki względne przychodzące z protokołu: wynik musi leżeć w [root]. Ścieżki
/// z dyskiem lub dwukropkiem albo wychodzące poza [root] są odrzucane.
/// </summary>
public static class FilePathSafety
{
    public static bool TryResolve(string root, string relative, out string fullPath)
    {
        fullPath = "";
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
        {
            return false;
        }
        // Dowolny dwukropek to strumień alternatywny albo urządzenie, nie zwykły plik w folderze.
        if (relative.Contains(':'))
        {
            return false;
        }
        // Normalising both paths resolves ".." segments before the prefix check.
        var rootFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(rootFull, relative));
        // The trailing separator is added so that a sibling such as "root2" does not pass as lying
        // inside "root"; the ordinal comparison is case-sensitive.
        if (!full.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.Ordinal) && full != rootFull)
        {
            return false;
        }
        fullPath = full;
        return true;
    }
}
