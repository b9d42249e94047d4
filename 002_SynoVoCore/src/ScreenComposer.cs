using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SynoVo.Core;

/// <summary>
/// Bufor obrazu ekranu w formacie BGRA: sekcja DIB wybrana do pamięciowego kontekstu GDI,
/// dzięki czemu na skopiowany obraz można dorysować kursor, a potem oddać go w docelowym
/// rozmiarze (kopia albo zmniejszenie BoxScalerem).
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ScreenComposer : IDisposable
{
    private const int CursorShowing = 1; // CURSOR_SHOWING
    private const int DiNormal = 3; // DI_NORMAL
    private const uint DibRgbColors = 0; // DIB_RGB_COLORS

    private IntPtr _dc;
    private IntPtr _bitmap;
    private IntPtr _original;
    private IntPtr _bits;
    private int _width;
    private int _height;

    /// <summary>The memory DC holding the image, for drawing into it with GDI.</summary>
    internal IntPtr Dc => _dc;

    /// <summary>Prepares a top-down 32-bit image of the size; the contents are kept only
    /// while the size stays the same.</summary>
    public void Ensure(int width, int height)
    {
        if (_bitmap != IntPtr.Zero && width == _width && height == _height)
        {
            return;
        }
        if (_dc == IntPtr.Zero)
        {
            _dc = Interop.CreateCompatibleDC(IntPtr.Zero);
            if (_dc == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Nie można utworzyć kontekstu GDI.");
            }
        }

        // A negative height makes the DIB top-down, so its rows are in the same order as a
        // mapped texture and the target buffers.
        var header = new Interop.BitmapInfoHeader
        {
            Size = Marshal.SizeOf<Interop.BitmapInfoHeader>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32,
        };
        var bitmap = Interop.CreateDIBSection(_dc, in header, DibRgbColors, out var bits, IntPtr.Zero, 0);
        if (bitmap == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Nie można utworzyć obrazu {width}×{height}.");
        }

        var previous = Interop.SelectObject(_dc, bitmap);
        if (_bitmap == IntPtr.Zero)
        {
            // The DC's own 1×1 bitmap goes back in before the DC is deleted.
            _original = previous;
        }
        else
        {
            Interop.DeleteObject(_bitmap);
        }
        _bitmap = bitmap;
        _bits = bits;
        _width = width;
        _height = height;
    }

    /// <summary>Copies a BGRA surface of the current size whose rows are [pitch] bytes apart.</summary>
    public unsafe void CopyFrom(IntPtr data, int pitch)
    {
        var row = _width * 4;
        for (var y = 0; y < _height; y++)
        {
            // The long casts keep offsets from overflowing on large screens.
            Buffer.MemoryCopy((byte*)data + ((long)y * pitch), (byte*)_bits + ((long)y * row), row, row);
        }
    }

    /// <summary>Dorysowuje bieżący kursor myszy w jego miejscu na ekranie.</summary>
    public void DrawCursor()
    {
        var info = new Interop.CursorInfo { Size = Marshal.SizeOf<Interop.CursorInfo>() };
        // A hidden cursor, or one on another desktop, is simply not drawn.
        if (!Interop.GetCursorInfo(ref info) || (info.Flags & CursorShowing) == 0 || info.Cursor == IntPtr.Zero)
        {
            return;
        }
        if (!Interop.GetIconInfo(info.Cursor, out var icon))
        {
            return;
        }
        // GetIconInfo hands out copies of the mask and colour bitmaps, which the caller deletes;
        // only the hotspot is needed.
        Interop.DeleteObject(icon.Mask);
        Interop.DeleteObject(icon.Color);

        // The image starts at the screen's (0, 0), so screen coordinates are image coordinates.
        Interop.DrawIconEx(_dc, info.Position.X - icon.HotspotX, info.Position.Y - icon.HotspotY,
            info.Cursor, 0, 0, 0, IntPtr.Zero, DiNormal);
    }

    /// <summary>Oddaje obraz w rozmiarze [targetWidth]×[targetHeight]: kopię, gdy rozmiar
    /// się zgadza, inaczej zmniejszony BoxScalerem.</summary>
    public unsafe void Output(byte[] target, int targetWidth, int targetHeight)
    {
        if (target.Length < targetWidth * targetHeight * 4)
        {
            throw new ArgumentException("Bufor docelowy jest za mały.", nameof(target));
        }
        // GDI may still be batching drawing into the DIB; the bits are read only after a flush.
        Interop.GdiFlush();
        if (targetWidth == _width && targetHeight == _height)
        {
            Marshal.Copy(_bits, target, 0, _width * _height * 4);
            return;
        }

        fixed (byte* output = target)
        {
            BoxScaler.Downscale((byte*)_bits, _width, _height, _width * 4, output, targetWidth, targetHeight, targetWidth * 4);
        }
    }

    public void Dispose()
    {
        if (_dc == IntPtr.Zero)
        {
            return;
        }
        if (_bitmap != IntPtr.Zero)
        {
            // A bitmap still selected into a DC cannot be deleted, so the original goes back first.
            Interop.SelectObject(_dc, _original);
            Interop.DeleteObject(_bitmap);
            _bitmap = IntPtr.Zero;
            _bits = IntPtr.Zero;
        }
        Interop.DeleteDC(_dc);
        _dc = IntPtr.Zero;
    }
}
