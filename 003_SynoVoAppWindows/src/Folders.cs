using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SynoVo.App.Windows;

public static class Folders
{
    public static void Open(string path)
    {
        // A missing folder is ignored, and a failed Explorer start is swallowed, so Open never
        // throws for these cases.
        if (!Directory.Exists(path)) return;
        try
        {
            // The path is quoted so spaces stay one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Win32Exception) { }
        catch (InvalidOperationException) { }
    }
}
