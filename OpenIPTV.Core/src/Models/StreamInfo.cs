using System.Text.Json.Serialization;

namespace OpenIPTV.Core.Models;

public sealed class StreamInfo
{
    public string Url { get; set; } = "";
    public string? Title { get; set; }
    public string? Feed { get; set; }
    public string? Quality { get; set; }
    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }
    public List<string> Labels { get; set; } = [];
    public List<string> Origins { get; set; } = [];
    public Availability Status { get; set; }
    public DateTime? LastChecked { get; set; }
    public string? LastStatus { get; set; }
    /// <summary>Failed probes in a row; a success resets it.</summary>
    public int FailCount { get; set; }
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }

    [JsonIgnore]
    public bool IsHttp => Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                          || Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}
