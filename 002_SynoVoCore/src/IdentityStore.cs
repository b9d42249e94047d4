/*
 * Keeps a device identity in a JSON file. Loading returns the stored document when its Id parses.
 * Otherwise it generates a new Id, keeps any stored display name and saves the result at once.
 * Saves write a temporary file and then move it over the target, replacing the old file.
 */
using System.Text.Json;

namespace SynoVo.Core;

public sealed class IdentityDocument
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public sealed class IdentityStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public IdentityDocument LoadOrCreate(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var displayName = "";
        if (File.Exists(path))
        {
            var loaded = JsonSerializer.Deserialize<IdentityDocument>(File.ReadAllText(path), Json);
            if (loaded is not null && DeskId.TryParse(loaded.Id, out var validId))
            {
                loaded.Id = validId;
                return loaded;
            }

            // A file that deserializes to null or holds an invalid Id still passes on its display
            // name to the new identity.
            displayName = loaded?.DisplayName ?? "";
        }

        var created = new IdentityDocument { Id = DeskId.Generate(), DisplayName = displayName };
        Save(path, created);
        return created;
    }

    public void Save(string path, IdentityDocument document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(document, Json));
        File.Move(temp, path, true);
    }
}
