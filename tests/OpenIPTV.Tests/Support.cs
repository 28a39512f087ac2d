/*
 * Test scaffolding that feeds playlists to the harvest, merge and sync code, either with no
 * network or over a real loopback socket. FileHandler answers an HttpClient from an in-memory map
 * of URL to body, and Support.SyncAsync runs a harvest through it, merges the result into an empty
 * catalog and loads that into a CatalogService on a fresh temporary folder. LoopbackServer is a
 * real HTTP listener on a free loopback port. AgentRig wires a SyncAgent to such a server, a
 * temporary JsonStore and mutable settings and sources, and its SyncAsync starts one manual run
 * and awaits that run's RunFinished event.
 */
using System.Net;
using OpenIPTV.Core.Models;
using OpenIPTV.Core.Services;
using OpenIPTV.Core.Sources;
using OpenIPTV.Core.Storage;

namespace OpenIPTV.Tests;

/// <summary>Serves inline files by URL; anything else is a 404.</summary>
sealed class FileHandler(Dictionary<string, string> files) : HttpMessageHandler
{
    /// <summary>
    /// The key is the whole absolute URI string, so a request matches only if scheme, host, path
    /// and query equal a dictionary key exactly; a miss gives a 404 with no content.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct) =>
        Task.FromResult(files.TryGetValue(req.RequestUri!.ToString(), out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}

static class Support
{
    public static string TempDir()
    {
        // A new GUID in "N" form gives each call its own folder, so tests running in parallel
        // never share a store.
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
        // Each call builds its own HttpClient over the given files, so sources whose URLs are not
        // keys in the map answer 404.
        var h = await new Harvester(new HttpClient(new FileHandler(files))).HarvestAllAsync(sources, CancellationToken.None);
        // The merge starts from an empty Catalog, so the result holds only what this harvest
        // produced.
        var merged = CatalogMerger.Merge(new Catalog(), h, new AppSettings(), prune: true, DateTime.Now);
        var svc = new CatalogService(new JsonStore(TempDir()));
        // Replace loads the merged catalog into the service, so searches see it at once.
        svc.Replace(merged.Catalog);
        return (svc, h);
    }

    /// <summary>
    /// Status All keeps rows of every availability, not only the active ones.
    /// </summary>
    public static IReadOnlyList<ChannelRow> All(CatalogService c, string text = "") =>
        c.Search(new ChannelQuery { Text = text, Status = StatusFilter.All }).Rows;
}

/// <summary>An HTTP server on 127.0.0.1 serving <see cref="Files"/> by path; other paths answer 404.</summary>
sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, string> Files { get; } = [];
    /// <summary>The User-Agent each path was last asked with.</summary>
    public System.Collections.Concurrent.ConcurrentDictionary<string, string?> UserAgents { get; } = [];
    /// <summary>How long each answer waits; requests are answered one at a time.</summary>
    public int DelayMs { get; set; }
    public int Port { get; }

    public LoopbackServer()
    {
        // Binding port 0 lets the OS choose a free port; the probe is stopped so HttpListener can
        // then bind its prefix to that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The serve loop runs in the background and is not awaited; it ends when the listener
        // stops.
        _ = Task.Run(ServeAsync);
    }

    public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // After Dispose closes the listener, GetContextAsync throws and the loop exits
            // quietly.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string? body;
            lock (Files) Files.TryGetValue(ctx.Request.Url!.AbsolutePath, out body);
            // The key is the path without the query, so a later request to the same path
            // overwrites the earlier User-Agent.
            UserAgents[ctx.Request.Url!.AbsolutePath] = ctx.Request.UserAgent;
            // The loop awaits this delay and the write before it accepts the next request, which
            // is why answers come one at a time.
            await Task.Delay(DelayMs);
            ctx.Response.StatusCode = body is null ? 404 : 200;
            var bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "");
            // A failed write, for example to a client that has gone, is ignored so the loop keeps
            // serving.
            try { await ctx.Response.OutputStream.WriteAsync(bytes); ctx.Response.Close(); } catch { }
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A sync agent on a temporary data folder, wired as the host wires it.</summary>
sealed class AgentRig : IDisposable
{
    public LoopbackServer Server { get; } = new();
    public JsonStore Store { get; } = new(Support.TempDir());
    public CatalogService Catalog { get; }
    public AppSettings Settings { get; } = new();
    public List<SourceConfig> Sources { get; } = [];
    public IReadOnlyDictionary<string, string> Recorded { get; private set; } = new Dictionary<string, string>();
    public SyncAgent Agent { get; }

    /// <summary>One live stream, one that answers 404.</summary>
    public AgentRig()
    {
        // Only /live.m3u8 is served; /dead.m3u8 has no entry in Files, so the playlist's second
        // channel answers 404.
        Server.Files["/live.m3u8"] = "#EXTM3U";
        Server.Files["/list.m3u"] = $"#EXTINF:-1 tvg-id=\"live.us\",Live\n{Server.Url("/live.m3u8")}\n" +
                                    $"#EXTINF:-1 tvg-id=\"dead.us\",Dead\n{Server.Url("/dead.m3u8")}\n";
        Sources.Add(Support.Source("m3u", Server.Url("/list.m3u"), "pl"));
        Catalog = new CatalogService(Store);
        Agent = NewAgent();
    }

    /// <summary>
    /// Settings and sources are handed over as lambdas, so later changes to Settings or Sources
    /// reach the agent; the last callback argument is kept in Recorded.
    /// </summary>
    public SyncAgent NewAgent() => new(Catalog, Store, () => Settings, () => Sources, (_, d) => Recorded = d);

    public async Task<SyncRun> SyncAsync()
    {
        var done = new TaskCompletionSource<SyncRun>();
        // The handler is attached before RunNow so that a run finishing quickly is still seen;
        // TrySetResult ignores any later completions.
        Agent.RunFinished += r => done.TrySetResult(r);
        Assert.True(Agent.RunNow("manual"));
        // WaitAsync throws a TimeoutException if no run finishes within 60 seconds.
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    public void Dispose()
    {
        // The agent is disposed before the server it syncs from.
        Agent.Dispose();
        Server.Dispose();
    }
}
