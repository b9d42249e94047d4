namespace SynoVo.App;

using System;
using System.Collections.Generic;
using SynoVo.Core;

public sealed class MainModel
{
    public MainModel(string formattedId) => IdText = formattedId;
    public string IdText { get; }
    public string? Copied { get; private set; }
    public string PartnerId { get; set; } = "";
    public string Alias { get; set; } = "";
    public string StatusText { get; set; } = "offline";
    public IReadOnlyList<RecentSession> Recent { get; private set; } = Array.Empty<RecentSession>();
    public void SetRecent(IReadOnlyList<RecentSession> recent) => Recent = recent;
    public void CopyId() => Copied = IdText;
    /// <summary>
    /// Puts the stored ID into the partner field in display format, so HasValidPartner parses the
    /// same text a user would type.
    /// </summary>
    public void UseRecent(RecentSession session)
    {
        PartnerId = DeskId.Format(session.Id);
        Alias = session.Alias;
    }
    public bool HasValidPartner => DeskId.TryParse(PartnerId, out _);
}

public sealed class SettingsModel
{
    private readonly AppSettings _settings;
    public SettingsModel(AppSettings settings) => _settings = settings;
    public CodecPreference Codec
    {
        get => _settings.Codec;
        set => _settings.Codec = value;
    }
    public QualityProfile Profile
    {
        get => _settings.Profile;
        set => _settings.Profile = value;
    }
    public int MaxFps
    {
        get => _settings.MaxFps;
        set => _settings.MaxFps = value;
    }
    public ResolutionCap Resolution
    {
        get => _settings.Resolution;
        set => _settings.Resolution = value;
    }
    public bool AutoStart
    {
        get => _settings.AutoStart;
        set => _settings.AutoStart = value;
    }
    public bool StartMinimized
    {
        get => _settings.StartMinimized;
        set => _settings.StartMinimized = value;
    }
    public bool Unattended => _settings.Unattended;
    /// <summary>
    /// Enabling and confirming are passed through together so the settings decide whether an
    /// unconfirmed change takes effect.
    /// </summary>
    public void SetUnattended(bool enabled, bool confirmed) => _settings.SetUnattended(enabled, confirmed);
    public string UnattendedWarning =>
        "Każda osoba znająca identyfikator połączy się bez pytania.";
    public string SignalHost
    {
        get => _settings.SignalHost;
        set => _settings.SignalHost = value;
    }
    public string IncomingDirectory
    {
        get => _settings.IncomingDirectory;
        set => _settings.IncomingDirectory = value;
    }
}

public static class SessionBar
{
    /// <summary>
    /// Anything other than Direct, including any later path kind, is labelled as going through a
    /// server.
    /// </summary>
    public static string PathLabel(SynoVo.Net.SessionPathKind path) =>
        path == SynoVo.Net.SessionPathKind.Direct ? "Bezpośrednio" : "Przez serwer";
}

public sealed class OverlayModel
{
    public OverlayModel(ConnectionNotice notice)
    {
        Title = notice.Title;
        Secondary = notice.Secondary;
    }
    public string Title { get; }
    public string? Secondary { get; }
    public bool Visible { get; private set; } = true;
    /// <summary>
    /// The overlay only ever hides; a new connection needs a new model.
    /// </summary>
    public void Disconnect() => Visible = false;
}

/// <summary>
/// Maps a pointer position in a view of the given size to the 0..1 range on both axes, e.g. x=300
/// in width 1200 gives 0.25.
/// </summary>
public static class PointerMapping
{
    public static bool TryNormalize(double x, double y, double width, double height, bool clamp, out double normalizedX, out double normalizedY)
    {
        normalizedX = 0; normalizedY = 0;
        // A zero or negative size would divide by zero or flip the axis, so no position is
        // produced and both outputs stay 0.
        if (width <= 0 || height <= 0) return false;
        normalizedX = x / width; normalizedY = y / height;
        // With clamping, a pointer outside the view is pinned to the nearest edge and always
        // reported as valid.
        if (clamp)
        {
            normalizedX = Math.Clamp(normalizedX, 0, 1);
            normalizedY = Math.Clamp(normalizedY, 0, 1);
            return true;
        }
        // Without clamping, positions outside the view are rejected, but the computed values are
        // still left in the outputs.
        return normalizedX is >= 0 and <= 1 && normalizedY is >= 0 and <= 1;
    }
}
