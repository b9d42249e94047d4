namespace SynoVo.Core;

/// <summary>Kodek wybrany w ustawieniach; Auto zostawia wybór programowi.</summary>
public enum CodecPreference { Auto, H264, H265, Av1, Jpeg }

/// <summary>Profil jakości obrazu: oszczędny, zrównoważony albo najwyższa jakość.</summary>
public enum QualityProfile { Resource, Balanced, Quality }

/// <summary>Górna granica wysokości obrazu: pełna, 1080 albo 720 linii.</summary>
public enum ResolutionCap { Full, P1080, P720 }
