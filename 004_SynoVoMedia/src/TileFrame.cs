using System.Buffers.Binary;

namespace SynoVo.Media;

/// <summary>Klatka kafelkowa: rozmiar ekranu i zestaw prostokątów z obrazem.</summary>
/// <remarks>
/// Zwykle opisuje zmianę względem poprzedniej klatki - przesyła się tylko to,
/// co na ekranie się ruszyło.
/// </remarks>
public sealed record TileFrame(int Width, int Height, bool Reset,
    IReadOnlyList<TileRect> Rects)
{
    /// <summary>Największy bok ekranu, jaki da się zapisać (większy to w praktyce zepsuty nagłówek).</summary>
    public const int MaxDimension = 16384;

    /// <summary>Nagłówek całej klatki. "DDT1" to numer wersji - zmiana formatu = nowe literki.</summary>
    private static ReadOnlySpan<byte> Magic => "DDT1"u8;

    /// <summary>11 B nagłówka, potem na każdy prostokąt 13 B (2+2+2+2+1+4) i dane każdego z nich.</summary>
    private const int HeaderSize = 4 + 2 + 2 + 1 + 2;
    /// <summary>
    /// Each rectangle header holds X, Y, Width and Height as UInt16, a format byte and an Int32
    /// data length; Encode and Decode must keep these offsets in step.
    /// </summary>
    private const int RectHeaderSize = 2 + 2 + 2 + 2 + 1 + 4;

    /// <summary>Czy datagram do nas należy (nie każdy datagram to klatka).</summary>
    public static bool IsTileFrame(ReadOnlySpan<byte> payload) =>
        payload.Length >= HeaderSize && payload[..4].SequenceEqual(Magic);

    /// <summary>Ile faktycznie zajmują pikselowe dane razem, do sprawdzenia, czy się mieścimy w datagramie.</summary>
    public int DataBytes
    {
        get
        {
            var total = 0;
            foreach (var rect in Rects) total += rect.Data.Length;
            return total;
        }
    }
    /// <summary>Składa klatkę w jeden datagram (zob. <see cref="IsTileFrame"/>).</summary>
    /// <remarks>Wszystko na raz i do jednej tablicy.</remarks>
    public byte[] Encode()
    {
        // The whole datagram is sized up front from the header sizes and DataBytes, so each
        // rectangle's data must not change between this line and the copy loop.
        var bytes = new byte[HeaderSize + Rects.Count * RectHeaderSize + DataBytes];
        Magic.CopyTo(bytes);
        // The casts to ushort silently drop bits above 65535, so a larger width, height or
        // coordinate would be written wrapped instead of rejected.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), (ushort)Width);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(6), (ushort)Height);
        bytes[8] = Reset ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(9), (ushort)Rects.Count);

        var header = HeaderSize;
        // All rectangle headers come first and all pixel data follows, in the same order as the
        // headers; header walks the first area and data walks the second.
        var data = HeaderSize + Rects.Count * RectHeaderSize;
        foreach (var rect in Rects)
        {
            var o = bytes.AsSpan(header);
            BinaryPrimitives.WriteUInt16LittleEndian(o, (ushort)rect.Rect.X);
            BinaryPrimitives.WriteUInt16LittleEndian(o[2..], (ushort)rect.Rect.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(o[4..], (ushort)rect.Rect.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(o[6..], (ushort)rect.Rect.Height);
            o[8] = (byte)rect.Format;
            BinaryPrimitives.WriteInt32LittleEndian(o[9..], rect.Data.Length);
            rect.Data.CopyTo(bytes, data);
            header += RectHeaderSize;
            data += rect.Data.Length;
        }
        return bytes;
    }

    /// <summary>Odczytuje klatkę z datagramu - albo wyjątek, gdy coś w datagramie nie gra. Pisane pod dane z sieci: jedna uszkodzona ramka może najwyżej spaść, nie wywalić programu.</summary>
    public static TileFrame Decode(ReadOnlySpan<byte> payload)
    {
        if (!IsTileFrame(payload)) throw new FormatException("To nie jest klatka kafelkowa.");
        var width = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]);
        var height = BinaryPrimitives.ReadUInt16LittleEndian(payload[6..]);
        var reset = (payload[8] & 1) != 0;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(payload[9..]);
        if (width == 0 || height == 0 || width > MaxDimension || height > MaxDimension)
            throw new FormatException("Zły rozmiar klatki.");

        // The sum is done in int, so even 65535 rectangles (about 852 KB of headers) cannot
        // overflow before it is compared with the payload length.
        var data = HeaderSize + count * RectHeaderSize;
        if (data > payload.Length) throw new FormatException("Ucięta klatka.");
        var rects = new List<TileRect>(count);
        for (var i = 0; i < count; i++)
        {
            var o = payload[(HeaderSize + i * RectHeaderSize)..];
            var rect = new PixelRect(
                BinaryPrimitives.ReadUInt16LittleEndian(o),
                BinaryPrimitives.ReadUInt16LittleEndian(o[2..]),
                BinaryPrimitives.ReadUInt16LittleEndian(o[4..]),
                BinaryPrimitives.ReadUInt16LittleEndian(o[6..]));
            // Any byte value becomes a TileFormat here; unknown values are rejected only by the
            // default arm of the switch below.
            var format = (TileFormat)o[8];
            var length = BinaryPrimitives.ReadInt32LittleEndian(o[9..]);
            if (rect.Width == 0 || rect.Height == 0 || rect.Right > width || rect.Bottom > height)
                throw new FormatException("Prostokąt poza klatką.");
            // The check is written as a subtraction so that a length close to int.MaxValue cannot
            // overflow data + length.
            if (length < 0 || length > payload.Length - data)
                throw new FormatException("Zła długość prostokąta.");
            // JPEG nie może być pusty, a długość surowych i jednolitych wynika z prostokąta.
            if (format switch
                {
                    TileFormat.Jpeg => length == 0,
                    TileFormat.RawBgra => length != rect.Area * 4L,
                    TileFormat.Solid => length != 4,
                    _ => true,
                })
                throw new FormatException("Zły format prostokąta.");
            // The bytes are copied, so the decoded frame does not depend on the caller's buffer
            // staying alive.
            rects.Add(new TileRect(rect, format, payload.Slice(data, length).ToArray()));
            data += length;
        }
        // Trailing bytes are an error, so a frame decodes only if every byte of the payload is
        // accounted for.
        if (data != payload.Length) throw new FormatException("Nadmiarowe dane w klatce.");
        return new TileFrame(width, height, reset, rects);
    }
}
