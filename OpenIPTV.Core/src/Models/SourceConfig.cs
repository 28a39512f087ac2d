namespace OpenIPTV.Core.Models;

/// <summary>One playlist source (<c>sources.json</c>).</summary>
public sealed class SourceConfig
{
    private Dictionary<string, string> _options = new(StringComparer.OrdinalIgnoreCase);

    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Url { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>Copied into a case-insensitive dictionary, since a deserialised one is case-sensitive.</summary>
    public Dictionary<string, string> Options
    {
        get => _options;
        set => _options = new(value, StringComparer.OrdinalIgnoreCase);
    }
    public DateTime? LastRun { get; set; }
    public string LastStatus { get; set; } = "";

    public string Option(string key, string fallback) =>
        Options.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

    public static List<SourceConfig> Defaults() =>
    [
        new() { Name = "iptv-org API", Kind = "iptv_api", Url = "https://iptv-org.github.io/api" },
        new() { Name = "iptv-org database", Kind = "database_csv", Url = "https://github.com/iptv-org/database/tree/master/data" },
        new() { Name = "iptv-org index", Kind = "m3u", Url = "https://iptv-org.github.io/iptv/index.m3u" },
        new() { Name = "iptv-org PLAYLISTS.md", Kind = "playlists_md", Url = "https://github.com/iptv-org/iptv/blob/master/PLAYLISTS.md" },
        new()
        {
            Name = "iptv-org streams", Kind = "github_repo", Url = "https://github.com/iptv-org/iptv",
            Options = new() { ["branch"] = "master", ["path"] = "streams" },
        },
    ];
}

/// <summary>The source kinds the harvester knows, their run order and their field priority.</summary>
public static class SourceKinds
{
    private static readonly string[] Kinds = ["iptv_api", "database_csv", "m3u", "playlists_md", "github_repo"];

    public static IReadOnlyList<string> All => Kinds;

    /// <summary>Reference kinds run first: the playlists map group titles through the categories
    /// they bring, and the first name seen for a code is kept.</summary>
    public static int Order(string kind)
    {
        var i = Array.IndexOf(Kinds, kind);
        return i < 0 ? Kinds.Length : i;
    }

    /// <summary>Reference data outranks playlists; every value stays above 5 because playlist logos
    /// and countries are offered at priority − 5.</summary>
    public static int Priority(string kind) => kind switch
    {
        "iptv_api" => 100,
        "database_csv" => 90,
        "playlists_md" => 30,
        "github_repo" => 25,
        _ => 20,
    };
}
