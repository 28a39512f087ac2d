/*
 * Two immutable records carry channel and stream data for display: StreamView builds its one-line
 * label from its own fields each time Display is read, and ChannelDetail groups a channel's
 * descriptive fields with its StreamView list.
 */
using OpenIPTV.Core.Models;

namespace OpenIPTV.Core.Services;

/// <summary>A stream enriched with pipeline metadata for UI display.</summary>
public sealed record StreamView(
    int Index,
    string Url,
    string? Title,
    string? Quality,
    IReadOnlyList<string> Labels,
    Availability Status,
    DateTime? LastChecked,
    string? LastStatus,
    string? Referrer,
    string? UserAgent,
    bool IsHttp)
{
    public string Display
    {
        get
        {
            // Any status other than Active or Inactive gets the hourglass mark.
            var mark = Status switch
            {
                Availability.Active => "✅",
                Availability.Inactive => "❌",
                _ => "⏳",
            };
            // A URL that isn't absolute, such as "live/ch1.m3u8", is shown whole instead of as a
            // host.
            var host = Uri.TryCreate(Url, UriKind.Absolute, out var u) ? u.Host : Url;
            var parts = new List<string> { mark };
            if (!string.IsNullOrEmpty(Quality)) parts.Add(Quality!);
            // Titles longer than 40 characters are cut to their first 40, with no ellipsis.
            if (!string.IsNullOrEmpty(Title)) parts.Add(Title!.Length > 40 ? Title[..40] : Title!);
            parts.Add($"· {host}");
            // The bracketed part appears only when there is at least one label, e.g. "[HD,
            // backup]".
            if (Labels.Count > 0) parts.Add($"[{string.Join(", ", Labels)}]");
            return string.Join(" ", parts);
        }
    }
}

/// <summary>A channel with its stream list, ready for UI display.</summary>
public sealed record ChannelDetail(
    string Id,
    string Name,
    string? LogoUrl,
    string? Website,
    string? Categories,
    string? Languages,
    string? Country,
    string? CountryCode,
    Availability Status,
    IReadOnlyList<StreamView> Streams);
