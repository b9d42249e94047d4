/*
 * Shows one live remote-control session in a WPF window: a single async loop started on Loaded
 * reads session items (video, clipboard, status, host input reports, file results) and updates the
 * UI, while local mouse and keyboard events are turned into pointer and key messages sent through
 * the session. Mouse moves are buffered in _pendingMove and flushed by a 16 ms dispatcher timer,
 * and a 1 s timer rebuilds the statistics line and logs input counters from time to time. Every
 * outgoing input task passes through Fire, which counts sends, successes and failures. Held keys
 * and buttons are tracked so that deactivation or closing can release them on the host, and
 * closing stops the timers and helpers before the session is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using SynoVo.Core;
using SynoVo.Media;
using SynoVo.Net;

namespace SynoVo.App.Windows;

public partial class RemoteWindow : Window
{
    /// <summary>
    /// Period of the move flush timer: at most one Move message per tick, about 62 per second,
    /// however many MouseMove events arrive in between.
    /// </summary>
    private static readonly TimeSpan MoveInterval = TimeSpan.FromMilliseconds(16);

    private readonly LiveSession _session;
    private readonly AppSettings _settings;
    private readonly DiagnosticLog _log;
    private readonly ClipboardBridge _clipboard;
    /// <summary>
    /// _keys holds virtual-key codes currently pressed and _buttons the indices from ButtonIndex;
    /// key-up and mouse-up are forwarded only for members, so a release whose press was never seen
    /// here is dropped.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _keys = new(), _buttons = new();
    private readonly DispatcherTimer _stats, _moves;
    private readonly VideoPresenter _presenter;
    /// <summary>
    /// Video payload bytes since the last stats tick; UpdateStats shows it divided by 1024 as KB/s
    /// and then resets it, which matches the one-second timer period.
    /// </summary>
    private long _bytes;
    private DateTime _lastFrame = DateTime.MinValue;
    /// <summary>
    /// Newest unsent cursor position in Screen coordinates, or null when nothing is pending; each
    /// MouseMove overwrites it, so only the last position before a tick is sent.
    /// </summary>
    private Point? _pendingMove;
    /// <summary>
    /// Set in Window_Closed only when the session had not ended yet, so ReadItemsAsync skips the
    /// end-of-session message box for a window closed locally.
    /// </summary>
    private bool _closingByUser;
    private FileSendJob? _send;
    private int _received;
    /// <summary>
    /// _inputSent grows on the UI thread in Fire, while _inputDone and _inputFailed grow in
    /// thread-pool continuations, so all are read with Interlocked; _inputLogged starts at -1 so
    /// the first LogInput call counts as a change even with zero sends.
    /// </summary>
    private long _inputSent, _inputDone, _inputFailed, _inputLogged = -1;
    /// <summary>
    /// Earliest UTC time for the next unforced LogInput write; its default value lets the first
    /// call through.
    /// </summary>
    private DateTime _inputLogAt;
    /// <summary>
    /// Last report from the host, null until the first one arrives; UpdateStats shows the null case
    /// as "→ host ?".
    /// </summary>
    private InputStatsItem? _hostInput;

    public RemoteWindow(LiveSession session, AppSettings settings, DiagnosticLog log, string title)
    {
        InitializeComponent();
        _session = session;
        _settings = settings;
        _log = log;
        Title = "SynoVo – " + title;
        PathText.Text = session.PathLabel;
        _clipboard = new ClipboardBridge(session, Dispatcher);
        _send = new FileSendJob(session, log, Dispatcher);
        // Both timers use this window's Dispatcher, so their callbacks run on the UI thread;
        // neither ticks until Window_Loaded starts it.
        _stats = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => UpdateStats(), Dispatcher);
        _moves = new DispatcherTimer(MoveInterval, DispatcherPriority.Input, (_, _) => FlushMove(), Dispatcher);
        // The overlay is hidden on a new canvas only while it still shows WaitingText, so a status
        // text from the host stays visible over the picture.
        _presenter = new VideoPresenter(session, Dispatcher, canvas =>
        {
            Screen.Source = canvas;
            if (Overlay.Text == WaitingText) Overlay.Visibility = Visibility.Collapsed;
        }, log.Write);

        Screen.MouseMove += Screen_MouseMove;
        Screen.MouseDown += Screen_MouseDown;
        Screen.MouseUp += Screen_MouseUp;
        Screen.MouseWheel += Screen_MouseWheel;
        // Preview (tunnelling) handlers see keys at the window before child controls, and OnKey
        // marks mapped keys handled so buttons and other controls do not also act on them.
        PreviewKeyDown += (_, e) => OnKey(e, true);
        PreviewKeyUp += (_, e) => OnKey(e, false);
        // Once the window is deactivated, key-up events go to another window, so everything held
        // is released here to keep it from staying pressed on the host.
        Deactivated += (_, _) => ReleaseInput();
        Drop += Window_Drop;
        Loaded += Window_Loaded;
        // The hook can only be added at SourceInitialized, because the HWND exists from that
        // point.
        SourceInitialized += (_, _) =>
            ((HwndSource?)HwndSource.FromHwnd(new WindowInteropHelper(this).Handle))?.AddHook(WndProc);
        Closed += Window_Closed;
    }

    private const int WmMouseHWheel = 0x020E;

    // Koła myszy przychodzą przez WM_MOUSEHWHEEL z Win32 (nie przez GPH WPF).
    // GET_WHEEL_DELTA_WPARAM: HIWORD(wParam), znak z bitu 15 – bez tego wartość wychodziłaby dodatnia.
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Other messages pass through untouched with handled left false.
        if (msg != WmMouseHWheel)
            return IntPtr.Zero;
        // Example: wParam 0xFF880000 gives HIWORD 0xFF88, and the cast to short turns it into -120
        // instead of 65416.
        var delta = unchecked((short)((wParam >> 16) & 0xFFFF));
        // No clamping here: a tilt outside the picture is not sent and the message stays
        // unhandled.
        if (delta != 0 && TryMap(Mouse.GetPosition(Screen), false, out var x, out var y))
        {
            Fire(_session.SendPointerAsync(x, y, PointerAction.HorizontalWheel, 0, delta));
            handled = true;
        }
        return IntPtr.Zero;
    }

    private const string WaitingText = "Czekam na obraz z komputera zdalnego...";

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Surface.Focus();
        Keyboard.Focus(Surface);
        _clipboard.Start();
        _stats.Start();
        _moves.Start();
        StatusLine.Text = "Połączono. Kliknij obraz, aby sterować. Pliki możesz też przeciągnąć na to okno.";

        // A cancelled quality request is swallowed so the item loop below still starts.
        try
        {
            await _session.SendQualityAsync(_settings.Profile, _settings.MaxFps, _settings.Resolution);
        }
        catch (OperationCanceledException) { }

        // Only logs a note; no other codec path is chosen here.
        if (_settings.Codec is not (CodecPreference.Auto or CodecPreference.Jpeg))
            _log.Write($"Wybrany kodek {_settings.Codec} wymaga FFmpeg; obraz idzie jako JPEG.");
        // The await in this UI event handler resumes on the dispatcher, so item handlers in
        // ReadItemsAsync touch controls directly.
        await ReadItemsAsync();
    }

    private async Task ReadItemsAsync()
    {
        try
        {
            // Runs until the item reader completes or throws; both end at the session-ended
            // handling below.
            await foreach (var item in _session.Items.ReadAllAsync())
            {
                switch (item)
                {
                    case VideoItem video:
                        OnVideo(video);
                        break;
                    case ClipboardItem clip:
                        _clipboard.Apply(clip.Text);
                        break;
                    case StatusItem status:
                        Overlay.Text = status.Text ?? "";
                        // A null or empty status hides the overlay; a non-empty one is also copied
                        // to the status line.
                        Overlay.Visibility = string.IsNullOrEmpty(status.Text) ? Visibility.Collapsed : Visibility.Visible;
                        if (!string.IsNullOrEmpty(status.Text))
                            StatusLine.Text = status.Text;
                        break;
                    case SasResultItem sas:
                        OnSasResult(sas);
                        break;
                    case HelloItem hello:
                        Title = "SynoVo – " + hello.DisplayName;
                        if (hello.Protocol < 2)
                        {
                            StatusLine.Text = "Partner ma starszą wersję SynoVo: obraz idzie pełnymi klatkami. Zaktualizuj SynoVo u partnera.";
                            _log.Write($"Partner używa protokołu {hello.Protocol}, ta wersja 2.");
                        }
                        break;
                    case InputStatsItem host:
                        OnHostInput(host);
                        break;
                    case FileSavedItem saved:
                        OnFileSaved(saved);
                        break;
                    case FileFailedItem failed:
                        StatusLine.Text = "Nie zapisano pliku " + failed.Name + ": " + failed.Error;
                        _log.Write($"Plik {failed.Name} od partnera odrzucony: {failed.Error}");
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Write("Okno zdalne: " + ex.Message);
        }

        // A window closed locally has already torn down the session, so no message box is shown
        // for it.
        if (_closingByUser)
            return;
        // Maps the session's end reason to text; any value other than "peer" or "timeout" gets the
        // generic message.
        var reason = _session.EndReason switch
        {
            "peer" => "Partner zakończył sesję.",
            "timeout" => "Brak danych od partnera przez 30 s. Połączenie zerwane.",
            _ => "Sesja zakończona.",
        };
        _log.Write(reason);
        MessageBox.Show(this, reason, "SynoVo", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    private void OnVideo(VideoItem video)
    {
        // Only payload length counts toward the KB/s figure, not framing.
        _bytes += video.Payload.Length;
        _lastFrame = DateTime.UtcNow;
        _presenter.Enqueue(video);
    }




    /// <summary>
    /// Host raportuje, ile zdarzeń przyjął i ile SendInput odrzuciło (zdarzenia bez raportu mogły przepaść).
    /// </summary>
    private void OnHostInput(InputStatsItem stats)
    {
        // Logs the first report, the first change from zero failures to some, and every change of
        // Note; all other reports just replace _hostInput.
        var previous = _hostInput;
        _hostInput = stats;
        if (previous == null)
            _log.Write($"Host potwierdza sterowanie: odebrał {stats.Received}, wykonał {stats.Injected}, odrzucił {stats.Failed}.");
        // Example: Failed going 0 → 3 logs the Win32 error once; a later 3 → 5 does not log again.
        if (stats.Failed > 0 && (previous == null || previous.Failed == 0))
            _log.Write($"Host: SendInput odrzuca zdarzenia (błąd Win32 {stats.LastError}).");
        // Note null → "x" logs and shows "x", "x" → "y" shows "y", and "x" → null shows the
        // unlocked message without logging.
        if (stats.Note != previous?.Note)
        {
            if (stats.Note != null)
            {
                _log.Write("Host: " + stats.Note);
                StatusLine.Text = stats.Note;
            }
            else if (previous?.Note != null)
            {
                StatusLine.Text = "Sterowanie odblokowane.";
            }
        }
    }

    /// <summary>Najwyżej co 10 s (albo na żądanie) zapisuje w dzienniku liczniki, jeśli się zmieniły.</summary>
    private void LogInput(bool force)
    {
        var sent = Interlocked.Read(ref _inputSent);
        // Unless forced, writes only when the send count changed and the ten-second deadline has
        // passed.
        if (!force && (sent == _inputLogged || DateTime.UtcNow < _inputLogAt))
            return;
        _inputLogged = sent;
        _inputLogAt = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        var host = _hostInput is { } h
            ? $"host odebrał {h.Received}, wykonał {h.Injected}, odrzucił {h.Failed}" + (h.Failed > 0 ? $" (błąd {h.LastError})" : "")
            : "brak raportu od hosta";
        _log.Write($"Sterowanie: wysłano {sent}, potwierdzono {Interlocked.Read(ref _inputDone)}, błędy {Interlocked.Read(ref _inputFailed)}; {host}.");
    }

    private void UpdateStats()
    {
        var age = _lastFrame == DateTime.MinValue ? "brak klatek" : $"ostatnia {(DateTime.UtcNow - _lastFrame).TotalSeconds:0}s temu";
        var silence = DateTimeOffset.UtcNow - _session.LastReceived;
        var (w, h) = _presenter.Size;
        // Builds frames, KB/s, picture size, frame age, retransmit timeout, silence over 5 s and
        // the input counters into one line.
        StatsText.Text = $"{_presenter.TakeApplied()} kl./s · {_bytes / 1024} KB/s · {w}×{h} · {age}" +
                              $" · RTO {_session.RetransmitTimeout.TotalMilliseconds:0} ms" +
                              (silence > TimeSpan.FromSeconds(5) ? $" · brak danych {silence.TotalSeconds:0}s" : "") +
                              $" · sterowanie {Interlocked.Read(ref _inputSent)}" +
                              (_hostInput is { } host ? $" → host {host.Injected}" + (host.Failed > 0 ? $" (odrzucono {host.Failed}, błąd {host.LastError})" : "") : " → host ?");
        LogInput(false);
        // Reset after LogInput so the next tick counts only the next second's bytes.
        _bytes = 0;
    }

    private bool TryMap(Point point, bool clamp, out double x, out double y)
    {
        x = y = 0;
        // Fails until the first frame has set Screen.Source; otherwise maps against Screen's
        // rendered size, passing the clamp choice through.
        return Screen.Source != null && PointerMapping.TryNormalize(point.X, point.Y, Screen.ActualWidth, Screen.ActualHeight, clamp, out x, out y);
    }

    private void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        // Kolejkujemy pozycję, nie wysyłamy na każdy piksel – patrz FlushMove.
        _pendingMove = e.GetPosition(Screen);
    }

    private void FlushMove()
    {
        if (_pendingMove is not Point point)
            return;
        _pendingMove = null;
        // Clamping is requested only while a button is held, when mouse capture can deliver
        // positions outside the picture; with no button held, such positions are not sent.
        if (TryMap(point, _buttons.Count > 0, out var x, out var y))
            Fire(_session.SendPointerAsync(x, y, PointerAction.Move));
    }

    private void Screen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Without this, a pending position would be sent on the next tick after the Down, so the
        // click would land at a stale spot.
        FlushMove(); // najpierw pozycja, potem klik
        Surface.Focus();
        Keyboard.Focus(Surface);
        if (!TryMap(e.GetPosition(Screen), false, out var x, out var y))
            return;
        var button = ButtonIndex(e.ChangedButton);
        // The button is recorded before capture; capture keeps MouseMove and MouseUp arriving when
        // the cursor leaves Screen mid-drag.
        _buttons.Add(button);
        Screen.CaptureMouse();
        Fire(_session.SendPointerAsync(x, y, PointerAction.Down, button));
        e.Handled = true;
    }

    private void Screen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        var button = ButtonIndex(e.ChangedButton);
        // An Up for a button whose Down was never forwarded is ignored.
        if (!_buttons.Remove(button))
            return;
        // Clamped so a release outside the picture still reaches the host.
        if (!TryMap(e.GetPosition(Screen), true, out var x, out var y))
            return;
        if (_buttons.Count == 0)
            Screen.ReleaseMouseCapture();
        Fire(_session.SendPointerAsync(x, y, PointerAction.Up, button));
        e.Handled = true;
    }

    private void Screen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!TryMap(e.GetPosition(Screen), false, out var x, out var y))
            return;
        Fire(_session.SendPointerAsync(x, y, PointerAction.Wheel, 0, e.Delta));
        e.Handled = true;
    }

    /// <summary>
    /// XButton2 and any other button map to 4.
    /// </summary>
    private static int ButtonIndex(MouseButton button) => button switch
    {
        MouseButton.Left => 0,
        MouseButton.Right => 1,
        MouseButton.Middle => 2,
        MouseButton.XButton1 => 3,
        _ => 4,
    };

    private void OnKey(KeyEventArgs e, bool down)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey; IME and dead-key
        // input are unwrapped in the same way.
        var key = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key,
        };
        var vk = KeyInterop.VirtualKeyFromKey(key);
        // Only virtual-key codes 1–254 are forwarded; anything else is left unhandled for WPF.
        if (vk is <= 0 or > 254)
            return;
        e.Handled = true;
        // Auto-repeat key-downs are still sent each time, because HashSet.Add only ignores the
        // duplicate entry.
        if (down)
            _keys.Add(vk);
        else if (!_keys.Remove(vk))
            return;
        Fire(_session.SendInputAsync(vk, 0, down));
    }

    private void ReleaseInput()
    {
        // A release message is sent only when something was actually held, and not once the
        // session has ended.
        var held = _keys.Count > 0 || _buttons.Count > 0;
        _keys.Clear();
        _buttons.Clear();
        Screen.ReleaseMouseCapture();
        // Po zakończeniu sesji połączenie już nie istnieje – brak wyjątku nieobsłużonego, gdy puszczamy został wciśnięty po rozłączeniu.
        if (held && !_session.IsEnded)
            Fire(_session.SendInputReleaseAsync());
    }

    private void Fire(Task task)
    {
        // Logs only the very first input event of the window's lifetime.
        if (Interlocked.Increment(ref _inputSent) == 1)
            _log.Write("Wysłano pierwsze zdarzenie sterowania.");
        // The continuation runs on the thread pool, hence the Interlocked updates; a cancelled
        // task counts as failed but is not logged because its Exception is null, and only the
        // first failure is written to the log.
        task.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully)
            {
                Interlocked.Increment(ref _inputDone);
                return;
            }
            if (Interlocked.Increment(ref _inputFailed) == 1
                && t.Exception?.GetBaseException() is { } ex)
                _log.Write("Wejście: " + ex.GetType().Name + ": " + ex.Message);
        }, TaskScheduler.Default);
    }

    private async void Sas_Click(object sender, RoutedEventArgs e)
    {
        // The user must confirm; any answer other than Yes sends nothing.
        if (MessageBox.Show(this,
            "Na komputerze zdalnym otworzy się ekran Ctrl+Alt+Del.\n\n" +
            "Jeśli działa tam usługa SynoVo, zobaczysz ten ekran i możesz nim sterować (tak samo jak oknem UAC i ekranem blokady). Bez usługi zobaczysz komunikat zamiast obrazu, a partner musi zamknąć ekran lokalnie (np. Esc).\n\nWysłać?",
            "SynoVo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Disabled so the sequence cannot be sent twice while waiting for the host's answer.
        SasButton.IsEnabled = false;
        StatusLine.Text = "Wysyłam Ctrl+Alt+Del...";
        try
        {
            await _session.SendSasAsync();
        }
        catch (Exception ex)
        {
            // The button is enabled again when the send is cancelled or fails. After a successful
            // send it stays disabled until OnSasResult handles the host's answer.
            SasButton.IsEnabled = true;
            if (ex is not OperationCanceledException) StatusLine.Text = "Ctrl+Alt+Del nieudane: " + ex.Message;
        }
    }

    private void OnSasResult(SasResultItem result)
    {
        // Any answer from the host re-enables the button, whether it succeeded or failed.
        SasButton.IsEnabled = true;
        if (result.Ok)
        {
            StatusLine.Text = "Ctrl+Alt+Del wysłane na komputer zdalny.";
            return;
        }
        var message = result.Error switch
        {
            "service" => "Usługa SynoVo nie działa na komputerze zdalnym. Zainstaluj SynoVo ponownie lub uruchom usługę „SynoVo” (services.msc).",
            "policy" => "Windows blokuje programowe Ctrl+Alt+Del (zasada SoftwareSASGeneration). Instalator SynoVo ustawia ją na 1 – zainstaluj ponownie jako administrator.",
            "not.windows" => "Komputer zdalny nie obsługuje Ctrl+Alt+Del.",
            _ => "Ctrl+Alt+Del nieudane: " + result.Error,
        };
        StatusLine.Text = message;
        _log.Write(message);
        MessageBox.Show(this, message, "SynoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async void File_Click(object sender, RoutedEventArgs e)
    {
        // While a send is running, the file button acts as Cancel instead of opening a new send.
        if (CancelIfBusy()) return;
        await WithButtons(() => FileSending.RunAsync(this, _send!, false, Status));
    }

    private async void Folder_Click(object sender, RoutedEventArgs e)
    {
        if (CancelIfBusy()) return;
        await WithButtons(() => FileSending.RunAsync(this, _send!, true, Status));
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // Drops are ignored while a send is running and when the data holds no file paths.
        if (_send!.Busy || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
        await WithButtons(() => FileSending.SendAsync(this, _send, paths, Status));
    }

    private void Inbox_Click(object sender, RoutedEventArgs e) => Folders.Open(_session.IncomingDirectory);

    private bool CancelIfBusy()
    {
        if (!_send!.Busy) return false;
        // Disabled until WithButtons' finally block restores it once the cancelled send finishes.
        _send.Cancel();
        FileButton.IsEnabled = false;
        StatusLine.Text = "Anuluję wysyłanie...";
        return true;
    }

    /// <summary>
    /// The finally block restores both buttons even when the work throws, and it also re-enables
    /// the button that CancelIfBusy disabled.
    /// </summary>
    private async Task WithButtons(Func<Task> work)
    {
        FileButton.Content = "Anuluj wysyłanie";
        FolderButton.IsEnabled = false;
        try { await work(); }
        finally
        {
            FileButton.Content = "Wyślij pliki";
            FileButton.IsEnabled = true;
            FolderButton.IsEnabled = true;
        }
    }

    private void Status(string text) => StatusLine.Text = text;

    private void OnFileSaved(FileSavedItem saved)
    {
        _received++;
        InboxButton.Visibility = Visibility.Visible;
        var name = System.IO.Path.GetFileName(saved.Path);
        // Example: the first file names its target folder; with _received at 3 the text gives the
        // count with FileSending.Plural and the last file's name.
        StatusLine.Text = _received == 1
            ? $"Odebrano plik {name} ({Format.Size(saved.Size)}) do {_session.IncomingDirectory}."
            : $"Odebrano {_received} {FileSending.Plural(_received)} od partnera, ostatni {name} ({Format.Size(saved.Size)}).";
        _log.Write($"Odebrano plik {saved.Path} ({saved.Size} B).");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Window_Closed(object? sender, EventArgs e)
    {
        // Must be read before DisposeAsync below; a session that is still running here means the
        // user closed the window.
        _closingByUser = !_session.IsEnded;
        // Forced so the final counters are logged even if the ten-second deadline has not passed.
        LogInput(true);
        _send!.Cancel();
        _stats.Stop();
        _moves.Stop();
        _clipboard.Stop();
        _presenter.Dispose();
        // Runs before the session is disposed so held keys can still be released on the host.
        ReleaseInput();
        await _session.DisposeAsync();
    }
}
