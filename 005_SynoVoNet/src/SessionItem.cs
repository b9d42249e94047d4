namespace SynoVo.Net;

/// <summary>Bazowy typ elementów sesji.</summary>
public abstract record SessionItem;
