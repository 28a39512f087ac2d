namespace OpenIPTV.Core.Models;

/// <summary>One sync run in the history (<c>history.json</c>, newest first).</summary>
public sealed class SyncRun
{
    public DateTime Started { get; set; }
    public DateTime? Finished { get; set; }
    /// <summary>"startup", "scheduled" or "manual".</summary>
    public string Trigger { get; set; } = "";
    /// <summary>"ok", "partial", "failed" or "cancelled".</summary>
    public string Status { get; set; } = "";
    public int Channels { get; set; }
    public int Streams { get; set; }
    public int Checked { get; set; }
    public int ActiveStreams { get; set; }
    public Dictionary<string, string> SourceErrors { get; set; } = [];
    public string? Error { get; set; }
}
