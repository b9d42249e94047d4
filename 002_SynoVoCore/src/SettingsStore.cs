/*
 * Holds the application's settings and reads and writes them as indented JSON. A missing file
 * gives the defaults. A loaded file whose SignalHost is empty or blank gets the default host back.
 * Saving writes a temporary file first and moves it over the target.
 */
using System.Text.Json;

namespace SynoVo.Core;

public sealed class AppSettings
{
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Same literal as SignalEndpoint.DefaultHost, so fresh settings and repaired ones start with
    /// the same host.
    /// </summary>
    public string SignalHost { get; set; } = "203.0.113.10";
    public QualityProfile Profile { get; set; } = QualityProfile.Balanced;
    public int MaxFps { get; set; } = 30;
    public ResolutionCap Resolution { get; set; } = ResolutionCap.P1080;
    public bool AutoStart { get; set; }
    public bool Unattended { get; set; }
    public bool NotifyOnConnect { get; set; } = true;
    public string IncomingDirectory { get; set; } = "";
    /// <summary>
    /// No initializer, so this starts at the enum's zero value.
    /// </summary>
    public CodecPreference Codec { get; set; }
    public bool StartMinimized { get; set; }
    /// <summary>
    /// Turning unattended mode on requires userConfirmed, and without it the call throws before
    /// anything changes. Turning it off never throws.
    /// </summary>
    public void SetUnattended(bool enabled, bool userConfirmed)
    {
        if (enabled && !userConfirmed)
            throw new InvalidOperationException(
                "Połączenie bez akceptacji wymaga potwierdzenia.");
        Unattended = enabled;
    }
}

public sealed class SettingsStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public AppSettings Load(string path)
    {
        if (!File.Exists(path)) return new AppSettings();
        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json)
            ?? new AppSettings();
        if (string.IsNullOrWhiteSpace(settings.SignalHost))
            settings.SignalHost = SignalEndpoint.DefaultHost;
        return settings;
    }

    public void Save(string path, AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        File.Move(temp, path, true);
    }
}
