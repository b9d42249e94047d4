using System.Runtime.Versioning;
using System.Windows.Threading;
using SynoVo.Core;
using SynoVo.Net;

namespace SynoVo.App.Windows;

/// <summary>
/// The host side of one incoming session: streams this screen, plays the partner's input, answers
/// Ctrl+Alt+Del, shares the clipboard and reports input counts and the secure desktop each second.
/// Create it on the UI thread: the item loop and the report loop run there (the clipboard and
/// SendInput want it); only the streamer runs on a pool thread.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HostSession : IAsyncDisposable
{
    private const string SecureDesktopText =
        "Na komputerze zdalnym jest okno UAC albo ekran blokady. Obraz i sterowanie wrócą po jego zamknięciu.";

    private readonly DiagnosticLog _log;
    private readonly ScreenStreamer _streamer;
    private readonly ClipboardBridge _clipboard;
    private readonly InputInjector _input = new();
    private readonly CancellationTokenSource _stop = new();

    public HostSession(LiveSession session, Dispatcher dispatcher, DiagnosticLog log)
    {
        Session = session;
        _log = log;
        _streamer = new ScreenStreamer(session, new ScreenDisplay(), new JpegRectEncoder());
        _clipboard = new ClipboardBridge(session, dispatcher);
        Completion = RunAsync();
    }

    public LiveSession Session { get; }

    /// <summary>Completes when the session ends or the host session is disposed.</summary>
    public Task Completion { get; }

    /// <summary>Stops streaming and releases held keys; the session itself stays open.</summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await Completion;
    }

    private async Task RunAsync()
    {
        var token = _stop.Token;
        _clipboard.Start();
        var streaming = Task.Run(() => _streamer.RunAsync(token));
        var reporting = ReportAsync(token);
        try
        {
            await foreach (var item in Session.Items.ReadAllAsync(token))
                await HandleAsync(item, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Write("Udostępnianie: " + ex.Message);
        }
        finally
        {
            _stop.Cancel();
            _clipboard.Stop();
            _input.ReleaseKeys();
            // Both loops end quietly on cancellation; anything else was already logged.
            try { await Task.WhenAll(streaming, reporting); }
            catch (Exception ex) { _log.Write("Udostępnianie: " + ex.Message); }
        }
    }

    private async Task HandleAsync(SessionItem item, CancellationToken token)
    {
        switch (item)
        {
            case QualityItem quality:
                _streamer.Apply(quality);
                break;
            case KeyframeRequestItem:
                _streamer.RequestKeyframe();
                break;
            case InputItem key:
                _input.Inject(AgentInput.Key(key.VirtualKey, key.Down));
                break;
            case PointerItem pointer:
                _input.Inject(Pointer(pointer));
                break;
            case InputReleaseItem:
                _input.Inject(AgentInput.Release());
                break;
            case SasRequestItem:
                // Ctrl+Alt+Del needs the SynoVo service, which does not run beside this app.
                await Session.SendSasResultAsync(false, OperatingSystem.IsWindows() ? "service" : "not.windows", token);
                break;
            case ClipboardItem clip:
                _clipboard.Apply(clip.Text);
                break;
        }
    }

    /// <summary>
    /// AgentPointerAction reaches only the left and right buttons and one wheel. A press or
    /// release of any button therefore goes as LeftDown/LeftUp (RightDown/RightUp for the right
    /// one) with the button index in Button, and the horizontal wheel as Wheel with Button 1;
    /// InputInjector reads Button for those.
    /// </summary>
    private static AgentInput Pointer(PointerItem pointer) => AgentInput.Pointer(pointer.X, pointer.Y,
        pointer.Action switch
        {
            PointerAction.Down => pointer.Button == 1 ? AgentPointerAction.RightDown : AgentPointerAction.LeftDown,
            PointerAction.Up => pointer.Button == 1 ? AgentPointerAction.RightUp : AgentPointerAction.LeftUp,
            PointerAction.Wheel or PointerAction.HorizontalWheel => AgentPointerAction.Wheel,
            _ => AgentPointerAction.Move,
        },
        pointer.Action == PointerAction.HorizontalWheel ? 1 : pointer.Button, pointer.Delta);

    private async Task ReportAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        var secure = false;
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                await Session.SendInputStatsAsync(new InputStatsItem(_input.Received, _input.Injected,
                    _input.Failed, _input.LastError, Note()), token);
                // The status goes out only on a change: the text when the secure desktop appears,
                // an empty one when it is gone.
                if (ScreenCapture.SecureDesktopActive() == secure) continue;
                secure = !secure;
                await Session.SendStatusAsync(secure ? SecureDesktopText : "", token);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// SendInput cannot reach an elevated window from a process that is not elevated (UIPI), so
    /// the viewer is told why its input goes nowhere.
    /// </summary>
    private static string? Note()
    {
        var (name, elevated) = Elevation.Foreground();
        return elevated == true && !Elevation.Self
            ? $"Na komputerze zdalnym aktywne jest okno uruchomione jako administrator ({name}); SynoVo bez uprawnień administratora nie może nim sterować."
            : null;
    }
}
