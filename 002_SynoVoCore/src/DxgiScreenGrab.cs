/*
 * Captures the primary monitor through Desktop Duplication. The constructor finds the output at
 * desktop origin and creates a device on its adapter. It duplicates the output, rejects rotated,
 * non-BGRA or GDI-mismatched screens, and creates a CPU-readable staging texture, releasing
 * whatever it built if a step fails. Capture acquires a frame, copies it to staging only when the
 * desktop image changed, and always releases the frame. If staging has a frame and the image or
 * cursor changed, it maps staging into the composer, draws the cursor and scales to the target.
 * TryCreate turns the expected construction failures into an error string.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SynoVo.Core;

/// <summary>
/// Obraz głównego monitora przez DXGI Desktop Duplication: ramka trafia do tekstury
/// staging, z niej do bufora kompozytora, który dorysowuje kursor i zmniejsza obraz
/// do docelowego rozmiaru.
///
/// Ekran obrócony, w formacie innym niż 8-bitowy BGRA albo o rozmiarze innym niż
/// podaje GDI nie jest obsługiwany: konstruktor rzuca, a TryCreate zwraca null
/// z opisem błędu.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DxgiScreenGrab : IDuplicationGrab
{
    /// <summary>
    /// When an adapter is passed to D3D11CreateDevice, the driver type must be unknown.
    /// </summary>
    private const int DriverTypeUnknown = 0;
    private const uint SdkVersion = 7; // D3D11_SDK_VERSION
    private const int FormatBgra8 = 87; // DXGI_FORMAT_B8G8R8A8_UNORM
    /// <summary>
    /// Staging usage with CPU read access lets Map read the copied pixels back.
    /// </summary>
    private const int UsageStaging = 3;
    private const uint CpuAccessRead = 0x20000;
    private const int MapRead = 1;
    private const int RotationUnspecified = 0;
    private const int RotationIdentity = 1;
    /// <summary>
    /// AcquireNextFrame returns this when no frame arrives within the wait; Capture reports it as
    /// NoChange.
    /// </summary>
    private const int DxgiErrorWaitTimeout = unchecked((int)0x887A0027); // DXGI_ERROR_WAIT_TIMEOUT
    private const int CursorShowing = 1; // CURSOR_SHOWING

    private readonly Interop.IDXGIFactory1 _factory;
    private readonly Interop.IDXGIAdapter1 _adapter;
    private readonly Interop.IDXGIOutput1 _output;
    private readonly Interop.IDXGIOutputDuplication _duplication;
    private readonly Interop.ID3D11Device _device;
    private readonly Interop.ID3D11DeviceContext _context;
    private readonly Interop.ID3D11Texture2D _staging;
    private readonly ScreenComposer _composer = new();
    /// <summary>
    /// Cursor handle and position as of the last composed output; the handle is zero when the
    /// cursor was hidden.
    /// </summary>
    private IntPtr _cursor;
    private int _cursorX;
    private int _cursorY;
    /// <summary>
    /// Set once staging holds at least one desktop frame; before that there is nothing to compose.
    /// </summary>
    private bool _copied;
    private bool _disposed;

    /// <summary>Nazwa urządzenia głównego wyjścia, do diagnostyki; "" gdy nieznana.</summary>
    public string Name { get; } = "";

    private DxgiScreenGrab()
    {
        // The output stays in this local until it is cast to IDXGIOutput1, so the catch block can
        // still release it.
        Interop.IDXGIOutput? output = null;
        try
        {
            var factoryId = typeof(Interop.IDXGIFactory1).GUID;
            Check(Interop.CreateDXGIFactory1(in factoryId, out _factory), "CreateDXGIFactory1");

            (var adapter, output, var description) = FindPrimary(_factory);
            _adapter = adapter;
            if (description.Rotation is not (RotationUnspecified or RotationIdentity))
            {
                throw new NotSupportedException("Ekran jest obrócony; DXGI nie jest używane.");
            }

            // The device is created on the adapter that owns the output, so DuplicateOutput can
            // use it.
            Check(Interop.D3D11CreateDevice(_adapter, DriverTypeUnknown, IntPtr.Zero, 0, IntPtr.Zero, 0, SdkVersion,
                out _device, out _, out _context), "D3D11CreateDevice");
            // The cast throws InvalidCastException when the output lacks IDXGIOutput1; TryCreate
            // catches that.
            _output = (Interop.IDXGIOutput1)output;
            Check(_output.DuplicateOutput(_device, out _duplication), "DuplicateOutput");
            _duplication.GetDesc(out var duplication);
            Width = (int)duplication.ModeDesc.Width;
            Height = (int)duplication.ModeDesc.Height;
            Name = description.DeviceName;

            // The duplication mode must match the GDI primary size exactly, or the screen is
            // rejected.
            var (screenWidth, screenHeight) = GdiScreenGrab.PrimarySize();
            if (duplication.ModeDesc.Format != FormatBgra8)
            {
                throw new NotSupportedException(
                    $"Pulpit w formacie {duplication.ModeDesc.Format}, nie 8-bitowy BGRA; DXGI nie jest używane.");
            }
            if (Width != screenWidth || Height != screenHeight)
            {
                throw new NotSupportedException(
                    $"DXGI podaje {Width}×{Height}, a ekran ma {screenWidth}×{screenHeight}; DXGI nie jest używane.");
            }

            var stagingDescription = new Interop.Texture2DDesc
            {
                Width = (uint)Width,
                Height = (uint)Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = FormatBgra8,
                SampleCount = 1,
                Usage = UsageStaging,
                CpuAccessFlags = CpuAccessRead,
            };
            // Staging has the desktop's exact size and format, which CopyResource requires.
            Check(_device.CreateTexture2D(in stagingDescription, IntPtr.Zero, out _staging), "CreateTexture2D");
        }
        catch
        {
            // The caller never gets the object to dispose, so what was created before the failure
            // is released here; the output is released by Dispose once it is held as _output.
            if (_output == null) Release(output);
            // Dispose releases only the fields already set, because Release ignores nulls.
            Dispose();
            throw;
        }
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Duplikat głównego wyjścia albo null z opisem błędu w [error].</summary>
    public static DxgiScreenGrab? TryCreate(out string? error)
    {
        try
        {
            var grab = new DxgiScreenGrab();
            error = null;
            return grab;
        }
        catch (Exception exception) when (exception is COMException or NotSupportedException
            or InvalidCastException or DllNotFoundException or EntryPointNotFoundException
            or ArgumentException)
        {
            // COM failures carry the HRESULT in hex alongside the message.
            error = exception is COMException com
                ? $"{com.Message.Trim()} (0x{com.HResult:X8})"
                : exception.Message;
            return null;
        }
    }

    /// <summary>Obraz ekranu z kursorem, zmniejszony do [targetWidth]×[targetHeight];
    /// NoChange, gdy nie przyszła nowa ramka albo przyszła tylko zmiana kursora,
    /// który się nie ruszył.</summary>
    public CaptureStatus Capture(byte[] target, int targetWidth, int targetHeight, int waitMs)
    {
        if (_disposed)
        {
            return CaptureStatus.Unavailable;
        }
        if (targetWidth > Width || targetHeight > Height)
        {
            throw new ArgumentException("Docelowy obraz jest większy od ekranu.");
        }

        object? frame = null;
        bool presented;
        try
        {
            // A negative wait is clamped to 0, which polls without blocking.
            var result = _duplication.AcquireNextFrame((uint)Math.Max(0, waitMs), out var info, out frame);
            if (result == DxgiErrorWaitTimeout)
            {
                return CaptureStatus.NoChange;
            }
            if (result < 0)
            {
                return Fail("AcquireNextFrame", result);
            }

            // Ramka z nowym obrazem pulpitu (nie tylko ze zmianą kursora) trafia do tekstury staging.
            presented = info.AccumulatedFrames > 0 || info.LastPresentTime != 0;
            // A cursor-only frame leaves staging as it was.
            if (presented && frame != null)
            {
                _context.CopyResource(_staging, (Interop.ID3D11Texture2D)frame);
                _copied = true;
            }
        }
        finally
        {
            if (frame != null)
            {
                // The finally block also runs on the timeout and failure returns, so the frame is
                // always released.
                Marshal.FinalReleaseComObject(frame);
            }
            // After Dispose the duplication is already released and is not touched.
            if (!_disposed)
            {
                _duplication.ReleaseFrame();
            }
        }

        if (!_copied)
        {
            return CaptureStatus.NoChange;
        }
        // A pointer-only update recomposes only when the cursor's handle or position differs from
        // the last output.
        if (!presented && !CursorMoved())
        {
            return CaptureStatus.NoChange;
        }

        // A failed Map reports Unavailable, which makes the owner drop this object.
        var mapped = _context.Map(_staging, 0, MapRead, 0, out var resource);
        if (mapped < 0)
        {
            return Fail("Map", mapped);
        }
        try
        {
            _composer.Ensure(Width, Height);
            // RowPitch is passed because mapped rows can be wider than Width·4.
            _composer.CopyFrom(resource.Data, (int)resource.RowPitch);
        }
        finally
        {
            // Unmapping in finally leaves staging usable even if the copy throws.
            _context.Unmap(_staging, 0);
        }

        // The cursor is remembered before drawing, so the next CursorMoved compares against what
        // this output shows.
        RememberCursor();
        _composer.DrawCursor();
        _composer.Output(target, targetWidth, targetHeight);
        return CaptureStatus.Updated;
    }

    /// <summary>
    /// A second call does nothing; objects are released roughly in reverse of creation.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _composer.Dispose();
        Release(_staging);
        Release(_duplication);
        Release(_output);
        Release(_context);
        Release(_device);
        Release(_adapter);
        Release(_factory);
    }

    /// <summary>
    /// The message goes to LastError, which the owner reads when Capture returns Unavailable.
    /// </summary>
    private CaptureStatus Fail(string step, int result)
    {
        LastError = $"{step}: 0x{result:X8}";
        return CaptureStatus.Unavailable;
    }

    /// <summary>
    /// If GetCursorInfo fails, the cursor counts as unmoved; showing or hiding the cursor counts as
    /// a change.
    /// </summary>
    private bool CursorMoved()
    {
        var info = new Interop.CursorInfo { Size = Marshal.SizeOf<Interop.CursorInfo>() };
        if (!Interop.GetCursorInfo(ref info))
        {
            return false;
        }
        var cursor = (info.Flags & CursorShowing) != 0 ? info.Cursor : IntPtr.Zero;
        return cursor != _cursor || info.Position.X != _cursorX || info.Position.Y != _cursorY;
    }

    private void RememberCursor()
    {
        var info = new Interop.CursorInfo { Size = Marshal.SizeOf<Interop.CursorInfo>() };
        if (!Interop.GetCursorInfo(ref info))
        {
            return;
        }
        _cursor = (info.Flags & CursorShowing) != 0 ? info.Cursor : IntPtr.Zero;
        _cursorX = info.Position.X;
        _cursorY = info.Position.Y;
    }

    public string? LastError { get; private set; }

    // Główne wyjście: pierwsze podłączone do pulpitu, którego lewy górny róg leży w (0, 0).
    private static (Interop.IDXGIAdapter1 Adapter, Interop.IDXGIOutput Output, Interop.OutputDesc Description) FindPrimary(
        Interop.IDXGIFactory1 factory)
    {
        // Enumeration stops at the first failing index, which marks the end of the adapters or
        // outputs.
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter) >= 0; a++)
        {
            for (uint o = 0; adapter.EnumOutputs(o, out var output) >= 0; o++)
            {
                var ok = output.GetDesc(out var description) >= 0 &&
                         description.AttachedToDesktop &&
                         description.DesktopCoordinates.Left == 0 &&
                         description.DesktopCoordinates.Top == 0;
                if (ok)
                {
                    return (adapter, output, description);
                }
                // Outputs and adapters that do not match are released; the matching pair is
                // returned to the caller, who then owns both.
                Release(output);
            }
            Release(adapter);
        }
        throw new NotSupportedException("Nie znaleziono głównego monitora w DXGI.");
    }

    /// <summary>
    /// Only runtime-callable COM wrappers are released; null or other objects are ignored.
    /// </summary>
    private static void Release(object? com)
    {
        if (com != null && Marshal.IsComObject(com))
        {
            Marshal.FinalReleaseComObject(com);
        }
    }

    /// <summary>
    /// Any negative HRESULT becomes a COMException naming the step.
    /// </summary>
    private static void Check(int result, string step)
    {
        if (result < 0)
        {
            throw new COMException(step, result);
        }
    }
}
