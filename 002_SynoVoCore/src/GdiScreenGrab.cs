using System.Runtime.Versioning;

namespace SynoVo.Core;

/// <summary>
/// Obraz głównego monitora przez GDI BitBlt, z dorysowanym kursorem, zmniejszony
/// BoxScalerem do docelowego rozmiaru. Działa wszędzie tam, gdzie DXGI odpada.
///
/// Fit and IsSecureDesktop are plain rules and are callable on any platform; the other
/// members are Windows-only.
/// </summary>
public sealed class GdiScreenGrab : IScreenCopy
{
    private const int SmCxScreen = 0; // SM_CXSCREEN
    private const int SmCyScreen = 1; // SM_CYSCREEN
    private const uint SrcCopy = 0x00CC0020; // SRCCOPY
    private const uint CaptureBlt = 0x40000000; // CAPTUREBLT
    private const int Halftone = 4; // HALFTONE
    private const uint DesktopReadObjects = 0x0001; // DESKTOP_READOBJECTS
    private const int UoiName = 2; // UOI_NAME

    private readonly ScreenComposer _composer;
    // Only made when a target larger than the screen is asked for.
    private ScreenComposer? _stretched;

    [SupportedOSPlatform("windows")]
    public GdiScreenGrab()
    {
        _composer = new ScreenComposer();
    }

    /// <summary>Rozmiar głównego monitora w pikselach, jak go widzi GDI.</summary>
    [SupportedOSPlatform("windows")]
    public static (int width, int height) PrimarySize()
        => (Interop.GetSystemMetrics(SmCxScreen), Interop.GetSystemMetrics(SmCyScreen));

    /// <summary>Rozmiar zmniejszony do wysokości [maxHeight] z zachowaniem proporcji;
    /// bez zmian, gdy maxHeight ≤ 0 albo obraz nie jest wyższy.</summary>
    public static (int width, int height) Fit(int width, int height, int maxHeight)
    {
        if (maxHeight <= 0 || maxHeight >= height)
        {
            return (width, height);
        }
        // The width is rounded to the nearest pixel (halves up) and never drops below 1; long
        // keeps the product from overflowing.
        var scaled = (int)((((long)width * maxHeight) + (height / 2)) / height);
        return (Math.Max(1, scaled), maxHeight);
    }

    /// <summary>Nazwa pulpitu, który teraz dostaje wejście ("Default", "Winlogon"…),
    /// albo null, gdy nie da się go otworzyć.</summary>
    [SupportedOSPlatform("windows")]
    public static string? InputDesktopName()
    {
        // On the UAC prompt and the lock screen an ordinary process is refused the handle.
        var desktop = Interop.OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var buffer = new char[256];
            if (!Interop.GetUserObjectInformation(desktop, UoiName, buffer, buffer.Length * 2, out var needed))
            {
                return null;
            }
            // The length is in bytes and counts the terminating zero.
            return new string(buffer, 0, Math.Max(0, (needed / 2) - 1));
        }
        finally
        {
            Interop.CloseDesktop(desktop);
        }
    }

    /// <summary>True, gdy wejście dostaje inny pulpit niż zwykły "Default" (UAC, ekran
    /// blokady); nieczytelny (null) też się liczy jako bezpieczny.</summary>
    public static bool IsSecureDesktop(string? name)
        => !string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase);

    /// <summary>Nowy bufor BGRA [targetWidth]×[targetHeight] z obrazem ekranu.</summary>
    [SupportedOSPlatform("windows")]
    public byte[] CaptureBgra(int targetWidth, int targetHeight, out int width, out int height)
    {
        var target = new byte[targetWidth * targetHeight * 4];
        Capture(target, targetWidth, targetHeight);
        width = targetWidth;
        height = targetHeight;
        return target;
    }

    /// <summary>Kopiuje ekran z kursorem do bufora [width]×[height] podanego przez wołającego.</summary>
    [SupportedOSPlatform("windows")]
    public void Capture(byte[] target, int width, int height)
    {
        var (screenWidth, screenHeight) = PrimarySize();
        _composer.Ensure(screenWidth, screenHeight);

        var screen = Interop.GetDC(IntPtr.Zero);
        try
        {
            // CAPTUREBLT takes in layered windows too. On a secure desktop the copy fails and the
            // previous image stays.
            Interop.BitBlt(_composer.Dc, 0, 0, screenWidth, screenHeight, screen, 0, 0, SrcCopy | CaptureBlt);
        }
        finally
        {
            Interop.ReleaseDC(IntPtr.Zero, screen);
        }
        _composer.DrawCursor();

        if (width <= screenWidth && height <= screenHeight)
        {
            _composer.Output(target, width, height);
            return;
        }

        // BoxScaler only shrinks, so a target larger than the screen on either axis is
        // stretched by GDI instead, cursor included.
        _stretched ??= new ScreenComposer();
        _stretched.Ensure(width, height);
        Interop.SetStretchBltMode(_stretched.Dc, Halftone);
        // HALFTONE needs the brush origin reset after the mode is set.
        Interop.SetBrushOrgEx(_stretched.Dc, 0, 0, IntPtr.Zero);
        Interop.StretchBlt(_stretched.Dc, 0, 0, width, height, _composer.Dc, 0, 0, screenWidth, screenHeight, SrcCopy);
        _stretched.Output(target, width, height);
    }

    [SupportedOSPlatform("windows")]
    public void Dispose()
    {
        _composer.Dispose();
        _stretched?.Dispose();
    }
}
