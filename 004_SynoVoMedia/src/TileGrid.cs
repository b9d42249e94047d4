using System.Runtime.InteropServices;

namespace SynoVo.Media;

/// <summary>Siatka kafelków: porównanie klatek i sklejanie zmian w prostokąty.</summary>
/// <remarks>Wspólna dla strony wysyłającej i odbierającej.</remarks>
public static class TileGrid
{
    /// <summary>Ile kafelków potrzeba do przykrycia danej liczby pikseli.</summary>
    public static int Count(int pixels, int tileSize) => (pixels + tileSize - 1) / tileSize;

    /// <summary>
    /// Porównuje wszystkie kafelki dwu klatek i oznacza w <paramref name="changed"/> te,
    /// które się różnią.
    /// </summary>
    /// <returns>Liczba zmienionych kafelków.</returns>
    /// <remarks>Porównanie kafelka kończy się na pierwszej różniącej się linii.</remarks>
    public static int Diff(ReadOnlySpan<byte> current, ReadOnlySpan<byte> reference,
        int width, int height, int tileSize, Span<bool> changed)
    {
        // Edge tiles are smaller; for a width of 1000 and a tile size of 64 there are 16 columns
        // and the last one is 40 pixels wide.
        var cols = Count(width, tileSize);
        var rows = Count(height, tileSize);
        var stride = width * 4;
        var count = 0;
        for (var row = 0; row < rows; row++)
        {
            var y = row * tileSize;
            var tileHeight = Math.Min(tileSize, height - y);
            for (var col = 0; col < cols; col++)
            {
                var x = col * tileSize;
                // This is a byte count, since both buffers are BGRA with 4 bytes per pixel and
                // rows of width * 4 bytes with no padding.
                var tileWidth = Math.Min(tileSize, width - x) * 4;
                var different = false;
                for (var line = 0; line < tileHeight && !different; line++)
                {
                    var offset = (y + line) * stride + x * 4;
                    different = !current.Slice(offset, tileWidth)
                        .SequenceEqual(reference.Slice(offset, tileWidth));
                }
                // changed is indexed row-major with cols entries per row, so it must hold at least
                // cols * rows entries.
                changed[(row * cols) + col] = different;
                if (different) count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Skleja zmienione kafelki w prostokąty.
    /// </summary>
    /// <remarks>
    /// Idzie wierszami i łączy ciągłe zmienione kafelki w wierszu, a z prostokątem wyżej tylko gdy
    /// ma on te same kolumny i mniej niż <paramref name="maxRows"/> wierszy.
    /// </remarks>
    public static List<PixelRect> Merge(ReadOnlySpan<bool> marked, int width, int height,
        int tileSize, int maxRows)
    {
        var cols = Count(width, tileSize);
        var rows = Count(height, tileSize);
        var result = new List<PixelRect>();
        // Kolumny prostokąta (początek, koniec) -> jego indeks i liczba wierszy, żeby sprawdzić dopasowanie w wierszach.
        var open = new Dictionary<(int X, int Width), (int Index, int Rows)>();
        var next = new Dictionary<(int X, int Width), (int Index, int Rows)>();

        for (var row = 0; row < rows; row++)
        {
            next.Clear();
            var y = row * tileSize;
            var bottom = Math.Min(y + tileSize, height);
            var col = 0;
            while (col < cols)
            {
                if (!marked[(row * cols) + col])
                {
                    col++;
                    continue;
                }
                var start = col;
                while (col < cols && marked[(row * cols) + col]) col++;
                var key = (start, col);
                // Once a rectangle reaches maxRows, an identical run below starts a new rectangle,
                // which caps the height of any merged rectangle at maxRows tiles.
                if (open.TryGetValue(key, out var above) && above.Rows < maxRows)
                {
                    // Only the height grows, measured from the rectangle's original top, so for
                    // the clipped last tile row it stops at the frame height.
                    result[above.Index] = result[above.Index] with { Height = bottom - result[above.Index].Y };
                    next[key] = (above.Index, above.Rows + 1);
                    // The extended rectangle moves into next and the loop goes on scanning from
                    // col, which already points past this run.
                    continue;
                }
                var x = start * tileSize;
                // Width and height are clipped to the frame, so a rectangle covering edge tiles
                // never reaches past the last pixel.
                result.Add(new PixelRect(x, y, Math.Min(col * tileSize, width) - x, bottom - y));
                next[key] = (result.Count - 1, 1);
            }
            (open, next) = (next, open);
        }
        return result;
    }

    /// <summary>
    /// Kolor prostokąta, gdy cały jest jednego koloru; w przeciwnym razie null.
    /// </summary>
    public static uint? SolidColor(ReadOnlySpan<byte> frame, int frameWidth, PixelRect rect)
    {
        // Each BGRA pixel is read as one uint, so the returned colour keeps the in-memory byte
        // order and can be passed back to Fill unchanged.
        var pixels = MemoryMarshal.Cast<byte, uint>(frame);
        // The first pixel is the reference colour, so the rectangle must have at least one pixel.
        var color = pixels[(rect.Y * frameWidth) + rect.X];
        for (var row = rect.Y; row < rect.Bottom; row++)
        {
            var from = (row * frameWidth) + rect.X;
            // Returns as soon as one row contains a different pixel, without scanning the rows
            // below it.
            if (pixels.Slice(from, rect.Width).IndexOfAnyExcept(color) >= 0) return null;
        }
        return color;
    }

    /// <summary>Kopiuje prostokąt z klatki w ciągły blok BGRA - tyle, jak potrzeba do odesłania go w datagramie.</summary>
    public static byte[] CopyRect(ReadOnlySpan<byte> frame, int frameWidth, PixelRect rect)
    {
        var pixels = new byte[rect.Area * 4];
        var rowBytes = rect.Width * 4;
        for (var row = 0; row < rect.Height; row++)
            frame.Slice(((rect.Y + row) * frameWidth + rect.X) * 4, rowBytes)
                .CopyTo(pixels.AsSpan(row * rowBytes));
        return pixels;
    }

    /// <summary>Wkleja ciągły blok BGRA w prostokąt klatki.</summary>
    public static void Paint(Span<byte> canvas, int canvasWidth, PixelRect rect, ReadOnlySpan<byte> pixels)
    {
        var rowBytes = rect.Width * 4;
        for (var row = 0; row < rect.Height; row++)
            pixels.Slice(row * rowBytes, rowBytes)
                .CopyTo(canvas.Slice(((rect.Y + row) * canvasWidth + rect.X) * 4));
    }

    /// <summary>Wypełnia prostokąt klatki jednym kolorem.</summary>
    public static void Fill(Span<byte> canvas, int canvasWidth, PixelRect rect, uint color)
    {
        var pixels = MemoryMarshal.Cast<byte, uint>(canvas);
        for (var row = rect.Y; row < rect.Bottom; row++)
            pixels.Slice((row * canvasWidth) + rect.X, rect.Width).Fill(color);
    }
}
