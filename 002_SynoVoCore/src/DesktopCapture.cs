using System.Runtime.Versioning;

namespace SynoVo.Core;

/// <summary>
/// Źródło obrazu pulpitu: DXGI Desktop Duplication, a gdy jest wyłączone, nie daje się
/// otworzyć, zostało przejęte albo obraz docelowy jest większy od ekranu — GDI BitBlt.
/// Po błędzie DXGI kolejna próba otwarcia następuje dopiero po rosnącym odstępie.
/// </summary>
public sealed class DesktopCapture : IDisposable
{
    private static readonly TimeSpan FirstRetry = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan MaxRetry = TimeSpan.FromSeconds(5);

    private readonly bool _allowDxgi;
    private readonly Func<(IDuplicationGrab? Grab, string? Error)> _openDuplication;
    private readonly Func<IScreenCopy> _openGdi;
    private readonly Func<DateTime> _now;
    /// <summary>
    /// MinValue allows the first DXGI attempt to happen immediately.
    /// </summary>
    private DateTime _retryAt = DateTime.MinValue;
    private IScreenCopy? _gdi;
    private IDuplicationGrab? _dxgi;

    // Liczba kolejnych nieudanych prób DXGI oraz rozmiar obrazu, który bufor docelowy
    // ostatnio dostał w całości (0×0, gdy jego zawartość jest nieznana).
    private int _failures;
    private int _filledWidth;
    private int _filledHeight;

    [SupportedOSPlatform("windows")]
    public DesktopCapture(bool allowDxgi = true)
        : this(allowDxgi, OpenDxgi, () => new GdiScreenGrab(), () => DateTime.UtcNow)
    {
    }

    /// <summary>Ścieżka użyta przy ostatnim zrzucie.</summary>
    public CapturePath Path { get; private set; } = CapturePath.Gdi;

    internal DesktopCapture(bool allowDxgi, Func<(IDuplicationGrab? Grab, string? Error)> openDuplication,
        Func<IScreenCopy> openGdi, Func<DateTime> now)
    {
        _allowDxgi = allowDxgi;
        _openDuplication = openDuplication;
        _openGdi = openGdi;
        _now = now;
    }

    /// <summary>Dlaczego DXGI odpadło ostatnim razem (null, gdy działa albo jeszcze
    /// nie próbowano).</summary>
    public string? DxgiError { get; private set; }

    /// <summary>Opis bieżącego źródła obrazu do diagnostyki.</summary>
    public string Description => Path != CapturePath.Dxgi
        ? "GDI" + (DxgiError == null ? "" : $", DXGI niedostępne: {DxgiError}")
        : $"DXGI Desktop Duplication {_dxgi?.Width}×{_dxgi?.Height}" +
          (_dxgi?.Name is { Length: > 0 } name ? $" ({name})" : "");

    public CaptureStatus Capture(byte[] target, int targetWidth, int targetHeight, int waitMs)
    {
        if (target.Length < targetWidth * targetHeight * 4)
        {
            throw new ArgumentException("Bufor docelowy jest za mały.", nameof(target));
        }

        var duplicate = TryDuplication(target, targetWidth, targetHeight, waitMs);
        if (duplicate is { } result)
        {
            return result;
        }

        // GDI is opened lazily and kept until Dispose, even when DXGI later recovers.
        _gdi ??= _openGdi();
        _gdi.Capture(target, targetWidth, targetHeight);
        Path = CapturePath.Gdi;
        // GDI always copies a full image, so the buffer is now known to hold one at this size.
        Filled(targetWidth, targetHeight);
        return CaptureStatus.Updated;
    }

    public void Dispose()
    {
        _dxgi?.Dispose();
        _dxgi = null;
        _gdi?.Dispose();
        _gdi = null;
    }

    /// <returns>Wynik (z DXGI), null gdy GDI; wyłączone/przejęto/API niedostępne/rozmiar większy.</returns>
    private CaptureStatus? TryDuplication(byte[] target, int targetWidth, int targetHeight, int waitMs)
    {
        if (!_allowDxgi)
        {
            return null;
        }

        if (_dxgi == null)
        {
            // Po nieudanej próbie nie otwiera ponownie przed upływem odstępu.
            if (_now() < _retryAt)
            {
                return null;
            }
            var (grab, error) = _openDuplication();
            _dxgi = grab;
            if (_dxgi == null)
            {
                DxgiError = error;
                Backoff();
                return null;
            }

            DxgiError = null;
            _failures = 0;
            // Nowy duplikat: zawartość bufora jest nieznana, więc brak zmian
            // nie może jeszcze oznaczać aktualnego obrazu.
            Filled(0, 0);
        }

        // The duplicated screen cannot be scaled up, so a larger target means dropping DXGI and
        // using GDI.
        if (targetWidth > _dxgi.Width || targetHeight > _dxgi.Height)
        {
            DxgiError = $"żądany obraz {targetWidth}×{targetHeight} jest większy niż {_dxgi.Width}×{_dxgi.Height}";
            // Drop also starts the backoff, so reopening is delayed even though the request was
            // the cause.
            Drop();
            return null;
        }

        var status = _dxgi.Capture(target, targetWidth, targetHeight, waitMs);
        if (status == CaptureStatus.Unavailable)
        {
            DxgiError = _dxgi.LastError ?? "pulpit przejęty";
            Drop();
            return null;
        }

        Path = CapturePath.Dxgi;
        if (status == CaptureStatus.Updated)
        {
            Filled(targetWidth, targetHeight);
            return CaptureStatus.Updated;
        }

        // Brak zmian: bufor jest aktualny tylko wtedy, gdy ostatnio wypełniono go
        // w tym samym rozmiarze; inaczej obraz trzeba wziąć z GDI.
        return targetWidth == _filledWidth && targetHeight == _filledHeight ? CaptureStatus.NoChange : null;
    }

    private void Filled(int width, int height)
    {
        _filledWidth = width;
        _filledHeight = height;
    }

    private void Drop()
    {
        _dxgi?.Dispose();
        _dxgi = null;
        Filled(0, 0);
        Backoff();
    }

    // Przedział podwaja się z każdą nieudaną próbą (0,5 s, 1 s, 2 s, 4 s, 5 s).
    private void Backoff()
    {
        // The exponent is capped at 4, so the interval is at most 8 s before being clamped to
        // MaxRetry.
        var interval = FirstRetry * Math.Pow(2, Math.Min(_failures, 4));
        _retryAt = _now() + (interval > MaxRetry ? MaxRetry : interval);
        // The counter goes up after the interval is computed, so the first failure waits
        // FirstRetry.
        _failures++;
    }

    [SupportedOSPlatform("windows")]
    private static (IDuplicationGrab? Grab, string? Error) OpenDxgi()
    {
        var grab = DxgiScreenGrab.TryCreate(out var error);
        return (grab, error);
    }
}
