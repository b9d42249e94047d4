namespace SynoVo.Core;

/// <summary>Wartość wpisu autostartu: ścieżka programu w cudzysłowie i start zminimalizowany.</summary>
public static class AutoStartPlan
{
    public static string RunValue(string exe) => $"\"{exe}\" --minimized";
}
