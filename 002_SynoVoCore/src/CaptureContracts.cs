namespace SynoVo.Core;

/// <summary>Wynik zrzutu: nowy obraz, brak zmian albo źródło przestało działać.</summary>
public enum CaptureStatus { Updated, NoChange, Unavailable }

/// <summary>Którą drogą powstał zrzut.</summary>
public enum CapturePath { Gdi, Dxgi }

/// <summary>Zrzut całego ekranu do bufora BGRA o zadanym rozmiarze (GDI).</summary>
public interface IScreenCopy : IDisposable
{
    void Capture(byte[] target, int width, int height);
}

/// <summary>Duplikat wyjścia monitora (DXGI); Unavailable oznacza, że trzeba go porzucić.</summary>
public interface IDuplicationGrab : IDisposable
{
    int Width { get; }
    int Height { get; }
    string Name { get; }
    string? LastError { get; }
    CaptureStatus Capture(byte[] target, int targetWidth, int targetHeight, int waitMs);
}
