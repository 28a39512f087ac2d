using OpenIPTV.Core.Models;
using OpenIPTV.Core.Services;
using OpenIPTV.Core.Sources;
using static OpenIPTV.Tests.Support;

namespace OpenIPTV.Tests;

public class HarvestTests
{
    const string Api = "https://api.test";

    static Dictionary<string, string> ApiFiles() => new()
    {
        [$"{Api}/countries.json"] = """[{"code":"us","name":"United States"}]""",
        [$"{Api}/languages.json"] = """[{"code":"eng","name":"English"},{"code":"spa","name":"Spanish"}]""",
        [$"{Api}/categories.json"] = """[{"id":"news","name":"News"}]""",
        [$"{Api}/blocklist.json"] = """[{"channel":"bad.us","reason":"dmca"}]""",
        [$"{Api}/feeds.json"] = """[{"channel":"cnn.us","id":"SD","is_main":true,"languages":["eng"]},{"channel":"cnn.us","id":"ES","languages":["spa"]}]""",
        [$"{Api}/logos.json"] = """[{"channel":"cnn.us","feed":"ES","width":999,"url":"https://img/es.png"},{"channel":"cnn.us","feed":null,"width":512,"url":"https://img/cnn.png"}]""",
        [$"{Api}/channels.json"] = """
            [{"id":"cnn.us","name":"CNN","alt_names":["Cable News"],"country":"us","categories":["news"],"is_nsfw":false,"website":"https://cnn.com"},
             {"id":"bad.us","name":"Bad","country":"US"},
             {"id":"adult.us","name":"Adult","country":"US","is_nsfw":true}]
            """,
        [$"{Api}/streams.json"] = """
            [{"channel":"cnn.us","feed":"ES","url":"https://s/cnn-es.m3u8","quality":"720p","title":"CNN ES","referrer":"https://cnn.com/"},
             {"channel":"bad.us","url":"https://s/bad.m3u8"},{"channel":"adult.us","url":"https://s/adult.m3u8"}]
            """,
    };

    [Fact]
    public async Task IptvApi_harvests_names_languages_country_logo_and_streams()
    {
        var (cat, h) = await SyncAsync(ApiFiles(), Source("iptv_api", Api + "/"));

        Assert.Equal("channels=3 streams=3", h.Stats["src"]);
        var row = Assert.Single(All(cat, "cable news"));
        Assert.Equal(("CNN", "News", "English, Spanish", "United States"), (row.Name, row.Categories, row.Languages, row.Country));
        var d = cat.Get("cnn.us")!;
        Assert.Equal(("https://img/cnn.png", "https://cnn.com"), (d.LogoUrl, d.Website));
        var s = Assert.Single(d.Streams);
        Assert.Equal(("https://s/cnn-es.m3u8", "720p", "https://cnn.com/"), (s.Url, s.Quality, s.Referrer));
        Assert.Equal("United States (US)", Assert.Single(cat.Facet("Country")).Label);
    }

    [Fact]
    public async Task DatabaseCsv_runs_before_playlists_and_outranks_their_names()
    {
        const string raw = "https://raw.githubusercontent.com/o/db/master/data";
        var files = new Dictionary<string, string>
        {
            [$"{raw}/countries.csv"] = "name,code\n\"United Kingdom\",UK\n",
            [$"{raw}/languages.csv"] = "code,name\neng,English\n",
            [$"{raw}/categories.csv"] = "id,name\ngeneral,General\n",
            [$"{raw}/blocklist.csv"] = "channel,reason\n",
            [$"{raw}/feeds.csv"] = "channel,id,is_main,languages\r\nbbc.uk,HD,TRUE,eng\r\n",
            [$"{raw}/logos.csv"] = "channel,feed,width,url\nbbc.uk,,256,https://img/bbc.png\n",
            [$"{raw}/channels.csv"] = "id,name,alt_names,country,categories,is_nsfw\nbbc.uk,BBC One,BBC 1;Beeb,UK,general,FALSE\n",
            ["https://pl.test/uk.m3u"] = "#EXTM3U\n#EXTINF:-1 tvg-id=\"bbc.uk@HD\" tvg-logo=\"https://img/pl.png\" group-title=\"General\",BBC 1 HD\nhttps://s/bbc.m3u8\n",
        };
        // The playlist is listed first; the kind order still harvests the reference data first.
        var (cat, _) = await SyncAsync(files, Source("m3u", "https://pl.test/uk.m3u", "pl"),
            Source("database_csv", "https://github.com/o/db/tree/master/data", "db"));

        var d = cat.Get("bbc.uk")!;
        Assert.Equal(("BBC One", "General", "English", "United Kingdom", "https://img/bbc.png"),
            (d.Name, d.Categories, d.Languages, d.Country, d.LogoUrl));
        Assert.Single(All(cat, "beeb"));
        Assert.Equal("https://s/bbc.m3u8", Assert.Single(d.Streams).Url);
    }

    [Fact]
    public async Task M3u_reads_attributes_options_quality_labels_and_custom_entries()
    {
        var files = new Dictionary<string, string>
        {
            ["https://pl.test/index.m3u"] = """
                #EXTM3U
                #EXTINF:-1 tvg-id="abc.us@HD" tvg-logo="https://img/abc.png" group-title="News;Undefined",ABC News (1080p) [Geo-blocked]
                #EXTVLCOPT:http-referrer=https://abc.com/
                #EXTVLCOPT:http-user-agent=Mozilla
                https://s/abc.m3u8
                #EXTINF:-1 tvg-id="abc.us",ABC News
                https://s/abc.m3u8
                #EXTINF:-1,Local TV
                rtmp://s/local
                """,
        };
        var (cat, h) = await SyncAsync(files, Source("m3u", "https://pl.test/index.m3u"));

        Assert.Equal("streams=3", h.Stats["src"]);
        var abc = cat.Get("abc.us")!;
        Assert.Equal(("ABC News", "news", "US", "https://img/abc.png"), (abc.Name, abc.Categories, abc.CountryCode, abc.LogoUrl));
        // The repeated URL is one stream, filled from both entries.
        var s = Assert.Single(abc.Streams);
        Assert.Equal(("1080p", "https://abc.com/", "Mozilla", "Geo-blocked"), (s.Quality, s.Referrer, s.UserAgent, Assert.Single(s.Labels)));
        var local = cat.Get("custom:local-tv")!;
        Assert.False(Assert.Single(local.Streams).IsHttp);
        Assert.Equal(2, All(cat).Count);
    }

    [Fact]
    public async Task PlaylistsMd_follows_linked_playlists_with_their_hints()
    {
        var files = new Dictionary<string, string>
        {
            ["https://iptv.test/PLAYLISTS.md"] = """
                | Language | Playlist |
                | French | `https://iptv.test/languages/fra.m3u` |
                | France | `https://iptv.test/countries/fr.m3u` |
                | News | `https://iptv.test/categories/news.m3u` |
                """,
            ["https://iptv.test/languages/fra.m3u"] = "#EXTINF:-1 tvg-id=\"tf1.fr\",TF1\nhttps://s/tf1.m3u8\n",
            ["https://iptv.test/countries/fr.m3u"] = "#EXTINF:-1,France 24\nhttps://s/f24.m3u8\n",
        };
        var (cat, h) = await SyncAsync(files, Source("playlists_md", "https://iptv.test/PLAYLISTS.md"));

        Assert.Equal("playlists=3 failed=1 streams=2", h.Stats["src"]);
        Assert.Equal("fra", cat.Get("tf1.fr")!.Languages);
        Assert.Equal("FR", cat.Get("custom:france-24")!.CountryCode);
        Assert.Equal(["fra"], cat.Facet("Language").Select(f => f.Value));
    }

    [Fact]
    public async Task GithubRepo_loads_every_playlist_of_the_listing()
    {
        var files = new Dictionary<string, string>
        {
            ["https://api.github.com/repos/o/r/contents/streams?ref=main"] = """
                [{"type":"file","name":"de.m3u","download_url":"https://raw.test/de.m3u"},
                 {"type":"file","name":"extra.m3u8","download_url":null},
                 {"type":"dir","name":"sub"},{"type":"file","name":"README.md"}]
                """,
            ["https://raw.test/de.m3u"] = "#EXTINF:-1 tvg-id=\"zdf\",ZDF\nhttps://s/zdf.m3u8\n",
            ["https://raw.githubusercontent.com/o/r/main/streams/extra.m3u8"] = "#EXTINF:-1,Extra\nhttps://s/extra.m3u8\n",
        };
        var src = Source("github_repo", "https://github.com/o/r.git");
        src.Options = new() { ["Branch"] = "main", ["path"] = "/streams/" };
        var (cat, h) = await SyncAsync(files, src);

        Assert.Equal("files=2 failed=0 streams=2", h.Stats["src"]);
        Assert.Equal("DE", cat.Get("zdf")!.CountryCode);
        Assert.Equal("https://s/extra.m3u8", Assert.Single(cat.Get("custom:extra")!.Streams).Url);
    }

    [Fact]
    public async Task Exports_write_the_chosen_channels_as_m3u_and_csv()
    {
        var files = new Dictionary<string, string>
        {
            ["https://pl.test/a.m3u"] = """
                #EXTINF:-1 tvg-id="a.us" group-title="News",News, "Live" (720p)
                #EXTVLCOPT:http-user-agent=UA
                https://s/a1
                #EXTINF:-1 tvg-id="a.us",A
                https://s/a2
                """,
        };
        var (cat, _) = await SyncAsync(files, Source("m3u", "https://pl.test/a.m3u"));
        cat.Update(c => c.Channels["a.us"].Streams[1].Status = Availability.Active);

        var m3u = cat.ExportM3u(["a.us", "missing"], allStreams: false, activeOnly: false);
        Assert.Equal("#EXTM3U\n#EXTINF:-1 tvg-id=\"a.us\" tvg-name=\"News, 'Live'\" tvg-logo=\"\" tvg-country=\"US\" tvg-language=\"\" " +
                     "group-title=\"news\",News, \"Live\"\nhttps://s/a2\n", m3u);
        Assert.Contains("#EXTVLCOPT:http-user-agent=UA\nhttps://s/a1\n", cat.ExportM3u(["a.us"], true, false));
        Assert.DoesNotContain("https://s/a1", cat.ExportM3u(["a.us"], true, activeOnly: true));

        var csv = cat.ExportCsv(["a.us"]).Split('\n');
        Assert.StartsWith("channel_id,name,categories", csv[0]);
        Assert.Equal("a.us,\"News, \"\"Live\"\"\",news,,US,US,,https://s/a2,Active,,", csv[1]);
        Assert.StartsWith("a.us,", csv[2]);
        Assert.EndsWith("https://s/a1,Unchecked,,", csv[2]);
    }
}
