/*
 * Backs two settings pages: an editable list of playlist sources, and the agent, advanced and
 * appearance options. SourcesViewModel builds a SourceItem row for each source the host has, hooks
 * every row so that any edit sets IsDirty, and on Save validates the rows, converts them back with
 * ToConfig and hands the list to the host. While IsDirty is set, a SourcesChanged notification
 * from the host is ignored, so unsaved edits are not replaced. SettingsViewModel binds its
 * properties straight onto one settings object and checks numeric ranges only on Save. Theme is
 * the exception: it is applied and saved as soon as it changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OpenIPTV.Core.Models;

namespace OpenIPTV.ViewModels;

/// <summary>An editable row of the playlist-source grid; converts to and from <see cref="SourceConfig"/>.</summary>
public sealed class SourceItem : ObservableObject
{
    private string _name;
    private string _kind;
    private string _url;
    private bool _enabled;
    private string _options;

    public SourceItem(SourceConfig s)
    {
        _name = s.Name;
        _kind = s.Kind;
        _url = s.Url;
        _enabled = s.Enabled;
        // Options are edited as one string: a dictionary of branch to master and path to streams
        // becomes "branch=master; path=streams". ParseOptions turns that text back into a
        // dictionary when the row is saved.
        _options = string.Join("; ", s.Options.Select(kv => kv.Key + "=" + kv.Value));
        LastRun = s.LastRun;
        LastStatus = s.LastStatus;
    }

    public string Name { get => _name; set => Set(ref _name, value); }
    public string Kind { get => _kind; set => Set(ref _kind, value); }
    public string Url { get => _url; set => Set(ref _url, value); }
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public string Options { get => _options; set => Set(ref _options, value); }
    /// <summary>
    /// LastRun and LastStatus are read-only and not editable, and ToConfig passes them through
    /// unchanged. Saving the grid therefore keeps each source's last run information.
    /// </summary>
    public DateTime? LastRun { get; }
    public string LastStatus { get; }
    public string LastRunText => LastRun is { } t ? t.ToString("yyyy-MM-dd HH:mm") : "";

    /// <summary>Parses "key=value; key=value".</summary>
    public static Dictionary<string, string> ParseOptions(string? text)
    {
        // Keys compare ignoring case, and the indexer overwrites earlier entries. So "Branch=a;
        // branch=b" yields one entry whose value is b. Null or blank text yields an empty
        // dictionary.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = part.IndexOf('=');
            // An index of -1 means there is no '=' at all, and 0 means the key would be empty.
            // Both are rejected. "a=" is accepted and gives an empty value.
            if (i <= 0) throw new FormatException($"Option \"{part}\" must look like key=value.");
            // Only the first '=' splits the part, so "q=a=b" gives key q and value "a=b".
            d[part[..i].Trim()] = part[(i + 1)..].Trim();
        }
        return d;
    }

    /// <summary>
    /// ParseOptions can throw a FormatException here; Save catches it and reports it against the
    /// row's name.
    /// </summary>
    public SourceConfig ToConfig() => new()
    {
        Name = Name.Trim(), Kind = Kind, Url = Url.Trim(), Enabled = Enabled,
        Options = ParseOptions(Options), LastRun = LastRun, LastStatus = LastStatus,
    };
}

/// <summary>Settings → Playlist sources.</summary>
public sealed class SourcesViewModel : ObservableObject
{
    private readonly AppHost _host;
    private readonly IUiServices _ui;
    private SourceItem? _selected;
    private bool _dirty;

    public ObservableCollection<SourceItem> Items { get; } = [];
    public static IReadOnlyList<string> Kinds { get; } = SourceKinds.All;

    public SourcesViewModel(AppHost host, IUiServices ui)
    {
        _host = host;
        _ui = ui;
        AddCommand = new RelayCommand(Add);
        RemoveCommand = new RelayCommand(Remove, () => Selected != null);
        SaveCommand = new RelayCommand(() => Save());
        RevertCommand = new RelayCommand(Load);
        DefaultsCommand = new RelayCommand(RestoreDefaults);
        // The handler runs on the UI thread through Post. It reloads only when nothing is unsaved,
        // so a change made elsewhere cannot discard edits in the grid.
        host.SourcesChanged += () => ui.Post(() => { if (!_dirty) Load(); });
        Load();
    }

    public SourceItem? Selected
    {
        get => _selected;
        // RemoveCommand's enabled state is refreshed only when the selection actually changes.
        set { if (Set(ref _selected, value)) RemoveCommand.RaiseCanExecuteChanged(); }
    }

    public bool IsDirty { get => _dirty; private set => Set(ref _dirty, value); }

    public RelayCommand AddCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand RevertCommand { get; }
    public RelayCommand DefaultsCommand { get; }

    public string Help =>
        "Kinds: iptv_api (iptv-org API base URL) · database_csv (iptv-org database data folder) · m3u " +
        "(any M3U/M3U8 playlist) · playlists_md (PLAYLISTS.md; option follow=categories,languages,countries) · " +
        "github_repo (repository; options branch=master; path=streams). GitHub /blob/ and /tree/ links are " +
        "converted automatically. Changes apply on the next sync.";

    /// <summary>
    /// Every row that Load, Add or RestoreDefaults creates goes through Track. Without it, editing
    /// that row would not mark the list as unsaved.
    /// </summary>
    private void Track(SourceItem item) => item.PropertyChanged += (_, _) => IsDirty = true;

    public void Load()
    {
        Items.Clear();
        foreach (var s in _host.Sources) { var i = new SourceItem(s); Track(i); Items.Add(i); }
        // IsDirty is cleared last, after the rows are rebuilt, so automatic reloads on
        // SourcesChanged resume. Revert uses this same method.
        IsDirty = false;
    }

    private void Add()
    {
        var i = new SourceItem(new SourceConfig { Name = "New playlist", Kind = "m3u", Url = "https://" });
        Track(i);
        Items.Add(i);
        Selected = i;
        IsDirty = true;
    }

    private void Remove()
    {
        if (Selected == null) return;
        // Removing a row changes the collection, not a row, so no tracked event fires. IsDirty has
        // to be set explicitly, as Add and RestoreDefaults also do.
        Items.Remove(Selected);
        Selected = null;
        IsDirty = true;
    }

    private void RestoreDefaults()
    {
        // Only the grid is replaced here; nothing is stored until Save succeeds.
        if (!_ui.Confirm("Replace the source list with the five default iptv-org sources?")) return;
        Items.Clear();
        foreach (var s in SourceConfig.Defaults()) { var i = new SourceItem(s); Track(i); Items.Add(i); }
        IsDirty = true;
    }

    /// <summary>Validates, saves, and asks the host to apply (takes effect at the next cycle).</summary>
    public bool Save()
    {
        // Validation stops at the first bad row and shows a single error. It then returns false,
        // with nothing saved and IsDirty left set.
        var list = new List<SourceConfig>();
        foreach (var it in Items)
        {
            if (string.IsNullOrWhiteSpace(it.Name)) { _ui.ShowError("Every source needs a name."); return false; }
            if (!SourceKinds.All.Contains(it.Kind)) { _ui.ShowError($"{it.Name}: unknown kind '{it.Kind}'."); return false; }
            if (!Uri.TryCreate(it.Url.Trim(), UriKind.Absolute, out var u) ||
                (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            { _ui.ShowError($"{it.Name}: the URL must start with http:// or https://"); return false; }
            try { list.Add(it.ToConfig()); }
            catch (FormatException ex) { _ui.ShowError($"{it.Name}: {ex.Message}"); return false; }
        }
        // Names are compared after ToConfig has trimmed them, and case is ignored, so "News" and "
        // news" count as duplicates.
        if (list.Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != list.Count)
        { _ui.ShowError("Source names must be unique."); return false; }
        // IsDirty is cleared before SaveSources. If saving raises SourcesChanged, the posted
        // handler then sees a clean list and reloads it from the saved sources.
        IsDirty = false;
        _host.SaveSources(list);
        _ui.ShowInfo("Sources saved. They are used from the next sync — press Sync now to apply them immediately.");
        return true;
    }
}

/// <summary>Settings → Agent / Advanced / Appearance.</summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppHost _host;
    private readonly IUiServices _ui;
    private AppSettings _s;

    public SettingsViewModel(AppHost host, IUiServices ui)
    {
        _host = host;
        _ui = ui;
        // The property setters below write straight into _s. Revert replaces _s with host.Settings
        // and raises a property change so the bindings re-read it.
        _s = host.Settings;
        SaveCommand = new RelayCommand(() => Save());
        RevertCommand = new RelayCommand(() => { _s = _host.Settings; OnPropertyChanged(""); });
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand RevertCommand { get; }

    // --- agent ---
    public int SyncIntervalMinutes { get => _s.SyncIntervalMinutes; set { _s.SyncIntervalMinutes = value; OnPropertyChanged(); } }
    public bool SyncOnStartup { get => _s.SyncOnStartup; set { _s.SyncOnStartup = value; OnPropertyChanged(); } }
    public bool CheckStreamsOnSync { get => _s.CheckStreamsOnSync; set { _s.CheckStreamsOnSync = value; OnPropertyChanged(); } }
    public int CheckConcurrency { get => _s.CheckConcurrency; set { _s.CheckConcurrency = value; OnPropertyChanged(); } }
    public int CheckTimeoutSeconds { get => _s.CheckTimeoutSeconds; set { _s.CheckTimeoutSeconds = value; OnPropertyChanged(); } }
    public int MaxChecksPerCycle { get => _s.MaxChecksPerCycle; set { _s.MaxChecksPerCycle = value; OnPropertyChanged(); } }
    public bool VerifyTls { get => _s.VerifyTls; set { _s.VerifyTls = value; OnPropertyChanged(); } }
    public bool IncludeNsfw { get => _s.IncludeNsfw; set { _s.IncludeNsfw = value; OnPropertyChanged(); } }
    public bool KeepChannelsWithoutStreams { get => _s.KeepChannelsWithoutStreams; set { _s.KeepChannelsWithoutStreams = value; OnPropertyChanged(); } }
    public int RecheckCooldownSeconds { get => _s.RecheckCooldownSeconds; set { _s.RecheckCooldownSeconds = value; OnPropertyChanged(); } }
    public int PlayerNetworkCachingMs { get => _s.PlayerNetworkCachingMs; set { _s.PlayerNetworkCachingMs = value; OnPropertyChanged(); } }

    // --- advanced ---
    public string GithubToken
    {
        get => _s.GithubToken ?? "";
        // A blank token is stored as null, and the getter shows null as an empty string.
        set { _s.GithubToken = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); OnPropertyChanged(); }
    }

    public string DataFolder => _host.Store.DataDir;

    // --- appearance ---
    public static IReadOnlyList<string> Themes { get; } = ["System", "Light", "Dark"];

    public string Theme
    {
        get => _s.Theme;
        set
        {
            // Any name not in Themes falls back to "System".
            var v = Themes.Contains(value) ? value : "System";
            if (_s.Theme == v) return;
            _s.Theme = v;
            OnPropertyChanged();
            _ui.ApplyTheme(v);
            // Theme skips Save and its range checks. It is written into the host's current
            // settings and saved at once.
            var s = _host.Settings; s.Theme = v; _host.SaveSettings(s);   // applied right away
        }
    }

    /// <summary>
    /// The bounds are inclusive. For example, Range("Sync interval (minutes)", 0, 1, 10080) returns
    /// "Sync interval (minutes) must be between 1 and 10080.", while a value of 1 returns null.
    /// </summary>
    private static string? Range(string label, int v, int lo, int hi) =>
        v >= lo && v <= hi ? null : $"{label} must be between {lo} and {hi}.";

    public bool Save()
    {
        // The ?? chain stops at the first field out of range, so only one message is shown, in the
        // order listed here.
        var err = Range("Sync interval (minutes)", SyncIntervalMinutes, 1, 10080)
               ?? Range("Concurrent stream checks", CheckConcurrency, 1, 500)
               ?? Range("Check timeout (s)", CheckTimeoutSeconds, 2, 120)
               ?? Range("Max checks per sync", MaxChecksPerCycle, 0, 1_000_000)
               ?? Range("Re-check cooldown (s)", RecheckCooldownSeconds, 0, 3600)
               ?? Range("Player network caching (ms)", PlayerNetworkCachingMs, 0, 60000);
        if (err != null) { _ui.ShowError(err); return false; }
        // Carry over the view-owned values from the current settings, then save the whole object.
        var cur = _host.Settings;
        _s.StatusFilter = cur.StatusFilter; _s.Sort1 = cur.Sort1; _s.Sort2 = cur.Sort2;
        _s.SortDescending = cur.SortDescending; _s.Volume = cur.Volume; _s.PageSize = cur.PageSize;
        _s.SearchText = cur.SearchText;
        // Each filter list is copied from the current settings into a new list, and a null list
        // becomes an empty one.
        _s.CategoryFilter = (cur.CategoryFilter ?? []).ToList();
        _s.LanguageFilter = (cur.LanguageFilter ?? []).ToList();
        _s.CountryFilter = (cur.CountryFilter ?? []).ToList();
        _host.SaveSettings(_s);
        _ui.ShowInfo("Settings saved. A new sync interval takes effect within 30 seconds.");
        return true;
    }
}
