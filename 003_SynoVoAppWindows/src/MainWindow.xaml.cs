using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SynoVo.Core;
using SynoVo.Net;

namespace SynoVo.App.Windows;

public partial class MainWindow : Window
{
    private readonly SessionHost _host;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _status;
    private MainModel? _model;
    private HostSession? _hosting;
    private OverlayModel? _overlay;
    /// <summary>
    /// True while Partner_TextChanged rewrites Partner.Text, so the handler does not run on its own
    /// change.
    /// </summary>
    private bool _formatting;

    public MainWindow()
    {
        InitializeComponent();
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoVo");
        // Read here as well as in StartAsync: the signal address and the incoming folder are
        // needed before the host exists.
        var settings = new SettingsStore().Load(Path.Combine(directory, "settings.json"));
        SignalEndpoint.TryCreate(settings.SignalHost, out var uri);
        var args = Environment.GetCommandLineArgs();
        IPEndPoint? turn = null;
        var turnAt = Array.IndexOf(args, "--turn");
        // Only a value right after --turn is used; a missing or unparsable value leaves turn null.
        if (turnAt >= 0 && turnAt + 1 < args.Length && IPEndPoint.TryParse(args[turnAt + 1], out var parsed))
            turn = parsed;
        _host = new SessionHost(directory, uri, Environment.MachineName)
        {
            Display = new ScreenDisplay(),
            IncomingDirectory = IncomingFolder.Resolve(settings.IncomingDirectory),
            TurnOverride = turn,
            Log = new DiagnosticLog(),
        };
        // Ask runs on the UI thread and its answer comes back as a task the host can await from
        // any thread.
        _host.IncomingPrompt = (request, _) => Dispatcher.InvokeAsync(() => Ask(request)).Task;
        // Invoke blocks the raising thread until Host has set up the session; a null session is
        // ignored.
        _host.IncomingSession += session => Dispatcher.Invoke(() =>
        {
            if (session != null) Host(session);
        });
        // Not started until Window_Loaded, because ShowStatus dereferences _model, which exists
        // only from then.
        _status = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => ShowStatus(), Dispatcher);
        if (args.Contains(AutoStartRegistry.MinimizedArgument) || settings.StartMinimized)
            WindowState = WindowState.Minimized;
        Loaded += Window_Loaded;
        Closed += Window_Closed;
    }

    /// <summary>
    /// async void: every StartAsync failure is caught here, so the rest of the setup always runs.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await _host.StartAsync(_lifetime.Token);
        }
        catch (Exception ex)
        {
            // The host stays offline; connecting then fails with "offline".
            _host.Log.Write("Start: " + ex.Message);
            StatusLine.Text = "Nie udało się połączyć z serwerem sygnalizacji: " + ex.Message;
        }
        // The identity is loaded before registration, so the ID shows even when the server is
        // out of reach; only a failure before that leaves it blank.
        _model = new MainModel(DeskId.IsValid(_host.Id) ? _host.FormattedId : "—");
        _model.SetRecent(_host.Recent.Items);
        IdText.Text = _model.IdText;
        CopyButton.IsEnabled = DeskId.IsValid(_host.Id);
        RecentList.ItemsSource = _model.Recent;
        // Enabled only once _model exists, since the connect handlers use _model!.
        ConnectPanel.IsEnabled = true;
        ShowStatus();
        _status.Start();
    }

    private async void Window_Closed(object? sender, EventArgs e)
    {
        _status.Stop();
        // Cancelled before the awaits, so the host's work stops before it is disposed.
        _lifetime.Cancel();
        if (_hosting is { } hosting)
        {
            // Cleared before awaiting, so Host sees it is no longer current and does not dispose
            // the session a second time.
            _hosting = null;
            await hosting.DisposeAsync();
            await hosting.Session.DisposeAsync();
        }
        await _host.DisposeAsync();
    }

    private void ShowStatus()
    {
        // Any status not listed, an unknown one included, shows as no connection.
        _model!.StatusText = _host.Status switch
        {
            "online" => "Gotowy – czeka na połączenia",
            "connecting" => "Łączenie...",
            "in_session" => "W sesji",
            _ => "Brak połączenia z serwerem",
        };
        StatusText.Text = _model.StatusText;
    }

    private bool Ask(ConnectRequestEvent request)
    {
        // A minimized window would hide the question.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // An ID that is not a valid DeskId is shown as sent, unformatted.
        var id = DeskId.IsValid(request.FromId) ? DeskId.Format(request.FromId) : request.FromId;
        return MessageBox.Show(this, $"{request.FromName} ({id}) chce połączyć się z tym komputerem. Zezwolić?",
            "SynoVo", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_model!.IdText);
        _model.CopyId();
        StatusLine.Text = "Identyfikator skopiowany do schowka.";
    }

    private void Partner_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting Text below raises this handler again.
        if (_formatting || _model is null) return;
        var text = Partner.Text;
        // The caret is kept after the same number of digits it had before, so inserted or removed
        // separators do not move it.
        var digitsBeforeCaret = DeskId.DigitsOf(text[..Math.Min(Partner.CaretIndex, text.Length)]).Length;
        var formatted = DeskId.Group(DeskId.DigitsOf(text));
        if (formatted != text)
        {
            _formatting = true;
            try
            {
                Partner.Text = formatted;
                Partner.CaretIndex = DeskId.IndexAfterDigits(formatted, digitsBeforeCaret);
            }
            finally { _formatting = false; }
        }
        _model.PartnerId = formatted;
        ConnectButton.IsEnabled = _model.HasValidPartner;
    }

    private void Alias_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_model is not null) _model.Alias = Alias.Text;
    }

    private void RecentList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => UseRecent();

    private void UseRecent_Click(object sender, RoutedEventArgs e) => UseRecent();

    private void UseRecent()
    {
        if (RecentList.SelectedItem is not RecentSession item) return;
        _model!.UseRecent(item);
        Partner.Text = _model.PartnerId;
        Alias.Text = _model.Alias;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (!DeskId.TryParse(_model!.PartnerId, out var digits)) return;
        // A blank alias becomes null, so the window title falls back to the formatted ID.
        var alias = string.IsNullOrWhiteSpace(_model.Alias) ? null : _model.Alias.Trim();
        using var cancel = new CancellationTokenSource();
        var progressWindow = new ConnectProgressWindow { Owner = this };
        progressWindow.CancelRequested += (_, _) => cancel.Cancel();
        // Progress posts back to this (UI) thread.
        var progress = new Progress<string>(progressWindow.SetStatus);
        ConnectButton.IsEnabled = false;
        progressWindow.Show();
        SessionOutcome outcome;
        try
        {
            outcome = await _host.ConnectAsync(_model.PartnerId, alias, progress, cancel.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelling is reported like any other failure, with its own message.
            outcome = new SessionOutcome(null, "anulowano");
        }
        catch (Exception ex)
        {
            outcome = new SessionOutcome(null, ex.Message);
        }
        finally
        {
            // Runs on every path, so the progress window never stays open and the button is
            // re-enabled.
            progressWindow.Close();
            ConnectButton.IsEnabled = _model.HasValidPartner;
        }
        ShowStatus();
        if (outcome.Session is not { } session)
        {
            _host.Log.Write("Połączenie nieudane: " + outcome.Error);
            MessageBox.Show(this, "Nie udało się połączyć: " + outcome.Error, "SynoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _model.SetRecent(_host.Recent.Items);
        // A new list instance, so the ListBox shows the updated entries.
        RecentList.ItemsSource = _model.Recent.ToList();
        new RemoteWindow(session, _host.Settings, _host.Log, alias ?? DeskId.Format(digits)).Show();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
        => new SettingsWindow(_host.Settings, _host.SaveSettings, _host.Log) { Owner = this }.ShowDialog();

    /// <summary>
    /// async void: runs until the hosted session completes, then tears it down unless
    /// Disconnect_Click or closing already did.
    /// </summary>
    private async void Host(LiveSession session)
    {
        var hosting = new HostSession(session, Dispatcher, _host.Log);
        _hosting = hosting;
        // The notice panel shows only when the host has a notice.
        if (_host.Notice is { } notice)
        {
            _overlay = new OverlayModel(notice);
            NoticeTitle.Text = _overlay.Title;
            NoticeSecondary.Text = _overlay.Secondary ?? "";
            NoticePanel.Visibility = Visibility.Visible;
        }
        await hosting.Completion;
        // Disconnect_Click or closing has already cleaned up when this is no longer the current one.
        if (_hosting != hosting) return;
        _hosting = null;
        NoticePanel.Visibility = Visibility.Collapsed;
        await session.DisposeAsync();
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        // The panel is hidden even when nothing is being hosted.
        _overlay?.Disconnect();
        NoticePanel.Visibility = Visibility.Collapsed;
        if (_hosting is not { } hosting) return;
        // Cleared before awaiting, so Host's continuation skips its own cleanup.
        _hosting = null;
        await hosting.DisposeAsync();
        await hosting.Session.DisposeAsync();
    }
}
