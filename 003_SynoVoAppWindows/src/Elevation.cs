using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using static SynoVo.App.Windows.Native;

namespace SynoVo.App.Windows;

public static class Elevation
{
    /// <summary>
    /// TokenElevation value of the TOKEN_INFORMATION_CLASS enumeration.
    /// </summary>
    private const int TokenElevation = 20;

    // Czy ten proces działa z podniesionymi uprawnieniami.
    public static readonly bool Self = IsElevated((uint)Environment.ProcessId) == true;

    public static (string Name, bool? Elevated) Foreground()
    {
        var hwnd = GetForegroundWindow();
        // No foreground window gives an empty name and an unknown state.
        if (hwnd == IntPtr.Zero) return ("", null);
        GetWindowThreadProcessId(hwnd, out var pid);
        return (ProcessName(pid), IsElevated(pid));
    }

    /// <summary>
    /// Returns null when the process or token cannot be opened or queried, e.g. for an elevated
    /// process queried from a non-elevated one, so callers must treat null as unknown.
    /// </summary>
    public static bool? IsElevated(uint pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            if (!OpenProcessToken(process, TOKEN_QUERY, out var token)) return null;
            try
            {
                return GetTokenInformation(token, TokenElevation, out var elevated, sizeof(int), out _)
                    ? elevated != 0
                    : null;
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    private static string ProcessName(uint pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // Falls back to "pid N" when the image name cannot be read.
        if (process == IntPtr.Zero) return $"pid {pid}";
        try
        {
            var buffer = new StringBuilder(1024);
            // size is in and out: buffer capacity on entry, characters written on return.
            var size = buffer.Capacity;
            return QueryFullProcessImageName(process, 0, buffer, ref size)
                ? Path.GetFileName(buffer.ToString())
                : $"pid {pid}";
        }
        finally { CloseHandle(process); }
    }
}
