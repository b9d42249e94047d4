using System;
using Microsoft.Win32;
using SynoVo.Core;

namespace SynoVo.App.Windows;

// Wpis HKCU\...\Run: per-user, bez uprawnień administratora.
public static class AutoStartRegistry
{
    /// <summary>
    /// Per-user Run key under HKCU, so registering or removing needs no administrator rights.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SynoVo";

    public const string MinimizedArgument = "--minimized";

    public static void Apply(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // When the process path is unknown the value is removed even if enabled; DeleteValue with
        // false does not throw when absent.
        if (enabled && Environment.ProcessPath is { } exe)
            key.SetValue(ValueName, AutoStartPlan.RunValue(exe));
        else
            key.DeleteValue(ValueName, false);
    }
}
