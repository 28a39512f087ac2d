using OpenIPTV.Core.Models;
using OpenIPTV.Core.Sources;
using OpenIPTV.Core.Storage;

namespace OpenIPTV.Core.Services;

/// <summary>
/// The background agent: syncs at start-up and on the configured interval (harvest → merge →
/// save → stream checks), runs manual syncs and channel re-checks, and keeps the run history.
/// Every failure ends up in the run's history entry and the log; none escapes the background task.
/// </summary>
public sealed class SyncAgent : IDisposable
{
    private const int HistoryCap = 200;
    /// <summary>How often the loop wakes to re-read the settings, so a new interval applies within this time.</summary>
    private static readonly TimeSpan WakeInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Results are written per stream, but the UI is told at most this often: further apart than
    /// the window's 800 ms catalog delay, which each notice restarts, so the grid refreshes while checks run.
    /// </summary>
    private const long NotifyEveryMs = 1000;

    private readonly CatalogService _catalog;
    private readonly JsonStore _store;
    private readonly Func<AppSettings> _settings;
    private readonly Func<IReadOnlyList<SourceConfig>> _sources;
    private readonly Action<DateTime, IReadOnlyDictionary<string, string>> _recordSources;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly List<SyncRun> _history;
    private Task? _loop;
    private Task? _run;
    private DateTime? _lastRun;
    private SyncStatus _status;

    public event Action<string>? Log;
    public event Action<SyncStatus>? StatusChanged;
    public event Action<SyncRun>? RunFinished;

    /// <param name="settings">Read again before every run and every wake-up, so saved settings apply.</param>
    /// <param name="recordSources">Records each source's last run time and status (source name → status) onto the current source list.</param>
    public SyncAgent(CatalogService catalog, JsonStore store, Func<AppSettings> settings,
        Func<IReadOnlyList<SourceConfig>> sources, Action<DateTime, IReadOnlyDictionary<string, string>> recordSources)
    {
        _catalog = catalog;
        _store = store;
        _settings = settings;
        _sources = sources;
        _recordSources = recordSources;
        _history = store.LoadHistory();
        _lastRun = catalog.LastSync;
        _status = new SyncStatus(false, "", "", NextRun(settings()), _history.Count > 0 ? Summary(_history[0]) : "");
    }

    public SyncStatus Status { get { lock (_gate) return _status; } }

    /// <summary>Sent with every harvest request; the host sets the program's name and version.</summary>
    public string UserAgent { get; init; } = "OpenIPTV";

    public void Start() => _loop = Task.Run(LoopAsync);

    private async Task LoopAsync()
    {
        var ct = _stop.Token;
        try
        {
            // A first start has nothing to show, so it syncs whatever the setting says.
            if (_settings().SyncOnStartup || _catalog.Totals().Total == 0)
                await RunAndWaitAsync("startup");
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(WakeInterval, ct);
                var next = NextRun(_settings());
                if (DateTime.Now >= next) await RunAndWaitAsync("scheduled");
                else if (!Status.Running && Status.NextRun != next) SetStatus(false, "", "");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Write("Agent loop stopped: " + ex.Message); }
    }

    private async Task RunAndWaitAsync(string trigger)
    {
        RunNow(trigger);
        Task? run;
        lock (_gate) run = _run;
        if (run != null) await run;
    }

    /// <summary>Starts a sync in the background; false while one is already running.</summary>
    public bool RunNow(string trigger)
    {
        lock (_gate)
        {
            if (_run is { IsCompleted: false } || _stop.IsCancellationRequested) return false;
            _lastRun = DateTime.Now;
            _status = _status with { Running = true, Phase = "Starting", Progress = "" };
            _run = Task.Run(() => RunAsync(trigger, _stop.Token));
            return true;
        }
    }

    private async Task RunAsync(string trigger, CancellationToken ct)
    {
        var run = new SyncRun { Started = DateTime.Now, Trigger = trigger };
        try
        {
            SetStatus(true, "Harvesting", "");
            Write($"Sync started ({trigger})");
            var settings = _settings();
            var sources = _sources().Where(s => s.Enabled).ToList();
            Harvest h;
            using (var http = new HttpClient())
            {
                // GitHub's API refuses requests without a User-Agent.
                http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
                var harvester = new Harvester(http, settings.GithubToken);
                harvester.Log += Write;
                h = await harvester.HarvestAllAsync(sources, ct);
            }
            var now = DateTime.Now;
            // Only a harvest that covers the whole source set may drop what it no longer saw.
            var prune = sources.Count > 0 && h.Errors.Count == 0;
            CatalogMerger.MergeResult? merged = null;
            _catalog.Update(old => merged = CatalogMerger.Merge(old, h, settings, prune, now));
            _catalog.Replace(merged!.Catalog);
            _catalog.Save();
            Write($"Merged: {merged.Channels} channels, {merged.Streams} streams " +
                  $"(blocked {merged.SkippedBlocked}, NSFW skipped {merged.SkippedNsfw}, removed {merged.Removed}, prune {prune})");
            var statuses = new Dictionary<string, string>();
            foreach (var s in sources)
                statuses[s.Name] = h.Errors.TryGetValue(s.Name, out var e) ? "error: " + e : h.Stats.GetValueOrDefault(s.Name, "");
            _recordSources(now, statuses);
            (run.Channels, run.Streams, run.SourceErrors) = (merged.Channels, merged.Streams, new(h.Errors));

            if (settings.CheckStreamsOnSync)
            {
                (run.Checked, run.ActiveStreams) = await CheckAsync(DueForCheck(settings.MaxChecksPerCycle), settings, true, ct);
                _catalog.Save();
            }
            run.Status = h.Errors.Count == 0 ? "ok" : h.Errors.Count == sources.Count ? "failed" : "partial";
        }
        catch (OperationCanceledException)
        {
            run.Status = "cancelled";
        }
        catch (Exception ex)
        {
            run.Status = "failed";
            run.Error = ex.Message;
            Write("Sync failed: " + ex);
        }
        Finish(run);
    }

    private void Finish(SyncRun run)
    {
        run.Finished = DateTime.Now;
        var line = Summary(run);
        Write(line);
        lock (_gate)
        {
            _history.Insert(0, run);
            if (_history.Count > HistoryCap) _history.RemoveRange(HistoryCap, _history.Count - HistoryCap);
            try { _store.SaveHistory(_history); }
            catch (Exception ex) { Write("Could not save the sync history: " + ex.Message); }
            _status = _status with { LastResult = line };
        }
        SetStatus(false, "", "");
        // Released before the event, so a handler may start the next run at once.
        lock (_gate) _run = null;
        RunFinished?.Invoke(run);
    }

    private static string Summary(SyncRun r) =>
        $"Last sync {r.Started:yyyy-MM-dd HH:mm}: {r.Status} · {r.Channels:N0} channels · {r.Streams:N0} streams"
        + (r.Checked > 0 ? $" · {r.ActiveStreams:N0}/{r.Checked:N0} checked active" : "")
        + (r.Error is null ? "" : " · " + r.Error);

    /// <summary>Never-checked streams first, then the longest unchecked; 0 means no limit.</summary>
    private List<StreamInfo> DueForCheck(int max)
    {
        List<StreamInfo> due = [];
        _catalog.Update(c => due = c.Channels.Values.SelectMany(ch => ch.Streams)
            .OrderBy(s => s.LastChecked ?? DateTime.MinValue).ToList());
        return max > 0 ? due.Take(max).ToList() : due;
    }

    /// <summary>Probes the streams and writes each result under the catalog lock.</summary>
    /// <returns>How many were checked and how many of them are active.</returns>
    private async Task<(int Checked, int Active)> CheckAsync(List<StreamInfo> streams, AppSettings s, bool showProgress, CancellationToken ct)
    {
        int done = 0, active = 0;
        long lastNotify = Environment.TickCount64;
        if (showProgress) SetStatus(true, "Checking", $"0/{streams.Count}");
        using var checker = new StreamChecker(s.VerifyTls, TimeSpan.FromSeconds(s.CheckTimeoutSeconds));
        await Parallel.ForEachAsync(streams, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, s.CheckConcurrency),
            CancellationToken = ct,
        }, async (stream, token) =>
        {
            var result = await checker.ProbeAsync(stream, token);
            var now = DateTime.Now;
            _catalog.Update(_ => StreamChecker.Apply(stream, result, now));
            if (result.Status == Availability.Active) Interlocked.Increment(ref active);
            var n = Interlocked.Increment(ref done);
            var t = Environment.TickCount64;
            var last = Interlocked.Read(ref lastNotify);
            if (t - last >= NotifyEveryMs && Interlocked.CompareExchange(ref lastNotify, t, last) == last)
            {
                if (showProgress) SetStatus(true, "Checking", $"{n}/{streams.Count}");
                _catalog.NotifyChanged();
            }
        });
        _catalog.NotifyChanged();
        Write($"Checked {done} streams: {active} active");
        return (done, active);
    }

    /// <summary>Probes the channel's streams again, except those checked within the cool-down.</summary>
    /// <returns>How many of its streams work, and the message for the user.</returns>
    public async Task<(int Active, string Message)> RecheckChannelAsync(string id)
    {
        var s = _settings();
        var cutoff = DateTime.Now.AddSeconds(-s.RecheckCooldownSeconds);
        List<StreamInfo>? all = null;
        List<StreamInfo> due = [];
        _catalog.Update(c =>
        {
            if (!c.Channels.TryGetValue(id, out var ch)) return;
            all = ch.Streams.ToList();
            due = all.Where(x => x.LastChecked is not { } t || t <= cutoff).ToList();
        });
        if (all is null) return (0, "This channel is no longer in the catalog.");
        if (all.Count == 0) return (0, "This channel has no sources.");
        Write($"Re-checking {due.Count} of {all.Count} sources of {id}");
        // CheckAsync has told the UI already.
        await CheckAsync(due, s, false, _stop.Token);
        _catalog.Save();
        var active = 0;
        _catalog.Update(_ => active = all.Count(x => x.Status == Availability.Active));
        return (active, $"{active} of {all.Count} sources work.");
    }

    public IReadOnlyList<SyncRun> HistorySnapshot() { lock (_gate) return _history.ToList(); }

    public void ClearHistory()
    {
        lock (_gate)
        {
            _history.Clear();
            _store.SaveHistory(_history);
        }
    }

    private DateTime NextRun(AppSettings s) => (_lastRun ?? DateTime.Now).AddMinutes(s.SyncIntervalMinutes);

    private void SetStatus(bool running, string phase, string progress)
    {
        var next = NextRun(_settings());
        SyncStatus st;
        lock (_gate) st = _status = _status with { Running = running, Phase = phase, Progress = progress, NextRun = next };
        StatusChanged?.Invoke(st);
    }

    private void Write(string line)
    {
        Log?.Invoke(line);
        try { _store.AppendLog(line); } catch (IOException) { }
    }

    /// <summary>Stops the loop and cancels a run in progress, waiting briefly for it to end.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        Task?[] tasks;
        lock (_gate) tasks = [_loop, _run];
        try { Task.WaitAll(tasks.OfType<Task>().ToArray(), TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
    }
}
