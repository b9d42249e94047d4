namespace SynoVo.Media;

/// <summary>Klatka strumienia wideo dla odbiorcy: <see cref="TileFrame"/> z numerem i licznikami kafelków.</summary>
/// <remarks>
/// <see cref="Keyframe"/> mówi, że ta ramka to obraz całego ekranu.
/// </remarks>
public sealed record TileUpdate(uint FrameId, bool Keyframe, TileFrame Frame,
    int ChangedTiles, int RefinedTiles);
