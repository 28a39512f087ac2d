using System.Text.Json;
using OpenIPTV.Core.Models;
using OpenIPTV.Core.Services;
using OpenIPTV.Core.Storage;

namespace OpenIPTV.ViewModels;

/// <summary>
/// Wires the services over one data folder: the store, the settings and sources, the catalog and
/// the sync agent. The view models reach everything through it.
/// </summary>
public sealed class AppHost : IDisposable
{
    private readonly object _gate = new();
    private AppSettings _settings;
    private List<SourceConfig> _sources;

    /// <param name="dataDir">The per-user data folder when null.</param>
    public AppHost(string? dataDir = null)
    {
        dataDir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenIPTV");
        Directory.CreateDirectory(dataDir);
        Store = new JsonStore(dataDir);
        _settings = Store.LoadSettings();
        _sources = Store.LoadSources();
        Catalog = new CatalogService(Store);
        Catalog.Load();
        Agent = new SyncAgent(Catalog, Store, () => Settings, () => Sources, RecordSourceRuns) { UserAgent = "OpenIPTV/" + Version };
    }

    public static string Version { get; } = typeof(AppHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public JsonStore Store { get; }
    public CatalogService Catalog { get; }
    public SyncAgent Agent { get; }

    /// <summary>Raised after the source list was saved, possibly off the UI thread.</summary>
    public event Action? SourcesChanged;

    /// <summary>A fresh copy on every read: each caller edits its own, and only SaveSettings stores it.</summary>
    public AppSettings Settings
    {
        get { lock (_gate) return Copy(_settings); }
    }

    public void SaveSettings(AppSettings s)
    {
        lock (_gate)
        {
            _settings = Copy(s);
            Store.SaveSettings(_settings);
        }
    }

    public IReadOnlyList<SourceConfig> Sources
    {
        get { lock (_gate) return _sources.Select(Copy).ToList(); }
    }

    public void SaveSources(IReadOnlyList<SourceConfig> list)
    {
        lock (_gate)
        {
            _sources = list.Select(Copy).ToList();
            Store.SaveSources(_sources);
        }
        SourcesChanged?.Invoke();
    }

    /// <summary>The agent's per-source results, written onto the current list by name.</summary>
    private void RecordSourceRuns(DateTime when, IReadOnlyDictionary<string, string> statuses)
    {
        lock (_gate)
        {
            foreach (var s in _sources)
            {
                if (!statuses.TryGetValue(s.Name, out var status)) continue;
                s.LastRun = when;
                s.LastStatus = status;
            }
            Store.SaveSources(_sources);
        }
        SourcesChanged?.Invoke();
    }

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    public void Start() => Agent.Start();

    public void Dispose()
    {
        Agent.Dispose();
        Catalog.Save();
    }
}
