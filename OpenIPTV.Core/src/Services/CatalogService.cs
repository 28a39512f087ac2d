/*
 * Keeps one Catalog reference behind a single lock object and answers every read, query and export
 * while holding that lock. Load fetches the catalog from JsonStore outside the lock, swaps the
 * reference in under it, then raises Changed. Replace also raises Changed, and so does
 * NotifyChanged, but Update does not. Search filters channels and builds rows under the lock, then
 * sorts them after the lock is released. Both exporters write text straight from the live catalog,
 * escaping fields with E for M3U and Q for CSV.
 */
using System.Text;
using OpenIPTV.Core.Models;
using OpenIPTV.Core.Storage;

namespace OpenIPTV.Core.Services;

/// <summary>
/// Thread-safe state layer shared by the GUI and the daemon: the catalog object and the queries
/// the UI needs (search / filter / facets) and the exports. Persistence of the FILE lives in JsonStore.
/// </summary>
public sealed class CatalogService
{
    private readonly JsonStore _store;
    /// <summary>
    /// Starts as an empty catalog, so queries made before Load or Replace return empty results
    /// instead of failing.
    /// </summary>
    private Catalog _catalog = new();
    /// <summary>
    /// The one lock that guards every read and write of _catalog and its contents.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Raised after the lock is released, and only by Load, Replace and NotifyChanged.
    /// </summary>
    public event Action? Changed;

    public CatalogService(JsonStore store) => _store = store;

    public void Load()
    {
        // The store read happens outside the lock, so the lock is held only for the reference
        // swap.
        var c = _store.LoadCatalog();
        lock (_gate) _catalog = c;
        Changed?.Invoke();
    }

    public void Save()
    {
        // The lock is held for the whole write, so an Update mutation cannot run while the catalog
        // is being serialized.
        lock (_gate) _store.SaveCatalog(_catalog);
    }

    /// <summary>
    /// Returns the live object rather than a copy, so anything read through it afterwards is read
    /// without the lock.
    /// </summary>
    public Catalog Snapshot() { lock (_gate) return _catalog; }

    public void Replace(Catalog c)
    {
        lock (_gate) _catalog = c;
        Changed?.Invoke();
    }

    /// <summary>Daemon-style in-place mutation under lock.</summary>
    public void Update(Action<Catalog> mutate)
    {
        // Raises no Changed event, so a caller that mutates through this must call NotifyChanged
        // afterwards to refresh listeners.
        lock (_gate) mutate(_catalog);
    }

    public void NotifyChanged() => Changed?.Invoke();

    public DateTime? LastSync { get { lock (_gate) return _catalog.LastSync; } }

    // --- Queries (never mutate the model) ------------------------------------

    private static bool MatchesFilters(Channel ch, ChannelQuery q)
    {
        // Whitespace-only text means no text filter. Otherwise the trimmed text must appear
        // case-insensitively in the name, the id or any alternative name, so "  bbc " matches a
        // channel named "BBC One".
        if (!string.IsNullOrWhiteSpace(q.Text))
        {
            var t = q.Text.Trim();
            if (!ch.Name.Contains(t, StringComparison.OrdinalIgnoreCase)
             && !ch.Id.Contains(t, StringComparison.OrdinalIgnoreCase)
             && !ch.AltNames.Any(a => a.Contains(t, StringComparison.OrdinalIgnoreCase)))
                return false;
        }
        // Each facet passes when any of the channel's values is in the query list, and all facets
        // must pass together. An empty list disables that facet. When a country filter is set, a
        // channel with no country code is rejected.
        if (q.Categories.Count > 0 && !ch.Categories.Any(c => q.Categories.Contains(c, StringComparer.OrdinalIgnoreCase)))
            return false;
        if (q.Languages.Count > 0 && !ch.Languages.Any(l => q.Languages.Contains(l, StringComparer.OrdinalIgnoreCase)))
            return false;
        if (q.Countries.Count > 0 && (ch.CountryCode is null || !q.Countries.Contains(ch.CountryCode, StringComparer.OrdinalIgnoreCase)))
            return false;
        return true;
    }

    /// <summary>
    /// Any filter value other than the three named statuses lets every channel through.
    /// </summary>
    private static bool MatchesStatus(Availability a, StatusFilter f) => f switch
    {
        StatusFilter.Active => a == Availability.Active,
        StatusFilter.Inactive => a == Availability.Inactive,
        StatusFilter.Unchecked => a == Availability.Unchecked,
        _ => true,
    };

    /// <summary>
    /// Category and language codes are turned into names through the catalog and joined with ", ".
    /// A blank logo becomes null and a missing country code becomes "".
    /// </summary>
    private static ChannelRow ToRow(Catalog c, Channel ch) => new(
        ch.Id, ch.Name,
        string.Join(", ", ch.Categories.Select(c.CategoryName)),
        string.Join(", ", ch.Languages.Select(c.LanguageName)),
        Country: c.CountryName(ch.CountryCode),
        CountryCode: ch.CountryCode ?? "",
        LogoUrl: string.IsNullOrWhiteSpace(ch.LogoUrl) ? null : ch.LogoUrl,
        StreamCount: ch.Streams.Count,
        Status: ch.Status);

    /// <summary>
    /// Filter + sort. returns rows ALREADY sorted — the UI just displays them.
    /// Status counters are computed over the channels matching the text / category / language / country
    /// filters, before the status filter is applied.
    /// </summary>
    public (IReadOnlyList<ChannelRow> Rows, StatusCounts Counts) Search(ChannelQuery q)
    {
        List<ChannelRow> rows;
        int total = 0, act = 0, inact = 0, unc = 0;
        lock (_gate)
        {
            rows = new List<ChannelRow>();
            foreach (var ch in _catalog.Channels.Values)
            {
                // Channels that fail the text and facet filters are not counted at all.
                if (!MatchesFilters(ch, q)) continue;

                var st = ch.Status;
                // Counting happens before the status filter, so with 10 matches (6 active, 3
                // inactive, 1 other) and a status filter of Active, only 6 rows are returned but
                // the counts stay 10/6/3/1. Any status that is neither Active nor Inactive is
                // counted as unchecked.
                total++;
                if (st == Availability.Active) act++;
                else if (st == Availability.Inactive) inact++;
                else unc++;

                if (MatchesStatus(st, q.Status)) rows.Add(ToRow(_catalog, ch));
            }
        }
        var counts = new StatusCounts(total, act, inact, unc);
        // Sorting runs after the lock is released, on rows this call owns.
        return (Sort(rows, q.Sort, q.Descending), counts);
    }

    /// <summary>
    /// Sorting by several keys (Name, Category, Language, Country, Code, Sources, Status). Empty values go to the END, so the
    /// sorting by Country puts channels without a country after the countries, alphabetically among
    /// themselves. Always with a Name tail — for a stable order.
    /// </summary>
    public static IReadOnlyList<ChannelRow> Sort(List<ChannelRow> rows, IReadOnlyList<string> sort, bool desc)
    {
        // Invariant culture, case-insensitive comparison, so the order does not depend on the
        // machine's locale.
        var cmp = StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture, ignoreCase: true);

        IOrderedEnumerable<ChannelRow>? ordered = null;
        // Blank keys are dropped and repeated keys are kept only once, with the default comparer.
        var keys = sort.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct();
        foreach (var key in keys.Append(SortFields.Name))
        {
            // An unrecognised key sorts by Name.
            Func<ChannelRow, string> selector = key switch
            {
                SortFields.Category => r => r.Categories,
                SortFields.Language => r => r.Languages,
                SortFields.Country => r => r.Country,
                SortFields.Code => r => r.CountryCode,
                SortFields.Sources => r => r.StreamCount.ToString("D6", System.Globalization.CultureInfo.InvariantCulture),
                SortFields.Status => r => ((int)r.Status).ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => r => r.Name,
            };
            // Empty values last regardless of direction.
            Func<ChannelRow, int> emptyLast = r => selector(r).Length == 0 ? 1 : 0;

            // The first key starts the ordering and later keys refine it. The empty-value key is
            // always ascending, so empty values end up last even when sorting descending. The
            // descending flag applies to every key, including the Name tail.
            ordered = ordered is null
                ? (desc ? rows.OrderBy(emptyLast).ThenByDescending(selector, cmp) : rows.OrderBy(emptyLast).ThenBy(selector, cmp))
                : (desc ? ordered.ThenBy(emptyLast).ThenByDescending(selector, cmp) : ordered.ThenBy(emptyLast).ThenBy(selector, cmp));
        }
        ordered ??= rows.OrderBy(r => r.Name, cmp);
        return ordered.ToList();
    }

    /// <summary>Sorted list of values of a given facet (Category / Language / Country) with counts.</summary>
    public IReadOnlyList<FacetItem> Facet(string kind)
    {
        // Counts are keyed case-insensitively, so "News" and "news" are counted together under
        // whichever spelling was seen first.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        Catalog c;
        lock (_gate)
        {
            c = _catalog;
            foreach (var ch in _catalog.Channels.Values)
            {
                // Any kind other than "Category" or "Language" is treated as country, and a
                // channel with no country code adds nothing.
                IEnumerable<string> values = kind switch
                {
                    "Category" => ch.Categories,
                    "Language" => ch.Languages,
                    _ => ch.CountryCode is null ? [] : [ch.CountryCode],
                };
                foreach (var v in values)
                    counts[v] = counts.GetValueOrDefault(v) + 1;
            }
            // Country labels are the country name followed by the code in parentheses. Labels are
            // sorted by the current culture, unlike Sort, which uses the invariant culture.
            return counts
                .Select(kv => new FacetItem(kv.Key,
                    kind switch
                    {
                        "Category" => c.CategoryName(kv.Key),
                        "Language" => c.LanguageName(kv.Key),
                        _ => c.CountryName(kv.Key) + " (" + kv.Key + ")",
                    },
                    kv.Value))
                .OrderBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    /// <summary>Detail of the channel for the details dialog.</summary>
    public ChannelDetail? Get(string id)
    {
        lock (_gate)
        {
            // An unknown id gives null rather than an exception.
            if (!_catalog.Channels.TryGetValue(id, out var ch))
                return null;
            // Each StreamView index is the stream's position in OrderedStreams order, so index 0
            // is the first ordered stream.
            var streams = ch.OrderedStreams()
                .Select((s, i) => new StreamView(i, s.Url, s.Title, s.Quality, s.Labels.ToList(), s.Status, s.LastChecked, s.LastStatus, s.Referrer, s.UserAgent, s.IsHttp))
                .ToList();
            return new ChannelDetail(ch.Id, ch.Name, ch.LogoUrl, ch.Website,
                string.Join(", ", ch.Categories.Select(_catalog.CategoryName)),
                string.Join(", ", ch.Languages.Select(_catalog.LanguageName)),
                _catalog.CountryName(ch.CountryCode), ch.CountryCode ?? "",
                ch.Status, streams);
        }
    }

    /// <summary>Status counters over the WHOLE catalog.</summary>
    public StatusCounts Totals()
    {
        lock (_gate)
        {
            int act = 0, inact = 0, unc = 0;
            foreach (var ch in _catalog.Channels.Values)
            {
                switch (ch.Status)
                {
                    case Availability.Active: act++; break;
                    case Availability.Inactive: inact++; break;
                    default: unc++; break;
                }
            }
            // The total is the size of the whole channel dictionary, unaffected by any query.
            return new StatusCounts(_catalog.Channels.Count, act, inact, unc);
        }
    }

    /// <summary>Stream count and how many of them are Active (the same counters as in the channel list and export).</summary>
    public (int Total, int Active) StreamTotals()
    {
        lock (_gate)
        {
            // Counts every stream across all channels, however many each channel has.
            int total = 0, active = 0;
            foreach (var ch in _catalog.Channels.Values)
                foreach (var s in ch.Streams)
                {
                    total++;
                    if (s.Status == Availability.Active) active++;
                }
            return (total, active);
        }
    }

    // ---- M3U export ---------------------------------------------------------

    /// <summary>
    /// Exports the given channels as m3u. <paramref name="allStreams"/> = all streams (only active ones when
    /// <paramref name="activeOnly"/>; duplicates distinguished by quality in the name), otherwise only the first one.
    /// </summary>
    public string ExportM3u(IEnumerable<string> channelIds, bool allStreams, bool activeOnly)
    {
        // The header is always written, so input with no matching ids still yields a one-line
        // playlist.
        var sb = new StringBuilder("#EXTM3U\n");
        lock (_gate)
        {
            foreach (var id in channelIds)
            {
                // Ids missing from the catalog are skipped. The order of channelIds decides the
                // order of the output.
                if (!_catalog.Channels.TryGetValue(id, out var ch)) continue;
                var streams = ch.OrderedStreams()
                    .Where(s => !activeOnly || s.Status == Availability.Active)
                    .ToList();
                // The active-only filter runs before Take(1), so a single-stream export uses the
                // first active stream. A channel with no active stream then produces no entry.
                if (!allStreams) streams = streams.Take(1).ToList();
                // Category names are joined with ";", and a channel with no categories is grouped
                // as "Undefined".
                var groupTitle = string.Join(";", ch.Categories.Select(_catalog.CategoryName));
                foreach (var s in streams)
                {
                    // The quality is appended in parentheses when present, for example "News
                    // (720p)". This display name is not passed through E.
                    var name = ch.Name + (string.IsNullOrEmpty(s.Quality) ? "" : " (" + s.Quality + ")");
                    sb.Append($"#EXTINF:-1 tvg-id=\"{E(ch.Id)}\" tvg-name=\"{E(ch.Name)}\" tvg-logo=\"{E(ch.LogoUrl)}\" ")
                      .Append($"tvg-country=\"{E(ch.CountryCode)}\" tvg-language=\"{E(string.Join(";", ch.Languages.Select(_catalog.LanguageName)))}\" ")
                      .Append($"group-title=\"{E(groupTitle.Length == 0 ? "Undefined" : groupTitle)}\",{name}\n");
                    // Referrer and user-agent options go between the EXTINF line and the URL, and
                    // only when they are set.
                    if (!string.IsNullOrEmpty(s.Referrer))
                        sb.Append($"#EXTVLCOPT:http-referrer={s.Referrer}\n");
                    if (!string.IsNullOrEmpty(s.UserAgent))
                        sb.Append($"#EXTVLCOPT:http-user-agent={s.UserAgent}\n");
                    sb.Append(s.Url).Append('\n');
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>Safety: a quote inside an m3u attribute would break the line.</summary>
    internal static string E(string? v) => (v ?? "").Replace('"', '\'').Replace('\n', ' ').Trim();

    /// <summary>CSV line (RFC 4180): quotes are added only when needed.</summary>
    public string ExportCsv(IEnumerable<string> channelIds)
    {
        // One row is written per stream, so a channel with no streams produces no rows.
        var sb = new StringBuilder("channel_id,name,categories,languages,country_code,country_name,logo_url,stream_url,stream_status,last_checked,last_status\n");
        lock (_gate)
        {
            foreach (var id in channelIds)
            {
                if (!_catalog.Channels.TryGetValue(id, out var ch)) continue;
                // Every row repeats the channel-level fields next to that stream's own fields.
                foreach (var s in ch.OrderedStreams())
                    sb.AppendJoin(',',
                        Q(ch.Id), Q(ch.Name),
                        Q(string.Join(";", ch.Categories.Select(_catalog.CategoryName))),
                        Q(string.Join(";", ch.Languages.Select(_catalog.LanguageName))),
                        Q(ch.CountryCode), Q(_catalog.CountryName(ch.CountryCode)),
                        Q(ch.LogoUrl), Q(s.Url),
                        Q(s.Status.ToString()), Q(s.LastChecked?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
                        Q(s.LastStatus))
                    .Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty unquoted field. A value containing a comma, quote or newline is
    /// wrapped in quotes with its inner quotes doubled, so say "hi" becomes "say ""hi""".
    /// </summary>
    internal static string Q(string? v)
        => v is null ? "" : (v.Contains(',') || v.Contains('"') || v.Contains('\n') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v);
}

public sealed record SyncStatus(bool Running, string Phase, string Progress,
    DateTime? NextRun, string LastResult);
