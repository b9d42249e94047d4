using System.Text.Json;
using SynoVo.Core;

namespace SynoVo.Tests;

public sealed class StoreTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "synovo-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A fixed time, so records read back compare equal.
    /// </summary>
    static RecentSession Recent(string id) => new(id, "alias " + id, "PC", DateTimeOffset.UnixEpoch, "view");

    [Fact]
    public void IdentityStore_creates_then_keeps_the_identity()
    {
        // The folder does not exist yet, and saving creates it.
        var path = Path.Combine(_dir, "sub", "identity.json");
        var store = new IdentityStore();
        var created = store.LoadOrCreate(path);
        Assert.True(DeskId.IsValid(created.Id));
        created.DisplayName = "Ala";
        store.Save(path, created);
        var loaded = store.LoadOrCreate(path);
        Assert.Equal((created.Id, "Ala"), (loaded.Id, loaded.DisplayName));
        // No .tmp file is left beside the saved one.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Theory]
    [InlineData("SynoVo 123-456-789", "123456789")]
    [InlineData("12345", null)]
    [InlineData("", null)]
    public void IdentityStore_normalizes_a_valid_Id_and_replaces_an_invalid_one_keeping_the_name(string stored, string? expected)
    {
        // "SynoVo 123-456-789" keeps its digits, 123456789. "12345" and the empty Id are replaced
        // by a new valid Id.
        var path = Path.Combine(_dir, "identity.json");
        Directory.CreateDirectory(_dir);
        File.WriteAllText(path, JsonSerializer.Serialize(new IdentityDocument { Id = stored, DisplayName = "Ola" }));
        var store = new IdentityStore();
        var loaded = store.LoadOrCreate(path);
        Assert.Equal("Ola", loaded.DisplayName);
        Assert.True(DeskId.IsValid(loaded.Id));
        if (expected is not null) Assert.Equal(expected, loaded.Id);
        // A replacement is saved at once, so the next load gives the same new Id.
        else Assert.Equal(loaded.Id, store.LoadOrCreate(path).Id);
    }

    [Fact]
    public void SettingsStore_round_trips_and_resets_only_a_blank_host()
    {
        var path = Path.Combine(_dir, "settings.json");
        var store = new SettingsStore();
        var settings = new AppSettings
        {
            SignalHost = "127.0.0.1:8443", Profile = QualityProfile.Quality, MaxFps = 15,
            Resolution = ResolutionCap.P720, Codec = CodecPreference.Jpeg, IncomingDirectory = _dir,
        };
        // Unattended is set only through SetUnattended with the user's confirmation.
        settings.SetUnattended(true, userConfirmed: true);
        store.Save(path, settings);
        // The serialized forms are compared, so every saved property must come back.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(store.Load(path)));

        // A blank host goes back to DefaultHost. The rest, such as MaxFps 15 and Unattended, is
        // kept.
        settings.SignalHost = "  ";
        store.Save(path, settings);
        var loaded = store.Load(path);
        Assert.Equal((SignalEndpoint.DefaultHost, 15, true), (loaded.SignalHost, loaded.MaxFps, loaded.Unattended));
        // A missing file gives the defaults.
        Assert.Equal(SignalEndpoint.DefaultHost, store.Load(Path.Combine(_dir, "missing.json")).SignalHost);
    }

    [Fact]
    public void RecentSessionList_Touch_moves_to_front_without_duplicates_and_caps()
    {
        var list = new RecentSessionList();
        // Ids 000000000 to 000000024, each new one going to the front.
        for (var i = 0; i < 25; i++) list.Touch(Recent($"{i:D9}"));
        list.Touch(Recent("000000020") with { Alias = "again" });
        // Touching 000000020 again moves it to the front, changes its alias and adds no second
        // entry. Only the newest MaxItems stay, so the oldest, 000000004 among them, are gone.
        Assert.Equal(RecentSessionList.MaxItems, list.Items.Count);
        Assert.Equal(("000000020", "again"), (list.Items[0].Id, list.Items[0].Alias));
        Assert.Single(list.Items, item => item.Id == "000000020");
        Assert.Equal("000000024", list.Items[1].Id);
        Assert.DoesNotContain(list.Items, item => item.Id == "000000004");
    }

    [Fact]
    public void RecentSessionStore_round_trips_and_drops_invalid_Ids_before_the_cap()
    {
        var path = Path.Combine(_dir, "recent.json");
        var store = new RecentSessionStore();
        var list = new RecentSessionList();
        list.Touch(Recent("111111111"));
        list.Touch(Recent("222222222"));
        store.Save(path, list);
        Assert.Equal(list.Items, store.Load(path).Items);

        // Three bad Ids, the prefixed form among them, followed by 22 good ones.
        var stored = new[] { "bad", "12345678", "SynoVo 123-456-789" }.Concat(Enumerable.Range(0, 22).Select(i => $"{i:D9}"));
        File.WriteAllText(path, JsonSerializer.Serialize(stored.Select(Recent).ToList()));
        var loaded = store.Load(path).Items;
        // Bad Ids are dropped before the cap, so the first 20 good ones, 0 to 19, remain.
        Assert.Equal(Enumerable.Range(0, 20).Select(i => $"{i:D9}"), loaded.Select(item => item.Id));

        // A JSON null reads as an empty list.
        File.WriteAllText(path, "null");
        Assert.Empty(store.Load(path).Items);
        Assert.Empty(store.Load(Path.Combine(_dir, "missing.json")).Items);
    }

    [Fact]
    public void FileSelection_expands_folders_with_their_name_and_slashes()
    {
        var (pics, single) = MakeTree();
        // The trailing separator still gives the folder's name, and the missing path is skipped.
        var files = FileSelection.Expand([pics + Path.DirectorySeparatorChar, single, Path.Combine(_dir, "missing")], out var truncated, 10);
        Assert.False(truncated);
        // Relative paths use "/" on every OS.
        Assert.Equal(["c.bin", "pics/a.txt", "pics/sub/b.txt"], files.Select(f => f.RelativePath).Order(StringComparer.Ordinal));
        Assert.All(files, f => Assert.True(File.Exists(f.FullPath)));
        // 3 + 5 + 7 bytes.
        Assert.Equal(15, FileSelection.TotalSize(files));
    }

    [Theory]
    [InlineData(3, false)]
    [InlineData(2, true)]
    [InlineData(0, true)]
    public void FileSelection_stops_at_max_and_says_so_only_when_more_exist(int max, bool expected)
    {
        var (pics, single) = MakeTree();
        // The tree holds three files. A max of 3 takes them all, while 2 or 0 leave some out and
        // set truncated.
        var files = FileSelection.Expand([pics, single], out var truncated, max);
        Assert.Equal((max, expected), (files.Count, truncated));
    }

    (string Pics, string Single) MakeTree()
    {
        var pics = Path.Combine(_dir, "pics");
        Directory.CreateDirectory(Path.Combine(pics, "sub"));
        File.WriteAllBytes(Path.Combine(pics, "a.txt"), new byte[3]);
        File.WriteAllBytes(Path.Combine(pics, "sub", "b.txt"), new byte[5]);
        var single = Path.Combine(_dir, "c.bin");
        File.WriteAllBytes(single, new byte[7]);
        return (pics, single);
    }

    [Fact]
    public void IncomingFolder_takes_only_a_fully_qualified_path()
    {
        var full = Path.Combine(Path.GetTempPath(), "in");
        Assert.True(IncomingFolder.IsUsable(full));
        // Surrounding spaces are trimmed.
        Assert.Equal(full, IncomingFolder.Resolve("  " + full + " "));
        // "\x" is rooted but has no drive on Windows, and "C:\x" is relative elsewhere, so neither
        // is fully qualified.
        foreach (var bad in new[] { null, "", "  ", "rel/dir", OperatingSystem.IsWindows() ? @"\x" : @"C:\x" })
        {
            Assert.False(IncomingFolder.IsUsable(bad));
            Assert.Equal(IncomingFolder.Default, IncomingFolder.Resolve(bad));
        }
    }
}
