using OpenIPTV.Core.Models;

namespace OpenIPTV.ViewModels;

/// <summary>One past sync run, grid-ready.</summary>
public sealed record SyncRunRow(
    string Started, string Finished, string Trigger, string Status,
    string Channels, string Streams, string Checked, string Errors);

/// <summary>Settings → History: past sync runs + a live log readout.</summary>
public sealed class HistoryViewModel : ObservableObject
{
    private readonly AppHost _host;

    public System.Collections.ObjectModel.ObservableCollection<SyncRunRow> Runs { get; } = [];

    /// <summary>Rolling readout of the agent's live log lines (at most 500).</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> LogLines { get; } = [];

    public HistoryViewModel(AppHost host, IUiServices ui)
    {
        _host = host;
        OpenLogCommand = new RelayCommand(() => ui.Open(host.Store.LogPath));
        ClearLogCommand = new RelayCommand(() =>
        {
            // The on-screen lines are cleared only if the file was emptied, so a failure leaves
            // the readout as it was.
            if (!ui.Confirm("Clear the live log and empty the log file (openiptv.log)?")) return;
            try
            {
                host.Store.ClearLog();
                LogLines.Clear();
            }
            catch (Exception ex)
            {
                ui.ShowError("Could not clear the log file: " + ex.Message);
            }
        });
        ClearHistoryCommand = new RelayCommand(() =>
        {
            if (!ui.Confirm("Delete all sync history entries?")) return;
            // The list is reloaded even after a failure, so the grid shows whatever history
            // actually remains.
            try { host.Agent.ClearHistory(); }
            catch (Exception ex) { ui.ShowError("Could not clear the sync history: " + ex.Message); }
            Reload();
        }, () => Runs.Count > 0);
        host.Agent.Log += line => ui.Post(() =>
        {
            // Lines are stamped with the local time they reach the UI, not when the agent wrote
            // them.
            LogLines.Add($"{DateTime.Now:HH:mm:ss}  {line}");
            while (LogLines.Count > 500) LogLines.RemoveAt(0);
        });
        Reload();
    }

    /// <summary>Opens the log file.</summary>
    public RelayCommand OpenLogCommand { get; }
    /// <summary>Clear the live log readout and empty the log file.</summary>
    public RelayCommand ClearLogCommand { get; }
    /// <summary>Clear the sync history. Enabled while history exists.</summary>
    public RelayCommand ClearHistoryCommand { get; }

    /// <summary>Rebuilds the run list from the agent's history.</summary>
    public void Reload()
    {
        Runs.Clear();
        foreach (var r in _host.Agent.HistorySnapshot())
        {
            var errs = string.Join("; ", r.SourceErrors.Select(kv => kv.Key + ": " + kv.Value));
            // Per-source errors come first and the run-level error is appended last; if there are
            // no source errors, it stands alone.
            if (r.Error != null) errs = errs.Length == 0 ? r.Error : errs + "; " + r.Error;
            Runs.Add(new SyncRunRow(
                r.Started.ToString("yyyy-MM-dd HH:mm:ss"),
                r.Finished?.ToString("HH:mm:ss") ?? "",
                r.Trigger, r.Status,
                r.Channels.ToString("N0"),
                r.Streams.ToString("N0"),
                r.Checked > 0 ? $"{r.ActiveStreams:N0}/{r.Checked:N0} active" : "",
                errs));
        }
        // The constructor assigns ClearHistoryCommand before its first Reload; the null check only
        // guards a call made before that assignment.
        ClearHistoryCommand?.RaiseCanExecuteChanged();
    }
}
