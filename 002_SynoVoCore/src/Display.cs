namespace SynoVo.Capture;

/// <summary>Monitor ekranu udostępnianego w sesji.</summary>
public sealed record MonitorInfo(int Index, int Width, int Height, bool Primary);

/// <summary>Obraz monitora: trzy bajty na piksel, najpierw czerwony, wiersze bez odstępów.</summary>
public sealed record RawFrame(int Width, int Height, byte[] Pixels);

/// <summary>Źródło obrazu udostępnianego w sesji.</summary>
public interface IDisplaySource
{
    IReadOnlyList<MonitorInfo> Monitors { get; }
    RawFrame Capture(int monitorIndex);
}

/// <summary>Jednolita powierzchnia w jednym kolorze, gdy nie ma prawdziwego ekranu.</summary>
public sealed class SolidDisplay(int width, int height, byte r, byte g, byte b) : IDisplaySource
{
    public IReadOnlyList<MonitorInfo> Monitors { get; } = [new MonitorInfo(0, width, height, true)];

    public RawFrame Capture(int monitorIndex)
    {
        var pixels = new byte[width * height * 3];
        for (var i = 0; i < pixels.Length; i += 3)
        {
            pixels[i] = r;
            pixels[i + 1] = g;
            pixels[i + 2] = b;
        }
        return new RawFrame(width, height, pixels);
    }
}
