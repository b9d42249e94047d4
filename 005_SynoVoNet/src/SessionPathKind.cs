namespace SynoVo.Net;

/// <summary>Droga datagramów sesji: wprost między komputerami albo przez serwer TURN.</summary>
public enum SessionPathKind { Direct, Relay }
