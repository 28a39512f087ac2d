using System.Text.Json.Serialization;

namespace OpenIPTV.Core.Models;

public sealed class Channel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> AltNames { get; set; } = [];
    public List<string> Categories { get; set; } = [];
    public List<string> Languages { get; set; } = [];
    public string? CountryCode { get; set; }
    public string? LogoUrl { get; set; }
    public string? Website { get; set; }
    public bool IsNsfw { get; set; }
    public List<string> Origins { get; set; } = [];
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    public List<StreamInfo> Streams { get; set; } = [];

    /// <summary>One working stream makes the channel Active; it is Inactive only when every stream
    /// failed (or it has none), and Unchecked while some stream has not been probed yet.</summary>
    [JsonIgnore]
    public Availability Status =>
        Streams.Any(s => s.Status == Availability.Active) ? Availability.Active
        : Streams.All(s => s.Status == Availability.Inactive) ? Availability.Inactive
        : Availability.Unchecked;

    /// <summary>Active streams first, then Unchecked, then Inactive; OrderBy is stable, so the list
    /// order stays within each group.</summary>
    public IEnumerable<StreamInfo> OrderedStreams() => Streams.OrderBy(s => s.Status switch
    {
        Availability.Active => 0,
        Availability.Unchecked => 1,
        _ => 2,
    });
}
