namespace SynoVo.Core;

/// <summary>Powiadomienie, że partner połączył się z tym komputerem.</summary>
public sealed record ConnectionNotice(string Title, string? Secondary)
{
    public static ConnectionNotice Create(string fromName, string fromId)
    {
        var id = DeskId.IsValid(fromId) ? DeskId.Format(fromId) : fromId;
        return string.IsNullOrWhiteSpace(fromName)
            ? new ConnectionNotice($"{id} ogląda ten ekran", null)
            : new ConnectionNotice($"{fromName} ogląda ten ekran", $"ID {id}");
    }
}
