using System.IO;
using System.Windows;
using SynoVo.Core;
using Microsoft.Win32;

namespace SynoVo.App.Windows;

public partial class SettingsWindow : Window
{
    private readonly SettingsModel _model;
    private readonly Action _saved;
    private readonly DiagnosticLog _log;
    private readonly System.Windows.Threading.DispatcherTimer _logTimer;

    public SettingsWindow(AppSettings settings, Action saved, DiagnosticLog log)
    {
        InitializeComponent();
        _model = new SettingsModel(settings);
        _saved = saved;
        _log = log;
        _logTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _logTimer.Tick += (_, _) => RefreshLog();
        // The log refreshes every half second only while the window is open; stopping on close
        // ends the ticks.
        Loaded += (_, _) => { RefreshLog(); _logTimer.Start(); };
        Closed += (_, _) => _logTimer.Stop();
        Codec.ItemsSource = Enum.GetValues<CodecPreference>();
        Profile.ItemsSource = Enum.GetValues<QualityProfile>();
        Resolution.ItemsSource = Enum.GetValues<ResolutionCap>();
        Resolution.SelectedItem = _model.Resolution;
        Fps.ItemsSource = new[] { 5, 10, 15, 30 };

        Codec.SelectedItem = _model.Codec;
        Profile.SelectedItem = _model.Profile;
        // A saved rate the list does not offer (say 20) would leave nothing selected, so 15 is
        // shown instead.
        Fps.SelectedItem = new[] { 5, 10, 15, 30 }.Contains(_model.MaxFps) ? _model.MaxFps : 15;
        AutoStart.IsChecked = _model.AutoStart;
        Minimized.IsChecked = _model.StartMinimized;
        Unattended.IsChecked = _model.Unattended;
        Warning.Text = _model.UnattendedWarning;
        // A missing value becomes the default server address.
        Server.Text = string.IsNullOrWhiteSpace(_model.SignalHost)
            ? "203.0.113.10"
            : _model.SignalHost;
        // The saved value as typed, not the folder currently in use: otherwise saving the window
        // for an unrelated setting would pin a folder the location setting was meant to follow.
        Incoming.Text = _model.IncomingDirectory;
        Incoming.ToolTip = $"Domyślnie: {IncomingFolder.Default}";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Anything else is refused before it reaches the settings.
        if (!SignalEndpoint.TryCreate(Server.Text, out _))
        {
            System.Windows.MessageBox.Show(this,
                "Podaj adres IP serwera sygnalizacji.", "SynoVo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Whitespace-only text becomes empty, which skips the check below and stores no folder of
        // its own.
        var folder = Incoming.Text.Trim();
        // A typed folder that cannot become this value is refused here, not normalized after the
        // window is closed: Save would otherwise report success and drop the typed text silently.
        if (folder.Length > 0 && !IncomingFolder.IsUsable(folder))
        {
            System.Windows.MessageBox.Show(this,
                "Folder odbieranych plików musi być pełną ścieżką, na przykład D:\\Pliki.",
                "SynoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _model.IncomingDirectory = folder;
        // Stored in its display form rather than exactly as typed.
        _model.SignalHost = SignalEndpoint.DisplayHost(Server.Text);
        // A missing selection falls back: codec to the enum's zero value, then Balanced, 15 frames
        // per second and full resolution.
        _model.Codec = Codec.SelectedItem as CodecPreference? ?? default;
        _model.Profile = Profile.SelectedItem as QualityProfile? ?? QualityProfile.Balanced;
        _model.MaxFps = Fps.SelectedItem as int? ?? 15;
        _model.Resolution = Resolution.SelectedItem as ResolutionCap? ?? ResolutionCap.Full;
        _model.AutoStart = AutoStart.IsChecked ?? false;
        _model.StartMinimized = Minimized.IsChecked ?? false;

        // Turning it on requires the explicit confirmation; turning it off never does.
        if (Unattended.IsChecked == true && !_model.Unattended)
        {
            var result = System.Windows.MessageBox.Show(this, _model.UnattendedWarning,
                "SynoVo", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Cancelling leaves unattended access off, and the checkbox is reset to the model so
            // the window shows what was kept.
            if (result == MessageBoxResult.OK)
                _model.SetUnattended(true, true);
            Unattended.IsChecked = _model.Unattended;
        }
        else if (Unattended.IsChecked != true)
        {
            // Switching off needs no prompt, so it is passed as already confirmed.
            _model.SetUnattended(false, true);
        }

        // The registry writes can fail for reasons outside the program (antivirus, policy); such a
        // failure is logged and the rest of the save goes on.
        try
        {
            AutoStartRegistry.Apply(_model.AutoStart);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            _log.Write($"Autouruchamianie: {exception.Message}");
        }
        // Runs even when the registry write failed. Setting DialogResult closes a window opened
        // with ShowDialog.
        _saved();
        DialogResult = true;
    }

    private void PickFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Folder odbieranych plików" };
        // The picker starts in the folder the typed text resolves to, but only if that folder
        // exists.
        var current = IncomingFolder.Resolve(Incoming.Text);
        if (Directory.Exists(current))
        {
            dialog.InitialDirectory = current;
        }
        if (dialog.ShowDialog(this).GetValueOrDefault())
        {
            Incoming.Text = dialog.FolderName;
        }
    }

    private void RefreshLog()
    {
        LogText.Text = _log.Text;
    }

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        var text = _log.Text;
        if (string.IsNullOrEmpty(text))
        {
            // A placeholder, so an empty log still puts visible text on the clipboard.
            text = "(pusty log)";
        }
        System.Windows.Clipboard.SetText(text);
        System.Windows.MessageBox.Show(this, "Log skopiowany do schowka.", "SynoVo",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
