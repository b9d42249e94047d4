namespace SynoVo.Media;

/// <summary>Dwa stopnie jakości strumienia wideo.</summary>
/// <param name="MotionQuality">Jakość klatek podczas zmian na ekranie.</param>
/// <param name="MotionFullChroma">Czy klatki podczas zmian mają pełną chrominancję.</param>
/// <param name="RefineQuality">Jakość odświeżania po uspokojeniu się obrazu.</param>
/// <param name="RefineDelay">Po jakim czasie odświeżać.</param>
public sealed record VideoQuality(int MotionQuality, bool MotionFullChroma,
    int RefineQuality, TimeSpan RefineDelay)
{
    /// <summary>Czy w ogóle wysyłamy odświeżanie - tylko gdy daje wyższą jakość niż klatki w ruchu.</summary>
    public bool Refines => RefineQuality > MotionQuality;

    /// <summary>Ustawienie z przesunięciem jakości klatek w ruchu, ograniczonym do zakresu 30..100.</summary>
    public VideoQuality WithMotionOffset(int offset) =>
        offset == 0 ? this : this with
            { MotionQuality = Math.Clamp(MotionQuality + offset, 30, 100) };
}
