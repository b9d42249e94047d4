/*
 * Keeps a most-recent-first list of at most twenty sessions and stores it as a JSON array. Touch
 * moves or adds a session to the front. Replace, used when loading, drops entries with an invalid
 * Id and keeps the first twenty that remain. Saving writes a temporary file and then moves it over
 * the target.
 */
using System.Text.Json;

namespace SynoVo.Core;

public sealed record RecentSession(
    string Id, string Alias, string LastComputerName,
    DateTimeOffset LastConnectedUtc, string LastMode);

public sealed class RecentSessionList
{
    public const int MaxItems = 20;
    readonly List<RecentSession> _items = [];

    public IReadOnlyList<RecentSession> Items => _items;

    public void Touch(RecentSession session)
    {
        _items.RemoveAll(item => item.Id == session.Id);
        _items.Insert(0, session);
        // With 20 items, touching a new Id makes 21, and the oldest entry, now at index 20, is
        // cut.
        if (_items.Count > MaxItems) _items.RemoveRange(MaxItems, _items.Count - MaxItems);
    }

    public void Replace(IEnumerable<RecentSession> items)
    {
        _items.Clear();
        foreach (var item in items.Where(item => DeskId.IsValid(item.Id)).Take(MaxItems))
            _items.Add(item);
    }
}

public sealed class RecentSessionStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public RecentSessionList Load(string path)
    {
        var list = new RecentSessionList();
        if (!File.Exists(path)) return list;
        var items = JsonSerializer.Deserialize<List<RecentSession>>(File.ReadAllText(path), Json)
            ?? [];
        list.Replace(items);
        return list;
    }

    public void Save(string path, RecentSessionList list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(list.Items, Json));
        File.Move(temp, path, true);
    }
}
