namespace SynoVo.Net;

/// <summary>Wynik połączenia: sesja albo powód porażki.</summary>
public sealed record SessionOutcome(LiveSession? Session, string? Error);
