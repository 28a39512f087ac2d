namespace OpenIPTV.Core.Sources;

/// <summary>A field that several sources may fill: the highest priority wins, and on a tie the
/// first value offered stays.</summary>
public sealed class Ranked
{
    private int _priority = int.MinValue;

    public string? Value { get; private set; }

    public void Offer(string? value, int priority)
    {
        if (string.IsNullOrWhiteSpace(value) || (Value is not null && priority <= _priority)) return;
        Value = value.Trim();
        _priority = priority;
    }
}

/// <summary>What all sources of one harvest say about a channel.</summary>
public sealed class ChannelRec
{
    public Ranked Name { get; } = new();
    public Ranked Country { get; } = new();
    public Ranked Website { get; } = new();
    public Ranked Logo { get; } = new();
    public bool IsNsfw { get; set; }
    public HashSet<string> AltNames { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Categories { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Languages { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Origins { get; } = new(StringComparer.Ordinal);
}

public sealed class StreamRec
{
    public string ChannelId { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Title { get; set; }
    public string? Feed { get; set; }
    public string? Quality { get; set; }
    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }
    public HashSet<string> Labels { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Origins { get; } = new(StringComparer.Ordinal);
}

/// <summary>Everything one sync collected from its sources, before it is merged into the catalog.</summary>
public sealed class Harvest
{
    public Dictionary<string, string> Countries { get; } = [];
    public Dictionary<string, string> Languages { get; } = [];
    public Dictionary<string, string> Categories { get; } = [];
    public HashSet<string> Blocklist { get; } = new(StringComparer.Ordinal);
    public Dictionary<(string Channel, string Feed), List<string>> FeedLanguages { get; } = [];
    public Dictionary<string, List<string>> MainFeedLanguages { get; } = [];
    /// <summary>Channel → the best-scoring reference logo.</summary>
    public Dictionary<string, (long Score, string Url)> Logos { get; } = [];
    public Dictionary<string, ChannelRec> Channels { get; } = new(StringComparer.Ordinal);
    /// <summary>One record per channel and URL.</summary>
    public Dictionary<(string ChannelId, string Url), StreamRec> Streams { get; } = [];
    public Dictionary<string, string> Stats { get; } = [];
    public Dictionary<string, string> Errors { get; } = [];

    public ChannelRec Channel(string id)
    {
        if (!Channels.TryGetValue(id, out var c)) Channels[id] = c = new ChannelRec();
        return c;
    }

    /// <summary>A URL a channel already holds is merged into the first record, because the merger
    /// keys a channel's streams by URL.</summary>
    public void AddStream(StreamRec s)
    {
        if (!Streams.TryGetValue((s.ChannelId, s.Url), out var have))
        {
            Streams[(s.ChannelId, s.Url)] = s;
            return;
        }
        have.Labels.UnionWith(s.Labels);
        have.Origins.UnionWith(s.Origins);
        have.Title ??= s.Title;
        have.Feed ??= s.Feed;
        have.Quality ??= s.Quality;
        have.Referrer ??= s.Referrer;
        have.UserAgent ??= s.UserAgent;
    }

    /// <summary>Languages come from the channel's main feed and the feeds its streams name; the
    /// reference logo is offered above every playlist logo.</summary>
    public void FinalizeData()
    {
        foreach (var (id, c) in Channels)
        {
            if (MainFeedLanguages.TryGetValue(id, out var main)) c.Languages.UnionWith(main);
            if (Logos.TryGetValue(id, out var logo)) c.Logo.Offer(logo.Url, int.MaxValue);
        }
        foreach (var s in Streams.Values)
        {
            if (s.Feed is { } feed && FeedLanguages.TryGetValue((s.ChannelId, feed), out var langs)
                && Channels.TryGetValue(s.ChannelId, out var c))
                c.Languages.UnionWith(langs);
        }
    }
}
