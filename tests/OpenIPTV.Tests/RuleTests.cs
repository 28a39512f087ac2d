using OpenIPTV.Core.Models;
using OpenIPTV.Core.Services;
using OpenIPTV.Core.Sources;
using static OpenIPTV.Tests.Support;

namespace OpenIPTV.Tests;

public class RuleTests
{
    static Harvest HarvestOf(params (string Id, string Url, bool Nsfw)[] items)
    {
        var h = new Harvest();
        foreach (var (id, url, nsfw) in items)
        {
            var c = h.Channel(id);
            c.Name.Offer(id.ToUpperInvariant(), 10);
            c.IsNsfw = nsfw;
            if (url.Length > 0) h.AddStream(new StreamRec { ChannelId = id, Url = url });
        }
        return h;
    }

    [Fact]
    public void Merge_applies_blocklist_nsfw_prune_and_carries_check_results_by_url()
    {
        var t0 = new DateTime(2026, 1, 1);
        var old = CatalogMerger.Merge(new Catalog(), HarvestOf(("a", "u1", false), ("a", "u2", false), ("gone", "u3", false)),
            new AppSettings(), true, t0).Catalog;
        old.Channels["a"].Streams[0].Status = Availability.Active;
        old.Channels["a"].Streams[0].FailCount = 2;

        var h = HarvestOf(("a", "u1", false), ("x", "u4", true), ("b", "", false), ("blocked", "u5", false));
        h.Blocklist.Add("blocked");
        h.Blocklist.Add("gone");
        var t1 = t0.AddDays(1);
        var kept = CatalogMerger.Merge(old, h, new AppSettings(), prune: false, t1);
        Assert.Equal((1, 1, 1), (kept.SkippedBlocked, kept.SkippedNsfw, kept.Removed));
        Assert.Equal(["a"], kept.Catalog.Channels.Keys);
        var a = kept.Catalog.Channels["a"];
        Assert.Equal(["u1", "u2"], a.Streams.Select(s => s.Url));
        Assert.Equal((Availability.Active, 2, t0, t1), (a.Streams[0].Status, a.Streams[0].FailCount, a.Streams[0].FirstSeen, a.Streams[0].LastSeen));
        Assert.Equal((t0, Availability.Active), (a.FirstSeen, a.Status));

        var pruned = CatalogMerger.Merge(old, HarvestOf(("a", "u1", false), ("x", "u4", true), ("b", "", false)),
            new AppSettings { IncludeNsfw = true, KeepChannelsWithoutStreams = true }, prune: true, t1);
        Assert.Equal(["a", "b", "x"], pruned.Catalog.Channels.Keys.Order());
        Assert.Equal(["u1"], pruned.Catalog.Channels["a"].Streams.Select(s => s.Url));
        Assert.Equal((2, 2), (pruned.Removed, pruned.Streams));

        var nsfwOff = CatalogMerger.Merge(pruned.Catalog, HarvestOf(("x", "u4", true)), new AppSettings(), prune: false, t1);
        Assert.Equal(["a", "b"], nsfwOff.Catalog.Channels.Keys.Order());
    }

    [Fact]
    public async Task Failing_source_is_recorded_while_the_others_land()
    {
        var files = new Dictionary<string, string> { ["https://pl.test/ok.m3u"] = "#EXTINF:-1 tvg-id=\"ok.us\",OK\nhttps://s/ok\n" };
        var (cat, h) = await SyncAsync(files, Source("m3u", "https://pl.test/dead.m3u", "dead"),
            Source("m3u", "https://pl.test/ok.m3u", "ok"), Source("iptv_api", "https://api.test", "api"), Source("weird", "https://x", "weird"));

        Assert.Equal(["api", "dead", "weird"], h.Errors.Keys.Order());
        Assert.Contains("404", h.Errors["dead"]);
        Assert.Equal("InvalidOperationException: unknown source kind 'weird'", h.Errors["weird"]);
        Assert.Equal("streams=1", h.Stats["ok"]);
        Assert.Equal("OK", Assert.Single(All(cat)).Name);
    }

    [Fact]
    public void Sort_puts_empties_last_uses_both_keys_and_the_direction()
    {
        ChannelRow R(string name, string country, int streams) =>
            new(name, name, "", "", country, "", "", streams, Availability.Unchecked);
        var rows = new List<ChannelRow> { R("b", "", 1), R("a", "Spain", 2), R("c", "Chile", 2), R("d", "Spain", 1) };
        string Names(IReadOnlyList<ChannelRow> r) => string.Concat(r.Select(x => x.Name));

        Assert.Equal("cadb", Names(CatalogService.Sort(rows, ["Country"], false)));
        Assert.Equal("dacb", Names(CatalogService.Sort(rows, ["Country"], true)));
        Assert.Equal("cdab", Names(CatalogService.Sort(rows, ["Country", "Sources"], false)));
        Assert.Equal("bdac", Names(CatalogService.Sort(rows, ["Sources", ""], false)));
    }
}
