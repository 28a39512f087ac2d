using System.Text.Json;
using OpenIPTV.Core.Models;

namespace OpenIPTV.Core.Storage;

/// <summary>
/// The data folder: catalog, settings, sources and sync history as JSON files, plus the plain-text log. A missing
/// file reads as its empty or default value.
/// </summary>
public sealed class JsonStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly object _logGate = new();

    public JsonStore(string dataDir) => DataDir = dataDir;

    public string DataDir { get; }
    public string LogPath => Path.Combine(DataDir, "openiptv.log");

    public Catalog LoadCatalog() => Load("catalog.json", () => new Catalog());
    public void SaveCatalog(Catalog c) => Save("catalog.json", c);
    public AppSettings LoadSettings() => Load("settings.json", () => new AppSettings());
    public void SaveSettings(AppSettings s) => Save("settings.json", s);
    public List<SourceConfig> LoadSources() => Load("sources.json", SourceConfig.Defaults);
    public void SaveSources(IEnumerable<SourceConfig> sources) => Save("sources.json", sources);
    public List<SyncRun> LoadHistory() => Load("history.json", () => new List<SyncRun>());
    public void SaveHistory(IEnumerable<SyncRun> runs) => Save("history.json", runs);

    /// <summary>Several threads (agent, harvester, UI) log at once, so lines are written under a lock.</summary>
    public void AppendLog(string line)
    {
        lock (_logGate) File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
    }

    public void ClearLog()
    {
        lock (_logGate) File.WriteAllText(LogPath, "");
    }

    private T Load<T>(string name, Func<T> empty)
    {
        var path = Path.Combine(DataDir, name);
        if (!File.Exists(path)) return empty();
        using var f = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(f, Options) ?? empty();
    }

    /// <summary>Written to a temporary file first, so a crash mid-write leaves the old file intact.</summary>
    private void Save<T>(string name, T value)
    {
        var path = Path.Combine(DataDir, name);
        var tmp = path + ".tmp";
        using (var f = File.Create(tmp)) JsonSerializer.Serialize(f, value, Options);
        File.Move(tmp, path, overwrite: true);
    }
}
