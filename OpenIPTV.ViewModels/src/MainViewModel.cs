/*
 * Holds the main window's view state. It turns the search text, status, facet selections, two sort
 * keys and page size into one catalog query, keeps the whole result in memory, shows one page of
 * it, and loads the selected channel's detail and streams. Typing is debounced, while other filter
 * and sort edits re-run the search at once, and most of them also schedule a debounced save of the
 * UI settings. Player and sync-agent events are passed through Post before they touch state.
 * Catalog changes go through a debouncer instead. A refresh flag stops grid rebinds from reloading
 * the detail panel.
 */
using System.Collections.ObjectModel;
using OpenIPTV.Core.Models;
using OpenIPTV.Core.Services;

namespace OpenIPTV.ViewModels;

/// UI state of the video preview area.
public enum PlayerState
{
    /// <summary>
    /// Opening, Buffering, Playing and Paused all count as playing for IsPlaying; Idle and Stopped
    /// clear the now-playing name.
    /// </summary>
    Idle,
    Opening,
    Buffering,
    Playing,
    Paused,
    Stopped,
    /// <summary>
    /// Ended and Error keep the now-playing name and show a hint to try another source or re-check
    /// it.
    /// </summary>
    Ended,
    Error,
}

/// The whole main window state: channels grid + filters + lower pane + status bar.
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly AppHost _host;
    private readonly IUiServices _ui;
    private readonly IPlayer _player;
    private readonly Debouncer _searchDebounce;
    private readonly Debouncer _catalogDebounce;
    private readonly Debouncer _saveUiState;
    /// <summary>
    /// True only while ShowPage assigns Rows; during that window the SelectedRow setter stores the
    /// value without loading detail.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// BuildQuery parses the chosen string with Enum.TryParse, and any string that doesn't name a
    /// StatusFilter member falls back to Active; ExportM3u also compares against the literal
    /// "Active".
    /// </summary>
    public static IReadOnlyList<string> StatusFilters { get; } = ["All", "Active", "Inactive", "Unchecked"];
    public static IReadOnlyList<string> SortOptions { get; } = SortFields.All;
    /// Second-level sort keys — none, or any column available as the main sort.
    public static IReadOnlyList<string> SortOptions2 { get; } = ["", .. SortFields.All];
    /// <summary>
    /// Any other page size, from settings or a binding, is mapped to 100.
    /// </summary>
    public static IReadOnlyList<int> PageSizes { get; } = [25, 50, 100, 200, 500];

    /// <summary>
    /// Saved settings are checked against the option lists, so an unknown value from the settings
    /// file falls back to a default instead of selecting an option the UI can't show.
    /// </summary>
    public MainViewModel(AppHost host, IUiServices ui, IPlayer player, TimeSpan? debounce = null)
    {
        _host = host;
        _ui = ui;
        _player = player;
        var s = host.Settings;
        _statusFilter = StatusFilters.Contains(s.StatusFilter) ? s.StatusFilter : "Active";
        _sort1 = SortFields.All.Contains(s.Sort1) ? s.Sort1 : "Name";
        _sort2 = SortOptions2.Contains(s.Sort2) ? s.Sort2 : "";
        _sortDescending = s.SortDescending;
        _volume = Math.Clamp(s.Volume, 0, 100);
        _pageSize = PageSizes.Contains(s.PageSize) ? s.PageSize : 100;
        _searchText = s.SearchText ?? "";
        // The volume field is set directly above, bypassing the Volume setter, so the restored
        // value is pushed to the player here.
        _player.Volume = _volume;

        // When debounce is given, it replaces all three delays alike; otherwise search waits 250
        // ms, catalog changes 800 ms and settings saves 1 s after the last trigger.
        _searchDebounce = new Debouncer(ui, debounce ?? TimeSpan.FromMilliseconds(250), Refresh);
        _catalogDebounce = new Debouncer(ui, debounce ?? TimeSpan.FromMilliseconds(800), OnCatalogChanged);
        _saveUiState = new Debouncer(ui, debounce ?? TimeSpan.FromSeconds(1), SaveUiState);

        CategoryFilter = new FilterViewModel("Category", "Category");
        LanguageFilter = new FilterViewModel("Language", "Language");
        CountryFilter = new FilterViewModel("Country", "Country");
        // Restore runs before the Changed handlers below are attached, so whatever it raises can't
        // re-run a search or schedule a save yet.
        CategoryFilter.Restore(s.CategoryFilter);
        LanguageFilter.Restore(s.LanguageFilter);
        CountryFilter.Restore(s.CountryFilter);
        foreach (var f in Filters)
        {
            // A facet change refreshes immediately; only free text goes through the search
            // debouncer.
            f.Changed += () =>
            {
                Refresh();
                _saveUiState.Trigger();
            };
        }

        Sources = new SourcesViewModel(host, ui);
        SettingsPage = new SettingsViewModel(host, ui);
        History = new HistoryViewModel(host, ui);

        // These CanExecute predicates read SelectedStream, Channel, IsSyncing and CurrentPage, and
        // the setters or ShowPage raise RaiseCanExecuteChanged for them so the buttons update.
        PlayCommand = new RelayCommand(Play, () => SelectedStream != null);
        StopCommand = new RelayCommand(() => _player.Stop());
        PauseCommand = new RelayCommand(() => _player.TogglePause());
        RecheckCommand = new AsyncCommand(RecheckAsync, () => Channel != null, ShowError);
        CopyUrlCommand = new RelayCommand(() =>
        {
            var src = SelectedStream;
            if (src != null)
            {
                _ui.CopyText(src.Url);
                ChannelMessage = "Source URL copied.";
            }
        }, () => SelectedStream != null);
        OpenWebsiteCommand = new RelayCommand(() => { if (Channel?.Website is { } url) _ui.Open(url); },
            () => Channel?.Website != null);
        SyncNowCommand = new RelayCommand(SyncNow, () => !IsSyncing);
        ClearFiltersCommand = new RelayCommand(ClearFilters);
        ExportM3uCommand = new RelayCommand(ExportM3u);
        ExportCsvCommand = new RelayCommand(ExportCsv);
        OpenDataFolderCommand = new RelayCommand(() => _ui.Open(_host.Store.DataDir));
        ToggleFullscreenCommand = new RelayCommand(() => IsFullscreen = !IsFullscreen);
        ExitFullscreenCommand = new RelayCommand(() => IsFullscreen = false);
        // CurrentPage's setter clamps to 1..PageCount, so Prev on page 1 or Next on the last page
        // can't leave the range even if invoked.
        FirstPageCommand = new RelayCommand(() => CurrentPage = 1, () => CurrentPage > 1);
        PrevPageCommand = new RelayCommand(() => CurrentPage -= 1, () => CurrentPage > 1);
        NextPageCommand = new RelayCommand(() => CurrentPage += 1, () => CurrentPage < PageCount);
        LastPageCommand = new RelayCommand(() => CurrentPage = PageCount, () => CurrentPage < PageCount);
        // Mute lives on the player, not in a field here, so the two dependent properties must be
        // raised by hand.
        ToggleMuteCommand = new RelayCommand(() =>
        {
            _player.Mute = !_player.Mute;
            OnPropertyChanged(nameof(IsMuted));
            OnPropertyChanged(nameof(MuteToolTip));
        });

        // Player state and agent events are handed to Post before touching view state; catalog
        // Changed only triggers the debouncer, so a burst of changes collapses into one
        // OnCatalogChanged after 800 ms of quiet.
        _player.StateChanged += (state, msg) => _ui.Post(() => OnPlayerState(state, msg));
        _host.Catalog.Changed += () => _catalogDebounce.Trigger();
        _host.Agent.StatusChanged += st => _ui.Post(() => OnSyncStatus(st));
        _host.Agent.RunFinished += _ => _ui.Post(() => History.Reload());

        // Initial fill: facet options, the first page, the totals bar, then the current sync
        // status so a sync already running at startup shows in the status bar.
        RefreshFacets();
        Refresh();
        UpdateTotals();
        OnSyncStatus(_host.Agent.Status);
    }

    public string Title => "OpenIPTV " + AppHost.Version;
    public string Version => AppHost.Version;
    public string DataFolder => _host.Store.DataDir;

    public FilterViewModel CategoryFilter { get; }
    public FilterViewModel LanguageFilter { get; }
    public FilterViewModel CountryFilter { get; }
    /// <summary>
    /// Builds a new three-item sequence on every access, always in the order category, language,
    /// country.
    /// </summary>
    public IEnumerable<FilterViewModel> Filters => [CategoryFilter, LanguageFilter, CountryFilter];

    public SourcesViewModel Sources { get; }
    public SettingsViewModel SettingsPage { get; }
    public HistoryViewModel History { get; }

    public RelayCommand PlayCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand PauseCommand { get; }
    public AsyncCommand RecheckCommand { get; }
    public RelayCommand CopyUrlCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand SyncNowCommand { get; }
    public RelayCommand ClearFiltersCommand { get; }
    public RelayCommand ExportM3uCommand { get; }
    public RelayCommand ExportCsvCommand { get; }
    public RelayCommand OpenDataFolderCommand { get; }
    public RelayCommand ToggleFullscreenCommand { get; }
    public RelayCommand ExitFullscreenCommand { get; }
    public RelayCommand ToggleMuteCommand { get; }
    public RelayCommand FirstPageCommand { get; }
    public RelayCommand PrevPageCommand { get; }
    public RelayCommand NextPageCommand { get; }
    public RelayCommand LastPageCommand { get; }

    // ---------------- filter state ----------------
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as ""; the search is debounced so each keystroke doesn't query the
            // catalog.
            if (Set(ref _searchText, value ?? ""))
            {
                _searchDebounce.Trigger();
                _saveUiState.Trigger();
            }
        }
    }

    private string _statusFilter;
    public string StatusFilter
    {
        get => _statusFilter;
        set
        {
            if (Set(ref _statusFilter, value)) { Refresh(); _saveUiState.Trigger(); }
        }
    }

    private string _sort1;
    private string _sort2;
    private bool _sortDescending;

    /// The main sort column — a column header click sets it directly.
    public string Sort1
    {
        get => _sort1;
        set
        {
            // Null becomes "Name"; like the other sort setters, a change re-runs the search with
            // the page reset to 1.
            if (Set(ref _sort1, value ?? "Name")) { Refresh(); _saveUiState.Trigger(); }
        }
    }

    /// The second-level sort column ("then by") — chosen below the grid.
    public string Sort2
    {
        get => _sort2;
        set
        {
            // Null becomes "", which BuildQuery passes as the empty second key, meaning no "then
            // by".
            if (Set(ref _sort2, value ?? "")) { Refresh(); _saveUiState.Trigger(); }
        }
    }

    /// Descending applies to the main sort only, like column headers.
    public bool SortDescending
    {
        get => _sortDescending;
        set
        {
            if (Set(ref _sortDescending, value)) { Refresh(); _saveUiState.Trigger(); }
        }
    }

    /// A click on a column header: sorts by that column; clicking the active
    /// one toggles the direction. An active "then by" of the same column is dropped.
    public void SortByColumn(string field)
    {
        // Names not in SortFields.All are ignored, leaving the sort unchanged.
        if (!SortFields.All.Contains(field))
            return;

        // Example: sorted by Name ascending, a click on Name gives Name descending; a click on
        // Country gives Country ascending.
        if (_sort1 == field)
            _sortDescending = !_sortDescending;
        else
        {
            _sort1 = field;
            _sortDescending = false;
            OnPropertyChanged(nameof(Sort1));
        }
        // The fields are written directly instead of through the setters, so one click causes a
        // single Refresh and one save trigger instead of up to three each.
        OnPropertyChanged(nameof(SortDescending));

        // Example: Sort1 = Name, Sort2 = Country, click Country: Sort1 becomes Country and Sort2
        // is cleared, so a column is never both keys.
        if (_sort2 == field)
        {
            _sort2 = "";
            OnPropertyChanged(nameof(Sort2));
        }

        Refresh();
        _saveUiState.Trigger();
    }

    // ---------------- channel grid ----------------
    private IReadOnlyList<ChannelRow> _rows = [];
    /// The page currently on screen (the grid is paged: no scrolling over tens of
    /// thousands of rows).
    public IReadOnlyList<ChannelRow> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    private IReadOnlyList<ChannelRow> _allRows = [];
    /// Total matching channels under the current filters (the whole result set, not the page).
    public int MatchCount => _allRows.Count;

    private int _pageSize;
    public int PageSize
    {
        get => _pageSize;
        set
        {
            var size = PageSizes.Contains(value) ? value : 100;
            if (size == _pageSize)
                return;
            // Index of the first visible row, computed with the old size before it is replaced.
            var firstIndex = (_currentPage - 1) * _pageSize;
            _pageSize = size;
            OnPropertyChanged(nameof(PageSize));
            // Example: page 3 at 50 rows starts at index 100; switching to 100 gives page
            // 100/100+1 = 2 and switching to 25 gives page 5, both starting at index 100.
            _currentPage = firstIndex / size + 1; // keep the first visible row in view
            // ShowPage clamps the page again and rebuilds the slice with the new size.
            ShowPage();
            _saveUiState.Trigger();
        }
    }

    /// Page count, always at least 1.
    public int PageCount => Math.Max(1, (_allRows.Count + _pageSize - 1) / _pageSize);

    private int _currentPage = 1;
    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // Out-of-range input is clamped. If the clamped value equals the current page,
            // PropertyChanged is still raised so a bound page box that held, say, 999 with 4 pages
            // reads back 4.
            var v = Math.Clamp(value, 1, PageCount);
            if (v == _currentPage)
            {
                OnPropertyChanged();
                return;
            }
            _currentPage = v;
            ShowPage();
        }
    }

    /// <summary>
    /// PageCount is at least 1, so an empty result reads "of 1".
    /// </summary>
    public string PageText => $"of {PageCount:N0}";

    private string _countsText = "";
    public string CountsText
    {
        get => _countsText;
        private set => Set(ref _countsText, value);
    }

    // ---------------- channel detail ----------------
    private ChannelRow? _selectedRow;
    /// The grid selection (by id) — cleared by a refresh that no longer contains the
    /// channel, so the detail panel can't keep showing a row that isn't on screen.
    public ChannelRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (_refreshing) // page updates must not load detail
            {
                _selectedRow = value;
                return;
            }
            // Detail loads only when the selection actually changes to a non-null row; setting
            // null leaves Channel as it was.
            if (Set(ref _selectedRow, value) && value != null) LoadChannel(value.Id);
        }
    }

    private ChannelDetail? _channel;
    public ChannelDetail? Channel
    {
        get => _channel;
        private set
        {
            // Dependent texts and the two channel commands are refreshed only when the detail
            // object actually changes.
            if (!Set(ref _channel, value)) return;
            OnPropertyChanged(nameof(HasChannel));
            OnPropertyChanged(nameof(ChannelStatusText));
            OnPropertyChanged(nameof(ChannelLastChecked));
            RecheckCommand.RaiseCanExecuteChanged();
            OpenWebsiteCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasChannel => Channel != null;

    /// <summary>
    /// Any status other than Active or Inactive shows as Unchecked; no channel gives an empty
    /// string.
    /// </summary>
    public string ChannelStatusText => Channel?.Status switch
    {
        null => "",
        Availability.Active => "✅ Active",
        Availability.Inactive => "❌ Inactive",
        _ => "⏳ Unchecked",
    };

    public string ChannelLastChecked
    {
        get
        {
            // Takes the latest LastChecked over all streams, skipping nulls; e.g. streams checked
            // at 10:00, 12:30 and never give "last checked … 12:30". A default DateTime counts as
            // never checked.
            DateTime? last = null;
            if (Channel != null)
                foreach (var s in Channel.Streams)
                    if (s.LastChecked != null) last = (last == null || s.LastChecked > last) ? s.LastChecked : last;
            return last is { } d && d != default
                ? $"last checked {d:yyyy-MM-dd HH:mm}"
                : "not checked yet";
        }
    }

    /// <summary>
    /// Refilled in place by LoadChannel rather than replaced, so bindings to this collection stay
    /// valid.
    /// </summary>
    public ObservableCollection<StreamView> Streams { get; } = [];

    private StreamView? _selectedStream;
    public StreamView? SelectedStream
    {
        get => _selectedStream;
        set
        {
            if (!Set(ref _selectedStream, value)) return;
            OnPropertyChanged(nameof(SourceUrl));
            OnPropertyChanged(nameof(SourceNotes));
            PlayCommand.RaiseCanExecuteChanged();
            CopyUrlCommand.RaiseCanExecuteChanged();
        }
    }

    public string SourceUrl => SelectedStream?.Url ?? "";

    public string SourceNotes
    {
        get
        {
            var src = SelectedStream;
            if (src == null) return "";
            var parts = new List<string>();
            // Each present item becomes one part, joined by middle dots; e.g. a checked HTTP
            // stream with only a user agent gives "User-Agent: … · last check: … at …", and a
            // missing status shows as a dash.
            if (!string.IsNullOrEmpty(src.Referrer)) parts.Add("Referer: " + src.Referrer);
            if (!string.IsNullOrEmpty(src.UserAgent)) parts.Add("User-Agent: " + src.UserAgent);
            if (src.LastChecked is { } last)
                parts.Add($"last check: {src.LastStatus ?? "—"} at {last:yyyy-MM-dd HH:mm}");
            if (!src.IsHttp) parts.Add("non-HTTP source (played by VLC; RTMP/RTSP only tested for reachability)");
            return string.Join("  ·  ", parts);
        }
    }

    private string _channelMessage = "";
    public string ChannelMessage
    {
        get => _channelMessage;
        set => Set(ref _channelMessage, value);
    }

    // ---------------- bottom bar ----------------
    private string _totalsText = "";
    public string TotalsText
    {
        get => _totalsText;
        private set => Set(ref _totalsText, value);
    }

    private string _syncText = "";
    public string SyncText
    {
        get => _syncText;
        private set => Set(ref _syncText, value);
    }

    private string _nextRunText = "";
    public string NextRunText
    {
        get => _nextRunText;
        private set => Set(ref _nextRunText, value);
    }

    private bool _isSyncing;
    public bool IsSyncing
    {
        get => _isSyncing;
        private set
        {
            if (Set(ref _isSyncing, value)) SyncNowCommand.RaiseCanExecuteChanged();
        }
    }

    // ---------------- player ----------------
    private string _playerMessage = "Select a channel and press Play (or double-click it).";
    public string PlayerMessage
    {
        get => _playerMessage;
        private set => Set(ref _playerMessage, value);
    }

    private PlayerState _playerState;
    public PlayerState PlayerState
    {
        get => _playerState;
        private set
        {
            if (Set(ref _playerState, value)) OnPropertyChanged(nameof(IsPlaying));
        }
    }

    /// <summary>
    /// Paused counts as playing, so the playing-related UI stays up while paused.
    /// </summary>
    public bool IsPlaying => PlayerState is PlayerState.Playing or PlayerState.Buffering
        or PlayerState.Opening or PlayerState.Paused;

    private string? _playingChannelName;
    public string NowPlaying => _playingChannelName is { } n ? "▶ " + n : "";

    private int _volume;
    public int Volume
    {
        get => _volume;
        set
        {
            // The value is clamped before comparing, so 150 stores 100; if that equals the current
            // volume, nothing is pushed or saved.
            if (!Set(ref _volume, Math.Clamp(value, 0, 100))) return;
            _player.Volume = _volume;
            _saveUiState.Trigger();
        }
    }

    public bool IsMuted => _player.Mute;
    public string MuteToolTip => _player.Mute ? "Sound is muted. Click to unmute" : "Mute";

    private bool _isFullscreen;
    public bool IsFullscreen
    {
        get => _isFullscreen;
        // Not persisted in SaveUiState; the window starts out of fullscreen each run.
        set => Set(ref _isFullscreen, value);
    }

    // ================================================================ behavior

    private ChannelQuery BuildQuery() => new()
    {
        Text = SearchText,
        Categories = CategoryFilter.SelectedValues,
        Languages = LanguageFilter.SelectedValues,
        Countries = CountryFilter.SelectedValues,
        Status = Enum.TryParse(StatusFilter, out StatusFilter sf) ? sf : OpenIPTV.Core.Services.StatusFilter.Active,
        Sort = [Sort1, Sort2],
        Descending = SortDescending,
    };

    /// Public re-run of the search (facet panel selection changes etc.).
    public void Refresh() => Refresh(countsOnly: false);

    /// <summary>
    /// Runs one catalog search and always stores its counts. With countsOnly, only the counts line
    /// changes and _allRows and the visible page stay as they were. resetPage sends filter edits
    /// back to page 1; catalog changes and rechecks pass false to stay on the current page, and
    /// ShowPage clamps it if the result shrank.
    /// </summary>
    private void Refresh(bool countsOnly, bool resetPage = true)
    {
        var (rows, counts) = _host.Catalog.Search(BuildQuery());
        _lastCounts = counts;
        if (countsOnly)
            UpdateCountsText();
        else
        {
            _allRows = rows;
            if (resetPage)
                _currentPage = 1;
            ShowPage();
        }
    }

    /// <summary>
    /// All zeros until the constructor's first Refresh fills it.
    /// </summary>
    private StatusCounts _lastCounts = new(0, 0, 0, 0);

    /// Fills the grid with the current page slice (and the counts line with its range).
    private void ShowPage()
    {
        // The result may have shrunk since the page was chosen, e.g. page 5 of a result that now
        // has 3 pages becomes page 3.
        _currentPage = Math.Clamp(_currentPage, 1, PageCount);
        // Falls back to the detail channel's id when no row is selected, so that channel is
        // highlighted again when it appears on the shown page.
        var keepId = SelectedRow?.Id ?? Channel?.Id;
        var page = _allRows.Skip((_currentPage - 1) * _pageSize).Take(_pageSize).ToList();
        _refreshing = true; // ItemsControl rewrites SelectedItem as it rebinds the new page
        try
        {
            Rows = page;
        }
        finally
        {
            _refreshing = false;
        }
        // keep the selection highlight on the channel that was actually selected — the
        // setter had no-op'd for us during the rebind
        if (keepId != null)
        {
            // If the kept id isn't on this page, the selection becomes null; the field is written
            // directly, so Channel and the detail panel stay loaded.
            _selectedRow = page.FirstOrDefault(r => r.Id == keepId);
            OnPropertyChanged(nameof(SelectedRow));
        }
        // These are raised by hand because _currentPage and _allRows are written directly rather
        // than through notifying setters.
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(MatchCount));
        FirstPageCommand.RaiseCanExecuteChanged();
        PrevPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
        LastPageCommand.RaiseCanExecuteChanged();
        UpdateCountsText();
    }

    private void UpdateCountsText()
    {
        var counts = _lastCounts;
        // Example: 230 matches, page size 100, page 3 gives "showing 201–230 of 230"; an empty
        // result gives 0–0.
        var first = _allRows.Count == 0 ? 0 : (_currentPage - 1) * _pageSize + 1;
        var last = Math.Min(_currentPage * _pageSize, _allRows.Count);
        // The status counts come from the search's StatusCounts, while the range and total after
        // "of" come from the filtered row list.
        CountsText = $"{counts.Total:N0} channels · ✅ {counts.Active:N0} active · " +
                     $"❌ {counts.Inactive:N0} inactive · ⏳ {counts.Unchecked:N0} unchecked" +
                     $" — showing {first:N0}–{last:N0} of {_allRows.Count:N0} ({StatusFilter})";
    }

    private void RefreshFacets()
    {
        // Facet option lists are re-read from the whole catalog on startup and on catalog changes
        // outside the checking phase.
        CategoryFilter.SetOptions(_host.Catalog.Facet("Category"));
        LanguageFilter.SetOptions(_host.Catalog.Facet("Language"));
        CountryFilter.SetOptions(_host.Catalog.Facet("Country"));
    }

    private void UpdateTotals()
    {
        // Totals describe the whole catalog and ignore the current filters, unlike CountsText.
        var c = _host.Catalog.Totals();
        var (streams, active) = _host.Catalog.StreamTotals();
        TotalsText = $"{c.Total:N0} channels (✅ {c.Active:N0} · ❌ {c.Inactive:N0} · " +
                     $"⏳ {c.Unchecked:N0}) · {streams:N0} streams ({active:N0} active)";
    }

    private void OnCatalogChanged()
    {
        // during a sync's "Checking" phase every trigger rewrites every row (progress travels
        // on StatusChanged already) — taking the non-allocating count path here keeps the main
        // thread free for input instead of re-painting thousands of rows ~30 times a second
        var counting = IsSyncing && _syncPhase.StartsWith("Checking", StringComparison.Ordinal)
                       && Rows.Count > 0;
        // Facets are rebuilt only on the full path. The Rows.Count check sends an empty grid down
        // the full path, so rows still appear during checking.
        if (!counting)
            RefreshFacets();
        Refresh(countsOnly: counting, resetPage: false);
        UpdateTotals();

        // re-bind the open detail so status/streams refresh
        var cur = Channel;
        // Reloads the open detail with keepStream, so the chosen stream and the channel message
        // survive the update.
        if (cur != null)
            LoadChannel(cur.Id, keepStream: true);
    }

    private void LoadChannel(string? id, bool keepStream = false)
    {
        // Captured before Streams is cleared and SelectedStream replaced below.
        var keepUrl = keepStream ? SelectedStream?.Url : null;
        var detail = id == null ? null : _host.Catalog.Get(id);
        Channel = detail;
        Streams.Clear();
        if (detail == null)
        {
            SelectedStream = null;
            return;
        }
        foreach (var src in detail.Streams)
            Streams.Add(src);
        // Reselects the stream with the same URL, else the first one, else null when the channel
        // has no streams.
        SelectedStream = Streams.FirstOrDefault(s => s.Url == keepUrl) ?? Streams.FirstOrDefault();
        // Raised again in case the Channel setter skipped its notifications because the new detail
        // compared equal to the old one.
        OnPropertyChanged(nameof(ChannelLastChecked));
        OnPropertyChanged(nameof(ChannelStatusText));
        // A plain selection clears the old message; reloads after a catalog change or recheck keep
        // it.
        if (!keepStream)
            ChannelMessage = "";
    }

    // ---------------- playback ----------------
    public void Play()
    {
        var src = SelectedStream;
        // Both a stream and a channel are required; otherwise nothing is played and no message
        // changes.
        if (src == null || Channel == null) return;
        // The name is set before the player starts, so the Opening state handler can include it in
        // its message.
        _playingChannelName = Channel.Name;
        OnPropertyChanged(nameof(NowPlaying));
        PlayerMessage = "Opening " + Channel.Name + " …";
        // The network-caching setting is read on every play, so a change in settings applies to
        // the next stream opened.
        _player.Play(src.Url, src.Referrer, src.UserAgent, _host.Settings.PlayerNetworkCachingMs);
    }

    public void PlayRow(ChannelRow? row)
    {
        if (row == null) return;
        // Selecting a new row loads its detail and first stream before playing; for the row
        // already selected, the stream currently chosen is played.
        if (SelectedRow?.Id != row.Id) SelectedRow = row;
        Play();
    }

    private void OnPlayerState(PlayerState state, string? message)
    {
        PlayerState = state;
        // Buffering shows the player's own message when given; unknown states keep the previous
        // text.
        PlayerMessage = state switch
        {
            PlayerState.Opening => "Opening " + _playingChannelName + " …",
            PlayerState.Buffering => message ?? "Buffering …",
            PlayerState.Playing => "",
            PlayerState.Paused => "Paused",
            PlayerState.Idle or PlayerState.Stopped => "Stopped",
            PlayerState.Ended => "The stream ended. It may be offline — try another source or press Check source now.",
            PlayerState.Error => "Playback failed — the source may be offline or geo-blocked. Try another source or press Check source now.",
            _ => PlayerMessage,
        };
        // Only Idle and Stopped clear the name; Ended and Error keep it so the user sees which
        // channel failed.
        if (state is PlayerState.Idle or PlayerState.Stopped)
        {
            _playingChannelName = null;
            OnPropertyChanged(nameof(NowPlaying));
        }
    }

    // ---------------- check ----------------
    /// Re-probes every source of the selected channel without changing the player.
    private async Task RecheckAsync()
    {
        // The channel is captured before the await, and the result is applied to that id.
        var ch = Channel;
        if (ch == null) return;
        ChannelMessage = "Checking sources …";
        var (_, msg) = await _host.Agent.RecheckChannelAsync(ch.Id);
        ChannelMessage = msg;
        LoadChannel(ch.Id, keepStream: true);
        ChannelMessage = msg;
        // A full refresh without page reset updates the grid's status column and counts while the
        // user stays on the same page.
        Refresh(countsOnly: false, resetPage: false);
        UpdateTotals();
    }

    private void SyncNow()
    {
        // RunNow returns false when a sync is already running; only then is the user told.
        if (!_host.Agent.RunNow("manual"))
            _ui.ShowInfo("A sync is already running.");
    }

    private string _syncPhase = "";

    /// <summary>
    /// Called once directly from the constructor and later through Post; the phase is kept for
    /// OnCatalogChanged's checking test.
    /// </summary>
    private void OnSyncStatus(SyncStatus st)
    {
        IsSyncing = st.Running;
        _syncPhase = st.Phase;
        SyncText = st.Running ? "🔄 " + st.Phase + " " + st.Progress : st.LastResult ?? "";
        // The next-run time is hidden while a sync runs or when none is scheduled.
        NextRunText = st.Running || st.NextRun is not { } next ? "" : $"next sync {next:HH:mm}";
    }

    private void ClearFilters()
    {
        foreach (var f in Filters) f.Clear();
        // Written to the field so the debounced search isn't triggered; the Refresh below runs
        // with the cleared text.
        _searchText = "";
        OnPropertyChanged(nameof(SearchText));
        Refresh();
        _saveUiState.Trigger();
    }

    private void ExportM3u()
    {
        if (_allRows.Count == 0)
        {
            _ui.ShowInfo("No channels to export with the current filters.");
            return;
        }
        var path = _ui.AskSaveFile("Export playlist", $"openiptv-{DateTime.Now:yyyyMMdd}.m3u",
            "M3U playlist|*.m3u");
        if (path == null)
            return;
        // The export covers every matching row, not just the page; only the Active filter asks the
        // catalog for active sources only.
        var onlyActive = StatusFilter == "Active";
        // The playlist is written as UTF-8 without a byte-order mark; the CSV below is written
        // with one.
        File.WriteAllText(path, _host.Catalog.ExportM3u(_allRows.Select(r => r.Id), false, onlyActive),
            new System.Text.UTF8Encoding(false));
        _ui.ShowInfo($"Exported {_allRows.Count:N0} channels to {path}");
    }

    private void ExportCsv()
    {
        if (_allRows.Count == 0)
        {
            _ui.ShowInfo("No channels to export with the current filters.");
            return;
        }
        var path = _ui.AskSaveFile("Export channels", $"openiptv-channels-{DateTime.Now:yyyyMMdd-HHmm}.csv",
            "CSV file|*.csv");
        if (path == null)
            return;
        File.WriteAllText(path, _host.Catalog.ExportCsv(_allRows.Select(r => r.Id)),
            new System.Text.UTF8Encoding(true));
        _ui.ShowInfo($"Exported {_allRows.Count:N0} channels to {path}");
    }

    /// <summary>
    /// Copies the current view state into the shared settings object and saves it. The facet
    /// selections are copied into new lists with ToList.
    /// </summary>
    private void SaveUiState()
    {
        var s = _host.Settings;
        s.StatusFilter = StatusFilter;
        s.Sort1 = Sort1;
        s.Sort2 = Sort2;
        s.SortDescending = SortDescending;
        s.Volume = Volume;
        s.PageSize = PageSize;
        s.SearchText = SearchText;
        s.CategoryFilter = CategoryFilter.SelectedValues.ToList();
        s.LanguageFilter = LanguageFilter.SelectedValues.ToList();
        s.CountryFilter = CountryFilter.SelectedValues.ToList();
        _host.SaveSettings(s);
    }

    private void ShowError(Exception ex) => _ui.ShowError(ex.Message);

    /// <summary>
    /// The debouncers are disposed first, then one direct save writes the latest state even if a
    /// debounced save was still pending.
    /// </summary>
    public void Dispose()
    {
        _searchDebounce.Dispose();
        _catalogDebounce.Dispose();
        _saveUiState.Dispose();
        SaveUiState();
    }
}
