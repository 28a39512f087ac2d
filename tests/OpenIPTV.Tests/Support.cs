using System.Net;
using OpenIPTV.Core.Models;
using OpenIPTV.Core.Services;
using OpenIPTV.Core.Sources;
using OpenIPTV.Core.Storage;

namespace OpenIPTV.Tests;

/// <summary>Serves inline files by URL; anything else is a 404.</summary>
sealed class FileHandler(Dictionary<string, string> files) : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct) =>
        Task.FromResult(files.TryGetValue(req.RequestUri!.ToString(), out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}

static class Support
{
    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "openiptv-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static SourceConfig Source(string kind, string url, string name = "src") =>
        new() { Name = name, Kind = kind, Url = url };

    /// <summary>Harvest → merge → a catalog service holding the result, as a sync does it.</summary>
    public static async Task<(CatalogService Catalog, Harvest Harvest)> SyncAsync(
        Dictionary<string, string> files, params SourceConfig[] sources)
    {
        var h = await new Harvester(new HttpClient(new FileHandler(files))).HarvestAllAsync(sources, CancellationToken.None);
        var merged = CatalogMerger.Merge(new Catalog(), h, new AppSettings(), prune: true, DateTime.Now);
        var svc = new CatalogService(new JsonStore(TempDir()));
        svc.Replace(merged.Catalog);
        return (svc, h);
    }

    public static IReadOnlyList<ChannelRow> All(CatalogService c, string text = "") =>
        c.Search(new ChannelQuery { Text = text, Status = StatusFilter.All }).Rows;
}
