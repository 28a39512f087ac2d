using System.Globalization;

namespace OpenIPTV.Core.Sources;

/// <summary>
/// Folds one set of parsed data (either the apex API tables or a raw playlist) into a harvest,
/// unioning attributes per channel, attaching feeds, logos and streams, and noting where anything
/// came from.
/// 
/// The two paths meet here deliberately: API rows and m3u entries are turned into the same records,
/// so everything downstream (attribute resolution, stream indexing) is source-blind.
/// </summary>
public static class Ingest
{
    // -- apex API records rarely fill every column, so every access is optional -------------------

    private static List<string> Split(string? v) =>
        string.IsNullOrWhiteSpace(v) ? [] : [.. v.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    /// <summary>
    /// Only a case-insensitive "TRUE" or the exact string "1" count as true; "yes", "true " with
    /// padding, or null are false.
    /// </summary>
    private static bool Bool(string? v) => v is not null && (v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1");

    /// <summary>
    /// Parses as a double first so "1280.0" or "1e3" still yield a width; the cast truncates, and
    /// anything unparseable becomes 0.
    /// </summary>
    private static long Long(string? v) =>
        double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (long)d : 0;

    private static string? Get(Dictionary<string, string> r, string key) => r.TryGetValue(key, out var v) ? v : null;

    /// <summary>Ingest apex API tables (as downloaded by <see cref="Harvester"/>).</summary>
    public static string Reference(Harvest h, string origin, int prio,
        Dictionary<string, List<Dictionary<string, string>>> data)
    {
        // A table absent from the download reads as empty, so any subset of tables can be
        // ingested.
        List<Dictionary<string, string>> t(string name) => data.TryGetValue(name, out var v) ? v : [];

        foreach (var r in t("countries"))
        {
            // TryAdd keeps the first name seen for a code; later sources never overwrite it. Codes
            // are upper-cased to match channel countries.
            if (Get(r, "code") is { } code)
                h.Countries.TryAdd(code.ToUpperInvariant(), Get(r, "name") ?? code);
        }
        foreach (var r in t("languages"))
        {
            if (Get(r, "code") is { } code)
                h.Languages.TryAdd(code, Get(r, "name") ?? code);
        }
        foreach (var r in t("categories"))
        {
            if (Get(r, "id") is { } id)
                h.Categories.TryAdd(id, Get(r, "name") ?? id);
        }
        foreach (var r in t("blocklist"))
        {
            if (Get(r, "channel") is { } blocked)
                h.Blocklist.Add(blocked);
        }

        // A feed with no languages is skipped entirely, so it can neither claim main-feed status
        // nor displace an earlier one.
        foreach (var r in t("feeds"))
        {
            if (Get(r, "channel") is not { } cid) continue;
            var langs = Split(Get(r, "languages"));
            if (langs.Count == 0) continue;
            if (Get(r, "id") is { } fid)
                h.FeedLanguages.TryAdd((cid, fid), langs);
            // The first feed seen for a channel stands in as main until a row flagged is_main
            // replaces it; a later flagged row overwrites an earlier one.
            if (Bool(Get(r, "is_main")) || !h.MainFeedLanguages.ContainsKey(cid))
                h.MainFeedLanguages[cid] = langs;
        }

        foreach (var r in t("logos"))
        {
            if (Get(r, "channel") is not { } cid || Get(r, "url") is not { } url) continue;
            var feed = Get(r, "feed");
            var inUse = Get(r, "in_use");
            // main ahead of feed, in use ahead of not, then width.
            var score = (string.IsNullOrEmpty(feed) ? 4 : 0)
                      + ((inUse is null || Bool(inUse)) ? 2 : 0);
            // Packs rank above width: score 6 with width 512 gives 600512, which beats score 4
            // with width 99999 (499999). Width is capped at 99999 so it never spills into the rank
            // digits.
            var q = score * 100000L + Math.Min(Long(Get(r, "width")), 99999);
            // Only a strictly higher q replaces the stored logo, so on a tie the first row wins.
            if (!h.Logos.TryGetValue(cid, out var best) || q > best.Score)
                h.Logos[cid] = (q, url);
        }

        int ch = 0, st = 0;
        foreach (var r in t("channels"))
        {
            if (Get(r, "id") is not { } cid) continue;
            // Offer takes the value together with prio, so which source wins a field depends on
            // that priority, not on ingest order alone.
            var c = h.Channel(cid);
            c.Name.Offer(Get(r, "name"), prio);
            c.Country.Offer(Get(r, "country")?.ToUpperInvariant(), prio);
            c.Website.Offer(Get(r, "website"), prio);
            // NSFW is only ever set, never cleared, so any one source flagging it is enough.
            if (Bool(Get(r, "is_nsfw"))) c.IsNsfw = true;
            c.AltNames.UnionWith(Split(Get(r, "alt_names")));
            c.Categories.UnionWith(Split(Get(r, "categories")));
            c.Origins.Add(origin);
            ch++;
        }

        foreach (var r in t("streams"))
        {
            // Rows whose URL is blank after trimming are dropped before the channel is touched or
            // counted.
            if (Get(r, "channel") is not { } cid || Get(r, "url")?.Trim() is not { Length: > 0 } url) continue;
            h.Channel(cid).Origins.Add(origin);
            var s = new StreamRec
            {
                ChannelId = cid,
                Url = url,
                Title = Get(r, "title"),
                Feed = Get(r, "feed"),
                Quality = Get(r, "quality"),
                Referrer = Get(r, "referrer"),
                UserAgent = Get(r, "user_agent"),
            };
            s.Labels.UnionWith(Split(Get(r, "labels")));
            s.Origins.Add(origin);
            h.AddStream(s);
            st++;
        }

        return $"channels={ch} streams={st}";
    }

    /// <summary>The channel key of an entry: its tvg-id without any `@FEED` suffix, else a slug of
    /// its name or URL.</summary>
    public static string ChannelIdOf(M3uEntry e)
    {
        // An id like "abc.us@HD" yields channel "abc.us"; the part after '@' is kept separately as
        // the feed.
        var tvg = e.Attr("tvg-id").Trim();
        // A custom entry has no apex id; the slugged name becomes its key, prefixed so it cannot
        // come out equal to an apex `name.cc` id.
        return tvg.Length > 0 ? tvg.Split('@')[0] : "custom:" + UrlUtil.Slug(e.Name.Length > 0 ? e.Name : e.Url);
    }

    /// <summary>What one playlist says about the channels in it, e.g. `languages/pt.m3u` says its
    /// streams are Portuguese.</summary>
    public sealed record Hint(string? Category = null, string? Language = null, string? Country = null);

    /// <summary>Ingest tagged playlists.  <paramref name="hint"/> carries what the index file said
    /// about them.</summary>
    /// <returns>Streams imported.</returns>
    public static int M3u(Harvest h, List<M3uEntry> entries, string origin, int prio, Hint? hint = null)
    {
        // Maps display names back to category ids case-insensitively; when two ids share a name,
        // the first one wins.
        var byDisplay = h.Categories.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                                    .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);
        int n = 0;
        foreach (var e in entries)
        {
            if (string.IsNullOrWhiteSpace(e.Url)) continue;

            var tvg = e.Attr("tvg-id").Trim();
            var chId = ChannelIdOf(e);
            // The feed is everything after the first '@', so "x.us@a@b" gives feed "a@b".
            var feed = tvg.Contains('@') ? tvg[(tvg.IndexOf('@') + 1)..] : null;

            var c = h.Channel(chId);
            c.Name.Offer(e.Name, prio);
            // The playlist logo is offered at a lower priority than the source's name, so curated
            // logos outrank it.
            c.Logo.Offer(e.Attr("tvg-logo"), prio - 5);
            if (tvg.Length > 0)
            {
                var dot = chId.LastIndexOf('.');
                // Only a two-letter suffix counts as a country: "abc.uk" gives "UK", while
                // "abc.com" or a leading dot gives nothing.
                if (dot > 0 && chId.Length - dot - 1 == 2)
                    c.Country.Offer(chId[(dot + 1)..].ToUpperInvariant(), prio - 5);
            }
            foreach (var g in e.Attr("group-title").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (g.Equals("undefined", StringComparison.OrdinalIgnoreCase)) continue;
                // Unknown group names are slugged so they look like category ids.
                c.Categories.Add(byDisplay.TryGetValue(g, out var code) ? code : UrlUtil.Slug(g));
            }
            if (hint?.Category is { } hc && hc != "undefined") c.Categories.Add(hc);
            if (hint?.Language is { } hl && hl != "undefined") c.Languages.Add(hl);
            // The hint outranks a country read from the tvg-id.
            if (hint?.Country is { } hco) c.Country.Offer(hco, prio);
            c.Origins.Add(origin);

            var s = new StreamRec
            {
                ChannelId = chId,
                Url = e.Url.Trim(),
                Title = e.Title,
                Feed = feed,
                Quality = e.Quality,
                Referrer = e.Referrer,
                UserAgent = e.UserAgent,
            };
            s.Labels.UnionWith(e.Labels);
            s.Origins.Add(origin);
            h.AddStream(s);
            // Counts every entry with a URL, including duplicates that AddStream may merge.
            n++;
        }
        return n;
    }
}
