/*
 * Downloads channel and stream data from configured sources and merges it into one Harvest.
 * HarvestAllAsync sorts sources by SourceKinds.Order, sends each to a loader chosen by its kind,
 * and records either a stats string or a shortened error under the source name. Each loader
 * fetches text through GetTextAsync, either as a fixed set of reference files in parallel or as
 * many playlists through FetchManyAsync with bounded concurrency. It then passes parsed rows or
 * M3U entries to Ingest with that kind's priority. A failing source is logged and stored while
 * later sources still run; FinalizeData runs once after the loop.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using OpenIPTV.Core.Models;

namespace OpenIPTV.Core.Sources;

public sealed class Harvester
{
    /// <summary>The API's reference endpoints (<c>GET /&lt;file&gt;.json</c>).</summary>
    private static readonly string[] ReferenceFiles =
        ["countries", "languages", "categories", "blocklist", "feeds", "logos", "channels"];

    /// <summary>
    /// Every request in this class goes through this client; it is passed in and never disposed
    /// here.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Sent only on the GitHub contents listing request, never on the playlist downloads that
    /// follow it.
    /// </summary>
    private readonly string? _githubToken;

    public Harvester(HttpClient http, string? githubToken = null)
    {
        _http = http;
        _githubToken = githubToken;
    }

    /// <summary>
    /// Receives a start line, then an indented stats line or FAILED line per source; nothing is
    /// raised when no handler is attached.
    /// </summary>
    public event Action<string>? Log;

    public async Task<Harvest> HarvestAllAsync(IEnumerable<SourceConfig> sources,
        CancellationToken ct)
    {
        var h = new Harvest();
        // Sources are processed in the order their kind defines.
        foreach (var src in sources.OrderBy(s => SourceKinds.Order(s.Kind)))
        {
            // Checked between sources, so a cancelled run stops before starting the next loader.
            ct.ThrowIfCancellationRequested();
            try
            {
                Log?.Invoke($"Harvesting {src.Name} ({src.Kind})");
                string stats = src.Kind switch
                {
                    "iptv_api" => await IptvApiAsync(src, h, ct),
                    "database_csv" => await DatabaseCsvAsync(src, h, ct),
                    "m3u" => await M3uAsync(src, h, ct),
                    "playlists_md" => await PlaylistsMdAsync(src, h, ct),
                    "github_repo" => await GithubRepoAsync(src, h, ct),
                    _ => throw new InvalidOperationException($"unknown source kind '{src.Kind}'"),
                };
                // Keyed by source name, so two sources sharing a name overwrite each other's
                // stats, and errors likewise.
                h.Stats[src.Name] = stats;
                Log?.Invoke($"  {src.Name}: {stats}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this run's own token escapes; an OperationCanceledException
                // raised while ct is not cancelled falls to the next catch and is stored as that
                // source's error.
                throw;
            }
            catch (Exception ex)
            {
                var message = $"{ex.GetType().Name}: {ex.Message}";
                // The stored message is cut to its first 500 characters, e.g. an 800-character
                // message keeps 500, while the log line gets it in full.
                h.Errors[src.Name] = message.Length > 500 ? message[..500] : message;
                Log?.Invoke($"  {src.Name} FAILED: {message}");
            }
        }
        // Runs after every source, including when some or all of them failed.
        h.FinalizeData();
        return h;
    }

    private async Task<string> GetTextAsync(string url, CancellationToken ct,
        HttpRequestMessage? custom = null)
    {
        // When a prebuilt request is passed, url is ignored and that request is the one sent and
        // disposed.
        using var req = custom ?? new HttpRequestMessage(HttpMethod.Get, url);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        // A non-2xx status throws here, which the callers turn into a source error or a null body.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    // ---- iptv_api (reference + streams JSON) -------------------------------
    private async Task<string> IptvApiAsync(SourceConfig src, Harvest h, CancellationToken ct)
    {
        var baseUrl = UrlUtil.Normalize(src.Url);
        // Eight files are requested at once; WhenAll throws if any one fails, so the whole source
        // fails rather than ingesting a partial set.
        var files = ReferenceFiles.Append("streams").ToArray();
        var tasks = files.ToDictionary(f => f, f => GetTextAsync(baseUrl + "/" + f + ".json", ct));
        await Task.WhenAll(tasks.Values);
        // Result does not wait here because WhenAll has already completed every task.
        var objects = tasks.ToDictionary(kv => kv.Key, kv => JsonRows(kv.Value.Result));
        return Ingest.Reference(h, src.Name,
            SourceKinds.Priority("iptv_api"), objects);
    }

    // ---- database_csv (reference CSV) --------------------------------------
    private async Task<string> DatabaseCsvAsync(SourceConfig src, Harvest h, CancellationToken ct)
    {
        var baseUrl = UrlUtil.Normalize(src.Url);
        // Same reference names as the API but as .csv, with no streams file.
        var tasks = ReferenceFiles.ToDictionary(f => f, f => GetTextAsync(baseUrl + "/" + f + ".csv", ct));
        await Task.WhenAll(tasks.Values);
        var objects = tasks.ToDictionary(kv => kv.Key, kv => Csv.ReadRecords(kv.Value.Result));
        return Ingest.Reference(h, src.Name,
            SourceKinds.Priority("database_csv"), objects);
    }

    // ---- generic M3U ------------------------------------------------------
    private async Task<string> M3uAsync(SourceConfig src, Harvest h, CancellationToken ct)
    {
        var url = UrlUtil.Normalize(src.Url);
        var text = await GetTextAsync(url, ct);
        var streams = Ingest.M3u(h, M3uParser.Parse(text, url), src.Name,
            SourceKinds.Priority("m3u"), null);
        return $"streams={streams}";
    }

    // ---- playlists_md (reference list of sub-playlists) -------------------
    private async Task<string> PlaylistsMdAsync(SourceConfig src, Harvest h, CancellationToken ct)
    {
        var url = UrlUtil.Normalize(src.Url);
        var text = await GetTextAsync(url, ct);
        // The option is a comma list matched without case, e.g. "Categories, languages" gives
        // {Categories, languages} and excludes country links.
        var follow = src.Option("follow", "categories,languages,countries")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var links = PlaylistsMdParser.Parse(text).Where(l => follow.Contains(l.Kind)).ToList();
        // Option("concurrency") is a string, so guard the conversion.
        int conc = int.TryParse(src.Option("concurrency", "12"), out var c) ? Math.Clamp(c, 1, 64) : 12;
        // URLs are deduplicated inside FetchManyAsync, so links sharing a URL each read the same
        // fetched body.
        var fetched = await FetchManyAsync(links.Select(l => l.Url).ToList(), conc, ct);
        int failed = 0, streams = 0;
        int priority = SourceKinds.Priority("playlists_md");
        foreach (var (kind, label, plUrl) in links)
        {
            // A missing or null body means that playlist's fetch failed.
            if (!fetched.TryGetValue(plUrl, out var body) || body is null) { failed++; continue; }
            // Any kind other than categories or languages is taken as a country, upper-cased, e.g.
            // "us" becomes "US".
            var hint = kind switch
            {
                "categories" => new Ingest.Hint(label, null, null),
                "languages" => new Ingest.Hint(null, label, null),
                _ => new Ingest.Hint(null, null, label.ToUpperInvariant()),
            };
            streams += Ingest.M3u(h, M3uParser.Parse(body, plUrl), src.Name, priority, hint);
        }
        // Fails only when every link failed; zero links returns normally with playlists=0.
        if (links.Count > 0 && failed == links.Count)
            throw new InvalidOperationException($"all {failed} linked playlists failed");
        return $"playlists={links.Count} failed={failed} streams={streams}";
    }

    // ---- github_repo (load every .m3u in a repo directory) ----------------
    private async Task<string> GithubRepoAsync(SourceConfig src, Harvest h, CancellationToken ct)
    {
        var repo = UrlUtil.ParseGithubRepo(src.Url);
        var branch = src.Option("branch", "master");
        // Slashes are trimmed so "/streams/" and "streams" build the same URL.
        var path = src.Option("path", "streams").Trim('/');
        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"https://api.github.com/repos/{repo.Owner}/{repo.Repo}/contents/{path}?ref={Uri.EscapeDataString(branch)}");
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        if (!string.IsNullOrWhiteSpace(_githubToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _githubToken.Trim());
        // The prebuilt request carries the Accept and Authorization headers; the URL argument is
        // not used for it.
        var json = await GetTextAsync(req.RequestUri!.ToString(), ct, req);
        var files = new List<(string Name, string Url)>();
        using (var doc = JsonDocument.Parse(json))
        {
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // EnumerateArray throws when the root is not an array and GetProperty throws when
                // a key is absent; either fails the whole source.
                if (item.GetProperty("type").GetString() != "file") continue;
                var name = item.GetProperty("name").GetString() ?? "";
                if (!name.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Falls back to a raw file URL built from owner, repo, branch, path and name when
                // download_url is absent or not a string.
                var downloadUrl = item.TryGetProperty("download_url", out var u)
                                  && u.ValueKind == JsonValueKind.String
                    ? u.GetString()!
                    : $"https://raw.githubusercontent.com/{repo.Owner}/{repo.Repo}/{branch}/{path}/{name}";
                files.Add((name, downloadUrl));
            }
        }
        var fetched = await FetchManyAsync(files.Select(f => f.Url).ToList(), 12, ct);
        int failed = 0, streams = 0;
        int priority = SourceKinds.Priority("github_repo");
        foreach (var (name, fileUrl) in files)
        {
            if (!fetched.TryGetValue(fileUrl, out var body) || body is null) { failed++; continue; }
            var entries = M3uParser.Parse(body, fileUrl);
            streams += Ingest.M3u(h, entries, src.Name, priority, null);
            // A two-letter file name stem is offered as a low-priority country.
            var stem = Path.GetFileNameWithoutExtension(name).Split('_')[0];
            if (stem.Length == 2)
            {
                foreach (var e in entries)
                    h.Channel(Ingest.ChannelIdOf(e)).Country.Offer(stem.ToUpperInvariant(), 1);
            }
        }
        if (files.Count > 0 && failed == files.Count)
            throw new InvalidOperationException("all repository playlists failed");
        return $"files={files.Count} failed={failed} streams={streams}";
    }

    /// <summary>Fetch many URLs concurrently; failed entries map to <c>null</c>.</summary>
    private async Task<Dictionary<string, string?>> FetchManyAsync(List<string> urls, int concurrency,
        CancellationToken ct)
    {
        // Concurrent writes come from parallel workers, so a thread-safe map collects them.
        var result = new ConcurrentDictionary<string, string?>();
        await Parallel.ForEachAsync(urls.Distinct(), new ParallelOptions
        {
            MaxDegreeOfParallelism = concurrency,
            CancellationToken = ct,
        }, async (url, token) =>
        {
            // Any failure other than this run's cancellation stores null, so one bad URL never
            // aborts the batch.
            try { result[url] = await GetTextAsync(url, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch { result[url] = null; /* dead/flaky source: skip it */ }
        });
        // Copied into a plain dictionary with the default ordinal key comparer for the callers'
        // lookups.
        return new Dictionary<string, string?>(result);
    }

    // ---- JSON conversion --------------------------------------------------
    /// <summary>Rows of an API JSON array as header-keyed dictionaries. Scalars and arrays
    /// (arrays joined by <c>;</c>) are supported; other values map to <c>null</c>.</summary>
    public static List<Dictionary<string, string?>> JsonRows(string json)
    {
        // The root must be a JSON array; non-object items are skipped, keys match without case,
        // and a repeated key keeps its last value. Example: {"a":[1,"x",true],"b":null} gives
        // a="1;x" and b=null, since booleans inside arrays are dropped.
        using var doc = JsonDocument.Parse(json);
        var rows = new List<Dictionary<string, string?>>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in item.EnumerateObject())
            {
                row[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.True => "TRUE",
                    JsonValueKind.False => "FALSE",
                    JsonValueKind.Number => prop.Value.GetRawText(),
                    JsonValueKind.Array => string.Join(';', prop.Value.EnumerateArray()
                        .Where(x => x.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                        .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.GetRawText())),
                    _ => null,
                };
            }
            rows.Add(row);
        }
        return rows;
    }
}
